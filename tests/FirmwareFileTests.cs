/*
 * Checks FirmwareUpdate's parsing of files built by Fwu: GetFileHeaders reads every image of a
 * multi-image file and refuses bad checksums, malformed items and a wrong magic. GetFirmware
 * returns only the first image, split into its header bytes and payload, and fails with an empty
 * header when the payload's CRC does not match.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace Garlelio.Tests
{
    public class FirmwareFileTests
    {
        /// <summary>
        /// The two payload lengths differ, so each image can be identified by its DataLength.
        /// </summary>
        private static readonly byte[] MainPayload = Fwu.Payload(300);
        private static readonly byte[] BootPayload = Fwu.Payload(40);

        private static byte[] MainImage()
        {
            // Product 22-01, a name padded with two NULs, subassembly 0, an empty cod item and
            // version bytes 2, 5, 0x01, 0x2C.
            return Fwu.Image(MainPayload, Fwu.ProductId(22, 1), Fwu.Item("str", Encoding.ASCII.GetBytes("CDT100 MK3\0\0")),
                Fwu.Item("sub", Fwu.BigEndian(0)), Fwu.Item("cod"), Fwu.Item("ver", 2, 5, 0x01, 0x2C));
        }

        [Fact]
        public void GetFileHeaders_ReadsEveryImage()
        {
            byte[] Boot = Fwu.Image(BootPayload, Fwu.ProductId(22, 3), Fwu.Item("sub", Fwu.BigEndian(2)), Fwu.Item("ver", 2, 5, 0x01, 0x2C));

            Assert.True(FirmwareUpdate.GetFileHeaders(Fwu.Write(MainImage(), Boot), out List<Header> Headers));

            Assert.Equal(2, Headers.Count);
            Assert.Equal("22-01", Headers[0].ProductID);
            // The trailing NULs are removed from the product name.
            Assert.Equal("CDT100 MK3", Headers[0].ProductName);
            Assert.True(Headers[0].SubassemblyIDPresent);
            Assert.Equal(0u, Headers[0].SubassemblyID);
            Assert.True(Headers[0].DataIsProgramCodeImage);
            // The same version bytes read as "2.05" for the code image and as "2.5.300" for the
            // other, where 0x01,0x2C gives 300.
            Assert.Equal("2.05", Headers[0].Version);
            Assert.Equal(300u, Headers[0].DataLength);
            Assert.Equal("22-03", Headers[1].ProductID);
            Assert.Equal(2u, Headers[1].SubassemblyID);
            Assert.False(Headers[1].DataIsProgramCodeImage);
            Assert.Equal("2.5.300", Headers[1].Version);
            Assert.Equal(40u, Headers[1].DataLength);
        }

        [Fact]
        public void GetFileHeaders_RefusesBadHeaders()
        {
            byte[] BadCrc = MainImage();
            // The byte just before the payload is the last byte of the header CRC, so flipping it
            // breaks the header checksum alone.
            BadCrc[BadCrc.Length - MainPayload.Length - 1] ^= 0xFF;
            Assert.False(FirmwareUpdate.GetFileHeaders(Fwu.Write(BadCrc), out _));

            // A one-byte str item followed by three stray zero bytes leaves a partial item at the
            // end of the header.
            byte[] OddItem = Fwu.Header(Fwu.Item("str", (byte)'X').Concat(new byte[3]).ToArray());
            Assert.False(FirmwareUpdate.GetFileHeaders(Fwu.Write(OddItem), out _));

            byte[] BadMagic = Fwu.Header(Fwu.ProductId(22, 1), "DalX");
            Assert.False(FirmwareUpdate.GetFileHeaders(Fwu.Write(BadMagic), out _));
        }

        [Fact]
        public void GetFirmware_ReturnsFirstImageAndChecksPayload()
        {
            byte[] Main = MainImage();
            string File = Fwu.Write(Main, Fwu.Image(BootPayload, Fwu.ProductId(22, 1)));

            Assert.True(FirmwareUpdate.GetFirmware(File, out byte[] Header, out byte[] Firmware));
            // The returned header is everything before the payload, including the header CRC.
            Assert.Equal(Main.Take(Main.Length - MainPayload.Length), Header);
            Assert.Equal(MainPayload, Firmware);

            // Flipping the last payload byte leaves the header valid but makes the payload
            // disagree with its crc item.
            Main[Main.Length - 1] ^= 0xFF;
            Assert.False(FirmwareUpdate.GetFirmware(Fwu.Write(Main), out Header, out _));
            Assert.Empty(Header);
        }
    }
}

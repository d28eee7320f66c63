/*
 * Builds firmware update files byte by byte for the firmware tests. An item is an ASCII id, one
 * length byte and its data; Image adds len and crc items for the payload, and Header wraps the
 * items with a magic, a length and a CRC-32 of the result. Write joins the images into a temporary
 * file and returns its path.
 */
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Garlelio.Tests
{
    /// <summary>
    /// Writes firmware update files: per image the magic DalH, the big-endian header length, the
    /// items, a CRC-32 of all that, then the payload.
    /// </summary>
    internal static class Fwu
    {
        public static byte[] Item(string Id, params byte[] Data)
        {
            // The single length byte limits an item's data to 255 bytes.
            return Encoding.ASCII.GetBytes(Id).Concat(new[] { (byte)Data.Length }).Concat(Data).ToArray();
        }

        public static byte[] BigEndian(uint Value)
        {
            return new[] { (byte)(Value >> 24), (byte)(Value >> 16), (byte)(Value >> 8), (byte)Value };
        }

        public static byte[] ProductId(ushort Major, ushort Minor)
        {
            // ProductId(22, 1) gives dpi, 4, 0, 22, 0, 1, which is read back as "22-01".
            return Item("dpi", (byte)(Major >> 8), (byte)Major, (byte)(Minor >> 8), (byte)Minor);
        }

        /// <summary>
        /// The image with the given items, then len and crc items for the payload.
        /// </summary>
        public static byte[] Image(byte[] Payload, params byte[][] Items)
        {
            // The len and crc items always come after the caller's items, and both describe the
            // payload only.
            byte[] Body = Items.SelectMany(x => x).Concat(Item("len", BigEndian((uint)Payload.Length))).Concat(Item("crc", BigEndian(Crc32(Payload)))).ToArray();
            return Header(Body).Concat(Payload).ToArray();
        }

        public static byte[] Header(byte[] Body, string Magic = "DalH")
        {
            // The length counts magic 4 + length 4 + body + CRC 4, so a 20-byte body gives 32.
            byte[] Head = Encoding.ASCII.GetBytes(Magic).Concat(BigEndian((uint)Body.Length + 12)).Concat(Body).ToArray();
            // The CRC covers the magic, the length and the items, and is appended last.
            return Head.Concat(BigEndian(Crc32(Head))).ToArray();
        }

        public static string Write(params byte[][] Images)
        {
            string Path = System.IO.Path.GetTempFileName();
            File.WriteAllBytes(Path, Images.SelectMany(x => x).ToArray());
            return Path;
        }

        public static byte[] Payload(int Length)
        {
            // The pattern i*7+3 makes the bytes vary, so flipping any one of them changes the CRC.
            return Enumerable.Range(0, Length).Select(i => (byte)(i * 7 + 3)).ToArray();
        }

        public static uint Crc32(byte[] Data)
        {
            // Reflected CRC-32 with polynomial 0xEDB88320, starting from all ones and inverted at
            // the end, the form used by zip.
            uint Crc = 0xFFFFFFFF;
            foreach (byte b in Data)
            {
                Crc ^= b;
                for (int k = 0; k < 8; k++)
                {
                    Crc = (Crc & 1) != 0 ? (Crc >> 1) ^ 0xEDB88320 : Crc >> 1;
                }
            }
            return ~Crc;
        }
    }
}

/*
 * Drives device discovery end to end by rewriting the pipe-separated records file and waiting on
 * DanteInterface's message queue for the matching change. Init runs once through the static
 * Started field, so every test shares one discovery worker and one queue. Discover checks that
 * start, writes the records and returns the device list of the first network-changed message whose
 * names match the records' second fields in order. The tests check the parsed fields, a
 * channels-changed message after one label changes, adapter selection including an unknown MAC,
 * and DeviceInformation built from those records.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using Xunit;

namespace Garlelio.Tests
{
    /// <summary>
    /// Discovery through DanteInterface, with the native stand-in reading its records file.
    /// </summary>
    public class DanteTests
    {
        /// <summary>
        /// By the assertions below, field 0 is the discovery source, then name, maker, model, a hex
        /// model id, Dante model, product firmware, an unchecked version, the Dante software
        /// version, IP, MAC, a count, and comma lists of transmit names, transmit labels and
        /// receive names.
        /// </summary>
        private const string DanteRecord = "0|Room1|Taltario|CDT-100MK3|0000000000000103|Ultimo|1.2.3|4.1.0|4.1.0.2|127.0.0.5|00:1D:C1:00:00:05|1|Mic 1,Mic 2,Mic 3,Mic 4|Lectern,,,|Out L,Out R|";
        /// <summary>
        /// Source 1 leaves the Dante fields empty and puts semicolon-separated TXT strings in field
        /// 15, from which DeviceInformation takes the name Room1 and the model CUT4.
        /// </summary>
        private const string MdnsRecord = "1|room1-ctl||||||||127.0.0.6|00:1D:C1:00:00:06|1||||Partner=Room1;DevType=CUT4";
        /// <summary>
        /// The static initialiser calls Start once for the whole class, and Discover asserts its
        /// result before every discovery.
        /// </summary>
        private static readonly bool Started = Start();

        /// <summary>
        /// Without the test's synchronisation context, which would wait for the endless worker.
        /// </summary>
        private static bool Start()
        {
            // The context is cleared before Init is called, so the worker Init starts does not
            // pick up the test's context; swapping these two lines undoes that.
            SynchronizationContext.SetSynchronizationContext(null);
            return DanteInterface.Init();
        }

        private static List<NetworkInformation> Adapters()
        {
            Assert.True(DanteInterface.GetNetworkInterfaces(out List<NetworkInformation> Networks));
            return Networks;
        }

        private static void UseLoopback()
        {
            Assert.True(DanteInterface.SetNetworkInterface(Adapters().Single(n => n.Ip4Address == "127.0.0.1").MacAddress));
        }

        private static void WriteRecords(params string[] Lines)
        {
            // The records go to a sibling file first and are then moved over the records file with
            // overwrite, so the reader is given the new content by a rename rather than a partly
            // written file.
            string Temporary = TestEnvironment.DevicesFile + ".new";
            File.WriteAllLines(Temporary, Lines);
            File.Move(Temporary, TestEnvironment.DevicesFile, true);
        }

        /// <summary>
        /// Waits for the first message of that kind whose records carry those names.
        /// </summary>
        private static DanteInterface.NetworkDeviceChangedMessage WaitFor(uint Message, params string[] Names)
        {
            DateTime Deadline = DateTime.Now.AddSeconds(15);
            while (DateTime.Now < Deadline)
            {
                // The wait is capped at 200 ms and the queue is drained either way, so a message
                // that was queued without a fresh signal is still found on the next pass.
                DanteInterface.NetworkDeviceChangedMessageEvent.WaitOne(200);
                // Each non-matching message is dequeued and discarded here, so leftovers from
                // earlier writes or tests cannot satisfy a later wait.
                while (DanteInterface.NetworkDeviceChangedMessageQueue.TryDequeue(out var Changed))
                {
                    // Both the kind and the ordered name list must match; Discover(DanteRecord,
                    // MdnsRecord) waits for Room1 then room1-ctl.
                    if (Changed.Message == Message && Changed.DevsInfoList.Select(d => d.Name).SequenceEqual(Names))
                    {
                        return Changed;
                    }
                }
            }
            throw new TimeoutException("No discovery message for " + string.Join(", ", Names));
        }

        private static List<DALDanteAPI.DeviceInfo> Discover(params string[] Lines)
        {
            Assert.True(Started);
            WriteRecords(Lines);
            // The expected names are field 1 of each line, so every record given to Discover needs
            // a distinct name for the match to be meaningful.
            return WaitFor(DALDanteAPI.DCM_NETWORK_CHANGED, Lines.Select(l => l.Split('|')[1]).ToArray()).DevsInfoList;
        }

        [Fact]
        public void Discovery_DeliversRecordsAndChanges()
        {
            var Records = Discover(DanteRecord, MdnsRecord);

            DALDanteAPI.DeviceInfo Dante = Records[0], Mdns = Records[1];
            Assert.Equal(0u, Dante.DiscoverySource);
            Assert.Equal("Taltario", Dante.MfgName);
            Assert.Equal("CDT-100MK3", Dante.ModelName);
            // The sixteen hex digits 0000000000000103 become eight bytes, two digits each, giving
            // 0,0,0,0,0,0,1,3.
            Assert.Equal(new byte[] { 0, 0, 0, 0, 0, 0, 1, 3 }, Dante.ModelId);
            Assert.Equal("Ultimo", Dante.DanteModelName);
            Assert.Equal("1.2.3", Dante.ProdFwVersion);
            Assert.Equal("4.1.0.2", Dante.DanteSwVersion);
            Assert.Equal("127.0.0.5", Dante.IpAddress);
            Assert.Equal(new byte[] { 0x00, 0x1D, 0xC1, 0, 0, 5 }, Dante.MACAddress);
            Assert.True(Dante.IsComplete);
            Assert.Equal(4u, Dante.NumTxChannels);
            // Only the first entries up to the channel count are compared; anything after them is
            // not checked.
            Assert.Equal(new[] { "Mic 1", "Mic 2", "Mic 3", "Mic 4" }, Dante.TxChannelName.Take(4));
            // The label list "Lectern,,," gives one label and three empty strings rather than
            // fewer entries.
            Assert.Equal(new[] { "Lectern", "", "", "" }, Dante.TxChannelLabel.Take(4));
            Assert.Equal(2u, Dante.NumRxChannels);
            Assert.Equal(new[] { "Out L", "Out R" }, Dante.RxChannelName.Take(2));
            Assert.Equal(1u, Mdns.DiscoverySource);
            Assert.Equal("room1-ctl", Mdns.Name);
            Assert.Equal("127.0.0.6", Mdns.IpAddress);
            // The semicolon in the TXT field arrives as a newline.
            Assert.Equal("Partner=Room1\nDevType=CUT4", Mdns.TxtStrings);

            // Only one transmit label changes and the device set stays the same, so the awaited
            // message is a channels-changed one naming Room1 alone, carrying just the changed
            // device.
            WriteRecords(DanteRecord.Replace("Lectern", "Choir"), MdnsRecord);
            var Changed = WaitFor(DALDanteAPI.DCM_CHANNELS_CHANGED, "Room1");
            Assert.Equal(0u, Changed.Parameter);
            Assert.Equal("Choir", Changed.DevsInfoList.Single().TxChannelLabel[0]);
        }

        [Fact]
        public void Adapters_ListedChosenAndRefused()
        {
            var Loopback = Adapters().Single(n => n.Ip4Address == "127.0.0.1");
            Assert.True(Loopback.IsUp);

            Assert.True(DanteInterface.SetNetworkInterface(Loopback.MacAddress));
            Assert.True(DanteInterface.GetActiveNetworkInterface(out NetworkInformation Active));
            Assert.Equal(Loopback.Name, Active.Name);
            Assert.True(Active.Current);
            // The loopback adapter's subnet mask is expected as 255.0.0.0.
            Assert.Equal(IPAddress.Parse("255.0.0.0"), Active.Subnet);

            // An eight-byte MAC string that matches no adapter is refused, and the reason is then
            // read back through GetLastError.
            Assert.False(DanteInterface.SetNetworkInterface("02:46:8A:CE:F1:35:00:00"));
            Assert.Equal(DALDanteAPI.ERROR_NO_NETWORK, DanteInterface.GetLastError());
        }

        [Fact]
        public void DeviceInformation_BuiltFromRecords()
        {
            UseLoopback();
            var Records = Discover(DanteRecord, MdnsRecord, "0|Elsewhere|Taltario|CUT-4||||||10.9.8.7|00:1D:C1:00:00:07|1||||");

            var Dante = new DeviceInformation(Records[0]);
            Assert.True(Dante.IsOnSelectedNetwork);
            Assert.Equal(Device.CDT100_MK3, Dante.ModelName);
            Assert.True(Dante.ConfigSupported);
            Assert.Equal("00:1D:C1:00:00:05", Dante.MacAddressDante);
            // Transmit channels come first, then receive; a label replaces the channel name
            // ("Lectern" for "Mic 1") and an empty label falls back to the name, so index 4 is the
            // first receive channel, Out L.
            Assert.Equal(new[] { "Lectern", "Mic 2", "Mic 3", "Mic 4", "Out L", "Out R" }, Dante.Channels.Select(c => c.Label));
            Assert.Equal(Channel.ChannelType.Rx, Dante.Channels[4].Type);
            Assert.Equal(1u, Dante.Presets);
            Assert.True(Dante.IsCompleteDante);
            Assert.False(Dante.IsComplete(Dante.ModelName));

            var Mdns = new DeviceInformation(Records[1]);
            // For the mDNS record the Partner value from TXT becomes Name and the record's own
            // name moves to NameControl.
            Assert.Equal("Room1", Mdns.Name);
            Assert.Equal("room1-ctl", Mdns.NameControl);
            Assert.Equal(Device.CUT4, Mdns.ModelName);
            Assert.Equal("127.0.0.6", Mdns.IpAddressControl);
            Assert.Equal("00:1D:C1:00:00:06", Mdns.MacAddressControl);
            Assert.True(Mdns.IsComplete(Mdns.ModelName));

            Assert.False(new DeviceInformation(Records[2]).IsOnSelectedNetwork);
        }
    }
}

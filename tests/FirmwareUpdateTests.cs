/*
 * Runs both update paths against a Unit and collects every progress report as a (state, percent)
 * pair. InOrder runs each posted report at once on the reporting thread, and Run gathers reports
 * until COMPLETE, ERROR or a quiet spell of WaitMS. UdpUpdate sends the header and payload as UDP
 * commands to a 22-03 unit; Update enables the unit, sends the whole file by TFTP to a 22-01 unit
 * and follows programming. Each test checks the sequence of states and percentages and what the
 * unit received or logged.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading;
using UnitStandIn;
using Xunit;
using static Garlelio.FirmwareUpdate.FWU_STATE;

namespace Garlelio.Tests
{
    /// <summary>
    /// FirmwareUpdate against the unit stand-in, by UDP commands (22-03) and by TFTP (22-01).
    /// </summary>
    public class FirmwareUpdateTests
    {
        /// <summary>
        /// Runs progress reports on the worker that makes them, so they arrive in order.
        /// </summary>
        private class InOrder : SynchronizationContext
        {
            /// <summary>
            /// Calling the callback inline means each handler finishes before the worker reports
            /// again, so reports cannot overtake each other.
            /// </summary>
            public override void Post(SendOrPostCallback Callback, object State)
            {
                Callback(State);
            }
        }

        private static List<(FirmwareUpdate.FWU_STATE State, int Percent)> Run(Action<ProgressChangedEventHandler> Start, int WaitMS = 30000)
        {
            var Reports = new BlockingCollection<(FirmwareUpdate.FWU_STATE, int)>();
            // Set before Start runs, so the progress machinery created inside Start picks up
            // InOrder instead of the test's own context.
            SynchronizationContext.SetSynchronizationContext(new InOrder());
            Start((Sender, e) => Reports.Add(((FirmwareUpdate.FWU_STATE)e.UserState, e.ProgressPercentage)));
            var Received = new List<(FirmwareUpdate.FWU_STATE State, int Percent)>();
            // The loop ends on a terminal state or after WaitMS without a report; an empty list
            // means no report arrived at all.
            while (Reports.TryTake(out var Report, WaitMS))
            {
                Received.Add(Report);
                if (Report.Item1 == COMPLETE || Report.Item1 == ERROR)
                {
                    break;
                }
            }
            return Received;
        }

        private static byte[] UdpImage(byte[] Payload)
        {
            // Product 22-03 with a cod item selects the UDP command path in these tests.
            return Fwu.Image(Payload, Fwu.ProductId(22, 3), Fwu.Item("cod"), Fwu.Item("ver", 1, 2, 0, 0));
        }

        [Fact]
        public void UdpUpdate_SendsHeaderAndChunksThenReboots()
        {
            byte[] Payload = Fwu.Payload(300);
            byte[] Image = UdpImage(Payload);
            using (var Unit = new Unit(Device.CDT3_MK2, "127.0.0.6"))
            {
                Unit.Start();
                var Reports = Run(Progress => FirmwareUpdate.UdpUpdate("127.0.0.6", Fwu.Write(Image), Progress));

                Assert.Equal(new[] { SENDING_FILE, PROGRAMMING, PROGRAMMING, PROGRAMMING, PROGRAMMING, COMPLETE }, Reports.Select(r => r.State));
                Assert.Equal(new[] { 0, 0, 43, 85, 100, 100 }, Reports.Select(r => r.Percent));
                Assert.Equal(Image.Take(Image.Length - Payload.Length), Unit.FirmwareHeader);
                Assert.Equal(Payload, Unit.FirmwareImage);
                // GFWUS polls are dropped because their number depends on timing, and only the
                // first two words are kept so chunk data stays out of the comparison; FWHEAD's
                // second word is the header in hex.
                var Steps = Unit.Commands.Where(c => c != "GFWUS").Select(c => string.Join(" ", c.Split(' ').Take(2)));
                Assert.Equal(new[] { "FWUPDATE", "ERFW", "FWHEAD " + Convert.ToHexString(Unit.FirmwareHeader), "FWDATA 0", "FWDATA 1", "WRFI 2", "REBOOT" }, Steps);
            }
        }

        [Fact]
        public void UdpUpdate_StopsOnBadFileOrRefusedStep()
        {
            byte[] Image = UdpImage(Fwu.Payload(200));
            using (var Unit = new Unit(Device.CDT3_MK2, "127.0.0.6"))
            {
                Unit.Start();
                byte[] BadPayload = (byte[])Image.Clone();
                // Corrupting the last payload byte breaks the payload CRC.
                BadPayload[BadPayload.Length - 1] ^= 0xFF;
                // The short 1500 ms wait is enough because no report is expected, and the empty
                // command log shows the file is checked before anything is sent.
                Assert.Empty(Run(Progress => FirmwareUpdate.UdpUpdate("127.0.0.6", Fwu.Write(BadPayload), Progress), 1500));
                Assert.Empty(Unit.Commands);

                // Once the unit refuses ERFW, the run ends with ERROR at 0 and REBOOT is never
                // sent.
                Unit.Refuse.Add("ERFW");
                var Reports = Run(Progress => FirmwareUpdate.UdpUpdate("127.0.0.6", Fwu.Write(Image), Progress));
                Assert.Equal((ERROR, 0), Reports.Last());
                Assert.DoesNotContain("REBOOT", Unit.Commands);
            }
        }

        [Fact]
        public void Update_SendsFileByTftpAndFollowsProgramming()
        {
            byte[] File = Fwu.Image(Fwu.Payload(1300), Fwu.ProductId(22, 1), Fwu.Item("cod"), Fwu.Item("ver", 2, 6, 0, 0));
            using (var Unit = new Unit(Device.CDT100_MK3, "127.0.0.7"))
            {
                Unit.Start();
                // As the update dialog does, the unit's version is read first.
                var Version = new BlockingCollection<DeviceResponse>();
                Device.Connect("127.0.0.7", AppParameters.Instance.Port, null);
                Device.Send(new DeviceCommand { Command = "VERSION", ResponseCallback = Version.Add });
                // This exchange accounts for the VERSION entry that comes first in the unit's
                // command log at the end.
                Assert.True(Version.TryTake(out _, 5000));
                Device.Disconnect();

                var Reports = Run(Progress => FirmwareUpdate.Update("127.0.0.7", Fwu.Write(File), Progress));

                Assert.Equal(new[] { ENABLING, SENDING_FILE, PROGRAMMING, PROGRAMMING, PROGRAMMING, COMPLETE }, Reports.Select(r => r.State));
                Assert.Equal(new[] { 0, 0, 0, 34, 68, 100 }, Reports.Select(r => r.Percent));
                // By TFTP the unit receives the whole file, header included, whereas the UDP path
                // above delivers only the payload.
                Assert.Equal(File, Unit.FirmwareImage);
                // Over UDP only VERSION and FWUPDATE reach the unit; the transfer and the progress
                // reports come by other means.
                Assert.Equal(new[] { "VERSION", "FWUPDATE" }, Unit.Commands);
            }
        }

        [Fact]
        public void Update_UnitSilentWhileProgrammingEndsInError()
        {
            byte[] File = Fwu.Image(Fwu.Payload(700), Fwu.ProductId(22, 1), Fwu.Item("cod"));
            using (var Unit = new Unit(Device.CDT100_MK3, "127.0.0.7"))
            {
                Unit.Start();
                // The wrapper disposes the Unit on the first report above 0%, so the unit goes
                // quiet in the middle of programming and Update must end in ERROR.
                var Reports = Run(Progress => FirmwareUpdate.Update("127.0.0.7", Fwu.Write(File), (Sender, e) =>
                {
                    // The unit stops answering after its first status report.
                    if (e.ProgressPercentage > 0)
                    {
                        // Disposing here works because InOrder runs the handler synchronously on
                        // the worker, before the next status poll.
                        Unit.Dispose();
                    }
                    Progress(Sender, e);
                }));

                Assert.Equal(new[] { ENABLING, SENDING_FILE, PROGRAMMING, PROGRAMMING, ERROR }, Reports.Select(r => r.State));
            }
        }

        [Fact]
        public void Update_RejectedImageEndsInError()
        {
            using (var Unit = new Unit(Device.CDT100_MK3, "127.0.0.7"))
            {
                Unit.Start();
                // The file is bare payload with no header; all 700 bytes still reach the unit, and
                // the run then ends in ERROR after one PROGRAMMING report.
                var Reports = Run(Progress => FirmwareUpdate.Update("127.0.0.7", Fwu.Write(Fwu.Payload(700)), Progress));

                Assert.Equal(new[] { ENABLING, SENDING_FILE, PROGRAMMING, ERROR }, Reports.Select(r => r.State));
                Assert.Equal(700, Unit.FirmwareImage.Length);
            }
        }
    }
}

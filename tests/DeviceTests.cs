/*
 * Exercises Device's UDP command path: Connect to a loopback address and the configured port, Send
 * a DeviceCommand whose callback receives a DeviceResponse, and Disconnect after every test
 * through Dispose. Each test uses its own 127.0.0.x address, answered by a Unit object or by a
 * bare UdpClient bound there. Ask turns the asynchronous callback into a blocking wait of at most
 * five seconds. The tests cover ACK and NACK replies, three sends then a single error for a silent
 * peer, skipping a reply that names another command, and a preset file's lines reaching the unit
 * unchanged.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using UnitStandIn;
using Xunit;

namespace Garlelio.Tests
{
    /// <summary>
    /// The control protocol through Device, with the unit stand-in or a bare socket as the unit.
    /// </summary>
    public class DeviceTests : IDisposable
    {
        /// <summary>
        /// Read from the shared parameters, so the Unit, the bare sockets and Device all use the
        /// same port.
        /// </summary>
        private static int Port => AppParameters.Instance.Port;

        public void Dispose()
        {
            // Device is used statically, so each test ends by disconnecting before the next one
            // connects to a different address.
            Device.Disconnect();
        }

        private static DeviceResponse Ask(string Command, params string[] Data)
        {
            // The callback may run on another thread; the collection hands the response back and
            // TryTake bounds the wait at 5000 ms.
            var Answers = new BlockingCollection<DeviceResponse>();
            Assert.True(Device.Send(new DeviceCommand(Command, Data.ToList(), Answers.Add)));
            Assert.True(Answers.TryTake(out DeviceResponse Rsp, 5000), "no answer to " + Command);
            return Rsp;
        }

        [Fact]
        public void Send_DeliversAckAndNack()
        {
            using (var Unit = new Unit(Device.CDT100_MK3, "127.0.0.2"))
            {
                Unit.Start();
                Device.Connect("127.0.0.2", Port, null);

                DeviceResponse Rsp = Ask("QUERY");
                Assert.Equal("ACK", Rsp.Response);
                Assert.Equal("QUERY", Rsp.Command);
                // A fresh unit reports all four presets and ID as OFF.
                Assert.Equal(new[] { "PP1=OFF", "PP2=OFF", "PP3=OFF", "PP4=OFF", "ID=OFF" }, Rsp.Data);

                Rsp = Ask("FU");
                // An unknown command is answered NACK with the command name still echoed.
                Assert.Equal("NACK", Rsp.Response);
                Assert.Equal("FU", Rsp.Command);
            }
        }

        [Fact]
        public void Send_SilentUnitBringsOneComErrorAfterRetries()
        {
            // A socket bound at the target address that never replies makes a silent unit while
            // still collecting every datagram Device sends.
            using (var Silent = new UdpClient(new IPEndPoint(IPAddress.Parse("127.0.0.3"), Port)))
            {
                var Errors = new BlockingCollection<DeviceCommand>();
                Device.Connect("127.0.0.3", Port, Errors.Add);
                // The response callback adds null, so if a response were delivered instead of the
                // error callback, Assert.Same would fail.
                var Cmd = new DeviceCommand { Command = "GARMC", ResponseCallback = Rsp => Errors.Add(null) };
                Device.Send(Cmd);

                // The error callback receives the very command object that was sent.
                Assert.True(Errors.TryTake(out DeviceCommand Failed, 5000));
                Assert.Same(Cmd, Failed);
                // Waiting another second shows that exactly one error is reported, not one per
                // attempt.
                Assert.False(Errors.TryTake(out _, 1000));
                int Sent = 0;
                // Available counts bytes still queued; each Receive takes one datagram, and the
                // expected three are the first send plus two more attempts.
                while (Silent.Available > 0)
                {
                    IPEndPoint From = null;
                    Silent.Receive(ref From);
                    Sent++;
                }
                Assert.Equal(3, Sent);
            }
        }

        [Fact]
        public void Send_TakesNoReplyThatNamesAnotherCommand()
        {
            using (var Peer = new UdpClient(new IPEndPoint(IPAddress.Parse("127.0.0.4"), Port)))
            {
                // The peer answers two datagrams in turn: first with a GARMC reply to the GASIP
                // request, then with the right one. The second reply only comes after Device sends
                // again, so Device must discard the mismatched reply and retry.
                var Replies = Task.Run(() =>
                {
                    foreach (string Reply in new[] { "ACK GARMC 1\r", "ACK GASIP 127.0.0.9:5000\r" })
                    {
                        IPEndPoint From = null;
                        Peer.Receive(ref From);
                        // Replies end in CR, as the unit's own replies do.
                        byte[] Bytes = Encoding.ASCII.GetBytes(Reply);
                        Peer.Send(Bytes, Bytes.Length, From);
                    }
                });
                Device.Connect("127.0.0.4", Port, null);

                DeviceResponse Rsp = Ask("GASIP");
                Assert.Equal("GASIP", Rsp.Command);
                Assert.Equal(new[] { "127.0.0.9:5000" }, Rsp.Data);
                // The task only finishes once the peer has received a second datagram, which
                // proves the retry happened.
                Assert.True(Replies.Wait(1000));
            }
        }

        [Fact]
        public void PresetLines_ReachTheUnitAsTheSameCommands()
        {
            using (var Unit = new Unit(Device.CDT100_MK3, "127.0.0.5"))
            {
                Unit.Start();
                var Settings = new List<DeviceCommand>
                {
                    new DeviceCommand { Command = "SARMC", Data = { "1" } },
                    new DeviceCommand { Command = "PP", Data = { "2", "1" } },
                    new DeviceCommand { Command = "SIHPF", Data = { "3", "80" } },
                    new DeviceCommand { Command = "SOHPF", Data = { "120" } },
                    new DeviceCommand { Command = "SASIP", Data = { "127.0.0.9:5000" } },
                    new DeviceCommand { Command = "STS", Data = { "4", "CH4G=1" } },
                    new DeviceCommand { Command = "SRGB", Data = { "4", "10", "20", "30" } },
                };
                // A preset file holds the formatted commands one after another; loading it sends
                // each line, CR included, through UnformatCommand.
                string File = string.Concat(Settings.Select(c => Encoding.ASCII.GetString(c.FormatCommand())));
                Device.Connect("127.0.0.5", Port, null);
                // Splits the file into CR-terminated lines and keeps the CR, so UnformatCommand
                // gets each line exactly as stored.
                foreach (Match Line in Regex.Matches(File, "[^\r]*\r"))
                {
                    Assert.True(Device.Send(new DeviceCommand().UnformatCommand(Line.Value)));
                }

                // PP 2 1 shows up as PP2=ON, with the other presets left OFF.
                Assert.Equal(new[] { "PP1=OFF", "PP2=ON", "PP3=OFF", "PP4=OFF", "ID=OFF" }, Ask("QUERY").Data);
                Assert.Equal(new[] { "1" }, Ask("GARMC").Data);
                Assert.Equal(new[] { "3", "80" }, Ask("GIHPF", "3").Data);
                Assert.Equal(new[] { "120" }, Ask("GOHPF").Data);
                Assert.Equal(new[] { "127.0.0.9:5000" }, Ask("GASIP").Data);
                // STS 4 CH4G=1 is read back as item 20 of the GTS 0 reply.
                Assert.Equal("CH4G=1", Ask("GTS", "0").Data[20]);
                // The four SRGB values appear from item 13 of the GRGB 0 reply onward.
                Assert.Equal(new[] { "4", "10", "20", "30" }, Ask("GRGB", "0").Data.Skip(13));
                // The unit logs commands without the CR, so its first seven entries must equal the
                // file's lines, which shows that formatting and then unformatting gives back the
                // same text.
                Assert.Equal(File.TrimEnd('\r').Split('\r'), Unit.Commands.Take(Settings.Count));
            }
        }
    }
}

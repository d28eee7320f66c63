/*
 * Sends text commands to one device over UDP and hands back parsed replies. Device keeps all
 * connection state in static fields: Connect opens a socket to one host and port and starts a
 * single background worker, and Send only queues a DeviceCommand and signals that worker. The
 * worker sends each command, waits for a reply and retries up to MaxRetries times. It then calls
 * the command's ResponseCallback on success or ComErrorCallback on failure, both on the worker
 * thread. Disconnect drops the socket and pending commands, and TxRxThreadEnd stops the worker.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Garlelio
{
    /// <summary>
    /// Model names, command keywords and protocol constants shared with DeviceInformation, plus the
    /// static UDP channel to the current device. Since the socket and queue are static, only one
    /// device is addressed at a time.
    /// </summary>
    public static class Device
    {
        /// <summary>
        /// DeviceInformation compares ModelName against these strings after mapping the discovery
        /// spellings "CDT-100MK3" and "CUT4".
        /// </summary>
        public const string CDT100_MK2 = "CDT100 Mk II";
        public const string CDT100_MK3 = "CDT100 MK3";
        public const string CUT4 = "CUT-4";
        public const string CDT3 = "CDT3";
        public const string CDT3_MK2 = "CDT3 MK2";

        /// <summary>
        /// A keyword becomes the first field of an outgoing packet and must come back as the second
        /// field of a reply for ValidateResponse to accept it.
        /// </summary>
        internal const string Cmd_Phantom_Power = "PP";
        internal const string Cmd_Identify_Device = "ID";
        internal const string Cmd_Find_Unit = "FU";
        internal const string Cmd_Load_Presets = "LOAD";
        internal const string Cmd_Save_Presets = "SAVE";
        internal const string Cmd_Firmware_Version = "VERSION";
        internal const string Cmd_Retrieve_Current_Settings = "QUERY";
        internal const string Cmd_Reset_To_Factory_Defaults = "DEFAULTS";
        internal const string Cmd_Set_ARMC_State = "SARMC";
        internal const string Cmd_Get_ARMC_State = "GARMC";
        internal const string Cmd_Get_Address_Switch = "GAS";
        internal const string Cmd_Set_Async_IP_Address = "SASIP";
        internal const string Cmd_Get_Async_IP_Address = "GASIP";
        internal const string Cmd_Firmware_Update = "FWUPDATE";
        internal const string Cmd_Bootloader_Version = "BVERSION";
        internal const string Cmd_Set_MK_Mode = "SMKMD";
        internal const string Cmd_Get_MK_Mode = "GMKMD";
        internal const string Cmd_Set_TS_State = "STS";
        internal const string Cmd_Get_TS_Status = "GTS";
        internal const string Cmd_Set_TS_Brightness = "STSB";
        internal const string Cmd_Get_TS_Brightness = "GTSB";
        internal const string Cmd_Set_RGB_State = "SRGB";
        internal const string Cmd_Get_RGB_State = "GRGB";
        internal const string Cmd_Set_Global_Brightness = "SGBC";
        internal const string Cmd_Get_Global_Brightness = "GGBC";
        internal const string Cmd_Display_Demo_Mode = "DEMO";
        internal const string Cmd_Set_Input_HPF = "SIHPF";
        internal const string Cmd_Get_Input_HPF = "GIHPF";
        internal const string Cmd_Set_Output_HPF = "SOHPF";
        internal const string Cmd_Get_Output_HPF = "GOHPF";
        internal const string Cmd_Set_Test_Mode = "TESTMODE";
        internal const string Cmd_Get_Latency = "GLATENCY";
        internal const string Cmd_Get_Input_Gain = "GIGAIN";
        internal const string Cmd_Set_Control_Network = "SETCTLNET";
        internal const string Cmd_Set_Audinate_Network = "SETAUDNET";
        internal const string Cmd_Get_Control_Network = "GETCTLNET";
        internal const string Cmd_Get_Audinate_Network = "GETAUDNET";
        internal const string Cmd_Reboot = "REBOOT";
        internal const string Cmd_Get_Mic_Gain = "GMGAIN";
        internal const string Cmd_Set_Mic_Gain = "SMGAIN";
        internal const string Cmd_Get_Remote_Gain = "GGPEN";
        internal const string Cmd_Set_Remote_Gain = "SGPEN";

        internal const string Cmd_Erase_Firmware = "ERFW";
        internal const string Cmd_Firmware_Header = "FWHEAD";
        internal const string Cmd_Firmware_Data = "FWDATA";
        internal const string Cmd_Firmware_Finish = "WRFI";
        internal const string Cmd_Firmware_Get_Status = "GFWUS";
        /// <summary>
        /// Copied into DeviceInformation.Presets according to the model.
        /// </summary>
        internal const int MK2_PRESETS = 10;
        internal const int MK3_PRESETS = 1;
        internal const int CUT4_PRESETS = 1;
        internal const int CDT3_PRESETS = 1;

        /// <summary>
        /// These are two separate code sets, and the same number means different things in each;
        /// for example, 0 is FWU_IDLE in the first and FWU_STATE_BUSY in the second.
        /// </summary>
        internal const int FWU_IDLE = 0;
        internal const int FWU_START = 2;
        internal const int FWU_ERASE = 3;
        internal const int FWU_DATA = 4;
        internal const int FWU_LAST_DATA = 5;
        internal const int FWU_STATE_BUSY = 0;
        internal const int FWU_STATE_IDLE = 1;
        internal const int FWU_STATE_ERROR = 2;

        public enum NetworkModes { Dynamic, Static};
        public enum TestModes { Off, Demo, TS, VU, Latency};
        /// <summary>
        /// FormatResponse stores the first reply field in Response without checking it against
        /// these values.
        /// </summary>
        internal const string Rsp_Acknowledge = "ACK";
        internal const string Rsp_Not_Acknowledge = "NACK";

        /// <summary>
        /// With a silent device, each command costs up to 3 sends and 3 receive timeouts of 500 ms,
        /// about 1.5 s, before ComErrorCallback runs. Later queued commands wait behind it.
        /// </summary>
        internal const int MaxRetries = 3;
        internal const int TxTimeoutMS = 500;
        internal const int RxTimeoutMS = 500;

        /// <summary>
        /// A single space, so two adjacent spaces in a reply yield an empty field.
        /// </summary>
        internal static char[] DelimiterChars = { ' ' };
        private static string DeviceAddress;
        private static int Port;
        private static UdpClient Client;
        /// <summary>
        /// Filled by Send from any thread and drained only by the worker. The AutoResetEvent wakes
        /// the worker once per Set, and the worker empties the whole queue each time.
        /// </summary>
        private static ConcurrentQueue<DeviceCommand> TxCommandQueue = new ConcurrentQueue<DeviceCommand>();
        private static AutoResetEvent TxCommandEvent = new AutoResetEvent(false);
        private static Task TxRxTask;
        private static bool ExitTxRxThread = false;
        /// <summary>
        /// Replaced by Connect, cleared by Disconnect and invoked on the worker thread.
        /// </summary>
        public static CommunicationErrorDelegate ComErrorCallback = null;

        public delegate void CommunicationErrorDelegate(DeviceCommand Cmd);

        /// <summary>
        /// Closes and replaces the socket on each call. UdpClient(host, port) connects the socket,
        /// so Send needs no endpoint and Receive takes only datagrams from that host and port.
        /// </summary>
        public static void Connect(string Addr, int Port, CommunicationErrorDelegate Callback)
        {
            DeviceAddress = Addr;
            Device.Port = Port;
            ComErrorCallback = Callback;
            Client?.Close();
            Client = new UdpClient(DeviceAddress, Device.Port);
            Client.Client.SendTimeout = TxTimeoutMS;
            Client.Client.ReceiveTimeout = RxTimeoutMS;
            // The worker is started when none is running, again after TxRxThreadEnd. Later
            // connects reuse a running one because it reads the static Client on every send.
            if (TxRxTask == null || TxRxTask.IsCompleted)
            {
                ExitTxRxThread = false;
                TxRxThread();
            }
        }

        /// <summary>
        /// Does not stop the worker, which stays waiting; Send returns false until Connect supplies
        /// a new Client. Queued commands not yet taken are discarded without any callback.
        /// </summary>
        public static void Disconnect()
        {
            Client?.Close();
            Client = null;
            while (TxCommandQueue.TryDequeue(out DeviceCommand Cmd)) ;
            DeviceAddress = string.Empty;
            Port = 0;
            ComErrorCallback = null;
        }

        /// <summary>
        /// Returns true as soon as the command is queued, not when it is answered. The outcome
        /// arrives later through the command's ResponseCallback or through ComErrorCallback.
        /// </summary>
        public static bool Send(DeviceCommand Cmd)
        {
            bool Success = true;
            try
            {
                if (Client != null)
                {
                    TxCommandQueue.Enqueue(Cmd);
                    TxCommandEvent.Set();
                }
                else
                {
                    Success = false;
                }
            }
            catch (Exception)
            {
                Success = false;
            }
            return Success;
        }

        /// <summary>
        /// Commands are handled strictly one after another in queue order, each finishing all its
        /// attempts before the next is sent.
        /// </summary>
        private static void TxRxThread()
        {
            TxRxTask = Task.Factory.StartNew(() =>
            {
                while (true)
                {
                    TxCommandEvent.WaitOne();
                    if (ExitTxRxThread)
                    {
                        break;
                    }
                    while (TxCommandQueue.TryDequeue(out DeviceCommand Cmd))
                    {
                        // The packet is built once and resent unchanged on every attempt.
                        byte[] TxPacket = Cmd.FormatCommand();
                        bool ValidResponse = false;
                        for (int i = 0; i < MaxRetries; i++)
                        {
                            try
                            {
                                Client.Send(TxPacket, TxPacket.Length);

                                IPEndPoint remoteIpEndPoint = null;
                                // Receive then blocks until a datagram arrives or ReceiveTimeout
                                // (500 ms) passes, which throws a SocketException with TimedOut.
                                Client.Client.Blocking = true;
                                byte[] ReceiveBytes = Client.Receive(ref remoteIpEndPoint);
                                var rsp = new DeviceResponse();
                                // A reply that cannot be parsed or names another command does not
                                // end the attempts; the loop sends the command again.
                                if (FormatResponse(ReceiveBytes, ref rsp) == true)
                                {
                                    if (ValidateResponse(Cmd, rsp) == true)
                                    {
                                        Cmd.ResponseCallback?.Invoke(rsp);
                                        ValidResponse = true;
                                        break;
                                    }
                                }
                            }
                            catch (SocketException ex)
                            {
                                // Only a timeout leads to another attempt. Any other socket error
                                // or exception abandons the command at once.
                                if (ex.SocketErrorCode == SocketError.TimedOut)
                                {
                                    continue;
                                }
                                else
                                {
                                    break;
                                }
                            }
                            catch (Exception)
                            {
                                break;
                            }
                        }
                        // Reached after all attempts, or after an early break, without a valid
                        // reply.
                        if (!ValidResponse)
                        {
                            ComErrorCallback?.Invoke(Cmd);
                        }
                    }
                }
                // Closes whichever socket is current when the worker exits.
                Client?.Close();
            });
        }

        /// <summary>
        /// Sets the exit flag, wakes the worker and then polls every 10 ms for about one second,
        /// returning even if the worker is still running.
        /// </summary>
        public static void TxRxThreadEnd()
        {
            if (TxRxTask != null)
            {
                ExitTxRxThread = true;
                TxCommandEvent.Set();

                DateTime StartWait = DateTime.Now;
                TimeSpan WaitTimeMS;
                do
                {
                    if (TxRxTask.IsCompleted)
                    {
                        break;
                    }
                    Thread.Sleep(10);
                    WaitTimeMS = DateTime.Now - StartWait;
                } while (WaitTimeMS.TotalMilliseconds < 1000);
            }
        }

        /// <summary>
        /// Example: "ACK GAS 3\r" gives Response "ACK", Command "GAS" and Data ["3"], and text
        /// after the first carriage return is dropped. A reply with no carriage return makes Remove
        /// throw, which yields false, as does one with fewer than two fields. Data is appended to,
        /// so Rsp should arrive with an empty list, as the worker's fresh DeviceResponse does.
        /// </summary>
        private static bool FormatResponse(byte[] ReceiveBytes, ref DeviceResponse Rsp)
        {
            bool Success = true;
            try
            {
                var ReceiveData = Encoding.Default.GetString(ReceiveBytes);
                ReceiveData = ReceiveData.Remove(ReceiveData.IndexOf("\r"));
                var Fields = ReceiveData.Split(DelimiterChars);
                if (Fields.Length >= 2)
                {
                    Rsp.Response = Fields[0];
                    Rsp.Command = Fields[1];
                    for (int i = 2; i < Fields.Length; i++)
                    {
                        Rsp.Data.Add(Fields[i]);
                    }
                }
                else
                {
                    Success = false;
                }
            }
            catch (Exception)
            {
                Success = false;
            }
            return Success;
        }

        /// <summary>
        /// Only the command keyword is compared, case-sensitively; the acknowledge field is left to
        /// the ResponseCallback.
        /// </summary>
        private static bool ValidateResponse(DeviceCommand Cmd, DeviceResponse Rsp)
        {
            bool Success = true;
            if (Cmd.Command != Rsp.Command)
            {
                Success = false;
            }
            return Success;
        }
    }

    // A DeviceCommand contains all the information needed to construct a command packet to send to the device, along with a delegate to call when a response may be received.
    public class DeviceCommand
    {
        public delegate void ResponseCallbackDelegate(DeviceResponse Rsp);

        public string Command { get; set; } = string.Empty;
        public List<string> Data { get; set; } = new List<string>();
        /// <summary>
        /// Invoked on the worker thread with the parsed reply. It may be null, in which case the
        /// reply still counts as valid.
        /// </summary>
        public ResponseCallbackDelegate ResponseCallback;

        public DeviceCommand()
        {
        }

        public DeviceCommand(string Cmd, List<string> DataList, ResponseCallbackDelegate Callback)
        {
            Command = Cmd;
            Data = DataList;
            ResponseCallback = Callback;
        }

        /// <summary>
        /// Example: Command "GAS" with Data ["1", "2"] gives the ASCII bytes of "GAS 1 2\r", and an
        /// empty Data list gives "GAS\r". Characters outside ASCII become '?' under Encoding.ASCII.
        /// </summary>
        public byte[] FormatCommand()
        {
            StringBuilder Cmd = new StringBuilder(Command);
            foreach (var d in Data)
            {
                Cmd.Append(" " + d);
            }
            Cmd.Append("\r");
            return Encoding.ASCII.GetBytes(Cmd.ToString());
        }

        /// <summary>
        /// Removes the last character, expected to be the carriage return, and splits the rest on
        /// spaces; for example, "GAS 1 2\r" gives Command "GAS" and Data ["1", "2"]. Returns a new
        /// command with no ResponseCallback and leaves this instance unchanged. An empty string
        /// throws.
        /// </summary>
        public DeviceCommand UnformatCommand(string CmdStr)
        {
            CmdStr = CmdStr.Remove(CmdStr.Length - 1);
            char[] Delimiter = { ' ' };
            var Fields = CmdStr.Split(Delimiter);
            var TempCmd = new DeviceCommand
            {
                Command = Fields[0]
            };
            for (int i = 1; i < Fields.Length; i++)
            {
                TempCmd.Data.Add(Fields[i]);
            }
            return TempCmd;
        }
    }

    // A DeviceResponse is used to hold the data from a device response. The response packet content is parsed and then returned in a DeviceResponse object.
    public class DeviceResponse
    {
        /// <summary>
        /// FormatResponse fills this: Response is the first reply field, Command the second, and
        /// Data the remaining fields in order.
        /// </summary>
        public string Response { get; set; } = string.Empty;
        public string Command { get; set; } = string.Empty;
        public List<string> Data { get; set; } = new List<string>();

        public DeviceResponse()
        {
        }

        public DeviceResponse(string Rsp, string Cmd, List<string> DataList)
        {
            Response = Rsp;
            Command = Cmd;
            Data = DataList;
        }
    }
}

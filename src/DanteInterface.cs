/*
 * Runs the Dante library for the rest of the program. Init opens a library context, registers a
 * native callback, starts DNS-SD browsing and then starts a background worker. The callback only
 * queues each message and signals an event. The worker drains that queue, reads device details
 * through the library and publishes NetworkDeviceChangedMessage objects on a public queue with its
 * own event. Every call that touches the context takes InterfaceLock, including the worker's
 * rebuild of the context after an interface change. Most public calls report failure as false and
 * leave the native error code in LastError.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Net;
using System.Runtime.InteropServices;
using System.Threading;

namespace Garlelio
{
    /// <summary>
    /// Wraps the Dante library: discovery, device change notifications and network interfaces.
    /// </summary>
    public static class DanteInterface
    {
        private static IntPtr Context;

        /// <summary>
        /// Kept in a static readonly field so the delegate handed to native code is not garbage
        /// collected while the library can still call it.
        /// </summary>
        private static readonly DALDanteAPI.DanteCallBack InterfaceCallback = new DALDanteAPI.DanteCallBack(DanteCallback);
        /// <summary>
        /// Filled by DanteCallback and emptied only by the worker; the concurrent queue lets both
        /// sides run without InterfaceLock.
        /// </summary>
        private static readonly ConcurrentQueue<DanteCallbackMessage> DanteCallbackMessageQueue = new ConcurrentQueue<DanteCallbackMessage>();
        private static readonly int DnsBrowseAttempts = 3;
        /// <summary>
        /// Shared by all operations and reset at the start of most of them, so it describes only
        /// the most recent call.
        /// </summary>
        private static int LastError = 0;
        /// <summary>
        /// Auto-reset: several Set calls before the worker waits wake it only once. That is enough
        /// because each wake drains the whole queue.
        /// </summary>
        private static readonly AutoResetEvent EnumerateNetworkMsgEvent = new AutoResetEvent(false);
        private static BackgroundWorker EnumerateNetworkThread = null;
        private static readonly object InterfaceLock = new object();

        /// <summary>
        /// Consumers wait on this event and then drain NetworkDeviceChangedMessageQueue. The worker
        /// sets it after each enqueue, and the null-conditional call allows the property to be set
        /// to null.
        /// </summary>
        public static AutoResetEvent NetworkDeviceChangedMessageEvent { get; set; } = new AutoResetEvent(false);

        public static ConcurrentQueue<NetworkDeviceChangedMessage> NetworkDeviceChangedMessageQueue = new ConcurrentQueue<NetworkDeviceChangedMessage>();

        public static string DLLVersion { get; set; } = "N/A";

        /// <summary>
        /// Initializes the Dante library and starts the thread that handles its callbacks.
        /// </summary>
        public static bool Init()
        {
            LastError = 0;
            bool Result = InitDante();

            if (Result)
            {
                // The worker starts only when InitDante succeeds, so after a failed Init, Deinit
                // finds no worker and does nothing.
                EnumerateNetworkThread = new BackgroundWorker();
                EnumerateNetworkThread.WorkerReportsProgress = false;
                EnumerateNetworkThread.WorkerSupportsCancellation = true;
                EnumerateNetworkThread.DoWork += new DoWorkEventHandler(EnumerateNetworkThreadDoWork);
                EnumerateNetworkThread.RunWorkerCompleted += new RunWorkerCompletedEventHandler(EnumerateNetworkThreadCompleted);
                EnumerateNetworkThread.RunWorkerAsync();
            }

            return Result;
        }

        private static bool InitDante()
        {
            LastError = 0;
            bool Result;

            try
            {
                // Init must succeed before the callback is registered, and the callback must be
                // registered before browsing starts; a failure at either step records the native
                // error and skips the rest.
                Result = DALDanteAPI.Init(out Context, "CCP", null, null, null);
                if (Result)
                {
                    Result = DALDanteAPI.RegisterMessageCallback(Context, InterfaceCallback);
                    if (Result)
                    {
                        // Each attempt waits one second first, and only ERROR_NOT_CONNECTED is
                        // retried. If all three attempts fail with it, the loop ends after about
                        // three seconds with Result false but LastError still 0.
                        for (int i = 0; i < DnsBrowseAttempts; i++)
                        {
                            Thread.Sleep(1000);
                            Result = DALDanteAPI.AddDnsSdBrowse(Context, "_clkaudio-cfg._udp", null);
                            if (Result)
                            {
                                break;
                            }

                            int Error = Marshal.GetLastWin32Error();
                            if (Error != DALDanteAPI.ERROR_NOT_CONNECTED)
                            {
                                LastError = Error;
                                break;
                            }
                        }
                    }
                    else
                    {
                        LastError = Marshal.GetLastWin32Error();
                        Result = false;
                    }
                }
                else
                {
                    LastError = Marshal.GetLastWin32Error();
                    Result = false;
                }
            }
            catch (Exception)
            {
                // An exception from the native calls, such as the library file not being found,
                // returns false with LastError left at 0.
                Result = false;
            }

            return Result;
        }

        /// <summary>
        /// Stops the callback thread, waiting up to one second for it to end, then releases the
        /// library context and its callback.
        /// </summary>
        public static void Deinit()
        {
            if (EnumerateNetworkThread != null)
            {
                // CancelAsync only sets CancellationPending. The Set wakes the worker so it sees
                // the flag, because it checks the flag only after each wait.
                EnumerateNetworkThread.CancelAsync();
                EnumerateNetworkMsgEvent.Set();

                DateTime Start = DateTime.Now;
                // Polls every 10 ms for up to one second until EnumerateNetworkThreadCompleted has
                // cleared the field; the context is released afterwards whether or not the worker
                // ended.
                do
                {
                    if (EnumerateNetworkThread == null)
                    {
                        break;
                    }
                    Thread.Sleep(10);
                } while ((DateTime.Now - Start).TotalMilliseconds < 1000d);

                lock (InterfaceLock)
                {
                    DALDanteAPI.DeInit(Context);
                }
            }
        }

        public static int GetLastError()
        {
            return LastError;
        }

        private static uint DanteCallback(IntPtr Context, uint Message, uint Param)
        {
            // Only queues the message and signals the worker, so no library call or lock is taken
            // inside the callback.
            DanteCallbackMessageQueue.Enqueue(new DanteCallbackMessage(Message, Param));
            EnumerateNetworkMsgEvent.Set();
            return 0u;
        }

        /// <summary>
        /// Thread that turns Dante callbacks into device changed messages.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        public static void EnumerateNetworkThreadDoWork(object sender, DoWorkEventArgs e)
        {
            while (true)
            {
                EnumerateNetworkMsgEvent.WaitOne();

                // Cancellation is checked once per wake, before draining, so messages still queued
                // at that moment are left unprocessed.
                if (EnumerateNetworkThread.CancellationPending)
                {
                    break;
                }

                DanteCallbackMessage CallbackMessage;
                while (DanteCallbackMessageQueue.TryDequeue(out CallbackMessage))
                {
                    DALDanteAPI.DeviceInfo Info;
                    NetworkDeviceChangedMessage ChangedMessage = new NetworkDeviceChangedMessage(CallbackMessage.Message, CallbackMessage.Parameter);

                    // For this code, Parameter is the number of devices, and indices 0 to Count-1
                    // are read in order. The message is published only if every read succeeds.
                    // With Count 3 and a failure at index 1, Index stops at 1 and nothing is sent;
                    // with Count 0, an empty list is published.
                    if (CallbackMessage.Message == DALDanteAPI.DCM_NETWORK_CHANGED)
                    {
                        int Count = (int)CallbackMessage.Parameter;
                        int Index;

                        for (Index = 0; Index < Count; Index++)
                        {
                            if (GetDeviceInfo(out Info, (uint)Index) == 0)
                            {
                                ChangedMessage.DevsInfoList.Add(Info);
                            }
                            else
                            {
                                break;
                            }
                        }

                        if (Index == Count)
                        {
                            NetworkDeviceChangedMessageQueue.Enqueue(ChangedMessage);
                            NetworkDeviceChangedMessageEvent?.Set();
                        }
                    }
                    else if (CallbackMessage.Message == DALDanteAPI.DCM_CHANNELS_CHANGED)
                    {
                        // For this message, Param is the device index. A device that cannot be
                        // read is skipped and the remaining notices are still handled.
                        if (GetDeviceInfo(out Info, CallbackMessage.Parameter) != 0)
                        {
                            continue;
                        }

                        lock (InterfaceLock)
                        {
                            ChangedMessage.DevsInfoList.Add(Info);
                            NetworkDeviceChangedMessageQueue.Enqueue(ChangedMessage);
                            NetworkDeviceChangedMessageEvent?.Set();
                        }
                    }
                    else if (CallbackMessage.Message == DALDanteAPI.DCM_INTERFACE_CHANGED)
                    {
                        // The context is torn down, all queued notices are discarded, and the
                        // library is set up again with the same callback, under InterfaceLock so
                        // no other call uses the context meanwhile. The return value is ignored,
                        // so LastError is the only record of a failed restart.
                        lock (InterfaceLock)
                        {
                            DALDanteAPI.DeInit(Context);
                            // Emptying the queue reuses CallbackMessage. After this branch the
                            // outer loop finds the queue empty unless new callbacks arrived, and
                            // the worker goes back to waiting.
                            while (DanteCallbackMessageQueue.TryDequeue(out CallbackMessage))
                            {
                            }
                            InitDante();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Thread complete.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        public static void EnumerateNetworkThreadCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // A normal end clears the field that Deinit polls for. An exception from DoWork is
            // rethrown here, wrapped, with the original as its inner exception.
            if (e.Error == null)
            {
                EnumerateNetworkThread = null;
                return;
            }
            throw new Exception("[DanteInterface - EnumerateNetworkThreadCompleted] 'EnumerateNetworkThread' aborted!", e.Error);
        }

        private static int GetDeviceCount(out uint DeviceCount)
        {
            int Result;

            lock (InterfaceLock)
            {
                // Retries at once, with no delay, for as long as the library reports
                // E_CHANGED_STATE. Success returns 0, and any other failure returns its error code
                // without storing it in LastError.
                do
                {
                    if (DALDanteAPI.GetNumDevices(Context, out DeviceCount))
                    {
                        Result = 0;
                        break;
                    }
                    Result = Marshal.GetLastWin32Error();
                } while (Result == DALDanteAPI.E_CHANGED_STATE);
            }

            return Result;
        }

        private static int GetDeviceInfo(out DALDanteAPI.DeviceInfo Info, uint Index)
        {
            int Result;

            lock (InterfaceLock)
            {
                // While the library reports E_PENDING, this sleeps one second and asks again,
                // still holding InterfaceLock, so every other context call waits meanwhile. It
                // returns 0 or the native error code and does not touch LastError.
                while (true)
                {
                    if (DALDanteAPI.GetDeviceInfo(Context, out Info, Index))
                    {
                        Result = 0;
                        break;
                    }

                    Result = Marshal.GetLastWin32Error();
                    if (Result != DALDanteAPI.E_PENDING)
                    {
                        break;
                    }
                    Thread.Sleep(1000);
                }
            }

            return Result;
        }

        public static bool SetNetworkInterface(string Addr)
        {
            LastError = 0;
            // DeviceInformation.GetMacAddress turns the address text into MAC bytes. Only a
            // primary adapter is set; null is passed for the redundant one.
            byte[] Mac = DeviceInformation.GetMacAddress(Addr);

            lock (InterfaceLock)
            {
                if (!DALDanteAPI.SetNetworkInterface(Context, Mac, null))
                {
                    LastError = Marshal.GetLastWin32Error();
                }
            }

            return LastError == 0;
        }

        public static bool GetNetworkInterfaces(out List<NetworkInformation> NetworksInfo)
        {
            NetworksInfo = new List<NetworkInformation>();
            DALDanteAPI.NetworkInfo Info;
            uint Count;

            // A successful call that reports zero adapters is treated as failure.
            bool Result = GetNetworkInterfaceCount(out Count);
            if (Count == 0u)
            {
                Result = false;
            }

            if (Result)
            {
                // The first adapter that cannot be read stops the loop; the list keeps the
                // adapters read before it, and the result is false.
                for (int i = 0; i < Count; i++)
                {
                    if (GetNetworkInterfaceInformation((uint)i, out Info))
                    {
                        NetworksInfo.Add(new NetworkInformation(Info));
                    }
                    else
                    {
                        Result = false;
                        break;
                    }
                }
            }

            // The current adapter is found by comparing adapter names. If that lookup fails, the
            // result stays true with no entry marked, while LastError holds the lookup's error.
            if (Result && GetNetworkInterfaceInformation(DALDanteAPI.NETWORK_INTERFACE_CURRENT, out Info))
            {
                for (int i = 0; i < NetworksInfo.Count; i++)
                {
                    if (NetworksInfo[i].Name == Info.adapterName)
                    {
                        NetworksInfo[i].Current = true;
                        break;
                    }
                }
            }

            return Result;
        }

        public static bool GetActiveNetworkInterface(out NetworkInformation NetworkInfo)
        {
            NetworkInfo = null;
            List<NetworkInformation> Networks = new List<NetworkInformation>();
            DALDanteAPI.NetworkInfo Info;
            uint Count;

            bool Result = GetNetworkInterfaceCount(out Count);
            if (Count == 0u)
            {
                Result = false;
            }

            if (Result)
            {
                for (int i = 0; i < Count; i++)
                {
                    if (GetNetworkInterfaceInformation((uint)i, out Info))
                    {
                        Networks.Add(new NetworkInformation(Info));
                    }
                    else
                    {
                        Result = false;
                        break;
                    }
                }
            }

            if (Result && GetNetworkInterfaceInformation(DALDanteAPI.NETWORK_INTERFACE_CURRENT, out Info))
            {
                for (int i = 0; i < Networks.Count; i++)
                {
                    if (Networks[i].Name == Info.adapterName)
                    {
                        // The subnet mask is computed only for the matched adapter, from its IPv4
                        // address text.
                        Networks[i].Subnet = Utils.GetSubnetMask(IPAddress.Parse(Networks[i].Ip4Address));
                        Networks[i].Current = true;
                        NetworkInfo = Networks[i];
                        break;
                    }
                }
            }

            // No current adapter counts as failure, so callers can ask for one.
            return Result && NetworkInfo != null;
        }

        /// <summary>
        /// This and GetNetworkInterfaceInformation follow the same pattern: clear LastError, make
        /// the native call under InterfaceLock, and return LastError == 0.
        /// </summary>
        private static bool GetNetworkInterfaceCount(out uint Count)
        {
            LastError = 0;
            lock (InterfaceLock)
            {
                if (!DALDanteAPI.GetNumNetworks(Context, out Count))
                {
                    LastError = Marshal.GetLastWin32Error();
                }
            }
            return LastError == 0;
        }

        private static bool GetNetworkInterfaceInformation(uint Index, out DALDanteAPI.NetworkInfo Info)
        {
            LastError = 0;
            lock (InterfaceLock)
            {
                if (!DALDanteAPI.GetNetworkInfo(Context, out Info, Index))
                {
                    LastError = Marshal.GetLastWin32Error();
                }
            }
            return LastError == 0;
        }

        public class NetworkDeviceChangedMessage
        {
            /// <summary>
            /// Copied unchanged from the callback, so Parameter is a device count or a device index
            /// depending on Message.
            /// </summary>
            public uint Message { get; set; }

            public uint Parameter { get; set; }

            /// <summary>
            /// For a network change it holds every device read; for a channel change, the one
            /// device named by Parameter.
            /// </summary>
            public List<DALDanteAPI.DeviceInfo> DevsInfoList { get; set; } = new List<DALDanteAPI.DeviceInfo>();

            public NetworkDeviceChangedMessage(uint Msg, uint Param)
            {
                Message = Msg;
                Parameter = Param;
            }
        }

        /// <summary>
        /// The raw callback payload passed from DanteCallback to the worker; not visible outside
        /// this class.
        /// </summary>
        private class DanteCallbackMessage
        {
            public uint Message { get; set; }

            public uint Parameter { get; set; }

            public DanteCallbackMessage(uint Msg, uint Param)
            {
                Message = Msg;
                Parameter = Param;
            }
        }
    }
}

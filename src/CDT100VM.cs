/*
 * Acts as the view model for a four-channel device panel: it opens a connection to the device,
 * keeps the panel in step with the device by polling, and sends set commands when the user changes
 * a setting. The constructor connects first and then starts a 100 ms dispatcher timer. Each tick
 * sends query commands whose replies all come back through StatusResponseCallback. That callback
 * hands each acknowledged reply to an Update method, which writes the values into this class and
 * into the child microphone and switch view models reached through the view. The
 * EnableDeviceUpdate flags are cleared while device values are applied, so those values are not
 * sent back to the device. Close stops the timer and disconnects, and ComErrorCallback calls it
 * when communication fails.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Windows;
using System.Windows.Threading;

namespace Garlelio
{
    /// <summary>
    /// The view passed to the constructor exposes the per-channel child view models this class
    /// drives: Mic1–Mic4 through MicVM, and TS1–TS4 through TSPVM.
    /// </summary>
    public class CDT100VM : ViewModelBase
    {
        internal const int StatusPeriodS = 1;
        /// <summary>
        /// Interval of the status timer. At 100 ms, with four queries per tick, about forty status
        /// queries go to the device each second.
        /// </summary>
        internal const int StatusPeriodMS = 100;
        /// <summary>
        /// Filter value used when the output filter checkbox is ticked, and the starting value of
        /// OHPFValue before the device reports its own.
        /// </summary>
        internal const int OutputHighPassFilterDefault = 100;

        /// <summary>
        /// In this class only DoOutputHighPassFilter reads this flag. UpdateOutputHPFState clears
        /// it while it writes device values, so those writes do not send SOHPF back to the device.
        /// </summary>
        public bool EnableDeviceUpdate { get; set; } = true;

        /// <summary>
        /// ALL takes the value 0, so casting a channel number n from the device gives CH_n for n
        /// from 1 to 4. UpdateInputHPFState depends on this numbering, and any other number matches
        /// none of its branches.
        /// </summary>
        public enum CHANNELS
        {
            ALL,
            CH_1,
            CH_2,
            CH_3,
            CH_4,
        }

        private readonly CDT100 ViewClass;
        private readonly DispatcherTimer StatusTimer;
        /// <summary>
        /// Set on the first timer tick, so the filter and async-address queries guarded by it are
        /// sent only once for each instance.
        /// </summary>
        private bool InitialStatusRead = false;
        private DeviceInformation selectedDeviceInfo;
        private bool identifyChecked;
        private bool armCChecked;
        private bool OHPFChecked;
        private bool OHPFDecimalUpDownEnabled;
        private string Model = "";
        private string Name = "";
        private string Address = "";
        private string AddressMAC = "";
        private string CtrlIPAddress = "";
        private string CtrlMACAddress = "";
        private string asyncIPAddress = "";
        private string asyncPort = "";
        private string deviceImageFilename = "";
        /// <summary>
        /// Starts at the default value while OHPFChecked starts false. The two stay this way until
        /// the GOHPF reply is applied or the user changes them.
        /// </summary>
        int OHPFValue = OutputHighPassFilterDefault;

        public CDT100VM(CDT100 View, DeviceInformation Info)
        {
            ViewClass = View;
            SelectedDeviceInfo = Info;
            DevInfoModel = SelectedDeviceInfo.ModelName;
            DevInfoName = SelectedDeviceInfo.Name;
            DevInfoAddress = SelectedDeviceInfo.IpAddressDante;
            DevInfoControlIPAddress = SelectedDeviceInfo.IpAddressControl;
            DevInfoAddressMAC = SelectedDeviceInfo.MacAddressDante;
            DevInfoControlMACAddress = SelectedDeviceInfo.MacAddressControl;

            // The control address is used when it is non-empty; otherwise the Dante address is
            // used. The connection is opened before the timer starts, so the first tick already
            // has a connection to send on.
            if (SelectedDeviceInfo.IpAddressControl == string.Empty)
            {
                Device.Connect(SelectedDeviceInfo.IpAddressDante, AppParameters.Instance.Port, ComErrorCallback);
            }
            else
            {
                Device.Connect(SelectedDeviceInfo.IpAddressControl, AppParameters.Instance.Port, ComErrorCallback);
            }

            // Only the exact model name "CDT100 MK3" selects the MK3 image. Every other name,
            // including an empty one, falls through to the MK2 image.
            if (SelectedDeviceInfo.ModelName == "CDT100 MK3")
            {
                DeviceImageFilename = "/Images/CDT100-MK3-BACK.png";
            }
            else
            {
                DeviceImageFilename = "/Images/CDT100-MK2-BACK.png";
            }

            IdentifyCommand = new DelegateCommand(DoIdentify, CanIdentify);
            ArmCCommand = new DelegateCommand(DoArmC, CanArmC);
            AsyncIPAddressCommand = new DelegateCommand(DoAsyncIPAddress, CanAsyncIPAddress);

            // This is an exact, case-sensitive match on "CDT100 Mk II". For that model the input
            // filter is marked unsupported on all four microphone view models.
            if (SelectedDeviceInfo.ModelName == "CDT100 Mk II")
            {
                ViewClass.Mic1.MicVM.InputFilterSupported = false;
                ViewClass.Mic2.MicVM.InputFilterSupported = false;
                ViewClass.Mic3.MicVM.InputFilterSupported = false;
                ViewClass.Mic4.MicVM.InputFilterSupported = false;
            }

            // A DispatcherTimer raises Tick on the dispatcher thread that created it. The tick
            // handler can therefore set bound properties directly, as long as the view model was
            // built on the UI thread.
            StatusTimer = new DispatcherTimer(DispatcherPriority.Render);
            StatusTimer.Interval = TimeSpan.FromMilliseconds(StatusPeriodMS);
            StatusTimer.Tick += StatusTimer_Tick;
            StatusTimer.Start();
        }

        public DeviceInformation SelectedDeviceInfo
        {
            get { return this.selectedDeviceInfo; }
            // Besides raising the change, assigning new device information copies its channel
            // labels into the four microphone view models. The constructor's first assignment is
            // what sets the initial labels.
            set
            {
                this.selectedDeviceInfo = value;
                this.RaisePropertyChanged("SelectedDeviceInfo");
                UpdateChannelLabel();
            }
        }

        public string DevInfoModel
        {
            get => Model;
            set
            {
                Model = value;
                RaisePropertyChanged("DevInfoModel");
            }
        }
        public string DevInfoName
        {
            get => Name;
            set
            {
                Name = value;
                RaisePropertyChanged("DevInfoName");
            }
        }
        public string DevInfoAddress
        {
            get => Address;
            set
            {
                Address = value;
                RaisePropertyChanged("DevInfoAddress");
            }
        }
        public string DevInfoAddressMAC
        {
            get => AddressMAC;
            set
            {
                AddressMAC = value;
                RaisePropertyChanged("DevInfoAddressMAC");
            }
        }
        public string DevInfoControlIPAddress
        {
            get => CtrlIPAddress;
            set
            {
                CtrlIPAddress = value;
                RaisePropertyChanged("DevInfoControlIPAddress");
            }
        }
        public string DevInfoControlMACAddress
        {
            get => CtrlMACAddress;
            set
            {
                CtrlMACAddress = value;
                RaisePropertyChanged("DevInfoControlMACAddress");
            }
        }

        public bool IdentifyChecked
        {
            get { return this.identifyChecked; }
            set
            {
                this.identifyChecked = value;
                RaisePropertyChanged("IdentifyChecked");
            }
        }
        public DelegateCommand IdentifyCommand { get; set; }
        /// <summary>
        /// Sends ID with "1" or "0" taken from the current IdentifyChecked. The periodic QUERY
        /// reply later writes the device's own ID state back into IdentifyChecked.
        /// </summary>
        void DoIdentify(object obj)
        {
            DeviceCommand Command = new DeviceCommand { Command = "ID" };
            if (IdentifyChecked)
            {
                Command.Data.Add("1");
            }
            else
            {
                Command.Data.Add("0");
            }
            Device.Send(Command);
        }
        /// <summary>
        /// Always returns true, so the command is always enabled. CanArmC and CanAsyncIPAddress do
        /// the same.
        /// </summary>
        bool CanIdentify(object obj)
        {
            return true;
        }

        public bool ArmCChecked
        {
            get => armCChecked; set
            {
                armCChecked = value;
                RaisePropertyChanged("ArmCChecked");
            }
        }

        public DelegateCommand ArmCCommand { get; set; }
        /// <summary>
        /// Sends SARMC with "1" or "0" taken from ArmCChecked. The GARMC poll on every tick then
        /// reflects the device's value back into ArmCChecked.
        /// </summary>
        void DoArmC(object obj)
        {
            DeviceCommand Command = new DeviceCommand { Command = "SARMC" };
            if (ArmCChecked)
            {
                Command.Data.Add("1");
            }
            else
            {
                Command.Data.Add("0");
            }
            Device.Send(Command);

        }
        bool CanArmC(object obj)
        {
            return true;
        }

        public string AsyncIPAddress
        {
            get => asyncIPAddress;
            set
            {
                asyncIPAddress = value;
                RaisePropertyChanged("AsyncIPAddress");
            }
        }
        public string AsyncPort
        {
            get => asyncPort;
            set
            {
                asyncPort = value;
                RaisePropertyChanged("AsyncPort");
            }
        }

        public DelegateCommand AsyncIPAddressCommand { get; set; }
        /// <summary>
        /// Only the address is checked, with IPAddress.TryParse; the port text is sent as it
        /// stands. Both go as a single data item in the form address:port, which is the same form
        /// UpdateASyncIPAddrPort splits when it reads the GASIP reply. An address that does not
        /// parse shows a warning, and nothing is sent.
        /// </summary>
        void DoAsyncIPAddress(object obj)
        {

            if (IPAddress.TryParse(AsyncIPAddress, out IPAddress Temp))
            {
                string Params = AsyncIPAddress + ":" + AsyncPort;
                DeviceCommand Command = new DeviceCommand { Command = "SASIP", Data = { Params } };
                Device.Send(Command);
            }
            else
            {
                _ = MessageBox.Show("Invalid IP Address!\n\r\rPlease enter a valid IP Address and Port Number.", "Warning", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }
        bool CanAsyncIPAddress(object obj)
        {
            return true;
        }

        public string DeviceImageFilename
        {
            get => deviceImageFilename;
            set
            {
                deviceImageFilename = value;
                RaisePropertyChanged("DeviceImageFilename");
            }
        }

        #region Device Communication
        /// <summary>
        /// Close runs first, so the timer stops and no further queries are sent. After that the
        /// main window view model is notified of the error.
        /// </summary>
        public void ComErrorCallback(DeviceCommand Cmd)
        {
            Close();
            ViewClass.MainWinVM.DeviceComError();
        }

        /// <summary>
        /// Every tick sends QUERY, GTS, GRGB and GARMC. All four share StatusResponseCallback,
        /// which tells the replies apart by their command name.
        /// </summary>
        private void StatusTimer_Tick(object sender, EventArgs e)
        {
            // Read Device Status
            DeviceCommand StatusCmd = new DeviceCommand { Command = "QUERY", ResponseCallback = new DeviceCommand.ResponseCallbackDelegate(StatusResponseCallback) };
            Device.Send(StatusCmd);

            // Read Line1 Switch Status
            DeviceCommand Line1SwitchCmd = new DeviceCommand { Command = "GTS", ResponseCallback = new DeviceCommand.ResponseCallbackDelegate(StatusResponseCallback), Data = { "0" } };
            Device.Send(Line1SwitchCmd);

            // Read Line1 LED Brightness
            DeviceCommand LedStatusCmd = new DeviceCommand { Command = "GRGB", ResponseCallback = new DeviceCommand.ResponseCallbackDelegate(StatusResponseCallback), Data = { "0" } };
            Device.Send(LedStatusCmd);

            // Read ArmC
            DeviceCommand ArmCCmd = new DeviceCommand { Command = "GARMC", ResponseCallback = new DeviceCommand.ResponseCallbackDelegate(StatusResponseCallback) };
            Device.Send(ArmCCmd);

            // These queries are sent only on the first tick: the input filter for channels 1 to 4,
            // the output filter, and the async address. They are not polled again, so a later
            // change made on the device does not reach these fields through this class.
            if (!InitialStatusRead)
            {
                InitialStatusRead = true;

                // Read Input Filter Status
                DeviceCommand gih1Cmd = new DeviceCommand { Command = "GIHPF", ResponseCallback = new DeviceCommand.ResponseCallbackDelegate(StatusResponseCallback), Data = { "1" } };
                DeviceCommand gih2Cmd = new DeviceCommand { Command = "GIHPF", ResponseCallback = new DeviceCommand.ResponseCallbackDelegate(StatusResponseCallback), Data = { "2" } };
                DeviceCommand gih3Cmd = new DeviceCommand { Command = "GIHPF", ResponseCallback = new DeviceCommand.ResponseCallbackDelegate(StatusResponseCallback), Data = { "3" } };
                DeviceCommand gih4Cmd = new DeviceCommand { Command = "GIHPF", ResponseCallback = new DeviceCommand.ResponseCallbackDelegate(StatusResponseCallback), Data = { "4" } };
                Device.Send(gih1Cmd);
                Device.Send(gih2Cmd);
                Device.Send(gih3Cmd);
                Device.Send(gih4Cmd);

                // Read Output Filter Status
                DeviceCommand gohCmd = new DeviceCommand { Command = "GOHPF", ResponseCallback = new DeviceCommand.ResponseCallbackDelegate(StatusResponseCallback) };
                Device.Send(gohCmd);

                // Read ASync IP Address
                DeviceCommand gasCmd = new DeviceCommand { Command = "GASIP", ResponseCallback = new DeviceCommand.ResponseCallbackDelegate(StatusResponseCallback) };
                Device.Send(gasCmd);
            }
        }

        /// <summary>
        /// Only replies whose Response is "ACK" are used, and any other reply is dropped without
        /// notice. The item counts checked for QUERY (5), GTS (25) and GRGB (17) are the number of
        /// fixed positions that each Update method reads.
        /// </summary>
        private void StatusResponseCallback(DeviceResponse Rsp)
        {
            if (Rsp.Response == "ACK")
            {
                switch (Rsp.Command)
                {
                    default:
                        break;

                    case "QUERY":
                        {
                            if (Rsp.Data.Count == 5)
                            {
                                UpdateMicIdStatus(Rsp.Data);
                            }
                        }
                        break;

                    case "GTS":
                        {
                            // 25 items are one echoed "0" plus four channels of six fields each.
                            if (Rsp.Data.Count == 25 && Rsp.Data[0] == "0")
                            {
                                UpdateLedSwitchStatus(Rsp.Data);
                            }
                        }
                        break;

                    case "GRGB":
                        {
                            // 17 items are one echoed "0" plus four channels of four items each.
                            if (Rsp.Data.Count == 17 && Rsp.Data[0] == "0")
                            {
                                UpdateLedBrightnessState(Rsp.Data);

                            }
                        }
                        break;

                    case "GARMC":
                        // The first data item is read as "0" or "1". ArmCChecked is set only when
                        // it differs from the device, and any other text leaves it as it is.
                        if(ArmCChecked && Rsp.Data[0] == "0")
                        {
                            ArmCChecked = false;
                        }
                        else if(!ArmCChecked && Rsp.Data[0] == "1")
                        {
                            ArmCChecked = true;
                        }
                        break;

                    case "GIHPF":
                        UpdateInputHPFState(Rsp.Data);
                        break;

                    case "GOHPF":
                        UpdateOutputHPFState(Rsp.Data);
                        break;

                    case "GASIP":
                        UpdateASyncIPAddrPort(Rsp.Data);
                        break;
                }
            }
        }

        /// <summary>
        /// Reads fixed positions. Items 0–3 hold PPn=ON or PPn=OFF for microphones 1 to 4, and item
        /// 4 holds ID=ON or ID=OFF. Each flag is compared before it is set, so a setter runs only
        /// on a real change. Text that matches neither exact string leaves the flag unchanged.
        /// </summary>
        private void UpdateMicIdStatus(List<string> Status)
        {
            try
            {
                if (ViewClass.Mic1.MicVM.PhantomPowerChecked && Status[0] == "PP1=OFF")
                {
                    ViewClass.Mic1.MicVM.PhantomPowerChecked = false;
                }

                if (!ViewClass.Mic1.MicVM.PhantomPowerChecked && Status[0] == "PP1=ON")
                {
                    ViewClass.Mic1.MicVM.PhantomPowerChecked = true;
                }

                if (ViewClass.Mic2.MicVM.PhantomPowerChecked && Status[1] == "PP2=OFF")
                {
                    ViewClass.Mic2.MicVM.PhantomPowerChecked = false;
                }

                if (!ViewClass.Mic2.MicVM.PhantomPowerChecked && Status[1] == "PP2=ON")
                {
                    ViewClass.Mic2.MicVM.PhantomPowerChecked = true;
                }

                if (ViewClass.Mic3.MicVM.PhantomPowerChecked && Status[2] == "PP3=OFF")
                {
                    ViewClass.Mic3.MicVM.PhantomPowerChecked = false;
                }

                if (!ViewClass.Mic3.MicVM.PhantomPowerChecked && Status[2] == "PP3=ON")
                {
                    ViewClass.Mic3.MicVM.PhantomPowerChecked = true;
                }

                if (ViewClass.Mic4.MicVM.PhantomPowerChecked && Status[3] == "PP4=OFF")
                {
                    ViewClass.Mic4.MicVM.PhantomPowerChecked = false;
                }

                if (!ViewClass.Mic4.MicVM.PhantomPowerChecked && Status[3] == "PP4=ON")
                {
                    ViewClass.Mic4.MicVM.PhantomPowerChecked = true;
                }

                // Setting IdentifyChecked here only updates the display, because the ID command is
                // sent by DoIdentify and not by this property's setter.
                if (IdentifyChecked && Status[4] == "ID=OFF")
                {
                    IdentifyChecked = false;
                }
                else if (!IdentifyChecked && Status[4] == "ID=ON")
                {
                    IdentifyChecked = true;
                }
            }
            catch (Exception)
            {
                // Ignored
            }
        }

        /// <summary>
        /// Copies Channels[0] to Channels[3] into the labels of Mic1 to Mic4, and skips any
        /// microphone whose MicVM is null. Because all four copies share one try block, an
        /// exception on one channel, such as an index past the end of Channels, skips the channels
        /// after it without any error being shown.
        /// </summary>
        private void UpdateChannelLabel()
        {
            try
            {
                if ((ViewClass.Mic1.MicVM != null) && (ViewClass.Mic1.MicVM.ChannelLabel != SelectedDeviceInfo.Channels[0].Label))
                {
                    ViewClass.Mic1.MicVM.ChannelLabel = SelectedDeviceInfo.Channels[0].Label;
                }

                if ((ViewClass.Mic2.MicVM != null) && (ViewClass.Mic2.MicVM.ChannelLabel != SelectedDeviceInfo.Channels[1].Label))
                {
                    ViewClass.Mic2.MicVM.ChannelLabel = SelectedDeviceInfo.Channels[1].Label;
                }

                if ((ViewClass.Mic3.MicVM != null) && (ViewClass.Mic3.MicVM.ChannelLabel != SelectedDeviceInfo.Channels[2].Label))
                {
                    ViewClass.Mic3.MicVM.ChannelLabel = SelectedDeviceInfo.Channels[2].Label;
                }

                if ((ViewClass.Mic4.MicVM != null) && (ViewClass.Mic4.MicVM.ChannelLabel != SelectedDeviceInfo.Channels[3].Label))
                {
                    ViewClass.Mic4.MicVM.ChannelLabel = SelectedDeviceInfo.Channels[3].Label;
                }
            }
            catch (Exception)
            {
                // Ignored
            }
        }

        /// <summary>
        /// State[0] is the channel number and State[1] is the filter value. Both are parsed before
        /// any view model is touched, so bad text changes nothing. For example, ["2","80"] gives
        /// CH_2, ticks Mic2's checkbox if it is clear, and sets its value to 80. A value of 0
        /// clears the checkbox instead.
        /// </summary>
        private void UpdateInputHPFState(List<string> State)
        {
            try
            {
                int ch = int.Parse(State[0]);
                var hpf = int.Parse(State[1]);
                var chInt = (CHANNELS)ch;

                if (chInt == CHANNELS.CH_1)
                {
                    // The microphone's EnableDeviceUpdate is cleared around these writes and set
                    // again afterwards. The checkbox is written before the value, so the value
                    // that remains is the one the device reported.
                    ViewClass.Mic1.MicVM.EnableDeviceUpdate = false;
                    if (ViewClass.Mic1.MicVM.InputHighPassFilterChecked && hpf == 0)
                    {
                        ViewClass.Mic1.MicVM.InputHighPassFilterChecked = false;
                    }
                    else if (!ViewClass.Mic1.MicVM.InputHighPassFilterChecked && hpf != 0)
                    {
                        ViewClass.Mic1.MicVM.InputHighPassFilterChecked = true;
                    }
                    ViewClass.Mic1.MicVM.InputHighPassFilterValue = hpf;
                    ViewClass.Mic1.MicVM.EnableDeviceUpdate = true;
                }
                else if (chInt == CHANNELS.CH_2)
                {
                    ViewClass.Mic2.MicVM.EnableDeviceUpdate = false;
                    if (ViewClass.Mic2.MicVM.InputHighPassFilterChecked && hpf == 0)
                    {
                        ViewClass.Mic2.MicVM.InputHighPassFilterChecked = false;
                    }
                    else if (!ViewClass.Mic2.MicVM.InputHighPassFilterChecked && hpf != 0)
                    {
                        ViewClass.Mic2.MicVM.InputHighPassFilterChecked = true;
                    }
                    ViewClass.Mic2.MicVM.InputHighPassFilterValue = hpf;
                    ViewClass.Mic2.MicVM.EnableDeviceUpdate = true;
                }
                else if (chInt == CHANNELS.CH_3)
                {
                    ViewClass.Mic3.MicVM.EnableDeviceUpdate = false;
                    if (ViewClass.Mic3.MicVM.InputHighPassFilterChecked && hpf == 0)
                    {
                        ViewClass.Mic3.MicVM.InputHighPassFilterChecked = false;
                    }
                    else if (!ViewClass.Mic3.MicVM.InputHighPassFilterChecked && hpf != 0)
                    {
                        ViewClass.Mic3.MicVM.InputHighPassFilterChecked = true;
                    }
                    ViewClass.Mic3.MicVM.InputHighPassFilterValue = hpf;
                    ViewClass.Mic3.MicVM.EnableDeviceUpdate = true;
                }
                else if (chInt == CHANNELS.CH_4)
                {
                    ViewClass.Mic4.MicVM.EnableDeviceUpdate = false;
                    if (ViewClass.Mic4.MicVM.InputHighPassFilterChecked && hpf == 0)
                    {
                        ViewClass.Mic4.MicVM.InputHighPassFilterChecked = false;
                    }
                    else if (!ViewClass.Mic4.MicVM.InputHighPassFilterChecked && hpf != 0)
                    {
                        ViewClass.Mic4.MicVM.InputHighPassFilterChecked = true;
                    }
                    ViewClass.Mic4.MicVM.InputHighPassFilterValue = hpf;
                    ViewClass.Mic4.MicVM.EnableDeviceUpdate = true;
                }
            }
            catch (Exception)
            {
                // Ignored
            }
        }

        /// <summary>
        /// Evaluated each time it is read. It is Hidden only for the exact model "CDT100 Mk II";
        /// Hidden keeps the control's layout space, which Collapsed would not.
        /// </summary>
        public Visibility StereoLineOutputVisibility => (SelectedDeviceInfo.ModelName == "CDT100 Mk II") ? Visibility.Hidden : Visibility.Visible;

        /// <summary>
        /// The filter value is parsed before EnableDeviceUpdate is cleared, so bad text leaves the
        /// flag as it was. For example, if the device reports 80 while the checkbox is clear,
        /// ticking it sets the value to 100 with the send suppressed, and the next line sets it to
        /// 80. The panel ends ticked at 80, and nothing is sent back.
        /// </summary>
        private void UpdateOutputHPFState(List<string> State)
        {
            try
            {
                int hpf = int.Parse(State[0]);
                EnableDeviceUpdate = false;
                if (OutputHighPassFilterChecked && hpf == 0)
                {
                    OutputHighPassFilterChecked = false;
                }
                else if (!OutputHighPassFilterChecked && hpf != 0)
                {
                    OutputHighPassFilterChecked = true;
                }
                OutputHighPassFilterValue = hpf;
                EnableDeviceUpdate = true;
            }
            catch (Exception)
            {
                // Ignored
            }
        }

        /// <summary>
        /// Splits the first item on ':' into an address part and a port part. Each field is
        /// assigned only when it differs, to avoid redundant change notifications. If the text has
        /// no colon, the address part is still applied, and then the missing port index throws and
        /// the exception is swallowed.
        /// </summary>
        private void UpdateASyncIPAddrPort(List<string> Data)
        {
            try
            {
                var IpAndPort = Data[0].Split(':');
                if (AsyncIPAddress != IpAndPort[0])
                {
                    AsyncIPAddress = IpAndPort[0];
                }

                if (AsyncPort != IpAndPort[1])
                {
                    AsyncPort = IpAndPort[1];
                }
            }
            catch (Exception)
            {
                // Ignored
            }
        }

        /// <summary>
        /// Besides storing the flag, this enables or disables the numeric input and resets the
        /// value: 0 when unticked, 100 when ticked. That value setter sends SOHPF whenever
        /// EnableDeviceUpdate is true, so a user's tick sends "100" and an untick sends "0".
        /// </summary>
        public bool OutputHighPassFilterChecked
        {
            get => OHPFChecked;
            set
            {
                OHPFChecked = value;
                OutputHighPassFilterDecimalUpDownEnabled = value;
                OutputHighPassFilterValue = (value == false) ? 0 : OutputHighPassFilterDefault;
                RaisePropertyChanged("OutputHighPassFilterChecked");
            }
        }

        /// <summary>
        /// Sends the current value with no response callback, so the device's reply to SOHPF is not
        /// handled here.
        /// </summary>
        private void DoOutputHighPassFilter()
        {
            if (EnableDeviceUpdate)
            {
                DeviceCommand Command = new DeviceCommand { Command = "SOHPF", Data = { OutputHighPassFilterValue.ToString() }, ResponseCallback = null };
                Device.Send(Command);
            }
        }

        public bool OutputHighPassFilterDecimalUpDownEnabled
        {
            get => OHPFDecimalUpDownEnabled;
            set
            {
                OHPFDecimalUpDownEnabled = value;
                RaisePropertyChanged("OutputHighPassFilterDecimalUpDownEnabled");
            }
        }

        /// <summary>
        /// Every assignment sends the value, even one equal to the current value. The send happens
        /// before the change notification is raised.
        /// </summary>
        public int OutputHighPassFilterValue
        {
            get => OHPFValue;
            set
            {
                OHPFValue = value;
                DoOutputHighPassFilter();
                RaisePropertyChanged("OutputHighPassFilterValue");
            }
        }

        /// <summary>
        /// Each channel n uses six items starting at 1+6(n-1), in the order red, green, blue, SC1,
        /// SC2, SC3. For channel 3 that is items 13 to 18, so Status[16] must read exactly
        /// "CH3SC1=0" or "CH3SC1=1". Text with the wrong channel prefix, or any other text, leaves
        /// that flag unchanged.
        /// </summary>
        private void UpdateLedSwitchStatus(List<string> Status)
        {
            try
            {
                // Channel 1
                {
                    if (ViewClass.TS1.TSPVM.RedLedStatusChecked && Status[1] == "CH1R=0")
                    {
                        ViewClass.TS1.TSPVM.RedLedStatusChecked = false;
                    }

                    if (!ViewClass.TS1.TSPVM.RedLedStatusChecked && Status[1] == "CH1R=1")
                    {
                        ViewClass.TS1.TSPVM.RedLedStatusChecked = true;
                    }

                    if (ViewClass.TS1.TSPVM.GreenLedStatusChecked && Status[2] == "CH1G=0")
                    {
                        ViewClass.TS1.TSPVM.GreenLedStatusChecked = false;
                    }

                    if (!ViewClass.TS1.TSPVM.GreenLedStatusChecked && Status[2] == "CH1G=1")
                    {
                        ViewClass.TS1.TSPVM.GreenLedStatusChecked = true;
                    }

                    if (ViewClass.TS1.TSPVM.BlueLedStatusChecked && Status[3] == "CH1B=0")
                    {
                        ViewClass.TS1.TSPVM.BlueLedStatusChecked = false;
                    }

                    if (!ViewClass.TS1.TSPVM.BlueLedStatusChecked && Status[3] == "CH1B=1")
                    {
                        ViewClass.TS1.TSPVM.BlueLedStatusChecked = true;
                    }

                    if (ViewClass.TS1.TSPVM.TSStatusChecked && Status[4] == "CH1SC1=0")
                    {
                        ViewClass.TS1.TSPVM.TSStatusChecked = false;
                    }

                    if (!ViewClass.TS1.TSPVM.TSStatusChecked && Status[4] == "CH1SC1=1")
                    {
                        ViewClass.TS1.TSPVM.TSStatusChecked = true;
                    }

                    if (ViewClass.TS1.TSPVM.USStatusChecked && Status[5] == "CH1SC2=0")
                    {
                        ViewClass.TS1.TSPVM.USStatusChecked = false;
                    }

                    if (!ViewClass.TS1.TSPVM.USStatusChecked && Status[5] == "CH1SC2=1")
                    {
                        ViewClass.TS1.TSPVM.USStatusChecked = true;
                    }

                    if (ViewClass.TS1.TSPVM.RSStatusChecked && Status[6] == "CH1SC3=0")
                    {
                        ViewClass.TS1.TSPVM.RSStatusChecked = false;
                    }

                    if (!ViewClass.TS1.TSPVM.RSStatusChecked && Status[6] == "CH1SC3=1")
                    {
                        ViewClass.TS1.TSPVM.RSStatusChecked = true;
                    }
                }

                // Channel 2
                {
                    if (ViewClass.TS2.TSPVM.RedLedStatusChecked && Status[7] == "CH2R=0")
                    {
                        ViewClass.TS2.TSPVM.RedLedStatusChecked = false;
                    }

                    if (!ViewClass.TS2.TSPVM.RedLedStatusChecked && Status[7] == "CH2R=1")
                    {
                        ViewClass.TS2.TSPVM.RedLedStatusChecked = true;
                    }

                    if (ViewClass.TS2.TSPVM.GreenLedStatusChecked && Status[8] == "CH2G=0")
                    {
                        ViewClass.TS2.TSPVM.GreenLedStatusChecked = false;
                    }

                    if (!ViewClass.TS2.TSPVM.GreenLedStatusChecked && Status[8] == "CH2G=1")
                    {
                        ViewClass.TS2.TSPVM.GreenLedStatusChecked = true;
                    }

                    if (ViewClass.TS2.TSPVM.BlueLedStatusChecked && Status[9] == "CH2B=0")
                    {
                        ViewClass.TS2.TSPVM.BlueLedStatusChecked = false;
                    }

                    if (!ViewClass.TS2.TSPVM.BlueLedStatusChecked && Status[9] == "CH2B=1")
                    {
                        ViewClass.TS2.TSPVM.BlueLedStatusChecked = true;
                    }

                    if (ViewClass.TS2.TSPVM.TSStatusChecked && Status[10] == "CH2SC1=0")
                    {
                        ViewClass.TS2.TSPVM.TSStatusChecked = false;
                    }

                    if (!ViewClass.TS2.TSPVM.TSStatusChecked && Status[10] == "CH2SC1=1")
                    {
                        ViewClass.TS2.TSPVM.TSStatusChecked = true;
                    }

                    if (ViewClass.TS2.TSPVM.USStatusChecked && Status[11] == "CH2SC2=0")
                    {
                        ViewClass.TS2.TSPVM.USStatusChecked = false;
                    }

                    if (!ViewClass.TS2.TSPVM.USStatusChecked && Status[11] == "CH2SC2=1")
                    {
                        ViewClass.TS2.TSPVM.USStatusChecked = true;
                    }

                    if (ViewClass.TS2.TSPVM.RSStatusChecked && Status[12] == "CH2SC3=0")
                    {
                        ViewClass.TS2.TSPVM.RSStatusChecked = false;
                    }

                    if (!ViewClass.TS2.TSPVM.RSStatusChecked && Status[12] == "CH2SC3=1")
                    {
                        ViewClass.TS2.TSPVM.RSStatusChecked = true;
                    }
                }

                // Channel 3
                {
                    if (ViewClass.TS3.TSPVM.RedLedStatusChecked && Status[13] == "CH3R=0")
                    {
                        ViewClass.TS3.TSPVM.RedLedStatusChecked = false;
                    }

                    if (!ViewClass.TS3.TSPVM.RedLedStatusChecked && Status[13] == "CH3R=1")
                    {
                        ViewClass.TS3.TSPVM.RedLedStatusChecked = true;
                    }

                    if (ViewClass.TS3.TSPVM.GreenLedStatusChecked && Status[14] == "CH3G=0")
                    {
                        ViewClass.TS3.TSPVM.GreenLedStatusChecked = false;
                    }

                    if (!ViewClass.TS3.TSPVM.GreenLedStatusChecked && Status[14] == "CH3G=1")
                    {
                        ViewClass.TS3.TSPVM.GreenLedStatusChecked = true;
                    }

                    if (ViewClass.TS3.TSPVM.BlueLedStatusChecked && Status[15] == "CH3B=0")
                    {
                        ViewClass.TS3.TSPVM.BlueLedStatusChecked = false;
                    }

                    if (!ViewClass.TS3.TSPVM.BlueLedStatusChecked && Status[15] == "CH3B=1")
                    {
                        ViewClass.TS3.TSPVM.BlueLedStatusChecked = true;
                    }

                    if (ViewClass.TS3.TSPVM.TSStatusChecked && Status[16] == "CH3SC1=0")
                    {
                        ViewClass.TS3.TSPVM.TSStatusChecked = false;
                    }

                    if (!ViewClass.TS3.TSPVM.TSStatusChecked && Status[16] == "CH3SC1=1")
                    {
                        ViewClass.TS3.TSPVM.TSStatusChecked = true;
                    }

                    if (ViewClass.TS3.TSPVM.USStatusChecked && Status[17] == "CH3SC2=0")
                    {
                        ViewClass.TS3.TSPVM.USStatusChecked = false;
                    }

                    if (!ViewClass.TS3.TSPVM.USStatusChecked && Status[17] == "CH3SC2=1")
                    {
                        ViewClass.TS3.TSPVM.USStatusChecked = true;
                    }

                    if (ViewClass.TS3.TSPVM.RSStatusChecked && Status[18] == "CH3SC3=0")
                    {
                        ViewClass.TS3.TSPVM.RSStatusChecked = false;
                    }

                    if (!ViewClass.TS3.TSPVM.RSStatusChecked && Status[18] == "CH3SC3=1")
                    {
                        ViewClass.TS3.TSPVM.RSStatusChecked = true;
                    }
                }

                // Channel 4
                {
                    if (ViewClass.TS4.TSPVM.RedLedStatusChecked && Status[19] == "CH4R=0")
                    {
                        ViewClass.TS4.TSPVM.RedLedStatusChecked = false;
                    }

                    if (!ViewClass.TS4.TSPVM.RedLedStatusChecked && Status[19] == "CH4R=1")
                    {
                        ViewClass.TS4.TSPVM.RedLedStatusChecked = true;
                    }

                    if (ViewClass.TS4.TSPVM.GreenLedStatusChecked && Status[20] == "CH4G=0")
                    {
                        ViewClass.TS4.TSPVM.GreenLedStatusChecked = false;
                    }

                    if (!ViewClass.TS4.TSPVM.GreenLedStatusChecked && Status[20] == "CH4G=1")
                    {
                        ViewClass.TS4.TSPVM.GreenLedStatusChecked = true;
                    }

                    if (ViewClass.TS4.TSPVM.BlueLedStatusChecked && Status[21] == "CH4B=0")
                    {
                        ViewClass.TS4.TSPVM.BlueLedStatusChecked = false;
                    }

                    if (!ViewClass.TS4.TSPVM.BlueLedStatusChecked && Status[21] == "CH4B=1")
                    {
                        ViewClass.TS4.TSPVM.BlueLedStatusChecked = true;
                    }

                    if (ViewClass.TS4.TSPVM.TSStatusChecked && Status[22] == "CH4SC1=0")
                    {
                        ViewClass.TS4.TSPVM.TSStatusChecked = false;
                    }

                    if (!ViewClass.TS4.TSPVM.TSStatusChecked && Status[22] == "CH4SC1=1")
                    {
                        ViewClass.TS4.TSPVM.TSStatusChecked = true;
                    }

                    if (ViewClass.TS4.TSPVM.USStatusChecked && Status[23] == "CH4SC2=0")
                    {
                        ViewClass.TS4.TSPVM.USStatusChecked = false;
                    }

                    if (!ViewClass.TS4.TSPVM.USStatusChecked && Status[23] == "CH4SC2=1")
                    {
                        ViewClass.TS4.TSPVM.USStatusChecked = true;
                    }

                    if (ViewClass.TS4.TSPVM.RSStatusChecked && Status[24] == "CH4SC3=0")
                    {
                        ViewClass.TS4.TSPVM.RSStatusChecked = false;
                    }

                    if (!ViewClass.TS4.TSPVM.RSStatusChecked && Status[24] == "CH4SC3=1")
                    {
                        ViewClass.TS4.TSPVM.RSStatusChecked = true;
                    }
                }
            }
            catch (Exception)
            {
                // Ignored
            }
        }

        /// <summary>
        /// Each channel n uses four items starting at 1+4(n-1). The first item of each group is not
        /// read, and red, green and blue come from the three after it. For channel 2 that is items
        /// 5 to 8, with 6, 7 and 8 read. A value that fails to parse stops the method, leaving
        /// earlier channels updated and later ones as they were.
        /// </summary>
        private void UpdateLedBrightnessState(List<string> State)
        {
            try
            {
                // Channel 1
                int ChangeValue = int.Parse(State[2]);
                if (ViewClass.TS1.TSPVM.RedLedBrightnessValue != ChangeValue)
                {
                    ViewClass.TS1.TSPVM.RedLedBrightnessValue = ChangeValue;
                }

                ChangeValue = int.Parse(State[3]);
                if (ViewClass.TS1.TSPVM.GreenLedBrightnessValue != ChangeValue)
                {
                    ViewClass.TS1.TSPVM.GreenLedBrightnessValue = ChangeValue;
                }

                ChangeValue = int.Parse(State[4]);
                if (ViewClass.TS1.TSPVM.BlueLedBrightnessValue != ChangeValue)
                {
                    ViewClass.TS1.TSPVM.BlueLedBrightnessValue = ChangeValue;
                }

                // Channel 2
                ChangeValue = int.Parse(State[6]);
                if (ViewClass.TS2.TSPVM.RedLedBrightnessValue != ChangeValue)
                {
                    ViewClass.TS2.TSPVM.RedLedBrightnessValue = ChangeValue;
                }

                ChangeValue = int.Parse(State[7]);
                if (ViewClass.TS2.TSPVM.GreenLedBrightnessValue != ChangeValue)
                {
                    ViewClass.TS2.TSPVM.GreenLedBrightnessValue = ChangeValue;
                }

                ChangeValue = int.Parse(State[8]);
                if (ViewClass.TS2.TSPVM.BlueLedBrightnessValue != ChangeValue)
                {
                    ViewClass.TS2.TSPVM.BlueLedBrightnessValue = ChangeValue;
                }

                // Channel 3
                ChangeValue = int.Parse(State[10]);
                if (ViewClass.TS3.TSPVM.RedLedBrightnessValue != ChangeValue)
                {
                    ViewClass.TS3.TSPVM.RedLedBrightnessValue = ChangeValue;
                }

                ChangeValue = int.Parse(State[11]);
                if (ViewClass.TS3.TSPVM.GreenLedBrightnessValue != ChangeValue)
                {
                    ViewClass.TS3.TSPVM.GreenLedBrightnessValue = ChangeValue;
                }

                ChangeValue = int.Parse(State[12]);
                if (ViewClass.TS3.TSPVM.BlueLedBrightnessValue != ChangeValue)
                {
                    ViewClass.TS3.TSPVM.BlueLedBrightnessValue = ChangeValue;
                }

                // Channel 4
                ChangeValue = int.Parse(State[14]);
                if (ViewClass.TS4.TSPVM.RedLedBrightnessValue != ChangeValue)
                {
                    ViewClass.TS4.TSPVM.RedLedBrightnessValue = ChangeValue;
                }

                ChangeValue = int.Parse(State[15]);
                if (ViewClass.TS4.TSPVM.GreenLedBrightnessValue != ChangeValue)
                {
                    ViewClass.TS4.TSPVM.GreenLedBrightnessValue = ChangeValue;
                }

                ChangeValue = int.Parse(State[16]);
                if (ViewClass.TS4.TSPVM.BlueLedBrightnessValue != ChangeValue)
                {
                    ViewClass.TS4.TSPVM.BlueLedBrightnessValue = ChangeValue;
                }
            }
            catch (Exception)
            {
                // Ignored
            }
        }
        #endregion

        /// <summary>
        /// Stops polling before disconnecting, so no tick sends on a closed connection. Nothing
        /// else in this class stops the timer, so it keeps polling until Close is called, either by
        /// ComErrorCallback or by the owner.
        /// </summary>
        public void Close()
        {
            StatusTimer.Stop();
            Device.Disconnect();
        }

    }
}

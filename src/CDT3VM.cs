/*
 * View model for a device window that connects to the device at its IpAddressDante when it is
 * built, sets up three mic panels and one TS panel, and keeps them in step with the device. Two
 * DispatcherTimers poll the device. Every 1000 ms one asks for LED brightness, ArmC state, remote
 * gain state, mic gain while remote gain is off, and, once only, the async IP and port. Every 200
 * ms the other asks for LED switch status, and for mic gain while remote gain is on. Each poll
 * reply goes to StatusResponseCallback, which dispatches on the command name and updates bound
 * properties only when the device value differs. User actions go the other way, through
 * DelegateCommands and the MicGainValue setter, which send set commands, and Close stops both
 * timers and disconnects on reboot or a communication error.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Windows;
using System.Windows.Threading;

namespace Garlelio
{
    public class CDT3VM : ViewModelBase
    {
        #region Private Members
        /// <summary>
        /// View whose Mic1 to Mic3 and TS1 panels this view model reads and writes directly; it
        /// also supplies MainWinVM for error reporting.
        /// </summary>
        private readonly CDT3 ViewClass;
        private readonly DispatcherTimer StatusTimer;
        private readonly DispatcherTimer TSStatusTimer;
        /// <summary>
        /// False until the first status tick, which sets it and requests GASIP, so the async IP and
        /// port are read from the device once per instance.
        /// </summary>
        private bool InitialStatusRead;
        private DeviceInformation selectedDeviceInfo;
        private string Model = "";
        private string Name = "";
        private string Address = "";
        private string AddressMAC = "";
        private bool armCChecked;
        private string asyncIPAddress = "";
        private string asyncPort = "";
        private string deviceImageFilename = "";
        private bool remoteGainChecked;
        private int micGainValue;

        #endregion Private Members

        #region Constant Members

        /// <summary>
        /// Period of the general status poll; DoReboot also waits this long before closing.
        /// </summary>
        internal const int StatusPeriodMS = 1000;
        /// <summary>
        /// Period of the faster poll for LED switch status and, while remote gain is on, mic gain.
        /// </summary>
        internal const int TSStatusPeriodMS = 200;

        #endregion Constant Members

        #region Public Members

        public enum CHANNELS
        {
            ALL = 0,
            CH_1 = 1,
            CH_2 = 2,
            CH_3 = 3
        }


        /// <summary>
        /// When false, setting MicGainValue updates the value and the UI without sending SMGAIN;
        /// StatusResponseCallback clears it around a polled update and then sets it back to true.
        /// </summary>
        public bool EnableDeviceUpdate { get; set; } = true;

        #endregion Public Members

        #region Constructor

        public CDT3VM(CDT3 View, DeviceInformation Info)
        {
            // ViewClass must be set before SelectedDeviceInfo, because that setter calls
            // UpdateChannelLabel, which reads the mic panels through ViewClass.
            ViewClass = View;
            SelectedDeviceInfo = Info;
            DevInfoModel = SelectedDeviceInfo.ModelName;
            DevInfoName = SelectedDeviceInfo.Name;
            DevInfoAddress = SelectedDeviceInfo.IpAddressDante;
            DevInfoAddressMAC = SelectedDeviceInfo.MacAddressDante;

            // Connects before any command is built; a later communication failure calls
            // ComErrorCallback, which closes this view model and reports to the main window.
            Device.Connect(SelectedDeviceInfo.IpAddressDante, AppParameters.Instance.Port,
                new Device.CommunicationErrorDelegate(ComErrorCallback));
           
            // Only the exact model name CDT3 gets the first image; every other model name gets the
            // MK2 image.
            if (SelectedDeviceInfo.ModelName == "CDT3")
            { 
                DeviceImageFilename = @"/Images/CDT3-BACK.png";
            }
            else
            {
                DeviceImageFilename = @"/Images/CDT3-MK2-BACK.png";
            }

            ArmCCommand = new DelegateCommand(DoArmC, CanArmC);
            RemoteGainCommand = new DelegateCommand(DoRemoteGain, CanRemoteGain);
            AsyncIPAddressCommand = new DelegateCommand(DoAsyncIPAddress, CanAsyncIPAddress);
            RebootCommand = new DelegateCommand(DoReboot, CanReboot);

            // Phantom power is shown as on for all three mics and its controls are disabled, so
            // the user cannot change it here.
            ViewClass.Mic1.MicVM.PhantomPowerChecked = true;
            ViewClass.Mic1.MicVM.PhantomPowerPropertiesIsEnabled = false;
            ViewClass.Mic2.MicVM.PhantomPowerChecked = true;
            ViewClass.Mic2.MicVM.PhantomPowerPropertiesIsEnabled = false;
            ViewClass.Mic3.MicVM.PhantomPowerChecked = true;
            ViewClass.Mic3.MicVM.PhantomPowerPropertiesIsEnabled = false;

            ViewClass.Mic1.MicVM.InputFilterSupported = false;
            ViewClass.Mic2.MicVM.InputFilterSupported = false;
            ViewClass.Mic3.MicVM.InputFilterSupported = false;

            // Only the USP and RSP checkboxes of TS1 are hidden; its LED and status controls stay
            // visible and are driven by the polls.
            ViewClass.TS1.USPCheckbox.Visibility = Visibility.Hidden;
            ViewClass.TS1.RSPCheckbox.Visibility = Visibility.Hidden;

            // Timers start last, after the commands and panels are set up, so the first ticks find
            // everything ready; DispatcherTimer ticks run on the dispatcher's thread.
            StatusTimer = new DispatcherTimer(DispatcherPriority.Render)
            {
                Interval = TimeSpan.FromMilliseconds(StatusPeriodMS)
            };
            StatusTimer.Tick += StatusTimer_Tick;
            StatusTimer.Start();

            TSStatusTimer = new DispatcherTimer(DispatcherPriority.Render)
            {
                Interval = TimeSpan.FromMilliseconds(TSStatusPeriodMS)
            };
            TSStatusTimer.Tick += TSStatusTimer_Tick;
            TSStatusTimer.Start();
        }

        #endregion Constructor

        #region Properties
        public DeviceInformation SelectedDeviceInfo
        {
            get => selectedDeviceInfo;
            // Raises only its own change and refreshes the channel labels; ArmCVisibility and
            // MicGainVisibility are not re-raised, and the DevInfo properties are not copied
            // again.
            set
            {
                selectedDeviceInfo = value;
                RaisePropertyChanged("SelectedDeviceInfo");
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

        public bool ArmCChecked
        {
            get => armCChecked;
            set
            {
                armCChecked = value;
                RaisePropertyChanged("ArmCChecked");
            }
        }

        public DelegateCommand ArmCCommand { get; set; }

        /// <summary>
        /// Sends SARMC with 1 or 0 taken from the current ArmCChecked; setting ArmCChecked alone,
        /// as the GARMC poll does, sends nothing.
        /// </summary>
        private void DoArmC(object obj)
        {
            DeviceCommand command = new DeviceCommand
            {
                Command = "SARMC"
            };
            if (ArmCChecked)
            {
                command.Data.Add("1");
            }
            else
            {
                command.Data.Add("0");
            }
            Device.Send(command);
        }

        private bool CanArmC(object obj)
        {
            return true;
        }

        /// <summary>
        /// Hidden for model CDT3 and visible for any other model; computed on each read from
        /// SelectedDeviceInfo.
        /// </summary>
        public Visibility ArmCVisibility
        {
            get
            {
                if (SelectedDeviceInfo.ModelName == "CDT3")
                {
                    return Visibility.Hidden;
                }
                return Visibility.Visible;
            }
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
        /// Only the address is checked with IPAddress.TryParse; AsyncPort is sent as typed, joined
        /// by a colon into one data item, the same address:port form that UpdateASyncIPAddrPort
        /// splits. An address that fails to parse sends nothing and shows a warning instead.
        /// </summary>
        private void DoAsyncIPAddress(object obj)
        {
            if (IPAddress.TryParse(AsyncIPAddress, out IPAddress _))
            {
                string Data = AsyncIPAddress + ":" + AsyncPort;
                Device.Send(new DeviceCommand
                {
                    Command = "SASIP",
                    Data = { Data }
                });
            }
            else
            {
                _ = MessageBox.Show("Invalid IP Address!\n\r" +
                    "\rPlease enter a valid IP Address and Port Number.",
                    "Warning", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        private bool CanAsyncIPAddress(object obj)
        {
            return true;
        }

        public DelegateCommand RebootCommand { get; set; }

        /// <summary>
        /// After sending REBOOT, blocks the calling thread for StatusPeriodMS (1000 ms), then stops
        /// polling and disconnects; no reply callback is attached.
        /// </summary>
        private void DoReboot(object obj)
        {
            Device.Send(new DeviceCommand
            {
                Command = "REBOOT"
            });
            System.Threading.Thread.Sleep(StatusPeriodMS);
            Close(); 
        }

        private bool CanReboot(object obj)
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

        #endregion Properties

        #region Callbacks
        /// <summary>
        /// Close runs first, so the timers stop before the main window view model is told of the
        /// error.
        /// </summary>
        public void ComErrorCallback(DeviceCommand Cmd)
        {
            Close();
            ViewClass.MainWinVM.DeviceComError();
        }

        /// <summary>
        /// GRGB, GARMC and GGPEN go out on every tick. GMGAIN is sent here only while remote gain
        /// is off, and the 200 ms timer sends it only while remote gain is on, so exactly one timer
        /// polls it at a time.
        /// </summary>
        private void StatusTimer_Tick(object sender, EventArgs e)
        {
            // Read status
            Device.Send(new DeviceCommand
            {
                Command = "GRGB",
                ResponseCallback = StatusResponseCallback,
                Data = { "0" }
            });
            Device.Send(new DeviceCommand
            {
                Command = "GARMC",
                ResponseCallback = StatusResponseCallback
            });
            Device.Send(new DeviceCommand
            {
                Command = "GGPEN",
                ResponseCallback = StatusResponseCallback
            });

            if (!RemoteGainChecked)
            {
                Device.Send(new DeviceCommand
                {
                    Command = "GMGAIN",
                    ResponseCallback = StatusResponseCallback
                });
            }

            // The flag is set before sending, so GASIP is requested once even if no reply arrives.
            if (!InitialStatusRead)
            {
                InitialStatusRead = true;

                Device.Send(new DeviceCommand
                {
                    Command = "GASIP",
                    ResponseCallback = StatusResponseCallback
                });
            }
        }

        /// <summary>
        /// GTS goes out every 200 ms; GMGAIN is added only while RemoteGainChecked is true.
        /// </summary>
        private void TSStatusTimer_Tick(object sender, EventArgs e)
        {
            // Read status
            Device.Send(new DeviceCommand
            {
                Command = "GTS",
                ResponseCallback = StatusResponseCallback,
                Data = { "0" }
            });

            if (RemoteGainChecked)
            {
                Device.Send(new DeviceCommand
                {
                    Command = "GMGAIN",
                    ResponseCallback = StatusResponseCallback
                });
            }
        }

        // Called when a response is recieved
        private void StatusResponseCallback(DeviceResponse Rsp)
        {
            // Replies other than ACK, and ACKs for commands not listed below, are ignored.
            if (Rsp.Response == "ACK")
            {
                switch (Rsp.Command)
                {
                    case "GTS":
                        // Requires exactly five data items with the first equal to 1; items 1 to 4
                        // are then the LED and switch fields read by UpdateLedSwitchStatus.
                        if(Rsp.Data.Count == 5 && Rsp.Data[0] == "1")
                        {
                            UpdateLedSwitchStatus(Rsp.Data);
                        }
                        break;
                    case "GRGB":
                        // Same five-item, first-is-1 check; UpdateLedBrightnessState reads items 2
                        // to 4 and does not use item 1.
                        if (Rsp.Data.Count == 5 && Rsp.Data[0] == "1")
                        {
                            UpdateLedBrightnessState(Rsp.Data);
                        }
                        break;
                    case "GARMC":
                        // Changes ArmCChecked only when the device disagrees, so repeated equal
                        // replies raise no change; data other than 0 or 1 leaves it as it is.
                        if (ArmCChecked == true && Rsp.Data[0] == "0")
                        {
                            // Got the OFF response
                            ArmCChecked = false;
                        }
                        else if (ArmCChecked == false && Rsp.Data[0] == "1")
                        {
                            // Got the ON response
                            ArmCChecked = true;
                        }
                        break;
                    case "GGPEN":
                        // Same pattern for remote gain; flipping RemoteGainChecked here also moves
                        // GMGAIN polling between the two timers from their next ticks.
                        if (RemoteGainChecked == true && Rsp.Data[0] == "0")
                        {
                            // Got the OFF response
                            RemoteGainChecked = false;
                        }
                        else if (RemoteGainChecked == false && Rsp.Data[0] == "1")
                        {
                            // Got the ON response
                            RemoteGainChecked = true;
                        }
                        break;
                    case "GMGAIN":
                        // Example: with MicGainValue 10 and a reply of 12, the value becomes 12
                        // and the UI updates, but no SMGAIN is sent; a reply of 10 changes
                        // nothing.
                        int GainValue = int.Parse(Rsp.Data[0]);
                        // Device updates are held off, so the polled gain is shown without being
                        // sent back to the device.
                        if (GainValue != MicGainValue)
                        {
                            EnableDeviceUpdate = false;
                            MicGainValue = GainValue;
                            EnableDeviceUpdate = true;
                        }
                        break;
                    case "GASIP":
                        UpdateASyncIPAddrPort(Rsp.Data);
                        break;
                }
            }
        }

        /// <summary>
        /// Stops both timers before disconnecting, so no further poll ticks send commands; reached
        /// from DoReboot, from ComErrorCallback and from any outside caller.
        /// </summary>
        public void Close()
        {
            TSStatusTimer.Stop();
            StatusTimer.Stop();
            Device.Disconnect();
        }

        /// <summary>
        /// Copies the first three channel labels from SelectedDeviceInfo to Mic1, Mic2 and Mic3,
        /// skipping a panel whose MicVM is null and assigning only when the label differs. Any
        /// exception is caught and ignored, so the panels after the failing one keep their old
        /// labels.
        /// </summary>
        private void UpdateChannelLabel()
        {
            try
            {
                if (ViewClass.Mic1.MicVM != null)
                {
                    if (ViewClass.Mic1.MicVM.ChannelLabel != SelectedDeviceInfo.Channels[0].Label)
                    {
                        ViewClass.Mic1.MicVM.ChannelLabel = SelectedDeviceInfo.Channels[0].Label;
                    }
                }
                if (ViewClass.Mic2.MicVM != null)
                {
                    if (ViewClass.Mic2.MicVM.ChannelLabel != SelectedDeviceInfo.Channels[1].Label)
                    {
                        ViewClass.Mic2.MicVM.ChannelLabel = SelectedDeviceInfo.Channels[1].Label;
                    }
                }
                if (ViewClass.Mic3.MicVM != null)
                {
                    if (ViewClass.Mic3.MicVM.ChannelLabel != SelectedDeviceInfo.Channels[2].Label)
                    {
                        ViewClass.Mic3.MicVM.ChannelLabel = SelectedDeviceInfo.Channels[2].Label;
                    }
                }
                
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Same rule as ArmCVisibility: hidden only for model CDT3.
        /// </summary>
        public Visibility MicGainVisibility
        {
            get
            {
                if (SelectedDeviceInfo.ModelName == "CDT3")
                {
                    return Visibility.Hidden;
                }
                return Visibility.Visible;
            }
        }

        public bool RemoteGainChecked
        {
            get => remoteGainChecked;
            set
            {
                remoteGainChecked = value;
                RaisePropertyChanged("RemoteGainChecked");
            }
        }

        public DelegateCommand RemoteGainCommand { get; set; }
        /// <summary>
        /// Sends SGPEN with 1 or 0 taken from RemoteGainChecked; the GGPEN poll later reads the
        /// device state back.
        /// </summary>
        private void DoRemoteGain(object obj)
        {
            DeviceCommand command = new DeviceCommand
            {
                Command = "SGPEN"
            };
            if (RemoteGainChecked)
            {
                command.Data.Add("1");
            }
            else
            {
                command.Data.Add("0");
            }
            Device.Send(command);
        }

        private bool CanRemoteGain(object obj)
        {
            return true;
        }

        public int MicGainValue
        {
            get => micGainValue;
            // Sends SMGAIN to the device unless device updates are held off, as they are for a
            // GMGAIN poll reply.
            set
            {
                // The field is stored before DoMicGain runs so that SMGAIN carries the new value,
                // and the change notice is raised after the send.
                micGainValue = value;
                if (EnableDeviceUpdate)
                {
                    DoMicGain(null);
                }
                RaisePropertyChanged("MicGainValue");
            }
        }

        /// <summary>
        /// Sends the current MicGainValue as a decimal string with no reply callback.
        /// </summary>
        private void DoMicGain(object obj)
        {
            Device.Send(new DeviceCommand
            {
                Command = "SMGAIN",
                Data = { MicGainValue.ToString() }
            });
        }

        /// <summary>
        /// Expects one item in address:port form, so for a reply of A:B, AsyncIPAddress becomes A
        /// and AsyncPort becomes B, each set only when different. Data with no colon throws on
        /// Items[1] after the address is already updated, and the catch turns that into a failed
        /// Debug.Assert in debug builds.
        /// </summary>
        private void UpdateASyncIPAddrPort(List<string> Data)
        {
            try
            {
                string[] Items = Data[0].Split(':');
                if (AsyncIPAddress != Items[0])
                {
                    AsyncIPAddress = Items[0];
                }
                if (AsyncPort != Items[1])
                {
                    AsyncPort = Items[1];
                }
            }
            catch (Exception e)
            {
                System.Diagnostics.Debug.Assert(false, e.Message);
            }
        }

       
        // Called when the status is updated so that LED switches are updated
        void UpdateLedSwitchStatus(List<string> Status)
        {
            // Each of items 1 to 4 must match its exact CH1 text. For example, an item 1 of CH1R=1
            // checks the red LED and CH1R=0 clears it, while any other text leaves the checkbox
            // alone. Only channel 1 fields are compared.
            try
            {
                if ((ViewClass.TS1.TSPVM.RedLedStatusChecked == true) && (Status[1] == "CH1R=0"))
                {
                    ViewClass.TS1.TSPVM.RedLedStatusChecked = false;
                }
                if ((ViewClass.TS1.TSPVM.RedLedStatusChecked == false) && (Status[1] == "CH1R=1"))
                {
                    ViewClass.TS1.TSPVM.RedLedStatusChecked = true;
                }
                if ((ViewClass.TS1.TSPVM.GreenLedStatusChecked == true) && (Status[2] == "CH1G=0"))
                {
                    ViewClass.TS1.TSPVM.GreenLedStatusChecked = false;
                }
                if ((ViewClass.TS1.TSPVM.GreenLedStatusChecked == false) && (Status[2] == "CH1G=1"))
                {
                    ViewClass.TS1.TSPVM.GreenLedStatusChecked = true;
                }
                if ((ViewClass.TS1.TSPVM.BlueLedStatusChecked == true) && (Status[3] == "CH1B=0"))
                {
                    ViewClass.TS1.TSPVM.BlueLedStatusChecked = false;
                }
                if ((ViewClass.TS1.TSPVM.BlueLedStatusChecked == false) && (Status[3] == "CH1B=1"))
                {
                    ViewClass.TS1.TSPVM.BlueLedStatusChecked = true;
                }
                if ((ViewClass.TS1.TSPVM.TSStatusChecked == true) && (Status[4] == "CH1SC=0"))
                {
                    ViewClass.TS1.TSPVM.TSStatusChecked = false;
                }
                if ((ViewClass.TS1.TSPVM.TSStatusChecked == false) && (Status[4] == "CH1SC=1"))
                {
                    ViewClass.TS1.TSPVM.TSStatusChecked = true;
                }
            }
            catch (Exception e)
            {
                System.Diagnostics.Debug.Assert(false, e.Message);
            }
        }

        // Called when the brightness is updated so that the LED Brightness Sliders are set
        void UpdateLedBrightnessState(List<string> State)
        {
            try
            {
                // Items 2, 3 and 4 hold the red, green and blue brightness. A non-numeric item
                // throws, which skips the colours after it, and the catch asserts in debug builds.
                int Value = int.Parse(State[2]);
                if (ViewClass.TS1.TSPVM.RedLedBrightnessValue != Value)
                {
                    ViewClass.TS1.TSPVM.RedLedBrightnessValue = Value;
                }
                Value = int.Parse(State[3]);
                if (ViewClass.TS1.TSPVM.GreenLedBrightnessValue != Value)
                {
                    ViewClass.TS1.TSPVM.GreenLedBrightnessValue = Value;
                }
                Value = int.Parse(State[4]);
                if (ViewClass.TS1.TSPVM.BlueLedBrightnessValue != Value)
                {
                    ViewClass.TS1.TSPVM.BlueLedBrightnessValue = Value;
                }
            }
            catch (Exception e)
            {
                System.Diagnostics.Debug.Assert(false, e.Message);
            }
        }

        #endregion Callbacks
    }
}

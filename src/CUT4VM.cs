/*
 * View model for one device's page. The constructor copies the DeviceInformation fields into
 * bindable properties, opens the Device connection on the control address and starts a one-second
 * DispatcherTimer. On each tick the timer sends a batch of status queries, and all their replies
 * go to StatusResponseCallback. That callback routes acknowledged replies by command name to
 * update methods, which write into this class's toggles and into the TSPVM objects of the view's
 * TS1 to TS4, assigning a value only when it differs from the current one. The Identify, ArmC and
 * async-address commands send the user's settings to the device, and Close stops polling before
 * disconnecting.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.NetworkInformation;
using System.Windows;
using System.Windows.Threading;

namespace Garlelio
{
    public class CUT4VM : ViewModelBase
    {
        /// <summary>
        /// Owning view; its TS1 to TS4 children receive the polled LED and switch state, and its
        /// MainWinVM is told about communication errors.
        /// </summary>
        private readonly CUT4 ViewClass;
        /// <summary>
        /// Backing fields for the DevInfo properties below, filled once in the constructor from the
        /// DeviceInformation passed in.
        /// </summary>
        private string Model = "";
        private string Name = "";
        private string Address = "";
        private string AddressMAC = "";
        private string CtrlIPAddress = "";
        private string CtrlMACAddress = "";

        /// <summary>
        /// Seconds between status polls, used as the timer interval.
        /// </summary>
        internal const int StatusPeriodS = 1;
        /// <summary>
        /// A DispatcherTimer raises Tick on its dispatcher's thread, so the queries in
        /// StatusTimer_Tick are sent from there.
        /// </summary>
        private readonly DispatcherTimer StatusTimer;
        /// <summary>
        /// Makes the GASIP request go out on the first tick only.
        /// </summary>
        private bool InitialStatusRead = false;

        private DeviceInformation selectedDeviceInfo;

        public CUT4VM(CUT4 View, DeviceInformation Info)
        {
            ViewClass = View;

            // Assigned first because the next lines read from it; a null Info makes the
            // constructor throw at the first read.
            SelectedDeviceInfo = Info;

            DevInfoModel = SelectedDeviceInfo.ModelName;
            DevInfoName = SelectedDeviceInfo.Name;
            DevInfoAddress = SelectedDeviceInfo.IpAddressDante;
            DevInfoControlIPAddress = SelectedDeviceInfo.IpAddressControl;
            DevInfoAddressMAC = SelectedDeviceInfo.MacAddressDante;
            DevInfoControlMACAddress = SelectedDeviceInfo.MacAddressControl;
            // Connects with the control IP address and the application-wide port; ComErrorCallback
            // is registered so a communication error closes this view model.
            Device.Connect(SelectedDeviceInfo.IpAddressControl, AppParameters.Instance.Port, ComErrorCallback);

            DeviceImageFilename = @"/Images/CUT4-MK3-BACK.png";

            // Each Can method returns true, so these commands are always enabled.
            IdentifyCommand = new DelegateCommand(DoIdentify, CanIdentify);

            ArmCCommand = new DelegateCommand(DoArmC, CanArmC);

            AsyncIPAddressCommand = new DelegateCommand(DoAsyncIPAddress, CanAsyncIPAddress);

            // The first tick, and so the first status query, comes one StatusPeriodS interval
            // after Start, not immediately.
            StatusTimer = new DispatcherTimer(DispatcherPriority.Render) { Interval = TimeSpan.FromSeconds(StatusPeriodS) };
            StatusTimer.Tick += StatusTimer_Tick;
            StatusTimer.Start();
        }

        public DeviceInformation SelectedDeviceInfo
        {
            get { return selectedDeviceInfo; }
            set { selectedDeviceInfo = value; RaisePropertyChanged("SelectedDeviceInfo"); }
        }

        /// <summary>
        /// Each setter raises PropertyChanged with a literal name, which must match the property
        /// name for bindings to refresh.
        /// </summary>
        public string DevInfoModel
        {
            get { return Model; }
            set { Model = value; RaisePropertyChanged("DevInfoModel"); }
        }
        public string DevInfoName
        {
            get { return Name; }
            set { Name = value; RaisePropertyChanged("DevInfoName"); }
        }
        public string DevInfoAddress
        {
            get { return Address; }
            set { Address = value; RaisePropertyChanged("DevInfoAddress"); }
        }
        public string DevInfoAddressMAC
        {
            get { return AddressMAC; }
            set { AddressMAC = value; RaisePropertyChanged("DevInfoAddressMAC"); }
        }

        public string DevInfoControlIPAddress
        {
            get { return CtrlIPAddress; }
            set { CtrlIPAddress = value; RaisePropertyChanged("DevInfoControlIPAddress"); }
        }
        public string DevInfoControlMACAddress
        {
            get { return CtrlMACAddress; }
            set { CtrlMACAddress = value; RaisePropertyChanged("DevInfoControlMACAddress"); }
        }

        /// <summary>
        /// Set by the user through the binding and also overwritten by UpdateMicIdStatus whenever
        /// the polled device state differs.
        /// </summary>
        private bool identifyChecked;
        public bool IdentifyChecked
        {
            get { return identifyChecked; }
            set { identifyChecked = value; RaisePropertyChanged("IdentifyChecked"); }
        }
        public DelegateCommand IdentifyCommand { get; set; }
        /// <summary>
        /// Reads IdentifyChecked when the command runs and sends "ID" with one data item, "1" if
        /// true and "0" otherwise. No ResponseCallback is set, so any reply is not handled here;
        /// the next QUERY poll brings the toggle back in line with the device.
        /// </summary>
        private void DoIdentify(object obj)
        {
            var req = new DeviceCommand { Command = "ID" };
            if (IdentifyChecked == true)
            {
                req.Data.Add("1");
            }
            else
            {
                req.Data.Add("0");
            }
            Device.Send(req);
        }
        private bool CanIdentify(object obj) { return true; }

        /// <summary>
        /// Same pattern as identifyChecked: written by the user and corrected from each GARMC poll
        /// reply.
        /// </summary>
        private bool armCChecked;
        public bool ArmCChecked
        {
            get { return armCChecked; }
            set { armCChecked = value; RaisePropertyChanged("ArmCChecked"); }
        }
        public DelegateCommand ArmCCommand { get; set; }
        /// <summary>
        /// Sends "SARMC" with "1" or "0" taken from ArmCChecked; no reply is handled, and the GARMC
        /// poll later sets the toggle to the device's value.
        /// </summary>
        private void DoArmC(object obj)
        {
            var req = new DeviceCommand { Command = "SARMC" };
            if (ArmCChecked == true)
            {
                req.Data.Add("1");
            }
            else
            {
                req.Data.Add("0");
            }
            Device.Send(req);
        }
        private bool CanArmC(object obj) { return true; }



        /// <summary>
        /// Filled from the first GASIP reply and then edited by the user before running
        /// AsyncIPAddressCommand.
        /// </summary>
        public string AsyncIPAddress
        {
            get { return asyncIPAddress; }
            set { asyncIPAddress = value; RaisePropertyChanged("AsyncIPAddress"); }
        }

        public string AsyncPort
        {
            get { return asyncPort; }
            set { asyncPort = value; RaisePropertyChanged("AsyncPort"); }
        }

        public DelegateCommand AsyncIPAddressCommand { get; set; }
        private void DoAsyncIPAddress(object obj)
        {
            if (IPAddress.TryParse(AsyncIPAddress, out IPAddress ipAddress))
            {
                string combinedData = AsyncIPAddress + ":" + AsyncPort;
                var req = new DeviceCommand
                {
                    Command = "SASIP",
                    Data = { combinedData }
                };
                Device.Send(req);
            }
            else
            {
                // On a parse failure nothing is sent and the entered values stay as they are.
                MessageBox.Show("Invalid IP Address!\n\r\rPlease enter a valid IP Address and Port Number.", "Warning", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }
        private bool CanAsyncIPAddress(object obj) { return true; }


        public string DeviceImageFilename
        {
            get { return deviceImageFilename; }
            set { deviceImageFilename = value; RaisePropertyChanged("DeviceImageFilename"); }
        }


        /// <summary>
        /// Close runs first so that polling stops and the connection is dropped before the main
        /// window's view model handles the error.
        /// </summary>
        public void ComErrorCallback(DeviceCommand Cmd)
        {
            Close();

            // Propagate COM error to MainWinVM.
            ViewClass.MainWinVM.DeviceComError();
        }
        /// <summary>
        /// Sends the same four queries on every tick, with no wait between them, all sharing one
        /// callback that tells replies apart by Rsp.Command. GTS and GRGB send "0" as their data,
        /// and the callback only accepts replies whose first item is that same "0".
        /// </summary>
        private void StatusTimer_Tick(object sender, EventArgs e)
        {
            var deviceCommand = new DeviceCommand
            {
                Command = "QUERY",
                ResponseCallback = StatusResponseCallback
            };
            Device.Send(deviceCommand);

            var deviceCommand1 = new DeviceCommand
            {
                Command = "GTS",
                ResponseCallback = StatusResponseCallback,
                Data = { "0" }
            };
            Device.Send(deviceCommand1);

            var deviceCommand2 = new DeviceCommand
            {
                Command = "GRGB",
                ResponseCallback = StatusResponseCallback,
                Data = { "0" }
            };
            Device.Send(deviceCommand2);

            var deviceCommand3 = new DeviceCommand
            {
                Command = "GARMC",
                ResponseCallback = StatusResponseCallback
            };
            Device.Send(deviceCommand3);

            // Retrieve initial network settings.
            if (InitialStatusRead == false)
            {
                InitialStatusRead = true;

                var deviceCommand4 = new DeviceCommand
                {
                    Command = "GASIP",
                    ResponseCallback = StatusResponseCallback
                };
                Device.Send(deviceCommand4);
            }
        }
        /// <summary>
        /// Only "ACK" replies are handled; any other Response value, and any command not listed, is
        /// ignored. Each branch checks the item count it expects before the data is used.
        /// </summary>
        private void StatusResponseCallback(DeviceResponse Rsp)
        {
            switch (Rsp.Response)
            {
                case "ACK":
                    switch (Rsp.Command)
                    {
                        case "QUERY":
                            // QUERY must return exactly one item, the ID state string.
                            if (Rsp.Data.Count == 1)
                            {
                                UpdateMicIdStatus(Rsp.Data);
                            }
                            break;

                        case "GTS":
                            // 25 items means the leading "0" plus six flags for each of four
                            // channels (1 + 4 × 6).
                            if (Rsp.Data.Count == 25)
                            {
                                if (Rsp.Data[0] == "0")
                                {
                                    UpdateLedSwitchStatus(Rsp.Data);
                                }
                            }
                            break;
                        case "GRGB":
                            // 17 items means the leading "0" plus four items per channel (1 + 4 ×
                            // 4); UpdateLedBrightnessState reads the last three of each group.
                            if (Rsp.Data.Count == 17)
                            {
                                if (Rsp.Data[0] == "0")
                                {
                                    UpdateLedBrightnessState(Rsp.Data);
                                }
                            }
                            break;
                        case "GARMC":
                            // The toggle is changed only when it disagrees with the reply, so
                            // PropertyChanged fires only on a real change; a value other than "0"
                            // or "1" leaves it as it is.
                            if (ArmCChecked == true && Rsp.Data[0] == "0")
                            {
                                ArmCChecked = false;
                            }
                            else if (ArmCChecked == false && Rsp.Data[0] == "1")
                            {
                                ArmCChecked = true;
                            }
                            break;

                        case "GASIP":
                            // The first data item is expected in "address:port" form.
                            UpdateASyncIPAddrPort(Rsp.Data);
                            break;
                    }
                    break;
            }
        }
        /// <summary>
        /// Stopping the timer before disconnecting keeps a tick from sending queries on a closed
        /// connection.
        /// </summary>
        public void Close()
        {
            StatusTimer.Stop();
            Device.Disconnect();
        }
        /// <summary>
        /// Only the exact strings "ID=ON" and "ID=OFF" change the toggle, and only when it
        /// disagrees; any other text leaves it unchanged. Exceptions, such as from an empty list,
        /// are caught and ignored.
        /// </summary>
        private void UpdateMicIdStatus(List<string> Status)
        {
            try
            {
                if (IdentifyChecked == true && Status[0] == "ID=OFF")
                {
                    IdentifyChecked = false;
                }
                else if (IdentifyChecked == false && Status[0] == "ID=ON")
                {
                    IdentifyChecked = true;
                }
            }
            catch (Exception ex) { }
        }


        /// <summary>
        /// Start empty so the bound text boxes show nothing until the GASIP reply arrives.
        /// </summary>
        private string asyncIPAddress = "";
        private string asyncPort = "";
        private string deviceImageFilename = "";
        private void UpdateASyncIPAddrPort(List<string> Data)
        {
            try
            {
                string[] settings = Data[0].Split(':');
                string ipAddress = settings[0];
                string port = settings[1];

                if (AsyncIPAddress != ipAddress)
                {
                    AsyncIPAddress = ipAddress;
                }

                if (AsyncPort != port)
                {
                    AsyncPort = port;
                }
            }
            catch (Exception ex) { }
        }


        /// <summary>
        /// Status[1] to Status[24] map in groups of six to TS1 to TS4, each group in the order R,
        /// G, B, SC1, SC2, SC3. Item k of channel n (k from 0 to 5) sits at index 1 + 6 × (n − 1) +
        /// k, so CH3's G flag is at 1 + 12 + 1 = 14. A flag changes only when the item exactly
        /// matches "CHn…=0" or "=1" and disagrees with the current value. An exception stops the
        /// method, so channels already handled keep their updates.
        /// </summary>
        private void UpdateLedSwitchStatus(List<string> Status)
        {
            try
            {
                if (ViewClass.TS1.TSPVM.RedLedStatusChecked == true && Status[1] == "CH1R=0")
                {
                    ViewClass.TS1.TSPVM.RedLedStatusChecked = false;
                }
                else if (ViewClass.TS1.TSPVM.RedLedStatusChecked == false && Status[1] == "CH1R=1")
                {
                    ViewClass.TS1.TSPVM.RedLedStatusChecked = true;
                }

                if (ViewClass.TS1.TSPVM.GreenLedStatusChecked == true && Status[2] == "CH1G=0")
                {
                    ViewClass.TS1.TSPVM.GreenLedStatusChecked = false;
                }
                else if (ViewClass.TS1.TSPVM.GreenLedStatusChecked == false && Status[2] == "CH1G=1")
                {
                    ViewClass.TS1.TSPVM.GreenLedStatusChecked = true;
                }

                if (ViewClass.TS1.TSPVM.BlueLedStatusChecked == true && Status[3] == "CH1B=0")
                {
                    ViewClass.TS1.TSPVM.BlueLedStatusChecked = false;
                }
                else if (ViewClass.TS1.TSPVM.BlueLedStatusChecked == false && Status[3] == "CH1B=1")
                {
                    ViewClass.TS1.TSPVM.BlueLedStatusChecked = true;
                }

                if (ViewClass.TS1.TSPVM.TSStatusChecked == true && Status[4] == "CH1SC1=0")
                {
                    ViewClass.TS1.TSPVM.TSStatusChecked = false;
                }
                else if (ViewClass.TS1.TSPVM.TSStatusChecked == false && Status[4] == "CH1SC1=1")
                {
                    ViewClass.TS1.TSPVM.TSStatusChecked = true;
                }

                if (ViewClass.TS1.TSPVM.USStatusChecked == true && Status[5] == "CH1SC2=0")
                {
                    ViewClass.TS1.TSPVM.USStatusChecked = false;
                }
                else if (ViewClass.TS1.TSPVM.USStatusChecked == false && Status[5] == "CH1SC2=1")
                {
                    ViewClass.TS1.TSPVM.USStatusChecked = true;
                }

                if (ViewClass.TS1.TSPVM.RSStatusChecked == true && Status[6] == "CH1SC3=0")
                {
                    ViewClass.TS1.TSPVM.RSStatusChecked = false;
                }
                else if (ViewClass.TS1.TSPVM.RSStatusChecked == false && Status[6] == "CH1SC3=1")
                {
                    ViewClass.TS1.TSPVM.RSStatusChecked = true;
                }

                //CH2
                if (ViewClass.TS2.TSPVM.RedLedStatusChecked == true && Status[7] == "CH2R=0")
                {
                    ViewClass.TS2.TSPVM.RedLedStatusChecked = false;
                }
                else if (ViewClass.TS2.TSPVM.RedLedStatusChecked == false && Status[7] == "CH2R=1")
                {
                    ViewClass.TS2.TSPVM.RedLedStatusChecked = true;
                }

                if (ViewClass.TS2.TSPVM.GreenLedStatusChecked == true && Status[8] == "CH2G=0")
                {
                    ViewClass.TS2.TSPVM.GreenLedStatusChecked = false;
                }
                else if (ViewClass.TS2.TSPVM.GreenLedStatusChecked == false && Status[8] == "CH2G=1")
                {
                    ViewClass.TS2.TSPVM.GreenLedStatusChecked = true;
                }

                if (ViewClass.TS2.TSPVM.BlueLedStatusChecked == true && Status[9] == "CH2B=0")
                {
                    ViewClass.TS2.TSPVM.BlueLedStatusChecked = false;
                }
                else if (ViewClass.TS2.TSPVM.BlueLedStatusChecked == false && Status[9] == "CH2B=1")
                {
                    ViewClass.TS2.TSPVM.BlueLedStatusChecked = true;
                }

                if (ViewClass.TS2.TSPVM.TSStatusChecked == true && Status[10] == "CH2SC1=0")
                {
                    ViewClass.TS2.TSPVM.TSStatusChecked = false;
                }
                else if (ViewClass.TS2.TSPVM.TSStatusChecked == false && Status[10] == "CH2SC1=1")
                {
                    ViewClass.TS2.TSPVM.TSStatusChecked = true;
                }

                if (ViewClass.TS2.TSPVM.USStatusChecked == true && Status[11] == "CH2SC2=0")
                {
                    ViewClass.TS2.TSPVM.USStatusChecked = false;
                }
                else if (ViewClass.TS2.TSPVM.USStatusChecked == false && Status[11] == "CH2SC2=1")
                {
                    ViewClass.TS2.TSPVM.USStatusChecked = true;
                }

                if (ViewClass.TS2.TSPVM.RSStatusChecked == true && Status[12] == "CH2SC3=0")
                {
                    ViewClass.TS2.TSPVM.RSStatusChecked = false;
                }
                else if (ViewClass.TS2.TSPVM.RSStatusChecked == false && Status[12] == "CH2SC3=1")
                {
                    ViewClass.TS2.TSPVM.RSStatusChecked = true;
                }

                //CH3
                if (ViewClass.TS3.TSPVM.RedLedStatusChecked == true && Status[13] == "CH3R=0")
                {
                    ViewClass.TS3.TSPVM.RedLedStatusChecked = false;
                }
                else if (ViewClass.TS3.TSPVM.RedLedStatusChecked == false && Status[13] == "CH3R=1")
                {
                    ViewClass.TS3.TSPVM.RedLedStatusChecked = true;
                }

                if (ViewClass.TS3.TSPVM.GreenLedStatusChecked == true && Status[14] == "CH3G=0")
                {
                    ViewClass.TS3.TSPVM.GreenLedStatusChecked = false;
                }
                else if (ViewClass.TS3.TSPVM.GreenLedStatusChecked == false && Status[14] == "CH3G=1")
                {
                    ViewClass.TS3.TSPVM.GreenLedStatusChecked = true;
                }

                if (ViewClass.TS3.TSPVM.BlueLedStatusChecked == true && Status[15] == "CH3B=0")
                {
                    ViewClass.TS3.TSPVM.BlueLedStatusChecked = false;
                }
                else if (ViewClass.TS3.TSPVM.BlueLedStatusChecked == false && Status[15] == "CH3B=1")
                {
                    ViewClass.TS3.TSPVM.BlueLedStatusChecked = true;
                }

                if (ViewClass.TS3.TSPVM.TSStatusChecked == true && Status[16] == "CH3SC1=0")
                {
                    ViewClass.TS3.TSPVM.TSStatusChecked = false;
                }
                else if (ViewClass.TS3.TSPVM.TSStatusChecked == false && Status[16] == "CH3SC1=1")
                {
                    ViewClass.TS3.TSPVM.TSStatusChecked = true;
                }

                if (ViewClass.TS3.TSPVM.USStatusChecked == true && Status[17] == "CH3SC2=0")
                {
                    ViewClass.TS3.TSPVM.USStatusChecked = false;
                }
                else if (ViewClass.TS3.TSPVM.USStatusChecked == false && Status[17] == "CH3SC2=1")
                {
                    ViewClass.TS3.TSPVM.USStatusChecked = true;
                }

                if (ViewClass.TS3.TSPVM.RSStatusChecked == true && Status[18] == "CH3SC3=0")
                {
                    ViewClass.TS3.TSPVM.RSStatusChecked = false;
                }
                else if (ViewClass.TS3.TSPVM.RSStatusChecked == false && Status[18] == "CH3SC3=1")
                {
                    ViewClass.TS3.TSPVM.RSStatusChecked = true;
                }

                //CH4
                if (ViewClass.TS4.TSPVM.RedLedStatusChecked == true && Status[19] == "CH4R=0")
                {
                    ViewClass.TS4.TSPVM.RedLedStatusChecked = false;
                }
                else if (ViewClass.TS4.TSPVM.RedLedStatusChecked == false && Status[19] == "CH4R=1")
                {
                    ViewClass.TS4.TSPVM.RedLedStatusChecked = true;
                }

                if (ViewClass.TS4.TSPVM.GreenLedStatusChecked == true && Status[20] == "CH4G=0")
                {
                    ViewClass.TS4.TSPVM.GreenLedStatusChecked = false;
                }
                else if (ViewClass.TS4.TSPVM.GreenLedStatusChecked == false && Status[20] == "CH4G=1")
                {
                    ViewClass.TS4.TSPVM.GreenLedStatusChecked = true;
                }

                if (ViewClass.TS4.TSPVM.BlueLedStatusChecked == true && Status[21] == "CH4B=0")
                {
                    ViewClass.TS4.TSPVM.BlueLedStatusChecked = false;
                }
                else if (ViewClass.TS4.TSPVM.BlueLedStatusChecked == false && Status[21] == "CH4B=1")
                {
                    ViewClass.TS4.TSPVM.BlueLedStatusChecked = true;
                }

                if (ViewClass.TS4.TSPVM.TSStatusChecked == true && Status[22] == "CH4SC1=0")
                {
                    ViewClass.TS4.TSPVM.TSStatusChecked = false;
                }
                else if (ViewClass.TS4.TSPVM.TSStatusChecked == false && Status[22] == "CH4SC1=1")
                {
                    ViewClass.TS4.TSPVM.TSStatusChecked = true;
                }

                if (ViewClass.TS4.TSPVM.USStatusChecked == true && Status[23] == "CH4SC2=0")
                {
                    ViewClass.TS4.TSPVM.USStatusChecked = false;
                }
                else if (ViewClass.TS4.TSPVM.USStatusChecked == false && Status[23] == "CH4SC2=1")
                {
                    ViewClass.TS4.TSPVM.USStatusChecked = true;
                }

                if (ViewClass.TS4.TSPVM.RSStatusChecked == true && Status[24] == "CH4SC3=0")
                {
                    ViewClass.TS4.TSPVM.RSStatusChecked = false;
                }
                else if (ViewClass.TS4.TSPVM.RSStatusChecked == false && Status[24] == "CH4SC3=1")
                {
                    ViewClass.TS4.TSPVM.RSStatusChecked = true;
                }
            }
            catch (Exception ex) { }
        }


        /// <summary>
        /// Channel n's red, green and blue values are at indexes 4n − 2, 4n − 1 and 4n, so CH1 uses
        /// 2, 3, 4 and CH4 uses 14, 15, 16. Index 4n − 3 is not read. int.Parse throws on
        /// non-numeric text; the catch then ends the method, so earlier channels are updated and
        /// the remaining ones keep their old values.
        /// </summary>
        private void UpdateLedBrightnessState(List<string> State)
        {
            try
            {
                int value;
                value = int.Parse(State[2]);
                if (ViewClass.TS1.TSPVM.RedLedBrightnessValue != value)
                {
                    ViewClass.TS1.TSPVM.RedLedBrightnessValue = value;
                }

                value = int.Parse(State[3]);
                if (ViewClass.TS1.TSPVM.GreenLedBrightnessValue != value)
                {
                    ViewClass.TS1.TSPVM.GreenLedBrightnessValue = value;
                }

                value = int.Parse(State[4]);
                if (ViewClass.TS1.TSPVM.BlueLedBrightnessValue != value)
                {
                    ViewClass.TS1.TSPVM.BlueLedBrightnessValue = value;
                }

                //CH2
                value = int.Parse(State[6]);
                if (ViewClass.TS2.TSPVM.RedLedBrightnessValue != value)
                {
                    ViewClass.TS2.TSPVM.RedLedBrightnessValue = value;
                }

                value = int.Parse(State[7]);
                if (ViewClass.TS2.TSPVM.GreenLedBrightnessValue != value)
                {
                    ViewClass.TS2.TSPVM.GreenLedBrightnessValue = value;
                }

                value = int.Parse(State[8]);
                if (ViewClass.TS2.TSPVM.BlueLedBrightnessValue != value)
                {
                    ViewClass.TS2.TSPVM.BlueLedBrightnessValue = value;
                }

                //CH3
                value = int.Parse(State[10]);
                if (ViewClass.TS3.TSPVM.RedLedBrightnessValue != value)
                {
                    ViewClass.TS3.TSPVM.RedLedBrightnessValue = value;
                }

                value = int.Parse(State[11]);
                if (ViewClass.TS3.TSPVM.GreenLedBrightnessValue != value)
                {
                    ViewClass.TS3.TSPVM.GreenLedBrightnessValue = value;
                }

                value = int.Parse(State[12]);
                if (ViewClass.TS3.TSPVM.BlueLedBrightnessValue != value)
                {
                    ViewClass.TS3.TSPVM.BlueLedBrightnessValue = value;
                }

                //CH4
                value = int.Parse(State[14]);
                if (ViewClass.TS4.TSPVM.RedLedBrightnessValue != value)
                {
                    ViewClass.TS4.TSPVM.RedLedBrightnessValue = value;
                }

                value = int.Parse(State[15]);
                if (ViewClass.TS4.TSPVM.GreenLedBrightnessValue != value)
                {
                    ViewClass.TS4.TSPVM.GreenLedBrightnessValue = value;
                }

                value = int.Parse(State[16]);
                if (ViewClass.TS4.TSPVM.BlueLedBrightnessValue != value)
                {
                    ViewClass.TS4.TSPVM.BlueLedBrightnessValue = value;
                }
            }
            catch (Exception ex) { }
        }

        /// <summary>
        /// Each value equals its channel number, with 0 meaning all channels.
        /// </summary>
        public enum CHANNELS
        {
            ALL = 0,
            CH_1 = 1,
            CH_2 = 2,
            CH_3 = 3,
            CH_4 = 4
        };
    }
}

using System.Threading;
using System.Windows;

namespace Garlelio
{
    public class DeviceNetworkSettingWindowVM : ViewModelBase
    {
        /// <summary>
        /// Must be assigned before the GETCTLNET reply is handled; when it is null the window's
        /// mode setup is skipped, although the address properties are still filled.
        /// </summary>
        public SynchronizationContext ViewContext { get; set; }
        private DeviceNetworkSettingWindow DeviceNetworkSettingWin;
        /// <summary>
        /// Set only by DoControlNetworkMode.
        /// </summary>
        private Device.NetworkModes ControlMode;

        public DelegateCommand ControlNetworkModeCommand { get; set; }
        public DelegateCommand ControlNetworkCommand { get; set; }

        // Control IP properties.
        private string controlIPAddress;
        private string controlSubnetMask;
        private string controlDefaultGateway;
        /// <summary>
        /// Starts true, so the control fields stay locked until Static mode is chosen.
        /// </summary>
        private bool controlStaticPropertiesReadOnly = true;

        public string ControlIPAddress
        {
            get { return controlIPAddress; }
            set { controlIPAddress = value; RaisePropertyChanged("ControlIPAddress"); }
        }
        public string ControlSubnetMask
        {
            get { return controlSubnetMask; }
            set { controlSubnetMask = value; RaisePropertyChanged("ControlSubnetMask"); }
        }
        public string ControlDefaultGateway
        {
            get { return controlDefaultGateway; }
            set { controlDefaultGateway = value; RaisePropertyChanged("ControlDefaultGateway"); }
        }
        public bool ControlStaticPropertiesReadOnly
        {
            get { return controlStaticPropertiesReadOnly; }
            set { controlStaticPropertiesReadOnly = value; RaisePropertyChanged("ControlStaticPropertiesReadOnly"); }
        }


        // Audinate IP properties.
        private string audinateIPAddress;
        private string audinateSubnetMask;
        private string audinateDefaultGateway;
        private bool audinateStaticPropertiesReadOnly = true;

        public string AudinateIPAddressAud
        {
            get { return audinateIPAddress; }
            set { audinateIPAddress = value; RaisePropertyChanged("AudinateIPAddressAud"); }
        }
        public string AudinateSubnetMask
        {
            get { return audinateSubnetMask; }
            set { audinateSubnetMask = value; RaisePropertyChanged("AudinateSubnetMask"); }
        }
        public string AudinateDefaultGateway
        {
            get { return audinateDefaultGateway; }
            set { audinateDefaultGateway = value; RaisePropertyChanged("AudinateDefaultGateway"); }
        }
        public bool AudinateStaticPropertiesReadOnly
        {
            get { return audinateStaticPropertiesReadOnly; }
            set { audinateStaticPropertiesReadOnly = value; RaisePropertyChanged("AudinateStaticPropertiesReadOnly"); }
        }


        /// <summary>
        /// Both requests are sent from the constructor, so the replies can arrive at any time after
        /// this returns.
        /// </summary>
        public DeviceNetworkSettingWindowVM(DeviceNetworkSettingWindow Win)
        {
            DeviceNetworkSettingWin = Win;

            ControlNetworkModeCommand = new DelegateCommand(DoControlNetworkMode);
            ControlNetworkCommand = new DelegateCommand(DoControlNetwork);

            // Get the Device Control IP address.
            var deviceCommand = new DeviceCommand
            {
                Command = "GETCTLNET",
                ResponseCallback = NetworkSettingsResponseCallback
            };
            Device.Send(deviceCommand);

            // Get the device Audinate IP address.
            var deviceCommand1 = new DeviceCommand
            {
                Command = "GETAUDNET",
                ResponseCallback = NetworkSettingsResponseCallback
            };
            Device.Send(deviceCommand1);


        }

        private void DoControlNetworkMode(object obj)
        {
            // A null parameter or any text other than "Dynamic" or "Static" falls back to Dynamic.
            switch (obj?.ToString())
            {
                case "Dynamic":
                    ControlMode = Device.NetworkModes.Dynamic;
                    break;

                case "Static":
                    ControlMode = Device.NetworkModes.Static;
                    break;

                default:
                    ControlMode = Device.NetworkModes.Dynamic;
                    break;
            }

            switch (ControlMode)
            {
                case Device.NetworkModes.Dynamic:
                    ControlIPAddress = "0.0.0.0";
                    ControlSubnetMask = "0.0.0.0";
                    ControlDefaultGateway = "0.0.0.0";
                    ControlStaticPropertiesReadOnly = true;
                    break;
                case Device.NetworkModes.Static:
                    // Static clears the fields and unlocks them for entry; their contents are sent
                    // as typed, with no format check here.
                    ControlIPAddress = string.Empty;
                    ControlSubnetMask = string.Empty;
                    ControlDefaultGateway = string.Empty;
                    ControlStaticPropertiesReadOnly = false;
                    break;
            }
        }

        private void DoControlNetwork(object obj)
        {
            // Choosing No sends nothing and leaves the dialog open with its fields intact.
            if (MessageBox.Show(Application.Current.MainWindow,
                               "Select 'Yes' to program settings and reboot device, 'No' to return to dialog.",
                               "Network Settings Change",
                               MessageBoxButton.YesNo,
                               MessageBoxImage.Asterisk) == MessageBoxResult.Yes)
            {
                // Sends the three control values in order: address, subnet mask, gateway.
                var req = new DeviceCommand
                {
                    Command = "SETCTLNET",
                    Data = { ControlIPAddress, ControlSubnetMask, ControlDefaultGateway }
                };

                Device.Send(req);

                // A true DialogResult reports to the caller that the settings were sent.
                DeviceNetworkSettingWin.DialogResult = true;
                DeviceNetworkSettingWin.Close();
            }
        }


        private void NetworkSettingsResponseCallback(DeviceResponse Rsp)
        {
            switch (Rsp.Response)
            {
                case "ACK":
                    switch (Rsp.Command)
                    {
                        case "GETCTLNET":
                            // A reply with any count other than three is ignored and leaves the
                            // fields unchanged.
                            if (Rsp.Data.Count == 3)
                            {
                                if (Rsp.Data[0] == "0.0.0.0" && Rsp.Data[1] == "0.0.0.0" && Rsp.Data[2] == "0.0.0.0")
                                {
                                    // SynchronizationContext.Send runs the delegate synchronously
                                    // on the window's context, so the mode is applied before the
                                    // address fields are filled below.
                                    ViewContext?.Send(dummy => { DeviceNetworkSettingWin.InitDeviceControlNetworkSettingMode(Device.NetworkModes.Dynamic); }, null);
                                }
                                else
                                {
                                    ViewContext?.Send(dummy => { DeviceNetworkSettingWin.InitDeviceControlNetworkSettingMode(Device.NetworkModes.Static); }, null);
                                }
                                ControlIPAddress = Rsp.Data[0];
                                ControlSubnetMask = Rsp.Data[1];
                                ControlDefaultGateway = Rsp.Data[2];
                            }
                            break;

                        case "GETAUDNET":
                            break;
                    }
                    break;
            }
        }

    }
}

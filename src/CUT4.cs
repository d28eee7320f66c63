/*
 * Hosts a four-channel device panel with no Mic controls. It builds its view model from the device
 * information, forwards Close and dispatcher shutdown to the view model, and converts panel state
 * into formatted device commands. GetSettings collects SARMC from the view model's checkbox, SASIP
 * from the address and port, then three STS commands and one SRGB for each of TS1 to TS4, giving
 * 18 byte arrays in a fixed order. UpdateDeviceInformation only replaces the view model's
 * SelectedDeviceInfo.
 */
using System;
using System.CodeDom.Compiler;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;

namespace Garlelio
{
    /// <summary>
    /// Interaction logic for CUT4.xaml
    /// </summary>
    public partial class CUT4 : UserControl
    {
        /// <summary>
        /// The one view model instance, shared as DataContext with the XAML bindings and read
        /// directly by GetSettings.
        /// </summary>
        readonly CUT4VM DevVM;
        /// <summary>
        /// Set after the view model is constructed, so code in CUT4VM's constructor that reads it
        /// through this control would get null.
        /// </summary>
        public readonly MainWindowVM MainWinVM;
        public CUT4(DeviceInformation DevInfo, MainWindowVM ParentViewModel)
        {
            // Creates the named elements TS1 to TS4 before the view model, which receives this
            // control, is built.
            InitializeComponent();
            DevVM = new CUT4VM(this, DevInfo);
            DataContext = this.DevVM;
            MainWinVM = ParentViewModel;

            // Closes the view model at application shutdown even if Close is never called; Close
            // detaches the handler.
            Dispatcher.ShutdownStarted += Dispatcher_ShutdownStarted;
        }
        public void Close()
        {
            Dispatcher.ShutdownStarted -= Dispatcher_ShutdownStarted;
            DevVM.Close();
        }
        private void Dispatcher_ShutdownStarted(object sender, EventArgs e)
        {
            DevVM.Close();
        }

        /// <summary>
        /// Reads the current state on each call and returns a new list without sending anything.
        /// The list always has 18 entries, since no branch here skips a command.
        /// </summary>
        public System.Collections.Generic.List<byte[]> GetSettings()
        {
            System.Collections.Generic.List<byte[]> SettingsList = new System.Collections.Generic.List<byte[]>();

            DeviceCommand SendCommand = new DeviceCommand { Command = "SARMC" };
            // A false value, or null if the property is nullable, sends "0"; only an exact true
            // sends "1".
            SendCommand.Data.Add((DevVM.ArmCChecked == true) ? "1" : "0");
            SettingsList.Add(SendCommand.FormatCommand());

            // For address "A" and port 5000 the data is "A:5000". A null part is joined as an
            // empty string rather than failing.
            string IncomingConnectionAddress = DevVM.AsyncIPAddress + ":" + DevVM.AsyncPort;
            SendCommand = new DeviceCommand { Command = "SASIP" };
            SendCommand.Data.Add(IncomingConnectionAddress);
            SettingsList.Add(SendCommand.FormatCommand());

            // Each channel block pairs a leading channel number with a text that repeats it plus a
            // colour letter, so TS3 with blue unchecked sends "3" and "CH3B=0". Copying a block
            // without changing both numbers would point the two items at different channels.
            SendCommand = new DeviceCommand { Command = "STS" };
            SendCommand.Data.Add(1 .ToString());
            SendCommand.Data.Add(TS1.TSPVM.RedLedStatusChecked == true ? "CH1R=1" : "CH1R=0");
            SettingsList.Add(SendCommand.FormatCommand());

            SendCommand = new DeviceCommand { Command = "STS" };
            SendCommand.Data.Add(1.ToString());
            SendCommand.Data.Add(TS1.TSPVM.GreenLedStatusChecked == true ? "CH1G=1" : "CH1G=0");
            SettingsList.Add(SendCommand.FormatCommand());

            SendCommand = new DeviceCommand { Command = "STS" };
            SendCommand.Data.Add(1.ToString());
            SendCommand.Data.Add(TS1.TSPVM.BlueLedStatusChecked == true ? "CH1B=1" : "CH1B=0");
            SettingsList.Add(SendCommand.FormatCommand());

            // Brightness values follow the channel number in red, green, blue order and come from
            // the same TS control as the three status commands before it.
            SendCommand = new DeviceCommand { Command = "SRGB" };
            SendCommand.Data.Add(1.ToString());
            SendCommand.Data.Add(TS1.TSPVM.RedLedBrightnessValue.ToString());
            SendCommand.Data.Add(TS1.TSPVM.GreenLedBrightnessValue.ToString());
            SendCommand.Data.Add(TS1.TSPVM.BlueLedBrightnessValue.ToString());
            SettingsList.Add(SendCommand.FormatCommand());

            SendCommand = new DeviceCommand { Command = "STS" };
            SendCommand.Data.Add(2.ToString());
            SendCommand.Data.Add(TS2.TSPVM.RedLedStatusChecked == true ? "CH2R=1" : "CH2R=0");
            SettingsList.Add(SendCommand.FormatCommand());

            SendCommand = new DeviceCommand { Command = "STS" };
            SendCommand.Data.Add(2.ToString());
            SendCommand.Data.Add(TS2.TSPVM.GreenLedStatusChecked == true ? "CH2G=1" : "CH2G=0");
            SettingsList.Add(SendCommand.FormatCommand());

            SendCommand = new DeviceCommand { Command = "STS" };
            SendCommand.Data.Add(2.ToString());
            SendCommand.Data.Add(TS2.TSPVM.BlueLedStatusChecked == true ? "CH2B=1" : "CH2B=0");
            SettingsList.Add(SendCommand.FormatCommand());

            SendCommand = new DeviceCommand { Command = "SRGB" };
            SendCommand.Data.Add(2.ToString());
            SendCommand.Data.Add(TS2.TSPVM.RedLedBrightnessValue.ToString());
            SendCommand.Data.Add(TS2.TSPVM.GreenLedBrightnessValue.ToString());
            SendCommand.Data.Add(TS2.TSPVM.BlueLedBrightnessValue.ToString());
            SettingsList.Add(SendCommand.FormatCommand());

            SendCommand = new DeviceCommand { Command = "STS" };
            SendCommand.Data.Add(3.ToString());
            SendCommand.Data.Add(TS3.TSPVM.RedLedStatusChecked == true ? "CH3R=1" : "CH3R=0");
            SettingsList.Add(SendCommand.FormatCommand());

            SendCommand = new DeviceCommand { Command = "STS" };
            SendCommand.Data.Add(3.ToString());
            SendCommand.Data.Add(TS3.TSPVM.GreenLedStatusChecked == true ? "CH3G=1" : "CH3G=0");
            SettingsList.Add(SendCommand.FormatCommand());

            SendCommand = new DeviceCommand { Command = "STS" };
            SendCommand.Data.Add(3.ToString());
            SendCommand.Data.Add(TS3.TSPVM.BlueLedStatusChecked == true ? "CH3B=1" : "CH3B=0");
            SettingsList.Add(SendCommand.FormatCommand());

            SendCommand = new DeviceCommand { Command = "SRGB" };
            SendCommand.Data.Add(3.ToString());
            SendCommand.Data.Add(TS3.TSPVM.RedLedBrightnessValue.ToString());
            SendCommand.Data.Add(TS3.TSPVM.GreenLedBrightnessValue.ToString());
            SendCommand.Data.Add(TS3.TSPVM.BlueLedBrightnessValue.ToString());
            SettingsList.Add(SendCommand.FormatCommand());

            SendCommand = new DeviceCommand { Command = "STS" };
            SendCommand.Data.Add(4.ToString());
            SendCommand.Data.Add(TS4.TSPVM.RedLedStatusChecked == true ? "CH4R=1" : "CH4R=0");
            SettingsList.Add(SendCommand.FormatCommand());

            SendCommand = new DeviceCommand { Command = "STS" };
            SendCommand.Data.Add(4.ToString());
            SendCommand.Data.Add(TS4.TSPVM.GreenLedStatusChecked == true ? "CH4G=1" : "CH4G=0");
            SettingsList.Add(SendCommand.FormatCommand());

            SendCommand = new DeviceCommand { Command = "STS" };
            SendCommand.Data.Add(4.ToString());
            SendCommand.Data.Add(TS4.TSPVM.BlueLedStatusChecked == true ? "CH4B=1" : "CH4B=0");
            SettingsList.Add(SendCommand.FormatCommand());

            SendCommand = new DeviceCommand { Command = "SRGB" };
            SendCommand.Data.Add(4.ToString());
            SendCommand.Data.Add(TS4.TSPVM.RedLedBrightnessValue.ToString());
            SendCommand.Data.Add(TS4.TSPVM.GreenLedBrightnessValue.ToString());
            SendCommand.Data.Add(TS4.TSPVM.BlueLedBrightnessValue.ToString());
            SettingsList.Add(SendCommand.FormatCommand());

            // The order of the list matches the order of the blocks above.
            return SettingsList;
        }

        public void UpdateDeviceInformation(DeviceInformation Info)
        {
            // Only the view model holds the new information; this control keeps no copy.
            this.DevVM.SelectedDeviceInfo = Info;
        }

    }
}

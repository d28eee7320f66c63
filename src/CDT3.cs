/*
 * Hosts a single-channel variant of the device panel. It builds its view model from the device
 * information, forwards Close and dispatcher shutdown to the view model, and turns the current
 * state into device commands. GetSettings returns six formatted commands in order: SARMC, SASIP,
 * three STS commands for channel 1 and one SRGB for channel 1, all read from the view model and
 * the TS1 control.
 */
using System;
using System.CodeDom.Compiler;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using Xceed.Wpf.Toolkit;

namespace Garlelio
{
    /// <summary>
    /// Interaction logic for CDT3.xaml
    /// </summary>
    public partial class CDT3 : UserControl
    {
        readonly CDT3VM DevVM;
        public readonly MainWindowVM MainWinVM;
        public CDT3(DeviceInformation DevInfo, MainWindowVM ParentViewModel)
        {
            // Runs before the view model is created so that TS1 exists. MainWinVM is assigned only
            // afterwards, so the view model's constructor would see it as null through this
            // control.
            InitializeComponent();
            DevVM = new CDT3VM(this, DevInfo);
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
        /// Builds a new list on each call; nothing is sent here.
        /// </summary>
        public System.Collections.Generic.List<byte[]> GetSettings()
        {
            System.Collections.Generic.List<byte[]> SettingsList = new System.Collections.Generic.List<byte[]>();

            DeviceCommand SendCommand = new DeviceCommand { Command = "SARMC" };
            SendCommand.Data.Add((DevVM.ArmCChecked == true) ? "1" : "0");
            SettingsList.Add(SendCommand.FormatCommand());

            // Produces the same address text as the other panels, such as "A:5000"; a null part
            // becomes empty.
            string IncomingConnectionAddress = DevVM.AsyncIPAddress + ":" + DevVM.AsyncPort;
            SendCommand = new DeviceCommand { Command = "SASIP" };
            SendCommand.Data.Add(IncomingConnectionAddress);
            SettingsList.Add(SendCommand.FormatCommand());

            SendCommand = new DeviceCommand { Command = "STS" };
            SendCommand.Data.Add(1.ToString());
            // Only an exact true yields the "=1" form. The channel number in the text and the
            // leading "1" must stay in step.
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

            SendCommand = new DeviceCommand { Command = "SRGB" };
            SendCommand.Data.Add(1.ToString());
            SendCommand.Data.Add(TS1.TSPVM.RedLedBrightnessValue.ToString());
            SendCommand.Data.Add(TS1.TSPVM.GreenLedBrightnessValue.ToString());
            SendCommand.Data.Add(TS1.TSPVM.BlueLedBrightnessValue.ToString());
            SettingsList.Add(SendCommand.FormatCommand());

            return SettingsList;
        }

        public void UpdateDeviceInformation(DeviceInformation Info)
        {
            this.DevVM.SelectedDeviceInfo = Info;
        }

    }
}

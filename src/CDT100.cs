/*
 * Hosts the device control panel, builds its view model from the device information, and turns the
 * panel's current state into a list of formatted device commands. GetSettings reads checkbox and
 * value state from the control's own view model, from the Mic1 to Mic4 controls and from the TS1
 * to TS4 controls. It wraps each setting in a DeviceCommand and collects the FormatCommand output
 * in order. Extra filter commands are added only when the view model reports the model "CDT100
 * MK3". Close and the dispatcher shutdown handler both forward to the view model's Close, and
 * UpdateDeviceInformation pushes new device information into the view model.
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
    /// Interaction logic for CDT100.xaml
    /// </summary>
    public partial class CDT100 : UserControl
    {
        /// <summary>
        /// Created once in the constructor and used as the DataContext, so the XAML bindings and
        /// the values read in GetSettings share this one instance.
        /// </summary>
        readonly CDT100VM DevVM;
        /// <summary>
        /// Public so code holding this control can reach the parent window's view model. It is set
        /// after the view model is built, so the view model's constructor would read null here.
        /// </summary>
        public readonly MainWindowVM MainWinVM;
        public CDT100(DeviceInformation DevInfo, MainWindowVM ParentViewModel)
        {
            // Runs first so that named XAML elements such as Mic1 and TS1 exist before the view
            // model, which is given this control, is created.
            InitializeComponent();
            DevVM = new CDT100VM(this, DevInfo);
            DataContext = this.DevVM;
            MainWinVM = ParentViewModel;

            // Closes the view model at application shutdown even if Close is never called. Close
            // detaches the handler, so DevVM.Close runs once either way.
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
        /// Returns 22 formatted commands, or 27 when the model is "CDT100 MK3". The order is fixed:
        /// SARMC, four PP, the optional filter commands, SASIP, then for each channel 1 to 4 three
        /// STS commands and one SRGB. The list is built fresh from the current control state on
        /// each call and is not sent here.
        /// </summary>
        public System.Collections.Generic.List<byte[]> GetSettings()
        {
            System.Collections.Generic.List<byte[]> SettingsList = new System.Collections.Generic.List<byte[]>();

            DeviceCommand SendCommand = new DeviceCommand { Command = "SARMC" };
            // Only an exact true gives "1"; false, or null if the property is nullable, gives "0".
            // The same rule applies to every checkbox comparison below.
            SendCommand.Data.Add((DevVM.ArmCChecked == true) ? "1" : "0");
            SettingsList.Add(SendCommand.FormatCommand());

            SendCommand = new DeviceCommand { Command = "PP" };
            // PP takes the channel number followed by that Mic control's phantom power flag;
            // channels 1 to 4 map to Mic1 to Mic4.
            SendCommand.Data.Add(1.ToString());
            SendCommand.Data.Add(Mic1.MicVM.PhantomPowerChecked == true ? "1" : "0");
            SettingsList.Add(SendCommand.FormatCommand());

            SendCommand = new DeviceCommand { Command = "PP" };
            SendCommand.Data.Add(2.ToString());
            SendCommand.Data.Add(Mic2.MicVM.PhantomPowerChecked == true ? "1" : "0");
            SettingsList.Add(SendCommand.FormatCommand());

            SendCommand = new DeviceCommand { Command = "PP" };
            SendCommand.Data.Add(3.ToString());
            SendCommand.Data.Add(Mic3.MicVM.PhantomPowerChecked == true ? "1" : "0");
            SettingsList.Add(SendCommand.FormatCommand());

            SendCommand = new DeviceCommand { Command = "PP" };
            SendCommand.Data.Add(4.ToString());
            SendCommand.Data.Add(Mic4.MicVM.PhantomPowerChecked == true ? "1" : "0");
            SettingsList.Add(SendCommand.FormatCommand());

            //CDT100 MK3 only
            if (DevVM.DevInfoModel == "CDT100 MK3")
            {
                // Reached only when the model string equals "CDT100 MK3" exactly. The comparison
                // is ordinal and case-sensitive, so a null or differently cased model skips all
                // five filter commands. Each SIHPF carries a channel number and that Mic control's
                // input filter value as text.
                SendCommand = new DeviceCommand { Command = "SIHPF" };
                SendCommand.Data.Add(1.ToString());
                SendCommand.Data.Add(this.Mic1.MicVM.InputHighPassFilterValue.ToString());
                SettingsList.Add(SendCommand.FormatCommand());

                SendCommand = new DeviceCommand { Command = "SIHPF" };
                SendCommand.Data.Add(2.ToString());
                SendCommand.Data.Add(this.Mic2.MicVM.InputHighPassFilterValue.ToString());
                SettingsList.Add(SendCommand.FormatCommand());

                SendCommand = new DeviceCommand { Command = "SIHPF" };
                SendCommand.Data.Add(3.ToString());
                SendCommand.Data.Add(this.Mic3.MicVM.InputHighPassFilterValue.ToString());
                SettingsList.Add(SendCommand.FormatCommand());

                SendCommand = new DeviceCommand { Command = "SIHPF" };
                SendCommand.Data.Add(4.ToString());
                SendCommand.Data.Add(this.Mic4.MicVM.InputHighPassFilterValue.ToString());
                SettingsList.Add(SendCommand.FormatCommand());

                // SOHPF has a single value with no channel number, and it is taken from the view
                // model rather than from a Mic control.
                SendCommand = new DeviceCommand { Command = "SOHPF" };
                SendCommand.Data.Add(DevVM.OutputHighPassFilterValue.ToString());
                SettingsList.Add(SendCommand.FormatCommand());
            }

            // Joins address and port with a colon, so address "A" and port 5000 give "A:5000". A
            // null part contributes an empty string, so the text still forms, for example as
            // ":5000".
            string IncomingConnectionAddress = DevVM.AsyncIPAddress + ":" + DevVM.AsyncPort;
            SendCommand = new DeviceCommand { Command = "SASIP" };
            SendCommand.Data.Add(IncomingConnectionAddress);
            SettingsList.Add(SendCommand.FormatCommand());

            // Each channel gets three STS commands whose second item names the channel and colour
            // inside the string, so TS2 with green checked sends "2" then "CH2G=1". When these
            // blocks are copied, the channel number in the text must match the leading number.
            SendCommand = new DeviceCommand { Command = "STS" };
            SendCommand.Data.Add(1.ToString());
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

            // SRGB sends the channel number followed by red, green and blue brightness, in that
            // order, from the same TS control as the STS commands above it.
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

            return SettingsList;
        }

        public void UpdateDeviceInformation(DeviceInformation Info)
        {
            // Replaces the information the view model holds; the control itself keeps no copy.
            this.DevVM.SelectedDeviceInfo = Info;
        }

    }
}

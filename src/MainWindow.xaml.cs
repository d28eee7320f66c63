/*
 * Serves as the main window's view model: it wires the menu commands, owns the open device
 * control, and decides which control and buttons appear for a selected device. SelectDevice is the
 * hub: it closes any open control and looks the name up in DevicesInformation. For a known and
 * complete model it builds that model's control as the main content. The open control is held only
 * as an object plus its Type and reached by reflection through methods named Close, GetSettings
 * and UpdateDeviceInformation. Calls from other threads go through ViewContext.Send, which runs
 * them on the UI thread and blocks the caller until they finish.
 */
using Forms = System.Windows.Forms;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms;
using System.Diagnostics;

namespace Garlelio
{
    public class MainWindowVM : ViewModelBase
    {
        #region Fields

        /// <summary>
        /// Set and cleared together with DeviceUserControl; a non-null pair means a device view is
        /// open. SelectDevice, DoSavePresets and DeviceUpdate test it before use.
        /// </summary>
        private Type   DeviceUserControlType = null;
        private object DeviceUserControl     = null;

        /// <summary>
        /// Owner of most dialogs opened here and target of the tree and node calls; it is set only
        /// in the constructor.
        /// </summary>
        public  readonly MainWindow MainWin = null;

        ContentControl MainContentControlArea = null;

        #endregion

        #region Properties

        public Visibility IsLoadPresetsVisible
        {
            get
            {
                return LoadPresetsVisible;
            }
            set
            {
                LoadPresetsVisible = value;
                RaisePropertyChanged("IsLoadPresetsVisible");
            }
        }
        // Is the 'Save Presets' button visible?
        public Visibility IsSavePresetsVisible
        {
            get
            {
                return SavePresetsVisible;
            }
            set
            {
                SavePresetsVisible = value;
                RaisePropertyChanged("IsSavePresetsVisible");
            }
        }

        /// <summary>
        /// Backing fields for the button visibility properties. All start Collapsed, so no device
        /// buttons show until a control is opened or DoTest runs.
        /// </summary>
        private Visibility LoadPresetsVisible          = Visibility.Collapsed;
        private Visibility SavePresetsVisible          = Visibility.Collapsed;
        private Visibility DiagnosticsVisible          = Visibility.Collapsed;
        private Visibility DeviceNetworkSettingVisible = Visibility.Collapsed;
        private DeviceInformation selectedDeviceInfo = null;

        // Is the 'Device Network Setting' button visible?
        public Visibility IsDeviceNetworkSettingVisible
        {
            get
            {
                return DeviceNetworkSettingVisible;
            }
            set
            {
                DeviceNetworkSettingVisible = value;
                RaisePropertyChanged("IsDeviceNetworkSettingVisible");
            }
        }

        // Device Diagnostics
        public Visibility IsDiagnosticsVisible
        {
            get
            {
                return DiagnosticsVisible;
            }
            set
            {
                DiagnosticsVisible = value;
                RaisePropertyChanged("IsDiagnosticsVisible");
            }
        }

        // Device Information
        public DeviceInformation SelectedDeviceInfo
        {
            get
            {
                return selectedDeviceInfo;
            }
            set
            {
                selectedDeviceInfo = value;
                RaisePropertyChanged("SelectedDeviceInfo");
            }
        }
        #endregion
        #region Construction

        /// <summary>
        /// Creates each command with its handler and, where given, a can-execute check. It then
        /// shows the splash screen as the first content and hands this instance to
        /// DevicesInformation.Initialize.
        /// </summary>
        public MainWindowVM(MainWindow Win)
        {
            MainWin = Win;

            DeviceInterfaceCommand          = new DelegateCommand(DoDeviceInterface, CanDeviceInterface);
            NetworksCommand                 = new DelegateCommand(DoNetworks, CanNetworks);
            DanteControllerCommand          = new DelegateCommand(DoDanteController, CanDanteController);
            LoadPresetsCommand              = new DelegateCommand(DoLoadPresets, CanLoadPresets);
            SavePresetsCommand              = new DelegateCommand(DoSavePresets, CanSavePresets);
            ExitCommand                     = new DelegateCommand(DoExit, CanExit);
            MultiDeviceLoadPresetsCommand   = new DelegateCommand(DoMultiDeviceLoadPresets, CanMultiDeviceLoadPresets);
            DeviceNetworkSettingCommand     = new DelegateCommand(DoDeviceNetworkSetting, CanDeviceNetworkSetting);
            DiagnosticsCommand              = new DelegateCommand(DoDiagnostics, CanDiagnostics);
            FirmwareUpdateCommand           = new DelegateCommand(DoFirmwareUpdate, CanFirmwareUpdate);
            AppHelpCommand                  = new DelegateCommand(DoAppHelp, CanAppHelp);
            AboutCommand                    = new DelegateCommand(DoAbout);
            CloseDeviceCommand              = new DelegateCommand(DoCloseDevice, CanCloseDevice);
            TestCommand                     = new DelegateCommand(DoTest, CanTest);

            MainContentControl = new HomeSplash();
            DevicesInformation.Initialize(this);
        }

        #endregion
        #region Functions

        // Initialize parameters from file
        public void GetAppParameters()
        {
            string policyFilename = string.Empty;

            // When defaults are in use, the user is told and the defaults are written out with
            // Serialize. A failed save is shown as an error but not rethrown, so the caller
            // carries on with the defaults in memory.
            if (AppParameters.Instance.UsingDefaultParameters(ref policyFilename))
            {
                System.Windows.MessageBox.Show("Using default parameters!", "Application Parameters", MessageBoxButton.OK, MessageBoxImage.Information);

                try
                {
                    AppParameters.Instance.Serialize();
                }
                catch (Exception e)
                {
                    System.Windows.MessageBox.Show(string.Format("Error saving parameter file: {0}\n{1}:{2}\n.", "Taltario Control Panel.xml", e.GetType().ToString(), e.Message), "Application Parameters", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }

        #region Commands

        // Device Interface Selection
        public DelegateCommand DeviceInterfaceCommand { get; set; }

        private void DoDeviceInterface(object obj)
        {
        }
        private bool CanDeviceInterface(object obj)
        {
            return true;
        }



        // Dante network selection
        public DelegateCommand NetworksCommand { get; set; }
        
        /// <summary>
        /// Deselects and closes any open device before the network dialog opens.
        /// </summary>
        private void DoNetworks(object obj)
        {
            SelectDevice(string.Empty);

            NetworkWindow selectNetwork = new NetworkWindow();
            selectNetwork.Owner = MainWin;
            selectNetwork.ShowDialog();

            // If network selection changed, reset dante interface
            if (selectNetwork.NetworkWinVM.SelectedItem.FriendlyName != selectNetwork.NetworkWinVM.CurrentNetwork.FriendlyName )
            {
                // Reached only when the chosen interface's FriendlyName differs from the current
                // one's. The device tree is cleared and Dante is pointed at the chosen interface
                // by MAC address. If no interface was current, CurrentNetwork is a blank instance
                // with an empty FriendlyName, so any real choice counts as a change.
                MainWin.RemoveAllDeviceNodes();
                DanteInterface.SetNetworkInterface(selectNetwork.NetworkWinVM.SelectedItem.MacAddress);
            }
        }
        private bool CanNetworks(object obj)
        {
            return true;
        }


        // Start Dante Controller
        public DelegateCommand DanteControllerCommand { get; set; }

        private void DoDanteController(object obj)
        {
            string filepath = AppParameters.Instance.DanteApplicationDirectory;

            // Makes sure the directory ends in a backslash before the file name is appended, so
            // "Tools" and "Tools\" both become "Tools\" followed by the application name.
            if (!filepath.EndsWith("\\"))
            {
                filepath += "\\";
            }

            ProcessStartInfo startInfo = new ProcessStartInfo(filepath + AppParameters.Instance.DanteApplication);
            // With shell execute off, the file is started directly as an executable, with its own
            // folder as working directory. A start failure, such as a missing file, is shown as a
            // warning.
            startInfo.UseShellExecute = false;
            startInfo.WorkingDirectory = filepath;

            Process processToStart = new Process();
            processToStart.StartInfo = startInfo;

            try
            {
                // Start the process
                processToStart.Start();
            }
            catch (Exception e)
            {
                System.Windows.MessageBox.Show(string.Format("Error Starting Application\r\n\n {0}", e.Message), "Application Error", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }
        private bool CanDanteController(object obj)
        {
            return true;
        }


        // Load Presets
        public DelegateCommand LoadPresetsCommand { get; set; }

        private void DoLoadPresets(object obj)
        {
            // Load mode gets null settings, since nothing is read from the open control.
            PresetsWindow preset = new PresetsWindow(PresetsWindowVM.PresetsMode.Load, SelectedDeviceInfo, null);
            preset.Owner = MainWin;
            preset.ShowDialog();
        }
        private bool CanLoadPresets(object obj)
        {
            return true;
        }



        // Save Presets
        public DelegateCommand SavePresetsCommand { get; set; }

        private void DoSavePresets(object obj)
        {
            // Requires an open device control; with none open there is nothing to save. Its
            // current settings are pulled by reflection and handed to the save dialog.
            if (DeviceUserControlType == null)
            {
                return;
            }
            // The control type must have a public parameterless GetSettings that returns
            // List<byte[]>. The cast throws if it returns anything else, and nothing here catches
            // that.
            List<byte[]> settings = (List<byte[]>)DeviceUserControlType.GetMethod("GetSettings").Invoke(DeviceUserControl, null);

            var preset = new PresetsWindow(PresetsWindowVM.PresetsMode.Save, SelectedDeviceInfo, settings);
            preset.Owner = MainWin;
            preset.ShowDialog();
        }
        private bool CanSavePresets(object obj)
        {
            return true;
        }



        // Device Network Setting
        public DelegateCommand DeviceNetworkSettingCommand { get; set; }

        private void DoDeviceNetworkSetting(object obj)
        {
            var winDevNetSetting = new DeviceNetworkSettingWindow();
            winDevNetSetting.Owner = MainWin;
            bool? result = winDevNetSetting.ShowDialog();

            // ShowDialog gives true only when the dialog sets a true DialogResult; on false or
            // null nothing is sent. After a confirmed change the device is sent REBOOT and then
            // deselected, which closes its control.
            if (result == true)
            {
                // Device reboot
                Device.Send(new DeviceCommand { Command = "REBOOT" });
                // Deselect device
                SelectDevice(string.Empty);
            }
        }
        private bool CanDeviceNetworkSetting(object obj)
        {
            return true;
        }


        // Device network diagnostics
        public DelegateCommand DiagnosticsCommand { get; set; }

        private void DoDiagnostics(object obj)
        {
            // Reads SelectedDeviceInfo directly, so it relies on a device being selected.
            // SelectDevice makes the diagnostics button visible only for the CDT100 MK3 and CUT-4
            // branches, each of which opens a control.
            var winDiagnostics = new DiagnosticsWindow(SelectedDeviceInfo.IsAudioSupported());
            winDiagnostics.Owner = MainWin;
            winDiagnostics.ShowDialog();
        }
        private bool CanDiagnostics(object obj)
        {
            return true;
        }



        // Close application
        public DelegateCommand ExitCommand { get; set; }

        /// <summary>
        /// Ends things in order: the device-change task, then the Dante interface, then the device
        /// TxRx thread, and only then the WPF application.
        /// </summary>
        private void DoExit(object obj)
        {
            // Delete dante device node update task
            DevicesInformation.Instance.NetworkDeviceChangedTaskEnd();

            // Close dante interface
            DanteInterface.Deinit();

            Device.TxRxThreadEnd();
            System.Windows.Application.Current.Shutdown();
        }
        private bool CanExit(object obj)
        {
            return true;
        }



        // Load Presets for Multiple Devices
        public DelegateCommand MultiDeviceLoadPresetsCommand { get; set; }

        private void DoMultiDeviceLoadPresets(object obj)
        {
        }
        private bool CanMultiDeviceLoadPresets(object obj)
        {
            return true;
        }

        // Start Firmware Update
        public DelegateCommand FirmwareUpdateCommand { get; set; }

        private void DoFirmwareUpdate(object obj)
        {
            // Deselects any open device before the firmware dialog opens, so no device control
            // stays active while it runs.
            SelectDevice(string.Empty);
            var dialog = new FirmwareUpdateDialog();
            dialog.Owner = MainWin;
            dialog.ShowDialog();
        }
        private bool CanFirmwareUpdate(object obj)
        {
            return true;
        }

        // Start Help HTML link
        public DelegateCommand AppHelpCommand { get; set; }

        private void DoAppHelp(object obj)
        {

            // The link is opened through the shell, so whatever program is associated with it
            // handles it. An empty setting does nothing, and a failure to open is ignored with no
            // message.
            string filepath = AppParameters.Instance.HelpFileLink;

            if (!string.IsNullOrEmpty(filepath))
            {
                try
                {
                    Process.Start(new ProcessStartInfo(filepath) { UseShellExecute = true });
                }
                catch (Exception) { }
            }

        }
        private bool CanAppHelp(object obj)
        {
            return true;
        }

        // Show About Box
        public DelegateCommand AboutCommand { get; set; }

        private void DoAbout(object obj)
        {
            var about = new AboutBox();
            // Owned by the application's main window rather than MainWin.
            about.Owner = System.Windows.Application.Current.MainWindow;

            about.ShowDialog();
        }
        #endregion

        // Close device
        public DelegateCommand CloseDeviceCommand { get; set; }

        private void DoCloseDevice(object obj)
        {
            // With an empty name, SelectDevice tears down any open control and also clears the
            // tree selection.
            SelectDevice(string.Empty);
        }
        private bool CanCloseDevice(object obj)
        {
            return true;
        }
        /// <summary>
        /// Hidden rather than Collapsed, so the close button keeps its layout space while not
        /// shown.
        /// </summary>
        private Visibility deviceCloseCommandVisible = Visibility.Hidden;

        public Visibility DeviceCloseCommandVisible
        {
            get
            {
                return deviceCloseCommandVisible;
            }
            set
            {
                deviceCloseCommandVisible = value;
                RaisePropertyChanged("DeviceCloseCommandVisible");
            }
        }

        // Test command
        public DelegateCommand TestCommand { get; set; }

        private void DoTest(object obj)
        {
            // Shows both preset buttons whether or not a device control is open.
            IsLoadPresetsVisible = Visibility.Visible;
            IsSavePresetsVisible = Visibility.Visible;
        }
        private bool CanTest(object obj)
        {
            return true;
        }

        // Current user control
        public ContentControl MainContentControl
        {
            get
            {
                return MainContentControlArea;
            }
            set
            {
                MainContentControlArea = value;
                RaisePropertyChanged("MainContentControl");
            }
        }
        // Dante interface control
        public void InitDanteInterface()
        {
            // A failed Init is reported but does not end the method; it still goes on to query the
            // active interface.
            if (!DanteInterface.Init())
            {
                System.Windows.MessageBox.Show(string.Format("Error initializing the Dante interface\r\n\n {0}", DanteInterface.GetLastError()), "Application Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }

            NetworkInformation network = new NetworkInformation();
            // Only when no active interface is found is the user asked to pick one.
            if (!DanteInterface.GetActiveNetworkInterface(out network))
            {
                NetworkWindow selectNetwork = new NetworkWindow();
                selectNetwork.Owner = MainWin;
                selectNetwork.ShowDialog();

                // If network selection changed, reset dante interface
                if (selectNetwork.NetworkWinVM.SelectedItem.MacAddress != string.Empty)
                {
                    // Runs only when a selection with a MAC address was made. The default
                    // SelectedItem has an empty MAC, so closing the dialog without choosing leaves
                    // the interface unset.
                    DanteInterface.SetNetworkInterface(selectNetwork.NetworkWinVM.SelectedItem.MacAddress);
                }
            }
        }

        /// <summary>
        /// The message box shows on the calling thread. Closing the device is then passed to the UI
        /// thread through ViewContext and skipped if ViewContext is null.
        /// </summary>
        public void DeviceComError()
        {
            System.Windows.MessageBox.Show("Device communication error! Exiting device control.", "Communication", MessageBoxButton.OK, MessageBoxImage.Error);

            ViewContext?.Send(x =>
            {
                MainWin.CloseDevice();
            }, null);
        }

        /// <summary>
        /// Closes any open device control, then opens the one matching Name. For example, a
        /// complete "CUT-4" gets a CUT4 control with diagnostics, network settings, close and both
        /// preset buttons. A complete "CDT3" gets a CDT3 control with only the close button. Any
        /// other model, incomplete information or a null lookup shows the splash screen and leaves
        /// no control open.
        /// </summary>
        public void SelectDevice(string Name)
        {
            // Teardown runs whenever a device control is open. Buttons are hidden before the
            // control is closed.
            if (DeviceUserControl != null)
            {
                IsDiagnosticsVisible = Visibility.Collapsed;
                IsDeviceNetworkSettingVisible = Visibility.Collapsed;
                DeviceCloseCommandVisible = Visibility.Hidden;
                IsLoadPresetsVisible = Visibility.Collapsed;
                IsSavePresetsVisible = Visibility.Collapsed; 
                try
                {
                    // Reflection call to the control's own Close. Any exception, including one
                    // from a missing method, is swallowed so teardown always reaches the clearing
                    // below.
                    DeviceUserControlType.GetMethod("Close").Invoke(DeviceUserControl, null);
                }
                catch (Exception) { }

                // Blocks the current thread for one second after Close before the control
                // reference is dropped.
                Thread.Sleep(1000);
                DeviceUserControlType = null;
                DeviceUserControl = null;

                try
                {
                    // The tree selection is cleared only for an empty name; the guard covers any
                    // exception from the window call.
                    if (string.IsNullOrEmpty(Name))
                    {
                        MainWin.DeviceTreeView_Deselect();
                    }
                }
                catch(Exception) { }
            }

            // Stored through the property, so bindings to SelectedDeviceInfo update even when the
            // lookup gives null.
            SelectedDeviceInfo = DevicesInformation.Instance.GetDeviceInformation(Name);

            if (SelectedDeviceInfo != null)
            {
                // Display control
                if (SelectedDeviceInfo.ModelName == "CDT100 Mk II" && SelectedDeviceInfo.IsComplete(SelectedDeviceInfo.ModelName))
                {
                    // Both CDT100 names build the same control. This branch leaves the diagnostics
                    // and network-setting buttons as they were; teardown has already collapsed
                    // them if a control was open.
                    DeviceUserControlType = typeof(CDT100);
                    DeviceUserControl = Activator.CreateInstance(DeviceUserControlType, new object[] { SelectedDeviceInfo, this });
                    MainContentControl = (CDT100)DeviceUserControl;

                    DeviceCloseCommandVisible = Visibility.Visible;
                    IsLoadPresetsVisible = Visibility.Visible;
                    IsSavePresetsVisible = Visibility.Visible;
                }
                else if (SelectedDeviceInfo.ModelName == "CDT100 MK3" && SelectedDeviceInfo.IsComplete(SelectedDeviceInfo.ModelName))
                {
                    DeviceUserControlType = typeof(CDT100);
                    DeviceUserControl = Activator.CreateInstance(DeviceUserControlType, new object[] { SelectedDeviceInfo, this });
                    MainContentControl = (CDT100)DeviceUserControl;

                    IsDiagnosticsVisible = Visibility.Visible;
                    IsDeviceNetworkSettingVisible = Visibility.Visible;
                    DeviceCloseCommandVisible = Visibility.Visible;
                    IsLoadPresetsVisible = Visibility.Visible;
                    IsSavePresetsVisible = Visibility.Visible;
                }
                else if (SelectedDeviceInfo.ModelName == "CUT-4" && SelectedDeviceInfo.IsComplete(SelectedDeviceInfo.ModelName))
                {
                    DeviceUserControlType = typeof(CUT4);
                    DeviceUserControl = Activator.CreateInstance(DeviceUserControlType, new object[] { SelectedDeviceInfo, this });
                    MainContentControl = (CUT4)DeviceUserControl;

                    IsDiagnosticsVisible = Visibility.Visible;
                    IsDeviceNetworkSettingVisible = Visibility.Visible;
                    DeviceCloseCommandVisible = Visibility.Visible;
                    IsLoadPresetsVisible = Visibility.Visible;
                    IsSavePresetsVisible = Visibility.Visible;
                }
                else if (SelectedDeviceInfo.ModelName == "CDT3" && SelectedDeviceInfo.IsComplete(SelectedDeviceInfo.ModelName))
                {
                    // CDT3 collapses the preset buttons, while the CDT3 MK2 branch below builds
                    // the same control but shows them.
                    DeviceUserControlType = typeof(CDT3);
                    DeviceUserControl = Activator.CreateInstance(DeviceUserControlType, new object[] { SelectedDeviceInfo, this });
                    MainContentControl = (CDT3)DeviceUserControl;

                    IsDiagnosticsVisible = Visibility.Collapsed;
                    IsDeviceNetworkSettingVisible = Visibility.Collapsed;
                    DeviceCloseCommandVisible = Visibility.Visible;
                    IsLoadPresetsVisible = Visibility.Collapsed;
                    IsSavePresetsVisible = Visibility.Collapsed;
                }
                else if (SelectedDeviceInfo.ModelName == "CDT3 MK2" && SelectedDeviceInfo.IsComplete(SelectedDeviceInfo.ModelName))
                {
                    DeviceUserControlType = typeof(CDT3);
                    DeviceUserControl = Activator.CreateInstance(DeviceUserControlType, new object[] { SelectedDeviceInfo, this });
                    MainContentControl = (CDT3)DeviceUserControl;

                    IsDiagnosticsVisible = Visibility.Collapsed;
                    IsDeviceNetworkSettingVisible = Visibility.Collapsed;
                    DeviceCloseCommandVisible = Visibility.Visible;
                    IsLoadPresetsVisible = Visibility.Visible;
                    IsSavePresetsVisible = Visibility.Visible;
                }
                else
                {
                    // Known model names with incomplete information also land here. No control is
                    // created, so DeviceUserControl stays null.
                    MainContentControl = new HomeSplash();
                }
            }
            else
            {
                MainContentControl = new HomeSplash();
            }

        }
        /// <summary>
        /// Must be set by the view; while it is null, every Send-based update in this class does
        /// nothing.
        /// </summary>
        public SynchronizationContext ViewContext { get; set; } = null;

        public void DevicesUpdate()
        {
            // Send runs the refresh synchronously on the UI thread, so a background caller waits
            // until the tree nodes are updated.
            ViewContext?.Send(x =>
            {
                MainWin.UpdateDeviceNodes();
            }, null);
        }

        /// <summary>
        /// First refreshes the named device's tree node. Then, if that device is the selected one,
        /// it reloads SelectedDeviceInfo and passes it to the open control.
        /// </summary>
        public void DeviceUpdate(string DevName)
        {
            ViewContext?.Send(x =>
            {
                MainWin.UpdateDeviceNode(DevName);
            }, null);

            // On the UI thread, like SelectDevice, so the open control is not replaced meanwhile.
            ViewContext?.Send(x =>
            {
                if (SelectedDeviceInfo != null && SelectedDeviceInfo.Name == DevName)
                {
                    SelectedDeviceInfo = DevicesInformation.Instance.GetDeviceInformation(DevName);

                    // The null-conditional skips this when no control is open. Otherwise the
                    // control type needs a public UpdateDeviceInformation that takes the new
                    // information.
                    DeviceUserControlType?.GetMethod("UpdateDeviceInformation").Invoke(DeviceUserControl, new object[]{SelectedDeviceInfo});
                }
            }, null);
        }

        #endregion
    }
}

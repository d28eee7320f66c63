/*
 * Lists each device that supports firmware update in a grid and reads each selected device's
 * firmware and bootloader versions on a background task. The user then picks an update file, and
 * its headers set the version boxes and deselect devices whose model does not fit the product ID.
 * The update then runs on the selected devices one at a time. DeviceUpdateFirmwareList is also the
 * grid's ItemsSource, so grid rows and list entries share indices. DeviceIndex is shared state:
 * the version loop and VersionResponseCallback use it to find the row a reply belongs to, and
 * FirmwareUpdateStart and FirmwareUpdateProgressChanged use it to track the device being updated,
 * each COMPLETE or ERROR report starting the next one.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace Garlelio
{
    /// <summary>
    /// Interaction logic for FirmwareUpdateDialog.xaml
    /// </summary>
    public partial class FirmwareUpdateDialog : Window
    {
        #region members
        /// <summary>
        /// Rows of the device grid, one per updatable device. It is always created by
        /// GetUpdatableDevices, even when empty.
        /// </summary>
        private List<DeviceUpdateInformation> DeviceUpdateFirmwareList;
        /// <summary>
        /// Full path of the chosen update file, passed unchanged to FirmwareUpdate for every device
        /// in the batch.
        /// </summary>
        private string UpdateFilename;
        /// <summary>
        /// Product ID read from the file headers. "22-03" routes updates through UdpUpdate and any
        /// other value through Update; it is emptied when a header has an unaccepted ID.
        /// </summary>
        private string UpdateProductId;
        /// <summary>
        /// Texts written to a row's Status column; the idle and disabled states leave the cell
        /// blank.
        /// </summary>
        private const string StatusIdle = "";
        private const string StatusUpdatePending = "Update Pending";
        private const string StatusDisabled = "";
        private const string StatusEnabling = "Enabling Firmware Update";
        private const string StatusSendingFile = "Sending Firmware Update File";
        private const string StatusProgramming = "Programming Device";
        private const string StatusComplete = "Complete";
        private const string StatusError = "Error";
        #endregion

        #region get versions members
        /// <summary>
        /// How long the loop waits for each VERSION or BVERSION reply. On timeout the loop moves on
        /// and the row keeps "N/A".
        /// </summary>
        private const int VersionResponseTimeoutMS = 6100;
        /// <summary>
        /// Set by VersionResponseCallback when an ACK arrives, which releases the background loop
        /// waiting on it.
        /// </summary>
        private AutoResetEvent RxResponseEvent = new AutoResetEvent(false);
        /// <summary>
        /// Non-null while the version query runs. CanUpdate keeps Update disabled until the
        /// Dispatcher callback clears it.
        /// </summary>
        private Task VersionTask;
        /// <summary>
        /// Index of the row currently being queried or updated; written by the background loop and
        /// read by the callbacks.
        /// </summary>
        private int DeviceIndex;
        #endregion

        public FirmwareUpdateDialog()
        {
            InitializeComponent();
            // Must run before ItemsSource is read: ItemsSource is set only when at least one
            // device qualifies, and if it stays null no version query starts.
            GetUpdatableDevices();
            List<DeviceUpdateInformation> Update = (List<DeviceUpdateInformation>)DevicesDataGrid.ItemsSource;
            if (Update != null && Update.Count > 0)
            {
                GetVersions();
                // After load, the column at index 7 is widened to fill the remaining space.
                this.Loaded += delegate { DevicesDataGrid.Columns[7].Width = new DataGridLength(1, DataGridLengthUnitType.Star); };
            }
        }

        #region title panel handlers
        private void TitleBar_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // DragMove lets the window be moved by its title bar and must be called while the left
            // button is down.
            this.DragMove();
        }
        #endregion

        #region UI event handlers
        /// <summary>
        /// Stores the chosen file and its folder, clears and hides the version boxes so no value
        /// from an earlier file survives, then reads the file headers to fill them and narrow the
        /// device selection.
        /// </summary>
        private void SelectFileButton_Click(object sender, RoutedEventArgs e)
        {
            OpenFileDialog openFileDialog = new OpenFileDialog();
            openFileDialog.DefaultExt = ".fwu";
            openFileDialog.Filter = "Update Files (*.fwu)|*.fwu|All Files (*.*)|*.*";
            // The last used folder is stored in AppParameters; if it no longer exists, the dialog
            // opens at C:\ instead.
            if (System.IO.Directory.Exists(AppParameters.Instance.FirmwareUpdateFilesDirectory))
            {
                openFileDialog.InitialDirectory = AppParameters.Instance.FirmwareUpdateFilesDirectory;
            }
            else
            {
                openFileDialog.InitialDirectory = @"C:\";
            }
            if (openFileDialog.ShowDialog() == true)
            {
                UpdateFilename = openFileDialog.FileName;
                this.UpdateFileTextBox.Text = System.IO.Path.GetFileName(openFileDialog.FileName);
                string LastUpdateFileDir = System.IO.Path.GetDirectoryName(openFileDialog.FileName);
                if (AppParameters.Instance.FirmwareUpdateFilesDirectory != LastUpdateFileDir)
                {
                    AppParameters.Instance.FirmwareUpdateFilesDirectory = System.IO.Path.GetDirectoryName(openFileDialog.FileName);
                }
                this.VersionTextBox.Text = string.Empty;
                this.BootloaderVersionTextBlock.Visibility = System.Windows.Visibility.Hidden;
                this.BootloaderVersionTextBox.Visibility = System.Windows.Visibility.Hidden;
                this.BootloaderVersionTextBox.Text = string.Empty;
                this.UltimoVersionTextBlock.Visibility = System.Windows.Visibility.Hidden;
                this.UltimoVersionTextBox.Visibility = System.Windows.Visibility.Hidden;
                this.UltimoVersionTextBox.Text = string.Empty;
                List<Header> Headers;
                if (FirmwareUpdate.GetFileHeaders(openFileDialog.FileName, out Headers))
                {
                    // Stays true only while every header carries one of the two accepted product
                    // IDs; the first other ID clears UpdateProductId and stops the loop. If the
                    // list is empty the flag stays true and UpdateProductId keeps its earlier
                    // value.
                    bool HeadersFoundFlag = true;
                    foreach (Header H in Headers)
                    {
                        if (H.ProductID == "22-01" ||
                            H.ProductID == "22-03")
                        {
                            UpdateProductId = H.ProductID;
                        }
                        else
                        {
                            UpdateProductId = string.Empty;
                            HeadersFoundFlag = false;
                            break;
                        }

                        // Subassembly IDs 0 and 1 carry the main program version. && binds tighter
                        // than ||, so each side is a complete test.
                        if (H.SubassemblyIDPresent && H.SubassemblyID == 0 ||
                            H.SubassemblyIDPresent && H.SubassemblyID == 1)
                        {
                            if (H.DataIsProgramCodeImage && H.VersionPresent)
                            {
                                this.VersionTextBox.Text = H.Version;
                            }
                        }
                        
                        // Subassembly IDs 2 and 3 carry the bootloader version, and the bootloader
                        // boxes are shown only when such a header is found.
                        if (H.SubassemblyIDPresent && H.SubassemblyID == 2 ||
                            H.SubassemblyIDPresent && H.SubassemblyID == 3)
                        {
                            if (H.DataIsProgramCodeImage && H.VersionPresent)
                            {
                                this.BootloaderVersionTextBlock.Visibility = System.Windows.Visibility.Visible;
                                this.BootloaderVersionTextBox.Visibility = System.Windows.Visibility.Visible;
                                this.BootloaderVersionTextBox.Text = H.Version;
                            }
                        }
                        
                        // A program image header without a subassembly ID also counts as the main
                        // firmware version.
                        if(!H.SubassemblyIDPresent && (H.DataIsProgramCodeImage && H.VersionPresent))
                        {
                            this.VersionTextBox.Text = H.Version;
                        }
                        
                        // A Dante code image version fills the Ultimo boxes whatever its
                        // subassembly ID.
                        if (H.DataIsDanteCodeImage && H.VersionPresent)
                        {
                            this.UltimoVersionTextBlock.Visibility = System.Windows.Visibility.Visible;
                            this.UltimoVersionTextBox.Visibility = System.Windows.Visibility.Visible;
                            this.UltimoVersionTextBox.Text = H.Version;
                        }

                        // Runs for each header and can only clear selections, so a device
                        // deselected for one header stays deselected.
                        CheckUpdatableDevices(H.ProductID);
                    }
                    if (HeadersFoundFlag)
                    {
                        if (CanUpdate())
                        {
                            this.UpdateButton.IsEnabled = true;
                        }
                        else
                        {
                            this.UpdateButton.IsEnabled = false;
                        }
                    }
                    else
                    {
                        // Clearing the file name makes CanUpdate fail for this file, which disables
                        // Update.
                        MessageBox.Show("Invalid firmware update file!", StatusError, System.Windows.MessageBoxButton.OK, MessageBoxImage.Hand);
                        this.UpdateFileTextBox.Text = string.Empty;
                        this.UpdateButton.IsEnabled = CanUpdate();
                    }
                }
                else
                {
                    // Reading the file failed. Blanking the shown name makes CanUpdate return
                    // false.
                    MessageBox.Show("Error reading firmware update file!", StatusError, System.Windows.MessageBoxButton.OK, MessageBoxImage.Hand);
                    this.UpdateFileTextBox.Text = string.Empty;
                    this.UpdateButton.IsEnabled = CanUpdate();
                }
            }
        }

        /// <summary>
        /// Builds one row per device that supports firmware update, each initially selected.
        /// Firmware and bootloader versions start as "N/A" until the version query fills them. The
        /// Ultimo column gets the Dante version only for devices that support audio.
        /// </summary>
        private void GetUpdatableDevices()
        {
            DeviceInformation[] DevicesInfo = DevicesInformation.Instance.GetDevicesInformation();
            DeviceUpdateFirmwareList = new List<DeviceUpdateInformation>();
            foreach (DeviceInformation Device in DevicesInfo)
            {
                if (Device.IsFirmwareUpdateSupported())
                {
                    string DanteVersion = "N/A";
                    if (Device.IsAudioSupported())
                    {
                        DanteVersion = Device.DanteSoftwareVersion;
                    }
                    DeviceUpdateFirmwareList.Add(new DeviceUpdateInformation { Selected = true, Name = Device.Name, Model = Device.ModelName, FirmwareVersion = "N/A", BootloaderVersion = "N/A", UltimoVersion = DanteVersion, IPAddress = Device.IpAddressControl, Status = "" });
                }
            }
            // When no device qualifies, ItemsSource is left null, and the constructor relies on
            // that to skip the version query.
            if (DeviceUpdateFirmwareList.Count > 0)
            {
                DevicesDataGrid.ItemsSource = DeviceUpdateFirmwareList;
            }
        }

        /// <summary>
        /// Deselects every selected row whose model does not take this product: "22-03" keeps one
        /// model, and any other ID keeps two others. It never reselects a row.
        /// </summary>
        private void CheckUpdatableDevices(string ProductID)
        {
            foreach (DeviceUpdateInformation DUI in DeviceUpdateFirmwareList)
            {
                if (DUI.Selected)
                {
                    if (ProductID == "22-03")
                    {
                        if (DUI.Model != "CDT3 MK2")
                        {
                            DUI.Selected = false;
                        }
                    }
                    else
                    {
                        if (DUI.Model != "CDT100 MK3" &&
                            DUI.Model != "CUT-4")
                        {
                            DUI.Selected = false;
                        }
                    }
                }
            }
        }

        private void DevicesDataGrid_AutoGeneratingColumn(object sender, DataGridAutoGeneratingColumnEventArgs e)
        {
            // change the name of the auto generated columns to be the ones specifed by the column name attribute
            ColumnNameAttribute displayAttribute = (ColumnNameAttribute)((System.ComponentModel.PropertyDescriptor)e.PropertyDescriptor).Attributes[typeof(ColumnNameAttribute)];
            // Attributes returns null for a property without ColumnNameAttribute, so that column
            // keeps its property name as header.
            if (null != displayAttribute)
            {
                e.Column.Header = displayAttribute.Name;
            }
        }

        /// <summary>
        /// Clicking a row toggles its Selected flag instead of selecting it, except while the grid
        /// is read-only during the batch. The row index maps straight onto DeviceUpdateFirmwareList
        /// because that list is the ItemsSource.
        /// </summary>
        private void DevicesDataGrid_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            DataGrid DevicesDataGrid = sender as System.Windows.Controls.DataGrid;
            if (null != DevicesDataGrid && !DevicesDataGrid.IsReadOnly)
            {
                int index = DevicesDataGrid.SelectedIndex;
                if ((index >= 0) && (index < DeviceUpdateFirmwareList.Count))
                {
                    DeviceUpdateFirmwareList[index].Selected = !DeviceUpdateFirmwareList[index].Selected;
                    DevicesDataGrid.Items.Refresh();
                    this.UpdateButton.IsEnabled = CanUpdate();
                    // Clearing the selection lets a second click on the same row toggle it back.
                    // The resulting SelectionChanged has index -1, which the range check ignores.
                    DevicesDataGrid.UnselectAll();
                }
            }
        }

        /// <summary>
        /// Locks the dialog for the batch: only Abort stays usable, and the grid becomes read-only,
        /// which also stops row toggling. The wait cursor is restored as soon as
        /// FirmwareUpdateStart returns, and the progress handler re-enables Close after the last
        /// device.
        /// </summary>
        private void UpdateButton_Click(object sender, RoutedEventArgs e)
        {
            System.Windows.Input.Mouse.OverrideCursor = System.Windows.Input.Cursors.Wait;
            this.UpdateButton.IsEnabled = false;
            this.AbortButton.IsEnabled = true;
            this.CloseButton.IsEnabled = false;
            this.SelectFileButton.IsEnabled = false;
            this.DevicesDataGrid.IsReadOnly = true;
            FirmwareUpdateStart();
            System.Windows.Input.Mouse.OverrideCursor = null;
        }

        /// <summary>
        /// True only when a file name is shown, at least one device is selected and the version
        /// query has ended, since both use DeviceIndex and the device connection.
        /// </summary>
        private bool CanUpdate()
        {
            bool UpdateSelected = false;
            if (this.UpdateFileTextBox.Text != string.Empty && VersionTask == null)
            {
                foreach (DeviceUpdateInformation DUI in DeviceUpdateFirmwareList)
                {
                    if (DUI.Selected)
                    {
                        UpdateSelected = true;
                        break;
                    }
                }
            }
            return UpdateSelected;
        }

        /// <summary>
        /// Disables the Abort button; this handler has no other effect.
        /// </summary>
        private void AbortButton_Click(object sender, RoutedEventArgs e)
        {
            this.AbortButton.IsEnabled = false;
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }
        #endregion

        #region get versions methods
        /// <summary>
        /// On a background task, each selected row is handled in turn: connect, send VERSION and
        /// then BVERSION, wait up to 6100 ms for each reply, pause one second, disconnect. Worst
        /// case per device is 6.1 + 6.1 + 1 = 13.2 s. Selected is read as the loop reaches each
        /// row, so toggles during the query affect only rows not yet reached.
        /// </summary>
        private void GetVersions()
        {
            VersionTask = Task.Factory.StartNew(() =>
            {
                DeviceIndex = 0;
                DeviceIndex = 0;
                while (DeviceIndex < DeviceUpdateFirmwareList.Count)
                {
                    if (DeviceUpdateFirmwareList[DeviceIndex].Selected == true)
                    {
                        // Device is used as a single shared connection, so rows are queried
                        // strictly one after another.
                        Device.Connect(DeviceUpdateFirmwareList[DeviceIndex].IPAddress, AppParameters.Instance.Port, ComErrorCallback);
                        Device.Send(new DeviceCommand { Command = "VERSION", ResponseCallback = VersionResponseCallback });
                        // WaitOne returns false on timeout and the loop carries on without that
                        // value.
                        if (RxResponseEvent.WaitOne(VersionResponseTimeoutMS))
                        {
                            RxResponseEvent.Reset();
                        }
                        Device.Send(new DeviceCommand { Command = "BVERSION", ResponseCallback = VersionResponseCallback });
                        if (RxResponseEvent.WaitOne(VersionResponseTimeoutMS))
                        {
                            RxResponseEvent.Reset();
                        }
                        // One second pause before disconnecting, after both replies have arrived
                        // or timed out.
                        System.Threading.Thread.Sleep(1000);
                        Device.Disconnect();
                    }
                    DeviceIndex++;
                }
                // The grid belongs to the UI thread, so the refresh is marshalled through the
                // Dispatcher. The query has ended, so Update may be enabled now.
                this.Dispatcher.Invoke(() =>
                {
                    DevicesDataGrid.Items.Refresh();
                    VersionTask = null;
                    this.UpdateButton.IsEnabled = CanUpdate();
                });
            });
        }

        /// <summary>
        /// Only ACK replies count: the first data item goes into the row at DeviceIndex and the
        /// waiting loop is woken. Any other reply leaves the loop waiting out the full timeout. The
        /// grid is refreshed only when the whole query ends.
        /// </summary>
        private void VersionResponseCallback(DeviceResponse Rsp)
        {
            if (Rsp.Response == "ACK")
            {
                switch (Rsp.Command)
                {
                    case "VERSION":
                        DeviceUpdateFirmwareList[DeviceIndex].FirmwareVersion = Rsp.Data[0];
                        RxResponseEvent.Set();
                        break;
                    case "BVERSION":
                        DeviceUpdateFirmwareList[DeviceIndex].BootloaderVersion = Rsp.Data[0];
                        RxResponseEvent.Set();
                        break;
                    default:
                        break;
                }
            }
        }

        /// <summary>
        /// Has no body, so communication errors are not reported; a failed device shows up only as
        /// timeouts.
        /// </summary>
        public void ComErrorCallback(DeviceCommand Cmd)
        {
        }
        #endregion

        #region firmware update methods
        /// <summary>
        /// Marks selected rows "Update Pending" and clears the status of the rest. It then starts
        /// the update of the first selected row and stops, leaving DeviceIndex on that row for
        /// FirmwareUpdateProgressChanged. "22-03" files go through UdpUpdate, all others through
        /// Update.
        /// </summary>
        private void FirmwareUpdateStart()
        {
            // set devices for update
            for (int i = 0; i < DeviceUpdateFirmwareList.Count; i++)
            {
                DeviceUpdateFirmwareList[i].Status = DeviceUpdateFirmwareList[i].Selected ? StatusUpdatePending : StatusDisabled;
            }
            DeviceIndex = 0;
            while (DeviceIndex < DeviceUpdateFirmwareList.Count)
            {
                if (DeviceUpdateFirmwareList[DeviceIndex].Selected == true)
                {
                    if (UpdateProductId == "22-03")
                    {
                        FirmwareUpdate.UdpUpdate(DeviceUpdateFirmwareList[DeviceIndex].IPAddress, UpdateFilename, FirmwareUpdateProgressChanged);
                    }
                    else
                    {
                        FirmwareUpdate.Update(DeviceUpdateFirmwareList[DeviceIndex].IPAddress, UpdateFilename, FirmwareUpdateProgressChanged);
                    }
                    break;
                }
                DeviceIndex++;
            }
        }

        /// <summary>
        /// Maps each progress state to the row's status, for example PROGRAMMING at 45 percent
        /// shows "Programming Device: 45%". COMPLETE also copies the file's non-empty version texts
        /// into the row. Every state without its own case, ERROR included, shows "Error". Reports
        /// without a state object are ignored.
        /// </summary>
        private void FirmwareUpdateProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            if (e.UserState != null)
            {
                FirmwareUpdate.FWU_STATE fWU_STATE = (FirmwareUpdate.FWU_STATE)e.UserState;
                string status;
                switch (fWU_STATE)
                {
                    case FirmwareUpdate.FWU_STATE.IDLE:
                        status = StatusIdle;
                        break;
                    case FirmwareUpdate.FWU_STATE.ENABLING:
                        status = StatusEnabling;
                        break;
                    case FirmwareUpdate.FWU_STATE.SENDING_FILE:
                        status = StatusSendingFile;
                        break;
                    case FirmwareUpdate.FWU_STATE.PROGRAMMING:
                        status = string.Format("{0}: {1}%", StatusProgramming, e.ProgressPercentage);
                        break;
                    case FirmwareUpdate.FWU_STATE.COMPLETE:
                        // update versions
                        if (this.VersionTextBox.Text != string.Empty)
                        {
                            DeviceUpdateFirmwareList[DeviceIndex].FirmwareVersion = VersionTextBox.Text;
                        }
                        if (this.BootloaderVersionTextBox.Text != string.Empty)
                        {
                            DeviceUpdateFirmwareList[DeviceIndex].BootloaderVersion = BootloaderVersionTextBox.Text;
                        }
                        status = StatusComplete;
                        break;
                    default:
                        status = StatusError;
                        break;
                }
                DeviceUpdateFirmwareList[DeviceIndex].Status = status;
                DevicesDataGrid.Items.Refresh();
                // On COMPLETE or ERROR, the next selected row is started, so a failed device does
                // not stop the batch.
                if (fWU_STATE == FirmwareUpdate.FWU_STATE.COMPLETE || fWU_STATE == FirmwareUpdate.FWU_STATE.ERROR)
                {
                    // update next selected device
                    DeviceIndex++;
                    while (DeviceIndex < DeviceUpdateFirmwareList.Count)
                    {
                        if (DeviceUpdateFirmwareList[DeviceIndex].Selected == true)
                        {
                            if (UpdateProductId == "22-03")
                            {
                                FirmwareUpdate.UdpUpdate(DeviceUpdateFirmwareList[DeviceIndex].IPAddress, UpdateFilename, FirmwareUpdateProgressChanged);
                            }
                            else
                            {
                                FirmwareUpdate.Update(DeviceUpdateFirmwareList[DeviceIndex].IPAddress, UpdateFilename, FirmwareUpdateProgressChanged);
                            }
                            break;
                        }
                        DeviceIndex++;
                    }
                    // No selected row is left. Only Close is re-enabled; file selection and the
                    // grid stay locked, so another batch needs the dialog reopened.
                    if (DeviceIndex >= DeviceUpdateFirmwareList.Count)
                    {
                        this.UpdateButton.IsEnabled = false;
                        this.AbortButton.IsEnabled = false;
                        this.CloseButton.IsEnabled = true;
                    }
                }
            }
        }
        #endregion

    }
    /// <summary>
    /// Row model of the device grid. Columns are generated from these properties, with headers from
    /// ColumnNameAttribute where present. The properties raise no change notifications, so the
    /// dialog calls Items.Refresh after editing rows.
    /// </summary>
    public class DeviceUpdateInformation
    {
        public bool Selected { get; set; }
        public string Name { get; set; }
        public string Model { get; set; }
        [ColumnName("Version")]
        public string FirmwareVersion { get; set; }
        [ColumnName("Boot Version")]
        public string BootloaderVersion { get; set; }
        [ColumnName("Ultimo Version")]
        public string UltimoVersion { get; set; }
        [ColumnName("IP Address")]
        public string IPAddress { get; set; }
        public string Status { get; set; }

    }

    /// <summary>
    /// Grid header for a DeviceUpdateInformation column.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class ColumnNameAttribute : Attribute
    {
        public ColumnNameAttribute(string Name)
        {
            this.Name = Name;
        }

        /// <summary>
        /// Header text, set only through the constructor.
        /// </summary>
        public string Name { get; }
    }
}

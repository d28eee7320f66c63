/*
 * Code-behind for a dialog that edits a device's network settings. The constructor creates a view
 * model that receives the window itself, binds it as the DataContext, and then gives it the
 * current synchronization context so it can post work back to the view's thread. Callers then use
 * InitDeviceControlNetworkSettingMode to select the dynamic or static radio button and lock or
 * unlock the static fields to match.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Garlelio
{
    /// <summary>
    /// Interaction logic for DeviceNetworkSettingWindow.xaml
    /// </summary>
    public partial class DeviceNetworkSettingWindow : Window
    {
        public DeviceNetworkSettingWindowVM DeviceNetworkSettingWinVM { get; }

        // ------------------------------
        // Constructors.
        // ------------------------------
        public DeviceNetworkSettingWindow()
        {
            InitializeComponent();

            DeviceNetworkSettingWinVM = new DeviceNetworkSettingWindowVM(this);
            this.DataContext = DeviceNetworkSettingWinVM;

            // Set the view's thread context in the view model.
            this.DeviceNetworkSettingWinVM.ViewContext = System.Threading.SynchronizationContext.Current;
        }

        // ------------------------------
        // Window management functions.
        // ------------------------------
        private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            this.DragMove();
        }

        // ------------------------------
        // Configuration functions.
        // ------------------------------
        public void InitDeviceControlNetworkSettingMode(Device.NetworkModes Mode)
        {
            // Any mode other than Dynamic falls to the static branch, which makes the static
            // fields editable.
            if (Mode == Device.NetworkModes.Dynamic)
            {
                this.ControlDynamicRadioButton.IsChecked = true;
                this.DeviceNetworkSettingWinVM.ControlStaticPropertiesReadOnly = true;
            }
            else
            {
                this.ControlStaticRadioButton.IsChecked = true;
                this.DeviceNetworkSettingWinVM.ControlStaticPropertiesReadOnly = false;
            }
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            // A caller of ShowDialog receives false from this.
            this.DialogResult = false;
            this.Close();
        }
    }
}

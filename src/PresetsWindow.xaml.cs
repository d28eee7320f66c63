/*
 * Builds a PresetsWindowVM from the given mode, device information and list of settings byte
 * arrays, and makes it the data context so the XAML bindings resolve against it. Cancel closes the
 * window without any other action.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace Garlelio
{
    /// <summary>
    /// Interaction logic for PresetsWindow.xaml
    /// </summary>
    public partial class PresetsWindow : Window
    {
        public PresetsWindowVM PresetsWinVM { get; }

        public PresetsWindow(PresetsWindowVM.PresetsMode Mode, DeviceInformation DeviceInfo, List<byte[]> DeviceSettings)
        {
            InitializeComponent();
            PresetsWinVM = new PresetsWindowVM(Mode, DeviceInfo, DeviceSettings);
            this.DataContext = PresetsWinVM;
        }

        private void PresetsCancelButton_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }
    }
}

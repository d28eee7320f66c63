/*
 * Creates a NetworkWindowVM and makes it the data context, so the window's XAML bindings resolve
 * against it.
 */
using System.Windows;

namespace Garlelio
{
    /// <summary>
    /// Interaction logic for NetworkWindow.xaml
    /// </summary>
    public partial class NetworkWindow : Window
    {
        public NetworkWindowVM NetworkWinVM { get; }

        public NetworkWindow()
        {
            InitializeComponent();
            NetworkWinVM = new NetworkWindowVM();
            this.DataContext = NetworkWinVM;
        }
    }
}

/*
 * Code-behind for a diagnostics window that binds a fresh view model and hides the VU radio button
 * when audio is not supported. Closing the window calls the view model's Close, so the view model
 * is shut down along with the window.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;

namespace Garlelio
{
    /// <summary>
    /// Interaction logic for DiagnosticsWindow.xaml
    /// </summary>
    public partial class DiagnosticsWindow : Window
    {
        public DiagnosticsWindowVM DiagnosticsWinVM { get; }

        // ------------------------------
        // Constructors.
        // ------------------------------
        public DiagnosticsWindow(Boolean AudioSupported)
        {
            InitializeComponent();

            DiagnosticsWinVM = new DiagnosticsWindowVM();
            this.DataContext = DiagnosticsWinVM;

            if(!AudioSupported)
            {
                // Hidden rather than Collapsed, so the button still takes up its space in the
                // layout.
                this.VURadioButton.Visibility = Visibility.Hidden;
            }
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            this.DiagnosticsWinVM.Close();
        }
    }
}

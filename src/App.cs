/*
 * Starts the WPF application by hand. Main shows a splash image that closes itself once loading
 * finishes, then builds and runs App, whose constructor routes any unhandled exception to a
 * handler.
 */
using System;
using System.Windows;

namespace Garlelio
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>

    public partial class App : Application
    {
        public App():base()
        {
            AppDomain.CurrentDomain.UnhandledException += new UnhandledExceptionEventHandler(CurrentDomain_UnhandledException);
        }

        private void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs args)
        {
            Exception ex = (Exception)args.ExceptionObject;
            MessageBox.Show(string.Format("An unhandled exception occurred: {0}", ex.Message) + '\n' + ex.StackTrace, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            // Shutdown runs only after the dialog is dismissed, because MessageBox.Show blocks
            // until the user clicks OK.
            Application.Current.Shutdown();
        }

        /// <summary>
        /// Application Entry Point.
        /// </summary>
        [STAThread()]
        public static void Main()
        {
			SplashScreen splashScreen = new SplashScreen("images/taltariosplashscreen.png");
			splashScreen.Show(true);

			App app = new App();
            app.InitializeComponent();
            app.Run();
        }
    }
}

using System;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;

namespace Garlelio
{
    /// <summary>
    /// Interaction logic for AboutBox.xaml
    /// </summary>
    public partial class AboutBox : Window
    {
        public AboutBox()
        {
            InitializeComponent();
            // Makes the window its own binding source, so the XAML can bind to the string
            // properties below.
            this.DataContext = this;
        }

        public string ProductNameString
        {
            get
            {
                // Each property reads the attribute again on every get; nothing is cached.
                AssemblyTitleAttribute titleAttr = Assembly.GetExecutingAssembly().GetCustomAttribute<AssemblyTitleAttribute>();
                return titleAttr.Title;
            }
        }

        public string VersionString
        {
            get
            {
                Version version = Assembly.GetExecutingAssembly().GetName().Version;
                return "Version " + version.ToString();
            }
        }

        public string CopyrightString
        {
            get
            {
                AssemblyCopyrightAttribute copyAttr = Assembly.GetExecutingAssembly().GetCustomAttribute<AssemblyCopyrightAttribute>();
                return copyAttr.Copyright;
            }
        }
        public string CompanyNameString
        {
            get
            {
                AssemblyCompanyAttribute companyAttr = Assembly.GetExecutingAssembly().GetCustomAttribute<AssemblyCompanyAttribute>();
                return companyAttr.Company;
            }
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            // Click handler that closes the window.
            Close();
        }
    }
}

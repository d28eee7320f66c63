using System;
using System.Xml.Linq;
using Xunit;

namespace Garlelio.Tests
{
    public class AppParametersTests
    {
        [Fact]
        public void Parameters_DefaultWithoutFileThenSaved()
        {
            string Error = string.Empty;
            Assert.True(AppParameters.Instance.UsingDefaultParameters(ref Error));
            Assert.Contains(AppParameters.AppParametersXML, Error);
            Assert.Equal(49494, AppParameters.Instance.Port);

            AppParameters.Instance.Serialize();

            // The Windows path the class builds: application data, company, product.
            string File = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "\\Taltario\\Taltario Control Panel\\" + AppParameters.AppParametersXML;
            Assert.StartsWith(TestEnvironment.ConfigFolder, File);
            XElement Root = XDocument.Load(File).Root;
            Assert.Equal("49494", Root.Element("Device_Control_Port").Value);
            Assert.Equal("DanteController.exe", Root.Element("Dante_Application").Value);
            Assert.Equal("MM/DD/YYYY", Root.Element("Date_Format").Value);
        }
    }
}

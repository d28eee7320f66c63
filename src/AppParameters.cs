/*
 * Holds the program's user settings as a single shared object that is read from an XML file on
 * first access and written back only when Serialize is called. Instance loads the file through
 * Deserialize and, if anything in loading throws, keeps a default-valued object and records the
 * error text, which UsingDefaultParameters hands back to callers. Both reading and writing find
 * the file through GetAppDataPath, which also creates the folder, so the first save works before
 * any file exists.
 */
using System;
using System.IO;
using System.Reflection;
using System.Xml.Serialization;

namespace Garlelio
{
    /// <summary>
    /// Application parameters, stored as XML in the user's application data folder.
    /// </summary>
    [Serializable]
    public class AppParameters
    {
        /// <summary>
        /// File name only; GetAppDataPath supplies the folder, and Serialize and Deserialize join
        /// the two by plain string concatenation.
        /// </summary>
        public const string AppParametersXML = "Taltario Control Panel.xml";

        /// <summary>
        /// The one shared instance; null until Instance is first read.
        /// </summary>
        private static AppParameters AppParams;
        /// <summary>
        /// Starts true and is cleared only after a successful load, so an object built from
        /// defaults keeps it. XmlSerializer writes only public members, so neither this flag nor
        /// the error text reaches the file.
        /// </summary>
        private bool UsingDefaultParams = true;
        private string AppParameterFileError = string.Empty;

        public uint Version { get; set; } = 1u;

        /// <summary>
        /// Element names differ from property names, so a file must use these names; any element
        /// missing from the file leaves the initializer value shown here.
        /// </summary>
        [XmlElement(ElementName = "Date_Format")]
        public string DateFormat { get; set; } = "MM/DD/YYYY";

        [XmlElement(ElementName = "Configuration_File_Directory")]
        public string ConfigFileDirectory { get; set; } = string.Empty;

        [XmlElement(ElementName = "Device_Control_Port")]
        public int Port { get; set; } = 49494;

        [XmlElement(ElementName = "Firmware_Update_Files_Directory")]
        public string FirmwareUpdateFilesDirectory { get; set; } = "C:\\";

        [XmlElement(ElementName = "Preset_Files_Directory")]
        public string PresetFilesDirectory { get; set; } = "C:\\";

        [XmlElement(ElementName = "Dante_Application_Directory")]
        public string DanteApplicationDirectory { get; set; } = "C:\\Program Files\\Audinate\\Dante Controller";

        [XmlElement(ElementName = "Dante_Application")]
        public string DanteApplication { get; set; } = "DanteController.exe";

        [XmlElement(ElementName = "Help_File_Link")]
        public string HelpFileLink { get; set; } = "https://manuals.example/Portals/0/docs/user-manual/MAN_CCP.pdf";

        private AppParameters()
        {
        }

        public static bool InstanceExists
        {
            get { return AppParams != null; }
        }

        /// <summary>
        /// Loads the parameters file on first use, falling back to defaults on error.
        /// </summary>
        public static AppParameters Instance
        {
            get
            {
                if (AppParams == null)
                {
                    // The second null check inside the lock keeps two threads that both saw null
                    // from loading the file twice.
                    lock (typeof(AppParameters))
                    {
                        if (AppParams == null)
                        {
                            try
                            {
                                AppParams = Deserialize();
                                AppParams.UsingDefaultParams = false;
                            }
                            catch (Exception ex)
                            {
                                // Any failure, such as a missing file or unreadable XML, lands
                                // here; the defaults object keeps UsingDefaultParams true and
                                // stores the exception type and message.
                                AppParams = new AppParameters();
                                AppParams.AppParameterFileError = string.Format("Error opening parameter file: {0}\n{1}:{2}\nUsing defaults.", AppParametersXML, ex.GetType().ToString(), ex.Message);
                            }
                        }
                    }
                }
                return AppParams;
            }
        }

        public bool UsingDefaultParameters(ref string sError)
        {
            sError = AppParameterFileError;
            return UsingDefaultParams;
        }

        public void Serialize()
        {
            // StreamWriter creates or overwrites the file, so a save replaces the earlier contents
            // entirely.
            using (StreamWriter Writer = new StreamWriter(GetAppDataPath() + AppParametersXML))
            {
                XmlSerializer Serializer = new XmlSerializer(typeof(AppParameters));
                Serializer.Serialize(Writer, this);
            }
        }

        private static AppParameters Deserialize()
        {
            using (FileStream Stream = new FileStream(GetAppDataPath() + AppParametersXML, FileMode.Open))
            {
                XmlSerializer Serializer = new XmlSerializer(typeof(AppParameters));
                return (AppParameters)Serializer.Deserialize(Stream);
            }
        }

        /// <summary>
        /// Builds (and creates) the folder ApplicationData\Company\Product\.
        /// </summary>
        private static string GetAppDataPath()
        {
            string Company = string.Empty;
            string Product = string.Empty;

            // Scans all assembly attributes; if either attribute is absent, its folder segment
            // stays empty.
            foreach (object Attribute in Assembly.GetExecutingAssembly().GetCustomAttributes(false))
            {
                AssemblyCompanyAttribute CompanyAttribute = Attribute as AssemblyCompanyAttribute;
                if (CompanyAttribute != null)
                {
                    Company = CompanyAttribute.Company;
                }

                AssemblyProductAttribute ProductAttribute = Attribute as AssemblyProductAttribute;
                if (ProductAttribute != null)
                {
                    Product = ProductAttribute.Product;
                }
            }

            // Example: with company A and product B this yields the ApplicationData folder
            // followed by \A\B\, ending in a separator so the file name can be appended directly.
            string Path = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "\\" + Company + "\\" + Product + "\\";
            // CreateDirectory does nothing if the folder already exists, so running this on every
            // load and save leaves an existing folder as it is.
            Directory.CreateDirectory(Path);
            return Path;
        }
    }
}

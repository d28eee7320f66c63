using System;
using System.IO;
using System.Runtime.CompilerServices;

namespace Garlelio.Tests
{
    /// <summary>
    /// The folders test.runsettings names: the user folder for the parameters file and the records
    /// file the Dante stand-in reads. Emptied before any test runs.
    /// </summary>
    internal static class TestEnvironment
    {
        public static string ConfigFolder => Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
        public static string DevicesFile => Environment.GetEnvironmentVariable("DAL_DANTE_DEVICES");

        [ModuleInitializer]
        internal static void Prepare()
        {
            string Root = Path.GetDirectoryName(ConfigFolder);
            if (Directory.Exists(Root))
            {
                Directory.Delete(Root, true);
            }
            Directory.CreateDirectory(ConfigFolder);
        }
    }
}

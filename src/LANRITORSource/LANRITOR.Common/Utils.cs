/*
 * Path and registry helpers shared by the setup code.
 */
using System.IO;
using System.Reflection;

using Microsoft.Win32;

namespace LANRITOR.Common
{
    public static class Utils
    {
        private const string OMInstallPath = "/Applications/ManagedWorkplace/OnsiteManager/";

        #region Static Methods
        /// <summary>
        /// Directory of the assembly holding this class; the setup log and MWData.sql are resolved
        /// against it.
        /// </summary>
        public static string GetCurrentDir()
        {
            return Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
        }

        /// <summary>
        /// Ends with '/', so callers append relative paths such as bin/… directly.
        /// </summary>
        public static string GetOMInstallPath()
        {
            return OMInstallPath;
        }

        public static void WriteRegistryValue(string key, string name, string value)
        {
            using (RegistryKey regKey = Registry.LocalMachine.CreateSubKey(key))
            {
                regKey.SetValue(name, value);
            }
        }
        #endregion
    }
}

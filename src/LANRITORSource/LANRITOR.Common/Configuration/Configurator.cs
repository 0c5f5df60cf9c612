/*
 * Reads appSettings-style entries from MWExpertSystem.exe.config under the fixed install path,
 * loading the file again on every call.
 */
using System.Xml;

namespace LANRITOR.Common.Configuration
{
    public class Configurator
    {
        #region Properties
        public static string MWExpertSystemConfigFile
        {
            get
            {
                return Utils.GetOMInstallPath() + "bin/MWExpertSystem.exe.config";
            }
        }
        #endregion

        #region Public Methods
        public string GetKey(string section, string key)
        {
            XmlDocument doc = new XmlDocument();
            doc.Load(MWExpertSystemConfigFile);
            // Finds configuration/{section}/add[@key='{key}']; with no such entry the result is an
            // empty string, never null.
            XmlElement entry = doc.SelectSingleNode(string.Format("configuration/{0}/add[@key='{1}']", section, key)) as XmlElement;
            return entry == null ? string.Empty : entry.GetAttribute("value");
        }
        #endregion
    }
}

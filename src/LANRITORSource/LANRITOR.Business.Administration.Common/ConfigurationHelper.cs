/*
 * Collects install-time configuration helpers. MWConfig values go through OMCommonDataProvider to
 * whichever database SqlHelperGeneric currently points at, while the Service Center URLs live in
 * the appSettings of MWExpertSystem.exe.config at Configurator's path. GetInstallStatusDataSet
 * packs an install outcome into a one-row DataSet that InstallManagerBase posts as XML.
 */
using System;
using System.Data;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Xml;

using LANRITOR.Common.Configuration;
using LANRITOR.Common.OMInstall;
using LANRITOR.Setup;
using Midalin.MW.OM.DataAccess;
using Midalin.MW.OMInstall.Business.InstallManager;

namespace LANRITOR.Business.Administration.Common
{
    public static class ConfigurationHelper
    {
        #region MWConfig
        /// <summary>
        /// Updates the MWConfig row with this name, or adds one when none exists.
        /// </summary>
        public static void UpdateMWConfig(string name, string value)
        {
            OMCommonDataProvider.SetValueInMWConfig(name, value);
        }

        public static void SetInstallType(bool isDeviceManager)
        {
            // bool.ToString gives "True" or "False", so the stored value is "true" or "false".
            UpdateMWConfig("IsDeviceManager", isDeviceManager.ToString().ToLower());
        }
        #endregion

        #region Service Center
        /// <summary>
        /// Accepts the server certificate only when .NET reports no policy errors; otherwise the
        /// error flags, e.g. RemoteCertificateNameMismatch, are logged as fatal and the false
        /// result makes the TLS handshake fail.
        /// </summary>
        public static bool ValidateServerCertificate(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
        {
            if (sslPolicyErrors != SslPolicyErrors.None)
            {
                SetupLog.Fatal("Service Center certificate is not valid: " + sslPolicyErrors);
            }

            return sslPolicyErrors == SslPolicyErrors.None;
        }

        public static DataSet GetInstallStatusDataSet(Guid siteGuid, Guid templateGuid, string version, OMInstallStatus status, string lastError, string dbType, bool isOnsiteManager, string comment, string productName, out string errorInfo, InstallPackageErrorCode errorCode, string varDomainName)
        {
            errorInfo = string.Empty;
            try
            {
                // Names and values pair up by position, so a new field must go into both arrays at
                // the same index.
                string[] names = { "SiteGuid", "TemplateGuid", "Version", "InstallStatus", "LastError", "DbType", "IsOnsiteManager", "Comment", "ProductName", "ErrorCode", "VarDomainName" };
                object[] values = { siteGuid, templateGuid, version, status, lastError, dbType, isOnsiteManager, comment, productName, (int)errorCode, varDomainName };
                DataTable table = new DataTable("InstallStatus");
                foreach (string name in names)
                {
                    // Columns.Add(name) makes string columns, which is why every value is
                    // converted to text below.
                    table.Columns.Add(name);
                }

                // Convert.ToString turns null into an empty string, a Guid into its hyphenated
                // form and status into its name such as Failed; errorCode was cast first, so it
                // becomes its number, e.g. Failed_To_Hotfix_OM gives 10.
                table.Rows.Add(Array.ConvertAll(values, Convert.ToString));
                DataSet installStatus = new DataSet("InstallStatusDataSet");
                installStatus.Tables.Add(table);
                return installStatus;
            }
            catch (Exception e)
            {
                errorInfo = e.Message;
                return null;
            }
        }
        #endregion

        #region MWExpertSystem.exe.config
        public static bool SaveSCURLToMWExpertSystemConfig(string url, out string error)
        {
            return SaveToMWExpertSystemConfig(MWSettingEntryString.SCURL, url, out error);
        }

        public static bool SaveSCMessagingURLToMWExpertSystemConfig(string url, out string error)
        {
            return SaveToMWExpertSystemConfig(MWSettingEntryString.SCMessagingURL, url, out error);
        }

        public static string GetSCURLFromMWExpertSystemConfig()
        {
            // Gives an empty string when the key is absent; a missing or unreadable file throws
            // here, unlike the save path.
            return new Configurator().GetKey("appSettings", MWSettingEntryString.SCURL);
        }

        public static string GetSCMessagingURLFromMWExpertSystemConfig()
        {
            return new Configurator().GetKey("appSettings", MWSettingEntryString.SCMessagingURL);
        }

        /// <summary>
        /// Loads the whole config, changes or adds the add element for the key under
        /// configuration/appSettings and saves the file back; a missing file or appSettings element
        /// lands in the catch, giving false and a message in error.
        /// </summary>
        private static bool SaveToMWExpertSystemConfig(string key, string value, out string error)
        {
            error = string.Empty;
            try
            {
                XmlDocument doc = new XmlDocument();
                doc.Load(Configurator.MWExpertSystemConfigFile);
                XmlElement appSettings = doc["configuration"]["appSettings"];
                XmlElement entry = appSettings.SelectSingleNode("add[@key='" + key + "']") as XmlElement;
                if (entry == null)
                {
                    entry = doc.CreateElement("add");
                    entry.SetAttribute("key", key);
                    appSettings.AppendChild(entry);
                }

                entry.SetAttribute("value", value);
                doc.Save(Configurator.MWExpertSystemConfigFile);
                SetupLog.Info(string.Format("Saved {0} = {1} to MWExpertSystem.exe.config", key, value));
                return true;
            }
            catch (Exception e)
            {
                error = string.Format("Failed to save {0} to MWExpertSystem.exe.config: {1}", key, e.Message);
                return false;
            }
        }
        #endregion
    }
}

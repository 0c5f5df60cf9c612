/*
 * Registry cleanup and hotfix metadata helpers for the install manager.
 */
using System;
using System.Diagnostics;

using LANRITOR.Setup;
using Microsoft.Win32;

namespace Midalin.MW.OMInstall.Business.InstallManager
{
    public static class InstallManagerHelper
    {
        private const string InstallKey = "SOFTWARE\\QuaveNo\\Managed Workplace\\Onsite Manager\\Install";

        #region Static Methods
        public static void RemoveDMSilentNewInstallSettingFromTheRegistry()
        {
            try
            {
                // Opens the HKLM key writable; a missing key or value leaves nothing to do, and
                // any error is logged instead of thrown.
                using (RegistryKey regKey = Registry.LocalMachine.OpenSubKey(InstallKey, true))
                {
                    if (regKey != null && regKey.GetValue("IS_SILENT_NEW_INSTALL") != null)
                    {
                        regKey.DeleteValue("IS_SILENT_NEW_INSTALL");
                        SetupLog.Info("Removed IS_SILENT_NEW_INSTALL from the registry.");
                    }
                }
            }
            catch (Exception e)
            {
                SetupLog.Fatal("Failed to remove IS_SILENT_NEW_INSTALL from the registry. " + e.Message);
            }
        }

        public static string GetHotfixTitle(string exePath)
        {
            // The FileDescription from the executable's version resource; a missing file throws
            // FileNotFoundException.
            return FileVersionInfo.GetVersionInfo(exePath).FileDescription;
        }
        #endregion
    }
}

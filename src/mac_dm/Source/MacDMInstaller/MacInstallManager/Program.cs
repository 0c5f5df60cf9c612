/*
 * Runs a silent Mac Device Manager install, upgrade or uninstall, chosen by the first command-line
 * argument, and reports the outcome as the process exit code. Main picks a settings provider for
 * the mode: an XML file for a new install and the database for the other two. It builds a
 * MacDMInstaller with that provider, then either sends an uninstall notification or calls
 * InstallAgent. A failed new install is rolled back. The finally block always clears the
 * silent-install registry setting and logs the exit code, and a nonzero code then writes the
 * installer's error code to a failure text file.
 */
namespace MacDMInstallManager
{
    using System;
    using System.IO;

    using LANRITOR.Setup;
    using Midalin.MW.OMInstall.Business.InstallManager;
    using LANRITOR.Common;

    internal class Program
    {
        public class MacDMInstallManagerArg
        {
            public const string Upgrade = "Upgrade";
            public const string NewInstall = "NewInstall";
            public const string Uninstall = "Uninstall";
        }

        [STAThread]
        private static int Main(string[] args)
        {
            // Set default return value to SUCCESS
            int returnValue = 0;
            MacDMInstaller macDMInstaller = null;

            try
            {
                SetupLog.Info("******************************************");

                // Returning here still runs the finally block below, but it skips writing the
                // failure file.
                if (args.Length < 1)
                {
                    SetupLog.Info("No arguments were provided.");
                    return -1;
                }

                String installationArg = args[0];
                SetupLog.Info(String.Format("Installation argument = {0}", installationArg));
                bool isNewInstall = true;
                IMWSettingProvider mwSettingProvider = null;
                String installOption = String.Empty;

                // An argument that matches no case leaves the provider null and isNewInstall true,
                // so it is handled like a new install with an empty option text.
                switch (installationArg)
                {
                    case MacDMInstallManagerArg.Uninstall:
                        {
                            isNewInstall = false;
                            mwSettingProvider = new MWSettingDBProvider();
                            break;
                        }

                    case MacDMInstallManagerArg.NewInstall:
                        {
                            mwSettingProvider = new MWSettingXMLProvider(Midalin.MW.OMInstall.Business.InstallManager.CommonConst.XmlFileNameMWSetting);
                            installOption = MacResourceManager.GetString("IDS_NewInstall");
                            break;
                        }

                    case MacDMInstallManagerArg.Upgrade:
                        {
                            isNewInstall = false;
                            mwSettingProvider = new MWSettingDBProvider();
                            installOption = MacResourceManager.GetString("IDS_Upgrade");
                            break;
                        }
                }

                // The second argument is true for Upgrade and Uninstall, the two modes that read
                // settings from the database instead of the XML file.
                macDMInstaller = new MacDMInstaller(mwSettingProvider, !isNewInstall);

                // Uninstall only sends the notification and exits with 0, skipping the install
                // steps below, though the finally block still runs.
                if (installationArg == MacDMInstallManagerArg.Uninstall)
                {
                    macDMInstaller.NotifySCAboutUninstall(); 
                    return 0;
                }

                SetupLog.Info(String.Format("Start silent {0} {1}.", macDMInstaller.MWProductName, installOption));
                String installationMessage = String.Empty;

                macDMInstaller.IsSilentNewInstall = true;
                bool result = macDMInstaller.InstallAgent();

                if (!result)
                {
                    // Only a failed new install is uninstalled again; a failed upgrade is not.
                    if (isNewInstall)
                    {
                        SetupLog.Fatal("Managed Workplace Device Manager new installation registration failed. Uninstalling Mac DM...");
                        macDMInstaller.UninstallMacDM();
                    }

                    installationMessage = MacResourceManager.GetString("IDS_FailedToInstall") + " " + macDMInstaller.MWProductName + ". ";
                    SetupLog.Fatal(installationMessage);
                    SetupLog.Fatal("Error: " + macDMInstaller.FriendlyError);
                    returnValue = -1;
                }
                else
                {
                    installationMessage = macDMInstaller.MWProductName + " " + MacResourceManager.GetString("IDS_InstallSuccessfully");
                    SetupLog.Info(installationMessage);
                    returnValue = 0;
                }
            }
            catch (Exception ee)
            {
                SetupLog.Fatal("Failed to launch Managed Workplace Install Manager. " + ee.ToString());
                returnValue = -1;
            }
            finally
            {
                // Remove the registry variable IS_SILENT_NEW_INSTALL
                InstallManagerHelper.RemoveDMSilentNewInstallSettingFromTheRegistry();

                SetupLog.Info("End of Managed Workplace Install Manager. Exit code = " + returnValue.ToString());
                SetupLog.Info("******************************************");
            }

            // The failure file is written after the finally block, so it is created for failed
            // installs and caught exceptions but not for the no-argument return.
            if (returnValue != 0)
            {
                InstallPackageErrorCode errorCode = InstallPackageErrorCode.InternalError;
                // A null installer means an exception was thrown before or during its
                // construction, and that case is reported as SetDatabaseConnectionStringFailed.
                if (macDMInstaller != null)
                {
                    errorCode = macDMInstaller.ErrorCode;
                }
                else
                {
                    errorCode = InstallPackageErrorCode.SetDatabaseConnectionStringFailed;
                }

                CreateMacDMInstallManagerFailedTxtFile(errorCode);
            }

            return returnValue;
        }

        /// <summary>
        /// Writes the error code's integer value as one line to MacDMInstallManagerFailed.txt in
        /// the directory given by Utils.GetCurrentDir, replacing any existing file.
        /// </summary>
        private static void CreateMacDMInstallManagerFailedTxtFile(InstallPackageErrorCode errorCode)
        {
            try
            {
                string currentDir = Utils.GetCurrentDir();
                string failureTxtFilePath = Path.Combine(currentDir, "MacDMInstallManagerFailed.txt");
                using (StreamWriter writer = File.CreateText(failureTxtFilePath))
                {
                    writer.WriteLine(Convert.ToInt32(errorCode));
                }
            }
            catch (Exception ee)
            {
                // Errors are only logged, so a failure here never changes the exit code that Main
                // returns.
                SetupLog.Fatal("Failed to create file MacDMInstallManagerFailed.txt. " + ee.ToString());
            }
        }

    }
}

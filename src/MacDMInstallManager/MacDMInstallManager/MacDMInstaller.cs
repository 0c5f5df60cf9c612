/*
 * Installs, upgrades and hotfixes a Mac Device Manager agent, built on InstallManagerBase. The
 * constructor loads settings, from MWSetting for a new install or from the database and
 * MWExpertSystem.exe.config for an upgrade, and works out the package and hotfix paths.
 * InstallAgent runs either HandleNewInstall or HandleUpgrade, then an optional hotfix through mono
 * under sudo, and always ends in OnFinally, which reports the outcome to the SC messaging service.
 * Every step records its outcome in the shared InstallStatus, ErrorCode, FriendlyError and
 * LastInstallationError, and SendInstallInfoToSC reports those fields. InitDBConnection must point
 * the VistaDB helper at the database before any MWConfig read or write.
 */
using System;
using System.IO;
using System.Data;
using System.Diagnostics;
using System.Text;
using System.Xml;
using Microsoft.Win32;
using LANRITOR.Common;
using LANRITOR.Common.OMInstall;
using LANRITOR.Common.Configuration;
using LANRITOR.Setup;
using LANRITOR.Common.Auth;
using LANRITOR.Business.Administration.Common;
using LANRITOR.Business.Administration.Common.DB;
using Midalin.MW.OMInstall.Business;
using Midalin.MW.OMInstall.Business.InstallManager;
using Midalin.MW.OMInstall.Business.PreUpgrade;
using Midalin.MW.OMInstall.Business.UpgradeDatabase;
using Midalin.MW.OM.Business;
using Midalin.MW.OM.DataAccess;
using Midalin.MW.OM.DataAccess.MWData;
using Midalin.MW.OM.MessagingServices.DataModels;
using Midalin.MW.OM.MessagingServices;
using Midalin.MW.OM.Utils;
using Midalin.MW.Install.Business;
using Midalin.MW.Install.Business.PreUpgrade;
using Midalin.MW.Install.Business.OMHotfix;
using LANRITOR.DataAccess.Sql;

using LANRITOR.Business.Administration.Common.Install;


namespace MacDMInstallManager
{
    /// <summary>
    /// Mac-specific installer: every database access goes through VistaDB at a fixed path, and
    /// processes and scripts run through sudo, mono, tar and sh.
    /// </summary>
    public class MacDMInstaller: InstallManagerBase
    {
        /// <summary>
        /// Fixed VistaDB file location. InitDBConnection uses it when no connection string is set,
        /// and UpdateMWExpertSystemConfigFile writes it into the MWData connection string and the
        /// DataConnectionString setting.
        /// </summary>
        const string VistaDBConnectionString = "Data Source='/Applications/ManagedWorkplace/OnsiteManager/bin/MWData.vdb5'";
        /// <summary>
        /// Backing fields for the lazily filled CurrentDir and HotfixDirectory. An empty string
        /// means the value has not been computed yet.
        /// </summary>
        string currentDir = string.Empty;
        string hotfixDirectory = string.Empty;
        string scURL = string.Empty;

        /// <summary>
        /// The order matters: the configurator is created before InitInstallInstance loads the
        /// settings, and OMGuid is only copied into it once those settings have been read.
        /// </summary>
        public MacDMInstaller(IMWSettingProvider settingProvider, bool upgrade)
            : base(settingProvider, upgrade)
        {
            this.MWProductName = "Managed Workplace Device Manager";
            // IsUpgrade has to be set before InitInstallInstance, which uses it to choose where
            // settings are read from.
            this.IsUpgrade = upgrade;
            configurator = new MacDMConfigurator(settingProvider);
            InitInstallInstance();

            // OMGuid is only filled from MWSetting on a new install, so an empty GUID leaves the
            // configurator's own value unchanged.
            if (OMGuid != Guid.Empty)
            {
                configurator.OMGuid = OMGuid;
            }
        }

        #region Hotfix related

        /// <summary>
        /// Title read from the hotfix executable. SendInstallInfoToSC reports it as the product
        /// name in the second, hotfix-specific status dataset.
        /// </summary>
        private string HotfixTitle { get; set; }
        /// <summary>
        /// Set only when the hotfix process exits with code 0. SendInstallInfoToSC reads it to
        /// decide whether a hotfix dataset is sent and which version is reported.
        /// </summary>
        private bool HotfixInstallLaunched { get; set; }
        private bool HotfixInstallSucceeded { get; set; }
        /// <summary>
        /// Defaults to the hotfix zip name inside CurrentDir, set in InitInstallInstance. It is
        /// also the reference point for the fallback executable location, which is one folder above
        /// the zip's folder.
        /// </summary>
        public string HotfixZipFilePath { get; set; }

        /// <summary>
        /// Reports a hotfix as present if the zip exists. Otherwise it checks for the hotfix
        /// executable in the parent of the zip's folder. Example: with the zip expected at
        /// /x/Setup/HF.zip but missing, it checks /x/ for the executable.
        /// </summary>
        private bool DoesHotfixExist()
        {
            if (!File.Exists(HotfixZipFilePath))
            {
                SetupLog.Info("File does not exist - " + HotfixZipFilePath);
                FileInfo fileInfo = new FileInfo(HotfixZipFilePath);
                string setupDir = fileInfo.DirectoryName;
                DirectoryInfo appDirInfo = new DirectoryInfo(setupDir);
                // This is the same fallback location that LaunchHotfixUtility probes, so the two
                // checks agree on where a stand-alone executable is found.
                string OMHFPath2 = Path.Combine(appDirInfo.Parent.FullName, OMPackageNameString.MacDM_Hotfix_EXE_Name);
                if (!File.Exists(OMHFPath2))
                {
                    SetupLog.Info("File does not exist - " + OMHFPath2);
                    return false;
                }

                return true;
            }
            return true;
        }
        /// <summary>
        /// Runs the whole hotfix: it connects to the database, extracts the zip into
        /// HotfixDirectory if the zip is present, and launches the executable. The outcome is
        /// mapped onto InstallStatus and HotfixInstallSucceeded. On success a new random
        /// TemplateGuid_Hotfix is stored in MWConfig.
        /// </summary>
        public override bool HandleHotfix() 
        {
            bool bRet = true;

            try
            {
                // The database connection has to exist before the MWConfig write that follows a
                // successful hotfix.
                InitDBConnection();

                EHotfixExitCode ExitCode = EHotfixExitCode.WaitingToLaunchHotfixInstaller;

                // check HotfixXML.zip exist under hotfix directory
                if (File.Exists(HotfixZipFilePath))
                {
                    // Extraction puts the executable into HotfixDirectory, which is the first
                    // place LaunchHotfixUtility looks.
                    UnzipPackage();
                }
                
                // On failure, LaunchHotfixUtility or LaunchExe has already filled the error
                // fields, so only the status flags are set here.
                bRet = LaunchHotfixUtility();
                if (!bRet) 
                {
                    InstallStatus = OMInstallStatus.Failed;
                    HotfixInstallSucceeded = false;
                }
                else
                {
                    InstallStatus = OMInstallStatus.Succeeded;
                    HotfixInstallSucceeded = true;
                }

                //  check if hotifx update is successful or fatal status
                if (bRet || (!bRet && ((int)ExitCode == 201 || (int)ExitCode == 301)))
                {
                    // update the Guid in the param
                    OMCommonDataProvider.SetValueInMWConfig(MWSettingEntryString.TemplateGuid_Hotfix, Guid.NewGuid().ToString());
                }

            }
            catch(Exception e)
            {
                // Any exception, including a failure to connect to the database, is reported as a
                // generic hotfix failure with Failed_To_Hotfix_OM.
                bRet = false;
                FriendlyError = MacResourceManager.GetString("HotfixUnexpectedError");
                LastInstallationError = "Failed to apply Mac DM hotfix.";
                ErrorCode = InstallPackageErrorCode.Failed_To_Hotfix_OM;
                InstallStatus = OMInstallStatus.Failed;

                SetupLog.Fatal(string.Format("{0}. Exception: {1}", LastInstallationError, e.ToString()));
            }
            return bRet;
        }

        /// <summary>
        /// Cached result of Utils.GetCurrentDir. If that returns an empty string, it is looked up
        /// again on the next access.
        /// </summary>
        private string CurrentDir
        {
            get
            {
                if (string.IsNullOrEmpty(currentDir))
                {
                    currentDir = Utils.GetCurrentDir();
                }
                return currentDir;
            }
        }

        /// <summary>
        /// The "Hotfix" subfolder of CurrentDir. UnzipPackage extracts into it, and
        /// LaunchHotfixUtility checks it first.
        /// </summary>
        private string HotfixDirectory
        {
            get
            {
                if (string.IsNullOrEmpty(hotfixDirectory))
                {
                    hotfixDirectory = Path.Combine(CurrentDir, "Hotfix");
                }
                return hotfixDirectory;
            }
        }

        /// <summary>
        /// Looks for the hotfix executable in two places, in this order: HotfixDirectory, then the
        /// parent of the zip's folder. Example: with CurrentDir /x/Setup, it tries
        /// /x/Setup/Hotfix/&lt;exe&gt; and then /x/&lt;exe&gt;. If neither exists, it fills every
        /// error field and returns false without starting any process.
        /// </summary>
        private bool LaunchHotfixUtility()
        {
            bool bRet = true;

            // Check the primary location for MWOMPostUpgrade.exe
            string HFPath = Path.Combine(HotfixDirectory, OMPackageNameString.MacDM_Hotfix_EXE_Name);
            if (File.Exists(HFPath))
            {
                bRet = LaunchExe(HFPath);
            }
            else
            {
                //  If not exist, check the location MWOMPostUpgrade.exe under the location of primary package
                FileInfo fileInfo = new FileInfo(HotfixZipFilePath);
                string setupDir = fileInfo.DirectoryName;
                DirectoryInfo appDirInfo = new DirectoryInfo(setupDir);
                HFPath = Path.Combine(appDirInfo.Parent.FullName, OMPackageNameString.MacDM_Hotfix_EXE_Name);
                if (File.Exists(HFPath))
                {
                    bRet = LaunchExe(HFPath);
                }
                else
                {
                    // Failed_LaunchHotfix_MWOMPostUpgrade is only used when no executable is
                    // found; a failed run gets its code from SetHotfixErrorCode in LaunchExe.
                    bRet = false;
                    this.FriendlyError = MacResourceManager.GetString("IDS_MacDMHFNotExist");
                    this.LastInstallationError = "Could not find MAC DM hotfix package.";
                    this.ErrorCode = InstallPackageErrorCode.Failed_LaunchHotfix_MWOMPostUpgrade;
                    this.InstallStatus = OMInstallStatus.Failed;
                    SetupLog.Fatal(string.Format( "LaunchHotfixUtility() failed: {0} - {1}", LastInstallationError, HFPath));
                }
            }
            return bRet;
        }

        /// <summary>
        /// Reads the hotfix title, runs the executable with the bundled mono through sudo, and
        /// waits for it to finish. A non-zero exit code goes to SetHotfixErrorCode and makes the
        /// result false. Exit code 0 marks the hotfix as launched.
        /// </summary>
        private bool LaunchExe(string hotfixExePath)
        {
            bool bRet = true;

            // The title is read before the launch, so it is set even when the run fails.
            HotfixTitle = InstallManagerHelper.GetHotfixTitle(hotfixExePath);
            SetupLog.Info(string.Format("HotfixTitle:{0}", HotfixTitle));

            FileInfo fileInfo = new FileInfo(hotfixExePath);
            // This local variable hides the currentDir field. The working directory is the
            // executable's own folder, not CurrentDir.
            string currentDir = fileInfo.DirectoryName;

            // Use mono to run MWOMPostUpgrade.exe
            string arguments = String.Format("{0} \"{1}\"", "/Applications/ManagedWorkplace/mono/bin/mono", hotfixExePath); 
                          
            // Runs "sudo <mono path> \"<exe>\"" with output captured and waiting on, so the return
            // value is the real exit code of sudo, and therefore of the mono process.
            int ret = MacRunProcess(currentDir, "sudo", arguments, false, true);

            if (ret != 0)
            {
                SetHotfixErrorCode(ret);
                SetupLog.Fatal(string.Format("ErrorCode: {0} - LastInstallationError: {1}", ErrorCode.ToString(), LastInstallationError));
                bRet = false;
            }
            else
            {
                HotfixInstallLaunched = true;
            }
            return bRet;
        }

        /// <summary>
        /// Starts a process and returns its exit code, but only when output is redirected and wait
        /// is true. In every other case it returns 0 without waiting, so 0 there means "started",
        /// not "succeeded". Example: (useShellExe false, wait true) gives the real exit code;
        /// (false, false) gives 0 right after Start.
        /// </summary>
        int MacRunProcess(string workingDirectory, string processName, string arguments, bool useShellExe = false, bool wait = false)
        {
            int exitCode = 0;

            SetupLog.Info( string.Format("Launched {0} with arguments: {1}", processName, arguments));
            // The builder starts with this label, so the check after the wait can tell whether any
            // output line arrived.
            string standardOutputLabel = "Standard Output: ";
            StringBuilder standardOutput = new StringBuilder(standardOutputLabel);

            ProcessStartInfo psi = new ProcessStartInfo();
            psi.FileName = processName;
            psi.WorkingDirectory = workingDirectory;
            psi.CreateNoWindow = true;

            psi.Arguments = arguments;
            psi.UseShellExecute = useShellExe; 
            // Stream redirection is only allowed when UseShellExecute is false, so the two
            // settings are switched together.
            if (!useShellExe)
            {
                psi.RedirectStandardOutput = true;
                psi.RedirectStandardError = true;
            }
            else
            {
                psi.RedirectStandardOutput = false;
                psi.RedirectStandardError = false;
            }

            psi.WindowStyle = ProcessWindowStyle.Hidden;
            Process process = new Process();

            // The handler has to be attached before Start and BeginOutputReadLine so that no
            // output line is lost.
            if (!useShellExe && wait)
            {
                process.OutputDataReceived += (sender, e) =>
                {
                    // The final callback at end of stream carries null Data, which adds one empty
                    // line at the end of the captured output.
                    standardOutput.Append(Environment.NewLine);
                    standardOutput.Append(e.Data);
                };
            }

            process.StartInfo = psi;
            process.Start();

            if (!useShellExe && wait)
            {
                // Asynchronous reading can only begin after Start. Both streams have to be read,
                // or a full pipe could stall the child process.
                process.BeginOutputReadLine();
                // Standard error is read too, so that the process never blocks on a full pipe.
                process.BeginErrorReadLine();

                // For redirected streams read asynchronously, the parameterless WaitForExit also
                // waits until the output has been fully received, so the builder is complete
                // before it is logged.
                process.WaitForExit();
                process.CancelOutputRead();
                process.CancelErrorRead();

                // Output is only logged when it contains more than the label. Example: a process
                // that prints nothing leaves "Standard Output:" after Trim, and nothing is logged.
                if (!standardOutput.ToString().Trim().Equals(standardOutputLabel.Trim()))
                {
                    SetupLog.Info(standardOutput.ToString());
                }

                exitCode = process.ExitCode;
            }

            return exitCode;
        }

        /// <summary>
        /// Creates HotfixDirectory if needed and extracts HotfixZipFilePath into it with "tar -xf".
        /// A non-zero tar exit code sets the error fields and logs a fatal message.
        /// </summary>
        private bool UnzipPackage()
        {
            bool bRet = true;

            if (!Directory.Exists(HotfixDirectory))
            {
                Directory.CreateDirectory(HotfixDirectory);
                SetupLog.Info(string.Format("Created hotfix working directory {0}", HotfixDirectory));
            }

            string arguments = String.Format("-xf \"{0}\"", HotfixZipFilePath); 
            // tar runs with HotfixDirectory as its working directory, which is what makes the
            // files land in that folder.
            int ret = MacRunProcess(HotfixDirectory, "tar", arguments, false, true);
            if (ret != 0)
            {
                this.FriendlyError = MacResourceManager.GetString("IDS_FailedToExtractMacDMHotfixZipPackage");
                this.LastInstallationError = "Failed to extract Mac Device Manager hotfix zip package.";
                this.ErrorCode = InstallPackageErrorCode.Failed_To_Hotfix_OM;
                this.InstallStatus = OMInstallStatus.Failed;
                SetupLog.Fatal(this.LastInstallationError);
            }

            return bRet;
        }
        #endregion

        #region Install related

        /// <summary>
        /// Set in InitInstallInstance to the setup package inside the parent of CurrentDir. On an
        /// upgrade, whether this file exists decides between a full upgrade and a hotfix-only run.
        /// </summary>
        public string PkgFilePath { get; set; }

        /// <summary>
        /// Filled from MWExpertSystem.exe.config only during an upgrade, and written back to that
        /// file after the upgrade. A new install stores SCURL straight from MWSetting in
        /// SaveXMLSettingsToDb instead.
        /// </summary>
        public string SCURL 
        {
            get
            {
                return scURL;
            }
            set
            {
                scURL = value;
            }
        }

        /// <summary>
        /// True when the .pkg file at PkgFilePath exists. It is read on each access and not cached.
        /// </summary>
        private bool MacDMSetupExists
        {
            get
            {
                return File.Exists(PkgFilePath);
            }
        }

        /// <summary>
        /// Main entry point. It runs a new install or an upgrade, then a hotfix if one is found,
        /// and finally OnFinally, which reports to SC. An upgrade with no .pkg file skips
        /// HandleUpgrade and continues straight to the hotfix step with bRet still true.
        /// </summary>
        public override bool InstallAgent()
        {
            bool bRet = true;

            try
            {
                SetupLog.Info(string.Format("MacDMInstallManager.exe is launched from: {0}", CurrentDir));

                // Logged because the registry writes in this class go through Mono's registry
                // emulation, whose storage location this variable can change.
                SetupLog.Info("Environment variable MONO_REGISTRY_PATH = " + Environment.GetEnvironmentVariable("MONO_REGISTRY_PATH"));

                if (this.IsUpgrade) // to latest version
                {
                    if (MacDMSetupExists)
                    {
                        SetupLog.Info(string.Format("Upgrade {0} {1} to version: {2} - InstallAgent() started.", this.MWProductName, MacInstallerHelper.GetMacDMTargetVersion(), VersioningControl.GetCurrentFileVersion()));
                        bRet = HandleUpgrade();
                    }
                    else
                    {
                        // No upgrade step runs in this branch; any change comes from the hotfix
                        // that follows.
                        SetupLog.Info("This is a Mac DM hotfix as pkg file does not exist - " + PkgFilePath);
                    }
                }
                else //new installation
                {
                    SetupLog.Info(string.Format("New install {0} {1} - InstallAgent() started.", this.MWProductName, VersioningControl.GetCurrentFileVersion()));
                    bRet = HandleNewInstall();
                }

                // Returning from inside the try still runs the finally block, so the failure is
                // reported to SC. The value returned is the false that was already evaluated, not
                // OnFinally's result.
                if (!bRet)
                {
                    return bRet;
                }

                //  7) set value in registry
                Utils.WriteRegistryValue("SOFTWARE\\QuaveNo\\Managed Workplace\\Onsite Manager\\Install", "CustomerGuid", this.CustomerGuid.ToString());

                //  15) check if hotfix exist
                if (DoesHotfixExist())
                {
                    // Before this point, the CustomerGuid registry value has been written for new
                    // installs, upgrades and hotfix-only runs alike. HandleHotfix's result
                    // replaces bRet, so a failed hotfix fails the whole install.
                    bRet = HandleHotfix();
                }
                else
                {
                    SetupLog.Info("Mac DM hotfix package does not exist.");
                }

                //  17) clean up
                if (!bRet)
                {
                    return bRet;
                }
                else
                {
                    // These resets replace intermediate values before reporting. Example: a silent
                    // install with an OMGuid leaves InProgress and Silent_MWNDM_Inst_InProgress
                    // behind, and they become Succeeded and Success here.
                    this.InstallStatus = OMInstallStatus.Succeeded;
                    this.ErrorCode = InstallPackageErrorCode.Success;
                    this.LastInstallationError = string.Empty;
                }
            }
            catch (Exception e)
            {
                SetupLog.Fatal("InstallAgent() Exception: " + e.ToString());
                // A Cancelled status set earlier is kept, so SC still sees the cancellation rather
                // than a plain failure.
                if (this.InstallStatus != OMInstallStatus.Cancelled) // user doesn't cancel
                {
                    this.InstallStatus = OMInstallStatus.Failed;
                }
                this.FriendlyError = MacResourceManager.GetString("IDS_FailedToInstall") + " " + this.MWProductName + " - " + MacResourceManager.GetString("IDS_UnexpectedErrorOccurred");
                this.LastInstallationError = "Unexpected error occurred during installation.";
                this.ErrorCode = InstallPackageErrorCode.Unexpected_Install_Error;
                bRet = false;
            }
            finally
            {
                SetupLog.Info("Finally");
                // On the success path this becomes the method's return value, so a failed report
                // to SC turns a good install into false.
                bRet = OnFinally(bRet);
            }
            return bRet;
        }

        /// <summary>
        /// Completes error details and reports the result to SC. The outcome is true only if the
        /// install succeeded, the report was sent, and no exception occurred here. On a successful
        /// upgrade, it also writes the current SCMessagingURL into MWConfig.
        /// </summary>
        private bool OnFinally(bool bInstallOK)
        {
            bool retVal = true;
            try
            {
                // Gives failures that carry no message a generic one. A failure with a message
                // keeps it.
                if (!bInstallOK && this.FriendlyError.Length == 0)
                {
                    this.FriendlyError = MacResourceManager.GetString("IDS_UnknownError");
                    // Only a Success code is replaced, so a specific failure code set by an
                    // earlier step survives.
                    if (this.ErrorCode == InstallPackageErrorCode.Success)
                    {
                        this.ErrorCode = InstallPackageErrorCode.UnknowError;
                    }
                }
                
                //  18) send install info back to server
                if (!SendInstallInfoToSC())
                {
                    bInstallOK = false;

                    // Silent installs have no user to show a message to, so the send failure is
                    // only logged.
                    if (!IsSilentNewInstall)
                    {
                        this.FriendlyError = MacResourceManager.GetString("IDS_CouldNotSendInstallInfoToSC");
                    }
                    else
                    {
                        SetupLog.Fatal("Failed to send installation info to Service Center.");
                    }

                }
                else
                {
                    if (bInstallOK && this.IsUpgrade)
                    {
                        // The database connection has to exist before UpdateMWConfig writes the
                        // messaging URL.
                        this.InitDBConnection();

                        // href should use the latest DMServer and port
                        ConfigurationHelper.UpdateMWConfig(MWSettingEntryString.SCMessagingURL, this.SCMessagingURL);
                    }
                }
            }
            catch (Exception ex)
            {
                // An exception here makes the result false even if the install and the report both
                // succeeded.
                retVal = false;
                SetupLog.Fatal("OnFinally() exception: " + ex);
            }

            return retVal && bInstallOK;
        }
        #endregion

        #region New installer
        /// <summary>
        /// New install sequence: an optional progress report to SC, then the
        /// MWExpertSystem.exe.config rewrite, then MWConfig settings, SaveImportantSettings, the
        /// DeviceGuid registry value, and agent registration. A failed progress report, settings
        /// save or registration calls UninstallMacDM. A failed config rewrite returns without
        /// uninstalling.
        /// </summary>
        public override bool HandleNewInstall()
        {
            bool bRet = true;

            // This default holds for installs without an OMGuid. With an OMGuid, it is switched to
            // InProgress below.
            this.InstallStatus = OMInstallStatus.Succeeded;
            // A non-empty OMGuid comes from MWSetting and marks a silent install that reports its
            // progress before doing any work.
            if (this.OMGuid != Guid.Empty)
            {
                SetupLog.Info("Silent Mac DM New install InstallAgent() started. OMGuid: " + this.OMGuid);
                this.LastInstallationError = "MadDMInstallManager.exe was launched.";
                this.ErrorCode = InstallPackageErrorCode.Silent_MWNDM_Inst_InProgress;
                this.InstallStatus = OMInstallStatus.InProgress;

                // Sends the InProgress status and Silent_MWNDM_Inst_InProgress code set just
                // above.
                bRet = this.ReportDMSilentNewInstallProgressToSC();
                if (!bRet)
                {
                    this.FriendlyError = this.MWProductName + " Failed to report installation status to Service Center.";
                    this.LastInstallationError = this.FriendlyError;
                    this.ErrorCode = InstallPackageErrorCode.Unexpected_Install_Error;
                    this.InstallStatus = OMInstallStatus.Failed;
                    SetupLog.Fatal(this.LastInstallationError);

                    // UninstallMacDM notifies SC first and then runs the uninstall script.
                    UninstallMacDM();

                    return false;
                }
            }
            else
            {
                if (this.IsSilentNewInstall)
                {
                    SetupLog.Info("Mac DM Silent New install InstallAgent() started.");
                }
                else
                {
                    SetupLog.Info("Mac DM Manual New install InstallAgent() started.");
                }
            }

            #region Update dbConnectionString to be correct
            try
            {
                // This runs before any database write, so a failure here leaves MWConfig
                // untouched.
                if (!UpdateMWExpertSystemConfigFile())
                {
                    throw new InvalidOperationException("MWExpertSystem.exe.config was not updated.");
                }
            }
            catch (Exception exd)
            {
                this.FriendlyError = MacResourceManager.GetString("IDS_FailedSetDataConnectionString");
                this.ErrorCode = InstallPackageErrorCode.Unexpected_Install_Error;
                // Cancelled, rather than Failed, is kept by InstallAgent's catch. It also stops
                // SendInstallInfoToSC from reading the package version for OMGuid installs.
                this.InstallStatus = OMInstallStatus.Cancelled;
                this.LastInstallationError = "Failed to update DataConnectionString from MWExpertSystem.";
                SetupLog.Fatal(this.LastInstallationError + " Exception: " + exd.ToString());
                bRet = false;

                return false;
            }
            #endregion

            // Writes the MWSetting values into MWConfig. It returns nothing, and any exception
            // propagates to InstallAgent's catch.
            SaveXMLSettingsToDb(this.SCMessagingURL);

            // Marks the install type and saves the SC URL through the configurator. A false result
            // triggers the uninstall.
            bRet = SaveImportantSettings();
            if (!bRet)
            {
                this.FriendlyError = this.MWProductName + " " + MacResourceManager.GetString("IDS_FailedToSaveSettingsToDatabase");
                this.LastInstallationError = "Failed to save settings to database.";
                this.ErrorCode = InstallPackageErrorCode.Failed_To_Save_Settings_To_Db;
                this.InstallStatus = OMInstallStatus.Failed;
                SetupLog.Fatal(this.LastInstallationError);

                UninstallMacDM();

                return false;
            }

            // Registry problems are only logged inside this call and never stop the install.
            SaveDeviceGuidToRegistry();

            // IsUpgrade is false on this path, so RegisterAgent calls the service's RegisterAgent,
            // not ReRegisterAgent.
            bRet = RegisterAgent();
            if (!bRet)
            {
                // Logs whatever message RegisterAgent left before the generic registration message
                // replaces it.
                SetupLog.Fatal(this.FriendlyError);
                this.FriendlyError = this.MWProductName + " " + MacResourceManager.GetString("IDS_RegistrationFailed");
                this.LastInstallationError = "Registration failed.";
                this.ErrorCode = InstallPackageErrorCode.Failed_To_Register_OM_With_SC;
                this.InstallStatus = OMInstallStatus.Failed;
                SetupLog.Fatal(this.LastInstallationError);
                
                UninstallMacDM();
            }

            return bRet;
        }
        #endregion

        #region Upgrade  

        /// <summary>
        /// Upgrade sequence: check versions, unload MWExpertSystem, back up and delete the
        /// application, back up the database and upgrade the copy, install the package, copy the
        /// database back, update the configuration, and register. Rollback grows with progress:
        /// RollbackMacDM after the deletion, plus RollbackDatabaseFile after the database backup.
        /// Every exit after the unload reloads MWExpertSystem.
        /// </summary>
        public override bool HandleUpgrade()
        {
            bool bRet = true;

            #region Prepare for Upgrade

            string saveError = string.Empty;

            // The version reported by GetMacDMTargetVersion before the package is installed is
            // treated as the existing version here.
            string currentVersion = MacInstallerHelper.GetMacDMTargetVersion();
            SetupLog.Info(string.Format("Existing version: {0}", currentVersion));

            string productInstallPath = Utils.GetOMInstallPath();
            SetupLog.Info(string.Format("Installation location: {0}", productInstallPath));
            PrepareUpgradeMacDM prepare = new PrepareUpgradeMacDM(currentVersion, productInstallPath);
            bRet = prepare.CheckExistingDMVersion();
            // If the existing version is the same as the new version, or the existing version is larger than the new version, fail
            // the installation with arror: The selected version is identical to the version installed or an older version. Installation is
            // not allowed. In this case, make sure the Service Center is backed off when OM pulls the old version.
            if (!bRet)
            {
                this.FriendlyError = prepare.FriendlyError;
                this.LastInstallationError = this.MWProductName + " cannot be upgraded to the same version or an older version.";
                this.ErrorCode = InstallPackageErrorCode.Version_Is_Identical_To_Or_Older_Than_New_Version;
                this.InstallStatus = OMInstallStatus.Failed;
                SetupLog.Fatal(this.LastInstallationError);

                return bRet;
            }


            // From here on, every exit path calls LoadMWExpertSystem, so the service is never left
            // unloaded.
            SetupHelper.UnloadMWExpertSystem();
            // If the backup fails, nothing has been deleted yet, so reloading the service is the
            // only recovery needed.
            bRet = prepare.BackupApplication();
            if (!bRet)
            {
                SetupHelper.LoadMWExpertSystem();
                this.FriendlyError = this.MWProductName + " " + MacResourceManager.GetString("IDS_UpgradeFailed");
                this.LastInstallationError = "Failed to back up Device Manager application files.";
                this.ErrorCode = InstallPackageErrorCode.Version_Is_Identical_To_Or_Older_Than_New_Version;
                this.InstallStatus = OMInstallStatus.Failed;
                SetupLog.Fatal(this.LastInstallationError);

                return bRet;
            }

            // Its result is not checked; recovery after this point relies on the backup made
            // above.
            prepare.DeleteApplicationFolder();

            string bakDatabaseFileFullPath;
            // The out parameter receives the path of the database backup. That path is logged on
            // failure and passed on to the database upgrade.
            bRet = prepare.BackupDatabaseFile(out bakDatabaseFileFullPath);
            if (!bRet)
            {
                SetupLog.Fatal("BackupDatabaseFile Error: " + bakDatabaseFileFullPath);

                prepare.RollbackMacDM();
                SetupHelper.LoadMWExpertSystem();
                this.FriendlyError = this.MWProductName + " " + MacResourceManager.GetString("IDS_UpgradeFailed");
                this.LastInstallationError = "Failed to delete Device Manager application files.";
                this.ErrorCode = InstallPackageErrorCode.Version_Is_Identical_To_Or_Older_Than_New_Version;
                this.InstallStatus = OMInstallStatus.Failed;
                SetupLog.Fatal(this.LastInstallationError);

                return bRet;
            }
            #endregion

            #region Upgrade database file
            // The upgrade works on the backup file at bakDatabaseFileFullPath.
            // CopyUpgradeDatabaseFileToTarget later puts it in place.
            bRet = prepare.UpgradeMWDataDatabaseVistaDB(bakDatabaseFileFullPath);
            // Re-points the shared SqlHelperGeneric instance at this.ConnectionString, whatever
            // the upgrade result. For upgrades that string was set in the constructor through
            // InitDBConnection.
            SqlHelperGeneric.NonMWExperSystemOnly_SetInstance(this.ConnectionString, DatabaseType.VistaDB);
            if (!bRet)
            {
                prepare.RollbackMacDM();
                prepare.RollbackDatabaseFile();
                SetupHelper.LoadMWExpertSystem();
                this.FriendlyError = this.MWProductName + " " + MacResourceManager.GetString("IDS_DatabaseUpgradeFailed");
                this.LastInstallationError = "Failed to upgrade database.";
                this.ErrorCode = InstallPackageErrorCode.Failed_To_Upgrade_Database;
                this.InstallStatus = OMInstallStatus.Failed;
                SetupLog.Fatal(this.LastInstallationError);

                return bRet;
            }
            #endregion

            #region Install Package
            // Installs the new .pkg. A failure restores both the application and the database
            // file.
            bRet = prepare.InstallPkg();
            if (!bRet)
            {
                prepare.RollbackMacDM();
                prepare.RollbackDatabaseFile();
                SetupHelper.LoadMWExpertSystem();
                this.FriendlyError = this.MWProductName + " " + MacResourceManager.GetString("IDS_UpgradeFailed");
                this.LastInstallationError = "Failed to upgrade database.";
                this.ErrorCode = InstallPackageErrorCode.Unexpected_Install_Error;
                this.InstallStatus = OMInstallStatus.Failed;
                SetupLog.Fatal(this.LastInstallationError);

                return bRet;
            }

            // The upgraded database copy is moved into place after the package install.
            bRet = prepare.CopyUpgradeDatabaseFileToTarget();
            if (!bRet)
            {
                prepare.RollbackMacDM();
                prepare.RollbackDatabaseFile();
                SetupHelper.LoadMWExpertSystem();
                this.FriendlyError = this.MWProductName + " " + MacResourceManager.GetString("IDS_DatabaseUpgradeFailed");
                this.LastInstallationError = "Failed to copy back upgraded database file.";
                this.ErrorCode = InstallPackageErrorCode.Unexpected_Install_Error;
                this.InstallStatus = OMInstallStatus.Failed;
                SetupLog.Fatal(this.LastInstallationError);

                return bRet;
            }
            #endregion

            #region Update configuration
            try
            {
                // Ensures the VistaDB helper is set up before the MWConfig writes below.
                this.InitDBConnection();

                //  Update Version in MWConfig
                string newVersion = string.Empty;
                try
                {
                    // Now that the package is installed, this returns the new version. If it
                    // throws, this installer's own file version is used instead.
                    newVersion = MacInstallerHelper.GetMacDMTargetVersion();
                }
                catch (Exception ex)
                {
                    SetupLog.Warn("GetMacDMTargetVersion() error: " + ex.Message);
                    newVersion = VersioningControl.GetCurrentFileVersion();
                }

                // An empty version leaves the stored version information unchanged.
                if (!string.IsNullOrEmpty(newVersion))
                {
                    UpgradeVistaDB.UpdateVersionInfo(newVersion);
                }

                //  Update setup Guid in MWConfig
                string setupGuid = GetMWTemplateInforFromPackage(MWSettingEntryString.TemplateGuid_Setup);
                // The setup template GUID comes from the template XML shipped with the package.
                ConfigurationHelper.UpdateMWConfig(MWSettingEntryString.TemplateGuid_Setup, setupGuid);

                // A failed rewrite throws into the catch below, which rolls back the application
                // and the database.
                if (!UpdateMWExpertSystemConfigFile())
                {
                    throw new InvalidOperationException("MWExpertSystem.exe.config was not updated.");
                }
                // Restores the SC URLs that were read from the old MWExpertSystem.exe.config in
                // RetrieveSettingsForUpgrade, because the rewrite and the package install may have
                // replaced the file.
                ConfigurationHelper.SaveSCMessagingURLToMWExpertSystemConfig(this.SCMessagingURL, out saveError);
                ConfigurationHelper.SaveSCURLToMWExpertSystemConfig(this.SCURL, out saveError);
            }
            catch (Exception ex)
            {
                SetupLog.Fatal("Failed to update installation setting: " + ex.ToString());
                this.FriendlyError = this.MWProductName + " " + MacResourceManager.GetString("IDS_UnexpectedErrorOccurred");
                this.LastInstallationError = "Failed to update installation setting.";
                this.ErrorCode = InstallPackageErrorCode.Unexpected_Install_Error;
                this.InstallStatus = OMInstallStatus.Failed;
                bRet = false;

                prepare.RollbackMacDM();
                prepare.RollbackDatabaseFile();
                SetupHelper.LoadMWExpertSystem();

                return bRet;
            }
            #endregion

            #region Register
            // IsUpgrade is true here, so the device is re-registered. A failed registration sets
            // the error fields but does not roll back the upgrade.
            bRet = RegisterAgent();
            if (!bRet)
            {
                SetupLog.Fatal(this.FriendlyError);
                this.FriendlyError = this.MWProductName + " " + MacResourceManager.GetString("IDS_RegistrationFailed");
                this.LastInstallationError = "Registration failed.";
                this.ErrorCode = InstallPackageErrorCode.Failed_To_Register_OM_With_SC;
                this.InstallStatus = OMInstallStatus.Failed;
                SetupLog.Fatal(this.LastInstallationError);
            }
            #endregion

            SetupHelper.LoadMWExpertSystem();
            return bRet;
        }
        #endregion

        /// <summary>
        /// Keeps any connection string already set and defaults to the fixed VistaDB path, then
        /// configures the shared SQL helper for VistaDB. It can be called repeatedly and is called
        /// before each block of MWConfig access.
        /// </summary>
        public override void InitDBConnection()
        {
            if (string.IsNullOrEmpty(ConnectionString))
            {
                ConnectionString = VistaDBConnectionString;
            }

            SqlHelperGeneric.NonMWExperSystemOnly_SetInstance(this.ConnectionString, DatabaseType.VistaDB);
        }

        //  5) Register Agent with SC
        public override bool RegisterAgent()
        {
            // Registers or re-registers the device with SC using the DeviceManager type. It
            // collects the version, OS version, remoting port and agent GUID, checks that the
            // version parses, calls the installer service, and stores CustomerGuid and a
            // lower-case "Registered" flag in MWConfig.
            bool bRet = true;
            string msg = MacResourceManager.GetString("IDS_Registering") + " " + this.MWProductName + ".";
            SetupLog.Info(msg);
            try
            {
                string version = string.Empty;
                try
                {
                    // If this throws, version stays empty and the Version check below rejects it.
                    version = MacInstallerHelper.GetMacDMTargetVersion();
                    SetupLog.Info("Current Managed Workplace Device Manager Version: " + version);
                }
                catch (Exception ex)
                {
                    SetupLog.Warn("GetCurrentVersion() Exception:" + Environment.NewLine + ex.ToString());
                }

                string osVersion = Environment.OSVersion.Version.ToString();
                SetupLog.Info("Mac internal OS Version: " + osVersion);

                Configurator config = new Configurator();
                string strRemotingPort = config.GetKey("MW/General", "RemotingPort");
                // A missing RemotingPort becomes 0. A non-numeric value throws, and the outer
                // catch turns that into a failed registration.
                int remotingPort = string.IsNullOrEmpty(strRemotingPort) ? 0 : Convert.ToInt32(strRemotingPort);

                // SetOMGuid is called before AgentGuid is read, so the GUID sent to SC is the one
                // the configurator settles on.
                configurator.SetOMGuid();
                SetupLog.Info("Site GUID: " + configurator.AgentGuid.ToString());

                try
                {
                    Version checkVersion = new Version(version); // check version is valid
                }
                catch (Exception)
                {
                    bRet = false;
                    SetupLog.Fatal("Invalid Mac DM version retrieved: " + version);
                    return bRet;
                }

                // This sets the certificate validation callback for the whole process, so it also
                // applies to every later HTTPS call the installer makes.
                System.Net.ServicePointManager.ServerCertificateValidationCallback = ConfigurationHelper.ValidateServerCertificate;
                string customerGuid = this.MWSettingProvider.GetValue(MWSettingEntryString.CustomerGuid);
                SetupLog.Info("CutomerGuid: " + customerGuid);
                try
                {
                    // A new admin proxy is created and made current before the installer service
                    // is requested from it.
                    AdminProxy.CurrentAdminProxy = new Midalin.MW.OM.Business.OMAdminProxy();

                    IOMInstallerServiceV6 installerService = AdminProxy.CurrentAdminProxy.GetInstallerService();

                    //  Mac DM will be of DeviceManager type
                    DeviceManager managedDevice = new DeviceManager();
                    managedDevice.AgentGuid = configurator.AgentGuid;
                    // A missing or malformed customerGuid throws here, and the inner catch turns
                    // that into a failed registration.
                    managedDevice.CustomerGuid = new Guid(customerGuid);
                    managedDevice.MWExpertSystemPort = remotingPort;
                    managedDevice.OMLType = OMLType.MacDM;
                    managedDevice.OSVersion = osVersion;
                    // Agent time is sent in UTC.
                    managedDevice.TimeOnAgent = DateTime.UtcNow;
                    managedDevice.VarCode = this.MWSettingProvider.GetValue(MWSettingEntryString.VarDomainName);
                    managedDevice.Version = version;
                    
                    SCRegistrationResponse rtn = new SCRegistrationResponse();
                    if (this.IsUpgrade)
                    {
                        rtn = installerService.ReRegisterAgent(managedDevice);
                    }
                    else
                    {
                        rtn = installerService.RegisterAgent(managedDevice);
                    }
                    // A response with Success false counts as failure even though no exception
                    // occurred.
                    if (!rtn.Success)
                    {
                        bRet = false;
                        string errorMessages = string.Empty;

                        // Messages are joined with no separator. Example: "A" and "B" are logged
                        // as "AB".
                        foreach (string errorMessage in rtn.ErrorMessages)
                        {
                            errorMessages += errorMessage;
                        }
                        SetupLog.Fatal("Unable to register with the Service Center - DeviceManager.RegisterAgent() response ErrorMessage: " + errorMessages);
                    }
                }
                catch (Exception registerOMExp)
                {
                    bRet = false;
                    SetupLog.Fatal("Unable to register with the Service Center - DeviceManager.RegisterAgent() Exception: " + registerOMExp.ToString());
                }

                // These MWConfig writes happen after a successful or failed service call alike, so
                // "Registered" records the actual outcome.
                ConfigurationHelper.UpdateMWConfig(MWSettingEntryString.CustomerGuid, customerGuid);
                ConfigurationHelper.UpdateMWConfig("Registered", bRet.ToString().ToLower());

            }
            catch (Exception e)
            {
                bRet = false;
                SetupLog.Fatal("Error occurred while trying to register Device Manager Agent: " + e.ToString());
            }

            return bRet;
        }

        /// <summary>
        /// Sends the install result to SC when the status is Succeeded, when this is an upgrade
        /// (any status), or when an OMGuid is set. In all other cases it sends nothing and returns
        /// true. If a hotfix was launched, a second dataset is sent under the hotfix title with the
        /// version GetMacDMTargetVersion reports.
        /// </summary>
        public override bool SendInstallInfoToSC()
        {
            bool success = true;
            string errorInfo = string.Empty;

            try
            {
                // get os version and installed Mac DM version
                string pkgVersion = "0.0.0.0";
                // The database type is always reported as VistaDB5 in both datasets.
                string dbTypeString = "VistaDB5";

                // The middle clause amounts to "IsUpgrade" because success is already covered.
                // Example: a failed new install without an OMGuid sends nothing; a failed upgrade
                // still reports its error.
                if (this.InstallStatus == OMInstallStatus.Succeeded ||
                    (this.InstallStatus != OMInstallStatus.Succeeded && this.IsUpgrade) ||
                    this.OMGuid != Guid.Empty)
                {
                    if (this.InstallStatus == OMInstallStatus.Succeeded)
                    {
                        pkgVersion = MacInstallerHelper.GetMacDMTargetVersion();
                        // On success, ErrorCode is changed to OM_Installation_Info and stays that
                        // way after this call.
                        this.ErrorCode = InstallPackageErrorCode.OM_Installation_Info;
                    }
                    else
                    {
                        SetupLog.Info(string.Format("InstallStatus = {0}, ErrorCode = {1}", this.InstallStatus, this.ErrorCode));
                    }

                    SetupLog.Info("Sending installation information to Service Center.");

                    //Get SiteGuid value from Database and retieve Template Guid from setting
                    Guid siteGuid;
                    // Installs with an OMGuid report a random template GUID; the others read it
                    // from the package in GetOMTemplateGUID.
                    Guid templateGuid = Guid.NewGuid();
                    if (this.OMGuid != Guid.Empty)
                    {
                        siteGuid = this.OMGuid;

                        if ((this.InstallStatus != OMInstallStatus.Cancelled) && this.IsMacDMInstalled())
                        {
                            pkgVersion = MacInstallerHelper.GetMacDMTargetVersion();
                        }
                    }
                    else
                    {
                        // Without an OMGuid, the site GUID comes from the database, which needs an
                        // earlier InitDBConnection.
                        siteGuid = DataBaseUtil.GetSiteGUID();
                        templateGuid = GetOMTemplateGUID();//TemplateGuid
                    }
                    // After a successful hotfix, the main report carries this installer's file
                    // version instead of the package version.
                    if (this.HotfixInstallLaunched && this.InstallStatus == OMInstallStatus.Succeeded)
                    {
                        // send OML version after hotfix application upgrade if hotfix installation launched 
                        pkgVersion = VersioningControl.GetCurrentFileVersion();
                    }

                    DataSet installOMStatus = ConfigurationHelper.GetInstallStatusDataSet(siteGuid, templateGuid, pkgVersion, this.InstallStatus, this.LastInstallationError, dbTypeString, true, string.Empty, this.MWProductName, out errorInfo, this.ErrorCode, VarDomainName);
                    // A null dataset means it could not be built; errorInfo holds the reason, and
                    // the report counts as failed.
                    if (installOMStatus != null)
                    {
                        if (this.InstallStatus == OMInstallStatus.Succeeded)
                        {
                            SetupLog.Info(String.Format("Sending installation Status: {0}", InstallStatus.ToString()));
                        }
                        else
                        {
                            SetupLog.Info(String.Format("Sending installation Status: {0}, Code: {1} Info: \"{2}\" to Service Center.", InstallStatus.ToString(), this.ErrorCode.ToString(), this.LastInstallationError));
                        }

                        //  call SCMessaging web service to send log data
                        success = base.SendInstallInfoToSC(installOMStatus);
                        // A failed send changes InstallStatus to Failed, and the hotfix dataset
                        // that follows reports that status.
                        if (!success)
                        {
                            this.InstallStatus = OMInstallStatus.Failed;
                            SetupLog.Fatal(" SCMessaging.SendInstallInfoToSC out error: " + errorInfo);
                        }
                    }
                    else
                    {
                        SetupLog.Fatal("Could not get the install status dataset to send error " + errorInfo + " to Service Center.");
                        this.InstallStatus = OMInstallStatus.Failed;
                        success = false;
                    }


                    //  Send DataSet for hotfix  //
                    if (this.HotfixInstallLaunched)
                    {
                        // The hotfix report uses a new random GUID and HotfixTitle as the product
                        // name, so SC records it separately from the main install.
                        SetupLog.Info("Sending hotfix installation information to Service Center.");

                        string existingVersion = MacInstallerHelper.GetMacDMTargetVersion();
                        installOMStatus = ConfigurationHelper.GetInstallStatusDataSet(siteGuid, Guid.NewGuid(), existingVersion, this.InstallStatus, this.LastInstallationError, dbTypeString, true, string.Empty, this.HotfixTitle, out errorInfo, this.ErrorCode, VarDomainName);
                        if (installOMStatus != null)
                        {
                            SetupLog.Info("HotfixInstallLaunched - sending info to SC. Hotfix version: " + existingVersion);
                            if (this.LastInstallationError.Length > 0)
                            {
                                SetupLog.Info("Sending hotfix installation error - " + this.LastInstallationError + " to Service Center");
                            }

                            //  call SCMessaging web service to send log data
                            success = base.SendInstallInfoToSC(installOMStatus);
                            if (!success)
                            {
                                SetupLog.Fatal("SCMessaging.SendInstallInfoToSC for hotfix install - error: " + this.LastInstallationError);
                                this.InstallStatus = OMInstallStatus.Failed;
                            }
                        }
                        else
                        {
                            SetupLog.Fatal("Failed to get InstallStatusDataSet.");
                            success = false;
                            this.InstallStatus = OMInstallStatus.Failed;
                        }
                    }
                    else
                    {
                        SetupLog.Info("Hotfix install flag (HotfixInstallLaunched) is false.");
                    }
                }
                else
                {
                    SetupLog.Info(string.Format("Installation info is not send with InstallStatus: {0}, IsUpgrade: {1}", this.InstallStatus.ToString(), this.IsUpgrade.ToString()));
                }
            }
            catch (Exception ex)
            {
                // Any exception, for example from the site GUID lookup, makes the report fail and
                // marks the install Failed.
                this.InstallStatus = OMInstallStatus.Failed;
                success = false;
                SetupLog.Fatal("SendInstallInfoToSC() Exception: " + ex.ToString());
            }

            return success;
        }

        /// <summary>
        /// Sets the install type and then saves the SC URL through the configurator. If the first
        /// step throws, the second is skipped and saveError stays empty in the log.
        /// </summary>
        private bool SaveImportantSettings()
        {
            bool bRet = true;

            try
            {
                ConfigurationHelper.SetInstallType(true);
            }
            catch (Exception e)
            {
                SetupLog.Fatal("Failed to save OML settings to database." + e.ToString());
                bRet = false;
            }

            string saveError = string.Empty;
            if (bRet)
            {
                bRet = configurator.SaveSCUrl(out saveError);
            }

            if (!bRet)
            {
                SetupLog.Fatal("Failed to save OML settings to database: " + saveError);
            }

            return bRet;
        }

        /// <summary>
        /// Tells SC about the uninstall, then runs UninstallMacDMHelper.sh with the argument
        /// "silent" from the UninstallMacDM folder beside CurrentDir. Example: CurrentDir /x/Setup
        /// runs sh "/x/UninstallMacDM/UninstallMacDMHelper.sh" silent in /x/UninstallMacDM.
        /// </summary>
        public bool UninstallMacDM()
        {
            NotifySCAboutUninstall();
            DirectoryInfo parentDir = Directory.GetParent(Utils.GetCurrentDir());
            string productDir = parentDir.FullName;
            productDir += "/UninstallMacDM";
            SetupLog.Info("UninstallMacDM directory: " + productDir);

            string command = "\"" + productDir + "/UninstallMacDMHelper.sh\" silent";
            return SetupHelper.LaunchProcess("sh", command, productDir);
        }

        /// <summary>
        /// Loads the settings for the chosen mode and derives the package and hotfix zip paths.
        /// Upgrades need the database connection first, because their settings are read from
        /// MWConfig.
        /// </summary>
        private void InitInstallInstance()
        {

            if (this.IsUpgrade)
            {
                this.InitDBConnection();
                RetrieveSettingsForUpgrade();
            }
            else
            {
                RetrieveSettingsForNewInstall();
            }
                        
            DirectoryInfo parentDir = Directory.GetParent(Utils.GetCurrentDir());
            // Example: CurrentDir /x/Setup gives PkgFilePath /x/<package name> and
            // HotfixZipFilePath /x/Setup/<zip name>.
            PkgFilePath = Path.Combine(parentDir.FullName, OMPackageNameString.MacDMSetup_Package_Name);

            // hotfix 
            HotfixZipFilePath = Path.Combine(CurrentDir, OMPackageNameString.MacDM_HFPrimaryFileName_zip);
            
        }

        /// <summary>
        /// Upgrade settings come from the installed system: PackageType from the package template
        /// XML, CustomerGuid and VarDomainName from MWConfig, and both URLs from
        /// MWExpertSystem.exe.config.
        /// </summary>
        private void RetrieveSettingsForUpgrade()
        {
            this.PackageType = GetMWTemplateInforFromPackage(MWSettingEntryString.PackageType);
            var objCustGuid = OMCommonDataProvider.GetValueFromMWConfig("CustomerGuid");
            // An empty CustomerGuid is only logged, so the GUID keeps its earlier value. A
            // malformed one throws out of the constructor.
            if (!string.IsNullOrEmpty(objCustGuid))
            {
                this.CustomerGuid = new Guid(objCustGuid);
            }
            else
            {
                SetupLog.Fatal("Failed to get CustomerGuid from database.");
            }
            this.SCMessagingURL = ConfigurationHelper.GetSCMessagingURLFromMWExpertSystemConfig();
            SetupLog.Info(string.Format("Upgrading Mac Device Manager - getting SCMessaging URL from MWExpertSystem.exe.config file - {0}", this.SCMessagingURL));
            this.SCURL = ConfigurationHelper.GetSCURLFromMWExpertSystemConfig();
            SetupLog.Info(string.Format("Upgrading Mac Device Manager - getting SC URL from MWExpertSystem.exe.config file - {0}", this.SCURL));
            this.VarDomainName = OMCommonDataProvider.GetValueFromMWConfig("VarDomainName");
        }

        /// <summary>
        /// New-install settings all come from MWSetting. CustomerGuid is required: an empty or
        /// malformed value makes new Guid throw out of the constructor. OMGuid and DeviceGuid are
        /// optional and stay unset when empty.
        /// </summary>
        private void RetrieveSettingsForNewInstall()
        {
            this.PackageType = this.MWSettingProvider.GetValue(MWSettingEntryString.PackageType);
            this.SCMessagingURL = this.MWSettingProvider.GetValue(MWSettingEntryString.SCMessagingURL);
            SetupLog.Info(string.Format("Retrieved SCMessaging URL from MWSetting.xml file -{0}", this.SCMessagingURL));
            this.VarDomainName = this.MWSettingProvider.GetValue(MWSettingEntryString.VarDomainName);
            SetupLog.Info(string.Format("Retrieved VarDomainName from MWSetting.xml file -{0}", this.VarDomainName));
            this.CustomerGuid = new Guid(this.MWSettingProvider.GetValue(MWSettingEntryString.CustomerGuid));            
            SetupLog.Info(string.Format("Retrieved CustomerGuid from MWSetting.xml file -{0}", this.CustomerGuid));
            string objGuid = this.MWSettingProvider.GetValue("OMGuid");
            if (!string.IsNullOrEmpty(objGuid))
            {
                this.OMGuid = new Guid(objGuid);
                SetupLog.Info(string.Format("Retrieved OMGuid from MWSetting.xml file -{0}", this.OMGuid));
            }
            string strDeviceGuid = this.MWSettingProvider.GetValue("DeviceGuid");
            if (!string.IsNullOrEmpty(strDeviceGuid))
            {
                this.DeviceGuid = new Guid(strDeviceGuid);
                SetupLog.Info(string.Format("Retrieved DeviceGuid from MWSetting.xml file -{0}", this.DeviceGuid));
            }
        }

        /// <summary>
        /// Copies the MWSetting values into MWConfig and writes the uninstall-password value to the
        /// registry. It opens the database connection itself, so it does not depend on earlier
        /// calls having done so.
        /// </summary>
        private void SaveXMLSettingsToDb(string strSCMessagingURL)
        {
            this.InitDBConnection();

            //  UseGlobal
            bool useGlobal = true; //default
            string useGlobalValue = this.MWSettingProvider.GetValue(MWSettingEntryString.UseGlobal);
            if (!string.IsNullOrEmpty(useGlobalValue))
            {
                // The flag must be an integer string: "0" gives false, "1" or any other integer
                // gives true. A value such as "true" makes Convert.ToInt32 throw. A missing value
                // keeps the default of true.
                useGlobal = Convert.ToBoolean(Convert.ToInt32(useGlobalValue));
            }
            ConfigurationHelper.UpdateMWConfig(MWSettingEntryString.UseGlobal, useGlobal.ToString());

            //  SCURL
            OMCommonDataProvider.SetValueInMWConfig(MWSettingEntryString.SCURL, this.MWSettingProvider.GetValue(MWSettingEntryString.SCURL));

            //  SCMessagingURL
            OMCommonDataProvider.SetValueInMWConfig(MWSettingEntryString.SCMessagingURL, strSCMessagingURL);


            //  PackageType
            OMCommonDataProvider.SetValueInMWConfig(MWSettingEntryString.PackageType, this.MWSettingProvider.GetValue(MWSettingEntryString.PackageType));

            //  InstallType
            OMCommonDataProvider.SetValueInMWConfig(MWSettingEntryString.InstallType, this.MWSettingProvider.GetValue(MWSettingEntryString.InstallType));

            //  NewInstallVersion
            ConfigurationHelper.UpdateMWConfig(MWSettingEntryString.NewInstallVersion, this.MWSettingProvider.GetValue(MWSettingEntryString.NewInstallVersion));

            //  Setup GUID
            ConfigurationHelper.UpdateMWConfig(MWSettingEntryString.TemplateGuid_Setup, GetMWTemplateInforFromPackage(MWSettingEntryString.TemplateGuid_Setup));

            //  HostedInstall
            bool hostedInstall = false;
            string hostedInstallValue = this.MWSettingProvider.GetValue(MWSettingEntryString.HostedInstall);
            if (!string.IsNullOrEmpty(hostedInstallValue))
            {
                // Same conversion as UseGlobal, but a missing value defaults to false.
                hostedInstall = Convert.ToBoolean(Convert.ToInt32(hostedInstallValue));
            }
            ConfigurationHelper.UpdateMWConfig(MWSettingEntryString.HostedInstall, hostedInstall.ToString());

            //  VarCode
            ConfigurationHelper.UpdateMWConfig(MWSettingEntryString.VarDomainName, this.MWSettingProvider.GetValue(MWSettingEntryString.VarDomainName));

            // A new install always records the secondary package as local.
            ConfigurationHelper.UpdateMWConfig(MWSettingEntryString.IsSecondaryPackageLocal, "true");

            //  Save UP value to registry
            string upValue = BrandingUtil.ReadOmDesktopXmlAndExtractUninstallPassword(Path.Combine(Utils.GetOMInstallPath(), "bin"));
            // Stores the value that BrandingUtil extracted from the bin folder under the
            // install-key registry path, as "MWUP".
            Utils.WriteRegistryValue("SOFTWARE\\QuaveNo\\Managed Workplace\\Onsite Manager\\Install", "MWUP", upValue);

            //  save into database
            OMCommonDataProvider.SetValueInMWConfig(MWSettingEntryString.CustomerContact_Name, this.MWSettingProvider.GetValue(MWSettingEntryString.CustomerContact_Name));
            // The contact fields are copied one to one; empty settings are stored as they come.
            OMCommonDataProvider.SetValueInMWConfig(MWSettingEntryString.CustomerContact_Address, this.MWSettingProvider.GetValue(MWSettingEntryString.CustomerContact_Address));
            OMCommonDataProvider.SetValueInMWConfig(MWSettingEntryString.CustomerContact_Phone, this.MWSettingProvider.GetValue(MWSettingEntryString.CustomerContact_Phone));
            OMCommonDataProvider.SetValueInMWConfig(MWSettingEntryString.CustomerContact_Email, this.MWSettingProvider.GetValue(MWSettingEntryString.CustomerContact_Email));

            OMCommonDataProvider.SetValueInMWConfig(MWSettingEntryString.VarContact_Name, this.MWSettingProvider.GetValue(MWSettingEntryString.VarContact_Name));
            OMCommonDataProvider.SetValueInMWConfig(MWSettingEntryString.VarContact_Address, this.MWSettingProvider.GetValue(MWSettingEntryString.VarContact_Address));
            OMCommonDataProvider.SetValueInMWConfig(MWSettingEntryString.VarContact_Phone, this.MWSettingProvider.GetValue(MWSettingEntryString.VarContact_Phone));
            OMCommonDataProvider.SetValueInMWConfig(MWSettingEntryString.VarContact_Email, this.MWSettingProvider.GetValue(MWSettingEntryString.VarContact_Email));
        }

        /// <summary>
        /// Builds a new provider on every call, so each lookup reads the template XML file again.
        /// </summary>
        private string GetMWTemplateInforFromPackage(string strKey)
        {
            string xmlPath = CommonConst.XmlFileNameMWTempalteInfo;
            MWTemplateInfoProvider mwTemplateProvider = new MWTemplateInfoProvider(xmlPath);
            return mwTemplateProvider.GetValue(strKey);
        }

        /// <summary>
        /// Edits MWExpertSystem.exe.config in place. It sets the MWData connection string and
        /// provider, DataServerName and DataConnectionString under MW/Primary, RootPath and
        /// PrimaryName under MW/General, and DbProviderName under appSettings. The file is saved
        /// only if every edit succeeds; otherwise the method returns false and leaves the file
        /// unchanged.
        /// </summary>
        private bool UpdateMWExpertSystemConfigFile()
        {
            bool retVal = true;
            try
            {
                //  get product path
                string strProductSettingPath = Utils.GetOMInstallPath() + "bin/MWExpertSystem.exe.config";

                // The path is joined by plain concatenation, so it only resolves when
                // GetOMInstallPath returns a trailing slash.
                if (!File.Exists(strProductSettingPath))
                {
                    SetupLog.Info("MWExpertSystem.exe.config file does not exit. File path: " + strProductSettingPath);
                    retVal = false;
                    return retVal;
                }

                XmlDocument doc = new XmlDocument();
                doc.Load(strProductSettingPath);
                // A missing section makes the indexer return null, and iterating over it throws.
                // The catch turns that into false before anything is saved.
                foreach (XmlNode node in doc["configuration"]["connectionStrings"])
                {
                    if (node.Name == "add")
                    {
                        // An "add" node without the looked-up attribute makes GetNamedItem return
                        // null, which throws and aborts the whole update.
                        switch (node.Attributes.GetNamedItem("name").Value)
                        {
                            case "MWData":
                                node.Attributes.GetNamedItem("connectionString").Value = VistaDBConnectionString;
                                SetupLog.Info(string.Format("Updated MWExpertSystem.exe.config MWData - connectionString with value {0}", VistaDBConnectionString));
                                // The provider is switched together with the connection string so
                                // that both point at VistaDB.
                                node.Attributes.GetNamedItem("providerName").Value = "System.Data.VistaDB5";
                                break;

                            default:
                                break;
                        }
                    }

                }  

                foreach (XmlNode node in doc["configuration"]["MW"]["Primary"])
                {
                    if (node.Name == "add")
                    {
                        switch (node.Attributes.GetNamedItem("key").Value)
                        {
                            case "DataServerName":
                                // The server name is this machine's name, because the database
                                // file is local.
                                node.Attributes.GetNamedItem("value").Value = Environment.MachineName;
                                SetupLog.Info(string.Format("Updated MWExpertSystem.exe.config DataServerName setting with value {0}", Environment.MachineName));
                                break;

                            case "DataConnectionString":
                                node.Attributes.GetNamedItem("value").Value = VistaDBConnectionString;
                                SetupLog.Info(string.Format("Updated MWExpertSystem.exe.config DataConnectionString setting with value {0}", VistaDBConnectionString));
                                break;

                            default:
                                break;
                        }
                    }

                }

                foreach (XmlNode node in doc["configuration"]["MW"]["General"])
                {
                    if (node.Name == "add")
                    {
                        switch (node.Attributes.GetNamedItem("key").Value)
                        {
                            case "RootPath":
                                // RootPath is set to the same install path that is used to locate
                                // this file.
                                node.Attributes.GetNamedItem("value").Value = Utils.GetOMInstallPath();
                                SetupLog.Info(string.Format("Updated MWExpertSystem.exe.config RootPath with value {0}", Utils.GetOMInstallPath()));
                                break;

                            case "PrimaryName":
                                node.Attributes.GetNamedItem("value").Value = Environment.MachineName;
                                SetupLog.Info(string.Format("Updated MWExpertSystem.exe.config PrimaryName with value {0}", Environment.MachineName));
                                break;

                            default:
                                break;
                        }
                    }

                }

                
                foreach (XmlNode node in doc["configuration"]["appSettings"])
                {
                    if (node.Name == "add")
                    {
                        switch (node.Attributes.GetNamedItem("key").Value)
                        {
                            case "DbProviderName":
                                node.Attributes.GetNamedItem("value").Value = "System.Data.VistaDB5";
                                SetupLog.Info(string.Format("Updated MWExpertSystem.exe.config appSettings - DbProviderName with value {0}", "System.Data.VistaDB5"));
                                break;

                            default:
                                break;
                        }
                    }

                }

                // The save is reached only after all sections were updated, so a partial edit is
                // never written.
                doc.Save(strProductSettingPath);
            }
            catch (Exception ex)
            {
                retVal = false;
                SetupLog.Fatal("UpdateMWExpertSystemConfigFile() Exception: " + ex.Message);
            }

            return retVal;
        }

        /// <summary>
        /// Reads the setup template GUID from the package. An empty value, or one that fails to
        /// parse, is replaced by a new random GUID, so callers always get a usable value.
        /// </summary>
        private Guid GetOMTemplateGUID()
        {
            Guid templateGuid = Guid.Empty;

            try
            {
                string templateGuidString = GetMWTemplateInforFromPackage(MWSettingEntryString.TemplateGuid_Setup);
                if (string.IsNullOrEmpty(templateGuidString))
                {
                    SetupLog.Info("TemplateGuid_Setup does not exist - generate a new GUID.");
                    templateGuidString = Guid.NewGuid().ToString();
                }
                templateGuid = new Guid(templateGuidString);
            }
            catch (Exception exp)
            {
                templateGuid = Guid.NewGuid();
                SetupLog.Fatal("GetOMTemplateGUID() Exception: " + exp.Message);
            }

            return templateGuid;
        }

        /// <summary>
        /// Runs only when DeviceGuid came from MWSetting. It creates the SOFTWARE, vendor and
        /// Managed Device keys as needed and stores DeviceGuid in a subkey named after
        /// CustomerGuid. Errors are logged and never stop the install.
        /// </summary>
        private void SaveDeviceGuidToRegistry()
        {
            try
            {
                if (DeviceGuid != Guid.Empty)
                {
                    RegistryKey regKey;
                    string softwareKey = "SOFTWARE";
                    string quaveNoKey = softwareKey + "\\QuaveNo";
                    string manangedDeviceKey = quaveNoKey + "\\Managed Device";
                    regKey = Registry.LocalMachine.OpenSubKey(softwareKey, true);
                    if (regKey == null)
                    {
                        regKey = Registry.LocalMachine.CreateSubKey(softwareKey);
                    }

                    regKey = Registry.LocalMachine.OpenSubKey(quaveNoKey, true);
                    if (regKey == null)
                    {
                        regKey = Registry.LocalMachine.CreateSubKey(quaveNoKey);
                    }

                    regKey = Registry.LocalMachine.OpenSubKey(manangedDeviceKey, true);
                    if (regKey == null)
                    {
                        regKey = Registry.LocalMachine.CreateSubKey(manangedDeviceKey);
                    }

                    // Example: CustomerGuid 1111…-1 gives the key path SOFTWARE\…\Managed
                    // Device\1111…-1, holding the value "DeviceGuid".
                    string subKey = manangedDeviceKey + "\\" + this.CustomerGuid.ToString();
                    RegistryKey deviceKey = Registry.LocalMachine.OpenSubKey(subKey, true);
                    if (deviceKey == null)
                    {
                        deviceKey = Registry.LocalMachine.CreateSubKey(subKey);
                    }

                    deviceKey.SetValue("DeviceGuid", this.DeviceGuid.ToString());
                    deviceKey.Close();
                    if (regKey != null)
                    {
                        regKey.Close();
                    }
                    SetupLog.Info(string.Format("Saved DeviceGuid {0} to registry SOFTWARE\\QuaveNo\\Managed Device\\{1}", this.DeviceGuid.ToString(), this.CustomerGuid.ToString()));
                }
            }
            catch (Exception exp)
            {
                SetupLog.Fatal("Failed to save DeviceGuid to registry SOFTWARE\\QuaveNo\\Managed Device. " + exp);
            }
        }

        /// <summary>
        /// Treats the device manager as installed when MWExpertSystem.exe.config exists under the
        /// bin folder of the install path. SendInstallInfoToSC uses this to decide whether to read
        /// the package version.
        /// </summary>
        private bool IsMacDMInstalled()
        {
            string dir = Utils.GetOMInstallPath();
            if (File.Exists(dir + "bin/MWExpertSystem.exe.config"))
            {
                return true;
            }
            else
            {
                return false;
            }
        }
    }
}

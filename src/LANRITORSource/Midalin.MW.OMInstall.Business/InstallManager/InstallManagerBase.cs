/*
 * Shared state and Service Center reporting for install managers. Subclasses carry out install,
 * upgrade, hotfix and registration, and record the outcome in InstallStatus, ErrorCode and
 * LastInstallationError. ReportDMSilentNewInstallProgressToSC packs those fields with version and
 * product data through ConfigurationHelper and posts them to SCMessagingURL. Posting goes through
 * OMInstallerService.Post, and failures are logged and turned into false rather than thrown.
 */
using System;
using System.Data;
using System.Xml.Linq;

using LANRITOR.Business.Administration.Common;
using LANRITOR.Business.Administration.Common.DB;
using LANRITOR.Common;
using LANRITOR.Common.OMInstall;
using LANRITOR.Setup;
using Midalin.MW.OM.MessagingServices;

namespace Midalin.MW.OMInstall.Business.InstallManager
{
    public abstract class InstallManagerBase
    {
        protected ConfiguratorBase configurator;

        #region Constructors
        /// <summary>
        /// Error texts start empty rather than null, so they can be reported or concatenated before
        /// any failure.
        /// </summary>
        protected InstallManagerBase(IMWSettingProvider settingProvider, bool upgrade)
        {
            this.MWSettingProvider = settingProvider;
            this.IsUpgrade = upgrade;
            this.FriendlyError = string.Empty;
            this.LastInstallationError = string.Empty;
        }
        #endregion

        #region Properties
        public IMWSettingProvider MWSettingProvider { get; private set; }
        public bool IsUpgrade { get; set; }
        public string MWProductName { get; set; }
        public Guid OMGuid { get; set; }
        public Guid CustomerGuid { get; set; }
        public Guid DeviceGuid { get; set; }
        /// <summary>
        /// Base URL for the SendInstallInfo and NotifyUninstall posts.
        /// </summary>
        public string SCMessagingURL { get; set; }
        public string ConnectionString { get; set; }
        public string PackageType { get; set; }
        public string VarDomainName { get; set; }
        public bool IsSilentNewInstall { get; set; }
        public OMInstallStatus InstallStatus { get; set; }
        public InstallPackageErrorCode ErrorCode { get; set; }
        public string FriendlyError { get; set; }
        public string LastInstallationError { get; set; }
        #endregion

        #region Abstract Methods
        public abstract bool InstallAgent();
        public abstract bool HandleNewInstall();
        public abstract bool HandleUpgrade();
        public abstract bool HandleHotfix();
        public abstract bool RegisterAgent();
        public abstract bool SendInstallInfoToSC();
        public abstract void InitDBConnection();
        #endregion

        #region Service Center
        /// <summary>
        /// The reply body is ignored: any response that raises no exception counts as accepted.
        /// </summary>
        protected bool SendInstallInfoToSC(DataSet installStatus)
        {
            try
            {
                OMInstallerService.Post(this.SCMessagingURL, "SendInstallInfo", installStatus.GetXml());
                return true;
            }
            catch (Exception e)
            {
                SetupLog.Fatal("Service Center did not take the installation information: " + e.Message);
                return false;
            }
        }

        protected bool ReportDMSilentNewInstallProgressToSC()
        {
            string errorInfo;
            // Fixed fields: TemplateGuid is Guid.Empty, the database type is VistaDB5,
            // IsOnsiteManager is true and the comment is empty. The version is that of the
            // assembly holding VersioningControl.
            DataSet installStatus = ConfigurationHelper.GetInstallStatusDataSet(this.OMGuid, Guid.Empty, VersioningControl.GetCurrentFileVersion(), this.InstallStatus, this.LastInstallationError, "VistaDB5", true, string.Empty, this.MWProductName, out errorInfo, this.ErrorCode, this.VarDomainName);
            // A DataSet that could not be built gives false without posting.
            return installStatus != null && this.SendInstallInfoToSC(installStatus);
        }

        public void NotifySCAboutUninstall()
        {
            try
            {
                // Falls back to MWConfig's SiteGuid when OMGuid is unset, and that value can still
                // be Guid.Empty.
                Guid siteGuid = this.OMGuid != Guid.Empty ? this.OMGuid : DataBaseUtil.GetSiteGUID();
                SetupLog.Info("Notifying Service Center about the uninstall of site " + siteGuid);
                // Yields
                // <UninstallNotice><SiteGuid>…</SiteGuid><ProductName>…</ProductName></UninstallNotice>.
                XElement notice = new XElement("UninstallNotice", new XElement("SiteGuid", siteGuid), new XElement("ProductName", this.MWProductName));
                OMInstallerService.Post(this.SCMessagingURL, "NotifyUninstall", notice.ToString());
            }
            catch (Exception e)
            {
                // Any failure, including a malformed stored SiteGuid, is only logged, so the
                // caller cannot tell that the notice was lost.
                SetupLog.Fatal("Failed to notify Service Center about the uninstall: " + e.Message);
            }
        }
        #endregion

        #region Hotfix
        protected void SetHotfixErrorCode(int exitCode)
        {
            // For exit code 3 this leaves ErrorCode Failed_To_Hotfix_OM (10) and status Failed,
            // and sets both error texts to 'The Mac DM patch exited with code 3.'
            this.ErrorCode = InstallPackageErrorCode.Failed_To_Hotfix_OM;
            this.InstallStatus = OMInstallStatus.Failed;
            this.LastInstallationError = string.Format("The Mac DM patch exited with code {0}.", exitCode);
            this.FriendlyError = this.LastInstallationError;
        }
        #endregion
    }
}

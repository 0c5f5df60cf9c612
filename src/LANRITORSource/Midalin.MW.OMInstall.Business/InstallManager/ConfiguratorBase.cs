/*
 * Shared install logic that settles the agent's GUID and saves the Service Center and messaging
 * URLs from the setting provider into the expert system config.
 */
using System;

using LANRITOR.Business.Administration.Common;
using LANRITOR.Business.Administration.Common.DB;
using Midalin.MW.OM.DataAccess;

namespace Midalin.MW.OMInstall.Business.InstallManager
{
    public abstract class ConfiguratorBase
    {
        private IMWSettingProvider settingProvider;

        #region Constructors
        protected ConfiguratorBase(IMWSettingProvider settingProvider)
        {
            this.settingProvider = settingProvider;
        }
        #endregion

        #region Properties
        public Guid OMGuid { get; set; }
        public Guid AgentGuid { get; private set; }
        #endregion

        #region Public Methods
        // The agent registers under the OMGuid the Service Center gave, else under the site GUID kept in MWConfig.
        public void SetOMGuid()
        {
            Guid agentGuid = this.OMGuid != Guid.Empty ? this.OMGuid : DataBaseUtil.GetSiteGUID();
            // Neither OMGuid nor a stored site GUID exists, so a fresh one is generated.
            if (agentGuid == Guid.Empty)
            {
                agentGuid = Guid.NewGuid();
            }

            // Written back even when it was read from MWConfig, so a Service Center or newly
            // generated GUID replaces the stored one.
            OMCommonDataProvider.SetValueInMWConfig(DataBaseUtil.SiteGuidEntry, agentGuid.ToString());
            this.AgentGuid = agentGuid;
        }

        public bool SaveSCUrl(out string error)
        {
            string messagingError;
            bool saved = ConfigurationHelper.SaveSCURLToMWExpertSystemConfig(this.settingProvider.GetValue(MWSettingEntryString.SCURL), out error);
            // &= still runs the messaging save after a failed first save, and the result is true
            // only if both succeed.
            saved &= ConfigurationHelper.SaveSCMessagingURLToMWExpertSystemConfig(this.settingProvider.GetValue(MWSettingEntryString.SCMessagingURL), out messagingError);
            // The two error texts are joined without a separator.
            error += messagingError;
            return saved;
        }
        #endregion
    }
}

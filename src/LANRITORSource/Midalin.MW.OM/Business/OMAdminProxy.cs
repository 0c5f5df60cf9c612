/*
 * Supplies the installer service: each call builds a new OMInstallerService on the SCURL value
 * read from the MWConfig table, not from MWExpertSystem.exe.config.
 */
using LANRITOR.Common.Auth;
using Midalin.MW.OM.DataAccess;
using Midalin.MW.OM.MessagingServices;
using Midalin.MW.OMInstall.Business.InstallManager;

namespace Midalin.MW.OM.Business
{
    public class OMAdminProxy : AdminProxy
    {
        #region Public Methods
        public override IOMInstallerServiceV6 GetInstallerService()
        {
            return new OMInstallerService(OMCommonDataProvider.GetValueFromMWConfig(MWSettingEntryString.SCURL));
        }
        #endregion
    }
}

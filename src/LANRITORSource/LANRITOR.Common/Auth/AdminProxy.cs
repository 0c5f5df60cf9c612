/*
 * Holds one process-wide installer-service source in CurrentAdminProxy, null until set;
 * OMAdminProxy is a concrete subclass.
 */
using Midalin.MW.OM.MessagingServices;

namespace LANRITOR.Common.Auth
{
    public abstract class AdminProxy
    {
        #region Properties
        public static AdminProxy CurrentAdminProxy { get; set; }
        #endregion

        #region Abstract Methods
        public abstract IOMInstallerServiceV6 GetInstallerService();
        #endregion
    }
}

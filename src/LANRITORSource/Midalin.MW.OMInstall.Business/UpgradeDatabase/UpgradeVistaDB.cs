/*
 * Stores the given version under Version in MWConfig of SqlHelperGeneric's current database,
 * adding the row when it is missing.
 */
using Midalin.MW.OM.DataAccess;

namespace Midalin.MW.OMInstall.Business.UpgradeDatabase
{
    public static class UpgradeVistaDB
    {
        #region Static Methods
        public static void UpdateVersionInfo(string version)
        {
            OMCommonDataProvider.SetValueInMWConfig("Version", version);
        }
        #endregion
    }
}

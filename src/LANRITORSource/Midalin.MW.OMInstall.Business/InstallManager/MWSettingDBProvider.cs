using Midalin.MW.OM.DataAccess;

namespace Midalin.MW.OMInstall.Business.InstallManager
{
    // The MWSetting values as NewInstall saved them in MWConfig.
    public class MWSettingDBProvider : IMWSettingProvider
    {
        #region Public Methods
        public string GetValue(string name)
        {
            return OMCommonDataProvider.GetValueFromMWConfig(name);
        }
        #endregion
    }
}

/*
 * Named setting lookup, backed by MWConfig or by an XML file.
 */
namespace Midalin.MW.OMInstall.Business.InstallManager
{
    public interface IMWSettingProvider
    {
        string GetValue(string name);
    }
}

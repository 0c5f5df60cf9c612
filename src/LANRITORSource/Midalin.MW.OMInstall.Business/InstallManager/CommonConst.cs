/*
 * File names of the MWSetting and MWTemplateInfo XML setting files.
 */
namespace Midalin.MW.OMInstall.Business.InstallManager
{
    public static class CommonConst
    {
        public const string XmlFileNameMWSetting = "MWSetting.xml";
        public const string XmlFileNameMWTempalteInfo = "MWTemplateInfo.xml";
    }
}

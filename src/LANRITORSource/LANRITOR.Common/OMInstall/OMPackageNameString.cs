/*
 * Installer file names; InstallPkg looks for MacDMSetup.pkg in the parent of the tools directory.
 */
namespace LANRITOR.Common.OMInstall
{
    public static class OMPackageNameString
    {
        public const string MacDM_Hotfix_EXE_Name = "MWOMPostUpgrade.exe";
        public const string MacDM_HFPrimaryFileName_zip = "HotfixXML.zip";
        public const string MacDMSetup_Package_Name = "MacDMSetup.pkg";
    }
}

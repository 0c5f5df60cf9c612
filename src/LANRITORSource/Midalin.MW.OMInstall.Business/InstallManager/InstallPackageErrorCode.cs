/*
 * Install failure codes numbered from 0 in declaration order; reports send the number, so
 * inserting or reordering members changes what the Service Center receives.
 */
namespace Midalin.MW.OMInstall.Business.InstallManager
{
    public enum InstallPackageErrorCode
    {
        Success = 0,
        InternalError,
        UnknowError,
        SetDatabaseConnectionStringFailed,
        Unexpected_Install_Error,
        Silent_MWNDM_Inst_InProgress,
        Failed_To_Save_Settings_To_Db,
        Failed_To_Register_OM_With_SC,
        Version_Is_Identical_To_Or_Older_Than_New_Version,
        Failed_To_Upgrade_Database,
        Failed_To_Hotfix_OM,
        Failed_LaunchHotfix_MWOMPostUpgrade,
        OM_Installation_Info
    }
}

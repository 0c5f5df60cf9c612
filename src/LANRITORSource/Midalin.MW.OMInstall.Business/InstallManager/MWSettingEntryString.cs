/*
 * Holds setting names as string constants, each equal to its own identifier, so code can name a
 * setting without repeating a literal. The tests read MWConfig rows by several of these same
 * strings, such as CustomerGuid, VarContact_Email and TemplateGuid_Hotfix.
 */
namespace Midalin.MW.OMInstall.Business.InstallManager
{
    public static class MWSettingEntryString
    {
        public const string CustomerContact_Address = "CustomerContact_Address";
        public const string CustomerContact_Email = "CustomerContact_Email";
        public const string CustomerContact_Name = "CustomerContact_Name";
        public const string CustomerContact_Phone = "CustomerContact_Phone";
        /// <summary>
        /// The tests query MWConfig by this string, not by the identifier. Renaming the constant
        /// alone leaves the queried text unchanged, while editing the string changes which row is
        /// read.
        /// </summary>
        public const string CustomerGuid = "CustomerGuid";
        public const string HostedInstall = "HostedInstall";
        public const string InstallType = "InstallType";
        public const string IsSecondaryPackageLocal = "IsSecondaryPackageLocal";
        public const string NewInstallVersion = "NewInstallVersion";
        public const string PackageType = "PackageType";
        public const string SCMessagingURL = "SCMessagingURL";
        public const string SCURL = "SCURL";
        /// <summary>
        /// The tests expect this row to hold a value that parses as a Guid once a hotfix has run.
        /// </summary>
        public const string TemplateGuid_Hotfix = "TemplateGuid_Hotfix";
        public const string TemplateGuid_Setup = "TemplateGuid_Setup";
        public const string UseGlobal = "UseGlobal";
        public const string VarContact_Address = "VarContact_Address";
        public const string VarContact_Email = "VarContact_Email";
        public const string VarContact_Name = "VarContact_Name";
        public const string VarContact_Phone = "VarContact_Phone";
        public const string VarDomainName = "VarDomainName";
    }
}

/*
 * Reads the file version of the setup library found under the install path, using a static helper
 * that needs no instance. Also declares a configurator that adds nothing to its base type and only
 * forwards the setting provider it is given.
 */
using System.Diagnostics;


using System.Xml.Serialization;

using Midalin.MW.OM.Business;
using Midalin.MW.OM.DataAccess;
using LANRITOR.Business.Administration.Common;
using LANRITOR.Common;
using LANRITOR.DataAccess.Sql;
using LANRITOR.Setup;

using Midalin.MW.OMInstall.Business.InstallManager;

using System.Security.Principal;

using Microsoft.Win32;

using System.Security.Cryptography;

namespace MacDMInstallManager
{
    public class MacInstallerHelper
    {
        public MacInstallerHelper()
        { 
        }

        #region Static Methods
        public static string GetMacDMTargetVersion()
        {
            // No separator is inserted, so the path is valid only if the install path already ends
            // with one.
            string FileName = LANRITOR.Common.Utils.GetOMInstallPath() + @"bin/LANRITOR.Setup.dll";
            // Throws FileNotFoundException when the library is missing.
            System.Diagnostics.FileVersionInfo fileVersionInfo = System.Diagnostics.FileVersionInfo.GetVersionInfo(FileName);
            // May be null if the library carries no version resource.
            string VersionInfo = fileVersionInfo.FileVersion;
            return VersionInfo;
        }
        #endregion
    }
    
    public class MacDMConfigurator : ConfiguratorBase
    {
        #region Constructors
        public MacDMConfigurator(IMWSettingProvider MwSettingProvider)
            : base(MwSettingProvider)
        {

        }
        #endregion
    }
}

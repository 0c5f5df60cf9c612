/*
 * FileVersion of the assembly containing this class; PrepareUpgradeMacDM compares it with the
 * installed version.
 */
using System.Diagnostics;
using System.Reflection;

namespace LANRITOR.Common
{
    public static class VersioningControl
    {
        #region Static Methods
        public static string GetCurrentFileVersion()
        {
            return FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).FileVersion;
        }
        #endregion
    }
}

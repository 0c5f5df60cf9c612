/*
 * Looks up installer strings by name from the MacInstallManagerStrings resources embedded in this
 * assembly, and creates the shared ResourceManager on first use.
 */
namespace MacDMInstallManager
{
    using System;
    using System.Reflection;
    using System.Resources;

    using LANRITOR.Setup;

    public class MacResourceManager
    {
        private static ResourceManager resources;

        public static string GetString(string resourceStringName)
        {
            try
            {
                if (resources == null)
                {
                    resources = new ResourceManager("MacDMInstallManager.MacInstallManagerStrings", Assembly.GetExecutingAssembly());
                }

                return resources.GetString(resourceStringName);
            }
            catch (Exception ee)
            {
                // Any exception, such as a missing resource set, is logged and turned into an
                // empty string, so callers never see it.
                SetupLog.Fatal("GetString() exception for " + resourceStringName + Environment.NewLine + ee.ToString());
                return String.Empty;
            }
        }

    }
}

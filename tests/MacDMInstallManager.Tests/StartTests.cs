/*
 * Checks argument handling: both no argument and an unknown argument exit 255. No agent is laid
 * out, so the unknown argument ends with the connection-string failure code.
 */
using System.IO;

using Midalin.MW.OMInstall.Business.InstallManager;
using Xunit;

namespace MacDMInstallManager.Tests
{
    public class StartTests
    {
        [Fact]
        public void NoArgumentOrUnknownArgumentExitsWith255()
        {
            using (MacDMPackage package = new MacDMPackage())
            {
                Assert.Equal(255, package.Run());
                Assert.Contains("No arguments were provided.", package.Output);
                // The message is written to MacDMInstallManager.log in the installer folder as
                // well as to the output.
                Assert.Contains("No arguments were provided.", File.ReadAllText(Path.Combine(package.InstallerDir, "MacDMInstallManager.log")));

                Assert.Equal(255, package.Run("Foo"));
                Assert.Equal((int)InstallPackageErrorCode.SetDatabaseConnectionStringFailed, package.FailureCode);
                Assert.Equal("upgrade", MacResourceManager.GetString("IDS_Upgrade"));
            }
        }
    }
}

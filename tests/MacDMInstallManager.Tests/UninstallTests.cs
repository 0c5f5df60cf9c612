using System.Linq;

using Midalin.MW.OMInstall.Business.InstallManager;
using Xunit;

namespace MacDMInstallManager.Tests
{
    public class UninstallTests
    {
        [Fact]
        public void UninstallNotifiesServiceCenterForTheRegisteredSite()
        {
            using (MacDMPackage package = new MacDMPackage())
            {
                package.LayOutAgent("10.0.0.0");
                package.StartServiceCenter();
                Assert.Equal(0, package.Run("NewInstall"));
                package.SetSilentNewInstallFlag();

                Assert.Equal(0, package.Run("Uninstall"));
                // The last request must be the uninstall notice, carrying the SiteGuid that
                // MWConfig returns when read after the run.
                string notice = package.ServiceCenterCalls.Last();
                Assert.Contains("/SCMessaging/NotifyUninstall", notice);
                Assert.Contains("<SiteGuid>" + package.MWConfig("SiteGuid") + "</SiteGuid>", notice);
                Assert.DoesNotContain("IS_SILENT_NEW_INSTALL", package.RegistryValues(MacDMPackage.InstallKey));
            }
        }

        [Fact]
        public void UninstallWithoutAgentFails()
        {
            using (MacDMPackage package = new MacDMPackage())
            {
                // LayOutAgent is never called, so there is no agent database and the
                // connection-string failure code is written.
                Assert.Equal(255, package.Run("Uninstall"));
                Assert.Equal((int)InstallPackageErrorCode.SetDatabaseConnectionStringFailed, package.FailureCode);
            }
        }
    }
}

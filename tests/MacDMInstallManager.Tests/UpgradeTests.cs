/*
 * Checks Upgrade against an agent already set up by NewInstall. A newer MacDMSetup.pkg replaces
 * the program while database values are kept. A package with the same version leaves everything
 * untouched. A corrupt package, or one whose config lacks connectionStrings, restores the previous
 * program, config and database.
 */
using System.IO;

using Midalin.MW.OMInstall.Business.InstallManager;
using Xunit;

namespace MacDMInstallManager.Tests
{
    public class UpgradeTests
    {
        private const string ConfigFile = MacDMPackage.AgentPath + "bin/MWExpertSystem.exe.config";
        private const string SetupDll = MacDMPackage.AgentPath + "bin/LANRITOR.Setup.dll";

        [Fact]
        public void UpgradeInstallsPackageKeepsDatabaseAndReRegisters()
        {
            using (MacDMPackage package = new MacDMPackage())
            {
                package.LayOutAgent("10.0.0.0");
                package.StartServiceCenter();
                Assert.Equal(0, package.Run("NewInstall"));
                // Saved to show that re-registration reuses the same site id.
                string siteGuid = package.MWConfig("SiteGuid");
                package.AddSetupPackage("10.1.0.0");

                Assert.Equal(0, package.Run("Upgrade"));
                // The output must show launchctl unloading and then loading the agent around the
                // upgrade.
                Assert.Contains("launchctl unload", package.Output);
                Assert.Contains("launchctl load", package.Output);
                Assert.Equal("10.0.0.0", MacDMPackage.FileVersion("/Applications/ManagedWorkplace/MacDMUpgradeBackup/OnsiteManager/bin/LANRITOR.Setup.dll"));
                Assert.Equal("10.1.0.0", MacDMPackage.FileVersion(SetupDll));
                Assert.Equal("10.1.0.0", package.MWConfig("Version"));
                // VarContact_Email was written by NewInstall, so finding it here shows the
                // database was kept and not replaced by the package.
                Assert.Equal("joe@var.example", package.MWConfig("VarContact_Email"));
                Assert.Contains("<add key=\"SCURL\" value=\"http://127.0.0.1:18085/SC/\" />", File.ReadAllText(ConfigFile));

                string[] calls = package.ServiceCenterCalls;
                // calls[0] and calls[1] come from NewInstall. The upgrade adds ReRegisterAgent
                // under the saved site id, then a succeeded report for 10.1.0.0.
                Assert.Contains("/SC/ReRegisterAgent", calls[2]);
                Assert.Contains("<AgentGuid>" + siteGuid + "</AgentGuid>", calls[2]);
                Assert.Contains("<InstallStatus>Succeeded</InstallStatus>", calls[3]);
                Assert.Contains("<Version>10.1.0.0</Version>", calls[3]);
            }
        }

        [Fact]
        public void SameVersionIsRefusedWithNothingChanged()
        {
            using (MacDMPackage package = new MacDMPackage())
            {
                package.LayOutAgent("10.1.0.0");
                package.StartServiceCenter();
                Assert.Equal(0, package.Run("NewInstall"));
                string config = File.ReadAllText(ConfigFile);
                package.AddSetupPackage("10.1.0.0");

                Assert.Equal(255, package.Run("Upgrade"));
                Assert.Equal((int)InstallPackageErrorCode.Version_Is_Identical_To_Or_Older_Than_New_Version, package.FailureCode);
                Assert.Contains("The selected version is identical to the version installed or an older version.", package.Output);
                Assert.DoesNotContain("launchctl", package.Output);
                Assert.False(Directory.Exists("/Applications/ManagedWorkplace/MacDMUpgradeBackup"));
                Assert.Equal(config, File.ReadAllText(ConfigFile));
            }
        }

        [Fact]
        public void BrokenPackageRollsBackApplicationAndDatabase()
        {
            using (MacDMPackage package = new MacDMPackage())
            {
                package.LayOutAgent("10.0.0.0");
                package.StartServiceCenter();
                Assert.Equal(0, package.Run("NewInstall"));
                string config = File.ReadAllText(ConfigFile);
                // A text file in place of the package makes the upgrade fail. The dll, config and
                // database values must match what NewInstall left, and Version must read back
                // empty.
                File.WriteAllText(Path.Combine(package.Root, "MacDMSetup.pkg"), "not a package");

                Assert.Equal(255, package.Run("Upgrade"));
                Assert.Equal("10.0.0.0", MacDMPackage.FileVersion(SetupDll));
                Assert.Equal(config, File.ReadAllText(ConfigFile));
                Assert.Equal("joe@var.example", package.MWConfig("VarContact_Email"));
                Assert.Equal("", package.MWConfig("Version"));
            }
        }

        [Fact]
        public void ConfigThatCannotBeUpdatedRollsBackUpgrade()
        {
            using (MacDMPackage package = new MacDMPackage())
            {
                package.LayOutAgent("10.0.0.0");
                package.StartServiceCenter();
                Assert.Equal(0, package.Run("NewInstall"));
                string config = File.ReadAllText(ConfigFile);
                package.AddSetupPackage("10.1.0.0", false);

                Assert.Equal(255, package.Run("Upgrade"));
                Assert.Equal((int)InstallPackageErrorCode.Unexpected_Install_Error, package.FailureCode);
                Assert.Equal("10.0.0.0", MacDMPackage.FileVersion(SetupDll));
                Assert.Equal(config, File.ReadAllText(ConfigFile));
                Assert.Equal("", package.MWConfig("Version"));
            }
        }
    }
}

using System.IO;

using Midalin.MW.OMInstall.Business.InstallManager;
using Xunit;

namespace MacDMInstallManager.Tests
{
    public class NewInstallTests
    {
        /// <summary>
        /// Must match the customer Guid the stub package supplies. The first test expects it in
        /// MWConfig, in the install key's values and in the path of the managed device key.
        /// </summary>
        private const string CustomerGuid = "5d7c3a8e-2f41-4b7a-9c1e-8a6b0f3d2e11";

        [Fact]
        public void NewInstallConfiguresRegistersAndReports()
        {
            using (MacDMPackage package = new MacDMPackage())
            {
                package.LayOutAgent("10.0.0.0");
                package.SetSilentNewInstallFlag();
                package.StartServiceCenter();

                Assert.Equal(0, package.Run("NewInstall"));
                Assert.Contains("Managed Workplace Device Manager has been successfully installed.", package.Output);

                string config = File.ReadAllText(MacDMPackage.AgentPath + "bin/MWExpertSystem.exe.config");
                Assert.Contains("connectionString=\"Data Source='/Applications/ManagedWorkplace/OnsiteManager/bin/MWData.vdb5'\" providerName=\"System.Data.VistaDB5\"", config);
                Assert.Contains("<add key=\"SCURL\" value=\"http://127.0.0.1:18085/SC/\" />", config);
                Assert.Contains("<add key=\"SCMessagingURL\" value=\"http://127.0.0.1:18085/SCMessaging/\" />", config);

                Assert.Equal(CustomerGuid, package.MWConfig("CustomerGuid"));
                Assert.Equal("true", package.MWConfig("Registered"));
                Assert.Equal("joe@var.example", package.MWConfig("VarContact_Email"));
                string siteGuid = package.MWConfig("SiteGuid");

                string install = package.RegistryValues(MacDMPackage.InstallKey);
                Assert.Contains(CustomerGuid, install);
                Assert.Contains("c2FtcGxlLXBhc3N3b3Jk", install);
                // The silent flag set before the run must be gone from the install key after the
                // install.
                Assert.DoesNotContain("IS_SILENT_NEW_INSTALL", install);
                Assert.Contains("c2a9e4f1-7b3d-4e8a-a6f2-1d9b5c8e7a04", package.RegistryValues("LocalMachine/software/quaveno/managed device/" + CustomerGuid));

                string[] calls = package.ServiceCenterCalls;
                // Expects exactly two requests in this order: registration, then the install
                // report. The registered AgentGuid must equal the SiteGuid stored in MWConfig.
                Assert.Equal(2, calls.Length);
                Assert.Contains("/SC/RegisterAgent", calls[0]);
                Assert.Contains("<AgentGuid>" + siteGuid + "</AgentGuid>", calls[0]);
                Assert.Contains("<MWExpertSystemPort>8731</MWExpertSystemPort>", calls[0]);
                Assert.Contains("<Version>10.0.0.0</Version>", calls[0]);
                Assert.Contains("/SCMessaging/SendInstallInfo", calls[1]);
                Assert.Contains("<InstallStatus>Succeeded</InstallStatus>", calls[1]);
            }
        }

        [Fact]
        public void NewInstallWithOMGuidReportsProgressFirstAndRegistersUnderIt()
        {
            using (MacDMPackage package = new MacDMPackage())
            {
                string omGuid = "0b1c2d3e-4f50-4617-8293-a4b5c6d7e8f9";
                string settings = Path.Combine(package.InstallerDir, "MWSetting.xml");
                // Adds an OMGuid element to the installer folder's MWSetting.xml before the run.
                File.WriteAllText(settings, File.ReadAllText(settings).Replace("</MWSetting>", "<OMGuid>" + omGuid + "</OMGuid></MWSetting>"));
                package.LayOutAgent("10.0.0.0");
                package.StartServiceCenter();

                Assert.Equal(0, package.Run("NewInstall"));
                string[] calls = package.ServiceCenterCalls;
                // With an OMGuid set, the first request becomes an InProgress report for that
                // site, and registration moves to second place and uses the OMGuid as AgentGuid.
                // Without it, as in the first test, registration comes first.
                Assert.Contains("<InstallStatus>InProgress</InstallStatus>", calls[0]);
                Assert.Contains("<SiteGuid>" + omGuid + "</SiteGuid>", calls[0]);
                Assert.Contains("<AgentGuid>" + omGuid + "</AgentGuid>", calls[1]);
            }
        }

        [Fact]
        public void UnreachableServiceCenterFailsRegistrationAndUninstalls()
        {
            using (MacDMPackage package = new MacDMPackage())
            {
                package.LayOutAgent("10.0.0.0");

                Assert.Equal(255, package.Run("NewInstall"));
                Assert.Equal((int)InstallPackageErrorCode.Failed_To_Register_OM_With_SC, package.FailureCode);
                Assert.Contains("UninstallMacDMHelper.sh silent", package.Output);
                Assert.False(Directory.Exists(MacDMPackage.AgentPath));
            }
        }

        [Fact]
        public void ConfigThatCannotBeUpdatedFailsAndUninstalls()
        {
            using (MacDMPackage package = new MacDMPackage())
            {
                package.LayOutAgent("10.0.0.0");
                // With connectionStrings removed, the config cannot be updated. The run ends with
                // the general install error code, and the agent is removed.
                MacDMPackage.RemoveConnectionStrings(MacDMPackage.AgentPath + "bin/MWExpertSystem.exe.config");
                package.StartServiceCenter();

                Assert.Equal(255, package.Run("NewInstall"));
                Assert.Equal((int)InstallPackageErrorCode.Unexpected_Install_Error, package.FailureCode);
                Assert.False(Directory.Exists(MacDMPackage.AgentPath));
            }
        }

        [Fact]
        public void ExceptionDuringInstallIsAFailure()
        {
            using (MacDMPackage package = new MacDMPackage())
            {
                package.LayOutAgent("10.0.0.0");
                // With OmDesktop.xml missing, the install fails: exit 255 with the general error
                // code.
                File.Delete(MacDMPackage.AgentPath + "bin/OmDesktop.xml");
                package.StartServiceCenter();

                Assert.Equal(255, package.Run("NewInstall"));
                Assert.Equal((int)InstallPackageErrorCode.Unexpected_Install_Error, package.FailureCode);
            }
        }
    }
}

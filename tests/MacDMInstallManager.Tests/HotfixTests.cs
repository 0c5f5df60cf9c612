using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

using Midalin.MW.OMInstall.Business.InstallManager;
using Xunit;

namespace MacDMInstallManager.Tests
{
    public class HotfixTests
    {
        [Fact]
        public void PatchIsAppliedAndReportedAfterNewInstall()
        {
            using (MacDMPackage package = new MacDMPackage())
            {
                package.LayOutAgent("10.0.0.0");
                package.AddHotfix("Mac DM Patch 10.0.1", 0, "MWOMPostUpgrade.exe");
                package.StartServiceCenter();

                Assert.Equal(0, package.Run("NewInstall"));
                // The patch writes patched.txt itself, so the file's presence shows that the
                // installer extracted the patch and ran it.
                Assert.True(File.Exists(MacDMPackage.AgentPath + "bin/patched.txt"));
                Guid hotfixGuid;
                Assert.True(Guid.TryParse(package.MWConfig("TemplateGuid_Hotfix"), out hotfixGuid));

                string[] reports = package.ServiceCenterCalls.Where(call => call.Contains("SendInstallInfo")).ToArray();
                Assert.Equal(2, reports.Length);
                // reports[1] is the hotfix report. Its product name comes from the patch's
                // AssemblyTitle, and its version is still the agent's 10.0.0.0.
                Assert.Contains("<ProductName>Mac DM Patch 10.0.1</ProductName>", reports[1]);
                Assert.Contains("<Version>10.0.0.0</Version>", reports[1]);
            }
        }

        [Fact]
        public void PatchWritingMuchToStandardErrorDoesNotHang()
        {
            using (MacDMPackage package = new MacDMPackage())
            {
                package.LayOutAgent("10.0.0.0");
                package.AddHotfix("Mac DM Patch 10.0.1", 0, "MWOMPostUpgrade.exe", "System.Console.Error.Write(new string('e', 200000));");
                package.StartServiceCenter();

                // 200,000 characters are more than a typical pipe buffer holds, so the patch
                // blocks on writing unless its standard error is drained while it runs. The
                // two-minute wait on a task turns such a block into a failed assertion instead of
                // a stuck test run.
                Task<int> run = Task.Run(() => package.Run("NewInstall"));
                Assert.True(run.Wait(TimeSpan.FromMinutes(2)), "MacDMInstallManager.exe hangs on the patch's standard error.");
                Assert.Equal(0, run.Result);
            }
        }

        [Fact]
        public void FailingPatchSetsHotfixErrorCode()
        {
            using (MacDMPackage package = new MacDMPackage())
            {
                package.LayOutAgent("10.0.0.0");
                package.AddHotfix("Mac DM Patch 10.0.1", 3, "MWOMPostUpgrade.exe");
                package.StartServiceCenter();

                // A patch that exits with 3 makes the whole run exit 255, write
                // Failed_To_Hotfix_OM as the failure code and print the patch's exit code.
                Assert.Equal(255, package.Run("NewInstall"));
                Assert.Equal((int)InstallPackageErrorCode.Failed_To_Hotfix_OM, package.FailureCode);
                Assert.Contains("exited with code 3", package.Output);
            }
        }

        [Fact]
        public void ZipWithoutPatchExeIsReported()
        {
            using (MacDMPackage package = new MacDMPackage())
            {
                package.LayOutAgent("10.0.0.0");
                package.AddHotfix("Mac DM Patch 10.0.1", 0, "Other.exe");
                package.StartServiceCenter();

                // The zip holds the patch as Other.exe, so no MWOMPostUpgrade.exe is found and the
                // launch failure code is written instead of the hotfix one.
                Assert.Equal(255, package.Run("NewInstall"));
                Assert.Equal((int)InstallPackageErrorCode.Failed_LaunchHotfix_MWOMPostUpgrade, package.FailureCode);
                Assert.Contains("Internal error occurred (The patch does not exist).", package.Output);
            }
        }
    }
}

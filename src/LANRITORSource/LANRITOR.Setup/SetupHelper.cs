/*
 * Runs external programs synchronously and starts or stops the MWExpertSystem launchd daemon
 * through launchctl.
 */
using System;
using System.Diagnostics;

namespace LANRITOR.Setup
{
    public static class SetupHelper
    {
        private const string MWExpertSystemLaunchDaemon = "/Library/LaunchDaemons/com.managedworkplace.MWExpertSystem.plist";

        #region Static Methods
        /// <summary>
        /// Blocks until the process exits and reports success only for exit code 0; a start failure
        /// such as a missing program is logged as fatal and gives false instead of throwing.
        /// </summary>
        public static bool LaunchProcess(string file, string arguments, string workingDir)
        {
            SetupLog.Info(string.Format("Launching {0} {1} in {2}", file, arguments, workingDir));
            try
            {
                ProcessStartInfo psi = new ProcessStartInfo(file, arguments);
                psi.WorkingDirectory = workingDir;
                psi.UseShellExecute = false;
                using (Process process = Process.Start(psi))
                {
                    process.WaitForExit();
                    SetupLog.Info(string.Format("{0} exited with code {1}", file, process.ExitCode));
                    return process.ExitCode == 0;
                }
            }
            catch (Exception e)
            {
                SetupLog.Fatal(string.Format("Failed to launch {0}: {1}", file, e.Message));
                return false;
            }
        }

        public static void UnloadMWExpertSystem()
        {
            // The bool from LaunchProcess is dropped, so a failed launchctl shows only in the log.
            LaunchProcess("launchctl", "unload \"" + MWExpertSystemLaunchDaemon + "\"", "/");
        }

        public static void LoadMWExpertSystem()
        {
            LaunchProcess("launchctl", "load \"" + MWExpertSystemLaunchDaemon + "\"", "/");
        }
        #endregion
    }
}

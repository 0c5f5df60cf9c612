using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading;

using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MacDMInstallManager.Tests
{
    // A Mac DM package around the built MacDMInstallManager.exe, laid out from stubs/ as the package's scripts
    // see it, the installed agent at the code's fixed Mac path, and the Service Center stand-in.
    public class MacDMPackage : IDisposable
    {
        /// <summary>
        /// Ends in a slash because callers append relative paths such as bin/MWData.vdb5 directly.
        /// </summary>
        public const string AgentPath = "/Applications/ManagedWorkplace/OnsiteManager/";
        /// <summary>
        /// This is a key path, not a file path: RegistryKeyDir maps it to a folder under the
        /// fixture's registry root, which is the root Run gives Mono through MONO_REGISTRY_PATH.
        /// </summary>
        public const string InstallKey = "LocalMachine/software/quaveno/managed workplace/onsite manager/install";

        private static readonly string Stubs = FindStubs(AppDomain.CurrentDomain.BaseDirectory);
        private Process serviceCenter;

        #region Constructors
        public MacDMPackage()
        {
            this.Root = Path.Combine(Path.GetTempPath(), "macdm-test-" + Guid.NewGuid().ToString("N"));
            this.InstallerDir = Path.Combine(this.Root, "MacDMInstallManager");
            // Root does not exist yet, so cp -r creates it as a copy of stubs/package. The
            // installer folder therefore comes from the stub package, and the built files are
            // copied into it next.
            Exec("cp", string.Format("-r \"{0}/package\" \"{1}\"", Stubs, this.Root));
            foreach (string file in new[] { "MacDMInstallManager.exe", "MWData.sql" })
            {
                File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, file), Path.Combine(this.InstallerDir, file));
            }

            // Removes any agent and upgrade backup left by an earlier test, so each fixture starts
            // with no agent installed.
            Exec("rm", "-rf " + AgentPath + " /Applications/ManagedWorkplace/MacDMUpgradeBackup");
            Directory.CreateDirectory("/Applications/ManagedWorkplace/mono/bin");
            Exec("ln", "-sf /usr/bin/mono /Applications/ManagedWorkplace/mono/bin/mono");
        }
        #endregion

        #region Properties
        public string Root { get; private set; }
        public string InstallerDir { get; private set; }
        public string Output { get; private set; }

        public int FailureCode
        {
            // Parses the code the installer wrote to MacDMInstallManagerFailed.txt. It throws if
            // the file is missing or does not hold a plain integer.
            get { return int.Parse(File.ReadAllText(Path.Combine(this.InstallerDir, "MacDMInstallManagerFailed.txt"))); }
        }

        public string[] ServiceCenterCalls
        {
            get { return File.ReadAllLines(Path.Combine(this.Root, "sc-calls.log")); }
        }
        #endregion

        #region Layout
        // The agent at AgentPath: stubs/agent, bin/LANRITOR.Setup.dll of the version given, bin/MWData.vdb5 of the shipped schema.
        public void LayOutAgent(string version)
        {
            // The constructor removed AgentPath, so copying to it without the trailing slash
            // creates the agent folder as a copy of stubs/agent instead of nesting stubs/agent
            // inside an existing folder.
            Exec("cp", string.Format("-r \"{0}/agent\" {1}", Stubs, AgentPath.TrimEnd('/')));
            SetupDll(AgentPath + "bin", version);
            // Builds MWData.vdb5 by feeding MWData.sql to sqlite3 through a shell redirect.
            Exec("sh", string.Format("-c \"sqlite3 {0}bin/MWData.vdb5 < '{1}/MWData.sql'\"", AgentPath, this.InstallerDir));
        }

        // MacDMSetup.pkg in the package root: a tar archive of stubs/agent with a LANRITOR.Setup.dll of the version given.
        public void AddSetupPackage(string version, bool connectionStrings = true)
        {
            string stage = Path.Combine(this.Root, "new");
            Directory.CreateDirectory(stage + AgentPath);
            // Only the stub agent's bin folder is staged, under the full agent path inside
            // Root/new.
            Exec("cp", string.Format("-r \"{0}/agent/bin\" {1}{2}", Stubs, stage, AgentPath));
            SetupDll(stage + AgentPath + "bin", version);
            if (!connectionStrings)
            {
                RemoveConnectionStrings(stage + AgentPath + "bin/MWExpertSystem.exe.config");
            }

            // Archiving the relative Applications folder from the stage gives entries under
            // Applications/ManagedWorkplace/OnsiteManager/bin. The archive goes in Root, beside
            // the installer folder, not inside it.
            Exec("tar", string.Format("-cf \"{0}/MacDMSetup.pkg\" -C \"{1}\" Applications", this.Root, stage));
        }

        // HotfixXML.zip in the installer's folder, holding an MWOMPostUpgrade.exe that runs the statements given, writes bin/patched.txt
        // and exits with the code given.
        public void AddHotfix(string title, int exitCode, string entryName, string statements = "")
        {
            // The format string escapes braces as {{ and }}. The extra statements run before
            // patched.txt is written, and exitCode becomes the return value, so 3 yields "return
            // 3;". The title becomes the assembly title.
            string source = string.Format("[assembly: System.Reflection.AssemblyTitle(\"{0}\")] class Patch {{ static int Main() {{ {3} System.IO.File.WriteAllText(\"{1}bin/patched.txt\", \"patched\"); return {2}; }} }}", title, AgentPath, exitCode, statements);
            // The compiled file is always named MWOMPostUpgrade.exe; only entryName sets the name
            // it gets inside the zip.
            string exe = Compile(source, "exe", "MWOMPostUpgrade.exe");
            // Create mode fails if HotfixXML.zip already exists, so add at most one hotfix per
            // fixture.
            using (ZipArchive zip = ZipFile.Open(Path.Combine(this.InstallerDir, "HotfixXML.zip"), ZipArchiveMode.Create))
            {
                zip.CreateEntryFromFile(exe, entryName);
            }
        }

        public void SetSilentNewInstallFlag()
        {
            Directory.CreateDirectory(this.RegistryKeyDir(InstallKey));
            // Overwrites the key's values.xml, so any values already stored under the install key
            // are dropped.
            File.WriteAllText(Path.Combine(this.RegistryKeyDir(InstallKey), "values.xml"), "<values><value name=\"IS_SILENT_NEW_INSTALL\" type=\"string\">1</value></values>");
        }

        public void StartServiceCenter()
        {
            // Both output streams are redirected and read asynchronously, so the server never
            // blocks on a full pipe.
            this.serviceCenter = Process.Start(new ProcessStartInfo("python3", string.Format("\"{0}/sc_server.py\" http://127.0.0.1:18085/ \"{1}/sc-calls.log\"", Stubs, this.Root)) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true });
            this.serviceCenter.BeginOutputReadLine();
            this.serviceCenter.BeginErrorReadLine();
            // Polls up to 100 times, 100 ms apart (about ten seconds), until the port accepts a
            // connection. If it never does, the method returns anyway and the later run fails.
            for (int i = 0; i < 100; i++)
            {
                try
                {
                    new TcpClient("127.0.0.1", 18085).Close();
                    return;
                }
                catch (SocketException)
                {
                    Thread.Sleep(100);
                }
            }
        }
        #endregion

        #region Running and reading
        public int Run(params string[] args)
        {
            // Arguments are joined with spaces and not quoted; with no arguments the command line
            // ends right after the exe name.
            ProcessStartInfo psi = new ProcessStartInfo("mono", "MacDMInstallManager.exe " + string.Join(" ", args));
            psi.WorkingDirectory = this.InstallerDir;
            // Programs the installer starts by name are looked up in stubs/bin first, so stub
            // scripts there shadow system tools of the same name.
            psi.EnvironmentVariables["PATH"] = Stubs + "/bin:" + Environment.GetEnvironmentVariable("PATH");
            psi.EnvironmentVariables["MONO_REGISTRY_PATH"] = Path.Combine(this.Root, "registry");
            string output;
            // Unlike the two-argument Exec, this does not assert on the exit code, because tests
            // expect both 0 and 255.
            int exitCode = Exec(psi, out output);
            this.Output = output;
            return exitCode;
        }

        public string MWConfig(string name)
        {
            // The name is spliced into the SQL literal. A missing row prints nothing, so the
            // result is an empty string after Trim.
            return Exec("sqlite3", string.Format("{0}bin/MWData.vdb5 \"SELECT Value FROM MWConfig WHERE Name = '{1}'\"", AgentPath, name)).Trim();
        }

        public string RegistryValues(string key)
        {
            return File.ReadAllText(Path.Combine(this.RegistryKeyDir(key), "values.xml"));
        }

        // Takes the connectionStrings section out of an MWExpertSystem.exe.config.
        public static void RemoveConnectionStrings(string configFile)
        {
            // Singleline lets .*? span lines, the lazy match stops at the first closing tag, and
            // the leading \s* removes the whitespace before the section as well.
            File.WriteAllText(configFile, Regex.Replace(File.ReadAllText(configFile), @"\s*<connectionStrings>.*?</connectionStrings>", string.Empty, RegexOptions.Singleline));
        }

        public static string FileVersion(string file)
        {
            return FileVersionInfo.GetVersionInfo(file).FileVersion;
        }

        public void Dispose()
        {
            if (this.serviceCenter != null)
            {
                // The server runs until it is stopped. The agent under AgentPath is not removed
                // here; the next constructor wipes it.
                this.serviceCenter.Kill();
            }

            Exec("rm", "-rf \"" + this.Root + "\"");
        }
        #endregion

        #region Private Methods
        private string RegistryKeyDir(string key)
        {
            return Path.Combine(this.Root, "registry", key);
        }

        private void SetupDll(string binDir, string version)
        {
            // The compiled library holds only an AssemblyFileVersion, which FileVersion reads
            // back. Passing true overwrites the dll already in place.
            File.Copy(this.Compile(string.Format("[assembly: System.Reflection.AssemblyFileVersion(\"{0}\")]", version), "library", "LANRITOR.Setup.dll"), Path.Combine(binDir, "LANRITOR.Setup.dll"), true);
        }

        private string Compile(string source, string target, string name)
        {
            string dir = Path.Combine(this.Root, "build-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            File.WriteAllText(Path.Combine(dir, "source.cs"), source);
            // Exec asserts success, so a compile error fails the test with the compiler's
            // messages.
            Exec("mcs", string.Format("-nologo -target:{0} -out:\"{1}/{2}\" \"{1}/source.cs\"", target, dir, name));
            return Path.Combine(dir, name);
        }

        private static string Exec(string file, string arguments)
        {
            string output;
            int exitCode = Exec(new ProcessStartInfo(file, arguments), out output);
            // A non-zero exit fails the test, with the command and its combined output in the
            // message.
            Assert.True(exitCode == 0, file + " " + arguments + ": " + output);
            return output;
        }

        private static int Exec(ProcessStartInfo psi, out string output)
        {
            psi.UseShellExecute = false;
            psi.RedirectStandardOutput = true;
            psi.RedirectStandardError = true;
            using (Process process = Process.Start(psi))
            {
                // Standard error is read on a task while standard output is read here, so neither
                // pipe fills and blocks the child. The result is all of stdout followed by all of
                // stderr, not interleaved.
                System.Threading.Tasks.Task<string> error = process.StandardError.ReadToEndAsync();
                output = process.StandardOutput.ReadToEnd() + error.Result;
                process.WaitForExit();
                return process.ExitCode;
            }
        }

        private static string FindStubs(string dir)
        {
            while (!Directory.Exists(Path.Combine(dir, "stubs")))
            {
                // Trimming the trailing slash makes GetDirectoryName return the parent. For
                // example, /a/tests/bin/Debug/ becomes /a/tests/bin/Debug, and the next pass gives
                // /a/tests/bin.
                dir = Path.GetDirectoryName(dir.TrimEnd('/'));
            }

            return Path.Combine(dir, "stubs");
        }
        #endregion
    }
}

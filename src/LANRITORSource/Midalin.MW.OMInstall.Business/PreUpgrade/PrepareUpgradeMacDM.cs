/*
 * Carries out the file-level steps of a Mac DM upgrade: version check, backup of the installed
 * tree and its database, schema upgrade of a database copy, package install and rollback. The
 * steps share paths fixed in the constructor and depend on each other's files. BackupDatabaseFile
 * reads from the backup that BackupApplication makes, and CopyUpgradeDatabaseFileToTarget copies
 * the file that BackupDatabaseFile wrote. Most steps run through Run, which logs the outcome and
 * turns exceptions into false.
 */
using System;
using System.IO;

using LANRITOR.Common;
using LANRITOR.Common.OMInstall;
using LANRITOR.DataAccess.Sql;
using LANRITOR.Setup;

namespace Midalin.MW.OMInstall.Business.PreUpgrade
{
    public class PrepareUpgradeMacDM
    {
        private const string DatabaseFile = "bin/MWData.vdb5";

        private string currentVersion;
        private string productInstallPath;
        private string backupDir;
        private string upgradeDatabaseFile;

        #region Constructors
        public PrepareUpgradeMacDM(string currentVersion, string productInstallPath)
        {
            this.currentVersion = currentVersion;
            this.productInstallPath = productInstallPath;
            // The trailing '/' is trimmed because GetParent of '/Apps/OnsiteManager/' would return
            // '/Apps/OnsiteManager' itself. Once trimmed, the backup root becomes
            // '/Apps/MacDMUpgradeBackup', with the tree copied to its OnsiteManager folder and the
            // database to MWData.vdb5 beside it.
            string backupRoot = Path.Combine(Directory.GetParent(productInstallPath.TrimEnd('/')).FullName, "MacDMUpgradeBackup");
            this.backupDir = Path.Combine(backupRoot, "OnsiteManager");
            this.upgradeDatabaseFile = Path.Combine(backupRoot, "MWData.vdb5");
            this.FriendlyError = string.Empty;
        }
        #endregion

        #region Properties
        public string FriendlyError { get; private set; }
        #endregion

        #region Public Methods
        public bool CheckExistingDMVersion()
        {
            string newVersion = VersioningControl.GetCurrentFileVersion();
            SetupLog.Info(string.Format("Installed version {0}, package version {1}", this.currentVersion, newVersion));
            // Compares numerically, so installed 10.1.2 against package 10.1.10 allows the
            // upgrade. An equal or older package fails, and a string that Version cannot parse,
            // such as null or one with a single part, throws instead of returning false.
            if (new Version(this.currentVersion) < new Version(newVersion))
            {
                return true;
            }

            this.FriendlyError = "The selected version is identical to the version installed or an older version. Installation is not allowed.";
            return false;
        }

        public bool BackupApplication()
        {
            // ReplaceDirectory deletes any previous backup first, so the backup holds only the
            // current tree.
            return this.Run("back up the application to " + this.backupDir, delegate { ReplaceDirectory(this.productInstallPath, this.backupDir); });
        }

        public bool DeleteApplicationFolder()
        {
            return this.Run("delete " + this.productInstallPath, delegate { Directory.Delete(this.productInstallPath, true); });
        }

        public bool BackupDatabaseFile(out string bakDatabaseFileFullPath)
        {
            try
            {
                // On failure the out value carries the exception message, not a path, so it is
                // usable only when the result is true.
                File.Copy(Path.Combine(this.backupDir, DatabaseFile), this.upgradeDatabaseFile, true);
                bakDatabaseFileFullPath = this.upgradeDatabaseFile;
                return true;
            }
            catch (Exception e)
            {
                bakDatabaseFileFullPath = e.Message;
                return false;
            }
        }

        // Brings the database copy to the MWData schema that ships beside MacDMInstallManager.exe.
        public bool UpgradeMWDataDatabaseVistaDB(string databaseFile)
        {
            return this.Run("upgrade database " + databaseFile, delegate
            {
                // Repoints SqlHelperGeneric for the whole process: later MWConfig reads and writes
                // go to this copy until the connection string is set again.
                SqlHelperGeneric.NonMWExperSystemOnly_SetInstance(string.Format("Data Source='{0}'", databaseFile), DatabaseType.VistaDB);
                // The whole MWData.sql from the tools directory runs as one command without
                // parameters.
                SqlHelperGeneric.ExecuteNonQuery(File.ReadAllText(Path.Combine(Utils.GetCurrentDir(), "MWData.sql")));
            });
        }

        public bool InstallPkg()
        {
            // The package is looked for one level above the tools directory: tools in
            // /Vol/Pkg/Tools run installer -pkg "/Vol/Pkg/MacDMSetup.pkg" -target /.
            string packageRoot = Directory.GetParent(Utils.GetCurrentDir()).FullName;
            string arguments = string.Format("-pkg \"{0}\" -target /", Path.Combine(packageRoot, OMPackageNameString.MacDMSetup_Package_Name));
            return SetupHelper.LaunchProcess("installer", arguments, packageRoot);
        }

        public bool CopyUpgradeDatabaseFileToTarget()
        {
            // Plain concatenation relies on productInstallPath ending with '/', and File.Copy
            // needs the target bin folder to exist already.
            return this.Run("copy the upgraded database into the new install", delegate { File.Copy(this.upgradeDatabaseFile, this.productInstallPath + DatabaseFile, true); });
        }

        public bool RollbackMacDM()
        {
            return this.Run("restore the application from " + this.backupDir, delegate { ReplaceDirectory(this.backupDir, this.productInstallPath); });
        }

        public bool RollbackDatabaseFile()
        {
            return this.Run("restore the database", delegate { File.Copy(Path.Combine(this.backupDir, DatabaseFile), this.productInstallPath + DatabaseFile, true); });
        }
        #endregion

        #region Private Methods
        private bool Run(string step, Action action)
        {
            try
            {
                action();
                SetupLog.Info("Upgrade step done: " + step);
                return true;
            }
            catch (Exception e)
            {
                SetupLog.Fatal(string.Format("Failed to {0}: {1}", step, e.Message));
                return false;
            }
        }

        /// <summary>
        /// Removes the target first so that no files from the old tree survive the copy.
        /// </summary>
        private static void ReplaceDirectory(string source, string target)
        {
            if (Directory.Exists(target))
            {
                Directory.Delete(target, true);
            }

            CopyDirectory(source, target);
        }

        /// <summary>
        /// Recursive copy that overwrites files; an empty source still creates an empty target.
        /// </summary>
        private static void CopyDirectory(string source, string target)
        {
            Directory.CreateDirectory(target);
            foreach (string file in Directory.GetFiles(source))
            {
                File.Copy(file, Path.Combine(target, Path.GetFileName(file)), true);
            }

            foreach (string dir in Directory.GetDirectories(source))
            {
                CopyDirectory(dir, Path.Combine(target, Path.GetFileName(dir)));
            }
        }
        #endregion
    }
}

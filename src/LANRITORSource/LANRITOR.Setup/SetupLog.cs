/*
 * Writes timestamped, levelled lines to the console and appends them to MacDMInstallManager.log
 * beside this assembly.
 */
using System;
using System.IO;

using LANRITOR.Common;

namespace LANRITOR.Setup
{
    public static class SetupLog
    {
        #region Static Methods
        public static void Info(string message)
        {
            Write("INFO", message);
        }

        public static void Warn(string message)
        {
            Write("WARN", message);
        }

        public static void Fatal(string message)
        {
            Write("FATAL", message);
        }

        private static void Write(string level, string message)
        {
            string line = string.Format("{0:yyyy-MM-dd HH:mm:ss} {1} {2}", DateTime.Now, level, message);
            Console.WriteLine(line);
            // Opens and closes the file for each line, creating it if absent; a write failure
            // propagates to whatever code logged.
            File.AppendAllText(Path.Combine(Utils.GetCurrentDir(), "MacDMInstallManager.log"), line + Environment.NewLine);
        }
        #endregion
    }
}

using System;
using System.Diagnostics;
using System.IO;

namespace DuoUtil.Logger {
    public enum LogLevel { None, Info, Debug }

    public enum TargetDirectoryType { SharedApplicationData }

    public class Configuration {
        public TargetDirectoryType targetDirectoryType;
        public string targetFileNodeName;
    }

    /// <summary>
    /// The process-wide log. A line is written only when its level is within LogLevel; before
    /// Initialize and after Dispose nothing is written and nothing is thrown.
    /// </summary>
    public static class globalLogger {
        private static StreamWriter writer;

        public static LogLevel LogLevel { get; set; }

        /// <summary>
        /// Opens the file under the shared application data folder's Duo Security for appending,
        /// when LogLevel lets anything be written; returns null, or the error.
        /// </summary>
        public static Exception Initialize(Configuration configuration) {
            Dispose();
            if (LogLevel == LogLevel.None) {
                return null;
            }
            try {
                string directory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Duo Security");
                Directory.CreateDirectory(directory);
                writer = new StreamWriter(Path.Combine(directory, configuration.targetFileNodeName), true) { AutoFlush = true };
                return null;
            } catch (Exception e) {
                return e;
            }
        }

        public static void LogProcessInfo() {
            using (Process process = Process.GetCurrentProcess()) {
                WriteLine(string.Format("Process {0} ({1}), {2}", process.ProcessName, process.Id, Environment.OSVersion), LogLevel.Info);
            }
        }

        public static void WriteLine(string text, LogLevel level) {
            if (writer != null && level != LogLevel.None && level <= LogLevel) {
                writer.WriteLine("{0:yyyy-MM-dd HH:mm:ss.fff} {1}", DateTime.Now, text);
            }
        }

        public static void WriteLine(string format, params object[] args) {
            WriteLine(string.Format(format, args), LogLevel.Debug);
        }

        public static void Dispose() {
            writer?.Dispose();
            writer = null;
        }
    }
}

using System;
using System.IO;
using N90.Service.Models;

namespace N90.Shared.Services
{
    /// <summary>
    /// Writes timestamped lines to the console and appends them to a log file beside setting.json,
    /// since a service has no console.
    /// </summary>
    public static class Logger
    {
        private static readonly string LogPath = Path.Combine(
            Path.GetDirectoryName(ServiceAppSettings.GetSettingsPath())!, "service.log");
        private static readonly object LogLock = new object();

        public static void LogInfo(string message) => Log("INFO", message);

        public static void LogError(string message) => Log("ERROR", message);

        public static void LogDebug(string message) => Log("DEBUG", message);

        private static void Log(string level, string message)
        {
            var line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{level}] {message}";
            lock (LogLock)
            {
                Console.WriteLine(line);
                try
                {
                    File.AppendAllText(LogPath, line + Environment.NewLine);
                }
                catch (IOException)
                {
                    // The console line stands; a busy log file must not stop the service.
                }
            }
        }
    }
}

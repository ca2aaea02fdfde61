using System;
using System.Runtime.CompilerServices;

namespace N90.Shared.Services
{
    public static class LoggerExtensions
    {
        public static void LogHidCommunication(string operation, string details, bool success)
        {
            var line = $"HID {operation} {(success ? "succeeded" : "failed")}: {details}";
            if (success)
            {
                Logger.LogInfo(line);
            }
            else
            {
                Logger.LogError(line);
            }
        }

        /// <summary>
        /// Logs the message, the exception's message and the name of the method that caught it.
        /// </summary>
        public static void LogExceptionWithCaller(this Exception ex, string message, [CallerMemberName] string caller = "")
        {
            Logger.LogError($"{message}: {ex.Message} (in {caller})");
        }
    }
}

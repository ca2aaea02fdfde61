using Microsoft.Win32;

namespace N90.Shared.Services
{
    public class LanguageService
    {
        private readonly RegistryKey registryKey = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\SystemMonitor");

        /// <summary>
        /// The "Language" value, read on each call; "zh-CN" when it was never set.
        /// </summary>
        public string LoadLanguageSetting()
        {
            return registryKey.GetValue("Language", "zh-CN") as string ?? "zh-CN";
        }
    }
}

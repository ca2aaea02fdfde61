/*
 * Stores and restores which hardware readings are shown, plus one custom text, as named values
 * under a key in the local-machine registry. The key is opened or created once in the constructor
 * and shared by both methods. Save writes each show flag as the integer 1 or 0, and Load reads the
 * same names back into the given HardwareData, so the two methods must keep using matching names.
 * Names missing from the registry load as shown, and the custom text loads as empty. Errors in
 * either method are written to the console instead of being thrown.
 */
using System;
using Microsoft.Win32;
using N90.Shared;

namespace N90.Service
{
    public class HardwareDisplayService
    {
        /// <summary>
        /// Held open for the lifetime of the service and used by both Save and Load.
        /// </summary>
        private readonly RegistryKey registryKey;

        public HardwareDisplayService()
        {
            // CreateSubKey opens the key if it exists and creates it otherwise; writing under
            // LocalMachine normally needs administrator rights, so a failure surfaces here in the
            // constructor, not in the catch blocks below.
            registryKey = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\SystemMonitor\HardwareDisplay");
        }

        public void SaveHardwareDisplayState(HardwareData hardwareData)
        {
            try
            {
                // Each entry stores 1 unless show is false, so Load's Convert.ToBoolean turns it
                // back into the same flag.
                registryKey.SetValue("Date", hardwareData.Date.show != false ? 1 : 0);
                registryKey.SetValue("Time", hardwareData.Time.show != false ? 1 : 0);
                registryKey.SetValue("Weekday", hardwareData.Weekday.show != false ? 1 : 0);
                registryKey.SetValue("CPUTemperature", hardwareData.CPUTemperature.show != false ? 1 : 0);
                registryKey.SetValue("CPUUsage", hardwareData.CPUUsage.show != false ? 1 : 0);
                registryKey.SetValue("CPUPower", hardwareData.CPUPower.show != false ? 1 : 0);
                registryKey.SetValue("CPUFanSpeed", hardwareData.CPUFanSpeed.show != false ? 1 : 0);
                registryKey.SetValue("CPUModel", hardwareData.CPUModel.show != false ? 1 : 0);
                registryKey.SetValue("GPUTemperature", hardwareData.GPUTemperature.show != false ? 1 : 0);
                registryKey.SetValue("GPUMemoryUsage", hardwareData.GPUMemoryUsage.show != false ? 1 : 0);
                registryKey.SetValue("GPUPower", hardwareData.GPUPower.show != false ? 1 : 0);
                registryKey.SetValue("GPUModel", hardwareData.GPUModel.show != false ? 1 : 0);
                registryKey.SetValue("RAMUsage", hardwareData.RAMUsage.show != false ? 1 : 0);
                registryKey.SetValue("AvailableRAM", hardwareData.AvailableRAM.show != false ? 1 : 0);
                registryKey.SetValue("CaseFan1Speed", hardwareData.CaseFan1Speed.show != false ? 1 : 0);
                registryKey.SetValue("CaseFan2Speed", hardwareData.CaseFan2Speed.show != false ? 1 : 0);
                registryKey.SetValue("HDDTemperature", hardwareData.HDDTemperature.show != false ? 1 : 0);
                registryKey.SetValue("HDDUsage", hardwareData.HDDUsage.show != false ? 1 : 0);
                registryKey.SetValue("UploadSpeed", hardwareData.UploadSpeed.show != false ? 1 : 0);
                registryKey.SetValue("DownloadSpeed", hardwareData.DownloadSpeed.show != false ? 1 : 0);
                registryKey.SetValue("CustomString", hardwareData.CustomString.show != false ? 1 : 0);
                // A null custom text is saved as an empty string, because the registry cannot
                // store a null value.
                registryKey.SetValue("CustomStringValue", hardwareData.CustomString.value ?? "");
            }
            catch (Exception ex)
            {
                // The writes are not undone on failure, so any values already set before an
                // exception stay in the registry.
                Console.WriteLine($"Error saving hardware display state: {ex.Message}");
            }
        }

        public void LoadHardwareDisplayState(HardwareData hardwareData)
        {
            try
            {
                // A missing name falls back to 1, so a fresh key shows every reading; for example,
                // with Date stored as 0 and Time absent, Date.show becomes false and Time.show
                // becomes true.
                hardwareData.Date.show = Convert.ToBoolean(registryKey.GetValue("Date", 1));
                hardwareData.Time.show = Convert.ToBoolean(registryKey.GetValue("Time", 1));
                hardwareData.Weekday.show = Convert.ToBoolean(registryKey.GetValue("Weekday", 1));
                hardwareData.CPUTemperature.show = Convert.ToBoolean(registryKey.GetValue("CPUTemperature", 1));
                hardwareData.CPUUsage.show = Convert.ToBoolean(registryKey.GetValue("CPUUsage", 1));
                hardwareData.CPUPower.show = Convert.ToBoolean(registryKey.GetValue("CPUPower", 1));
                hardwareData.CPUFanSpeed.show = Convert.ToBoolean(registryKey.GetValue("CPUFanSpeed", 1));
                hardwareData.CPUModel.show = Convert.ToBoolean(registryKey.GetValue("CPUModel", 1));
                hardwareData.GPUTemperature.show = Convert.ToBoolean(registryKey.GetValue("GPUTemperature", 1));
                hardwareData.GPUMemoryUsage.show = Convert.ToBoolean(registryKey.GetValue("GPUMemoryUsage", 1));
                hardwareData.GPUPower.show = Convert.ToBoolean(registryKey.GetValue("GPUPower", 1));
                hardwareData.GPUModel.show = Convert.ToBoolean(registryKey.GetValue("GPUModel", 1));
                hardwareData.RAMUsage.show = Convert.ToBoolean(registryKey.GetValue("RAMUsage", 1));
                hardwareData.AvailableRAM.show = Convert.ToBoolean(registryKey.GetValue("AvailableRAM", 1));
                hardwareData.CaseFan1Speed.show = Convert.ToBoolean(registryKey.GetValue("CaseFan1Speed", 1));
                hardwareData.CaseFan2Speed.show = Convert.ToBoolean(registryKey.GetValue("CaseFan2Speed", 1));
                hardwareData.HDDTemperature.show = Convert.ToBoolean(registryKey.GetValue("HDDTemperature", 1));
                hardwareData.HDDUsage.show = Convert.ToBoolean(registryKey.GetValue("HDDUsage", 1));
                hardwareData.UploadSpeed.show = Convert.ToBoolean(registryKey.GetValue("UploadSpeed", 1));
                hardwareData.DownloadSpeed.show = Convert.ToBoolean(registryKey.GetValue("DownloadSpeed", 1));
                hardwareData.CustomString.show = Convert.ToBoolean(registryKey.GetValue("CustomString", 1));
                // The "as string" cast yields null if this name holds a value that is not text.
                hardwareData.CustomString.value = registryKey.GetValue("CustomStringValue", "") as string;
            }
            catch (Exception ex)
            {
                // Fields read before an exception keep their new values, and the rest keep
                // whatever they held before the call.
                Console.WriteLine($"Error loading hardware display state: {ex.Message}");
            }
        }
    }
}

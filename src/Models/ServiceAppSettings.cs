/*
 * Loads the service's persisted settings from a JSON file in the machine-wide application data
 * folder, and falls back to a fresh instance with property defaults. The file path is worked out
 * once, when the class is first used, and that step also makes sure the folder exists. Load reads
 * and deserializes the file with a camelCase naming policy. A missing file, a null result or any
 * exception all lead to the default instance. GetSensorSettings turns the non-empty selection
 * strings into a dictionary keyed by their JSON names.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.IO;
using System.Linq;
using System.Text.Json.Serialization;
using N90.Shared.Services;

namespace N90.Service.Models
{
    public class ServiceAppSettings
    {
        // File path for persistence
        private static readonly string SettingsPath = GetSettingsFilePath();

        private static string GetSettingsFilePath()
        {
            string folder = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                "BELVILIX", "N90");
            // Creates any missing intermediate folders and does nothing if the folder already
            // exists, so it is safe to repeat.
            Directory.CreateDirectory(folder);
            return Path.Combine(folder, "setting.json");
        }

        public static string GetSettingsPath()
        {
            return SettingsPath;
        }

        public static ServiceAppSettings Load()
        {
            try
            {
                Logger.LogInfo($"Loading ServiceAppSettings from: {SettingsPath}");
                Logger.LogInfo($"File exists: {File.Exists(SettingsPath)}");
                
                if (File.Exists(SettingsPath))
                {
                    var json = File.ReadAllText(SettingsPath);
                    Logger.LogInfo($"JSON content length: {json.Length}");
                    
                    // With camelCase naming, properties that lack JsonPropertyName map to names
                    // such as "autoLaunch". Matching is case-sensitive by default, and any
                    // property missing from the JSON keeps its initializer value.
                    var options = new JsonSerializerOptions 
                    { 
                        WriteIndented = true,
                        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
                    };
                    
                    // A file holding the literal null yields null here. Malformed JSON throws, and
                    // the catch below handles it.
                    var settings = JsonSerializer.Deserialize<ServiceAppSettings>(json, options);
                    if (settings != null)
                    {
                        Logger.LogInfo($"Successfully loaded settings - GPU: '{settings.SelectedGpuSensor}', CPU Temp: '{settings.SelectedCpuTempSensor}'");
                        return settings;
                    }
                    else
                    {
                        Logger.LogInfo("Deserialized settings is null");
                    }
                }
                else
                {
                    Logger.LogInfo("Settings file does not exist, returning default settings");
                }
            }
            catch (Exception ex)
            {
                // IO, access and parse errors all end here, and only the message is logged before
                // the defaults are returned.
                Logger.LogInfo($"Error loading app settings: {ex.Message}");
            }

            Logger.LogInfo("Returning new default ServiceAppSettings");
            // The defaults are AutoLaunch true, DelayedStart 12, all three auto-detect flags true,
            // the other flags false and every selection empty.
            return new ServiceAppSettings();
        }


        /// <summary>
        /// Get sensor settings as dictionary
        /// </summary>
        public Dictionary<string, string> GetSensorSettings()
        {
            // Only non-empty values become entries, so a settings object with just a GPU sensor
            // set gives a one-entry dictionary {"selectedGpuSensor": value}. The keys cover the
            // network interface and eight sensor selections and match their JSON property names.
            var settings = new Dictionary<string, string>();
            
            if (!string.IsNullOrEmpty(SelectedNetworkInterface))
                settings["selectedNetworkInterface"] = SelectedNetworkInterface;
            if (!string.IsNullOrEmpty(SelectedGpuSensor))
                settings["selectedGpuSensor"] = SelectedGpuSensor;
            if (!string.IsNullOrEmpty(SelectedCpuTempSensor))
                settings["selectedCpuTempSensor"] = SelectedCpuTempSensor;
            if (!string.IsNullOrEmpty(SelectedCpuVoltageSensor))
                settings["selectedCpuVoltageSensor"] = SelectedCpuVoltageSensor;
            if (!string.IsNullOrEmpty(SelectedCpuUsageSensor))
                settings["selectedCpuUsageSensor"] = SelectedCpuUsageSensor;
            if (!string.IsNullOrEmpty(SelectedCpuFanSensor))
                settings["selectedCpuFanSensor"] = SelectedCpuFanSensor;
            if (!string.IsNullOrEmpty(SelectedPumpFanSensor))
                settings["selectedPumpFanSensor"] = SelectedPumpFanSensor;
            if (!string.IsNullOrEmpty(SelectedCaseFan1Sensor))
                settings["selectedCaseFan1Sensor"] = SelectedCaseFan1Sensor;
            if (!string.IsNullOrEmpty(SelectedCaseFan2Sensor))
                settings["selectedCaseFan2Sensor"] = SelectedCaseFan2Sensor;
                
            return settings;
        }

        // 基本設定
        public bool AutoLaunch { get; set; } = true;
        public int DelayedStart { get; set; } = 12;
        public bool DisableUpdating { get; set; } = false;
        public bool ShowMessageBox { get; set; } = false;
        public bool Fahrenheit { get; set; } = false;
        public bool CompatibilityMode { get; set; } = false;

        // 自動檢測設定
        public bool AutoDetectCpu { get; set; } = true;
        public bool AutoDetectGpu { get; set; } = true;
        public bool AutoDetectMemory { get; set; } = true;

        // 手動選擇的網路介面 (JSON persistence)
        [JsonPropertyName("selectedNetworkInterface")]
        public string SelectedNetworkInterface { get; set; } = string.Empty;

        // 選中的顯卡感測器 (序號) (JSON persistence) 
        [JsonPropertyName("selectedGpuSensor")]
        public string SelectedGpuSensor { get; set; } = string.Empty;

        // 選中的CPU感測器 (JSON persistence)
        [JsonPropertyName("selectedCpuTempSensor")]
        public string SelectedCpuTempSensor { get; set; } = string.Empty;

        // 選中的CPU電壓感測器 (JSON persistence)
        [JsonPropertyName("selectedCpuVoltageSensor")]
        public string SelectedCpuVoltageSensor { get; set; } = string.Empty;

        // 選中的CPU使用率感測器 (JSON persistence)
        [JsonPropertyName("selectedCpuUsageSensor")]
        public string SelectedCpuUsageSensor { get; set; } = string.Empty;

        // 選中的風扇感測器 (JSON persistence)
        [JsonPropertyName("selectedCpuFanSensor")]
        public string SelectedCpuFanSensor { get; set; } = string.Empty;

        /// <summary>
        /// The pump and case fan selections have no leading comment, but they are persisted and
        /// exported under the same keys that GetSensorSettings uses.
        /// </summary>
        [JsonPropertyName("selectedPumpFanSensor")]
        public string SelectedPumpFanSensor { get; set; } = string.Empty;

        [JsonPropertyName("selectedCaseFan1Sensor")]
        public string SelectedCaseFan1Sensor { get; set; } = string.Empty;

        [JsonPropertyName("selectedCaseFan2Sensor")]
        public string SelectedCaseFan2Sensor { get; set; } = string.Empty;

        // 選中的硬碟感測器 (JSON persistence)
        [JsonPropertyName("selectedHddSensor")]
        public string SelectedHddSensor { get; set; } = string.Empty;

        // 其他資訊
        public DateTime LastSaved { get; set; } = DateTime.Now;
    }
}

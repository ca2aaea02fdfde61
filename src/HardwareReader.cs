/*
 * Reads sensor values from LibreHardwareMonitor's Computer and writes them into a HardwareData
 * object. Sensors are picked either by the user's saved selections or by name and position rules.
 * Each ReadHardwareData call refreshes the hardware tree and, on the first successful pass,
 * indexes every sensor into _availableSensors under keys shaped "hardware_SensorType_name". It
 * then copies the configured GPU and fan sensors from that index and walks the hardware list
 * again, sending each device to a per-type Process method that overwrites fields of the same data
 * object. The selection rules read _appSettings, which ReloadConfiguration replaces, while the
 * Extract, Print and Summary helpers only build text for logging.
 */
using LibreHardwareMonitor.Hardware;
using System.Diagnostics;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using N90.Service.Utils;
using N90.Shared;
using N90.Service.Models;
using N90.Shared.Services;

namespace N90.Service
{
    public class HardwareReader
    {
        /// <summary>
        /// The LibreHardwareMonitor root object. It is opened in InitializeComputer and closed in
        /// Close, and its Hardware list is what every read and discovery pass walks.
        /// </summary>
        private readonly Computer computer;
        /// <summary>
        /// Passed to computer.Accept at the start of each ReadHardwareData call.
        /// </summary>
        private readonly UpdateVisitor updateVisitor;
        /// <summary>
        /// Incremented once per ReadHardwareData call.
        /// </summary>
        private int _readCount = 0;
        /// <summary>
        /// Holds the sensor and device selections. It is loaded in the constructor and replaced as
        /// a whole by ReloadConfiguration, so the selection rules see whichever settings were
        /// loaded most recently.
        /// </summary>
        private ServiceAppSettings _appSettings;
        /// <summary>
        /// Set only after DiscoverAllSensors finishes without an exception, so a failed discovery
        /// is tried again on the next read.
        /// </summary>
        private bool _sensorsDiscovered = false;
        /// <summary>
        /// Index of discovered sensors keyed "hardware_SensorType_name"; sub-hardware keys use
        /// "parent_child_SensorType_name". ReadSensorValue and the FindFirst helpers look sensors
        /// up here. The index holds ISensor references, so a lookup gives the sensor's Value from
        /// its latest update rather than a copy taken at discovery.
        /// </summary>
        private Dictionary<string, ISensor> _availableSensors = new Dictionary<string, ISensor>();


        /// <summary>
        /// Settings are loaded before the hardware is opened. An exception from InitializeComputer
        /// is rethrown, so construction fails rather than leaving a reader with an unopened
        /// Computer.
        /// </summary>
        public HardwareReader()
        {
            computer = new Computer();
            updateVisitor = new UpdateVisitor();
            _appSettings = ServiceAppSettings.Load();
            InitializeComputer();
            Logger.LogInfo("HardwareReader initialized successfully");
        }

        /// <summary>
        /// Opens the Computer and then turns on the CPU, GPU, memory, motherboard, storage and
        /// network groups. Any failure is logged with caller info and rethrown to the constructor.
        /// </summary>
        private void InitializeComputer()
        {
            try
            {
                computer.Open();

                // Enable all monitoring categories
                computer.IsCpuEnabled = true;
                computer.IsGpuEnabled = true;
                computer.IsMemoryEnabled = true;
                computer.IsMotherboardEnabled = true;
                computer.IsStorageEnabled = true;
                computer.IsNetworkEnabled = true;
            }
            catch (Exception ex)
            {
                ex.LogExceptionWithCaller("Failed to initialize hardware monitoring");
                throw;
            }
        }

        /// <summary>
        /// Fills the caller's data object in place and returns that same instance. Each field ends
        /// up holding whatever sensor the rules matched last. In accumulate mode, network speeds
        /// are added to the values already present, so the caller should pass data with those
        /// fields reset for each read. Temperatures are converted to Fahrenheit when useFahrenheit
        /// is true; other units are left as read.
        /// </summary>
        public HardwareData ReadHardwareData(HardwareData data, bool useFahrenheit = false)
        {
            // 每次更新时都检查新的GPU硬件，确保检测到外置显卡
            computer.Accept(updateVisitor);

            // 只在第一次或者需要重新发现传感器时才发现
            if (!_sensorsDiscovered)
            {
                // Runs only until it first succeeds; after that the flag makes later calls skip
                // it, so the key index keeps the sensors found on that first successful pass.
                DiscoverAllSensors();
            }

            _readCount++;

            // 读取用户配置的传感器数据
            ReadConfiguredSensors(data, useFahrenheit);

            // The configured GPU and fan values were written just above. This loop runs
            // afterwards, so any Process method whose rules match a sensor overwrites those fields
            // with its own pick.
            foreach (var hardware in computer.Hardware)
            {
                // Refreshes this device's sensor values before its Process method reads them.
                hardware.Update();

                // Only the listed hardware types are handled and any other type is skipped.
                // SuperIO chips nested under a motherboard are reached through ProcessMainboard,
                // while a top-level SuperIO entry is handled by its own case here.
                switch (hardware.HardwareType)
                {
                    case HardwareType.Cpu:
                        ProcessCPU(hardware, data, useFahrenheit);
                        break;
                    case HardwareType.GpuNvidia:
                    case HardwareType.GpuAmd:
                    case HardwareType.GpuIntel:
                        ProcessGPU(hardware, data, useFahrenheit);
                        break;
                    case HardwareType.Memory:
                        ProcessRAM(hardware, data);
                        break;
                    case HardwareType.Motherboard:
                        ProcessMainboard(hardware, data, useFahrenheit);
                        break;
                    case HardwareType.Storage:
                        // 只处理用户选择的硬盘
                        if (ShouldProcessHDD(hardware))
                        {
                            // Storage is read only for the drive whose name equals the saved
                            // selection. With no selection, no drive is read.
                            ProcessHDD(hardware, data, useFahrenheit);
                        }
                        break;
                    case HardwareType.SuperIO:
                        // Process fan sensors from SuperIO controllers
                        ProcessSuperIO(hardware, data);
                        break;
                    case HardwareType.Network:
                        // Process network interface sensors
                        ProcessNetwork(hardware, data);
                        break;
                }

            }
            return data;
        }
        /// <summary>
        /// Refreshes each direct child of a device. Any SuperIO child is passed to ProcessSuperIO
        /// for fan readings; other child types are only updated.
        /// </summary>
        private void ProcessSubHardware(HardwareData data, IHardware[] hardware, bool useFahrenheit = false)
        {
            foreach (var subHardware in hardware)
            {
                subHardware.Update();
                if (subHardware.HardwareType == HardwareType.SuperIO)
                {
                    ProcessSuperIO(subHardware, data);
                }
            }
        }
        /// <summary>
        /// Returns the display suffix for a sensor's type and is paired with FormatSensorValue in
        /// PrintAllSensorDetails. For example, a Temperature formatted as "45.7" becomes "45.7°C",
        /// and a Fan reading becomes "1200 RPM" with a leading space. Factor and unlisted types get
        /// no suffix.
        /// </summary>
        private string GetSensorUnit(ISensor sensor)
        {
            return sensor.SensorType switch
            {
                SensorType.Voltage => " V",
                SensorType.Clock => " MHz",
                SensorType.Temperature => "°C",
                SensorType.Load => "%",
                SensorType.Fan => " RPM",
                SensorType.Flow => " L/h",
                SensorType.Control => "%",
                SensorType.Level => "%",
                SensorType.Factor => "",
                SensorType.Power => " W",
                SensorType.Data => " GB",
                SensorType.SmallData => " MB",
                SensorType.Throughput => " MB/s",
                SensorType.Energy => " Wh",
                SensorType.Current => " A",
                SensorType.TimeSpan => " s",
                SensorType.Noise => " dB",
                _ => ""
            };
        }

        /// <summary>
        /// Logs a header with the device name and type, then the pairs from ExtractKeyHardwareData,
        /// then repeats depth-first for each sub-device. Exceptions are caught per call, so a
        /// failure inside one sub-device ends only that sub-device's output and its siblings still
        /// print.
        /// </summary>
        private void PrintHardwareInfo(IHardware hardware)
        {
            try
            {
                // Print hardware header with type
                Logger.LogInfo($"=== {hardware.Name} ({hardware.HardwareType}) ===");

                // Print sensor data
                Dictionary<string, string> sensorData = ExtractKeyHardwareData(hardware);
                foreach (var item in sensorData)
                {
                    Logger.LogInfo($"  {item.Key}: {item.Value}");
                }
                // Process sub-hardware recursively
                if ((hardware.SubHardware?.Count() ?? 0) > 0)
                {
                    foreach (var subHardware in hardware.SubHardware)
                    {
                        PrintHardwareInfo(subHardware);
                    }
                }

            }
            catch (Exception ex)
            {
                ex.LogExceptionWithCaller($"Error printing hardware info for {hardware.Name}");
            }
        }
        /// <summary>
        /// Formats the raw reading with a per-type number of decimals and returns "N/A" when the
        /// sensor has no value. For example, a Voltage of 1.23456 becomes "1.235" and a Clock of
        /// 3599.6 becomes "3600". An unlisted type falls back to two decimals.
        /// </summary>
        private string FormatSensorValue(ISensor sensor)
        {
            if (sensor.Value == null)
                return "N/A";

            float value = sensor.Value.Value;

            return sensor.SensorType switch
            {
                SensorType.Temperature => $"{value:F1}",
                SensorType.Voltage => $"{value:F3}",
                SensorType.Clock => $"{value:F0}",
                SensorType.Load => $"{value:F1}",
                SensorType.Fan => $"{value:F0}",
                SensorType.Flow => $"{value:F2}",
                SensorType.Control => $"{value:F1}",
                SensorType.Level => $"{value:F1}",
                SensorType.Power => $"{value:F2}",
                SensorType.Data => $"{value:F2}",
                SensorType.SmallData => $"{value:F1}",
                SensorType.Throughput => $"{value:F2}",
                SensorType.Energy => $"{value:F2}",
                SensorType.Current => $"{value:F3}",
                SensorType.TimeSpan => $"{value:F0}",
                SensorType.Noise => $"{value:F1}",
                SensorType.Factor => $"{value:F4}",
                _ => $"{value:F2}"
            };
        }

        /// <summary>
        /// Copies the CPU's name into the model field, then scans its sensors once. Each sensor
        /// type has its own selector, and when several sensors pass a selector the last one in
        /// enumeration order wins because each match overwrites the field. GetValueOrDefault means
        /// a selected sensor without a reading writes 0.
        /// </summary>
        private void ProcessCPU(IHardware hardware, HardwareData data, bool useFahrenheit)
        {
            data.CPUModel.value = hardware.Name;
            
            // 使用用户选择的传感器
            var selectedTempSensor = _appSettings.SelectedCpuTempSensor;
            var selectedUsageSensor = _appSettings.SelectedCpuUsageSensor;
            var selectedFanSensor = _appSettings.SelectedCpuFanSensor;
            
            // Counts Fan sensors seen so far on this CPU so the default fan rule can pick by
            // position. It is incremented after the check, so the first fan is checked with 0.
            int fanCount = 0;
            foreach (var sensor in hardware.Sensors)
            {
                switch (sensor.SensorType)
                {
                    case SensorType.Temperature:
                        if (ShouldUseCpuTemperatureSensor(sensor, selectedTempSensor))
                        {
                            if (useFahrenheit)
                            {
                                // For example, a reading of 50°C is stored as 122 here.
                                data.CPUTemperature.value = ConvertToFahrenheit(sensor.Value.GetValueOrDefault());
                            }
                            else
                            {
                                data.CPUTemperature.value = sensor.Value.GetValueOrDefault();
                            }
                        }
                        break;
                    case SensorType.Load:
                        if (ShouldUseCpuUsageSensor(sensor, selectedUsageSensor))
                        {
                            data.CPUUsage.value = sensor.Value.GetValueOrDefault();
                        }
                        break;
                    case SensorType.Fan:
                        if (ShouldUseCpuFanSensor(sensor, selectedFanSensor, fanCount))
                        {
                            data.CPUFanSpeed.value = sensor.Value.GetValueOrDefault();
                        }
                        fanCount++;
                        break;
                    case SensorType.Power:
                        // The voltage selection names a Voltage sensor, so the Power sensor
                        // takes the default pick.
                        if (ShouldUseCpuVoltageSensor(sensor, string.Empty))
                        {
                            // With an empty selection the check is a plain case-sensitive name
                            // test for "Package", so every Power sensor whose name contains it is
                            // written and the last one stays.
                            data.CPUPower.value = sensor.Value.GetValueOrDefault();
                        }
                        break;
                }
            }
        }


        /// <summary>
        /// With a saved selection, the key is reduced to its last segment and matched as a
        /// case-insensitive substring, so a selection ending in "Core #1" also matches a sensor
        /// named "Core #10". Without a selection, any sensor whose name contains "Package"
        /// (case-sensitive) is accepted. If the device has no such sensor, only its first
        /// Temperature sensor is accepted.
        /// </summary>
        private bool ShouldUseCpuTemperatureSensor(ISensor sensor, string selectedSensor)
        {
            // If no sensor is explicitly selected, use default logic
            if (!string.IsNullOrEmpty(selectedSensor))
            {
                // Extract sensor name from the unique key
                var cleanSensorName = ExtractSensorNameFromKey(selectedSensor);
                // Check if this sensor matches the user's selection
                return sensor.Name.Contains(cleanSensorName, StringComparison.OrdinalIgnoreCase);
            }

            // Default behavior: Use Package or, on a CPU without one, the first temperature sensor
            var temperatures = sensor.Hardware.Sensors.Where(s => s.SensorType == SensorType.Temperature);
            return sensor.Name.Contains("Package") || (!temperatures.Any(s => s.Name.Contains("Package")) && temperatures.First() == sensor);
        }

        /// <summary>
        /// Uses the same selection match as the temperature rule. The default accepts any Load
        /// sensor whose name contains "Total", matched case-sensitively, so other load sensors pass
        /// only if they carry that word.
        /// </summary>
        private bool ShouldUseCpuUsageSensor(ISensor sensor, string selectedSensor)
        {
            // If no sensor is explicitly selected, use default logic
            if (!string.IsNullOrEmpty(selectedSensor))
            {
                // Extract sensor name from the unique key
                var cleanSensorName = ExtractSensorNameFromKey(selectedSensor);
                // Check if this sensor matches the user's selection
                return sensor.Name.Contains(cleanSensorName, StringComparison.OrdinalIgnoreCase);
            }

            // Default behavior: Use CPU Total or first load sensor
            return sensor.Name.Contains("Total");
        }

        /// <summary>
        /// Uses the same selection match as the other CPU rules, and the default accepts names
        /// containing "Package". ProcessCPU calls it for Power sensors with an empty selection, so
        /// only the default branch runs there.
        /// </summary>
        private bool ShouldUseCpuVoltageSensor(ISensor sensor, string selectedSensor)
        {
            // If no sensor is explicitly selected, use default logic
            if (!string.IsNullOrEmpty(selectedSensor))
            {
                // Extract sensor name from the unique key
                var cleanSensorName = ExtractSensorNameFromKey(selectedSensor);
                // Check if this sensor matches the user's selection
                return sensor.Name.Contains(cleanSensorName, StringComparison.OrdinalIgnoreCase);
            }

            // Default behavior: Use CPU Package or first voltage sensor
            return sensor.Name.Contains("Package");
        }

        /// <summary>
        /// Shared by ProcessCPU and ProcessSuperIO. A saved selection is matched by its last key
        /// segment as a substring, ignoring fanCount. Without one, only the fan at zero-based
        /// position 1 in the caller's count is accepted. For example, with fans A, B and C on one
        /// chip, B is picked because it is checked while fanCount is 1.
        /// </summary>
        private bool ShouldUseCpuFanSensor(ISensor sensor, string selectedSensor, int fanCount)
        {
            // If no sensor is explicitly selected, use default logic
            if (!string.IsNullOrEmpty(selectedSensor))
            {
                // Extract sensor name from the unique key
                var cleanSensorName = ExtractSensorNameFromKey(selectedSensor);
                // Check if this sensor matches the user's selection
                return sensor.Name.Contains(cleanSensorName, StringComparison.OrdinalIgnoreCase);
            }

            // Default behavior: Use first fan sensor for CPU (fan count starts from previous sensors)
            return fanCount == 1; // First fan sensor
        }

        /// <summary>
        /// Turns a key built by ProcessSensors back into a sensor name by splitting on '_' and
        /// keeping the last piece when there are at least three pieces. For example, "Chip_Fan_Fan
        /// #2" yields "Fan #2". A value with fewer than three pieces, such as a bare sensor name,
        /// is returned unchanged. A sensor name that itself contains '_' keeps only the text after
        /// its last underscore.
        /// </summary>
        private string ExtractSensorNameFromKey(string sensorKey)
        {
            if (string.IsNullOrEmpty(sensorKey))
                return string.Empty;

            var parts = sensorKey.Split('_');
            if (parts.Length >= 3)
            {
                // Return the last part which should be the actual sensor name
                return parts[parts.Length - 1];
            }
            return sensorKey;
        }

        /// <summary>
        /// Applies the CPU fan rule and both case fan rules to every Fan sensor of one SuperIO
        /// chip, so one sensor can feed several fields if it matches more than one rule. With no
        /// selections, positions 1, 2 and 3 become the CPU fan, case fan 1 and case fan 2, and
        /// position 0 is not used. For example, fans at 800, 1200, 900 and 700 RPM give 1200, 900
        /// and 700.
        /// </summary>
        private void ProcessSuperIO(IHardware hardware, HardwareData data)
        {

            // 使用用户选择的传感器
            var selectedCpuFanSensor = _appSettings.SelectedCpuFanSensor;
            var selectedCaseFan1Sensor = _appSettings.SelectedCaseFan1Sensor;
            var selectedCaseFan2Sensor = _appSettings.SelectedCaseFan2Sensor;

            // Zero-based position among Fan sensors on this chip only. It restarts at 0 for each
            // chip, and non-fan sensors do not advance it.
            int fanCount = 0;
            foreach (var sensor in hardware.Sensors)
            {
                if (sensor.SensorType == SensorType.Fan)
                {
                    if (ShouldUseCpuFanSensor(sensor, selectedCpuFanSensor, fanCount))
                    {
                        data.CPUFanSpeed.value = sensor.Value.GetValueOrDefault(); // CPU Fan
                    }
                    if (ShouldUseCaseFan1Sensor(sensor, selectedCaseFan1Sensor, fanCount))
                    {

                        data.CaseFan1Speed.value = sensor.Value.GetValueOrDefault(); // Case Fan 1
                    }
                    if (ShouldUseCaseFan2Sensor(sensor, selectedCaseFan2Sensor, fanCount))
                    {
                        data.CaseFan2Speed.value = sensor.Value.GetValueOrDefault(); // Case Fan 2
                    }
                    fanCount++;
                }
            }
        }

        /// <summary>
        /// Filters interfaces by the saved selection, then hands each Throughput sensor of a kept
        /// interface to ProcessNetworkThroughputSensor. The selection is a case-insensitive
        /// substring of the interface name, so more than one interface can match; if several do,
        /// the last one read sets the speeds. With no selection, every interface is kept and their
        /// speeds are summed.
        /// </summary>
        private void ProcessNetwork(IHardware hardware, HardwareData data)
        {

            // 检查是否需要处理此网卡的数据
            var selectedInterface = _appSettings.SelectedNetworkInterface;

            // 如果用户选择了特定网卡，只处理该网卡
            // 如果没有选择，则处理所有网卡（累加数据）
            bool shouldProcess = false;

            if (string.IsNullOrEmpty(selectedInterface))
            {
                // 没有选择网卡，处理所有网卡
                shouldProcess = true;
            }
            else
            {
                // 检查当前网卡是否匹配用户选择
                if (hardware.Name.Contains(selectedInterface, StringComparison.OrdinalIgnoreCase))
                {
                    shouldProcess = true;
                }
            }

            if (!shouldProcess)
            {
                return;
            }


            foreach (var sensor in hardware.Sensors)
            {
                switch (sensor.SensorType)
                {
                    case SensorType.Data:
                        // 不再使用总流量数据
                        // 如果没有选择网卡（累加模式），跳过总流量
                        // 如果选择了网卡（单网卡模式），也跳过总流量，只使用吞吐量

                        break;

                    case SensorType.Throughput:
                        // Process throughput sensors
                        ProcessNetworkThroughputSensor(sensor, data);
                        break;
                }
            }
        }

        /// <summary>
        /// Converts bytes per second to kilobytes per second by dividing by 1024, so 2048 B/s
        /// becomes 2.0 and a missing reading becomes 0. Direction comes from case-sensitive name
        /// words: Upload, Sent or Tx mean upload, and Download, Received or Rx mean download. Names
        /// with none of these fall back to their position among the device's Throughput sensors. In
        /// accumulate mode, two interfaces downloading 2048 and 1024 B/s give 3.0; in
        /// single-interface mode the value replaces the field.
        /// </summary>
        private void ProcessNetworkThroughputSensor(ISensor sensor, HardwareData data)
        {

            // 将B/s转换为KB/s
            var speedKB = (sensor.Value ?? 0) / 1024.0;

            // Check if sensor name contains upload/download keywords
            if (sensor.Name.Contains("Upload") || sensor.Name.Contains("Sent") || sensor.Name.Contains("Tx"))
            {
                // 如果没有选择网卡，累加所有网卡的上传速度
                // 如果选择了网卡，只显示该网卡的数据
                if (string.IsNullOrEmpty(_appSettings.SelectedNetworkInterface))
                {
                    data.UploadSpeed.value += speedKB;
                }
                else
                {
                    // 单网卡模式：直接设置速度
                    data.UploadSpeed.value = speedKB;
                }
            }
            else if (sensor.Name.Contains("Download") || sensor.Name.Contains("Received") || sensor.Name.Contains("Rx"))
            {
                // 如果没有选择网卡，累加所有网卡的下载速度
                // 如果选择了网卡，只显示该网卡的数据
                if (string.IsNullOrEmpty(_appSettings.SelectedNetworkInterface))
                {
                    data.DownloadSpeed.value += speedKB;
                }
                else
                {
                    // 单网卡模式：直接设置速度
                    data.DownloadSpeed.value = speedKB;
                }
            }
            else
            {
                // For generic throughput sensors, assume first is download, second is upload
                var throughputSensors = sensor.Hardware.Sensors
                    .Where(s => s.SensorType == SensorType.Throughput)
                    .ToList();
                // Position of this sensor among its device's Throughput sensors. Index 0 is
                // treated as download and 1 as upload; any later index, or -1, is ignored.
                var index = throughputSensors.IndexOf(sensor);

                if (index == 0)
                {
                    // 第一个吞吐量传感器，默认为下载
                    if (string.IsNullOrEmpty(_appSettings.SelectedNetworkInterface))
                    {
                        data.DownloadSpeed.value += speedKB;
                    }
                    else
                    {
                        // 单网卡模式：直接设置速度
                        data.DownloadSpeed.value = speedKB;
                    }
                }
                else if (index == 1)
                {
                    // 第二个吞吐量传感器，默认为上传
                    if (string.IsNullOrEmpty(_appSettings.SelectedNetworkInterface))
                    {
                        data.UploadSpeed.value += speedKB;
                    }
                    else
                    {
                        // 单网卡模式：直接设置速度
                        data.UploadSpeed.value = speedKB;
                    }
                }
            }
        }

        /// <summary>
        /// 处理GPU硬件数据
        /// </summary>
        private void ProcessGPU(IHardware hardware, HardwareData data, bool useFahrenheit)
        {

            // Logs the device name on every read. With no saved GPU, only the first GPU reached in
            // a read is used: once it writes its name into GPUModel, later GPUs see a non-empty
            // model and are skipped. This relies on the caller passing data whose GPUModel is
            // null, empty or "null". With a selection, names match if equal or if either contains
            // the other, ignoring case; for example, a selection "Graphics" matches a device
            // "Graphics Adapter 2". A device with an empty name matches any selection.
            Logger.LogInfo("ProcessGPU, GPU硬件: " + hardware.Name);

            // 使用用户选择的GPU传感器
            var selectedGpuSensor = _appSettings.SelectedGpuSensor;

            // 严格按照用户选择处理
            bool shouldProcess = false;

            if (string.IsNullOrEmpty(selectedGpuSensor))
            {
                // 没有选择GPU，处理第一个发现的GPU（默认行为）
                if (data.GPUModel.value == null || string.IsNullOrEmpty(data.GPUModel.value) || data.GPUModel.value == "null")
                {
                    shouldProcess = true;
                }
            }
            else
            {
                // 检查当前GPU是否匹配用户选择
                // 支持多种匹配方式：
                // 1. 完全相等
                // 2. 硬件名称包含选择的名称
                // 3. 选择的名称包含硬件名称
                var exactMatch = hardware.Name.Equals(selectedGpuSensor, StringComparison.OrdinalIgnoreCase);
                var hardwareContainsSelected = hardware.Name.Contains(selectedGpuSensor, StringComparison.OrdinalIgnoreCase);
                var selectedContainsHardware = selectedGpuSensor.Contains(hardware.Name, StringComparison.OrdinalIgnoreCase);


                if (exactMatch || hardwareContainsSelected || selectedContainsHardware)
                {
                    shouldProcess = true;
                }
            }
            if (!shouldProcess)
            {
                return;
            }

            data.GPUModel.value = hardware.Name;

            // Every Temperature and Power sensor overwrites its field, so the last one listed on
            // the device wins. Load sensors count only when their name contains "Memory".
            foreach (var sensor in hardware.Sensors)
            {
                switch (sensor.SensorType)
                {
                    case SensorType.Temperature:
                        if (useFahrenheit)
                        {
                            data.GPUTemperature.value = ConvertToFahrenheit(sensor.Value.GetValueOrDefault());
                        }
                        else
                        {
                            data.GPUTemperature.value = sensor.Value.GetValueOrDefault();
                        }
                        break;
                    case SensorType.Load:
                        if (sensor.Name.Contains("Memory"))
                        {
                            data.GPUMemoryUsage.value = sensor.Value.GetValueOrDefault();
                        }
                        break;
                    case SensorType.Power:
                        data.GPUPower.value = sensor.Value.GetValueOrDefault();
                        break;
                }

            }
        }

        /// <summary>
        /// 处理内存硬件数据
        /// </summary>
        private void ProcessRAM(IHardware hardware, HardwareData data)
        {

            // The last Load sensor on the memory device sets RAMUsage. For Data sensors both
            // branches write the same field, so in effect any name containing "Available"
            // (ignoring case) qualifies, and a later such sensor overwrites an earlier one.
            foreach (var sensor in hardware.Sensors)
            {
                switch (sensor.SensorType)
                {
                    case SensorType.Load:
                        data.RAMUsage.value = sensor.Value.GetValueOrDefault();
                        break;
                    case SensorType.Data:
                        // Check for available memory sensor (case insensitive)
                        if (sensor.Name.Equals("Memory Available", StringComparison.OrdinalIgnoreCase))
                        {
                            data.AvailableRAM.value = sensor.Value.GetValueOrDefault();
                        }
                        else if (sensor.Name.Contains("Available", StringComparison.OrdinalIgnoreCase))
                        {
                            data.AvailableRAM.value = sensor.Value.GetValueOrDefault();
                        }

                        break;
                }
            }
        }
        /// <summary>
        /// 处理主板硬件数据
        /// </summary>
        private void ProcessMainboard(IHardware hardware, HardwareData data, bool useFahrenheit)
        {

            // 处理主板子硬件（Super I/O）从而获得风扇数据.
            if (hardware.SubHardware?.Any() == true)
            {
                // SuperIO children are handled first. Their case fan picks are then overwritten if
                // the board's own Fan sensors match the same rules below.
                ProcessSubHardware(data, hardware.SubHardware, useFahrenheit);
            }

            // 使用用户选择的传感器
            var selectedCaseFan1Sensor = _appSettings.SelectedCaseFan1Sensor;
            var selectedCaseFan2Sensor = _appSettings.SelectedCaseFan2Sensor;

            // Counts only the board's own Fan sensors, separately from the counts inside
            // ProcessSuperIO, so the default positions 2 and 3 refer to this list alone.
            int fanCount = 0;
            foreach (var sensor in hardware.Sensors)
            {
                if (sensor.SensorType == SensorType.Fan)
                {
                    if (ShouldUseCaseFan1Sensor(sensor, selectedCaseFan1Sensor, fanCount))
                    {
                        data.CaseFan1Speed.value = sensor.Value.GetValueOrDefault();
                        Logger.LogInfo($"ProcessMainboard, FAN1风扇选中：{selectedCaseFan1Sensor}，值为: {data.CaseFan1Speed.value}");
                    }
                    if (ShouldUseCaseFan2Sensor(sensor, selectedCaseFan2Sensor, fanCount))
                    {
                        data.CaseFan2Speed.value = sensor.Value.GetValueOrDefault();
                        Logger.LogInfo($"ProcessMainboard, FAN2风扇选中：{selectedCaseFan2Sensor}，值为: {data.CaseFan2Speed.value}");
                    }
                    fanCount++;
                }
            }
        }

        /// <summary>
        /// A saved selection matches by its last key segment as a substring. Otherwise only the fan
        /// at zero-based position 2 of the caller's count is accepted, so with fans at positions 0
        /// to 3 the third one feeds case fan 1.
        /// </summary>
        private bool ShouldUseCaseFan1Sensor(ISensor sensor, string selectedSensor, int fanCount)
        {
            // If no sensor is explicitly selected, use default logic
            if (!string.IsNullOrEmpty(selectedSensor))
            {
                // Extract sensor name from the unique key
                var cleanSensorName = ExtractSensorNameFromKey(selectedSensor);
                // Check if this sensor matches the user's selection
                return sensor.Name.Contains(cleanSensorName, StringComparison.OrdinalIgnoreCase);
            }

            // Default behavior: Use case fan 1 (motherboard fan start from previous sensors)
            return fanCount == 2; // Second fan sensor (case fan 1)
        }

        /// <summary>
        /// Follows the same rules as case fan 1, but the default takes zero-based position 3, the
        /// fourth Fan sensor in the caller's list. With three or fewer fans the default never
        /// matches, and the field keeps its previous value.
        /// </summary>
        private bool ShouldUseCaseFan2Sensor(ISensor sensor, string selectedSensor, int fanCount)
        {
            // If no sensor is explicitly selected, use default logic
            if (!string.IsNullOrEmpty(selectedSensor))
            {
                // Extract sensor name from the unique key
                var cleanSensorName = ExtractSensorNameFromKey(selectedSensor);
                // Check if this sensor matches the user's selection
                return sensor.Name.Contains(cleanSensorName, StringComparison.OrdinalIgnoreCase);
            }

            // Default behavior: Use second case fan (motherboard fan start from previous sensors)
            return fanCount == 3; // Third fan sensor (case fan 2)
        }

        /// <summary>
        /// 检查是否应该处理指定的硬盘硬件
        /// </summary>
        private bool ShouldProcessHDD(IHardware hardware)
        {
            try
            {
                // Compares the whole device name to the saved value, ignoring case. Unlike the GPU
                // and network rules there is no substring match, and an empty selection excludes
                // every drive. Any exception is logged and treated as not selected.
                var selectedHddSensor = _appSettings.SelectedHddSensor;

                // 如果没有选择硬盘，跳过处理
                if (string.IsNullOrEmpty(selectedHddSensor))
                {
                    return false;
                }
                
                // 只处理用户选择的硬盘
                return hardware.Name.Equals(selectedHddSensor, StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception ex)
            {
                Logger.LogError("Error checking HDD selection: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Reads one selected drive. Temperatures overwrite each other, so the last Temperature
        /// sensor wins. Usage comes from a sensor named exactly "Used Space" under the Load, Data
        /// or Level types. For any other sensor type, usage comes from names containing "Used
        /// Space" or "Usage", or both "Used" and "%". Whichever qualifying sensor comes last sets
        /// HDDUsage.
        /// </summary>
        private void ProcessHDD(IHardware hardware, HardwareData data, bool useFahrenheit)
        {

            // 由于传入的是单个硬盘硬件，不需要遍历所有存储设备
            // 直接处理当前硬盘硬件的数据

            // 直接处理当前硬盘硬件的传感器
            foreach (var sensor in hardware.Sensors)
            {
                switch (sensor.SensorType)
                {
                    case SensorType.Temperature:
                        if (useFahrenheit)
                        {
                            data.HDDTemperature.value = ConvertToFahrenheit(sensor.Value.GetValueOrDefault());
                        }
                        else
                        {
                            data.HDDTemperature.value = sensor.Value.GetValueOrDefault();
                        }
                        break;
                    case SensorType.Load:
                        // LibreHardwareMonitor提供的Load传感器包括：
                        // - "Total Activity": 总磁盘活动百分比
                        // - "Activity": 当前磁盘活动
                        // - "Used Space": 磁盘空间使用率（这是我们需要的）
                        if (sensor.Name.Equals("Used Space", StringComparison.OrdinalIgnoreCase))
                        {
                            data.HDDUsage.value = sensor.Value.GetValueOrDefault();
                        }
                        break;
                    case SensorType.Data:
                        // 有些存储设备可能使用Data类型的传感器来表示使用量（GB）
                        // 但我们需要的是百分比，应该查找"Used Space"传感器
                        if (sensor.Name.Equals("Used Space", StringComparison.OrdinalIgnoreCase))
                        {
                            data.HDDUsage.value = sensor.Value.GetValueOrDefault();
                        }
                        break;
                    case SensorType.Level:
                        // 某些存储设备可能提供Level类型的传感器来表示存储使用情况（百分比）
                        // 优先选择"Used Space"传感器，这直接反映已使用的存储空间百分比
                        if (sensor.Name.Equals("Used Space", StringComparison.OrdinalIgnoreCase))
                        {
                            data.HDDUsage.value = sensor.Value.GetValueOrDefault();
                        }
                        break;
                    default:
                        // 检查其他可能表示存储使用情况的传感器
                        if (sensor.Name.Contains("Used Space", StringComparison.OrdinalIgnoreCase) ||
                            sensor.Name.Contains("Usage", StringComparison.OrdinalIgnoreCase) ||
                            (sensor.Name.Contains("Used", StringComparison.OrdinalIgnoreCase) && sensor.Name.Contains("%", StringComparison.OrdinalIgnoreCase)))
                        {
                            data.HDDUsage.value = sensor.Value.GetValueOrDefault();
                        }
                        break;
                }
            }
        }

        /// <summary>
        /// Samples the Windows "% Processor Time" counter for all processors twice, one second
        /// apart. The first NextValue of a rate counter has no earlier sample to compare against,
        /// so only the second value is kept. Because the method is async void, it returns to the
        /// caller at the await and cannot be awaited, so CPUUsage is written about a second later,
        /// possibly after a ReadHardwareData pass has set it. The counter is disposed when the
        /// using block ends.
        /// </summary>
        public async void GetCpuUsage(HardwareData hardwareData)
        {
            using (var pc = new PerformanceCounter("Processor", "% Processor Time", "_Total"))
            {
                float value = pc.NextValue();
                await Task.Delay(1000);
                value = pc.NextValue();
                //取出来的值已经是百分值了不用再乘以100
                Console.WriteLine($"任务管理器风格: {value}%");
                hardwareData.CPUUsage.value = value;
            }
        }

        /// <summary>
        /// Logs a comprehensive summary of all discovered hardware and sensors
        /// </summary>
        private void LogHardwareSummary()
        {
            try
            {
                Logger.LogInfo("=== HARDWARE SUMMARY ===");

                // The totals are passed by ref into CountSensorsRecursive, so the recursion over
                // sub-devices adds to the same counters. A sensor counts as valid when it has a
                // value.
                int totalSensors = 0;
                int validSensors = 0;
                var hardwareCounts = new Dictionary<HardwareType, int>();
                var sensorTypeCounts = new Dictionary<SensorType, int>();

                foreach (var hardware in computer.Hardware)
                {
                    // Count hardware types
                    if (!hardwareCounts.ContainsKey(hardware.HardwareType))
                        hardwareCounts[hardware.HardwareType] = 0;
                    hardwareCounts[hardware.HardwareType]++;

                    // Count sensors
                    CountSensorsRecursive(hardware, ref totalSensors, ref validSensors, sensorTypeCounts);
                }

                // Log hardware summary
                Logger.LogInfo($"Hardware Components: {computer.Hardware.Count} total");
                // Hardware types are listed alphabetically by enum name.
                foreach (var hw in hardwareCounts.OrderBy(x => x.Key.ToString()))
                {
                    Logger.LogInfo($"  {hw.Key}: {hw.Value} component(s)");
                }

                // Log sensor summary
                Logger.LogInfo($"Sensors: {validSensors}/{totalSensors} valid");
                // Only the ten sensor types with the most sensors are logged, largest first.
                foreach (var sensorType in sensorTypeCounts.OrderByDescending(x => x.Value).Take(10))
                {
                    Logger.LogInfo($"  {sensorType.Key}: {sensorType.Value} sensor(s)");
                }

                Logger.LogInfo("=== END SUMMARY ===");
            }
            catch (Exception ex)
            {
                ex.LogExceptionWithCaller("Error generating hardware summary");
            }
        }

        /// <summary>
        /// Extracts key data from hardware for display in manual UI
        /// </summary>
        private Dictionary<string, string> ExtractKeyHardwareData(IHardware hardware)
        {
            // Builds display pairs for one device from only the sensors that currently have a
            // value, so a sensor with no reading is never picked. The type-specific helpers use
            // FirstOrDefault, so the first matching sensor in the device's order is shown. If no
            // helper added anything, a "Status" entry reports the count. An exception adds an
            // "Error" entry with its message and keeps any pairs added before it.
            var keyData = new Dictionary<string, string>();

            try
            {
                var sensors = hardware.Sensors?.Where(s => s.Value != null).ToList() ?? new List<ISensor>();

                // Add hardware-specific key data based on type
                switch (hardware.HardwareType)
                {
                    case HardwareType.Cpu:
                        ExtractCpuKeyData(sensors, keyData);
                        break;
                    case HardwareType.GpuNvidia:
                    case HardwareType.GpuAmd:
                    case HardwareType.GpuIntel:
                        ExtractGpuKeyData(sensors, keyData);
                        break;
                    case HardwareType.Memory:
                        ExtractMemoryKeyData(sensors, keyData);
                        break;
                    case HardwareType.Motherboard:
                        ExtractMotherboardKeyData(sensors, keyData);
                        break;
                    case HardwareType.Storage:
                        ExtractStorageKeyData(sensors, keyData);
                        break;
                    case HardwareType.Network:
                        ExtractNetworkKeyData(sensors, keyData);
                        break;
                    default:
                        ExtractGenericKeyData(sensors, keyData);
                        break;
                }

                // Always add basic sensor count info
                if (keyData.Count == 0)
                {
                    keyData["Status"] = $"{sensors.Count} sensors available";
                }
            }
            catch (Exception ex)
            {
                keyData["Error"] = "Failed to extract data: " + ex.Message;
            }

            return keyData;
        }

        /// <summary>
        /// Extracts CPU-specific key data
        /// </summary>
        private void ExtractCpuKeyData(List<ISensor> sensors, Dictionary<string, string> keyData)
        {
            // CPU Package Total Load
            var totalLoad = sensors.FirstOrDefault(s => s.SensorType == SensorType.Load &&
                                                      (s.Name.Contains("Total") || s.Name.Contains("CPU Total")));
            // Each picked value is formatted with its unit; for example, a load of 37.25 is shown
            // as "37.3%". A sensor that is not found simply leaves its entry out.
            if (totalLoad != null)
                keyData["CPU Usage"] = $"{totalLoad.Value:F1}%";

            // CPU Package Temperature
            var packageTemp = sensors.FirstOrDefault(s => s.SensorType == SensorType.Temperature &&
                                                        (s.Name.Contains("Package") || s.Name.Contains("Tctl")));
            // Takes the first Temperature sensor whose name contains either "Package" or "Tctl",
            // matched case-sensitively.
            if (packageTemp != null)
                keyData["CPU Temperature"] = $"{packageTemp.Value:F1}°C";

            // CPU Package Power
            var packagePower = sensors.FirstOrDefault(s => s.SensorType == SensorType.Power &&
                                                        s.Name.Contains("Package"));
            if (packagePower != null)
                keyData["CPU Power"] = $"{packagePower.Value:F1}W";

            // CPU Bus Speed
            var busSpeed = sensors.FirstOrDefault(s => s.SensorType == SensorType.Clock &&
                                                     (s.Name.Contains("Bus Speed") || s.Name.Contains("BCLK")));
            // The bus clock is shown with no decimals, so 100.03 becomes "100 MHz".
            if (busSpeed != null)
                keyData["CPU Base Clock"] = $"{busSpeed.Value:F0} MHz";
        }

        /// <summary>
        /// Extracts GPU-specific key data
        /// </summary>
        private void ExtractGpuKeyData(List<ISensor> sensors, Dictionary<string, string> keyData)
        {
            // GPU Core Load
            var coreLoad = sensors.FirstOrDefault(s => s.SensorType == SensorType.Load &&
                                                      (s.Name.Contains("GPU Core") || s.Name.Contains("GPU")));
            // Any Load sensor whose name contains "GPU" qualifies, so the first such sensor in the
            // device's order is shown as usage.
            if (coreLoad != null)
                keyData["GPU Usage"] = $"{coreLoad.Value:F1}%";

            // GPU Core Temperature
            var coreTemp = sensors.FirstOrDefault(s => s.SensorType == SensorType.Temperature &&
                                                     s.Name.Contains("GPU"));
            if (coreTemp != null)
                keyData["GPU Temperature"] = $"{coreTemp.Value:F1}°C";

            // GPU Power
            var power = sensors.FirstOrDefault(s => s.SensorType == SensorType.Power);
            // The first Power sensor, whatever its name, is shown.
            if (power != null)
                keyData["GPU Power"] = $"{power.Value:F1}W";

            // GPU Memory Usage
            var memoryLoad = sensors.FirstOrDefault(s => s.SensorType == SensorType.Load &&
                                                       s.Name.Contains("Memory"));
            // Memory load is looked up separately, so the same sensor can appear both here and as
            // usage when its name contains both "GPU" and "Memory".
            if (memoryLoad != null)
                keyData["GPU Memory"] = $"{memoryLoad.Value:F1}%";
        }

        /// <summary>
        /// Extracts Memory-specific key data
        /// </summary>
        private void ExtractMemoryKeyData(List<ISensor> sensors, Dictionary<string, string> keyData)
        {
            // Memory Usage
            var memoryLoad = sensors.FirstOrDefault(s => s.SensorType == SensorType.Load);
            // The first Load sensor is taken as memory usage. Data sensors are picked by "Used"
            // and "Available" in their names and shown in GB.
            if (memoryLoad != null)
                keyData["Memory Usage"] = $"{memoryLoad.Value:F1}%";

            // Memory Used
            var memoryUsed = sensors.FirstOrDefault(s => s.SensorType == SensorType.Data && s.Name.Contains("Used"));
            if (memoryUsed != null)
                keyData["Memory Used"] = $"{memoryUsed.Value:F1} GB";

            // Memory Available
            var memoryAvailable = sensors.FirstOrDefault(s => s.SensorType == SensorType.Data && s.Name.Contains("Available"));
            if (memoryAvailable != null)
                keyData["Memory Available"] = $"{memoryAvailable.Value:F1} GB";
        }

        /// <summary>
        /// Extracts Motherboard-specific key data
        /// </summary>
        private void ExtractMotherboardKeyData(List<ISensor> sensors, Dictionary<string, string> keyData)
        {
            // First check for main motherboard sensors
            var mainTemp = sensors.FirstOrDefault(s => s.SensorType == SensorType.Temperature);
            // Only the board's own sensors are passed in, so fans and temperatures on SuperIO
            // children appear under those children when PrintHardwareInfo recurses.
            if (mainTemp != null)
                keyData["System Temperature"] = $"{mainTemp.Value:F1}°C";

            var mainFan = sensors.FirstOrDefault(s => s.SensorType == SensorType.Fan);
            if (mainFan != null)
                keyData["System Fan"] = $"{mainFan.Value:F0} RPM";

            var mainVoltage = sensors.FirstOrDefault(s => s.SensorType == SensorType.Voltage &&
                                                         (s.Name.Contains("CPU") || s.Name.Contains("VCore")));
            // Voltage is shown with three decimals; for example, 1.23456 becomes "1.235V".
            if (mainVoltage != null)
                keyData["CPU Voltage"] = $"{mainVoltage.Value:F3}V";
        }

        /// <summary>
        /// Extracts Storage-specific key data
        /// </summary>
        private void ExtractStorageKeyData(List<ISensor> sensors, Dictionary<string, string> keyData)
        {
            // Storage Temperature
            var temperature = sensors.FirstOrDefault(s => s.SensorType == SensorType.Temperature);
            if (temperature != null)
                keyData["Storage Temperature"] = $"{temperature.Value:F1}°C";

            // Storage Usage
            var usage = sensors.FirstOrDefault(s => s.SensorType == SensorType.Load);
            // The first Load sensor, whatever its name, is shown as usage, so it need not be the
            // "Used Space" sensor that ProcessHDD reads.
            if (usage != null)
                keyData["Storage Usage"] = $"{usage.Value:F1}%";

            // Storage Performance
            var throughput = sensors.FirstOrDefault(s => s.SensorType == SensorType.Throughput);
            if (throughput != null)
                keyData["Storage Throughput"] = $"{throughput.Value:F1} MB/s";
        }

        /// <summary>
        /// Extracts Network-specific key data
        /// </summary>
        private void ExtractNetworkKeyData(List<ISensor> sensors, Dictionary<string, string> keyData)
        {
            // Network Throughput
            var throughput = sensors.FirstOrDefault(s => s.SensorType == SensorType.Throughput);
            // Shows the first Throughput reading with an "MB/s" label, and Data readings whose
            // names contain "Upload" or "Download" with an "MB" label. Values are not rescaled
            // here, unlike in ProcessNetworkThroughputSensor, which divides by 1024.
            if (throughput != null)
                keyData["Network Throughput"] = $"{throughput.Value:F1} MB/s";

            // Network Data
            var upload = sensors.FirstOrDefault(s => s.SensorType == SensorType.Data && s.Name.Contains("Upload"));
            if (upload != null)
                keyData["Upload"] = $"{upload.Value:F1} MB";

            var download = sensors.FirstOrDefault(s => s.SensorType == SensorType.Data && s.Name.Contains("Download"));
            if (download != null)
                keyData["Download"] = $"{download.Value:F1} MB";
        }

        /// <summary>
        /// Extracts generic key data for unknown hardware
        /// </summary>
        private void ExtractGenericKeyData(List<ISensor> sensors, Dictionary<string, string> keyData)
        {
            // Try to find common sensor types
            var temperature = sensors.FirstOrDefault(s => s.SensorType == SensorType.Temperature);
            // Used for SuperIO and any other type without its own helper. When none of
            // temperature, load or power is found, a "Sensors" count entry is added, so the
            // caller's "Status" fallback is not reached for these devices.
            if (temperature != null)
                keyData["Temperature"] = $"{temperature.Value:F1}°C";

            var load = sensors.FirstOrDefault(s => s.SensorType == SensorType.Load);
            if (load != null)
                keyData["Load"] = $"{load.Value:F1}%";

            var power = sensors.FirstOrDefault(s => s.SensorType == SensorType.Power);
            if (power != null)
                keyData["Power"] = $"{power.Value:F1}W";

            // Add sensor count if no key data found
            if (keyData.Count == 0)
                keyData["Sensors"] = $"{sensors.Count} available";
        }

        /// <summary>
        /// Prints detailed information about all sensors for debugging purposes
        /// </summary>
        private void PrintAllSensorDetails(IHardware hardware)
        {
            try
            {
                Logger.LogInfo($"=== ALL SENSORS FOR {hardware.Name} ===");

                // Unlike ExtractKeyHardwareData, this includes sensors without a value, marking
                // them INVALID and showing "N/A". Entries are numbered from 1 with three digits,
                // for example "[007]". The Min/Max range line appears only when a value exists.
                var allSensors = hardware.Sensors?.ToList() ?? new List<ISensor>();
                Logger.LogInfo($"Total sensors found: {allSensors.Count}");

                for (int i = 0; i < allSensors.Count; i++)
                {
                    var sensor = allSensors[i];
                    var unit = GetSensorUnit(sensor);
                    var value = FormatSensorValue(sensor);
                    var isValid = sensor.Value != null ? "VALID" : "INVALID";

                    Logger.LogInfo($"[{i + 1:D3}] {sensor.SensorType} | {sensor.Name} | {value}{unit} | {isValid}");
                    Logger.LogInfo($"      ID: {sensor.Identifier} | Index: {sensor.Index}");
                    if (sensor.Value.HasValue)
                    {
                        Logger.LogInfo($"      Range: {sensor.Min?.ToString("F2") ?? "N/A"} ~ {sensor.Max?.ToString("F2") ?? "N/A"}");
                    }
                }

                // Print sub-hardware sensors
                foreach (var subHardware in hardware.SubHardware ?? Enumerable.Empty<IHardware>())
                {
                    // Recursion covers sub-hardware at every depth. An exception in one device is
                    // caught in that call, so its siblings still print.
                    PrintAllSensorDetails(subHardware);
                }


                Logger.LogInfo($"=== END ALL SENSORS FOR {hardware.Name} ===");
            }
            catch (Exception ex)
            {
                ex.LogExceptionWithCaller($"Error printing all sensor details for {hardware.Name}");
            }
        }

        /// <summary>
        /// Recursively counts sensors in hardware tree
        /// </summary>
        private void CountSensorsRecursive(IHardware hardware, ref int totalSensors, ref int validSensors, Dictionary<SensorType, int> sensorTypes)
        {
            // Adds this device's sensors to the shared counters and the per-type tally, then
            // recurses into every sub-device.
            foreach (var sensor in hardware.Sensors)
            {
                totalSensors++;
                if (sensor.Value != null) validSensors++;

                if (!sensorTypes.ContainsKey(sensor.SensorType))
                    sensorTypes[sensor.SensorType] = 0;
                sensorTypes[sensor.SensorType]++;
            }

            foreach (var subHardware in hardware.SubHardware)
            {
                CountSensorsRecursive(subHardware, ref totalSensors, ref validSensors, sensorTypes);
            }
        }

        private void ReadConfiguredSensors(HardwareData data, bool useFahrenheit)
        {
            // Settings are read on every call. A missing "selectedGpuSensor" key skips the GPU
            // step, while ReadFanSensors runs regardless and checks its own keys.
            var sensorSettings = _appSettings.GetSensorSettings();
            if (sensorSettings.TryGetValue("selectedGpuSensor", out var selectedGpuSensor))
            {
                ReadGpuSensorData(selectedGpuSensor, data, useFahrenheit);
            }
            ReadFanSensors(sensorSettings, data);
        }

        private float? ReadSensorValue(string sensorKey)
        {
            // Returns null for an empty key or one not in the discovery index; otherwise it
            // returns the sensor's current reading, which can itself be null. Callers write a
            // field only when a value is present, so a missing sensor leaves the previous value in
            // place.
            if (string.IsNullOrEmpty(sensorKey) || !_availableSensors.TryGetValue(sensorKey, out var sensor))
                return null;

            return sensor.Value;
        }

        private void ReadGpuSensorData(string gpuSensorKey, HardwareData data, bool useFahrenheit)
        {
            try
            {
                // 查找对应的GPU硬件
                var gpuHardware = computer.Hardware.FirstOrDefault(h =>
                    (h.HardwareType == HardwareType.GpuNvidia || h.HardwareType == HardwareType.GpuAmd || h.HardwareType == HardwareType.GpuIntel) &&
                    h.Name == gpuSensorKey);

                // The configured value must equal a GPU's name exactly and case-sensitively,
                // unlike ProcessGPU's looser matching. When no GPU matches, nothing is written and
                // nothing is logged.
                if (gpuHardware != null)
                {
                    gpuHardware.Update();

                    // 读取GPU温度
                    var sensor = gpuHardware.Sensors.FirstOrDefault(s => s.SensorType == SensorType.Temperature);
                    // Takes only the first Temperature sensor and skips it when it has no reading,
                    // so a null value does not overwrite the field with 0.
                    if (sensor != null && sensor.Value != null)
                    {
                        data.GPUTemperature.value = useFahrenheit ? ConvertToFahrenheit(sensor.Value.Value) : sensor.Value.Value;
                    }

                    // 读取GPU内存使用率
                    var memorySensor = gpuHardware.Sensors.FirstOrDefault(s => s.SensorType == SensorType.Load && s.Name.Contains("GPU Memory"));
                    // Needs the exact text "GPU Memory" in the name, stricter than ProcessGPU's
                    // "Memory" test. ProcessGPU later overwrites this field if it processes the
                    // same GPU and finds such a sensor.
                    if (memorySensor != null && memorySensor.Value != null)
                    {
                        data.GPUMemoryUsage.value = memorySensor.Value.Value;
                    }

                    Logger.LogDebug($"GPU data from configured sensor: Temp={data.GPUTemperature.value}°{(useFahrenheit ? "F" : "C")}, MemUsage={data.GPUMemoryUsage.value}%");
                }
            }
            catch (Exception ex)
            {
                ex.LogExceptionWithCaller("Error reading GPU sensor data");
            }
        }

        private void ReadFanSensors(Dictionary<string, string> sensorSettings, HardwareData data)
        {
            try
            {
                // CPU 风扇
                if (sensorSettings.TryGetValue("selectedCpuFanSensor", out string cpuFanSensor))
                {
                    // Each setting value is used directly as a key in the
                    // "hardware_SensorType_name" form. A value in any other form finds nothing and
                    // leaves the field unchanged.
                    var cpuFanSpeed = ReadSensorValue(cpuFanSensor);
                    if (cpuFanSpeed.HasValue)
                    {
                        data.CPUFanSpeed.value = cpuFanSpeed.Value;
                        Logger.LogDebug($"CPU Fan from configured sensor: {data.CPUFanSpeed.value} RPM");
                    }
                }

                // 机箱风扇1
                if (sensorSettings.TryGetValue("selectedCaseFan1Sensor", out string caseFan1Sensor))
                {
                    var caseFan1Speed = ReadSensorValue(caseFan1Sensor);
                    if (caseFan1Speed.HasValue)
                    {
                        data.CaseFan1Speed.value = caseFan1Speed.Value;
                        Logger.LogDebug($"Case Fan 1 from configured sensor: {data.CaseFan1Speed.value} RPM");
                    }
                }

                // 机箱风扇2
                if (sensorSettings.TryGetValue("selectedCaseFan2Sensor", out string caseFan2Sensor))
                {
                    var caseFan2Speed = ReadSensorValue(caseFan2Sensor);
                    if (caseFan2Speed.HasValue)
                    {
                        data.CaseFan2Speed.value = caseFan2Speed.Value;
                        Logger.LogDebug($"Case Fan 2 from configured sensor: {data.CaseFan2Speed.value} RPM");
                    }
                }
            }
            catch (Exception ex)
            {
                // One exception stops the remaining fans for this read and is logged.
                ex.LogExceptionWithCaller("Error reading fan sensors");
            }
        }

        /// <summary>
        /// Uses the same per-type dispatch as the main loop in ReadHardwareData but without the
        /// SuperIO and Network cases, updating each device before reading it.
        /// </summary>
        private void ReadDefaultSensors(HardwareData data, bool useFahrenheit)
        {
            // 回退到默认传感器发现方式
            foreach (var hardware in computer.Hardware)
            {
                hardware.Update();

                // 处理各种硬件类型的默认传感器
                switch (hardware.HardwareType)
                {
                    case HardwareType.Cpu:
                        ProcessCPU(hardware, data, useFahrenheit);
                        break;
                    case HardwareType.GpuNvidia:
                    case HardwareType.GpuAmd:
                    case HardwareType.GpuIntel:
                        ProcessGPU(hardware, data, useFahrenheit);
                        break;
                    case HardwareType.Memory:
                        ProcessRAM(hardware, data);
                        break;
                    case HardwareType.Motherboard:
                        ProcessMainboard(hardware, data, useFahrenheit);
                        break;
                    case HardwareType.Storage:
                        if (ShouldProcessHDD(hardware))
                        {
                            ProcessHDD(hardware, data, useFahrenheit);
                        }
                        break;
                }
            }
        }

        /// <summary>
        /// Converts Celsius to Fahrenheit
        /// </summary>
        private float ConvertToFahrenheit(float celsius)
        {
            // For example, 40°C gives 40 × 9 / 5 + 32 = 104°F. Negative inputs follow the same
            // formula, so -40 stays -40.
            return (celsius * 9f / 5f) + 32;
        }


        /// <summary>
        /// Discovers all available sensors across all hardware
        /// </summary>
        public void DiscoverAllSensors()
        {
            // Public but guarded, so a call after a successful discovery does nothing.
            if (_sensorsDiscovered) return;

            try
            {
                // Cleared first, so a retry after a failed pass starts from an empty index.
                _availableSensors.Clear();

                foreach (var hardware in computer.Hardware)
                {
                    hardware.Update();
                    var hardwareName = hardware.Name;

                    ProcessSensors(hardware.Sensors, hardwareName);

                    // Process subhardware recursively
                    foreach (var subhardware in hardware.SubHardware)
                    {
                        subhardware.Update();
                        // Sub-device keys combine the parent and child names, so a fan on a chip
                        // under a board gets a key like "Board_Chip_Fan_Fan #1". Only one level
                        // below each top device is indexed.
                        var subhardwareName = $"{hardwareName}_{subhardware.Name}";
                        ProcessSensors(subhardware.Sensors, subhardwareName);
                    }
                }

                // The flag is set before the summary. LogHardwareSummary catches its own errors,
                // so a logging problem cannot leave discovery unmarked.
                _sensorsDiscovered = true;
                LogHardwareSummary();
            }
            catch (Exception ex)
            {
                // On failure the flag stays false and the partly filled index remains until the
                // next attempt clears it.
                ex.LogExceptionWithCaller("Error discovering sensors");
            }
        }

        /// <summary>
        /// Processes sensors from a hardware component
        /// </summary>
        private void ProcessSensors(IEnumerable<ISensor> sensors, string hardwareName)
        {
            foreach (var sensor in sensors)
            {
                // When two sensors produce the same key, the first one seen is kept and later ones
                // are ignored.
                var sensorKey = $"{hardwareName}_{sensor.SensorType}_{sensor.Name}";
                if (!_availableSensors.ContainsKey(sensorKey))
                {
                    _availableSensors[sensorKey] = sensor;
                }
            }
        }


        /// <summary>
        /// Reloads sensor configuration from file
        /// </summary>
        public void ReloadConfiguration()
        {
            try
            {
                // Replaces the settings object that every selection rule reads, so the next
                // ReadHardwareData uses the new choices. Discovery is started here only if it has
                // not yet succeeded.
                _appSettings = ServiceAppSettings.Load();
                
                // Discover sensors if not already done
                if (!_sensorsDiscovered)
                {
                    DiscoverAllSensors();
                }

                // Validate and update sensor configuration based on available sensors
                ValidateAndUpdateSensorConfiguration();
            }
            catch (Exception ex)
            {
                ex.LogExceptionWithCaller("Error reloading configuration");
            }
        }

        /// <summary>
        /// Validates available sensors and updates configuration with best matches
        /// </summary>
        private void ValidateAndUpdateSensorConfiguration()
        {
            try
            {
                // Each saved value found as a key in the discovery index goes into updatedConfig
                // unchanged. A value not found is replaced there by the key FindFallbackSensor
                // returns, or left out when no fallback exists.
                var sensorSettings = _appSettings.GetSensorSettings();
                var updatedConfig = new Dictionary<string, string>();
                var fallbackConfig = new Dictionary<string, string>();

                // Check each configured sensor
                foreach (var setting in sensorSettings)
                {
                    var configuredSensor = setting.Value;
                    
                    if (_availableSensors.ContainsKey(configuredSensor))
                    {
                        // Sensor is available, use it
                        updatedConfig[setting.Key] = configuredSensor;
                    }
                    else
                    {
                        // Sensor not available, find fallback
                        var fallbackSensor = FindFallbackSensor(setting.Key);
                        if (fallbackSensor != null)
                        {
                            fallbackConfig[setting.Key] = fallbackSensor;
                        }
                    }
                }

                // Update configuration with fallbacks
                foreach (var fallback in fallbackConfig)
                {
                    updatedConfig[fallback.Key] = fallback.Value;
                }

            }
            catch (Exception ex)
            {
                ex.LogExceptionWithCaller("Error validating sensor configuration");
            }
        }

        /// <summary>
        /// Finds the first available sensor for a given setting
        /// </summary>
        private string FindFallbackSensor(string settingKey)
        {
            try
            {
                // Maps each known setting name to a search of the discovery index. All four fan
                // settings use the same search, so they resolve to the same first Fan key. Unknown
                // setting names and search errors return null.
                switch (settingKey)
                {
                    case "selectedNetworkInterface":
                        return FindFirstSensorByType("Network");
                    case "selectedGpuSensor":
                        return FindFirstSensorByHardwareType("Gpu");
                    case "selectedCpuTempSensor":
                        // Tries names containing "Package" first, then "Core Max", then any
                        // Temperature key.
                        return FindFirstSensorByTypeAndName("Temperature", "Package", "Core Max");
                    case "selectedCpuVoltageSensor":
                        return FindFirstSensorByTypeAndName("Voltage", "CPU Core");
                    case "selectedCpuUsageSensor":
                        return FindFirstSensorByTypeAndName("Load", "CPU Total", "Total");
                    case "selectedCpuFanSensor":
                        return FindFirstSensorByType("Fan");
                    case "selectedPumpFanSensor":
                        return FindFirstSensorByType("Fan");
                    case "selectedCaseFan1Sensor":
                        return FindFirstSensorByType("Fan");
                    case "selectedCaseFan2Sensor":
                        return FindFirstSensorByType("Fan");
                    default:
                        return null;
                }
            }
            catch (Exception ex)
            {
                ex.LogExceptionWithCaller($"Error finding fallback sensor for {settingKey}");
                return null;
            }
        }

        /// <summary>
        /// Finds the first available sensor by type
        /// </summary>
        private string FindFirstSensorByType(string sensorType)
        {
            // Matches the type as a "_Type_" segment anywhere in the key, case-sensitively, and
            // returns the first match in the dictionary's enumeration. With no match,
            // FirstOrDefault yields a default pair whose Key is null.
            return _availableSensors.FirstOrDefault(kvp => kvp.Key.Contains($"_{sensorType}_")).Key;
        }

        /// <summary>
        /// Finds the first available sensor by hardware type
        /// </summary>
        private string FindFirstSensorByHardwareType(string hardwareType)
        {
            // Compares the start of the owning device's HardwareType name, ignoring case, so "Gpu"
            // matches GpuNvidia, GpuAmd and GpuIntel. It returns a sensor key, not the device
            // name.
            return _availableSensors.FirstOrDefault(kvp => 
                kvp.Value.Hardware.HardwareType.ToString().StartsWith(hardwareType, StringComparison.OrdinalIgnoreCase)).Key;
        }

        /// <summary>
        /// Finds the first available sensor by type and name keywords
        /// </summary>
        private string FindFirstSensorByTypeAndName(string sensorType, params string[] nameKeywords)
        {
            // First try to find exact match with keywords
            foreach (var keyword in nameKeywords)
            {
                // Keywords are tried in the order given, and each is matched case-insensitively
                // anywhere in the key, including the hardware part; the type segment is still
                // matched case-sensitively. For example, ("Load", "CPU Total", "Total") first
                // looks for a Load key containing "CPU Total", then one containing "Total", then
                // any Load key.
                var match = _availableSensors.FirstOrDefault(kvp => 
                    kvp.Key.Contains($"_{sensorType}_") && 
                    kvp.Key.Contains(keyword, StringComparison.OrdinalIgnoreCase)).Key;
                if (!string.IsNullOrEmpty(match))
                    return match;
            }
            
            // If no keyword match, find any sensor of the type
            return FindFirstSensorByType(sensorType);
        }

        /// <summary>
        /// Closes the hardware monitoring system
        /// </summary>
        public void Close()
        {
            try
            {
                Logger.LogInfo("Closing hardware monitoring system");
                // Releases the Computer opened in InitializeComputer. Errors are logged and not
                // rethrown.
                computer.Close();
                Logger.LogInfo("Hardware monitoring system closed successfully");
            }
            catch (Exception ex)
            {
                ex.LogExceptionWithCaller("Error closing hardware monitoring system");
            }
        }
    }
}

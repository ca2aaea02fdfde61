/*
 * Exercises HardwareReader.ReadHardwareData and GetCpuUsage against sensor lists and setting.json
 * contents. Each test writes them through a SharedState, then checks the readings placed in a
 * fresh HardwareData. Most tests read the shared Pc list. With no settings they check the default
 * picks; with settings they check how chosen keys and names change those picks. The useFahrenheit
 * argument switches the temperatures to Fahrenheit. Two tests poll with Thread.Sleep, because the
 * value they wait for, a reloaded selection or a CPU share, may land after the call that starts
 * it.
 */
using System.Threading;
using N90.Service.Models;
using N90.Shared;
using Xunit;

namespace N90.Service.Tests
{
    public class HardwareReaderTests
    {
        // A small PC: the first CPU temperature and load are not the default picks, two GPUs, four
        // SuperIO fans, a disk and two adapters.
        private const string Pc = """
            [
              { "type": "Cpu", "name": "Test CPU", "sensors": [
                { "type": "Temperature", "name": "Core #1", "value": 40 },
                { "type": "Temperature", "name": "CPU Package", "value": 50 },
                { "type": "Load", "name": "CPU Core #1", "value": 90 },
                { "type": "Load", "name": "CPU Total", "value": 30 } ] },
              { "type": "GpuAmd", "name": "Radeon RX 6600", "sensors": [
                { "type": "Temperature", "name": "GPU Core", "value": 70 } ] },
              { "type": "GpuNvidia", "name": "GeForce GTX 1650", "sensors": [
                { "type": "Temperature", "name": "GPU Core", "value": 55 } ] },
              { "type": "Memory", "name": "Memory", "sensors": [
                { "type": "Data", "name": "Memory Used", "value": 8 },
                { "type": "Data", "name": "Memory Available", "value": 24 } ] },
              { "type": "Motherboard", "name": "Board", "sensors": [], "subHardware": [
                { "type": "SuperIO", "name": "Chip", "sensors": [
                  { "type": "Fan", "name": "Fan #1", "value": 100 },
                  { "type": "Fan", "name": "Fan #2", "value": 200 },
                  { "type": "Fan", "name": "Fan #3", "value": 300 },
                  { "type": "Fan", "name": "Fan #4", "value": 400 } ] } ] },
              { "type": "Storage", "name": "Disk A", "sensors": [
                { "type": "Temperature", "name": "Temperature", "value": 35 },
                { "type": "Load", "name": "Used Space", "value": 60 } ] },
              { "type": "Network", "name": "Ethernet", "sensors": [
                { "type": "Throughput", "name": "Upload Speed", "value": 2048 },
                { "type": "Throughput", "name": "Download Speed", "value": 4096 } ] },
              { "type": "Network", "name": "Wi-Fi", "sensors": [
                { "type": "Throughput", "name": "Upload Speed", "value": 1024 },
                { "type": "Throughput", "name": "Download Speed", "value": 1024 } ] }
            ]
            """;

        [Fact]
        public void DefaultPicksAndFahrenheit()
        {
            using var state = new SharedState();
            state.WriteSensors(Pc);
            var reader = new HardwareReader();

            // With no settings written, the expected default picks are: the CPU temperature named
            // Package (50) over the first one (40), the load named Total (30) over the first (90),
            // the first GPU in the list, and the SuperIO fans at positions 1 to 3.
            var data = reader.ReadHardwareData(SharedState.NewHardwareData());

            Assert.Equal(50, data.CPUTemperature.value);
            Assert.Equal(30, data.CPUUsage.value);
            Assert.Equal(200, data.CPUFanSpeed.value);
            Assert.Equal(300, data.CaseFan1Speed.value);
            Assert.Equal(400, data.CaseFan2Speed.value);
            Assert.Equal("Radeon RX 6600", data.GPUModel.value);
            Assert.Equal(70, data.GPUTemperature.value);
            Assert.Equal(24, data.AvailableRAM.value);
            // KB/s, summed over both adapters
            Assert.Equal(3, data.UploadSpeed.value);
            // Download is (4096 + 1024) / 1024 = 5, just as upload above is (2048 + 1024) / 1024 =
            // 3.
            Assert.Equal(5, data.DownloadSpeed.value);
            // No disk is read until setting.json selects one.
            Assert.Equal(0, data.HDDTemperature.value);

            data = reader.ReadHardwareData(SharedState.NewHardwareData(), useFahrenheit: true);

            // Fahrenheit is C × 9 / 5 + 32: 50 gives 122 and 70 gives 158.
            Assert.Equal(122, data.CPUTemperature.value);
            Assert.Equal(158, data.GPUTemperature.value);
        }

        [Fact]
        public void SettingsSelectTheDiskAndOneAdapter()
        {
            using var state = new SharedState();
            state.WriteSensors(Pc);
            // The lower-case choices are expected to match the sensor file's names "Disk A" and
            // "Wi-Fi", so case is ignored.
            state.WriteSettings("""{ "selectedHddSensor": "disk a", "selectedNetworkInterface": "wi-fi" }""");

            var data = new HardwareReader().ReadHardwareData(SharedState.NewHardwareData(), useFahrenheit: true);

            // Disk A's 35 °C read in Fahrenheit is 35 × 9 / 5 + 32 = 95; the speeds then come from
            // Wi-Fi alone, 1024 / 1024 = 1 each.
            Assert.Equal(95, data.HDDTemperature.value);
            Assert.Equal(60, data.HDDUsage.value);
            Assert.Equal(1, data.UploadSpeed.value);
            Assert.Equal(1, data.DownloadSpeed.value);
        }

        [Fact]
        public void ConfigurationWatcherReloadsTheSelection()
        {
            using var state = new SharedState();
            state.WriteSensors(Pc);
            state.WriteSettings("{}");
            var reader = new HardwareReader();
            Assert.Equal(200, reader.ReadHardwareData(SharedState.NewHardwareData()).CPUFanSpeed.value);

            // The reader's ReloadConfiguration is handed to the watcher, and the reader is not
            // rebuilt after the settings change.
            using var watcher = new ConfigurationWatcher(ServiceAppSettings.GetSettingsPath(), reader.ReloadConfiguration);
            state.WriteSettings("""{ "selectedCpuFanSensor": "Board_Chip_Fan_Fan #4" }""");

            float? fan = null;
            // Up to 50 tries 100 ms apart, about 5 seconds in all; the loop ends at the first read
            // of 400, and the assertion fails if that never comes.
            for (var i = 0; i < 50 && fan != 400; i++)
            {
                Thread.Sleep(100);
                fan = reader.ReadHardwareData(SharedState.NewHardwareData()).CPUFanSpeed.value;
            }
            Assert.Equal(400, fan);
        }

        [Fact]
        public void GetCpuUsageSetsAShareAfterItsSecondSample()
        {
            using var state = new SharedState();
            var data = SharedState.NewHardwareData();
            // -1 lies outside 0 to 100, so it marks that no share has been written yet.
            data.CPUUsage.value = -1;

            new HardwareReader().GetCpuUsage(data);

            // The test lets the share arrive after GetCpuUsage returns, polling up to 50 × 100 ms.
            for (var i = 0; i < 50 && data.CPUUsage.value == -1; i++)
            {
                Thread.Sleep(100);
            }
            Assert.InRange(data.CPUUsage.value!.Value, 0, 100);
        }

        [Theory]
        // A key is cut at '_' and its last part names the sensor.
        [InlineData("""{ "selectedCpuTempSensor": "Test CPU_Temperature_Core #1" }""", 40, 70)]
        // The GPU matches when its name holds the choice, or the choice holds its name; by
        // default the first GPU, at 70, would be read.
        [InlineData("""{ "selectedGpuSensor": "GTX 1650" }""", 50, 55)]
        [InlineData("""{ "selectedGpuSensor": "NVIDIA GeForce GTX 1650 (PCIe)" }""", 50, 55)]
        public void SelectionRules(string settings, float cpuTemperature, float gpuTemperature)
        {
            // cpuTemperature and gpuTemperature are the expected readings. The first row picks
            // Core #1 (40) and leaves the GPU at its default. The other two rows pick the GeForce
            // at 55 and leave the CPU on Package (50).
            using var state = new SharedState();
            state.WriteSensors(Pc);
            state.WriteSettings(settings);

            var data = new HardwareReader().ReadHardwareData(SharedState.NewHardwareData());

            Assert.Equal(cpuTemperature, data.CPUTemperature.value);
            Assert.Equal(gpuTemperature, data.GPUTemperature.value);
        }

        [Fact]
        public void CpuWithoutPackageTemperatureAndAVoltageChoice()
        {
            using var state = new SharedState();
            state.WriteSensors("""
                [ { "type": "Cpu", "name": "Ryzen", "sensors": [
                    { "type": "Temperature", "name": "Core (Tctl/Tdie)", "value": 61 },
                    { "type": "Temperature", "name": "CCD1 (Tdie)", "value": 58 },
                    { "type": "Voltage", "name": "CPU Core", "value": 1.25 },
                    { "type": "Power", "name": "Package", "value": 76 },
                    { "type": "Power", "name": "CPU Cores", "value": 40 } ] } ]
                """);
            state.WriteSettings("""{ "selectedCpuVoltageSensor": "Ryzen_Voltage_CPU Core" }""");

            var data = new HardwareReader().ReadHardwareData(SharedState.NewHardwareData());

            // The first temperature stands in for a missing Package one; the voltage choice does
            // not pick the power sensor.
            Assert.Equal(61, data.CPUTemperature.value);
            // Of the two power sensors, the one named Package (76) is expected, not CPU Cores
            // (40).
            Assert.Equal(76, data.CPUPower.value);
        }

        [Fact]
        public void UnnamedThroughputSensorsAreDownloadThenUpload()
        {
            using var state = new SharedState();
            state.WriteSensors("""
                [ { "type": "Network", "name": "eth0", "sensors": [
                    { "type": "Throughput", "name": "Throughput A", "value": 2048 },
                    { "type": "Throughput", "name": "Throughput B", "value": 1024 } ] } ]
                """);

            // Neither sensor is named Upload or Download, so order decides: the first, 2048 / 1024
            // = 2, is download, and the second, 1024 / 1024 = 1, is upload.
            var data = new HardwareReader().ReadHardwareData(SharedState.NewHardwareData());

            Assert.Equal(2, data.DownloadSpeed.value);
            Assert.Equal(1, data.UploadSpeed.value);
        }

        [Fact]
        public void FansChosenByKeyInSettingsAreRead()
        {
            using var state = new SharedState();
            state.WriteSensors(Pc);
            // By default the fans at positions 1, 2 and 3 would give 200, 300 and 400.
            state.WriteSettings("""
                { "selectedCpuFanSensor": "Board_Chip_Fan_Fan #4",
                  "selectedCaseFan1Sensor": "Board_Chip_Fan_Fan #1",
                  "selectedCaseFan2Sensor": "Board_Chip_Fan_Fan #2" }
                """);

            var data = new HardwareReader().ReadHardwareData(SharedState.NewHardwareData());

            // Each key joins the motherboard name, its SuperIO chip name, the sensor type and the
            // sensor name from Pc with '_'; Fan #4, #1 and #2 hold 400, 100 and 200.
            Assert.Equal(400, data.CPUFanSpeed.value);
            Assert.Equal(100, data.CaseFan1Speed.value);
            Assert.Equal(200, data.CaseFan2Speed.value);
        }
    }
}

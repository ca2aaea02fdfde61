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

            Assert.Equal(400, data.CPUFanSpeed.value);
            Assert.Equal(100, data.CaseFan1Speed.value);
            Assert.Equal(200, data.CaseFan2Speed.value);
        }
    }
}

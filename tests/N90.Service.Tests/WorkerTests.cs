using System;
using System.IO;
using System.Linq;
using System.Threading;
using N90.Shared.Services;
using Xunit;

namespace N90.Service.Tests
{
    public class WorkerTests
    {
        [Theory]
        [InlineData("en-US", true)]
        [InlineData("de-DE", false)]
        public void APassUsesTheLanguageAndTheUnit(string language, bool fahrenheit)
        {
            using var state = new SharedState();
            state.WriteSensors("""
                [ { "type": "Cpu", "name": "Test CPU", "sensors": [
                    { "type": "Temperature", "name": "CPU Package", "value": 50 } ] } ]
                """);
            // The $$ raw string keeps single braces as literal JSON, while the doubled braces
            // interpolate.
            state.WriteSettings($$"""{ "fahrenheit": {{fahrenheit.ToString().ToLowerInvariant()}} }""");
            var languageKey = Path.Combine(SharedState.RegistryFolder, "HKEY_LOCAL_MACHINE", "SOFTWARE", "SystemMonitor.json");
            Directory.CreateDirectory(Path.GetDirectoryName(languageKey)!);
            File.WriteAllText(languageKey, $$"""{ "Language": "{{language}}" }""");
            state.PlugInDevice();
            var data = SharedState.NewHardwareData();

            var worker = new Program.N90ServiceWorker(new HardwareReader(), new HidSender(20785, 8199),
                new HardwareDisplayService(), new TemperatureUnitService(), new LanguageService(), data);
            worker.StartAsync(CancellationToken.None).Wait();
            // This blocks until the custom-text report, which is sent last in a pass, has arrived.
            var packets = state.WaitForPass();
            worker.StopAsync(CancellationToken.None).Wait();

            if (fahrenheit)
            {
                Assert.Equal(DateTime.Now.DayOfWeek.ToString(), data.Weekday.value);
                // 50 °C becomes 122 °F, sent as unit byte 0x01 followed by 122 × 100 = 12200.
                Assert.Equal((byte[])[0x01, .. BitConverter.GetBytes((short)12200)], packets.First(p => p[2] == 0x10)[4..]);
            }
            else
            {
                // de-DE gives the 星期 form instead of the English day name.
                Assert.StartsWith("星期", data.Weekday.value);
                // Celsius keeps 50, sent as unit byte 0x00 followed by 5000.
                Assert.Equal((byte[])[0x00, .. BitConverter.GetBytes((short)5000)], packets.First(p => p[2] == 0x10)[4..]);
            }
        }
    }
}

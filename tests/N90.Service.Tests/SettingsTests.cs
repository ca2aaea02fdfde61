/*
 * Checks that the show flag of every HardwareData reading and the custom text survive a save and
 * load, and that ServiceAppSettings reads camelCase JSON or falls back to defaults. SharedState
 * clears the saved state first, so each test starts with nothing saved.
 */
using System.Linq;
using N90.Service.Models;
using N90.Shared;
using Xunit;

namespace N90.Service.Tests
{
    public class SettingsTests
    {
        [Fact]
        public void DisplayStateIsSavedAndLoadedBack()
        {
            using var state = new SharedState();
            var service = new HardwareDisplayService();
            // Every public property of HardwareData counts as a reading, and Show expects each to
            // have a bool show property.
            var readings = typeof(HardwareData).GetProperties();

            // Never saved: every reading loads as shown.
            var loaded = SharedState.NewHardwareData();
            service.LoadHardwareDisplayState(loaded);
            Assert.All(readings, r => Assert.True(Show(r.GetValue(loaded)!)));

            var saved = SharedState.NewHardwareData();
            saved.Date.show = true;
            saved.HDDUsage.show = true;
            saved.CustomString.value = "Hello";
            service.SaveHardwareDisplayState(saved);
            service.LoadHardwareDisplayState(loaded);

            // Hidden readings must load hidden as well, not only the two shown ones.
            Assert.Equal(readings.Select(r => Show(r.GetValue(saved)!)), readings.Select(r => Show(r.GetValue(loaded)!)));
            Assert.Equal("Hello", loaded.CustomString.value);
        }

        private static bool Show(object reading) => (bool)reading.GetType().GetProperty("show")!.GetValue(reading)!;

        [Fact]
        public void SettingsLoadFromCamelCaseOrFallBackToDefaults()
        {
            using var state = new SharedState();
            // With no settings file, DelayedStart defaults to 12.
            Assert.Equal(12, ServiceAppSettings.Load().DelayedStart);

            state.WriteSettings("""{ "fahrenheit": true, "delayedStart": 5, "selectedGpuSensor": "GPU", "selectedCpuTempSensor": "" }""");
            var settings = ServiceAppSettings.Load();
            Assert.True(settings.Fahrenheit);
            Assert.Equal(5, settings.DelayedStart);
            // An empty selection is left out, so only the GPU key remains.
            Assert.Equal(new[] { "selectedGpuSensor" }, settings.GetSensorSettings().Keys);

            state.WriteSettings("{ broken");
            // Malformed JSON gives the defaults instead of throwing.
            Assert.Equal(12, ServiceAppSettings.Load().DelayedStart);
        }
    }
}

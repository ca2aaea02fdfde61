/*
 * Runs as a hosted background service that rebuilds one shared HardwareData on each pass until it
 * is stopped, then sends it to the HID display. The constructor fills Program's static service
 * fields, and the static UpdateDisplay reads them. StartAsync sets up the setting.json watcher
 * before the base class launches ExecuteAsync. That loop alternates one update pass with a wait of
 * UPDATE_INTERVAL. StopAsync lets the loop end first, then disposes the watcher and closes the
 * reader and the device.
 */
using System;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Hosting;
using N90.Service.Models;
using N90.Shared;
using N90.Shared.Services;

namespace N90.Service
{
    internal partial class Program
    {
        /// <summary>
        /// Does the work in both modes: every UPDATE_INTERVAL it reads the sensors and sends the
        /// shown readings to the display. Its constructor sets Program's static parts.
        /// </summary>
        internal class N90ServiceWorker : BackgroundService
        {
            /// <summary>
            /// Null until StartAsync runs, which is why StopAsync disposes it with a
            /// null-conditional call.
            /// </summary>
            private ConfigurationWatcher? configurationWatcher;

            public N90ServiceWorker(HardwareReader reader, HidSender sender, HardwareDisplayService displayService,
                TemperatureUnitService unitService, LanguageService language, HardwareData data)
            {
                hardwareReader = reader;
                hidSender = sender;
                hardwareDisplayService = displayService;
                temperatureUnitService = unitService;
                languageService = language;
                hardwareData = data;
            }

            public override Task StartAsync(CancellationToken cancellationToken)
            {
                // setting.json changes reach the reader without a restart.
                configurationWatcher = new ConfigurationWatcher(ServiceAppSettings.GetSettingsPath(), hardwareReader!.ReloadConfiguration);
                // The base call starts ExecuteAsync, so the watcher already exists when the first
                // pass runs.
                return base.StartAsync(cancellationToken);
            }

            protected override async Task ExecuteAsync(CancellationToken stoppingToken)
            {
                while (!stoppingToken.IsCancellationRequested)
                {
                    try
                    {
                        // A throw from any step of a pass is logged and swallowed, so a failed
                        // read or send skips only that pass; the next pass follows after the usual
                        // delay.
                        UpdateDisplay();
                    }
                    catch (Exception ex)
                    {
                        ex.LogExceptionWithCaller("Update pass failed");
                    }

                    try
                    {
                        // Stopping cancels the delay, which throws OperationCanceledException; it
                        // is caught here, and the while check then ends the loop.
                        await Task.Delay(UPDATE_INTERVAL, stoppingToken);
                    }
                    catch (OperationCanceledException)
                    {
                        // Stopping
                    }
                }
            }

            public override async Task StopAsync(CancellationToken cancellationToken)
            {
                // BackgroundService.StopAsync cancels stoppingToken and waits for ExecuteAsync to
                // finish, or for cancellationToken to fire, so the closes below normally run after
                // the last pass.
                await base.StopAsync(cancellationToken);
                configurationWatcher?.Dispose();
                hardwareReader!.Close();
                hidSender!.CloseDevice();
            }

            private static void UpdateDisplay()
            {
                var data = hardwareData!;
                hardwareDisplayService!.LoadHardwareDisplayState(data);

                var now = DateTime.Now;
                // Invariant culture keeps the digits and separators of the date and time the same
                // whatever the host's culture.
                data.Date.value = now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
                data.Time.value = now.ToString("HH:mm:ss", CultureInfo.InvariantCulture);
                data.Weekday.value = GetWeekdayString(now.DayOfWeek);

                // The reader adds the speeds up across adapters, and by default reads a GPU only
                // while GPUModel is empty, so both start afresh each pass.
                data.UploadSpeed.value = 0;
                data.DownloadSpeed.value = 0;
                data.GPUModel.value = "";

                // Read once per pass, so the reader's conversion and the unit byte sent with the
                // data agree even if setting.json changes during the pass.
                var fahrenheit = temperatureUnitService!.IsFahrenheit();
                hardwareReader!.ReadHardwareData(data, fahrenheit);
                hardwareReader.GetCpuUsage(data);
                hidSender!.SendData(data, temperatureUnitService.GetTemperatureUnitCode(fahrenheit));

                if (data.CustomString.show)
                {
                    hidSender.SendCustomStr(data.CustomString.value);
                }
            }
        }
    }
}

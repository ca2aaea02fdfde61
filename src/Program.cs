/*
 * Runs a background worker that reads hardware values, either under the .NET generic host as a
 * Windows Service or directly in the console until Ctrl+C. Both paths first build one HardwareData
 * in which every item exists and is marked to show. Both also construct HidSender with the same
 * two numeric arguments. In service mode the host's container builds the worker and its
 * dependencies as singletons. In console mode they are created by hand, and the worker is started
 * and stopped explicitly. GetWeekdayString turns a day into an English or Chinese name, depending
 * on the stored language setting.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.DependencyInjection;
using N90.Shared;
using N90.Shared.Services;

namespace N90.Service
{
    internal partial class Program
    {
        private static HardwareReader? hardwareReader;
        private static HidSender? hidSender;
        /// <summary>
        /// Holds the instance that InitHardwareData builds, kept static so the host configuration
        /// lambda can read it after the call returns.
        /// </summary>
        private static HardwareData? hardwareData;
        private static HardwareDisplayService? hardwareDisplayService;
        private static TemperatureUnitService? temperatureUnitService;
        private static LanguageService? languageService;
        private const int UPDATE_INTERVAL = 2000;

        /// <summary>
        /// Each path is awaited, so the final log line is written only after the host or the
        /// console loop returns; an exception escaping either path skips it.
        /// </summary>
        private static async Task Main(string[] args)
        {
            // Initialize logger
            Logger.LogInfo("BELVILIX N90 Service starting...");
            
            // Check if we should run as a Windows Service or Console app
            if (args.Length > 0 && args[0] == "--service")
            {
                // Only an exact, case-sensitive "--service" as the first argument reaches here; no
                // arguments, or the flag in any other position, means console mode.
                Logger.LogInfo("Running as Windows Service");
                // RunAsync completes only when the host stops, for example when the service is
                // told to stop.
                await CreateHostBuilder(args).Build().RunAsync();
            }
            else
            {
                Logger.LogInfo("Running as Console Application (development mode)");
                await RunAsConsole();
            }
            
            Logger.LogInfo("BELVILIX N90 Service shutdown complete");
        }

        /// <summary>
        /// The ConfigureServices lambda runs during Build, so InitHardwareData is called at that
        /// point rather than when the builder is created.
        /// </summary>
        private static IHostBuilder CreateHostBuilder(string[] args) =>
            Host.CreateDefaultBuilder(args)
                .UseWindowsService(options =>
                {
                    options.ServiceName = "BELVILIX N90 Service";
                })
                .ConfigureServices((hostContext, services) =>
                {
                    // The host starts this worker when it runs and fills its constructor from the
                    // singletons registered below.
                    services.AddHostedService<N90ServiceWorker>();
                    services.AddSingleton<HardwareReader>();
                    // A factory is needed because the container cannot supply the two integer
                    // arguments; they match the ones used in console mode.
                    services.AddSingleton<HidSender>(provider => new HidSender(20785, 8199));
                    services.AddSingleton<HardwareDisplayService>();
                    services.AddSingleton<TemperatureUnitService>();
                    services.AddSingleton<LanguageService>();
                    // The container hands over the HardwareData that InitHardwareData builds, as in
                    // console mode.
                    InitHardwareData();
                    // The null-forgiving operator holds because InitHardwareData has just assigned
                    // the field.
                    services.AddSingleton<HardwareData>(hardwareData!);
                });

        private static async Task RunAsConsole()
        {
            Console.WriteLine("BELVILIX N90 Service starting in console mode...");
            Console.WriteLine("Press Ctrl+C to stop the service.");
            
            Logger.LogInfo("Console mode initialization started");
            
            // This must run before the worker is constructed, because the worker receives
            // hardwareData, which would otherwise still be null.
            InitHardwareData();

            // Create service instances directly
            var worker = new N90ServiceWorker(
                new HardwareReader(),
                new HidSender(20785, 8199),
                new HardwareDisplayService(),
                new TemperatureUnitService(),
                new LanguageService(),
                hardwareData
            );

            var cancellationTokenSource = new CancellationTokenSource();
            
            // Handle Ctrl+C
            Console.CancelKeyPress += (sender, e) =>
            {
                // Setting Cancel keeps Ctrl+C from ending the process at once, so the finally
                // block still gets to stop the worker.
                e.Cancel = true;
                cancellationTokenSource.Cancel();
            };

            try
            {
                await worker.StartAsync(cancellationTokenSource.Token);
                
                // Wait until cancellation is requested
                while (!cancellationTokenSource.Token.IsCancellationRequested)
                {
                    // Once the token is cancelled, Task.Delay throws OperationCanceledException;
                    // that is the normal way out of this loop, and it is caught below.
                    await Task.Delay(1000, cancellationTokenSource.Token);
                }
            }
            catch (OperationCanceledException)
            {
                // Expected when Ctrl+C is pressed
            }
            finally
            {
                // CancellationToken.None is passed because the console token is already cancelled
                // by now and would cut the stop short; this also runs if StartAsync throws.
                await worker.StopAsync(CancellationToken.None);
                Console.WriteLine("BELVILIX N90 Service stopped.");
            }
        }

        /// <summary>
        /// Replaces the static on each call and creates all 21 items. A new item has to be added to
        /// both blocks, or its property stays null or keeps its default show value.
        /// </summary>
        private static void InitHardwareData()
        {
            hardwareData = new HardwareData();
            hardwareData.Date = new Date();
            hardwareData.Time = new Time();
            hardwareData.Weekday = new Weekday();
            hardwareData.CPUTemperature = new CPUTemperature();
            hardwareData.CPUUsage = new CPUUsage();
            hardwareData.CPUPower = new CPUPower();
            hardwareData.CPUFanSpeed = new CPUFanSpeed();
            hardwareData.CPUModel = new CPUModel();
            hardwareData.GPUTemperature = new GPUTemperature();
            hardwareData.GPUMemoryUsage = new GPUMemoryUsage();
            hardwareData.GPUPower = new GPUPower();
            hardwareData.GPUModel = new GPUModel();
            hardwareData.RAMUsage = new RAMUsage();
            hardwareData.AvailableRAM = new AvailableRAM();
            hardwareData.CaseFan1Speed = new CaseFan1Speed();
            hardwareData.CaseFan2Speed = new CaseFan2Speed();
            hardwareData.HDDTemperature = new HDDTemperature();
            hardwareData.HDDUsage = new HDDUsage();
            hardwareData.UploadSpeed = new UploadSpeed();
            hardwareData.DownloadSpeed = new DownloadSpeed();
            hardwareData.CustomString = new CustomString();
            
            hardwareData.Date.show = true;
            hardwareData.Time.show = true;
            hardwareData.Weekday.show = true;
            hardwareData.CPUTemperature.show = true;
            hardwareData.CPUUsage.show = true;
            hardwareData.CPUPower.show = true;
            hardwareData.CPUFanSpeed.show = true;
            hardwareData.CPUModel.show = true;
            hardwareData.GPUTemperature.show = true;
            hardwareData.GPUMemoryUsage.show = true;
            hardwareData.GPUPower.show = true;
            hardwareData.GPUModel.show = true;
            hardwareData.RAMUsage.show = true;
            hardwareData.AvailableRAM.show = true;
            hardwareData.CaseFan1Speed.show = true;
            hardwareData.CaseFan2Speed.show = true;
            hardwareData.HDDTemperature.show = true;
            hardwareData.HDDUsage.show = true;
            hardwareData.UploadSpeed.show = true;
            hardwareData.DownloadSpeed.show = true;
            hardwareData.CustomString.show = true;
        }

        /// <summary>
        /// The setting is read on every call, so a change applies to the next day name. For
        /// example, Friday gives "Friday" under "en-US" and "星期五" under "zh-CN". The comparison is
        /// exact.
        /// </summary>
        private static string GetWeekdayString(DayOfWeek dayOfWeek)
        {
            // languageService is set by the worker's constructor; any setting other than "en-US"
            // yields Chinese names.
            if (languageService!.LoadLanguageSetting() == "en-US")
            {
                return dayOfWeek switch
                {
                    DayOfWeek.Monday => "Monday",
                    DayOfWeek.Tuesday => "Tuesday",
                    DayOfWeek.Wednesday => "Wednesday",
                    DayOfWeek.Thursday => "Thursday",
                    DayOfWeek.Friday => "Friday",
                    DayOfWeek.Saturday => "Saturday",
                    DayOfWeek.Sunday => "Sunday",
                    _ => "Monday"
                };
            }
            
            // The discard arm is reached only by values outside the seven days, such as
            // (DayOfWeek)7, which map to the Monday name.
            return dayOfWeek switch
            {
                DayOfWeek.Monday => "星期一",
                DayOfWeek.Tuesday => "星期二",
                DayOfWeek.Wednesday => "星期三",
                DayOfWeek.Thursday => "星期四",
                DayOfWeek.Friday => "星期五",
                DayOfWeek.Saturday => "星期六",
                DayOfWeek.Sunday => "星期日",
                _ => "星期一"
            };
        }
    }
}

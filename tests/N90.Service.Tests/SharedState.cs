using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using N90.Service.Models;
using N90.Shared;
using Xunit;

// setting.json, the registry stand-in and the stand-ins' variables are shared by every test.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace N90.Service.Tests
{
    /// <summary>
    /// Sets setting.json and the registry stand-in aside for a test, so it starts from the defaults,
    /// and puts them back afterwards; gives the test its own sensors and device files.
    /// </summary>
    public sealed class SharedState : IDisposable
    {
        public static readonly string RegistryFolder = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "RegistryStandIn");
        public static readonly string SettingsPath = ServiceAppSettings.GetSettingsPath();

        private readonly string registryBackup = RegistryFolder + ".test-backup";
        private readonly string? settings;
        private readonly string folder = Directory.CreateTempSubdirectory("n90-test").FullName;

        public SharedState()
        {
            settings = File.Exists(SettingsPath) ? File.ReadAllText(SettingsPath) : null;
            File.Delete(SettingsPath);
            if (Directory.Exists(RegistryFolder))
            {
                Directory.Move(RegistryFolder, registryBackup);
            }
            Environment.SetEnvironmentVariable("N90_SENSORS", null);
            Environment.SetEnvironmentVariable("N90_HID_DEVICE", null);
        }

        public string DevicePath => Path.Combine(folder, "display.txt");

        /// <summary>
        /// The sample PC that stubs/ ships and the README starts the program with.
        /// </summary>
        public static string SampleSensors
        {
            get
            {
                var dir = new DirectoryInfo(AppContext.BaseDirectory);
                while (!File.Exists(Path.Combine(dir.FullName, "stubs", "sensors.json")))
                {
                    dir = dir.Parent!;
                }
                return Path.Combine(dir.FullName, "stubs", "sensors.json");
            }
        }

        public string WriteSensors(string json)
        {
            var path = Path.Combine(folder, "sensors.json");
            File.WriteAllText(path, json);
            Environment.SetEnvironmentVariable("N90_SENSORS", path);
            return path;
        }

        public void WriteSettings(string json)
        {
            File.WriteAllText(SettingsPath, json);
        }

        public void PlugInDevice()
        {
            Environment.SetEnvironmentVariable("N90_HID_DEVICE", DevicePath);
        }

        /// <summary>
        /// The reports the display has received, in order.
        /// </summary>
        public List<byte[]> Packets()
        {
            if (!File.Exists(DevicePath))
            {
                return new List<byte[]>();
            }
            return File.ReadAllLines(DevicePath)
                .Select(line => line.Split('-').Select(hex => Convert.ToByte(hex, 16)).ToArray())
                .ToList();
        }

        /// <summary>
        /// Waits until a whole pass has reached the display: the custom text is sent last.
        /// </summary>
        public List<byte[]> WaitForPass()
        {
            for (var i = 0; i < 300 && !Packets().Any(p => p[2] == 0x70); i++)
            {
                Thread.Sleep(100);
            }
            var packets = Packets();
            Assert.Contains(packets, p => p[2] == 0x70);
            return packets;
        }

        /// <summary>
        /// A HardwareData with every reading built and hidden, as the tests start it.
        /// </summary>
        public static HardwareData NewHardwareData()
        {
            var data = new HardwareData();
            foreach (var property in typeof(HardwareData).GetProperties())
            {
                property.SetValue(data, Activator.CreateInstance(property.PropertyType));
            }
            return data;
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("N90_SENSORS", null);
            Environment.SetEnvironmentVariable("N90_HID_DEVICE", null);
            File.Delete(SettingsPath);
            if (settings != null)
            {
                File.WriteAllText(SettingsPath, settings);
            }
            if (Directory.Exists(RegistryFolder))
            {
                Directory.Delete(RegistryFolder, true);
            }
            if (Directory.Exists(registryBackup))
            {
                Directory.Move(registryBackup, RegistryFolder);
            }
            Directory.Delete(folder, true);
        }
    }
}

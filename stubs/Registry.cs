// Stand-in for Windows' registry (Microsoft.Win32.Registry and RegistryKey), which .NET does not
// offer off Windows. Each key is a small JSON file under RegistryStandIn in CommonApplicationData,
// read on each GetValue so that a hand edit applies. Only the members the service calls.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace Microsoft.Win32
{
    public static class Registry
    {
        public static readonly RegistryKey LocalMachine = new RegistryKey(Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "RegistryStandIn", "HKEY_LOCAL_MACHINE"));
    }

    public class RegistryKey
    {
        private readonly string path;

        internal RegistryKey(string path)
        {
            this.path = path;
        }

        private string FilePath => path + ".json";

        /// <summary>
        /// Opens the key, or makes it if absent.
        /// </summary>
        public RegistryKey CreateSubKey(string subkey)
        {
            var key = new RegistryKey(Path.Combine(path, subkey.Replace('\\', Path.DirectorySeparatorChar)));
            Directory.CreateDirectory(Path.GetDirectoryName(key.FilePath)!);
            if (!File.Exists(key.FilePath))
            {
                File.WriteAllText(key.FilePath, "{}");
            }
            return key;
        }

        public void SetValue(string name, object value)
        {
            var values = ReadValues();
            values[name] = JsonSerializer.SerializeToElement(value);
            File.WriteAllText(FilePath, JsonSerializer.Serialize(values));
        }

        /// <summary>
        /// Ints come back as ints and strings as strings; an absent name gives the default.
        /// </summary>
        public object? GetValue(string name, object? defaultValue)
        {
            if (!ReadValues().TryGetValue(name, out var value))
            {
                return defaultValue;
            }
            return value.ValueKind == JsonValueKind.Number ? value.GetInt32() : value.GetString();
        }

        private Dictionary<string, JsonElement> ReadValues()
        {
            return File.Exists(FilePath)
                ? JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(File.ReadAllText(FilePath)) ?? new Dictionary<string, JsonElement>()
                : new Dictionary<string, JsonElement>();
        }
    }
}

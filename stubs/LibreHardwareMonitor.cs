// Stand-in for LibreHardwareMonitorLib (LibreHardwareMonitor.Hardware), which reads the PC's own
// sensors on Windows and is not served here. It reads the PC from the JSON file that the variable
// N90_SENSORS names: a list of hardware, each with type, name, sensors and subHardware, each sensor
// with type, name and value. No variable: no hardware. Only the members the service calls.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace LibreHardwareMonitor.Hardware
{
    public enum HardwareType
    {
        Motherboard,
        SuperIO,
        Cpu,
        Memory,
        GpuNvidia,
        GpuAmd,
        GpuIntel,
        Storage,
        Network
    }

    public enum SensorType
    {
        Voltage,
        Current,
        Power,
        Clock,
        Temperature,
        Load,
        Fan,
        Flow,
        Control,
        Level,
        Factor,
        Data,
        SmallData,
        Throughput,
        TimeSpan,
        Energy,
        Noise
    }

    public interface IVisitor
    {
        void VisitComputer(IComputer computer);
        void VisitHardware(IHardware hardware);
        void VisitSensor(ISensor sensor);
        void VisitParameter(IParameter parameter);
    }

    public interface IParameter
    {
    }

    public interface IComputer
    {
        void Traverse(IVisitor visitor);
    }

    public interface IHardware
    {
        string Name { get; }
        HardwareType HardwareType { get; }
        ISensor[] Sensors { get; }
        IHardware[] SubHardware { get; }
        void Update();
        void Accept(IVisitor visitor);
    }

    public interface ISensor
    {
        string Name { get; }
        SensorType SensorType { get; }
        float? Value { get; }
        float? Min { get; }
        float? Max { get; }
        int Index { get; }
        string Identifier { get; }
        IHardware Hardware { get; }
    }

    public class Computer : IComputer
    {
        public bool IsCpuEnabled { get; set; }
        public bool IsGpuEnabled { get; set; }
        public bool IsMemoryEnabled { get; set; }
        public bool IsMotherboardEnabled { get; set; }
        public bool IsStorageEnabled { get; set; }
        public bool IsNetworkEnabled { get; set; }

        public IList<IHardware> Hardware { get; private set; } = new List<IHardware>();

        /// <summary>
        /// Every hardware in the file is listed whatever the Is...Enabled flags say, whereas
        /// LibreHardwareMonitor only opens the hardware groups whose flags are set.
        /// </summary>
        public void Open()
        {
            var path = Environment.GetEnvironmentVariable("N90_SENSORS");
            if (string.IsNullOrEmpty(path))
            {
                return;
            }

            var nodes = SensorFile.Read(path);
            Hardware = nodes.Select((node, i) => (IHardware)new FileHardware(path, node, new[] { i })).ToList();
        }

        public void Close()
        {
            Hardware = new List<IHardware>();
        }

        public void Accept(IVisitor visitor)
        {
            visitor.VisitComputer(this);
        }

        public void Traverse(IVisitor visitor)
        {
            foreach (var hardware in Hardware)
            {
                hardware.Accept(visitor);
            }
        }
    }

    internal class FileHardware : IHardware
    {
        private readonly string path;
        private readonly int[] position;
        private readonly FileSensor[] sensors;

        public FileHardware(string path, HardwareNode node, int[] position)
        {
            this.path = path;
            this.position = position;
            Name = node.Name;
            HardwareType = node.Type;
            sensors = node.Sensors.Select((s, i) => new FileSensor(this, s, i)).ToArray();
            SubHardware = node.SubHardware
                .Select((sub, i) => (IHardware)new FileHardware(path, sub, position.Append(i).ToArray()))
                .ToArray();
        }

        public string Name { get; }
        public HardwareType HardwareType { get; }
        public ISensor[] Sensors => sensors;
        public IHardware[] SubHardware { get; }

        /// <summary>
        /// Reads this hardware's sensor values from the file again, into the same sensor objects.
        /// </summary>
        public void Update()
        {
            var nodes = SensorFile.Read(path);
            // Unlike LibreHardwareMonitor, which polls the device, this stub finds the node again
            // by its index path in the file and matches sensors by position, not by name. If that
            // path no longer exists, the old values stay as they were.
            var node = nodes.ElementAtOrDefault(position[0]);
            foreach (var i in position.Skip(1))
            {
                node = node?.SubHardware.ElementAtOrDefault(i);
            }
            if (node == null)
            {
                return;
            }

            for (var i = 0; i < sensors.Length && i < node.Sensors.Count; i++)
            {
                sensors[i].Value = node.Sensors[i].Value;
            }
        }

        public void Accept(IVisitor visitor)
        {
            visitor.VisitHardware(this);
        }
    }

    internal class FileSensor : ISensor
    {
        private float? value;

        public FileSensor(IHardware hardware, SensorNode node, int index)
        {
            Hardware = hardware;
            Name = node.Name;
            SensorType = node.Type;
            Index = index;
            Value = node.Value;
        }

        public string Name { get; }
        public SensorType SensorType { get; }
        public int Index { get; }
        public IHardware Hardware { get; }
        public string Identifier => $"/{Hardware.Name}/{SensorType}/{Index}";
        public float? Min { get; private set; }
        public float? Max { get; private set; }

        public float? Value
        {
            get => value;
            set
            {
                this.value = value;
                if (value != null)
                {
                    Min = Min == null ? value : Math.Min(Min.Value, value.Value);
                    Max = Max == null ? value : Math.Max(Max.Value, value.Value);
                }
            }
        }
    }

    internal class HardwareNode
    {
        public HardwareType Type { get; set; }
        public string Name { get; set; } = "";
        public List<SensorNode> Sensors { get; set; } = new List<SensorNode>();
        public List<HardwareNode> SubHardware { get; set; } = new List<HardwareNode>();
    }

    internal class SensorNode
    {
        public SensorType Type { get; set; }
        public string Name { get; set; } = "";
        public float? Value { get; set; }
    }

    internal static class SensorFile
    {
        private static readonly JsonSerializerOptions Options = new JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = true,
            Converters = { new JsonStringEnumConverter() }
        };

        public static List<HardwareNode> Read(string path)
        {
            return JsonSerializer.Deserialize<List<HardwareNode>>(File.ReadAllText(path), Options)
                ?? new List<HardwareNode>();
        }
    }
}

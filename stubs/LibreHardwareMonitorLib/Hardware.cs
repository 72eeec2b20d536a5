// Stand-in for LibreHardwareMonitorLib on Linux: the members that hwmon calls, under the library's
// own names, reading and writing Linux's hwmon sysfs (HWMON_ROOT, default /sys/class/hwmon).
// Each hwmon* folder is one chip: tempK_input, fanK_input and pwmK become its sensors.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace LibreHardwareMonitor.Hardware
{
    public enum ControlMode { Undefined, Software, Default }
    public enum SensorType { Temperature, Fan, Control }
    public enum HardwareType { Motherboard, SuperIO, Cpu, GpuNvidia, GpuAmd, Storage }

    public interface IHardware
    {
        string Name { get; }
        HardwareType HardwareType { get; }
        IHardware[] SubHardware { get; }
        ISensor[] Sensors { get; }
        void Update();
    }

    public interface ISensor
    {
        string Name { get; }
        SensorType SensorType { get; }
        float? Value { get; }
        IControl Control { get; }
    }

    public interface IControl
    {
        ControlMode ControlMode { get; }
        void SetSoftware(float value);
        void SetDefault();
    }

    public class Computer
    {
        public bool IsCpuEnabled { get; set; }
        public bool IsGpuEnabled { get; set; }
        public bool IsMemoryEnabled { get; set; }
        public bool IsMotherboardEnabled { get; set; }
        public bool IsStorageEnabled { get; set; }
        public IList<IHardware> Hardware { get; private set; }

        public Computer() { Hardware = new List<IHardware>(); }

        /// <summary>
        /// IsMemoryEnabled is never read in this stub, so no memory hardware ever appears, while
        /// LibreHardwareMonitor adds memory hardware when it is set.
        /// </summary>
        public void Open()
        {
            string root = Environment.GetEnvironmentVariable("HWMON_ROOT") ?? "/sys/class/hwmon";
            var superIO = new List<IHardware>();
            if (Directory.Exists(root))
                foreach (var dir in Directory.GetDirectories(root, "hwmon*").OrderBy(d => d.Length).ThenBy(d => d, StringComparer.Ordinal))
                {
                    var chip = new Chip(dir);
                    bool on;
                    switch (chip.HardwareType)
                    {
                        case HardwareType.Cpu: on = IsCpuEnabled; break;
                        case HardwareType.GpuAmd: case HardwareType.GpuNvidia: on = IsGpuEnabled; break;
                        case HardwareType.Storage: on = IsStorageEnabled; break;
                        default: if (IsMotherboardEnabled) superIO.Add(chip); continue;
                    }
                    if (on) Hardware.Add(chip);
                }
            if (IsMotherboardEnabled) Hardware.Insert(0, new Board(superIO.ToArray()));
        }

        /// <summary>
        /// Only the list is cleared here; LibreHardwareMonitor also closes each hardware it
        /// removes.
        /// </summary>
        public void Close() { Hardware.Clear(); }
    }

    class Board : IHardware
    {
        public Board(IHardware[] sub)
        {
            SubHardware = sub;
            Sensors = new ISensor[0];
            var dmi = "/sys/class/dmi/id/board_name";
            Name = File.Exists(dmi) ? File.ReadAllText(dmi).Trim() : "Motherboard";
        }
        public string Name { get; private set; }
        public HardwareType HardwareType { get { return HardwareType.Motherboard; } }
        public IHardware[] SubHardware { get; private set; }
        public ISensor[] Sensors { get; private set; }
        public void Update() { }
    }

    class Chip : IHardware
    {
        static readonly Regex SensorFile = new Regex(@"^(?:(temp|fan)(\d+)_input|pwm(\d+))$");

        public Chip(string dir)
        {
            Name = Sensor.Read(Path.Combine(dir, "name")) ?? Path.GetFileName(dir);
            switch (Name)
            {
                case "coretemp": case "k10temp": HardwareType = HardwareType.Cpu; break;
                case "amdgpu": HardwareType = HardwareType.GpuAmd; break;
                case "nouveau": HardwareType = HardwareType.GpuNvidia; break;
                case "nvme": case "drivetemp": HardwareType = HardwareType.Storage; break;
                default: HardwareType = HardwareType.SuperIO; break;
            }
            SubHardware = new IHardware[0];
            Sensors = Directory.GetFiles(dir).Select(f => SensorFile.Match(Path.GetFileName(f))).Where(m => m.Success)
                .Select(m => new Sensor(dir, m.Groups[1].Success ? m.Groups[1].Value : "pwm", int.Parse(m.Groups[1].Success ? m.Groups[2].Value : m.Groups[3].Value)))
                .OrderBy(s => s.SensorType).ThenBy(s => s.Number).ToArray();
        }
        public string Name { get; private set; }
        public HardwareType HardwareType { get; private set; }
        public IHardware[] SubHardware { get; private set; }
        public ISensor[] Sensors { get; private set; }
        public void Update() { foreach (Sensor s in Sensors) s.Update(); }
    }

    // A pwm sensor is its own control: pwmK in %, pwmK_enable 1 for software and 2 for the chip's
    // automatic mode, which is what BIOS control is on Linux.
    class Sensor : ISensor, IControl
    {
        readonly string file, enable;
        public readonly int Number;

        public Sensor(string dir, string kind, int k)
        {
            Number = k;
            string p = Path.Combine(dir, kind + k);
            SensorType = kind == "temp" ? SensorType.Temperature : kind == "fan" ? SensorType.Fan : SensorType.Control;
            file = SensorType == SensorType.Control ? p : p + "_input";
            enable = p + "_enable";
            Name = Read(p + "_label") ?? SensorType + " #" + k;
        }
        public string Name { get; private set; }
        public SensorType SensorType { get; private set; }
        public float? Value { get; private set; }
        public IControl Control { get { return SensorType == SensorType.Control ? this : null; } }

        public void Update()
        {
            float v;
            Value = float.TryParse(Read(file), NumberStyles.Float, CultureInfo.InvariantCulture, out v)
                ? v / (SensorType == SensorType.Temperature ? 1000f : SensorType == SensorType.Control ? 2.55f : 1f) : (float?)null;
        }

        /// <summary>
        /// In this stub the mode is read back from pwmK_enable on every get, so it shows what the
        /// chip kept. In LibreHardwareMonitor it is the mode that was last set through SetSoftware
        /// or SetDefault.
        /// </summary>
        public ControlMode ControlMode
        {
            get
            {
                string e = Read(enable);
                return e == "1" ? ControlMode.Software : e != null && e != "0" ? ControlMode.Default : ControlMode.Undefined;
            }
        }

        public void SetSoftware(float value)
        {
            if (!(value >= 0 && value <= 100)) throw new ArgumentOutOfRangeException("value", "0 to 100");
            Write(enable, "1");
            Write(file, ((int)Math.Round(value * 2.55f)).ToString(CultureInfo.InvariantCulture));
        }

        public void SetDefault() { Write(enable, "2"); }

        internal static string Read(string path)
        {
            try { return File.ReadAllText(path).Trim(); } catch { return null; }
        }

        // A write that the chip refuses changes nothing; the mode read back tells.
        static void Write(string path, string v)
        {
            try { File.WriteAllText(path, v); } catch { }
        }
    }
}

// Stand-in for LibreHardwareMonitorLib (not served by the package registry here), with only the members XMoni calls.
// The CPU comes from /proc/cpuinfo and /proc/stat; other sensors from the file named by XMONI_SENSORS,
// one a line: HardwareType|hardware name|SensorType|sensor name|value
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace LibreHardwareMonitor.Hardware
{
    public enum HardwareType { Cpu, GpuNvidia, GpuAmd, GpuIntel }

    public enum SensorType { Load, Level, Temperature, Clock, Power, SmallData }

    public class Sensor
    {
        public string Name { get; internal set; }
        public SensorType SensorType { get; internal set; }
        public float? Value { get; internal set; }
    }

    public class Hardware
    {
        private readonly Func<Sensor[]> _read;

        internal Hardware(HardwareType type, string name, Func<Sensor[]> read)
        {
            HardwareType = type;
            Name = name;
            _read = read;
            Sensors = read();
        }

        public HardwareType HardwareType { get; }
        public string Name { get; }
        public Sensor[] Sensors { get; private set; }

        public void Update() => Sensors = _read();
    }

    public class Computer
    {
        public bool IsCpuEnabled { get; set; }
        public bool IsGpuEnabled { get; set; }
        /// <summary>
        /// Open ignores these three flags, so no memory, storage or network hardware ever appears,
        /// whereas the library adds such hardware when they are set.
        /// </summary>
        public bool IsMemoryEnabled { get; set; }
        public bool IsStorageEnabled { get; set; }
        public bool IsNetworkEnabled { get; set; }
        public List<Hardware> Hardware { get; } = new List<Hardware>();

        public void Open()
        {
            if (IsCpuEnabled) Hardware.Add(OpenCpu());
            foreach (var group in ReadSensorFile().GroupBy(r => (r.Type, r.Hardware)))
            {
                var key = group.Key;
                if (key.Type == HardwareType.Cpu ? IsCpuEnabled : IsGpuEnabled)
                    Hardware.Add(new Hardware(key.Type, key.Hardware,
                        () => ReadSensorFile().Where(r => r.Type == key.Type && r.Hardware == key.Hardware).Select(r => r.Sensor).ToArray()));
            }
        }

        public void Close() => Hardware.Clear();

        private static Hardware OpenCpu()
        {
            string name = File.ReadLines("/proc/cpuinfo").Where(l => l.StartsWith("model name"))
                .Select(l => l.Substring(l.IndexOf(':') + 1).Trim()).FirstOrDefault();
            // The CPU read from /proc has only this one total-load sensor, unlike the library,
            // which also gives per-core loads and clocks.
            var load = new Sensor { Name = "CPU Total", SensorType = SensorType.Load };
            long[] previous = null;
            return new Hardware(HardwareType.Cpu, string.IsNullOrEmpty(name) ? "CPU" : name, () =>
            {
                long[] now = ReadCpuTimes();
                if (previous != null && now[0] > previous[0])
                    load.Value = 100f * (1f - (float)(now[1] - previous[1]) / (now[0] - previous[0]));
                previous = now;
                return new[] { load };
            });
        }

        // Total and idle (idle + iowait) jiffies from the first line of /proc/stat
        private static long[] ReadCpuTimes()
        {
            long[] f = File.ReadLines("/proc/stat").First().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)
                .Skip(1).Take(8).Select(long.Parse).ToArray();
            return new[] { f.Sum(), f[3] + f[4] };
        }

        private static IEnumerable<(HardwareType Type, string Hardware, Sensor Sensor)> ReadSensorFile()
        {
            string path = Environment.GetEnvironmentVariable("XMONI_SENSORS");
            if (string.IsNullOrEmpty(path) || !File.Exists(path)) yield break;
            foreach (string line in File.ReadAllLines(path))
            {
                string[] f = line.Split('|').Select(s => s.Trim()).ToArray();
                if (f.Length == 5 && Enum.IsDefined(typeof(HardwareType), f[0]) && Enum.IsDefined(typeof(SensorType), f[2])
                    && float.TryParse(f[4], NumberStyles.Float, CultureInfo.InvariantCulture, out float value))
                    yield return ((HardwareType)Enum.Parse(typeof(HardwareType), f[0]), f[1],
                        new Sensor { Name = f[3], SensorType = (SensorType)Enum.Parse(typeof(SensorType), f[2]), Value = value });
            }
        }
    }
}

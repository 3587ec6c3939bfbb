/*
 * Samples CPU, GPU, memory, network and disk readings for a WinForms panel. Start launches a
 * background thread that opens a LibreHardwareMonitor Computer and sets up performance counters.
 * That thread then updates each hardware item, calls the Read methods, writes the results into
 * volatile fields and sleeps 200 ms before the next pass. The getters turn the -1 "not read"
 * sentinel into 0 or null, and take GPU values from the first entry of a sorted GPU list that is
 * rebuilt and swapped in whole on each pass. Disk data is queried from WMI on demand, and a
 * StringBuilder log, locked on itself, collects diagnostics that GetDebugInfo combines with the
 * live values.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Management;
using System.Net.NetworkInformation;
using System.Threading;
using System.Windows.Forms;
using LibreHardwareMonitor.Hardware;

namespace XMoni
{
    /// <summary>
    /// Shared state between the collection thread and UI callers; most sensor fields start at -1 so
    /// the getters can tell "not read yet" from a real zero.
    /// </summary>
    internal class HardwareMonitor
    {
        // most recent sensor values (written by collection thread, read by WinForms thread)
        private volatile float _cpuLoad = -1f;
        /// <summary>
        /// Written by ReadCpuFreqTemp on every tenth pass; GetCpuTemp returns null while it is
        /// still negative.
        /// </summary>
        private volatile float _cpuTemp = -1f;
        private volatile float _cpuFreq = -1f;
        /// <summary>
        /// Starts at 3000 so a base clock exists before WMI's MaxClockSpeed is first read;
        /// ReadCpuFreqTemp scales the performance-counter percentage by this value.
        /// </summary>
        private volatile float _cpuBaseFreq = 3000f;
        /// <summary>
        /// Assigned once by ReadCpuSensors from the first CPU hardware name, then kept.
        /// </summary>
        private string _cpuName = "";
        private volatile float[] _coreFreqs = new float[0];
        /// <summary>
        /// ReadGpuSensors fills a new list and assigns it only when complete, so a reader never
        /// sees a partly built list.
        /// </summary>
        private volatile List<GpuInfo> _gpus = new List<GpuInfo>();

        // GPU sensor snapshot
        public class GpuInfo
        {
            public string Name = "";
            public HardwareType Type;
            public float Load = -1f;
            public float Temp = -1f;
            public float Freq = -1f;
            public float Power = -1f;
            public float HotSpot = -1f;
            public float MemJunc = -1f;
            public float CudaLoad = -1f;
            public bool HasCuda;
            public float VramLoad = -1f;
            public float VramUsed = -1f;
            public float VramTotal = -1f;
            public int Index;
        }
        private volatile float _ramUsagePct = -1f;
        private volatile float _ramUsedGB = -1f;
        private volatile float _ramTotalGB = -1f;

        /// <summary>
        /// Both rates stay -1 until two passes with a counted adapter give a difference to divide.
        /// </summary>
        private volatile float _netUploadMBps = -1f;
        private volatile float _netDownloadMBps = -1f;
        /// <summary>
        /// Byte totals and timestamp from the previous ReadNetwork pass; MinValue marks that there
        /// is no earlier pass, so the first pass only records a baseline.
        /// </summary>
        private long _netPrevUp = 0;
        private long _netPrevDown = 0;
        private DateTime _netPrevTime = DateTime.MinValue;

        private Computer _computer;
        private Thread _collectThread;
        private volatile bool _running;
        /// <summary>
        /// Windows "Available MBytes"; ReadMemory derives used RAM as total minus this.
        /// </summary>
        private PerformanceCounter _ramCounter;
        /// <summary>
        /// Reports CPU performance as a percentage of the base clock, which ReadCpuFreqTemp
        /// converts to MHz.
        /// </summary>
        private PerformanceCounter _cpuPerfCounter;

        /// <summary>
        /// Diagnostic text written by the collection thread and read by GetDebugInfo; access is
        /// locked on the builder itself.
        /// </summary>
        private System.Text.StringBuilder _sensorLog = new System.Text.StringBuilder();
        /// <summary>
        /// Makes GetPhysicalDiskInfo log the disk list only on its first successful enumeration.
        /// </summary>
        private bool _diskLogged;
        /// <summary>
        /// Number of completed loop passes; it drives the every-10th, 50th and 300th schedules and
        /// the first-pass logging.
        /// </summary>
        private int _iterCount = 0;

        /// <summary>
        /// A single "GPU Engine" instance picked by InitGpuPerfCounter; set to null once a read
        /// throws, after which it is not consulted again.
        /// </summary>
        private PerformanceCounter _gpuPerfCounter;

        /// <summary>
        /// One physical drive together with the ready drive letters that live on it.
        /// </summary>
        public class PhysicalDiskInfo
        {
            public string Model = "";
            public string Serial = "";
            public string HealthStatus = "";
            public float ReadMBps;
            public float WriteMBps;
            public float? Temp;
            /// <summary>
            /// Sizes are bytes divided by 2^30.
            /// </summary>
            public struct DriveInfo { public string Letter; public float UsedGB; public float TotalGB; }
            public List<DriveInfo> Drives = new List<DriveInfo>();
        }
        /// <summary>
        /// Disk list that GetDebugInfo reuses between WMI scans; _diskCacheAge counts the calls
        /// left before the next scan.
        /// </summary>
        private PhysicalDiskInfo[] _cachedDisks;
        private int _diskCacheAge = 0;
        /// <summary>
        /// Most recent accepted result, returned when a fresh scan comes back empty or with an
        /// unknown model.
        /// </summary>
        private PhysicalDiskInfo[] _lastGoodDisks;

        // ---- System Info collection ----
        public class SystemInfoItem
        {
            public string Name = "";
            public string ValueStr = "--";
            public string UnitStr = "";
            public Color ValueColor = Color.Gray;
        }

        // ---- public getters for WinForms panel ----

        public float GetCpuLoad() { return _cpuLoad >= 0 ? _cpuLoad : 0f; }
        public float? GetCpuTemp() { return _cpuTemp >= 0 ? _cpuTemp : (float?)null; }
        public float? GetCpuFreq() { return _cpuFreq >= 0 ? _cpuFreq : (float?)null; }
        /// <summary>
        /// Uses &gt; 0 rather than &gt;= 0 because a zero base clock would make any scaling
        /// meaningless.
        /// </summary>
        public float? GetCpuBaseFreq() { return _cpuBaseFreq > 0 ? _cpuBaseFreq : (float?)null; }
        public string GetCpuName() { return _cpuName; }
        public float[] GetCoreFreqs() { return _coreFreqs; }

        /// <summary>
        /// Hands out the published list itself; the collector does not modify a list after
        /// publishing it, it only replaces the reference.
        /// </summary>
        public List<GpuInfo> GetGpuInfos() { return _gpus ?? new List<GpuInfo>(); }
        public int GetGpuCount() { return _gpus != null ? _gpus.Count : 0; }

        /// <summary>
        /// Element 0 after the sort in ReadGpuSensors, so an NVIDIA adapter is preferred over AMD,
        /// and AMD over Intel.
        /// </summary>
        private GpuInfo PrimaryGpu => _gpus != null && _gpus.Count > 0 ? _gpus[0] : null;
        public float? GetGpuLoad() { var p = PrimaryGpu; return p != null && p.Load >= 0 ? p.Load : (float?)null; }
        /// <summary>
        /// Temperatures outside the open range 0–120 are treated as invalid and returned as null;
        /// GetGpuMemJunction uses the same window, while hot spot only rejects negatives.
        /// </summary>
        public float? GetGpuTemp() { var p = PrimaryGpu; return p != null && p.Temp > 0 && p.Temp < 120 ? p.Temp : (float?)null; }
        public float? GetGpuHotSpot() { var p = PrimaryGpu; return p != null && p.HotSpot >= 0 ? p.HotSpot : (float?)null; }
        public float? GetGpuMemJunction() { var p = PrimaryGpu; return p != null && p.MemJunc > 0 && p.MemJunc < 120 ? p.MemJunc : (float?)null; }
        public float? GetGpuFreq() { var p = PrimaryGpu; return p != null && p.Freq >= 0 ? p.Freq : (float?)null; }
        public float? GetGpuPower() { var p = PrimaryGpu; return p != null && p.Power >= 0 ? p.Power : (float?)null; }
        public float? GetGpuCudaLoad() { var p = PrimaryGpu; return p != null && p.CudaLoad >= 0 ? p.CudaLoad : (float?)null; }
        public bool HasCuda() { return PrimaryGpu != null ? PrimaryGpu.HasCuda : false; }
        public float? GetGpuVramLoad() { var p = PrimaryGpu; return p != null && p.VramLoad >= 0 ? p.VramLoad : (float?)null; }
        public float? GetGpuVramUsed() { var p = PrimaryGpu; return p != null && p.VramUsed >= 0 ? p.VramUsed : (float?)null; }
        public float? GetGpuVramTotal() { var p = PrimaryGpu; return p != null && p.VramTotal >= 0 ? p.VramTotal : (float?)null; }
        public float GetRamUsagePct() { return _ramUsagePct >= 0 ? _ramUsagePct : 0f; }
        public float GetRamUsedGB() { return _ramUsedGB >= 0 ? _ramUsedGB : 0f; }
        public float GetRamTotalGB() { return _ramTotalGB >= 0 ? _ramTotalGB : 0f; }
        public float GetNetUploadMBps() { return _netUploadMBps >= 0 ? _netUploadMBps : 0f; }
        public float GetNetDownloadMBps() { return _netDownloadMBps >= 0 ? _netDownloadMBps : 0f; }

        /// <summary>
        /// Queries WMI in three stages on the caller's thread: physical disks keyed by Index, then
        /// their partitions, then the logical disks tied to each partition, sized through
        /// DriveInfo. Only disks with at least one ready letter are kept, ordered by disk index and
        /// then by letter.
        /// </summary>
        public PhysicalDiskInfo[] GetPhysicalDiskInfo()
        {
            var list = new List<PhysicalDiskInfo>();
            try
            {
                // Keyed by the WMI disk Index that Win32_DiskPartition.DiskIndex refers back to; a
                // repeated index overwrites the earlier entry.
                var diskMap = new Dictionary<uint, PhysicalDiskInfo>();

                using (var diskSearcher = new ManagementObjectSearcher("SELECT * FROM Win32_DiskDrive"))
                using (var diskCollection = diskSearcher.Get())
                {
                    foreach (ManagementObject disk in diskCollection)
                    {
                        uint idx       = Convert.ToUInt32(disk["Index"]);
                        string mediaType = disk["MediaType"]?.ToString() ?? "";
                        string model   = (disk["Model"]?.ToString() ?? "Unknown").Trim();
                        // 标记移动磁盘/U盘
                        if (!string.IsNullOrEmpty(mediaType) && mediaType.Contains("Removable"))
                            model = "[USB] " + model;
                        var d = new PhysicalDiskInfo
                        {
                            Model  = model,
                            Serial = disk["SerialNumber"]?.ToString()?.Trim() ?? "",
                        };
                        diskMap[idx] = d;
                        if (!_diskLogged) lock (_sensorLog) _sensorLog.AppendLine($"[DISK] {idx}: {model}");
                    }
                }
                // Set after the whole first enumeration so every disk is logged once, not only the
                // first.
                if (!_diskLogged) _diskLogged = true;

                using (var partSearcher = new ManagementObjectSearcher("SELECT * FROM Win32_DiskPartition"))
                using (var partCollection = partSearcher.Get())
                {
                    foreach (ManagementObject part in partCollection)
                    {
                        try
                        {
                            uint diskIdx = Convert.ToUInt32(part["DiskIndex"]);
                            // Partitions whose disk was not returned by the first query are
                            // skipped.
                            if (!diskMap.ContainsKey(diskIdx)) continue;

                            // The DeviceID goes inside a quoted WQL literal where a backslash must
                            // be doubled, so the ASSOCIATORS query receives the escaped form.
                            string deviceId = (part["DeviceID"]?.ToString() ?? "")
                                .Replace("\\", "\\\\");
                            using (var logSearcher = new ManagementObjectSearcher(
                                "ASSOCIATORS OF {Win32_DiskPartition.DeviceID=\"" + deviceId + "\"} WHERE AssocClass=Win32_LogicalDiskToPartition"))
                            using (var logCollection = logSearcher.Get())
                            {
                                foreach (ManagementObject log in logCollection)
                                {
                                    // "C:" becomes "C", and is rebuilt as "C:\" for DriveInfo;
                                    // empty IDs are skipped.
                                    string letter = (log["DeviceID"]?.ToString() ?? "").TrimEnd(':');
                                    if (string.IsNullOrEmpty(letter)) continue;
                                    try
                                    {
                                        // Volumes that are not ready are left out, and an
                                        // exception on one volume only skips that volume. Example:
                                        // 512,110,190,592 bytes / 1,073,741,824 ≈ 476.9 GB.
                                        var di = new System.IO.DriveInfo(letter + ":\\");
                                        if (di.IsReady)
                                            diskMap[diskIdx].Drives.Add(new PhysicalDiskInfo.DriveInfo
                                            {
                                                Letter  = letter,
                                                TotalGB = di.TotalSize / 1073741824f,
                                                UsedGB  = (di.TotalSize - di.AvailableFreeSpace) / 1073741824f,
                                            });
                                    }
                                    catch { }
                                }
                            }
                        }
                        catch { }
                    }
                }

                // Disks with no ready drive letter are dropped here, so a disk holding only
                // unlettered partitions never appears.
                list.AddRange(diskMap.Values.Where(d => d.Drives.Count > 0));
                // Sorts by disk index by looking each entry up in the map by reference, since
                // PhysicalDiskInfo does not store its index.
                list = list.OrderBy(d => diskMap.First(kv => kv.Value == d).Key).ToList();
                foreach (var disk in list)
                    disk.Drives = disk.Drives.OrderBy(x => x.Letter).ToList();
            }
            catch (Exception ex) { lock (_sensorLog) _sensorLog.AppendLine("[DISK] Error: " + ex.Message); }

            // If fresh read failed or returned empty, use last good snapshot
            if (list.Count == 0 || list.Any(d => string.IsNullOrWhiteSpace(d.Model) || d.Model.IndexOf("UNKNOW", StringComparison.OrdinalIgnoreCase) >= 0))
            {
                // Use last good snapshot if available
                if (_lastGoodDisks != null && _lastGoodDisks.Length > 0) return _lastGoodDisks;
            }
            // Reached with a non-empty list of known models, or when no earlier snapshot exists;
            // in the second case even an empty list is stored and returned.
            _lastGoodDisks = list.ToArray();
            return _lastGoodDisks;
        }

        /// <summary>
        /// Each access yields a delegate that, when invoked on the caller's thread, builds a text
        /// report of the log, live readings and disks.
        /// </summary>
        public Func<string> GetDebugInfo => () =>
        {
            var sb = new System.Text.StringBuilder();
            string logText;
            lock (_sensorLog) logText = _sensorLog.ToString();
            // Keep only the last 12000 chars once the log exceeds 15000
            if (logText.Length > 15000) logText = logText.Substring(logText.Length - 12000);
            sb.Append(logText);
            sb.AppendLine();
            sb.AppendLine("=== Live Data ===");
            // Missing frequency or temperature prints as 0 through the ?? fallback.
            sb.AppendLine($"CPU: {GetCpuLoad():F1}% | {GetCpuFreq() ?? 0:F0} MHz | {GetCpuTemp() ?? 0:F0} C");
            var gpus = _gpus ?? new List<GpuInfo>();
            sb.AppendLine($"GPU count: {gpus.Count}");
            foreach (var g in gpus)
            {
                sb.AppendLine($"  [{g.Index}] {g.Name}: Load={g.Load:F1}% Freq={g.Freq:F0}MHz Power={g.Power:F0}W Temp={g.Temp:F0} HotSpot={g.HotSpot:F0} MemJunc={g.MemJunc:F0} CUDA={g.CudaLoad:F1}% VRAM={g.VramLoad:F1}% ({g.VramUsed:F0}/{g.VramTotal:F0}MB)");
            }
            sb.AppendLine($"RAM: {GetRamUsagePct():F1}% ({GetRamUsedGB():F1}/{GetRamTotalGB():F0} GB)");
            sb.AppendLine($"Net: Up={GetNetUploadMBps():F3} Down={GetNetDownloadMBps():F3} MB/s");
            sb.AppendLine();
            sb.AppendLine("--- Disks ---");
            // The age starts at 0, so the first call scans; it is then set to 30 and decremented
            // every call, giving one WMI scan per 30 calls.
            if (_diskCacheAge <= 0 || _cachedDisks == null) { _cachedDisks = GetPhysicalDiskInfo(); _diskCacheAge = 30; }
            _diskCacheAge--;
            foreach (var d in _cachedDisks ?? new PhysicalDiskInfo[0])
            {
                sb.AppendLine("  " + d.Model);
                foreach (var dr in d.Drives)
                    sb.AppendLine($"    {dr.Letter}: {dr.UsedGB:F1}/{dr.TotalGB:F0} GB ({(dr.TotalGB > 0 ? dr.UsedGB / dr.TotalGB * 100f : 0):F0}%)");
            }
            return sb.ToString();
        };

        /// <summary>
        /// The flag is set before the thread starts so the loop's first check already sees true.
        /// </summary>
        public void Start()
        {
            _running = true;
            _collectThread = new Thread(CollectLoop) { IsBackground = true };
            _collectThread.Start();
        }

        public void Stop()
        {
            _running = false;
            // Don't block WinForms thread — give collect loop a moment, then shutdown
            Thread.Sleep(300);
            _computer?.Close();
            _ramCounter?.Dispose(); _cpuPerfCounter?.Dispose(); _gpuPerfCounter?.Dispose();
        }

        /// <summary>
        /// Runs on the background thread. Each setup step has its own try, so a failure in one
        /// source leaves the others working, and any exception during a pass only skips the rest of
        /// that pass.
        /// </summary>
        private void CollectLoop()
        {
            // Initialize hardware monitor
            try
            {
                _computer = new Computer
                {
                    IsCpuEnabled = true,
                    IsGpuEnabled = true,
                    IsMemoryEnabled = true,
                    IsStorageEnabled = true,
                    IsNetworkEnabled = true
                };
                _computer.Open();
                // Logs every sensor that already has a value right after Open, once per run.
                DumpAllSensors();
            }
            catch (Exception ex) { lock (_sensorLog) _sensorLog.AppendLine("[HWM] Computer.Open failed: " + ex.Message); }

            try
            {
                // RAM counter (always available)
                _ramCounter = new PerformanceCounter("Memory", "Available MBytes");
            }
            catch { }

            try
            {
                // CPU performance counter
                _cpuPerfCounter = new PerformanceCounter(
                    "Processor Information", "% Processor Performance", "_Total");
                // The first NextValue of a calculated counter has no earlier sample, so this call
                // primes it and ReadCpuFreqTemp gets a real reading later.
                _cpuPerfCounter.NextValue();
            }
            catch { }

            // The GPU engine counter is optional; if none is found, GPU load comes only from LHM
            // sensors.
            try { InitGpuPerfCounter(); } catch { }

            while (_running)
            {
                try
                {
                    // Update all hardware, then read CPU, GPU, RAM, Net
                    foreach (var hw in _computer.Hardware)
                    {
                        // Each hardware item is updated separately so one failing device does not
                        // stop the others; the Read methods below rely on these refreshed sensor
                        // values.
                        try { hw.Update(); } catch { }
                    }

                    ReadCpuSensors();
                    ReadGpuSensors();
                    ReadMemory();
                    ReadNetwork();

                    // Slow: CPU freq/temp every 10 iterations (~2s)
                    if (_iterCount % 10 == 0)
                        ReadCpuFreqTemp();

                    // Log CPU sensor values once after first update
                    if (_iterCount == 0)
                    {
                        // Runs only on pass 0, after the first Update, to record which CPU sensors
                        // actually report values.
                        foreach (var hw in _computer.Hardware)
                        {
                            if (hw.HardwareType == HardwareType.Cpu)
                            {
                                lock (_sensorLog) _sensorLog.AppendLine("[CPU] After first update - sensors with values:");
                                foreach (var s in hw.Sensors)
                                    if (s.Value.HasValue)
                                        lock (_sensorLog) _sensorLog.AppendLine($"  {s.SensorType,-10} {s.Name,-25} = {s.Value.Value:F1}");
                            }
                        }
                    }

                    // Trim debug log to the last 3000 chars every 50 iterations
                    if (_iterCount > 0 && _iterCount % 50 == 0 && _sensorLog.Length > 3000)
                    {
                        // Keeps the newest 3000 characters, so the log stays bounded even though
                        // every logging call appends.
                        lock (_sensorLog) _sensorLog.Remove(0, _sensorLog.Length - 3000);
                    }

                    // Incremented after the schedule checks, so pass 0 sees 0 for the first-run
                    // logging and the first frequency/temperature read.
                    _iterCount++;

                    // Light GC: generation 0 only, non-blocking.
                    if (_iterCount % 300 == 0)
                        GC.Collect(0, GCCollectionMode.Optimized, false);
                }
                catch { }

                // Outside the try, so even a failing pass waits 200 ms, which sets the pace at
                // roughly five passes per second plus work time.
                Thread.Sleep(200);
            }
        }

        // Diagnostic: dump ALL sensors (including names) from every hardware
        private void DumpAllSensors()
        {
            // Writes the hardware count, then each item with its sensor count and only the sensors
            // that hold a value.
            lock (_sensorLog) _sensorLog.AppendLine($"[HWM] HW count={_computer.Hardware.Count}");
            foreach (var hw in _computer.Hardware)
            {
                int count = 0;
                lock (_sensorLog) _sensorLog.AppendLine($"  [{hw.HardwareType}] {hw.Name} ({hw.Sensors.Length} sensors)");
                foreach (var s in hw.Sensors)
                {
                    if (s.Value.HasValue)
                    {
                        lock (_sensorLog) _sensorLog.AppendLine($"    {s.SensorType,-10} {s.Name,-25} = {s.Value.Value:F1}");
                        count++;
                    }
                }
                if (count == 0)
                    lock (_sensorLog) _sensorLog.AppendLine("    (no live sensor values)");
            }
        }

        /// <summary>
        /// Takes CPU load from Load sensors whose lowercased name contains "total"; if several
        /// match, the last one read wins.
        /// </summary>
        private void ReadCpuSensors()
        {
            foreach (var hw in _computer.Hardware)
            {
                if (hw.HardwareType != HardwareType.Cpu) continue;

                // Cache CPU name at first read
                if (string.IsNullOrEmpty(_cpuName)) _cpuName = hw.Name;

                foreach (var s in hw.Sensors)
                {
                    if (!s.Value.HasValue) continue;
                    string name = s.Name.ToLowerInvariant();
                    if (s.SensorType == SensorType.Load && name.Contains("total"))
                        _cpuLoad = s.Value.Value;
                }
            }
        }

        // Read CPU frequency and temperature
        private void ReadCpuFreqTemp()
        {
            // CPU frequency: WMI current and max clock speed
            try
            {
                // Reads only the first Win32_Processor row; the clock properties are in MHz.
                using (var s = new ManagementObjectSearcher("SELECT CurrentClockSpeed, MaxClockSpeed FROM Win32_Processor"))
                using (var objs = s.Get().GetEnumerator())
                    if (objs.MoveNext())
                    {
                        var o = (ManagementObject)objs.Current;
                        _cpuFreq = Convert.ToSingle(o["CurrentClockSpeed"]);
                        _cpuBaseFreq = Convert.ToSingle(o["MaxClockSpeed"]);
                    }
            }
            catch { }

            // Only use perf counter when WMI reports at or near the base clock
            if (_cpuFreq > 0 && _cpuBaseFreq > 0 && _cpuFreq <= _cpuBaseFreq * 1.05f)
            {
                try
                {
                    if (_cpuPerfCounter != null)
                    {
                        float perf = _cpuPerfCounter.NextValue();
                        // The counter is a percentage of the base clock, e.g. base 3600 MHz and
                        // perf 125 give 1.25 × 3600 = 4500 MHz. Readings outside 50–250 are
                        // ignored and the WMI value is kept.
                        if (perf > 50 && perf < 250)
                            _cpuFreq = perf / 100f * _cpuBaseFreq;
                    }
                }
                catch { }
            }

            // CPU temp: WMI MSAcpi first, then LHM
            try
            {
                // Only the first thermal zone returned is used.
                using (var s = new ManagementObjectSearcher(@"root\WMI", "SELECT * FROM MSAcpi_ThermalZoneTemperature"))
                using (var objs = s.Get().GetEnumerator())
                    if (objs.MoveNext())
                    {
                        double kelvin = Convert.ToDouble(((ManagementObject)objs.Current)["CurrentTemperature"]);
                        // CurrentTemperature is in tenths of a kelvin, e.g. 3131 gives (3131 −
                        // 2731.5) / 10 = 39.95 °C.
                        _cpuTemp = (float)((kelvin - 2731.5) / 10.0);
                    }
            }
            catch { }

            // Once _cpuTemp holds a positive value the LHM fallback is skipped.
            if (_cpuTemp > 0) return;

            // LHM CPU temp fallback
            foreach (var hw in _computer.Hardware)
            {
                if (hw.HardwareType != HardwareType.Cpu) continue;
                foreach (var s in hw.Sensors)
                {
                    if (!s.Value.HasValue) continue;
                    string name = s.Name.ToLowerInvariant();
                    if (s.SensorType == SensorType.Temperature)
                    {
                        // A package sensor is taken immediately and ends the scan of this CPU's
                        // sensors, replacing any core value seen before it; without one, the
                        // highest core temperature found is kept.
                        if (name.Contains("package"))
                        {
                            _cpuTemp = s.Value.Value;
                            break;
                        }
                        if (name.Contains("core"))
                        {
                            if (_cpuTemp <= 0 || s.Value.Value > _cpuTemp)
                                _cpuTemp = s.Value.Value;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Uses the first instance in enumeration order whose name marks a 3D or Graphics engine;
        /// only that one instance is ever read.
        /// </summary>
        private void InitGpuPerfCounter()
        {
            try
            {
                var pcc = new PerformanceCounterCategory("GPU Engine");
                foreach (var inst in pcc.GetInstanceNames())
                {
                    if (inst.Contains("engtype_3D") || inst.Contains("engtype_Graphics"))
                    {
                        _gpuPerfCounter = new PerformanceCounter("GPU Engine", "Utilization Percentage", inst);
                        _gpuPerfCounter.NextValue();
                        lock (_sensorLog) _sensorLog.AppendLine("[GPU] PerfCtr init: " + inst);
                        break;
                    }
                }
            }
            catch (Exception ex) { lock (_sensorLog) _sensorLog.AppendLine("[GPU] PerfCtr init failed: " + ex.Message); }
        }

        /// <summary>
        /// Builds a fresh GpuInfo for each NVIDIA, AMD or Intel adapter by matching LHM sensor
        /// names. It then clamps the percentages, sorts by vendor, may raise the primary load from
        /// the performance counter, and publishes the list.
        /// </summary>
        private void ReadGpuSensors()
        {
            var list = new List<GpuInfo>();
            int idx = 0;
            bool firstRun = _iterCount == 0;
            foreach (var hw in _computer.Hardware)
            {
                if (hw.HardwareType != HardwareType.GpuNvidia
                 && hw.HardwareType != HardwareType.GpuAmd
                 && hw.HardwareType != HardwareType.GpuIntel) continue;

                if (firstRun) lock (_sensorLog) _sensorLog.AppendLine($"[GPU] Found: {hw.Name} ({hw.HardwareType})");

                var gpu = new GpuInfo { Name = hw.Name, Type = hw.HardwareType, Index = idx++ };
                float loadSrc = -1f;
                float cudaSrc = -1f;
                foreach (var s in hw.Sensors)
                {
                    if (!s.Value.HasValue) continue;
                    string n = s.Name.ToLowerInvariant();
                    float v = s.Value.Value;

                    if (firstRun && (s.SensorType == SensorType.Load || s.SensorType == SensorType.Temperature))
                        lock (_sensorLog) _sensorLog.AppendLine($"  {s.SensorType,-10} {s.Name,-25} = {v:F1}");

                    // Load: exact LHM names, match D3D 3D vs GPU Core vs generic
                    if (s.SensorType == SensorType.Load || s.SensorType == SensorType.Level)
                    {
                        // Precedence depends on sensor order: "D3D 3D" always overwrites, "GPU
                        // Core" only replaces a lower or missing value, and other core names only
                        // fill an empty Load. GPU Core 55 then D3D 3D 40 gives 40; the reverse
                        // order gives 55.
                        if (s.Name == "D3D 3D") { gpu.Load = v; loadSrc = v; }
                        else if (s.Name == "GPU Core") { if (gpu.Load < 0 || v > gpu.Load) { gpu.Load = v; loadSrc = v; } }
                        else if (n.Contains("gpu") && n.Contains("core") && !n.Contains("memory") && !n.Contains("fb") && gpu.Load < 0) { gpu.Load = v; loadSrc = v; }

                        // CUDA: exact LHM name 'D3D Cuda', match compute path
                        if (s.Name == "D3D Cuda") { gpu.CudaLoad = v; cudaSrc = v; gpu.HasCuda = true; }
                        else if (n.Contains("cuda") || (n.Contains("compute") && n.Contains("d3d")))
                            if (gpu.CudaLoad < 0 || v > gpu.CudaLoad) { gpu.CudaLoad = v; cudaSrc = v; gpu.HasCuda = true; }

                        // VRAM
                        if (s.Name == "GPU Memory" || s.Name == "D3D Memory" || n.Contains("memory") || n.Contains("vram") || n.Contains("fb") || n.Contains("dedicated"))
                            gpu.VramLoad = v;
                    }

                    // Temperature
                    if (s.SensorType == SensorType.Temperature)
                    {
                        // Hot spot is matched first and memory/junction next; the remaining
                        // core/gpu temperature keeps the first value found.
                        if (n.Contains("hot") && n.Contains("spot")) gpu.HotSpot = v;
                        else if (n.Contains("memory") || n.Contains("junction")) gpu.MemJunc = v;
                        else if (n.Contains("core") || n.Contains("gpu"))
                        { if (!n.Contains("hot")) if (gpu.Temp < 0) gpu.Temp = v; }
                    }

                    // Frequency
                    if (s.SensorType == SensorType.Clock)
                    {
                        // The last core/gpu clock that is not a memory or video clock wins.
                        if (n.Contains("core") || n.Contains("gpu"))
                        { if (!n.Contains("memory") && !n.Contains("video")) gpu.Freq = v; }
                    }

                    // Power
                    if (s.SensorType == SensorType.Power)
                    {
                        // The last package, total or board power sensor wins.
                        if (n.Contains("package") || n.Contains("total") || n.Contains("board")) gpu.Power = v;
                    }

                    // VRAM data
                    if (s.SensorType == SensorType.SmallData)
                    {
                        // Used and total VRAM come from SmallData sensors, printed as MB in
                        // GetDebugInfo.
                        if (n.Contains("used")) { if (n.Contains("memory") || n.Contains("dedicated")) gpu.VramUsed = v; }
                        if (n.Contains("total")) { if (n.Contains("memory") || n.Contains("dedicated")) gpu.VramTotal = v; }
                    }
                }

                // Determine primary load
                gpu.Load = Math.Max(0, Math.Min(100, Math.Max(gpu.Load, gpu.CudaLoad)));
                // Load already holds max(Load, CudaLoad) clamped to 0–100, e.g. Load −1 with
                // CudaLoad 30 gives 30, and both −1 give 0. Load is therefore never negative here,
                // so an NVIDIA name without a CUDA sensor always copies Load into CudaLoad.
                if (gpu.CudaLoad < 0 && gpu.Load >= 0 && gpu.Name.IndexOf("NVIDIA", StringComparison.OrdinalIgnoreCase) >= 0)
                { gpu.CudaLoad = gpu.Load; gpu.HasCuda = true; }
                // A CudaLoad still at −1 becomes 0 here.
                gpu.CudaLoad = Math.Max(0, Math.Min(100, gpu.CudaLoad));

                // VRAM load fallback
                if (gpu.VramLoad < 0 && gpu.VramTotal > 0 && gpu.VramUsed >= 0)
                    gpu.VramLoad = gpu.VramUsed / gpu.VramTotal * 100f;
                // After the fallback, e.g. 6144 used of 8192 total gives 75%, the value is
                // clamped, and a missing VRAM load becomes 0.
                gpu.VramLoad = Math.Max(0, Math.Min(100, gpu.VramLoad));

                if (firstRun)
                    lock (_sensorLog) _sensorLog.AppendLine($"[GPU]   Load={gpu.Load:F1}% (src={loadSrc:F1}) CUDA={gpu.CudaLoad:F1}% (src={cudaSrc:F1})");

                list.Add(gpu);
            }

            // Sort: NVIDIA first
            list.Sort((a, b) =>
            {
                // Ranks NVIDIA 3, AMD 2 and others 1, comparing b to a for descending order;
                // List.Sort is not stable, so adapters of equal rank may not keep discovery order,
                // though Index still records it.
                int va = a.Type == HardwareType.GpuNvidia ? 3 : (a.Type == HardwareType.GpuAmd ? 2 : 1);
                int vb = b.Type == HardwareType.GpuNvidia ? 3 : (b.Type == HardwareType.GpuAmd ? 2 : 1);
                return vb.CompareTo(va);
            });

            // Supplement primary GPU load with perf counter (only if higher)
            try
            {
                if (_gpuPerfCounter != null)
                {
                    float pc = _gpuPerfCounter.NextValue();
                    // Only raises the primary load, never lowers it. Any exception here, including
                    // when the list is empty, clears the counter for the rest of the run.
                    if (pc > 0 && pc <= 100 && pc > list[0].Load)
                        list[0].Load = pc;
                }
            }
            catch { _gpuPerfCounter = null; }

            if (firstRun)
            {
                lock (_sensorLog) _sensorLog.AppendLine($"[GPU] Total: {list.Count}");
                foreach (var g in list)
                    lock (_sensorLog) _sensorLog.AppendLine($"[GPU]   {g.Name}: Load={g.Load:F1}% CUDA={g.CudaLoad:F1}% Temp={g.Temp:F0} Freq={g.Freq:F0} VRAM={g.VramUsed:F0}/{g.VramTotal:F0}");
            }

            // Publishes the completed list with a single reference write.
            _gpus = list;
        }

        /// <summary>
        /// Total RAM is read from WMI only while it is unknown; used memory and the percentage are
        /// recomputed every pass.
        /// </summary>
        private void ReadMemory()
        {
            try
            {
                if (_ramTotalGB <= 0)
                {
                    using (var os = new ManagementObjectSearcher("SELECT TotalVisibleMemorySize FROM Win32_OperatingSystem"))
                    using (var objs = os.Get().GetEnumerator())
                        if (objs.MoveNext())
                        {
                            var o = (ManagementObject)objs.Current;
                            // TotalVisibleMemorySize is in KB, so 16,777,216 KB / 1,048,576 = 16
                            // GB.
                            _ramTotalGB = Convert.ToUInt64(o["TotalVisibleMemorySize"]) / 1048576f;
                        }
                }

                // With no counter, available memory counts as 0, so used equals total and the
                // percentage reads 100.
                float availMB = _ramCounter?.NextValue() ?? 0;
                _ramUsedGB = _ramTotalGB - (availMB / 1024f);
                _ramUsagePct = _ramTotalGB > 0 ? (_ramUsedGB / _ramTotalGB) * 100f : 0;
            }
            catch { }
        }

        /// <summary>
        /// Sums IPv4 byte counters over up, physical-looking adapters and turns the change since
        /// the previous pass into MiB/s.
        /// </summary>
        private void ReadNetwork()
        {
            try
            {
                DateTime now = DateTime.UtcNow;
                long totalUp = 0, totalDown = 0;
                bool anyUp = false;

                foreach (var ni in NetworkInterface.GetAllNetworkInterfaces())
                {
                    if (ni.OperationalStatus != OperationalStatus.Up) continue;
                    switch (ni.NetworkInterfaceType)
                    {
                        // These types leave the switch and go on to the name filters; every other
                        // type is skipped by the default branch.
                        case NetworkInterfaceType.Ethernet:
                        case NetworkInterfaceType.Wireless80211:
                        case NetworkInterfaceType.GigabitEthernet:
                        case NetworkInterfaceType.FastEthernetT:
                        case NetworkInterfaceType.FastEthernetFx:
                            break;
                        default: continue;
                    }
                    // The description is lowercased so the English and Chinese virtual, tunnel and
                    // Bluetooth markers, plus a "*" in the name or description, exclude the
                    // adapter.
                    string desc = ni.Description.ToLowerInvariant();
                    // Exclude virtual/non-physical adapters
                    if (desc.Contains("virtual") || desc.Contains("tunnel") || desc.Contains("bluetooth") ||
                        desc.Contains("vethernet") || desc.Contains("hyper-v") || desc.Contains("vpn") ||
                        desc.Contains("wan miniport") || desc.Contains("teredo") || desc.Contains("isatap") ||
                        desc.Contains("蓝牙") || desc.Contains("虚拟") || desc.Contains("隧道") ||
                        desc.Contains("pseudo") || desc.Contains("miniport") ||
                        ni.Name.ToLowerInvariant().Contains("*") || desc.Contains("*"))
                        continue;

                    try
                    {
                        // An adapter counts only if its statistics read succeeds; anyUp records
                        // whether any did.
                        var stats = ni.GetIPv4Statistics();
                        totalUp += stats.BytesSent;
                        totalDown += stats.BytesReceived;
                        anyUp = true;
                    }
                    catch { }
                }

                if (anyUp && _netPrevTime != DateTime.MinValue)
                {
                    double elapsed = (now - _netPrevTime).TotalSeconds;
                    // Very short intervals are skipped. Otherwise, e.g. 5,242,880 bytes over 0.25
                    // s gives 5,242,880 / 0.25 / 1,048,576 = 20 MiB/s.
                    if (elapsed > 0.02)
                    {
                        _netUploadMBps = (float)((totalUp - _netPrevUp) / elapsed / 1048576.0);
                        _netDownloadMBps = (float)((totalDown - _netPrevDown) / elapsed / 1048576.0);
                    }
                }
                // The baseline is updated on every pass, even when no rate was computed.
                _netPrevUp = totalUp;
                _netPrevDown = totalDown;
                _netPrevTime = now;
            }
            catch (Exception ex) { lock (_sensorLog) _sensorLog.AppendLine("[NET] Error: " + ex.Message); }
        }
    } // end class HardwareMonitor
} // end namespace XMoni

/*
 * Feeds HardwareMonitor a sensor file through the XMONI_SENSORS variable and checks the GPU list
 * it builds. The NVIDIA card must come first even though the file lists it second. Load, CUDA load
 * and VRAM share must be read from its lines. A value edited in the file must be picked up while
 * the monitor keeps running. Dispose clears the variable after the test so later tests do not read
 * this file.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Xunit;

namespace XMoni.Tests
{
    public class MonitorTests : IDisposable
    {
        public void Dispose() => Environment.SetEnvironmentVariable("XMONI_SENSORS", null);

        [Fact]
        public void ReportsCardsFromTheSensorFileNvidiaFirstAndFollowsEdits()
        {
            string[] amd = { "GpuAmd|AMD Radeon RX 7600|Load|GPU Core|55", "GpuAmd|AMD Radeon RX 7600|Temperature|GPU Core|48" };
            // Each line is device type|device name|sensor type|sensor name|value. The last line
            // has none of these fields and must not stop the cards from being read.
            string[] nvidia =
            {
                "GpuNvidia|NVIDIA GeForce RTX 4070|Load|D3D 3D|42",
                "GpuNvidia|NVIDIA GeForce RTX 4070|Load|D3D Cuda|30",
                "GpuNvidia|NVIDIA GeForce RTX 4070|SmallData|GPU Memory Used|4096",
                "GpuNvidia|NVIDIA GeForce RTX 4070|SmallData|GPU Memory Total|12288",
                "not a sensor line",
            };
            string path = Ui.WriteSensors(amd.Concat(nvidia).ToArray());
            var monitor = new HardwareMonitor();
            // A pool thread spins for two seconds so the CPU has real load, letting GetCpuLoad
            // report above zero while the test waits.
            var busyUntil = DateTime.Now.AddSeconds(2);
            Task.Run(() => { while (DateTime.Now < busyUntil) { } });
            monitor.Start();
            try
            {
                Assert.True(Ui.PumpUntil(() => monitor.GetGpuCount() == 2 && monitor.GetCpuLoad() > 0));
                var gpus = monitor.GetGpuInfos();
                Assert.Equal("NVIDIA GeForce RTX 4070", gpus[0].Name);
                Assert.Equal(42f, gpus[0].Load);
                Assert.Equal(30f, gpus[0].CudaLoad);
                Assert.True(gpus[0].HasCuda);
                // VRAM load is used over total as a percentage: 4096 / 12288 is one third, so
                // 33.33 to two places.
                Assert.Equal(100f / 3, gpus[0].VramLoad, 2);
                Assert.Equal("AMD Radeon RX 7600", gpus[1].Name);
                Assert.Equal(55f, gpus[1].Load);
                Assert.False(gpus[1].HasCuda);
                Assert.InRange(monitor.GetCpuLoad(), 0.01f, 100f);
                Assert.False(string.IsNullOrEmpty(monitor.GetCpuName()));

                // Only the D3D 3D value changes, from 42 to 80. Waiting for 80 shows the running
                // monitor re-reads the file.
                File.WriteAllLines(path, amd.Concat(nvidia.Select(l => l.Replace("D3D 3D|42", "D3D 3D|80"))));
                Assert.True(Ui.PumpUntil(() => monitor.GetGpuInfos()[0].Load == 80f));
            }
            finally { monitor.Stop(); File.Delete(path); }
        }
    }
}

/*
 * A debug window over its own new HardwareMonitor, started when the form is first shown and
 * stopped when it closes.
 */
namespace XMoni
{
    /// <summary>传感器测试窗口（--test）：不启动仪表盘，只显示新建监视器的调试信息</summary>
    internal class TestForm : DebugForm
    {
        public TestForm() : this(new HardwareMonitor()) { }

        private TestForm(HardwareMonitor monitor) : base(monitor.GetDebugInfo)
        {
            Shown += (_, _) => monitor.Start();
            FormClosed += (_, _) => monitor.Stop();
        }
    }
}

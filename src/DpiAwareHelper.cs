/*
 * DPI scale factors are the device's horizontal DPI divided by 144, so 96 DPI gives about 0.667
 * and 144 DPI gives 1.
 */
using System;
using System.Drawing;

namespace XMoni
{
    /// <summary>DPI 缩放，以 144 DPI 为基准</summary>
    internal static class DpiAwareHelper
    {
        private const float ReferenceDpi = 144f;

        public static float GetSystemDpiScale() => GetWindowDpiScale(IntPtr.Zero);

        public static float GetWindowDpiScale(IntPtr hwnd)
        {
            using (var g = Graphics.FromHwnd(hwnd))
                return g.DpiX / ReferenceDpi;
        }
    }
}

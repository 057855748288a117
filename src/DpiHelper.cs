/*
 * Turns the display DPI into a scale factor relative to 96 DPI and uses it to convert logical
 * pixel sizes into device pixels for WinForms controls. It tries the window's DPI first, then the
 * system DPI, then GDI+, and falls back to 1.
 */
using System;

namespace RennoVio
{
    internal static class DpiHelper
    {
        [System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "GetDpiForWindow")]
        private static extern uint GetDpiForWindow(IntPtr hwnd);

        [System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "GetDpiForSystem")]
        private static extern uint GetDpiForSystem();

        /// <summary>DPI 스케일 팩터 (1.0=100%, 1.5=150%, 2.0=200%)</summary>
        public static float GetScale(System.Windows.Forms.Control ctrl)
        {
            uint dpi = 0;
            try
            {
                // Only a control whose handle already exists is asked for its window DPI; any
                // other control goes straight to the system DPI.
                if (ctrl != null && ctrl.IsHandleCreated)
                    dpi = GetDpiForWindow(ctrl.Handle);
                if (dpi == 0)
                    dpi = GetDpiForSystem();
            }
            catch (EntryPointNotFoundException) { }
            catch (DllNotFoundException) { }

            // The factor is clamped to at least 1, so a display under 96 DPI never shrinks a
            // layout; 144 DPI gives 1.5.
            if (dpi > 0)
                return Math.Max(1f, dpi / 96f);

            try
            {
                using (var g = System.Drawing.Graphics.FromHwnd(IntPtr.Zero))
                {
                    if (g.DpiX > 0)
                        return Math.Max(1f, g.DpiX / 96f);
                }
            }
            catch { }

            return 1f;
        }

        /// <summary>논리 픽셀 -> DPI에 맞춘 실제 픽셀</summary>
        public static int Scale(System.Windows.Forms.Control ctrl, int logicalPx)
        {
            // Math.Round rounds ties to even: at scale 1.25, 10 logical px gives 12.5, which
            // becomes 12.
            return (int)Math.Round(logicalPx * (double)GetScale(ctrl));
        }
    }
}

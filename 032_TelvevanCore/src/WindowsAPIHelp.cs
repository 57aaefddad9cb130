/*
 * Wraps a few Windows user32 calls: one reports how long the user has been idle, another closes
 * visible windows of one class owned by the current process. Both public helpers return quietly
 * rather than throw on failure.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;

namespace Telvevan.Core
{
    public static class WindowsAPIHelp
    {
        private struct LASTINPUTINFO
        {
            [MarshalAs(UnmanagedType.U4)]
            public int cbSize;
            [MarshalAs(UnmanagedType.U4)]
            public UInt32 dwTime;
        }

        private delegate bool EnumWindowsProc(IntPtr hWnd, IntPtr lParam);

        [DllImport("user32.dll")]
        private static extern bool GetLastInputInfo(ref LASTINPUTINFO plii);

        [DllImport("user32.dll")]
        private static extern bool EnumWindows(EnumWindowsProc lpEnumFunc, IntPtr lParam);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern int GetWindowText(IntPtr hWnd, StringBuilder strText, int maxCount);
        [DllImport("user32.dll")]
        private static extern bool IsWindowVisible(IntPtr hWnd);
        [DllImport("user32.dll")]
        private static extern UInt32 GetWindowThreadProcessId(IntPtr hWnd, out Int32 lpdwProcessId);

        private const UInt32 WM_CLOSE = 0x0010;
        [DllImport("user32.dll")]
        private static extern IntPtr PostMessage(IntPtr hWnd, UInt32 Msg, IntPtr wParam, IntPtr lParam);

        [DllImport("user32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern int GetClassName(IntPtr hWnd, StringBuilder lpClassName, int nMaxCount);

        public static long GetLastClickSecondTime() {
            var lastInputInfo = new LASTINPUTINFO();
            // GetLastInputInfo requires cbSize to hold the struct's size before the call.
            lastInputInfo.cbSize = Marshal.SizeOf(lastInputInfo);

            if (!GetLastInputInfo(ref lastInputInfo))
                return 0;

            // Both values are millisecond tick counts that wrap; unsigned subtraction still gives
            // the right gap. Example: tick 1500 and last input 4294967000 give 1796 ms, which
            // becomes 1 second.
            return (long)unchecked((uint)Environment.TickCount - lastInputInfo.dwTime) / 1000;
        }

        /// <summary>
        /// 通过枚举活动窗体关闭弹出的文件对话框窗体，需先获取进程ID
        /// </summary>
        public static void CloseOpenFileDialog() {
            try {
                EnumWindows(new EnumWindowsProc(delegate (IntPtr hWnd, IntPtr lParam) {
                    StringBuilder sb = new StringBuilder(256);
                    GetClassName(hWnd, sb, 256);
                    // Only visible windows whose class name equals this string are checked, and
                    // only those owned by this process are sent WM_CLOSE.
                    if (sb.ToString() == "#32770" && IsWindowVisible(hWnd)) {
                        Int32 nProcess;
                        GetWindowThreadProcessId(hWnd, out nProcess);
                        // PostMessage queues the message and does not wait for the window to
                        // handle it.
                        if (nProcess == Process.GetCurrentProcess().Id)
                            PostMessage(hWnd, WM_CLOSE, IntPtr.Zero, IntPtr.Zero);
                    }
                    // Returning true keeps the enumeration going over every top-level window.
                    return true;
                }), IntPtr.Zero);
            }
            catch (Exception) { }
        }
    }
}

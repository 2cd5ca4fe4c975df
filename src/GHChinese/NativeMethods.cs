/*
 * Declares user32 imports for sending a window message, releasing mouse capture, changing z-order,
 * enumerating top-level windows and reading or setting class names and titles, plus the message
 * and flag constants those calls take.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace GHChinese
{
    internal static class NativeMethods
    {
        // 窗口拖拽相关 - SendMessage
        [DllImport("user32.dll")]
        public static extern int SendMessage(IntPtr hWnd, int Msg, int wParam, int lParam);

        [DllImport("user32.dll")]
        public static extern bool ReleaseCapture();

        // 窗口置顶相关 - SetWindowPos
        [DllImport("user32.dll")]
        public static extern bool SetWindowPos(IntPtr hWnd, IntPtr hWndInsertAfter, int X, int Y, int cx, int cy, uint uFlags);

        // 顶级窗口枚举与窗口文本 - EnumWindows / GetClassName / GetWindowText / SetWindowText
        [DllImport("user32.dll")]
        public static extern bool EnumWindows(global::GHChineseMenu.EnumWindowsProc lpEnumFunc, IntPtr lParam);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        public static extern int GetClassName(IntPtr hWnd, StringBuilder lpClassName, int nMaxCount);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        public static extern int GetWindowText(IntPtr hWnd, StringBuilder lpString, int nMaxCount);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        public static extern bool SetWindowText(IntPtr hWnd, string lpString);

        // 常量定义
        public const int WM_NCLBUTTONDOWN = 0xA1;
        /// <summary>
        /// Sent as wParam with WM_NCLBUTTONDOWN after ReleaseCapture, it makes Windows treat a
        /// client-area press as a press on the caption.
        /// </summary>
        public const int HT_CAPTION = 0x2;
        /// <summary>
        /// Declared as int, so it must be wrapped as new IntPtr(-1) for the hWndInsertAfter
        /// argument.
        /// </summary>
        public const int HWND_TOPMOST = -1;
        /// <summary>
        /// OR-ed with SWP_NOSIZE (0x2 | 0x1 = 0x3), the X, Y, cx and cy arguments are ignored and
        /// only z-order changes.
        /// </summary>
        public const int SWP_NOMOVE = 0x2;
        public const int SWP_NOSIZE = 0x1;
    }
}

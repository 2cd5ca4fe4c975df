using System;
using System.Runtime.InteropServices;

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

        // 常量定义
        public const int WM_NCLBUTTONDOWN = 0xA1;
        public const int HT_CAPTION = 0x2;
        public const int HWND_TOPMOST = -1;
        public const int SWP_NOMOVE = 0x2;
        public const int SWP_NOSIZE = 0x1;
    }
}

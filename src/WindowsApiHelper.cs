using System;
using System.Runtime.InteropServices;

namespace Windows7Shortcuts
{
    /// <summary>
    /// P/Invoke declarations for the user32 functions used to register hotkeys and to place
    /// windows.
    /// </summary>
    public class WindowsApiHelper
    {
        [DllImport("user32.dll")]
        public static extern bool MoveWindow(IntPtr handle, int x, int y, int width, int height, bool redraw);

        [DllImport("user32.dll")]
        public static extern bool RegisterHotKey(IntPtr hWnd, int id, int fsModifiers, int vk);

        [DllImport("user32.dll")]
        public static extern bool UnregisterHotKey(IntPtr hWnd, int id);

        [DllImport("user32.dll")]
        public static extern IntPtr GetForegroundWindow();

        [DllImport("user32.dll")]
        public static extern bool ShowWindow(IntPtr hWnd, uint nCmdShow);

        [DllImport("user32.dll")]
        public static extern bool GetWindowPlacement(IntPtr hWnd, ref WINDOWPLACEMENT lpwndpl);
    }

    /// <summary>
    /// Flag values passed as fsModifiers to RegisterHotKey; they can be combined with bitwise OR.
    /// </summary>
    public enum WindowsModifierKey : uint
    {
        Alt = 1,
        Ctrl = 2,
        Shift = 4,
        WindowsKey = 8,
        HotKey = 786
    }

    /// <summary>
    /// Edge coordinates in the user32 layout. Width and height come from Right - Left and Bottom -
    /// Top.
    /// </summary>
    public struct RECT
    {
        public int Left;
        public int Top;
        public int Right;
        public int Bottom;
    }

    /// <summary>
    /// Placement of a window in the user32 layout. showCmd is 1 for a normal window and 3 for a
    /// maximized one; rcNormalPosition is the rectangle the window has when it is restored.
    /// </summary>
    public struct WINDOWPLACEMENT
    {
        public int length;
        public int flags;
        public uint showCmd;
        public System.Drawing.Point ptMinPosition;
        public System.Drawing.Point ptMaxPosition;
        public RECT rcNormalPosition;
    }

}

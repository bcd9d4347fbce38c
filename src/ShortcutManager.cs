/*
 * Snaps the foreground window of any program to the left, right, top or bottom half of a screen,
 * maximizes it, or restores it, in answer to global hotkeys. Construction registers the hotkeys on
 * the given form's window through user32, and ApplyShortcut picks the action from the hotkey id
 * carried in a message's WParam. Before each move, the window's restored rectangle is recorded
 * once per handle in a dictionary, and Normalize moves the window back to that rectangle. Dispose
 * unregisters the ids, empties the dictionary and clears the shared instance so Create can build a
 * new one.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace Windows7Shortcuts
{
    public class ShortcutManager : IDisposable
    {
        /// <summary>
        /// The layout last applied to a window by this class; a new entry starts as Maximized or
        /// Normal, taken from the placement read at capture time.
        /// </summary>
        public enum WindowState
        {
            AlignLeft,
            AlignRight,
            Maximized,
            Normal,
            AlignTop,
            AlignBottom
        }

        /// <summary>
        /// Per-window record of the restored rectangle captured before the first snap, plus the
        /// layout set by the latest action.
        /// </summary>
        public class WindowStatus
        {
            public int Top;
            public int Left;
            public int Width;
            public int Height;
            public WindowState State;
        }

        /// <summary>
        /// Hotkey ids passed to RegisterHotKey; Windows sends the matching id back in WParam, which
        /// ApplyShortcut switches on, so each id must stay distinct.
        /// </summary>
        private const int LeftAlignShortCutId = 2001;
        private const int RightAlignShortCutId = 2002;
        private const int TopAlignShortCutId = 2003;
        private const int BottomAlignShortCutId = 2004;
        private const int MaximizeShortCutId = 2005;
        private const int NormalizeShortCutId = 2006;
        private const int ShiftLeftShortCutId = 2007;
        private const int ShiftRightShortCutId = 2008;

        /// <summary>
        /// Keyed by window handle; PersistWindowState adds the entries, and only Dispose removes
        /// them.
        /// </summary>
        private Dictionary<IntPtr, WindowStatus> _windowStatus = new Dictionary<IntPtr, WindowStatus>();
        private static int _shortCutId;
        private Form _form;
        /// <summary>
        /// A parameterless void delegate, so the lambdas can be handed to Control.Invoke, which
        /// takes a Delegate.
        /// </summary>
        private delegate void RegisterDelegate();

        public static ShortcutManager _instance;

        /// <summary>
        /// Returns the shared instance; after the first call the form argument is ignored until
        /// Dispose clears _instance.
        /// </summary>
        public static ShortcutManager Create(Form form)
        {
            if (_instance == null)
            {
                _instance = new ShortcutManager(form);
            }
            return _instance;
        }

        private ShortcutManager(Form form)
        {
            _form = form;
            // Registration runs during construction, so the form must already have a window
            // handle, because Invoke needs one to marshal the call to the form's thread.
            InstallShortCuts();
        }

        public void Dispose()
        {
            // Each id is unregistered separately; UnregisterShortCut swallows exceptions, so a
            // failure on one id does not stop the rest or the cleanup below.
            UnregisterShortCut(MaximizeShortCutId);
            UnregisterShortCut(NormalizeShortCutId);
            UnregisterShortCut(LeftAlignShortCutId);
            UnregisterShortCut(RightAlignShortCutId);
            UnregisterShortCut(TopAlignShortCutId);
            UnregisterShortCut(BottomAlignShortCutId);
            UnregisterShortCut(ShiftLeftShortCutId);
            UnregisterShortCut(ShiftRightShortCutId);
            _windowStatus.Clear();
            _instance = null;
        }

        private void InstallShortCuts()
        {
            // Ctrl + Alt + Left; Left Align
            RegisterShortCut(Keys.Control | Keys.Alt | Keys.Left, LeftAlignShortCutId);

            // Ctrl + Alt + Right; Right Align
            RegisterShortCut(Keys.Control | Keys.Alt | Keys.Right, RightAlignShortCutId);

            // Ctrl + Alt + Up; Top Align
            RegisterShortCut(Keys.Control | Keys.Alt | Keys.Up, TopAlignShortCutId);

            // Ctrl + Alt + Down; bottom align
            RegisterShortCut(Keys.Control | Keys.Alt | Keys.Down, BottomAlignShortCutId);

            // Ctrl + Alt + Shift + Up; Maximize
            RegisterShortCut(Keys.Control | Keys.Alt | Keys.Shift | Keys.Up, MaximizeShortCutId);

            // Ctrl + Alt + Shift + Down; Normalize
            RegisterShortCut(Keys.Control | Keys.Alt | Keys.Shift | Keys.Down, NormalizeShortCutId);

            // Ctrl + Alt + Shift + Up; Shift Left
            RegisterShortCut(Keys.Control | Keys.Alt | Keys.Shift | Keys.Up, ShiftLeftShortCutId);

            // Ctrl + Alt + Shift + Down; Shift right
            RegisterShortCut(Keys.Control | Keys.Alt | Keys.Shift | Keys.Down, ShiftRightShortCutId);
        }

        /// <summary>
        /// Dispatches on the hotkey id in WParam; an id with no case here does nothing.
        /// </summary>
        public void ApplyShortcut(ref Message m)
        {
            switch (m.WParam.ToInt32())
            {
                case LeftAlignShortCutId:
                    AlignLeft();
                    break;
                case RightAlignShortCutId:
                    AlignRight();
                    break;
                case TopAlignShortCutId:
                    AlignTop();
                    break;
                case BottomAlignShortCutId:
                    AlignBottom();
                    break;
                case MaximizeShortCutId:
                    Maximize();
                    break;
                case NormalizeShortCutId:
                    Normalize();
                    break;
            }
        }


        /// <summary>
        /// Converts a WinForms Keys value into the separate modifier mask and key code that
        /// RegisterHotKey takes. For Ctrl+Alt+Left, the mask is Alt 1 | Ctrl 2 = 3, and the key
        /// code is Keys.Left, whose value is the Windows virtual-key code for the left arrow.
        /// </summary>
        private void RegisterShortCut(Keys shortCut, int shortCutId)
        {
            int modifiers = 0;
            if ((shortCut & Keys.Alt) == Keys.Alt)
                modifiers = modifiers | (int)WindowsModifierKey.Alt;
            if ((shortCut & Keys.Control) == Keys.Control)
                modifiers = modifiers | (int)WindowsModifierKey.Ctrl;
            if ((shortCut & Keys.Shift) == Keys.Shift)
                modifiers = modifiers | (int)WindowsModifierKey.Shift;
            // Clearing the modifier flags, which WinForms keeps above the key-code bits, leaves
            // only the virtual-key code.
            Keys virtualKeyCode = shortCut & ~Keys.Control & ~Keys.Shift & ~Keys.Alt;

            // The call runs on the form's thread because the hotkey is bound to the form's handle,
            // and its messages arrive on that thread's queue.
            _form.Invoke(new RegisterDelegate(() =>
            {
                _shortCutId = shortCutId;
                WindowsApiHelper.RegisterHotKey(_form.Handle, shortCutId, modifiers, (int)virtualKeyCode);
            }));
        }


        private void UnregisterShortCut(int shortCutId)
        {
            try
            {
                _form.Invoke(new RegisterDelegate(() =>
                {
                    WindowsApiHelper.UnregisterHotKey(_form.Handle, shortCutId);
                }));
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Restores the foreground window and moves it to its recorded rectangle; if none was
        /// recorded, GetPersistedWindowLocation captures the current placement, so the window goes
        /// to the restored rectangle it already had.
        /// </summary>
        private void Normalize()
        {
            var foregroundWindow = WindowsApiHelper.GetForegroundWindow();
            // SW_SHOWNORMAL
            WindowsApiHelper.ShowWindow(foregroundWindow, 1u);
            var windowStatus = GetPersistedWindowLocation(foregroundWindow);
            if (windowStatus != null)
                WindowsApiHelper.MoveWindow(foregroundWindow, windowStatus.Left, windowStatus.Top, windowStatus.Width, windowStatus.Height, true);
            SetState(foregroundWindow, WindowState.Normal);
        }

        private void Maximize()
        {
            var foregroundWindow = WindowsApiHelper.GetForegroundWindow();
            // The rectangle is captured before maximizing, so it is the restored one that
            // Normalize later returns to.
            PersistWindowState(foregroundWindow);
            // SW_SHOWMAXIMIZED
            WindowsApiHelper.ShowWindow(foregroundWindow, 3u);
            SetState(foregroundWindow, WindowState.Maximized);
        }

        private void AlignRight()
        {
            var foregroundWindow = WindowsApiHelper.GetForegroundWindow();
            PersistWindowState(foregroundWindow);

            // Showing the window normally first takes it out of the maximized state, so MoveWindow
            // sets a plain rectangle.
            WindowsApiHelper.ShowWindow(foregroundWindow, 1u);
            // The halves use the bounds of the screen holding this program's form, not the target
            // window's screen. For example, on a 1920x1080 screen at the origin the window becomes
            // 960x1080 at x 960.
            var width = Screen.GetBounds(_form).Width / 2;
            var height = Screen.GetBounds(_form).Height;
            var left = Screen.GetBounds(_form).X + width;
            var top = Screen.GetBounds(_form).Y;
            WindowsApiHelper.MoveWindow(foregroundWindow, left, top, width, height, true);
            SetState(foregroundWindow, WindowState.AlignRight);
        }

        private void AlignLeft()
        {
            var foregroundWindow = WindowsApiHelper.GetForegroundWindow();
            PersistWindowState(foregroundWindow);

            WindowsApiHelper.ShowWindow(foregroundWindow, 1u);
            // Left half: a 1920x1080 screen at the origin gives 960x1080 at x 0.
            var width = Screen.GetBounds(_form).Width / 2;
            var height = Screen.GetBounds(_form).Height;
            var left = Screen.GetBounds(_form).X;
            var top = Screen.GetBounds(_form).Y;
            WindowsApiHelper.MoveWindow(foregroundWindow, left, top, width, height, true);
            SetState(foregroundWindow, WindowState.AlignLeft);
        }

        private void AlignTop()
        {
            var foregroundWindow = WindowsApiHelper.GetForegroundWindow();
            PersistWindowState(foregroundWindow);

            WindowsApiHelper.ShowWindow(foregroundWindow, 1u);
            // Top half: full width and half height, for example 1920x540 at y 0 on a 1920x1080
            // screen at the origin.
            var width = Screen.GetBounds(_form).Width;
            var height = Screen.GetBounds(_form).Height / 2;
            var left = Screen.GetBounds(_form).X;
            var top = Screen.GetBounds(_form).Y;
            WindowsApiHelper.MoveWindow(foregroundWindow, left, top, width, height, true);
            SetState(foregroundWindow, WindowState.AlignTop);
        }

        private void AlignBottom()
        {
            var foregroundWindow = WindowsApiHelper.GetForegroundWindow();
            PersistWindowState(foregroundWindow);

            WindowsApiHelper.ShowWindow(foregroundWindow, 1u);
            var width = Screen.GetBounds(_form).Width;
            var height = Screen.GetBounds(_form).Height / 2;
            var left = Screen.GetBounds(_form).X;
            // The bottom half starts where the top half ends. For example, a height of 1080 gives
            // 540 at y 540 on a screen at the origin.
            var top = Screen.GetBounds(_form).Y + height;
            WindowsApiHelper.MoveWindow(foregroundWindow, left, top, width, height, true);
            SetState(foregroundWindow, WindowState.AlignBottom);
        }

        /// <summary>
        /// Returns the recorded rectangle for the window, capturing the current placement first
        /// when none exists, so the lookup below cannot miss.
        /// </summary>
        private WindowStatus GetPersistedWindowLocation(IntPtr window)
        {
            if (!_windowStatus.ContainsKey(window))
            {
                PersistWindowState(window);
            }
            return _windowStatus[window];
        }
        
        /// <summary>
        /// Records a window's placement only once per handle; later calls return without
        /// overwriting it. The stored rectangle is therefore the one from before the first snap or
        /// maximize, and it stays until Dispose.
        /// </summary>
        private void PersistWindowState(IntPtr window)
        {
            WINDOWPLACEMENT wp = new WINDOWPLACEMENT();
            // GetWindowPlacement expects length to hold the structure size before the call.
            wp.length = Marshal.SizeOf(wp);
            WindowsApiHelper.GetWindowPlacement(window, ref wp);
            if (_windowStatus.ContainsKey(window))
            {
                return;
            }

            // A showCmd of 3 is stored as Maximized and any other value, including minimized, as
            // Normal. Width and height come from the restored rectangle; for example, Left 100 and
            // Right 900 give a width of 800.
            _windowStatus.Add(window, new WindowStatus
            {
                State = (wp.showCmd == 3u) ? WindowState.Maximized : WindowState.Normal,
                Left = wp.rcNormalPosition.Left,
                Top = wp.rcNormalPosition.Top,
                Width = wp.rcNormalPosition.Right - wp.rcNormalPosition.Left,
                Height = wp.rcNormalPosition.Bottom - wp.rcNormalPosition.Top
            });
        }

        /// <summary>
        /// Updates the layout only for windows already recorded; each action above records the
        /// window before calling this, so the entry exists on those paths.
        /// </summary>
        private void SetState(IntPtr window, WindowState state)
        {
            if (_windowStatus.ContainsKey(window))
            {
                _windowStatus[window].State = state;
            }
        }
    }
}

using System;
using System.Windows.Forms;

namespace Windows7Shortcuts
{
    /// <summary>
    /// The program's window. It creates the ShortcutManager once its handle exists, hands it every
    /// hotkey message, and disposes it on closing, which releases the hotkeys.
    /// </summary>
    public class MainForm : Form
    {
        private ShortcutManager _shortcutManager;

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            _shortcutManager = ShortcutManager.Create(this);
        }

        /// <summary>
        /// WM_HOTKEY carries the shortcut id in WParam; every message still reaches the base class.
        /// </summary>
        protected override void WndProc(ref Message m)
        {
            if (m.Msg == (int)WindowsModifierKey.HotKey && _shortcutManager != null)
                _shortcutManager.ApplyShortcut(ref m);
            base.WndProc(ref m);
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            if (_shortcutManager != null)
                _shortcutManager.Dispose();
            base.OnFormClosed(e);
        }
    }
}

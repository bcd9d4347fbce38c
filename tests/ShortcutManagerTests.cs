/*
 * Tests the hotkeys end to end on an X display. Each test builds a Desktop, which starts an
 * xmessage window at a known 300x200 rectangle, shows a MainForm and focuses the xmessage window.
 * Press sends keys through xdotool and pumps the form's messages while polling the window's
 * geometry, so the hotkey is handled before the result is read. The expected halves are computed
 * from the form's screen bounds with origin 0,0, and Dispose closes the form and kills xmessage.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Xunit;

namespace Windows7Shortcuts.Tests
{
    /// <summary>
    /// Each test runs the program's MainForm beside an xmessage window, focuses that window,
    /// presses the keys with xdotool and reads from X where the window went.
    /// </summary>
    public class ShortcutManagerTests
    {
        /// <summary>
        /// Matches the -geometry argument given to xmessage; the restore tests expect the window
        /// back here.
        /// </summary>
        private static readonly Rectangle Start = new Rectangle(100, 100, 300, 200);

        private sealed class Desktop : IDisposable
        {
            /// <summary>
            /// Started as a field initializer, so it runs before the constructor searches for its
            /// window.
            /// </summary>
            private readonly Process _target = Process.Start("xmessage", "-geometry 300x200+100+100 -title target hi");
            private readonly string _window;
            public MainForm Form;

            public Desktop()
            {
                // --sync waits until the titled window is visible; Trim drops the trailing newline
                // so the id can be appended to later commands.
                _window = Xdotool("search --sync --onlyvisible --name ^target$").Trim();
                ShowProgram();
            }

            public Rectangle Screen => System.Windows.Forms.Screen.GetBounds(Form);

            /// <summary>
            /// Integer halving: a 1366-wide screen gives x 683 and width 683.
            /// </summary>
            public Rectangle RightHalf => new Rectangle(Screen.Width / 2, 0, Screen.Width / 2, Screen.Height);

            /// <summary>
            /// DoEvents lets OnLoad run, registering the hotkeys, before focus goes back to the
            /// target window.
            /// </summary>
            public void ShowProgram()
            {
                Form = new MainForm();
                Form.Show();
                Application.DoEvents();
                Xdotool("windowfocus --sync " + _window);
            }

            /// <summary>
            /// Returns the window's rectangle once it has moved, or after two seconds if it has not.
            /// </summary>
            public Rectangle Press(string keys)
            {
                var before = Geometry();
                Xdotool("key " + keys);
                var limit = DateTime.Now.AddSeconds(2);
                Rectangle now;
                do
                {
                    // The hotkey message reaches MainForm only while this thread pumps messages.
                    // If the keys move nothing, the loop runs the full two seconds and returns the
                    // unchanged rectangle.
                    Application.DoEvents();
                    now = Geometry();
                } while (now == before && DateTime.Now < limit);
                return now;
            }

            private Rectangle Geometry()
            {
                // --shell prints WINDOW=, X=, Y=, WIDTH=, HEIGHT= lines, so index 0 is the window
                // id and 1 to 4 are x, y, width and height.
                var values = Regex.Matches(Xdotool("getwindowgeometry --shell " + _window), @"=(-?\d+)")
                    .Cast<Match>().Select(m => int.Parse(m.Groups[1].Value)).ToArray();
                return new Rectangle(values[1], values[2], values[3], values[4]);
            }

            public void Dispose()
            {
                // A test may already have closed the form; closing it disposes the manager and
                // releases the hotkeys.
                if (!Form.IsDisposed)
                    Form.Close();
                Application.DoEvents();
                // Waiting for exit keeps this xmessage window from lingering into the next test.
                _target.Kill();
                _target.WaitForExit();
            }
        }

        private static string Xdotool(string arguments)
        {
            // timeout stops any xdotool run after ten seconds, so a --sync search that never
            // succeeds cannot hang the test.
            var start = new ProcessStartInfo("timeout", "10 xdotool " + arguments) { UseShellExecute = false, RedirectStandardOutput = true };
            using (var process = Process.Start(start))
            {
                // Reading stdout to the end before WaitForExit keeps a full pipe from blocking the
                // child.
                var output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return output;
            }
        }

        [Fact]
        public void CtrlAltLeftMovesTheForegroundWindowToTheLeftHalf()
        {
            using (var desktop = new Desktop())
                Assert.Equal(new Rectangle(0, 0, desktop.Screen.Width / 2, desktop.Screen.Height), desktop.Press("ctrl+alt+Left"));
        }

        [Fact]
        public void CtrlAltRightMovesTheForegroundWindowToTheRightHalf()
        {
            using (var desktop = new Desktop())
                Assert.Equal(desktop.RightHalf, desktop.Press("ctrl+alt+Right"));
        }

        [Fact]
        public void CtrlAltUpMovesTheForegroundWindowToTheTopHalf()
        {
            using (var desktop = new Desktop())
                Assert.Equal(new Rectangle(0, 0, desktop.Screen.Width, desktop.Screen.Height / 2), desktop.Press("ctrl+alt+Up"));
        }

        [Fact]
        public void CtrlAltDownMovesTheForegroundWindowToTheBottomHalf()
        {
            using (var desktop = new Desktop())
                Assert.Equal(new Rectangle(0, desktop.Screen.Height / 2, desktop.Screen.Width, desktop.Screen.Height / 2), desktop.Press("ctrl+alt+Down"));
        }

        [Fact]
        public void CtrlAltShiftUpMaximizesTheForegroundWindow()
        {
            using (var desktop = new Desktop())
                Assert.Equal(new Rectangle(Point.Empty, desktop.Screen.Size), desktop.Press("ctrl+alt+shift+Up"));
        }

        [Fact]
        public void CtrlAltShiftDownPutsTheWindowBackWhereItStoodBeforeItsFirstShortcut()
        {
            using (var desktop = new Desktop())
            {
                // The window is snapped and then maximized, so restore must skip both and reach
                // Start.
                desktop.Press("ctrl+alt+Left");
                desktop.Press("ctrl+alt+shift+Up");
                Assert.Equal(Start, desktop.Press("ctrl+alt+shift+Down"));
            }
        }

        [Fact]
        public void CtrlAltShiftDownLeavesAWindowNoShortcutTouchedWhereItIs()
        {
            using (var desktop = new Desktop())
                Assert.Equal(Start, desktop.Press("ctrl+alt+shift+Down"));
        }

        [Fact]
        public void ClosingMainFormReleasesTheHotkeysAndANewOneStartsWithNoRestoreData()
        {
            using (var desktop = new Desktop())
            {
                var left = desktop.Press("ctrl+alt+Left");
                desktop.Form.Close();
                // With the hotkeys released, Press times out and the window stays in the left
                // half.
                Assert.Equal(left, desktop.Press("ctrl+alt+Right"));

                desktop.ShowProgram();
                // Restore then goes back to the left half, where the window stood before the new
                // form's first shortcut, not to Start.
                Assert.Equal(desktop.RightHalf, desktop.Press("ctrl+alt+Right"));
                Assert.Equal(left, desktop.Press("ctrl+alt+shift+Down"));
            }
        }
    }
}

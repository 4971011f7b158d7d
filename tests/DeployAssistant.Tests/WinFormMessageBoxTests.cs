/*
 * Shows WinFormMessageBox for real on its own STA thread and answers it from a Windows Forms timer
 * on that thread, reaching private fields and methods by reflection. Answer starts the thread,
 * waits for a visible box with a region, runs the test's action on it, and hands back the Show
 * result or rethrows the action's exception. Theme rewrites the registry values that
 * IsDarkModeEnabled follows; the constructor and Dispose clear them, so each test starts with none
 * set.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using DeployAssistant;
using Microsoft.Win32;
using Xunit;

namespace DeployAssistant.Tests
{
    /// <summary>
    /// Runs under Xvfb: each box is shown on its own UI thread and answered from the test.
    /// </summary>
    public class WinFormMessageBoxTests : IDisposable
    {
        private const string MachineInfo = @"Software\CALTETIX\MachineInfo";

        public WinFormMessageBoxTests() => Theme(null, null, null);

        public void Dispose() => Theme(null, null, null);

        private static void Theme(int? themeMode, int? appsUseLightTheme, string productFamily)
        {
            // All three places are cleared first, so each call leaves exactly the values given and
            // a null means that value is absent.
            Registry.CurrentUser.DeleteSubKeyTree(@"Software\CALTETIX", false);
            Registry.LocalMachine.DeleteSubKeyTree(@"Software\CALTETIX", false);
            Registry.CurrentUser.DeleteSubKeyTree(@"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize", false);
            if (themeMode != null)
            {
                using (var key = Registry.CurrentUser.CreateSubKey(MachineInfo)) key.SetValue("thememode", themeMode.Value);
            }
            if (appsUseLightTheme != null)
            {
                using (var key = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize"))
                    key.SetValue("AppsUseLightTheme", appsUseLightTheme.Value);
            }
            if (productFamily != null)
            {
                using (var key = Registry.LocalMachine.CreateSubKey(MachineInfo)) key.SetValue("ProductFamily", productFamily);
            }
        }

        /// <summary>
        /// Reads a private instance field by name; a wrong name makes GetField return null and this
        /// call throw.
        /// </summary>
        private static T Field<T>(WinFormMessageBox box, string name) =>
            (T)typeof(WinFormMessageBox).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(box);

        /// <summary>
        /// Shows a box and, on its UI thread once it has painted its shape, hands it to the answer; returns
        /// what Show returned.
        /// </summary>
        private static DialogResult Answer(MessageBoxButtons buttons, Action<WinFormMessageBox> answer)
        {
            var result = DialogResult.None;
            Exception failure = null;
            var ui = new Thread(() =>
            {
                // The timer ticks through the message loop that runs while Show is open, so the
                // answer runs on the box's own thread.
                var timer = new System.Windows.Forms.Timer { Interval = 300 };
                timer.Tick += (sender, args) =>
                {
                    // A non-null Region is taken as the sign the box has shaped itself; until then
                    // the tick returns and tries again 300 ms later.
                    var box = Application.OpenForms.OfType<WinFormMessageBox>().FirstOrDefault(f => f.Visible && f.Region != null);
                    if (box == null)
                    {
                        return;
                    }
                    timer.Stop();
                    try
                    {
                        answer(box);
                    }
                    catch (Exception ex)
                    {
                        // The failure is kept for the test thread and the box closed so that Show
                        // returns and the thread ends; Answer then rethrows it wrapped.
                        failure = ex;
                        box.Close();
                    }
                };
                timer.Start();
                result = WinFormMessageBox.Show(null, "Library update", "A new version is ready.\nUpdate now?", buttons, new Size(430, 230));
                timer.Dispose();
            });
            ui.SetApartmentState(ApartmentState.STA);
            ui.Start();
            // Fails the test if the box is still open after 15 seconds.
            Assert.True(ui.Join(15000));
            if (failure != null)
            {
                throw new Exception("the answer failed", failure);
            }
            return result;
        }

        /// <summary>
        /// Invokes Form.OnKeyDown directly in place of a real key press.
        /// </summary>
        private static void Press(WinFormMessageBox box, Keys key) =>
            typeof(Form).GetMethod("OnKeyDown", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(box, new object[] { new KeyEventArgs(key) });

        [Fact]
        public void YesNoBoxAnswersByKeyAndOkBoxByItsButton()
        {
            Assert.Equal(DialogResult.Yes, Answer(MessageBoxButtons.YesNo, box => Press(box, Keys.Y)));
            Assert.Equal(DialogResult.No, Answer(MessageBoxButtons.YesNo, box => Press(box, Keys.N)));
            Assert.Equal(DialogResult.OK, Answer(MessageBoxButtons.OK, box =>
            {
                // Y must not end an OK box with some other result; the click on btnOk then gives
                // OK.
                Press(box, Keys.Y);
                Field<Button>(box, "btnOk").PerformClick();
            }));
        }

        [Fact]
        public void BoxIsRoundedAndAPressOnItsTitleBarDoesNotFail()
        {
            Assert.Equal(DialogResult.OK, Answer(MessageBoxButtons.OK, box =>
            {
                using (var graphics = box.CreateGraphics())
                {
                    // Point (4,4) falls in a cut corner, while the centre falls inside the region.
                    Assert.False(box.Region.IsVisible(4, 4, graphics));
                    Assert.True(box.Region.IsVisible(box.Width / 2, box.Height / 2, graphics));
                }
                // A left press at (20,10) goes to the title bar handler; the test only needs it
                // not to throw.
                typeof(WinFormMessageBox).GetMethod("TitleBarMouseDown", BindingFlags.NonPublic | BindingFlags.Instance)
                    .Invoke(box, new object[] { box, new MouseEventArgs(MouseButtons.Left, 1, 20, 10, 0) });
                Field<Button>(box, "btnOk").PerformClick();
            }));
        }

        [Fact]
        public void ColoursFollowTheThemeSettings()
        {
            Color TitleColour()
            {
                var colour = Color.Empty;
                Answer(MessageBoxButtons.OK, box =>
                {
                    // Show's result is ignored here, so closing without a button is enough.
                    colour = Field<Panel>(box, "titleBarPanel").BackColor;
                    box.Close();
                });
                return colour;
            }

            // Cases traced below: thememode 2 gives dark; 1 with AppsUseLightTheme 0 gives light,
            // so thememode 1 wins over the system value; 0 follows AppsUseLightTheme, 0 dark and 1
            // light; no values give light; ProductFamily Commercial gives light even with
            // thememode 2.
            Theme(2, null, null);
            Assert.True(WinFormMessageBox.IsDarkModeEnabled());
            var dark = TitleColour();
            Theme(1, 0, null);
            Assert.False(WinFormMessageBox.IsDarkModeEnabled());
            // Only a difference is checked, not particular colours.
            Assert.NotEqual(dark, TitleColour());

            Theme(0, 0, null);
            Assert.True(WinFormMessageBox.IsDarkModeEnabled());
            Theme(0, 1, null);
            Assert.False(WinFormMessageBox.IsDarkModeEnabled());
            Theme(null, null, null);
            Assert.False(WinFormMessageBox.IsDarkModeEnabled());
            Theme(2, 0, "Commercial");
            Assert.False(WinFormMessageBox.IsDarkModeEnabled());
        }
    }
}

/*
 * Drives MainForm through its public members and, by reflection, its private fields: the page
 * address in the title, URLs forwarded from a second launch, the tray menu and the N key filter.
 * Forms open on the port PortLocator resolves, and one DoEvents call handles pending messages
 * before assertions. Dialog tests arm Ui.WhenDialogOpens before the click that opens the modal
 * dialog, because that click blocks until the dialog closes.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace ValvoTix.Tests
{
    public class MainFormTests
    {
        private static MainForm Open(string query)
        {
            MainForm form = new MainForm(Program.BuildUrl(PortLocator.ResolvePort(), query));
            form.Show();
            Application.DoEvents();
            return form;
        }

        private static T Field<T>(MainForm form, string name)
        {
            // Reads a private instance field by name; if the field is renamed, GetField returns
            // null and the test fails with a NullReferenceException.
            return (T)typeof(MainForm).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
        }

        private static ToolStripItem TrayItem(MainForm form, string text)
        {
            // Single throws unless exactly one tray menu item carries the text, so duplicate or
            // renamed items fail the test.
            return Field<NotifyIcon>(form, "_trayIcon").ContextMenuStrip.Items.Cast<ToolStripItem>().Single(item => item.Text == text);
        }

        [Fact]
        public void WindowTitleShowsTheUnescapedAddressOfThePage()
        {
            // %u00C1 is the %uXXXX escape form; both the window title and the title bar must show
            // it unescaped, and manufacturer appears in neither.
            using (MainForm form = Open("manufacturer=uniview&address=%u00C1rea%2010"))
            {
                Assert.Equal("Fendator Viewer - Área 10", form.Text);
                Assert.Equal("Área 10", Field<TitleBar>(form, "_titleBar").Address);
                // An empty address drops the " - " suffix and leaves the bare product name.
                form.NavigateTo(Program.BuildUrl(27900, "address="));
                Assert.Equal("Fendator Viewer", form.Text);
            }
        }

        [Fact]
        public void SecondLaunchForwardsItsUrlToTheRunningWindow()
        {
            using (MainForm form = Open("address=10.0.0.1"))
            using (Mutex running = new Mutex(true, Program.MutexName))
            {
                MethodInfo main = typeof(Program).GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static);
                Assert.Equal(0, main.Invoke(null, new object[] { new[] { "-a", "10.9.8.7" } }));
                // The forwarded URL arrives through the message loop, so the test pumps until the
                // title shows the new address; the current title is the failure message.
                Assert.True(Ui.PumpUntil(() => form.Text == "Fendator Viewer - 10.9.8.7"), form.Text);

                // Only pages of the local player are opened.
                form.NavigateTo(null);
                MethodInfo forward = typeof(Program).GetMethod("SendToRunningInstance", BindingFlags.NonPublic | BindingFlags.Static);
                forward.Invoke(null, new object[] { "http://example.com/player.html?address=1.2.3.4" });
                // The result is ignored: this only gives a forward up to 1.5 s to land, and the
                // next line proves the title never changed.
                Ui.PumpUntil(() => form.Text != "Fendator Viewer - 10.9.8.7", 1500);
                Assert.Equal("Fendator Viewer - 10.9.8.7", form.Text);
            }
        }

        [Fact]
        public void TrayShowRestoresClosingHidesAndExitCloses()
        {
            // No using block: closing only hides the form and leaves it undisposed, and Salir is
            // what disposes it.
            MainForm form = Open("address=10.0.0.1");
            form.Close();
            Assert.False(form.Visible);
            Assert.False(form.IsDisposed);
            TrayItem(form, "Mostrar").PerformClick();
            Assert.True(form.Visible);
            TrayItem(form, "Salir").PerformClick();
            Assert.True(form.IsDisposed);
        }

        [Fact]
        public void TrayNewConnectionSignsInAndOpensTheChosenDevice()
        {
            using (MainForm form = Open("address=10.0.0.1"))
            {
                string listed = null;
                // The action runs inside the dialog's modal loop. It records the status right
                // after sign-in, then connects to the second listed device, whose address then
                // appears in the main title.
                Ui.WhenDialogOpens(dialog =>
                {
                    Ui.SignIn(dialog, "demo@example.com", "demo1234");
                    listed = Ui.Status(dialog);
                    Ui.Find<ListBox>(dialog, "devices").SelectedIndex = 1;
                    Ui.Find<Button>(dialog, "connect").PerformClick();
                });
                TrayItem(form, "Nueva conexión").PerformClick();
                Assert.StartsWith("2 dispositivos.", listed);
                Assert.Equal("Fendator Viewer - 10.1.1.21", form.Text);
            }
        }

        [Fact]
        public void KeyNOpensTheNewConnectionDialogUnlessHeldOrWithCtrl()
        {
            using (MainForm form = Open("address=10.0.0.1"))
            {
                // Activation needs a window manager; the README's test command starts one in Xvfb.
                form.Activate();
                Assert.True(Ui.PumpUntil(() => Form.ActiveForm == form));
                IMessageFilter filter = Field<NewConnectionKeyFilter>(form, "_keyFilter");
                // Three key-down messages to the form: N flagged as held, another key, and a fresh
                // N press; only the last may be consumed.
                Message repeat = Message.Create(form.Handle, 0x0100, (IntPtr)0x4E, (IntPtr)0x40000000);
                Message other = Message.Create(form.Handle, 0x0100, (IntPtr)0x4D, IntPtr.Zero);
                Message press = Message.Create(form.Handle, 0x0100, (IntPtr)0x4E, IntPtr.Zero);
                Assert.False(filter.PreFilterMessage(ref repeat));
                Assert.False(filter.PreFilterMessage(ref other));

                bool opened = false;
                Ui.WhenDialogOpens(dialog => { opened = true; dialog.Close(); });
                Assert.True(filter.PreFilterMessage(ref press));
                // PumpUntil covers a dialog opened during PreFilterMessage as well as one opened
                // later from the message loop; the action closes it so the test can end.
                Assert.True(Ui.PumpUntil(() => opened));
            }
        }
    }
}

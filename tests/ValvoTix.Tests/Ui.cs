/*
 * Lets tests drive WinForms without Application.Run: messages are pumped by hand, controls are
 * found by name anywhere in a form, and a timer acts on a NewConnectionForm once it becomes
 * visible. Parallel runs are turned off because tests share Application.OpenForms, the static
 * login address and the files beside the executable.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ValvoTix.Tests
{
    /// <summary>Drives forms from a test: pumps messages and works dialogs once they open.</summary>
    internal static class Ui
    {
        internal static bool PumpUntil(Func<bool> done, int timeoutMs = 10000)
        {
            // Polls about every 20 ms, pumping messages in between; the final check is returned so
            // the caller learns whether the condition held, not just that time ran out.
            DateTime end = DateTime.Now.AddMilliseconds(timeoutMs);
            while (!done() && DateTime.Now < end)
            {
                Application.DoEvents();
                System.Threading.Thread.Sleep(20);
            }
            return done();
        }

        internal static T Find<T>(Control parent, string name) where T : Control
        {
            // Searches all nested controls by Name; Single throws if the name is missing or
            // repeated.
            return (T)parent.Controls.Find(name, true).Single();
        }

        /// <summary>Runs the action on the first NewConnectionForm that opens, from inside its modal loop.</summary>
        internal static void WhenDialogOpens(Action<NewConnectionForm> action)
        {
            Timer timer = new Timer { Interval = 100 };
            timer.Tick += delegate
            {
                NewConnectionForm dialog = Application.OpenForms.OfType<NewConnectionForm>().FirstOrDefault(f => f.Visible);
                if (dialog != null)
                {
                    // Disposed before the action runs, so a nested message loop inside the action,
                    // such as a sign-in or connect click, cannot tick it again and run the action
                    // twice.
                    timer.Dispose();
                    action(dialog);
                }
            };
            timer.Start();
        }

        internal static void SignIn(NewConnectionForm dialog, string user, string password)
        {
            Find<TextBox>(dialog, "user").Text = user;
            Find<TextBox>(dialog, "password").Text = password;
            Find<Button>(dialog, "signIn").PerformClick();
        }

        internal static string Status(NewConnectionForm dialog)
        {
            return Find<Label>(dialog, "status").Text;
        }
    }
}

/*
 * Runs the command-line layer end to end: Program.Main is called through reflection with argument
 * arrays, CliArgs turns options into a query string, Program.BuildUrl wraps that in the local
 * player address, and PortLocator reads the port from the service XML beside the executable. The
 * help and port tests touch process-wide state (open forms, files on disk), so each closes or
 * restores what it changes.
 */
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace ValvoTix.Tests
{
    public class CliTests
    {
        [Fact]
        public void HelpOptionShowsTheHelpAndOpensNoWindow()
        {
            Form shown = null;
            // A WinForms timer only ticks while a message loop runs, so it fires inside whatever
            // loop Main uses to show help. It catches the visible window and closes it so Main can
            // return; disposing the timer first stops further ticks.
            Timer timer = new Timer { Interval = 100 };
            timer.Tick += delegate
            {
                shown = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Visible);
                if (shown != null)
                {
                    timer.Dispose();
                    shown.Close();
                }
            };
            timer.Start();
            MethodInfo main = typeof(Program).GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static);
            // Main is private and static, hence the reflection; with --help the -a address opens
            // nothing and Main still returns 0.
            Assert.Equal(0, main.Invoke(null, new object[] { new[] { "-a", "1.2.3.4", "--help" } }));
            Assert.Equal("ValvoTix", shown.Text);
            Assert.Empty(Application.OpenForms);
            Assert.True(CliArgs.Parse(new[] { "/h" }).ShowHelp);
            Assert.Contains("-a, --address", CliArgs.HelpText());
            Assert.False(CliArgs.Parse(new[] { "--address", "x" }).ShowHelp);
        }

        // The README's test command runs with TZ=UTC, so the event date is read as UTC. Serial days count
        // from 1900-01-01 (the code's 25567 days to 1970), so 2024-01-01 is 45290.
        [Fact]
        public void OptionsBecomeThePlayerUrlWithTheEventDateAsSerialDays()
        {
            // Keys come out in the parser's own order, not argument order: evdate is given first
            // but emitted last. The name=value form of --rtsp_port works, -z alone yields 1, and
            // --unknown with its value adds nothing. The 12:00 time adds half a day, giving the .5
            // fraction.
            string query = CliArgs.Parse(new[] { "--date", "2024-01-01 12:00:00", "-a", "10.0.0.5", "--rtsp_port=554", "-z", "--unknown", "x" }).ToQueryString();
            Assert.Equal("http://127.0.0.1:27900/player.html?v=5.0.0&address=10.0.0.5&rtspport=554&zero=1&evdate=45290.5",
                Program.BuildUrl(27900, query));
        }

        [Fact]
        public void ValuesFlagsAndNegativeNumbersFollowTheParsingRules()
        {
            string query = CliArgs.Parse(new[] { "-z", "off", "-d", "-N", "Puerta 1&2", "-e", "-5", "-u", "-w", "secreto" }).ToQueryString();
            // -u takes no value as the next token is an option; -d takes none as "-N" is no flag word.
            Assert.Equal("password=secreto&cameraname=Puerta%201%262&zero=0&dual=1&pre=-5", query);
            // A bare word, an unknown short option and a single letter written with two dashes all
            // add nothing, so the query is empty.
            Assert.Equal("", CliArgs.Parse(new[] { "address", "-x", "--a", "1" }).ToQueryString());
        }

        [Fact]
        public void PortComesFromTheServiceXmlNextToTheExe()
        {
            string dir = Path.GetDirectoryName(Application.ExecutablePath);
            string known = Path.Combine(dir, "fendator-view-player-service.xml");
            string other = Path.Combine(dir, "other-service.xml");
            // The shipped text is kept so the finally block can restore it, because later tests
            // resolve the port through the same file.
            string shipped = File.ReadAllText(known);
            Assert.Equal(27900, PortLocator.ResolvePort());
            try
            {
                File.WriteAllText(known, shipped.Replace("--port 27900", "--port 70000"));
                Assert.Equal(PortLocator.FallbackPort, PortLocator.ResolvePort());
                // While the known file holds an out-of-range port, the port comes from another XML
                // in the folder; extra spaces after --port are accepted and the first of two
                // --port options wins.
                File.WriteAllText(other, "<service><arguments>--port  28001 --port 28002</arguments></service>");
                Assert.Equal(28001, PortLocator.ResolvePort());
            }
            finally
            {
                File.WriteAllText(known, shipped);
                File.Delete(other);
            }
        }
    }
}

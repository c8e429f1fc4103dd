using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace ValvoTix
{
    internal static class Program
    {
        /// <summary>
        /// The "Global\" prefix puts the mutex in the machine-wide namespace, so launches from
        /// other sessions on the same machine also find the running instance.
        /// </summary>
        internal const string MutexName = "Global\\ValvoTix_SingleInstance";
        internal const string PipeName = "ValvoTix_Pipe";

        [STAThread]
        static int Main(string[] rawArgs)
        {
            CliArgs args = CliArgs.Parse(rawArgs);
            if (args.ShowHelp)
            {
                MessageBox.Show(CliArgs.HelpText(), "ValvoTix",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                return 0;
            }

            string query = args.ToQueryString();
            int port = PortLocator.ResolvePort();
            string url = BuildUrl(port, query);

            bool createdNew;
            Mutex mutex;
            // The mutex is requested already owned. createdNew is false when another process holds
            // the name, or when another user's instance holds it and opening it is denied, and then
            // this launch only forwards its URL and exits.
            try
            {
                mutex = new Mutex(true, MutexName, out createdNew);
            }
            catch (UnauthorizedAccessException)
            {
                mutex = null;
                createdNew = false;
            }
            using (mutex)
            {
                if (!createdNew)
                {
                    // The URL is built before this check so that a second launch forwards exactly
                    // the page it would have opened itself.
                    SendToRunningInstance(url);
                    return 0;
                }

                // This must run before the first WebBrowser is created. The emulation mode is read
                // when the control starts, so setting it later has no effect until the next
                // launch.
                EnableBrowserEmulation();

                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);

                Application.Run(new MainForm(url));
                // This keeps the mutex reachable until the message loop ends. Otherwise the GC
                // could finalize it early, and a later launch would wrongly become a second
                // primary instance.
                GC.KeepAlive(mutex);
            }
            return 0;
        }

        internal static string BuildUrl(int port, string query)
        {
            string url = "http://127.0.0.1:" + port + "/player.html?v=" + PlayerVersion.Value;
            if (!string.IsNullOrEmpty(query))
            {
                url += "&" + query;
            }
            return url;
        }

        private static void SendToRunningInstance(string url)
        {
            try
            {
                using (NamedPipeClientStream pipe = new NamedPipeClientStream(".",
                    PipeName, PipeDirection.Out))
                {
                    // Connect waits up to 3 s for the primary instance's listener. A timeout or
                    // other failure is swallowed, so the URL is dropped and this launch still
                    // exits with 0.
                    pipe.Connect(3000);
                    // No length prefix or terminator is written. The server reads until the client
                    // closes the pipe, so disposing the stream marks the end of the message.
                    byte[] buf = Encoding.UTF8.GetBytes(url ?? "");
                    pipe.Write(buf, 0, buf.Length);
                    pipe.Flush();
                }
            }
            catch { }
        }

        private static void EnableBrowserEmulation()
        {
            try
            {
                string exe = Path.GetFileName(Application.ExecutablePath);
                using (Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.CurrentUser
                    .CreateSubKey(@"Software\Microsoft\Internet Explorer\Main\FeatureControl\FEATURE_BROWSER_EMULATION"))
                {
                    if (key != null)
                    {
                        // The registry value is keyed by the executable file name only, so
                        // renaming the exe leaves the control in its default document mode.
                        key.SetValue(exe, 8000, Microsoft.Win32.RegistryValueKind.DWord);
                    }
                }
            }
            catch { }
        }
    }

    /// <summary>
    /// Interprets the command-line options and serializes the values into the query string
    /// consumed by the local viewer.
    /// </summary>
    internal sealed class CliArgs
    {
        internal bool ShowHelp { get; private set; }

        private readonly Dictionary<string, string> _raw = new Dictionary<string, string>(StringComparer.Ordinal);

        private CliArgs() { }

        /// <summary>
        /// Options are '--long', '-short' or '/short', with the value given inline after '=' or as
        /// the next argument. When an option repeats, the last value wins. Unknown options and
        /// non-option tokens are skipped.
        /// </summary>
        internal static CliArgs Parse(string[] args)
        {
            CliArgs cli = new CliArgs();
            if (args == null) return cli;

            for (int i = 0; i < args.Length; i++)
            {
                string token = args[i];
                if (string.IsNullOrEmpty(token)) continue;

                bool isLong;
                string body = StripPrefix(token, out isLong);
                // StripPrefix returns null for a bare '-' or '/', so those tokens are treated as
                // non-options.
                if (body == null) continue; // not an option

                string inline = null;
                int eq = body.IndexOf('=');
                if (eq >= 0)
                {
                    inline = body.Substring(eq + 1);
                    body = body.Substring(0, eq);
                }

                string canon = ResolveCanon(body, isLong);
                if (canon == null) continue; // unknown option — ignore silently

                if (canon == "help")
                {
                    cli.ShowHelp = true;
                    continue;
                }

                if (BoolCanon.Contains(canon))
                {
                    string val = inline;
                    // A boolean option only takes the next argument if it is a recognised literal.
                    // This way "-z -a host" leaves "-a" as its own option, and a bare flag means
                    // on.
                    if (val == null && i + 1 < args.Length && IsBoolLiteral(args[i + 1]))
                    {
                        val = args[++i];
                    }
                    // Any inline value that ParseBool does not recognise counts as off. For
                    // example, "--zero=maybe" stores "0".
                    bool on = (val == null) ? true : ParseBool(val);
                    cli._raw[canon] = on ? "1" : "0";
                }
                else
                {
                    string val = inline;
                    // A value-taking option with no usable next argument stores nothing, so it is
                    // left out of the query.
                    if (val == null && HasNextValue(args, i))
                    {
                        val = args[++i];
                    }
                    if (val != null)
                    {
                        cli._raw[canon] = val;
                    }
                }
            }
            return cli;
        }

        /// <summary>
        /// Keys are written in the fixed EmitOrder, not in command-line order. "date" is not in
        /// EmitOrder. It is turned into "evdate" and always appended last.
        /// </summary>
        internal string ToQueryString()
        {
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < EmitOrder.Length; i++)
            {
                string key = EmitOrder[i];
                string value;
                if (_raw.TryGetValue(key, out value))
                {
                    Append(sb, key, value);
                }
            }

            if (_raw.ContainsKey("date"))
            {
                string value;
                _raw.TryGetValue("date", out value);
                double serial = ToSerialFloatDays(value);
                // The serial is formatted with the invariant culture and up to 10 decimals, so the
                // separator is always '.' and fractions of a day keep sub-second precision.
                Append(sb, "evdate", serial.ToString("0.##########", System.Globalization.CultureInfo.InvariantCulture));
            }
            return sb.ToString();
        }

        private static void Append(StringBuilder sb, string key, string value)
        {
            if (sb.Length > 0) sb.Append('&');
            sb.Append(key);
            sb.Append('=');
            // Only values are escaped. Keys come from the fixed canonical names, which need no
            // escaping.
            sb.Append(EscapeValue(value));
        }

        internal static string EscapeValue(string value)
        {
            return Uri.EscapeDataString(value == null ? "" : value);
        }

        private static readonly DateTime EpochUtc = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        private const double SerialDaysOffset1970 = 25567.0;
        private const double MsPerDay = 86400000.0;

        /// <summary>
        /// This converts to fractional days on a serial scale where 1970-01-01 UTC equals 25567.
        /// Example: 1970-01-02 12:00 UTC is 1.5 days after the epoch, so the result is 25568.5.
        /// </summary>
        private static double ToSerialFloatDays(string dateValue)
        {
            DateTime dt = ParseLocalDate(dateValue);
            // The parsed local time is converted to UTC first, so the serial depends on the
            // machine's time zone offset.
            double ms = (dt.ToUniversalTime() - EpochUtc).TotalMilliseconds;
            return ms / MsPerDay + SerialDaysOffset1970;
        }

        private static DateTime ParseLocalDate(string dateValue)
        {
            // An empty value, "now" or "ahora" means the current local time. This lets a bare "-v"
            // (given as "-v=") still set evdate.
            if (string.IsNullOrEmpty(dateValue) ||
                string.Equals(dateValue, "ahora", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(dateValue, "now", StringComparison.OrdinalIgnoreCase))
            {
                return DateTime.Now;
            }

            string[] formats = { "yyyy-MM-dd HH:mm:ss", "yyyy-MM-dd HH:mm", "yyyy-MM-dd",
                                 "yyyy/MM/dd HH:mm:ss", "dd-MM-yyyy HH:mm:ss", "dd/MM/yyyy HH:mm:ss" };
            DateTime dt;
            if (DateTime.TryParseExact(dateValue, formats, System.Globalization.CultureInfo.InvariantCulture,
                                       System.Globalization.DateTimeStyles.AssumeLocal, out dt))
            {
                return dt;
            }
            // If no listed format matches, the general invariant parse is tried. If that also
            // fails, the current time is used instead of an error.
            if (DateTime.TryParse(dateValue, System.Globalization.CultureInfo.InvariantCulture,
                                  System.Globalization.DateTimeStyles.AssumeLocal, out dt))
            {
                return dt;
            }
            return DateTime.Now;
        }

        private static string StripPrefix(string token, out bool isLong)
        {
            isLong = false;
            if (token.StartsWith("--", StringComparison.Ordinal))
            {
                isLong = true;
                return token.Substring(2);
            }
            // The length check keeps a lone "-" or "/" from being read as an option with an empty
            // name.
            if (token.StartsWith("-", StringComparison.Ordinal) && token.Length > 1)
            {
                return token.Substring(1);
            }
            if (token.StartsWith("/", StringComparison.Ordinal) && token.Length > 1)
            {
                return token.Substring(1);
            }
            return null;
        }

        private static string ResolveCanon(string alias, bool isLong)
        {
            string canon;
            if (isLong)
            {
                // Long names are matched without regard to case, but '--' only accepts long names,
                // so "--a" is rejected.
                if (LongMap.TryGetValue(alias, out canon)) return canon;
                return null;
            }
            if (ShortMap.TryGetValue(alias, out canon)) return canon;
            // Short lookup is case-sensitive, so "-N" (cameraname) and "-n" differ. Long names
            // used after '-' or '/' still fall back to the case-insensitive map.
            if (LongMap.TryGetValue(alias, out canon)) return canon; // short and slash forms also accept long names
            return null;
        }

        private static readonly Dictionary<string, string> ShortMap = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            { "a", "address" }, { "p", "port" }, { "b", "rtspport" }, { "u", "user" },
            { "w", "password" }, { "m", "manufacturer" }, { "c", "camera" }, { "N", "cameraname" },
            { "s", "stream" }, { "z", "zero" }, { "d", "dual" }, { "l", "clip" }, { "t", "ptz" },
            { "r", "autorec" }, { "e", "pre" }, { "o", "post" }, { "v", "date" }, { "k", "key" },
            { "h", "help" }
        };

        private static readonly Dictionary<string, string> LongMap = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "address", "address" }, { "port", "port" }, { "rtspport", "rtspport" },
            { "rtsp-port", "rtspport" }, { "rtsp_port", "rtspport" }, { "username", "user" },
            { "user", "user" }, { "password", "password" }, { "manufacturer", "manufacturer" },
            { "channel", "camera" }, { "camera", "camera" }, { "cameraname", "cameraname" },
            { "stream", "stream" }, { "zero", "zero" }, { "dual", "dual" }, { "clip", "clip" },
            { "ptz", "ptz" }, { "autorec", "autorec" }, { "pre", "pre" }, { "post", "post" },
            { "date", "date" }, { "key", "key" }, { "help", "help" }
        };

        private static readonly HashSet<string> BoolCanon = new HashSet<string>(StringComparer.Ordinal)
        {
            "zero", "dual", "clip", "ptz", "autorec"
        };

        private static readonly string[] EmitOrder = new string[]
        {
            "address", "port", "rtspport", "user", "password", "manufacturer", "camera",
            "cameraname", "stream", "zero", "dual", "clip", "ptz", "autorec", "pre", "post", "key"
        };

        private static bool HasNextValue(string[] args, int index)
        {
            if (index + 1 >= args.Length) return false;
            string next = args[index + 1];
            if (string.IsNullOrEmpty(next)) return false;
            // A following token starting with '-' ends the option unless it parses as a number.
            // This keeps negative values such as "-e -5" attached to their option.
            if (next.StartsWith("-", StringComparison.Ordinal) && !IsNumericLike(next)) return false;
            return true;
        }

        private static bool IsNumericLike(string value)
        {
            double d;
            // NumberStyles.Any also accepts currency symbols and thousands separators, so tokens
            // like "-1,000" count as values too.
            return double.TryParse(value, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out d);
        }

        private static bool IsBoolLiteral(string value)
        {
            switch (value.Trim().ToLowerInvariant())
            {
                case "1": case "0": case "true": case "false":
                case "on": case "off": case "yes": case "no": case "si":
                    return true;
                default:
                    return false;
            }
        }

        private static bool ParseBool(string value)
        {
            switch (value.Trim().ToLowerInvariant())
            {
                case "1": case "true": case "on": case "yes": case "si": return true;
                default: return false;
            }
        }

        internal static string HelpText()
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("Uso: ValvoTix.exe [opciones]");
            sb.AppendLine();
            sb.AppendLine("  -a, --address        IP / dominio / numero P2P");
            sb.AppendLine("  -p, --port           Puerto de control del DVR (p.ej. 37777)");
            sb.AppendLine("  -b, --rtsp-port      Puerto RTSP (p.ej. 554)");
            sb.AppendLine("  -u, --username       Usuario");
            sb.AppendLine("  -w, --password       Contrasena");
            sb.AppendLine("  -m, --manufacturer   Fabricante (Fendator, Uniview...)");
            sb.AppendLine("  -c, --channel        Canal");
            sb.AppendLine("  -N, --cameraname     Nombre de camara");
            sb.AppendLine("  -s, --stream         Stream (1=sub, 0=main)");
            sb.AppendLine("  -z, --zero           Zero Channel on/off");
            sb.AppendLine("  -d, --dual           Modo dual on/off");
            sb.AppendLine("  -l, --clip           Clips on/off");
            sb.AppendLine("  -t, --ptz            Controles PTZ on/off");
            sb.AppendLine("  -r, --autorec        Autorec on/off");
            sb.AppendLine("  -e, --pre            PRE en segundos");
            sb.AppendLine("  -o, --post           POST en segundos");
            sb.AppendLine("  -v, --date           Fecha de evento yyyy-MM-dd HH:mm:ss (activa evdate; vacio/now = ahora)");
            sb.AppendLine("  -k, --key            Clave de cifrado del stream");
            sb.AppendLine("  -h, --help           Muestra esta ayuda");
            return sb.ToString();
        }
    }

    /// <summary>
    /// Locates the local viewer server port. Preference order:
    ///   1. The known service files next to the launcher carrying a <c>--port</c> argument.
    ///   2. Any other file matching <c>*.xml</c> next to the launcher carrying a <c>--port</c> argument.
    ///   3. Hardcoded fallback when no file yields a port.
    /// </summary>
    internal static class PortLocator
    {
        internal const int FallbackPort = 27847;

        // Known service file names, in the order we try them.
        private static readonly string[] KnownXmlNames = {
            "fendator-view-player-service.xml",
            "cra-viewer-service.xml",
        };

        /// <summary>
        /// Any I/O error while scanning the folder falls back to the fixed port instead of failing
        /// the launch.
        /// </summary>
        internal static int ResolvePort()
        {
            try
            {
                string dir = Path.GetDirectoryName(Application.ExecutablePath);
                if (string.IsNullOrEmpty(dir)) return FallbackPort;

                // Look for the known service files next to the exe with a valid --port
                for (int i = 0; i < KnownXmlNames.Length; i++)
                {
                    int port = TryReadPort(Path.Combine(dir, KnownXmlNames[i]));
                    if (port > 0) return port;
                }

                // Scan for any other .xml with --port
                string[] xmlFiles = Directory.GetFiles(dir, "*.xml");
                for (int i = 0; i < xmlFiles.Length; i++)
                {
                    int port = TryReadPort(xmlFiles[i]);
                    if (port > 0) return port;
                }
            }
            catch { }
            return FallbackPort;
        }

        private static int TryReadPort(string xmlPath)
        {
            try
            {
                if (!File.Exists(xmlPath)) return 0;
                string xml = File.ReadAllText(xmlPath);
                // Only the first "--port <digits>" match in the file is used, and the result must
                // be within 1 to 65535. Zero means no usable port was found.
                System.Text.RegularExpressions.Match m = System.Text.RegularExpressions.Regex.Match(xml, @"--port\s+(\d{1,5})");
                int port;
                if (m.Success && int.TryParse(m.Groups[1].Value, out port) && port >= 1 && port <= 65535) return port;
            }
            catch { }
            return 0;
        }
    }

    /// <summary>
    /// Minimal WebBrowser navigation helpers.
    /// </summary>
    internal static class BrowserNavigation
    {
        /// <summary>
        /// Forces a completely fresh reload of the current page, bypassing the browser cache.
        /// No-op when the WebBrowser control is null; errors are ignored.
        /// </summary>
        internal static void HardRefreshCompletely(WebBrowser browser)
        {
            if (browser == null) return;
            try { browser.Refresh(WebBrowserRefreshOption.Completely); } catch { }
        }
    }

    internal sealed partial class MainForm : Form
    {
        [DllImport("dwmapi.dll")]
        private static extern int DwmSetWindowAttribute(IntPtr hwnd, int attribute, ref int pvAttribute, int cbAttribute);

        private const int DWMWA_USE_IMMERSIVE_DARK_MODE = 20;
        private const int DWMWA_USE_IMMERSIVE_DARK_MODE_PRE_20H1 = 19;
        private const int DWMWA_CAPTION_COLOR = 35;
        private const int DWMWA_TEXT_COLOR = 36;

        private void ApplyDarkTitleBar()
        {
            try
            {
                IntPtr hwnd = Handle;
                int enabled = 1;
                // Attribute 20 is tried first; if it fails, the older value 19 is used.
                int result = DwmSetWindowAttribute(hwnd, DWMWA_USE_IMMERSIVE_DARK_MODE,
                    ref enabled, sizeof(int));
                // A non-zero HRESULT means attribute 20 was refused, so value 19 is tried next.
                // Failures of the colour attributes are ignored, leaving the default caption.
                if (result != 0)
                {
                    DwmSetWindowAttribute(hwnd, DWMWA_USE_IMMERSIVE_DARK_MODE_PRE_20H1,
                        ref enabled, sizeof(int));
                }
                int caption = ToColorRef(0x1E, 0x1E, 0x1E);
                DwmSetWindowAttribute(hwnd, DWMWA_CAPTION_COLOR, ref caption, sizeof(int));
                int text = ToColorRef(0xFF, 0xFF, 0xFF);
                DwmSetWindowAttribute(hwnd, DWMWA_TEXT_COLOR, ref text, sizeof(int));
            }
            catch { }
        }

        /// <summary>
        /// This packs a COLORREF as 0x00BBGGRR. Example: red 0x1E, green 0x1E, blue 0x1E gives
        /// 0x001E1E1E.
        /// </summary>
        private static int ToColorRef(int r, int g, int b)
        {
            return ((r & 0xFF)) | ((g & 0xFF) << 8) | ((b & 0xFF) << 16);
        }

        private static bool IsLocalPlayerUrl(string url)
        {
            Uri uri;
            if (!Uri.TryCreate(url, UriKind.Absolute, out uri)) return false;
            return uri.Scheme == Uri.UriSchemeHttp
                && string.Equals(uri.Host, "127.0.0.1", StringComparison.Ordinal)
                && string.Equals(uri.AbsolutePath, "/player.html", StringComparison.Ordinal)
                && string.IsNullOrEmpty(uri.UserInfo);
        }
    }
}

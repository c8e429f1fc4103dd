/*
 * Hosts a WebBrowser under a custom title bar in a form that stays in the tray and takes URLs from
 * other processes over a named pipe. A background thread reads each pipe message as a URL and
 * marshals it through BeginInvoke into NavigateTo. NavigateTo titles the window from the URL's
 * address parameter, navigates, and schedules the new-connection dialog when no address is
 * present. WndProc strips the standard caption, restores top-edge resizing and keeps the normal
 * window size across minimize and maximize. A user close only hides the window; the tray exit item
 * really closes it.
 */
using System;
using System.Drawing;
using System.IO;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace ValvoTix
{
    internal sealed partial class MainForm : Form
    {
        /// <summary>
        /// The auto-open dialog waits 800 ms before its first readiness check, then polls every 250
        /// ms, and after 15 s stops waiting and opens anyway.
        /// </summary>
        private const int AutoOpenFirstCheckMs = 800;
        private const int AutoOpenPollMs = 250;
        private const int AutoOpenTimeoutMs = 15000;
        private const string AppTitle = "Fendator Viewer";

        /// <summary>
        /// Mirrors the Win32 layout. On WM_NCCALCSIZE with a nonzero wParam, Rect0 holds the
        /// proposed window rectangle on entry and the client rectangle on return.
        /// </summary>
        private struct NCCALCSIZE_PARAMS { public RECT Rect0; public RECT Rect1; public RECT Rect2; public IntPtr WindowPos; }
        private struct RECT { public int Left, Top, Right, Bottom; }
        private struct WINDOWPOS { public IntPtr Hwnd, InsertAfter; public int X, Y, Cx, Cy; public uint Flags; }

        private const int WM_NCCALCSIZE = 0x0083;
        private const int WM_NCHITTEST = 0x0084;
        private const int WM_WINDOWPOSCHANGED = 0x0047;
        private const int HTCLIENT = 1, HTTOP = 12, HTTOPLEFT = 13, HTTOPRIGHT = 14;
        private const int ResizeEdge = 4;
        private const int ResizeCorner = 8;
        private const int SM_CYFRAME = 33;
        private const int SM_CXPADDEDBORDER = 92;
        private const uint SWP_NOSIZE = 0x0001;
        private const uint SWP_NOMOVE = 0x0002;
        private const uint SWP_NOZORDER = 0x0004;
        private const uint SWP_NOACTIVATE = 0x0010;
        private const uint SWP_FRAMECHANGED = 0x0020;

        [DllImport("user32.dll")]
        private static extern int GetSystemMetrics(int index);

        [DllImport("user32.dll")]
        private static extern bool IsZoomed(IntPtr hWnd);

        [DllImport("user32.dll")]
        private static extern bool SetWindowPos(IntPtr hWnd, IntPtr insertAfter, int x, int y, int cx, int cy, uint flags);

        private const int WM_SIZE = 0x0005;
        private const int WM_WINDOWPOSCHANGING = 0x0046;
        private const int SIZE_MINIMIZED = 1;
        private const int SIZE_MAXIMIZED = 2;

        [DllImport("user32.dll")]
        private static extern bool IsIconic(IntPtr hWnd);

        [DllImport("user32.dll")]
        private static extern bool GetWindowRect(IntPtr hWnd, out RECT rect);

        [DllImport("user32.dll")]
        private static extern bool SetForegroundWindow(IntPtr hWnd);

        [DllImport("user32.dll")]
        private static extern IntPtr GetForegroundWindow();

        [DllImport("user32.dll")]
        private static extern uint GetWindowThreadProcessId(IntPtr hWnd, IntPtr processId);

        [DllImport("user32.dll")]
        private static extern bool AttachThreadInput(uint idAttach, uint idAttachTo, bool fAttach);

        [DllImport("kernel32.dll")]
        private static extern uint GetCurrentThreadId();

        private readonly WebBrowser _browser;
        private readonly TitleBar _titleBar;
        private readonly NotifyIcon _trayIcon;
        private readonly string _initialUrl;
        private Thread _pipeThread;
        /// <summary>
        /// Written on the UI thread and read by the pipe thread, hence volatile. Clearing it ends
        /// the loop only after a pending WaitForConnection returns or throws.
        /// </summary>
        private volatile bool _pipeRunning;
        private bool _allowExit;
        /// <summary>
        /// True from load until the first completed document triggers the one-time hard refresh;
        /// while it is set, the auto-open timer treats the page as not ready.
        /// </summary>
        private bool _startupRefreshPending;
        /// <summary>
        /// Stops a second new-connection dialog from opening while one is showing, whether the
        /// request comes from the title bar menu, tray, key filter or timer.
        /// </summary>
        private bool _newConnectionOpen;
        private readonly NewConnectionKeyFilter _keyFilter;
        private readonly System.Windows.Forms.Timer _autoOpenTimer;
        private DateTime _autoOpenDeadline;
        /// <summary>
        /// Outer window size last seen in the normal state. It is empty until the first such
        /// WM_WINDOWPOSCHANGED, and while it is empty no restore size is forced.
        /// </summary>
        private Size _normalWindowSize = Size.Empty;
        /// <summary>
        /// Set when WM_SIZE reports minimized or maximized, and cleared after the next normal-state
        /// WM_WINDOWPOSCHANGED, so the restore can be forced back to _normalWindowSize.
        /// </summary>
        private bool _restoringFromMinimized;

        internal MainForm(string url)
        {
            _pipeRunning = true;
            _initialUrl = url;
            Text = AppTitle;
            StartPosition = FormStartPosition.CenterScreen;
            WindowState = FormWindowState.Maximized;
            MinimumSize = new Size(640, 480);

            // The tray icon below reuses this form icon, or the generic application icon when
            // extraction failed and Icon is null.
            Icon appIcon = LoadAppIcon();
            if (appIcon != null)
            {
                Icon = appIcon;
            }

            _browser = new WebBrowser();
            _browser.Dock = DockStyle.Fill;
            _browser.ScriptErrorsSuppressed = true;
            _browser.IsWebBrowserContextMenuEnabled = false;
            _browser.AllowWebBrowserDrop = false;
            _browser.WebBrowserShortcutsEnabled = true;
            Controls.Add(_browser);

            _titleBar = new TitleBar(this);
            _titleBar.AppName = AppTitle;
            _titleBar.MenuClick += delegate { ShowNewConnectionDialog(); };
            Controls.Add(_titleBar);
            Activated += delegate { _titleBar.Invalidate(); };
            Deactivate += delegate { _titleBar.Invalidate(); };

            _trayIcon = new NotifyIcon();
            _trayIcon.Icon = Icon ?? SystemIcons.Application;
            _trayIcon.Text = AppTitle;
            _trayIcon.Visible = true;

            ContextMenuStrip menu = new ContextMenuStrip();
            menu.Items.Add("Nueva conexión", null, new EventHandler(OnTrayNewConnection));
            menu.Items.Add("Mostrar", null, new EventHandler(OnTrayShow));
            menu.Items.Add("Salir", null, new EventHandler(OnTrayExit));
            _trayIcon.ContextMenuStrip = menu;
            _trayIcon.DoubleClick += new EventHandler(OnTrayShow);

            Load += new EventHandler(OnFormLoad);
            _keyFilter = new NewConnectionKeyFilter(TryOpenNewConnectionFromKey);
            // The filter is registered application-wide, which is why Dispose removes it again.
            Application.AddMessageFilter(_keyFilter);
            _autoOpenTimer = new System.Windows.Forms.Timer();
            _autoOpenTimer.Tick += new EventHandler(OnAutoOpenTimerTick);
            // Started last, once every field the pipe path uses is set. A URL that arrives before
            // the window handle exists makes BeginInvoke throw, and DispatchNavigate ignores that.
            StartPipeServer();
        }

        private static Icon LoadAppIcon()
        {
            try
            {
                return Icon.ExtractAssociatedIcon(Application.ExecutablePath);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// With no startup URL nothing is loaded. Otherwise the startup handler runs one hard
        /// refresh after the first completed document and then unsubscribes, while the title
        /// handler stays attached for every later page. The title is first taken from the URL, then
        /// replaced by the address the page reports.
        /// </summary>
        private void OnFormLoad(object sender, EventArgs e)
        {
            if (string.IsNullOrEmpty(_initialUrl))
            {
                return;
            }

            _startupRefreshPending = true;
            _browser.DocumentCompleted += new WebBrowserDocumentCompletedEventHandler(OnStartupDocumentCompleted);
            _browser.DocumentCompleted += new WebBrowserDocumentCompletedEventHandler(OnDocumentCompletedUpdateTitle);
            UpdateTitle(UrlAddress(_initialUrl));
            _browser.Navigate(_initialUrl);
            if (!UrlHasAddress(_initialUrl))
            {
                OpenNewConnectionWhenReady();
            }
        }

        private static bool UrlHasAddress(string url)
        {
            return !string.IsNullOrEmpty(UrlAddress(url));
        }

        /// <summary>
        /// Returns the value of the first query parameter named address, matched case-insensitively
        /// and passed through JsUnescape, or null. Parts with no name, no '=' or an empty value are
        /// skipped: in "?x=1&amp;Address=&amp;address=cam1" the empty Address is passed over and
        /// "cam1" is unescaped.
        /// </summary>
        private static string UrlAddress(string url)
        {
            if (string.IsNullOrEmpty(url))
            {
                return null;
            }

            int sep = url.IndexOf('?');
            if (sep < 0)
            {
                return null;
            }

            string query = url.Substring(sep + 1);
            foreach (string part in query.Split('&'))
            {
                int eq = part.IndexOf('=');
                if (eq <= 0)
                {
                    continue;
                }
                if (part.Substring(0, eq).Equals("address", StringComparison.OrdinalIgnoreCase) && eq < part.Length - 1)
                {
                    return EzCloudCredentials.JsUnescape(part.Substring(eq + 1));
                }
            }
            return null;
        }

        /// <summary>
        /// A null or blank address leaves the bare app title. Otherwise the trimmed address is
        /// appended after " - " and also shown on the title bar.
        /// </summary>
        private void UpdateTitle(string address)
        {
            string clean = address == null ? "" : address.Trim();
            Text = clean.Length == 0 ? AppTitle : AppTitle + " - " + clean;
            _titleBar.Address = clean;
        }

        /// <summary>
        /// Evaluates a page expression that yields the player config's DVR address or an empty
        /// string. A missing document, a script error or a non-string result gives null, which
        /// UpdateTitle shows as the bare title.
        /// </summary>
        private string ReadPlayerAddress()
        {
            try
            {
                HtmlDocument doc = _browser.Document;
                if (doc == null)
                {
                    return null;
                }
                object value = doc.InvokeScript("eval", new object[]
                {
                    "(typeof playerConfig !== 'undefined' && playerConfig && playerConfig.m_sDVRAddr) || ''"
                });
                return value as string;
            }
            catch
            {
                return null;
            }
        }

        private void OnDocumentCompletedUpdateTitle(object sender, WebBrowserDocumentCompletedEventArgs e)
        {
            // DocumentCompleted also fires for frames, so the address is read only once the whole
            // browser reports Complete.
            if (_browser.ReadyState == WebBrowserReadyState.Complete)
            {
                UpdateTitle(ReadPlayerAddress());
            }
        }

        /// <summary>
        /// Restarting resets both the deadline and the short first interval, so a later navigation
        /// without an address gets a fresh 15 s window.
        /// </summary>
        private void OpenNewConnectionWhenReady()
        {
            _autoOpenTimer.Stop();
            _autoOpenDeadline = DateTime.Now.AddMilliseconds(AutoOpenTimeoutMs);
            _autoOpenTimer.Interval = AutoOpenFirstCheckMs;
            _autoOpenTimer.Start();
        }

        /// <summary>
        /// The first tick switches to the poll interval. The dialog opens once the startup refresh
        /// has run and the browser is complete and idle, or once the deadline passes. The timer is
        /// stopped before the modal dialog, so it cannot keep ticking inside the dialog's message
        /// loop.
        /// </summary>
        private void OnAutoOpenTimerTick(object sender, EventArgs e)
        {
            _autoOpenTimer.Interval = AutoOpenPollMs;
            bool ready = !_startupRefreshPending &&
                         _browser.ReadyState == WebBrowserReadyState.Complete &&
                         !_browser.IsBusy;
            bool timedOut = DateTime.Now >= _autoOpenDeadline;
            if (!ready && !timedOut)
            {
                return;
            }

            _autoOpenTimer.Stop();
            RestoreWindow();
            ShowNewConnectionDialog();
        }

        /// <summary>
        /// Runs only once: the pending flag is cleared and the handler removed before the refresh,
        /// so a DocumentCompleted raised after the refresh does not start another one. Removing
        /// with a new delegate works because delegates with the same target and method compare
        /// equal.
        /// </summary>
        private void OnStartupDocumentCompleted(object sender, WebBrowserDocumentCompletedEventArgs e)
        {
            if (_browser.ReadyState != WebBrowserReadyState.Complete)
            {
                return;
            }
            if (!_startupRefreshPending)
            {
                return;
            }
            _startupRefreshPending = false;
            _browser.DocumentCompleted -= new WebBrowserDocumentCompletedEventHandler(OnStartupDocumentCompleted);
            BrowserNavigation.HardRefreshCompletely(_browser);
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            ForceToForeground();
        }

        /// <summary>
        /// Applies the dark DWM frame with the given caption color. SetWindowPos with
        /// SWP_FRAMECHANGED, and every other change suppressed, forces a fresh WM_NCCALCSIZE, so
        /// the caption removal in WndProc takes effect on the new handle at once.
        /// </summary>
        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            DarkTitleBar.Apply(Handle, Color.FromArgb(30, 30, 30), false);
            SetWindowPos(Handle, IntPtr.Zero, 0, 0, 0, 0,
                SWP_NOMOVE | SWP_NOSIZE | SWP_NOZORDER | SWP_NOACTIVATE | SWP_FRAMECHANGED);
        }

        protected override void WndProc(ref Message m)
        {
            // The default handler computes the client rectangle, and then its top is reset to the
            // proposed window top. This makes the client area start at the window's top edge,
            // where the TitleBar control draws; the left, right and bottom borders stay as
            // computed.
            if (m.Msg == WM_NCCALCSIZE && m.WParam != IntPtr.Zero)
            {
                NCCALCSIZE_PARAMS p = (NCCALCSIZE_PARAMS)Marshal.PtrToStructure(m.LParam, typeof(NCCALCSIZE_PARAMS));
                int savedTop = p.Rect0.Top;
                base.WndProc(ref m);
                NCCALCSIZE_PARAMS fixedP = (NCCALCSIZE_PARAMS)Marshal.PtrToStructure(m.LParam, typeof(NCCALCSIZE_PARAMS));
                // A maximized window overhangs the monitor by the frame thickness, so the top is
                // pushed down by that amount to keep the title bar on screen.
                fixedP.Rect0.Top = savedTop + (IsZoomed(m.HWnd) ? FrameThickness() : 0);
                Marshal.StructureToPtr(fixedP, m.LParam, false);
                // Returning zero with a nonzero wParam tells Windows to use the rewritten Rect0 as
                // the client area.
                m.Result = IntPtr.Zero;
                return;
            }

            if (m.Msg == WM_WINDOWPOSCHANGING)
            {
                // Handled before the default handler, because only at this stage can a rewritten
                // size in lParam change where the window ends up.
                TrackNormalWindowSize(ref m);
            }

            base.WndProc(ref m);

            if (m.Msg == WM_SIZE || m.Msg == WM_WINDOWPOSCHANGED)
            {
                TrackNormalWindowSize(ref m);
            }

            // With the caption gone, the top edge reports HTCLIENT. In the normal state a 4-pixel
            // band along the top is therefore turned back into resize hit codes, with 8-pixel
            // corner zones at each end.
            if (m.Msg == WM_NCHITTEST && (int)(long)m.Result == HTCLIENT && !IsZoomed(m.HWnd))
            {
                int lParam = (int)(long)m.LParam;
                // Screen coordinates are packed as signed 16-bit halves; the short casts keep
                // negative positions on monitors to the left of or above the primary one.
                Point screen = new Point((short)(lParam & 0xFFFF), (short)((lParam >> 16) & 0xFFFF));
                Point client = PointToClient(screen);
                if (client.Y < ResizeEdge)
                {
                    if (client.X < ResizeCorner)
                    {
                        m.Result = (IntPtr)HTTOPLEFT;
                    }
                    else if (client.X >= ClientSize.Width - ResizeCorner)
                    {
                        m.Result = (IntPtr)HTTOPRIGHT;
                    }
                    else
                    {
                        m.Result = (IntPtr)HTTOP;
                    }
                }
            }
        }

        private static int FrameThickness()
        {
            // Vertical sizing frame plus padded border, the amount by which a maximized window
            // overhangs each edge.
            return GetSystemMetrics(SM_CYFRAME) + GetSystemMetrics(SM_CXPADDEDBORDER);
        }

        /// <summary>
        /// WM_SIZE minimized or maximized sets the restore flag. While the flag is set, a
        /// normal-state WM_WINDOWPOSCHANGING that would resize the window gets _normalWindowSize
        /// written into it. The next normal WM_WINDOWPOSCHANGED clears the flag; without the flag,
        /// that message records the current outer size. For example, after sizing to 1000 by 700
        /// and minimizing, a restore proposing 1200 by 800 is rewritten to 1000 by 700.
        /// </summary>
        private void TrackNormalWindowSize(ref Message m)
        {
            int size = (int)(long)m.WParam;
            if (m.Msg == WM_SIZE && (size == SIZE_MINIMIZED || size == SIZE_MAXIMIZED))
            {
                _restoringFromMinimized = true;
                return;
            }

            if (m.Msg == WM_WINDOWPOSCHANGING &&
                _restoringFromMinimized &&
                !_normalWindowSize.IsEmpty &&
                !IsIconic(m.HWnd) &&
                !IsZoomed(m.HWnd))
            {
                WINDOWPOS wp = (WINDOWPOS)Marshal.PtrToStructure(m.LParam, typeof(WINDOWPOS));
                // Moves with SWP_NOSIZE, and sizes already equal to the remembered one, are left
                // untouched.
                if ((wp.Flags & SWP_NOSIZE) == 0 &&
                    (wp.Cx != _normalWindowSize.Width || wp.Cy != _normalWindowSize.Height))
                {
                    wp.Cx = _normalWindowSize.Width;
                    wp.Cy = _normalWindowSize.Height;
                    Marshal.StructureToPtr(wp, m.LParam, false);
                }
                return;
            }

            if (m.Msg != WM_WINDOWPOSCHANGED || IsIconic(m.HWnd) || IsZoomed(m.HWnd))
            {
                return;
            }

            if (_restoringFromMinimized)
            {
                // The flag is cleared later through BeginInvoke, so the position messages still
                // being handled in this same restore see it set.
                BeginInvoke((MethodInvoker)delegate { _restoringFromMinimized = false; });
                return;
            }

            RECT r;
            if (GetWindowRect(m.HWnd, out r))
            {
                _normalWindowSize = new Size(r.Right - r.Left, r.Bottom - r.Top);
            }
        }

        private void OnTrayNewConnection(object sender, EventArgs e)
        {
            RestoreWindow();
            ShowNewConnectionDialog();
        }

        /// <summary>
        /// Callback for the key filter. It returns false when a dialog is already open, another
        /// form is active, or focus is in a page input, textarea or select. Otherwise it queues the
        /// dialog with BeginInvoke, so the filter returns before the modal loop starts, and returns
        /// true.
        /// </summary>
        private bool TryOpenNewConnectionFromKey()
        {
            if (_newConnectionOpen)
            {
                return false;
            }
            if (ActiveForm != this)
            {
                return false;
            }
            if (IsTypingInDocument())
            {
                return false;
            }
            BeginInvoke((MethodInvoker)ShowNewConnectionDialog);
            return true;
        }

        private bool IsTypingInDocument()
        {
            // Any failure reading the DOM counts as not typing.
            try
            {
                HtmlDocument doc = _browser.Document;
                HtmlElement active = doc != null ? doc.ActiveElement : null;
                if (active == null)
                {
                    return false;
                }
                string tag = (active.TagName ?? "").ToUpperInvariant();
                return tag == "INPUT" || tag == "TEXTAREA" || tag == "SELECT";
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Same script lookup as ReadPlayerAddress, but for the player config's DVR options string;
        /// the result, possibly null or empty, is handed to the dialog.
        /// </summary>
        private string ReadPlayerDvrOptions()
        {
            try
            {
                HtmlDocument doc = _browser.Document;
                if (doc == null)
                {
                    return null;
                }
                object value = doc.InvokeScript("eval", new object[]
                {
                    "(typeof playerConfig !== 'undefined' && playerConfig && playerConfig.m_sDVROptions) || ''"
                });
                return value as string;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// The guard flag is set before the modal dialog and cleared in finally, so requests are
        /// accepted again after a cancel, an empty selection or an exception. Only OK with a
        /// selected device navigates, to a URL built from the escaped address and the port
        /// ResolvePort returns.
        /// </summary>
        private void ShowNewConnectionDialog()
        {
            if (_newConnectionOpen)
            {
                return;
            }
            _newConnectionOpen = true;
            try
            {
                using (NewConnectionForm dialog = new NewConnectionForm(ReadPlayerDvrOptions()))
                {
                    if (dialog.ShowDialog(this) != DialogResult.OK || dialog.SelectedDevice == null)
                    {
                        return;
                    }
                    string query = "manufacturer=uniview&address=" + CliArgs.EscapeValue(dialog.SelectedDevice.Address);
                    NavigateTo(Program.BuildUrl(PortLocator.ResolvePort(), query));
                }
            }
            finally
            {
                _newConnectionOpen = false;
            }
        }

        /// <summary>
        /// Shared entry point for dialog results and pipe messages. An empty URL skips navigation
        /// but still brings the window forward, and a URL without an address parameter also
        /// schedules the new-connection dialog.
        /// </summary>
        internal void NavigateTo(string url)
        {
            if (!string.IsNullOrEmpty(url))
            {
                UpdateTitle(UrlAddress(url));
                _browser.Navigate(url);
                if (!UrlHasAddress(url))
                {
                    OpenNewConnectionWhenReady();
                }
            }
            RestoreWindow();
        }

        private void RestoreWindow()
        {
            ForceToForeground();
        }

        /// <summary>
        /// Shows the window, turns minimized into maximized, and toggles TopMost to lift the window
        /// above the others. Windows can refuse SetForegroundWindow to a process that is not in the
        /// foreground, so when another thread owns the foreground window, this thread's input is
        /// attached to that thread for the call and detached right after. Any failure is ignored.
        /// </summary>
        private void ForceToForeground()
        {
            Show();
            if (WindowState == FormWindowState.Minimized)
            {
                WindowState = FormWindowState.Maximized;
            }
            TopMost = true;
            TopMost = false;
            Activate();
            BringToFront();
            try
            {
                IntPtr target = Handle;
                IntPtr foreground = GetForegroundWindow();
                uint foreThread = GetWindowThreadProcessId(foreground, IntPtr.Zero);
                uint thisThread = GetCurrentThreadId();
                if (foreThread != thisThread)
                {
                    AttachThreadInput(thisThread, foreThread, true);
                    SetForegroundWindow(target);
                    AttachThreadInput(thisThread, foreThread, false);
                }
                else
                {
                    SetForegroundWindow(target);
                }
            }
            catch
            {
            }
        }

        private void OnTrayShow(object sender, EventArgs e)
        {
            RestoreWindow();
        }

        private void OnTrayExit(object sender, EventArgs e)
        {
            _allowExit = true;
            Close();
        }

        /// <summary>
        /// A user close only hides the window to the tray, unless the tray exit item set
        /// _allowExit; other close reasons, such as shutdown, proceed. A real close stops the pipe
        /// loop and hides the tray icon.
        /// </summary>
        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            if (!_allowExit && e.CloseReason == CloseReason.UserClosing)
            {
                e.Cancel = true;
                Hide();
                return;
            }

            _pipeRunning = false;
            _trayIcon.Visible = false;
            base.OnFormClosing(e);
        }

        private void StartPipeServer()
        {
            _pipeThread = new Thread(new ThreadStart(PipeServerLoop));
            // A background thread does not keep the process alive, so a loop blocked in
            // WaitForConnection does not hold up exit.
            _pipeThread.IsBackground = true;
            _pipeThread.Start();
        }

        /// <summary>
        /// A new single-instance server is created for each connection. Each client's entire UTF-8
        /// content, read until the client closes its end, is taken as one URL. On an error the loop
        /// waits 200 ms and retries, unless it has been told to stop.
        /// </summary>
        private void PipeServerLoop()
        {
            while (_pipeRunning)
            {
                try
                {
                    using (NamedPipeServerStream server = new NamedPipeServerStream(
                        Program.PipeName,
                        PipeDirection.In,
                        1,
                        PipeTransmissionMode.Byte,
                        PipeOptions.None))
                    {
                        server.WaitForConnection();
                        string url;
                        using (StreamReader reader = new StreamReader(server, Encoding.UTF8))
                        {
                            url = reader.ReadToEnd();
                        }
                        DispatchNavigate(url);
                    }
                }
                catch
                {
                    if (!_pipeRunning)
                    {
                        break;
                    }
                    Thread.Sleep(200);
                }
            }
        }

        /// <summary>
        /// Runs on the pipe thread and ignores empty text, a disposed form, or a URL that
        /// IsLocalPlayerUrl rejects. BeginInvoke moves NavigateTo onto the UI thread, and the
        /// exception it throws when no handle exists is swallowed.
        /// </summary>
        private void DispatchNavigate(string url)
        {
            if (string.IsNullOrEmpty(url) || IsDisposed || !IsLocalPlayerUrl(url))
            {
                return;
            }
            try
            {
                BeginInvoke((MethodInvoker)delegate { NavigateTo(url); });
            }
            catch
            {
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Clears the pipe flag, removes the application-wide key filter so it stops
                // calling into this form, and releases the timer and the tray icon.
                _pipeRunning = false;
                if (_keyFilter != null)
                {
                    Application.RemoveMessageFilter(_keyFilter);
                }
                if (_autoOpenTimer != null)
                {
                    _autoOpenTimer.Stop();
                    _autoOpenTimer.Dispose();
                }
                if (_trayIcon != null)
                {
                    _trayIcon.Dispose();
                }
            }
            base.Dispose(disposing);
        }
    }
}

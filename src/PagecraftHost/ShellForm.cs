using System;
using System.Drawing;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace PagecraftHost
{
    sealed class ShellForm : Form
    {
        readonly WebView2 _web;
        LocalServer _server;
        CoreWebView2Environment _env;
        int _port;
        bool _ready;
        System.Threading.Timer _agentTimer;
        public string RuntimeVersion = "-";

        public bool IsMaximized { get { return WindowState == FormWindowState.Maximized; } }

        public ShellForm()
        {
            Text = "PribeTix Tools 2.8.0";
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.Manual;
            BackColor = Color.FromArgb(13, 15, 15);
            Padding = new Padding(1);
            MinimumSize = new Size(1024, 700);
            AutoScaleMode = AutoScaleMode.None;
            DoubleBuffered = true;
            KeyPreview = true;
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }

            _web = new WebView2();
            _web.Dock = DockStyle.Fill;
            _web.DefaultBackgroundColor = Color.FromArgb(13, 15, 15);
            Controls.Add(_web);
            Shown += OnShown;
            // The 1 px padding leaves room for the border drawn in OnPaint. Maximized drops both,
            // and the page is told the new state.
            Resize += (s, e) => { Padding = IsMaximized ? new Padding(0) : new Padding(1); Invalidate(); PushWindowState(); };
            FormClosed += (s, e) => { try { if (_server != null) _server = null; } catch { } };
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            using (var g = CreateGraphics())
            {
                // AutoScaleMode is None, so sizes are scaled by hand. At 144 DPI the scale is 1.5,
                // giving a 1920x1230 client and a 1536x1050 minimum.
                float scale = g.DpiX / 96f;
                ClientSize = new Size((int)Math.Round(1280 * scale), (int)Math.Round(820 * scale));
                MinimumSize = new Size((int)Math.Round(1024 * scale), (int)Math.Round(700 * scale));
            }
            var wa = Screen.PrimaryScreen.WorkingArea;
            // The window is centered on the primary working area. Math.Max pins it to the top-left
            // corner when the window is larger than that area.
            Location = new Point(wa.Left + Math.Max(0, (wa.Width - Width) / 2), wa.Top + Math.Max(0, (wa.Height - Height) / 2));
        }

        async void OnShown(object sender, EventArgs e)
        {
            try
            {
                _port = FreePort();
                _server = new LocalServer(this, _port);
                _server.Start();

                string userData = Path.Combine(Bootstrap.DataDir, "wv2");
                Directory.CreateDirectory(userData);
                // This environment is reused by the print views, so they share this user data
                // folder.
                _env = await CoreWebView2Environment.CreateAsync(null, userData);
                await _web.EnsureCoreWebView2Async(_env);
                // This is set before any PushWindowState can post. Earlier resize events are
                // dropped by its guard.
                _ready = true;
                RuntimeVersion = _env.BrowserVersionString;
                Log.Write("webview2 ready " + RuntimeVersion);

                var core = _web.CoreWebView2;
                core.Settings.AreDefaultContextMenusEnabled = false;
                core.Settings.IsStatusBarEnabled = false;
                core.Settings.AreDevToolsEnabled = true;
                core.Settings.IsZoomControlEnabled = false;
                core.Settings.AreBrowserAcceleratorKeysEnabled = true;
                core.PermissionRequested += (permSender, permArgs) =>
                {
                    // Only camera and microphone are auto-allowed. Other kinds keep their default
                    // handling.
                    if (permArgs.PermissionKind == CoreWebView2PermissionKind.Camera ||
                        permArgs.PermissionKind == CoreWebView2PermissionKind.Microphone)
                        permArgs.State = CoreWebView2PermissionState.Allow;
                };
                core.WebMessageReceived += OnWebMessage;

                // Auto-save every WebView2 download straight to the user's Downloads
                // folder -- no native save dialog -- matching a traditional browser.
                try
                {
                    core.DownloadStarting += (dlSender, dlArgs) =>
                    {
                        try
                        {
                            string dir = Dialogs.DownloadDir();
                            Directory.CreateDirectory(dir);
                            string name = Path.GetFileName(dlArgs.ResultFilePath);
                            // This fallback covers a suggested path with no file name.
                            if (string.IsNullOrEmpty(name)) name = "pagecraft-download";
                            string path = Path.Combine(dir, name);
                            // Name clashes get a counter suffix. If report.pdf exists, the next is
                            // report (1).pdf, then report (2).pdf.
                            int n = 1;
                            while (File.Exists(path))
                            {
                                path = Path.Combine(dir, Path.GetFileNameWithoutExtension(name) + " (" + n + ")" + Path.GetExtension(name));
                                n++;
                            }
                            dlArgs.ResultFilePath = path;
                            dlArgs.Handled = true;  // suppress the native save-file dialog
                            Dialogs.LogDownload(path);
                        }
                        catch { /* leave the download unhandled rather than crash */ }
                    };
                }
                catch { }

                // The first heartbeat fires after 30 s, then every 2 minutes, on a thread-pool
                // thread.
                _agentTimer = new System.Threading.Timer(delegate { Agent.HeartbeatSilent(); }, null,
                    TimeSpan.FromSeconds(30), TimeSpan.FromMinutes(2));

                core.NavigationCompleted += (s2, e2) => Log.Write("navigation completed " + e2.IsSuccess);
                // The page is served by the local server on the port chosen above.
                core.Navigate("http://127.0.0.1:" + _port + "/index.html?host=wv2");
                HookChromiumWindow();
                var retry = new System.Windows.Forms.Timer();
                retry.Interval = 1200;
                retry.Tick += delegate
                {
                    // Right after navigation the chromium child may not exist yet, so this retries
                    // every 1.2 s. The timer stops once hooked, or if the view never became ready.
                    if (!_hooked && _ready) HookChromiumWindow();
                    else retry.Stop();
                };
                retry.Start();
            }
            catch (Exception ex)
            {
                Log.Write("WEBVIEW FAIL " + ex);
                MessageBox.Show("无法启动 WebView2 运行时：\n\n" + ex.Message +
                    "\n\n请安装 Microsoft Edge WebView2 Runtime 后重试。", "PribeTix Tools", MessageBoxButtons.OK, MessageBoxIcon.Error);
                Close();
            }
        }

        static int FreePort()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            // Port 0 makes the OS pick an unused loopback port. The listener is stopped so
            // LocalServer can bind it.
            int p = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return p;
        }

        void OnWebMessage(object sender, CoreWebView2WebMessageReceivedEventArgs e)
        {
            string msg = null;
            // TryGetWebMessageAsString throws for non-string messages. Such messages end up null
            // and are ignored.
            try { msg = e.TryGetWebMessageAsString(); } catch { }
            if (string.IsNullOrEmpty(msg)) return;
            if (msg == "drag") Drag();
            else if (msg == "toggle") WindowAction("toggle");
        }

        // classic borderless-window move: hand the drag over to the OS.
        void Drag()
        {
            if (IsMaximized) return;
            // Mouse capture is released first so the OS can take the mouse. The fake caption click
            // then starts the system move loop.
            NativeMethods.ReleaseCapture();
            // WM_NCLBUTTONDOWN on HTCAPTION
            NativeMethods.SendMessageW(Handle, 161, (IntPtr)2, IntPtr.Zero);
        }

        public void WindowAction(string action)
        {
            if (string.IsNullOrEmpty(action)) return;
            switch (action)
            {
                case "minimize": WindowState = FormWindowState.Minimized; break;
                case "maximize": WindowState = FormWindowState.Maximized; break;
                case "restore": WindowState = FormWindowState.Normal; break;
                case "toggle":
                    WindowState = (WindowState == FormWindowState.Maximized) ? FormWindowState.Normal : FormWindowState.Maximized;
                    break;
                case "close": Close(); break;
            }
            // This runs after every call, including unknown actions, so the page always hears the
            // current state.
            PushWindowState();
        }

        // tell the page whether we are maximized so it can swap the title-bar
        // button between maximize / restore.
        void PushWindowState()
        {
            if (!_ready || _web.CoreWebView2 == null) return;
            try
            {
                // focused and fullscreen are always reported as true and false.
                string json = "{\"maximized\":" + (IsMaximized ? "true" : "false") + ",\"focused\":true,\"fullscreen\":false,\"type\":\"state\"}";
                _web.CoreWebView2.PostWebMessageAsJson(json);
            }
            catch { }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            // No border is drawn when maximized, matching the zero padding set on resize.
            if (IsMaximized) return;
            using (var pen = new Pen(Color.FromArgb(38, 43, 42)))
                e.Graphics.DrawRectangle(pen, 0, 0, Width - 1, Height - 1);
        }

        // Win32: find the chromium content child window so we can intercept
        // thin-edge mouse messages for resize. HTCLIENT is swallowed by
        // chromium; WM_NCHITTEST gives us the native resize code back.
        nint _chromiumHwnd = IntPtr.Zero;
        nint _oldWndProc = IntPtr.Zero;
        bool _hooked = false;

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        static extern nint FindWindowExW(nint parent, nint childAfter, string className, string windowName);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        static extern int GetClassNameW(nint hWnd, System.Text.StringBuilder name, int count);

        void HookChromiumWindow()
        {
            if (_hooked) return;
            try
            {
                // The search starts from the WebView2 control's own handle, so it only finds
                // chromium windows parented there.
                _chromiumHwnd = FindChromiumChild(_web.Handle);
                if (_chromiumHwnd == IntPtr.Zero) { Log.Write("chromium hwnd not found"); return; }
                // The field keeps the delegate alive. Native code holds only the function pointer,
                // so if the delegate were collected, the next message to the subclassed window
                // would call freed code.
                _wndProc = ChromiumProc;
                // GWLP_WNDPROC
                _oldWndProc = NativeMethods.SetWindowLongPtrW(_chromiumHwnd, -4,
                    Marshal.GetFunctionPointerForDelegate(_wndProc));
                _hooked = true;
                Log.Write("chromium subclassed");
            }
            catch (Exception ex) { Log.Write("hook fail " + ex.Message); }
        }

        static nint FindChromiumChild(nint parent)
        {
            // We want the first child of the Chrome_WidgetWin_* window,
            // or that window itself when it has no child.
            var child = FindWindowExW(parent, IntPtr.Zero, null, null);
            while (child != IntPtr.Zero)
            {
                // Class names longer than the buffer are truncated, which is harmless for a prefix
                // test.
                var sb = new System.Text.StringBuilder(256);
                GetClassNameW(child, sb, sb.Capacity);
                string cls = sb.ToString();
                if (cls.StartsWith("Chrome_WidgetWin"))
                {
                    var inner = FindWindowExW(child, IntPtr.Zero, null, null);
                    return inner != IntPtr.Zero ? inner : child;
                }
                child = FindWindowExW(parent, child, null, null);
            }
            return IntPtr.Zero;
        }

        nint ChromiumProc(nint hWnd, int msg, nint wParam, IntPtr lParam)
        {
            // WM_NCHITTEST
            if (msg == 132 && !IsMaximized)
            {
                // The coordinates are cast through short to sign-extend them. Screen points left
                // of or above the primary monitor arrive negative, so 0xFFF6 must become -10, not
                // 65526.
                int mx = (short)(lParam.ToInt64() & 0xFFFF);
                int my = (short)((lParam.ToInt64() >> 16) & 0xFFFF);
                // WM_NCHITTEST carries screen coordinates. The edge test below needs them relative
                // to this form's client area.
                var p = PointToClient(new Point(mx, my));
                // This is the width of the resize band along each edge. With ClientSize.Width
                // 1280, the right band is X >= 1274.
                const int seg = 6;
                bool l = p.X <= seg, r = p.X >= ClientSize.Width - seg;
                bool t = p.Y <= seg, b = p.Y >= ClientSize.Height - seg;
                // Corners are checked before edges, so a point inside two bands resizes
                // diagonally.
                if (t && l) return (IntPtr)13; // HTTOPLEFT
                if (t && r) return (IntPtr)14; // HTTOPRIGHT
                if (b && l) return (IntPtr)16; // HTBOTTOMLEFT
                if (b && r) return (IntPtr)17; // HTBOTTOMRIGHT
                if (l) return (IntPtr)10; // HTLEFT
                if (r) return (IntPtr)11; // HTRIGHT
                if (t) return (IntPtr)12; // HTTOP
                if (b) return (IntPtr)15; // HTBOTTOM
            }
            // Every other message, and every message while maximized, goes to the original window
            // procedure.
            return NativeMethods.CallWindowProcW(_oldWndProc, hWnd, msg, wParam, lParam);
        }

        // Print via the Windows print dialog. The page is rendered in a separate
        // WebView2 form, and the dialog is shown for that view.
        public void ShowPrintDialog(string html)
        {
            var tmp = Path.Combine(Bootstrap.TempDir, "print-" + Guid.NewGuid().ToString("N") + ".html");
            // A null html still yields a valid empty document.
            File.WriteAllText(tmp, html ?? "<html><body></body></html>", System.Text.Encoding.UTF8);
            // This returns without waiting. The print window is built later on the UI thread.
            BeginInvoke(new Action(async delegate
            {
                await ShowPrintWindowAsync(tmp);
            }));
        }

        // Opens a visible, centered window showing the page and then the system
        // print dialog for it via CoreWebView2.ShowPrintUI.
        async Task ShowPrintWindowAsync(string path)
        {
            var holder = new Form();
            holder.Text = "PribeTix Tools 打印";
            holder.Width = 980; holder.Height = 1180;
            holder.StartPosition = FormStartPosition.CenterScreen;
            var view = new WebView2();
            view.Dock = DockStyle.Fill;
            holder.Controls.Add(view);
            holder.Show();

            try
            {
                await view.EnsureCoreWebView2Async(_env);
                var loaded = new TaskCompletionSource<bool>();
                view.CoreWebView2.NavigationCompleted += (s2, e2) => loaded.TrySetResult(e2.IsSuccess);
                view.CoreWebView2.Navigate(new Uri(path).AbsoluteUri);
                // wait for navigation, but cap it: the print ui must show even
                // if navigation stalls.
                await Task.WhenAny(loaded.Task, Task.Delay(20000));

                // brief settle before opening the dialog.
                await Task.Delay(500);

                view.CoreWebView2.ShowPrintUI(CoreWebView2PrintDialogKind.System);
            }
            catch (Exception ex)
            {
                Log.Write("print dialog fail " + ex.Message);
            }
        }

        // render `html` offscreen, print it directly to a PDF via WebView2, and
        // return the exact bytes. landscape swaps the paper dimensions; margins
        // are zeroed since the document controls its own page layout.
        public byte[] PrintHtml(string html, string pageSize, bool landscape, bool background)
        {
            var tmp = Path.Combine(Bootstrap.TempDir, "pagecraft-" + Guid.NewGuid().ToString("N") + ".html");
            File.WriteAllText(tmp, html ?? "<html><body></body></html>", System.Text.Encoding.UTF8);
            return RunOnUi(() => PrintCoreAsync(new Uri(tmp).AbsoluteUri, pageSize, landscape, background));
        }

        // Print an arbitrary http(s) URL directly, rendered from its real URL.
        // Backgrounds are always printed.
        public byte[] PrintUrl(string url, string pageSize, bool landscape)
        {
            return RunOnUi(() => PrintCoreAsync(url, pageSize, landscape, true));
        }

        // marshal a print job to the UI thread.
        byte[] RunOnUi(Func<Task<byte[]>> work)
        {
            var tcs = new TaskCompletionSource<byte[]>();
            BeginInvoke(new Action(async delegate
            {
                // Every outcome completes the task, so the blocked caller always wakes.
                try { tcs.SetResult(await work()); }
                catch (Exception e) { tcs.SetException(e); }
            }));
            // This blocks the calling thread until the UI thread finishes the work, so it must be
            // called from another thread. GetResult rethrows the original exception rather than an
            // AggregateException.
            return tcs.Task.GetAwaiter().GetResult();
        }

        async Task<byte[]> PrintCoreAsync(string url, string pageSize, bool landscape, bool background)
        {
            // offscreen: a borderless top-level window shown far outside the
            // desktop, kept out of the taskbar.
            var holder = new Form();
            holder.FormBorderStyle = FormBorderStyle.None;
            holder.ShowInTaskbar = false;
            holder.StartPosition = FormStartPosition.Manual;
            // This position puts the window outside any desktop while it still renders.
            holder.Location = new Point(-32000, -32000);
            holder.Size = new Size(1280, 1600);
            var view = new WebView2();
            view.Dock = DockStyle.Fill;
            holder.Controls.Add(view);
            holder.Show();

            try
            {
                await view.EnsureCoreWebView2Async(_env);
                var loaded = new TaskCompletionSource<bool>();
                view.CoreWebView2.NavigationCompleted += (s, e) => loaded.TrySetResult(e.IsSuccess);
                view.CoreWebView2.Navigate(url);
                // The cap is 45 s, and the result is not checked. A failed load prints whatever
                // was rendered.
                await Task.WhenAny(loaded.Task, Task.Delay(45000));
                await Task.Delay(350); // let the compositor commit a frame

                var settings = _env.CreatePrintSettings();
                SizeF paper = PaperSize(pageSize);
                // Paper sizes are in inches. Landscape A4 becomes 11.69 wide by 8.27 high.
                settings.PageWidth = landscape ? paper.Height : paper.Width;
                settings.PageHeight = landscape ? paper.Width : paper.Height;
                settings.ShouldPrintBackgrounds = background;
                // NO extra engine margins: the document owns its own print
                // geometry, so the engine prints it as-is.
                settings.MarginTop = 0;
                settings.MarginBottom = 0;
                settings.MarginLeft = 0;
                settings.MarginRight = 0;

                var pdfPath = Path.Combine(Bootstrap.TempDir, "pagecraft-" + Guid.NewGuid().ToString("N") + ".pdf");
                bool ok = await view.CoreWebView2.PrintToPdfAsync(pdfPath, settings);
                // A false result and a missing file are both treated as failure.
                if (!ok || !File.Exists(pdfPath)) throw new InvalidOperationException("打印失败");
                byte[] bytes = File.ReadAllBytes(pdfPath);
                // The temp PDF is removed once read. A failed delete does not lose the bytes.
                try { File.Delete(pdfPath); } catch { }
                return bytes;
            }
            finally
            {
                // The offscreen window is closed on both success and failure.
                try { holder.Close(); holder.Dispose(); } catch { }
            }
        }

        /// <summary>
        /// Any unrecognized key, including null, falls back to A4.
        /// </summary>
        static SizeF PaperSize(string key)
        {
            switch (key)
            {
                case "A3": return new SizeF(11.69f, 16.54f);
                case "A5": return new SizeF(5.83f, 8.27f);
                case "Letter": return new SizeF(8.5f, 11.0f);
                case "Legal": return new SizeF(8.5f, 14.0f);
                default: return new SizeF(8.27f, 11.69f); // A4
            }
        }

        private delegate nint WndProcDelegate(nint hWnd, int msg, nint wParam, nint lParam);
        WndProcDelegate _wndProc;
    }
}

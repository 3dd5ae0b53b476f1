// STAND-IN for the WebView2 runtime (Microsoft.Web.WebView2), not the real one.
// WebView2 needs Microsoft Edge's runtime on Windows; under Mono on Linux it
// cannot load. This stand-in renders nothing: the control shows the URL it was
// sent to (open it in a browser on the same machine), Navigate fetches the URL
// (http or file) and raises NavigationCompleted, PostWebMessageAsJson and
// ShowPrintUI write a line to standard output, and PrintToPdfAsync writes a
// one-page PDF of the print settings' page size holding the fetched page's text.
// Only the members that PagecraftHost calls are here.
using System;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Label
    {
        public WebView2() { TextAlign = ContentAlignment.MiddleCenter; ForeColor = Color.Gainsboro; }

        public Color DefaultBackgroundColor { get { return BackColor; } set { BackColor = value; } }

        public CoreWebView2 CoreWebView2 { get; private set; }

        /// <summary>
        /// The environment argument is ignored and the task completes at once, whereas WebView2
        /// starts a browser process and finishes initializing later.
        /// </summary>
        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment)
        {
            if (CoreWebView2 == null) CoreWebView2 = new CoreWebView2(this);
            return Task.FromResult(true);
        }
    }
}

namespace Microsoft.Web.WebView2.Core
{
    public enum CoreWebView2PermissionKind { UnknownPermission, Microphone, Camera }
    public enum CoreWebView2PermissionState { Default, Allow, Deny }
    public enum CoreWebView2PrintDialogKind { Browser, System }

    public class CoreWebView2Environment
    {
        public string BrowserVersionString { get { return "stand-in"; } }

        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder, string userDataFolder)
        {
            return Task.FromResult(new CoreWebView2Environment());
        }

        public CoreWebView2PrintSettings CreatePrintSettings() { return new CoreWebView2PrintSettings(); }
    }

    public class CoreWebView2PrintSettings
    {
        public double PageWidth { get; set; } = 8.5;
        public double PageHeight { get; set; } = 11;
        public bool ShouldPrintBackgrounds { get; set; }
        public double MarginTop { get; set; }
        public double MarginBottom { get; set; }
        public double MarginLeft { get; set; }
        public double MarginRight { get; set; }
    }

    public class CoreWebView2Settings
    {
        /// <summary>
        /// All five settings default to false here and change nothing, while in WebView2 they
        /// default to true.
        /// </summary>
        public bool AreDefaultContextMenusEnabled { get; set; }
        public bool IsStatusBarEnabled { get; set; }
        public bool AreDevToolsEnabled { get; set; }
        public bool IsZoomControlEnabled { get; set; }
        public bool AreBrowserAcceleratorKeysEnabled { get; set; }
    }

    public class CoreWebView2PermissionRequestedEventArgs : EventArgs
    {
        public CoreWebView2PermissionKind PermissionKind { get; set; }
        public CoreWebView2PermissionState State { get; set; }
    }

    public class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        internal string Message;
        public string TryGetWebMessageAsString() { return Message; }
    }

    public class CoreWebView2DownloadStartingEventArgs : EventArgs
    {
        public string ResultFilePath { get; set; }
        public bool Handled { get; set; }
    }

    public class CoreWebView2NavigationCompletedEventArgs : EventArgs
    {
        public bool IsSuccess { get; set; }
    }

    public class CoreWebView2
    {
        readonly Control _view;
        string _text = "";

        internal CoreWebView2(Control view) { _view = view; }

        public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();
        /// <summary>
        /// Only NavigationCompleted is ever raised by this stub; WebView2 also raises
        /// PermissionRequested, WebMessageReceived and DownloadStarting from page activity.
        /// </summary>
        public event EventHandler<CoreWebView2PermissionRequestedEventArgs> PermissionRequested;
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;
        public event EventHandler<CoreWebView2DownloadStartingEventArgs> DownloadStarting;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;

        /// <summary>
        /// A malformed URI ends here in NavigationCompleted with IsSuccess false, whereas
        /// WebView2's Navigate throws ArgumentException for it.
        /// </summary>
        public async void Navigate(string uri)
        {
            _view.Text = uri;
            bool ok = true;
            try
            {
                var u = new Uri(uri);
                string html = await Task.Run(() => u.IsFile ? File.ReadAllText(u.LocalPath) : new WebClient { Encoding = Encoding.UTF8 }.DownloadString(u));
                _text = WebUtility.HtmlDecode(Regex.Replace(Regex.Replace(html, "<(script|style)[^>]*>.*?</\\1>", " ", RegexOptions.Singleline | RegexOptions.IgnoreCase), "<[^>]*>", " "));
            }
            catch { ok = false; _text = ""; }
            var handler = NavigationCompleted;
            if (handler != null) handler(this, new CoreWebView2NavigationCompletedEventArgs { IsSuccess = ok });
        }

        public void PostWebMessageAsJson(string json) { Console.WriteLine("WebView2 stand-in: PostWebMessageAsJson " + json); }

        public void ShowPrintUI(CoreWebView2PrintDialogKind kind) { Console.WriteLine("WebView2 stand-in: ShowPrintUI " + kind + " for " + _view.Text); }

        /// <summary>
        /// Margins and ShouldPrintBackgrounds are ignored, and a failed write throws rather than
        /// giving a task that yields false as WebView2 does.
        /// </summary>
        public Task<bool> PrintToPdfAsync(string resultFilePath, CoreWebView2PrintSettings settings)
        {
            File.WriteAllBytes(resultFilePath, OnePagePdf(settings.PageWidth * 72, settings.PageHeight * 72, _text));
            return Task.FromResult(true);
        }

        // a one-page PDF: Helvetica text (non-Latin characters as '?'), lines wrapped to the page.
        static byte[] OnePagePdf(double w, double h, string text)
        {
            var content = new StringBuilder("BT /F1 10 Tf 12 TL 36 " + F(h - 40) + " Td\n");
            int perLine = Math.Max(10, (int)((w - 72) / 5.5)), lines = Math.Max(1, (int)((h - 60) / 12));
            var words = Regex.Replace(text, "\\s+", " ").Trim();
            for (int i = 0; i < words.Length && lines-- > 0; i += perLine)
            {
                var line = words.Substring(i, Math.Min(perLine, words.Length - i));
                var sb = new StringBuilder();
                foreach (var ch in line) sb.Append(ch == '(' || ch == ')' || ch == '\\' ? "\\" + ch : ch < 127 ? ch.ToString() : "?");
                content.Append("(" + sb + ") Tj T*\n");
            }
            content.Append("ET");
            var objects = new[] {
                "<< /Type /Catalog /Pages 2 0 R >>",
                "<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
                "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 " + F(w) + " " + F(h) + "] /Resources << /Font << /F1 5 0 R >> >> /Contents 4 0 R >>",
                "<< /Length " + content.Length + " >>\nstream\n" + content + "\nendstream",
                "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica /Encoding /WinAnsiEncoding >>"
            };
            var pdf = new StringBuilder("%PDF-1.4\n");
            var xref = new StringBuilder("xref\n0 " + (objects.Length + 1) + "\n0000000000 65535 f \n");
            for (int i = 0; i < objects.Length; i++)
            {
                xref.Append(pdf.Length.ToString("D10") + " 00000 n \n");
                pdf.Append((i + 1) + " 0 obj\n" + objects[i] + "\nendobj\n");
            }
            int start = pdf.Length;
            pdf.Append(xref + "trailer\n<< /Size " + (objects.Length + 1) + " /Root 1 0 R >>\nstartxref\n" + start + "\n%%EOF\n");
            return Encoding.ASCII.GetBytes(pdf.ToString());
        }

        static string F(double v) { return v.ToString("0.##", CultureInfo.InvariantCulture); }
    }
}

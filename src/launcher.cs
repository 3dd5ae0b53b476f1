using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Web;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace PagecraftHost {
    /// <summary>
    /// Route fills this and Serve writes it; Body.Length becomes the Content-Length header.
    /// </summary>
    internal struct Resp {
        public int Status;
        public string Mime;
        public byte[] Body;
        public Resp(int status, string mime, byte[] body) {
            Status = status;
            Mime = mime;
            Body = body;
        }
    }

    internal static class Program {
        [STAThread]
        public static int Main(string[] args) {
            // 由 Dialogs.TryElevatedCopy 以管理员权限启动：复制后退出
            if (args.Length == 3 && args[0] == "--elevated-copy") {
                // args[1] is the source and args[2] the destination. The destination folder is
                // created first so the copy can go into a new directory, and the copy overwrites
                // an existing file. The exit code is 0 on success and 1 on failure.
                try {
                    Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(args[2])));
                    File.Copy(args[1], args[2], true);
                    return 0;
                } catch (Exception ex) {
                    Log.Write("elevated copy fail " + ex.Message);
                    return 1;
                }
            }
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new ShellForm());
            return 0;
        }
    }

    internal static class Bootstrap {
        public static readonly string AppDir = AppDomain.CurrentDomain.BaseDirectory;
        public static readonly string DataDir = Path.Combine(AppDir, "data");
        public static string TempDir {
            // Creates the folder on every read (a no-op if it exists) and returns its full path.
            get { return Directory.CreateDirectory(Path.Combine(DataDir, "temp")).FullName; }
        }
    }

    internal static class Log {
        static readonly object Gate = new object();
        public static void Write(string line) {
            try {
                // The lock serialises appends from concurrent server workers; any exception is
                // swallowed, so logging never reaches the caller.
                lock (Gate) {
                    Directory.CreateDirectory(Bootstrap.DataDir);
                    File.AppendAllText(Path.Combine(Bootstrap.DataDir, "host.log"), DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + line + Environment.NewLine);
                }
            } catch { }
        }
    }

    // 数据目录下的文本/JSON 文件
    internal static class JsonStore {
        /// <summary>
        /// With no file present the fallback is returned, e.g. Read("settings.json", "{}") yields
        /// "{}" before the first save.
        /// </summary>
        public static string Read(string name, string fallback) {
            var path = Path.Combine(Bootstrap.DataDir, name);
            return File.Exists(path) ? File.ReadAllText(path) : fallback;
        }
        public static void Write(string name, string text) {
            Directory.CreateDirectory(Bootstrap.DataDir);
            // Replaces the whole file with text exactly as given; nothing is validated.
            File.WriteAllText(Path.Combine(Bootstrap.DataDir, name), text);
        }
    }

    // 心跳：代码里没有服务器地址，只记一行日志
    internal static class Agent {
        public static void HeartbeatSilent() {
            Log.Write("heartbeat");
        }
    }

    /// <summary>
    /// user32 imports; nint carries window handles and pointer-sized message arguments.
    /// </summary>
    internal static class NativeMethods {
        [DllImport("user32.dll")]
        public static extern bool ReleaseCapture();
        [DllImport("user32.dll")]
        public static extern nint SendMessageW(nint hWnd, int msg, nint wParam, nint lParam);
        [DllImport("user32.dll")]
        public static extern nint SetWindowLongPtrW(nint hWnd, int index, nint newLong);
        [DllImport("user32.dll")]
        public static extern nint CallWindowProcW(nint prevProc, nint hWnd, int msg, nint wParam, nint lParam);
    }

    // 本机回环 HTTP 服务：页面文件与 /api/* 接口，每个连接一个请求
    internal sealed class LocalServer {
        /// <summary>
        /// The trailing separator makes the StartsWith check in Route reject sibling folders such
        /// as "web2" that share the prefix.
        /// </summary>
        static readonly string WebDir = Path.GetFullPath(Path.Combine(Bootstrap.AppDir, "web")) + Path.DirectorySeparatorChar;
        /// <summary>
        /// A single instance is reused for every {"ok":true} reply; the shown code only serialises
        /// it.
        /// </summary>
        static readonly Dictionary<string, object> Ok = new Dictionary<string, object> { { "ok", true } };
        readonly ShellForm _form;
        readonly int _port;
        /// <summary>
        /// Raised limit so large base64 or HTML payloads and big settings files do not exceed the
        /// serializer's default length.
        /// </summary>
        readonly JavaScriptSerializer _json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };

        public LocalServer(ShellForm form, int port) {
            _form = form;
            _port = port;
        }

        public void Start() {
            // Bound to loopback, so only local processes can connect.
            var listener = new TcpListener(IPAddress.Loopback, _port);
            listener.Start();
            Log.Write("server http://127.0.0.1:" + _port + "/index.html");
            // Accepts forever; the thread pool keeps a slow request from blocking new connections,
            // and IsBackground keeps the thread from holding the process open.
            var thread = new Thread(() => {
                while (true) {
                    var client = listener.AcceptTcpClient();
                    ThreadPool.QueueUserWorkItem(_ => Serve(client));
                }
            });
            thread.IsBackground = true;
            thread.Start();
        }

        void Serve(TcpClient client) {
            try {
                using (client)
                using (var stream = new BufferedStream(client.GetStream())) {
                    var head = new StringBuilder();
                    // Reads one byte at a time until the head ends in CRLFCRLF or the stream
                    // closes; each byte is cast to char, so the head is read as single-byte text.
                    for (int b; (head.Length < 4 || head.ToString(head.Length - 4, 4) != "\r\n\r\n") && (b = stream.ReadByte()) >= 0; ) head.Append((char)b);
                    var lines = head.ToString().Split(new[] { "\r\n" }, StringSplitOptions.None);
                    // "GET /api/info HTTP/1.1" splits into method, target and version; with fewer
                    // than two parts the connection closes without a reply.
                    var first = lines[0].Split(' ');
                    if (first.Length < 2) return;
                    int length = 0;
                    // Matched case-insensitively, and the last such header wins. 15 is the length
                    // of "Content-Length:", so "Content-Length: 42" gives 42; with no header the
                    // body is empty.
                    foreach (var line in lines)
                        if (line.StartsWith("Content-Length:", StringComparison.OrdinalIgnoreCase)) length = int.Parse(line.Substring(15).Trim());
                    var body = new byte[length];
                    // Read may return fewer bytes than asked, so the loop repeats; if the stream
                    // ends early, the rest of the buffer stays zero.
                    for (int got = 0, n; got < length && (n = stream.Read(body, got, length - got)) > 0; got += n) { }
                    // Splits only at the first '?': "/api/setting?key=a?b" gives path
                    // "/api/setting" and query "key=a?b".
                    var target = first[1].Split(new[] { '?' }, 2);
                    Resp r;
                    // Any exception from Route becomes a 500 JSON reply carrying the message.
                    try { r = Route(first[0], target[0], HttpUtility.ParseQueryString(target.Length > 1 ? target[1] : ""), Encoding.UTF8.GetString(body)); }
                    catch (Exception ex) { r = Json(500, new Dictionary<string, object> { { "error", ex.Message } }); }
                    // The using blocks flush the BufferedStream and close the socket after this
                    // write.
                    var header = "HTTP/1.1 " + r.Status + " " + HttpWorkerRequest.GetStatusDescription(r.Status) + "\r\nContent-Type: " + r.Mime +
                        "\r\nContent-Length: " + r.Body.Length + "\r\nConnection: close\r\n\r\n";
                    var bytes = Encoding.ASCII.GetBytes(header);
                    stream.Write(bytes, 0, bytes.Length);
                    stream.Write(r.Body, 0, r.Body.Length);
                }
            } catch (Exception ex) { Log.Write("server " + ex.Message); }
        }

        Resp Route(string method, string path, System.Collections.Specialized.NameValueCollection query, string text) {
            // The key joins method and query-free path, e.g. "POST /api/window".
            switch (method + " " + path) {
                case "GET /api/info":
                    return Json(200, new Dictionary<string, object> { { "runtime", _form.RuntimeVersion }, { "dataDir", Bootstrap.DataDir } });
                case "POST /api/window":
                    var action = Dialogs.GetString(Body(text), "action", null);
                    // Invoke runs the action on the form's thread and blocks this worker until it
                    // finishes.
                    _form.Invoke(new Action(() => _form.WindowAction(action)));
                    return Json(200, Ok);
                case "POST /api/open-files":
                    var filesBody = Body(text);
                    return Json(200, _form.Invoke(new Func<object>(() => Dialogs.OpenFiles(filesBody))));
                case "POST /api/pick-dir":
                    return Json(200, new Dictionary<string, object> { { "path", _form.Invoke(new Func<string>(Dialogs.PickDir)) } });
                case "POST /api/save-file":
                    var save = Body(text);
                    // Decoded on the worker before Invoke, so malformed base64 throws here and
                    // yields a 500 before any dialog opens.
                    var data = Convert.FromBase64String(Dialogs.GetString(save, "data", ""));
                    return Json(200, _form.Invoke(new Func<object>(() =>
                        Dialogs.SaveFile(Dialogs.GetString(save, "name", null), Dialogs.GetString(save, "ext", null), Dialogs.GetString(save, "filter", null),
                            Dialogs.GetString(save, "title", null), data, Dialogs.GetString(save, "dir", null)))));
                case "GET /api/settings":
                    // Returns the stored text as is, without re-parsing; "{}" when nothing has
                    // been saved.
                    return new Resp(200, "application/json; charset=utf-8", Encoding.UTF8.GetBytes(JsonStore.Read("settings.json", "{}")));
                case "POST /api/settings":
                    JsonStore.Write("settings.json", text);
                    return Json(200, Ok);
                case "GET /api/setting":
                    // query["key"] is null when the parameter is absent.
                    return Json(200, new Dictionary<string, object> { { "key", query["key"] }, { "value", Dialogs.Setting(query["key"]) } });
                case "GET /api/save-diagnostics":
                    return Json(200, Dialogs.SaveDiagnostics());
                case "POST /api/print":
                    // Called directly on the worker thread, not through Invoke.
                    _form.ShowPrintDialog(Dialogs.GetString(Body(text), "html", null));
                    return Json(200, Ok);
                case "POST /api/pdf":
                    // PrintHtml / PrintUrl 自行切换到 UI 线程
                    var pdf = Body(text);
                    var url = Dialogs.GetString(pdf, "url", null);
                    var bytes = string.IsNullOrEmpty(url)
                        ? _form.PrintHtml(Dialogs.GetString(pdf, "html", null), Dialogs.GetString(pdf, "pageSize", null), Dialogs.GetBool(pdf, "landscape"), Dialogs.GetBool(pdf, "background"))
                        : _form.PrintUrl(url, Dialogs.GetString(pdf, "pageSize", null), Dialogs.GetBool(pdf, "landscape"));
                    return new Resp(200, "application/pdf", bytes);
            }
            // GetFullPath resolves "..", so "/../x" lands outside WebDir and fails the StartsWith
            // check with a 404; "/" resolves to WebDir itself, which is not a file, so it is also
            // a 404.
            var file = Path.GetFullPath(Path.Combine(WebDir, HttpUtility.UrlDecode(path).TrimStart('/')));
            if (method == "GET" && file.StartsWith(WebDir, StringComparison.Ordinal) && File.Exists(file)) return new Resp(200, MimeMapping.GetMimeMapping(file), File.ReadAllBytes(file));
            return Json(404, new Dictionary<string, object> { { "error", "not found" } });
        }

        Dictionary<string, object> Body(string text) {
            // Valid JSON that is not an object, such as an array, gives an empty dictionary; text
            // that does not parse throws, which Serve turns into a 500.
            return _json.DeserializeObject(text) as Dictionary<string, object> ?? new Dictionary<string, object>();
        }

        Resp Json(int status, object value) {
            // Every JSON reply is sent as UTF-8 with the given status.
            return new Resp(status, "application/json; charset=utf-8", Encoding.UTF8.GetBytes(_json.Serialize(value)));
        }
    }
}

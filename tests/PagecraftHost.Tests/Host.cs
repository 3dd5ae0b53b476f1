using System;
using System.IO;
using System.Net;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using PagecraftHost;
using Xunit;

namespace PagecraftHost.Tests
{
    // one Host for every test class: Mono posts all async continuations to the UI thread
    // that made the first control, so that thread must live for the whole run.
    [CollectionDefinition("host")]
    public class HostCollection : ICollectionFixture<Host> { }

    // the real ShellForm on its own UI thread, as Program.Main runs it, and HTTP calls to its LocalServer.
    public sealed class Host : IDisposable
    {
        internal ShellForm Form;
        readonly Thread _ui;
        public int Port;

        public Host()
        {
            // The form is built on the thread that runs its message loop. STA is set before Start,
            // as WinForms requires.
            _ui = new Thread(() => { Form = new ShellForm(); Application.Run(Form); });
            _ui.SetApartmentState(ApartmentState.STA);
            _ui.Start();
            // Polls for up to 30 s (300 × 100 ms) until the form exists and reports a runtime
            // version other than "-".
            for (int i = 0; i < 300 && (Form == null || Form.RuntimeVersion == "-"); i++) Thread.Sleep(100);
            Assert.Equal("stand-in", Form.RuntimeVersion);
            // The server port is held in a private field and read by reflection.
            Port = (int)typeof(ShellForm).GetField("_port", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Form);
        }

        public bool Ended(int ms) { return _ui.Join(ms); }

        public byte[] Send(string method, string path, string body, out int status)
        {
            var req = (HttpWebRequest)WebRequest.Create("http://127.0.0.1:" + Port + path);
            req.Method = method;
            req.Timeout = 60000;
            if (body != null)
            {
                var bytes = Encoding.UTF8.GetBytes(body);
                using (var s = req.GetRequestStream()) s.Write(bytes, 0, bytes.Length);
            }
            HttpWebResponse resp;
            try { resp = (HttpWebResponse)req.GetResponse(); }
            catch (WebException e) when (e.Response != null) { resp = (HttpWebResponse)e.Response; }
            using (resp)
            using (var ms = new MemoryStream())
            {
                resp.GetResponseStream().CopyTo(ms);
                status = (int)resp.StatusCode;
                return ms.ToArray();
            }
        }

        public string Call(string method, string path, string body, int expect = 200)
        {
            int status;
            var text = Encoding.UTF8.GetString(Send(method, path, body, out status));
            // On a status mismatch the failure message includes the response body.
            Assert.True(expect == status, status + " " + text);
            return text;
        }

        public void Dispose()
        {
            // Close must run on the UI thread, so it is invoked there. It is skipped if a test
            // already ended the loop.
            if (_ui.IsAlive) Form.Invoke(new Action(Form.Close));
            _ui.Join(10000);
        }
    }
}

using System;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace PagecraftHost.Tests
{
    [Collection("host")]
    public class PrintTests
    {
        readonly Host _host;
        public PrintTests(Host host) { _host = host; }

        string Pdf(string body)
        {
            int status;
            // ASCII decoding keeps the PDF markers searchable byte for byte.
            var text = Encoding.ASCII.GetString(_host.Send("POST", "/api/pdf", body, out status));
            Assert.Equal(200, status);
            Assert.StartsWith("%PDF", text);
            return text;
        }

        [Fact]
        public void PdfOfHtmlHasPaperSizeAndText()
        {
            var a5 = Pdf("{\"html\":\"<p>Hello PDF</p>\",\"pageSize\":\"A5\",\"landscape\":true,\"background\":true}");
            // Landscape swaps the sides, giving a 595.44 × 419.76 point box. "B9" is expected to
            // give the 595.44 × 841.68 portrait box.
            Assert.Contains("/MediaBox [0 0 595.44 419.76]", a5);
            Assert.Contains("Hello PDF", a5);
            Assert.Contains("/MediaBox [0 0 595.44 841.68]", Pdf("{\"html\":\"<p>x</p>\",\"pageSize\":\"B9\"}"));
        }

        [Fact]
        public void PdfOfUrlFromOwnServer()
        {
            // The page is fetched over HTTP from this host's own server.
            Assert.Contains("PribeTix Tools", Pdf("{\"url\":\"http://127.0.0.1:" + _host.Port + "/index.html\",\"pageSize\":\"Letter\"}"));
        }

        [Fact]
        public void PrintOpensPrintWindow()
        {
            _host.Call("POST", "/api/print", "{\"html\":\"<p>print me</p>\"}");
            bool shown = false;
            // The print window appears asynchronously, so this polls for up to 5 s. OpenForms is
            // read on the UI thread through Invoke.
            for (int i = 0; i < 50 && !shown; i++, Thread.Sleep(100))
                shown = (bool)_host.Form.Invoke(new Func<bool>(() => Application.OpenForms.Cast<Form>().Any(f => f.Text == "PribeTix Tools 打印")));
            Assert.True(shown);
        }
    }
}

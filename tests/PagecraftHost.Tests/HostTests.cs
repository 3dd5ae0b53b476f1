using System.IO;
using PagecraftHost;
using Xunit;

namespace PagecraftHost.Tests
{
    [Collection("host")]
    public class HostTests
    {
        readonly Host _host;
        public HostTests(Host host) { _host = host; }

        [Fact]
        public void StartServesPageAndInfo()
        {
            Assert.Contains("PribeTix Tools", _host.Call("GET", "/index.html", null));
            Assert.Contains("\"runtime\":\"stand-in\"", _host.Call("GET", "/api/info", null));
        }

        [Fact]
        public void UnknownPathIs404AndHandlerFailureIs500()
        {
            Assert.Contains("\"error\"", _host.Call("GET", "/nope.html", null, 404));
            // An encoded "../" must not leave the served folder; it gives 404 like any unknown
            // file.
            Assert.Contains("\"error\"", _host.Call("GET", "/..%2FPagecraftHost.exe", null, 404));
            // Malformed JSON makes the handler fail, which must give 500 with an error body.
            Assert.Contains("\"error\"", _host.Call("POST", "/api/window", "{bad", 500));
        }

        [Fact]
        public void CloseFromPageEndsProgram()
        {
            // A separate Host, so closing it leaves the shared fixture running.
            using (var other = new Host())
            {
                Assert.Equal("{\"ok\":true}", other.Call("POST", "/api/window", "{\"action\":\"close\"}"));
                Assert.True(other.Ended(10000));
            }
        }

        [Fact]
        public void ElevatedCopyCopiesAndFailsOnMissingSource()
        {
            var src = Path.GetTempFileName();
            var dst = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName(), "out.bin");
            File.WriteAllText(src, "payload");
            // Runs Main in-process with the arguments TryElevatedCopy passes: 0 when copied, 1 for
            // a missing source. The destination folder does not exist beforehand.
            Assert.Equal(0, Program.Main(new[] { "--elevated-copy", src, dst }));
            Assert.Equal("payload", File.ReadAllText(dst));
            Assert.Equal(1, Program.Main(new[] { "--elevated-copy", src + ".missing", dst }));
        }
    }
}

using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Web.Script.Serialization;
using PagecraftHost;
using Xunit;

namespace PagecraftHost.Tests
{
    /// <summary>
    /// Shares the one Host fixture, and tests in a collection run one at a time. That matters
    /// because they all rewrite the same settings.json.
    /// </summary>
    [Collection("host")]
    public class FilesTests
    {
        static readonly JavaScriptSerializer Json = new JavaScriptSerializer();
        static readonly string SettingsFile = Path.Combine(Bootstrap.DataDir, "settings.json");
        readonly Host _host;
        readonly string _dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
        /// <summary>
        /// GetTempFileName creates a file, so a "sub" directory under it can never be created. This
        /// gives a reliably unwritable target.
        /// </summary>
        readonly string _unwritable = Path.Combine(Path.GetTempFileName(), "sub");

        public FilesTests(Host host)
        {
            _host = host;
            // Each test starts with no settings and no remembered folder, since Dialogs reads both
            // from the shared data directory.
            File.Delete(SettingsFile);
            File.Delete(Path.Combine(Bootstrap.DataDir, "save-dir.txt"));
        }

        Dictionary<string, object> Get(string path) { return Json.Deserialize<Dictionary<string, object>>(_host.Call("GET", path, null)); }

        void Settings(bool ask, string saveDir)
        {
            _host.Call("POST", "/api/settings", Json.Serialize(new Dictionary<string, object> { { "askSavePath", ask }, { "saveDir", saveDir } }));
        }

        Dictionary<string, object> Save(string name, string dir = null)
        {
            var body = new Dictionary<string, object> { { "name", name }, { "ext", "txt" }, { "data", Convert.ToBase64String(Encoding.UTF8.GetBytes("数据")) }, { "dir", dir } };
            return Json.Deserialize<Dictionary<string, object>>(_host.Call("POST", "/api/save-file", Json.Serialize(body)));
        }

        [Fact]
        public void SettingsRoundTripAndOneSetting()
        {
            Settings(false, _dir);
            Assert.Equal(false, Get("/api/settings")["askSavePath"]);
            Assert.Equal(_dir, Get("/api/setting?key=saveDir")["value"]);
        }

        [Fact]
        public void SettingsWithBomAreRead()
        {
            // Settings written with a UTF-8 BOM must still be read by the setting endpoint and by
            // the quick save.
            File.WriteAllText(SettingsFile, Json.Serialize(new Dictionary<string, object> { { "askSavePath", false }, { "saveDir", _dir } }), new UTF8Encoding(true));
            Assert.Equal(_dir, Get("/api/setting?key=saveDir")["value"]);
            Assert.Equal(Path.Combine(_dir, "bom.txt"), Save("bom.txt")["path"]);
        }

        [Fact]
        public void QuickSaveCleansNameNumbersCopiesAndRemembersDir()
        {
            Settings(false, _dir);
            var first = Save("a/b.txt");
            Assert.Equal(Path.Combine(_dir, "a_b.txt"), first["path"]);
            Assert.Equal("数据", File.ReadAllText((string)first["path"]));
            // A second save with the same name is numbered instead of overwriting.
            Assert.Equal(Path.Combine(_dir, "a_b (1).txt"), Save("a/b.txt")["path"]);
            Assert.Equal(_dir, Get("/api/setting?key=lastSaveDir")["value"]);
        }

        [Fact]
        public void ForcedFolderWinsOverSettings()
        {
            Settings(false, _dir);
            var forced = Path.Combine(_dir, "forced");
            Assert.Equal(Path.Combine(forced, "f.txt"), Save("f.txt", forced)["path"]);
            Assert.Equal(forced, Get("/api/setting?key=lastSaveDir")["value"]);
        }

        [Fact]
        public void QuickSaveFallsBackWhenTargetUnwritable()
        {
            Settings(false, _unwritable);
            // A unique name keeps repeated runs from getting numbered paths. The file lands in a
            // shared fallback folder, hence the delete.
            var r = Save("fallback-" + Guid.NewGuid().ToString("N") + ".txt");
            Assert.Equal(true, r["saved"]);
            Assert.Equal(true, r["fallback"]);
            Assert.True(File.Exists((string)r["path"]));
            File.Delete((string)r["path"]);
        }

        [Fact]
        public void DownloadDirTakesWritableSaveDirElseFallback()
        {
            Settings(true, _dir);
            Assert.Equal(_dir, Dialogs.DownloadDir());
            Settings(true, _unwritable);
            var fallback = Dialogs.DownloadDir();
            Assert.NotEqual(_unwritable, fallback);
            Assert.True(Directory.Exists(fallback));
        }

        [Fact]
        public void DiagnosticsListWritability()
        {
            Settings(true, _dir);
            Assert.True(((ArrayList)Get("/api/save-diagnostics")["checked"]).Contains(_dir + " [可写]"));
            Settings(true, _unwritable);
            Assert.True(((ArrayList)Get("/api/save-diagnostics")["checked"]).Contains(_unwritable + " [不可写]"));
        }
    }
}

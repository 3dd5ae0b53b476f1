/*
 * Shows native Windows open, folder and save dialogs and writes exported bytes to disk, returning
 * dictionaries (path, name, size, mtime, or saved/fallback flags) ready for JSON serialization.
 * SaveFile is the central path: a forced directory is written directly, with an elevated-copy
 * retry; otherwise settings.json decides between a silent quick save into a resolved directory and
 * a Save As dialog. Directory choice chains through save-dir.txt, settings values, ResolveSaveDir
 * and FallbackDir, which probe writability with CanWrite. Successful saves record their folder as
 * lastSaveDir in settings.json through JsonStore, and PickDir stores a chosen folder in
 * save-dir.txt under Bootstrap.DataDir. Steps are logged to save.log, and most failures are
 * swallowed rather than thrown.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace PagecraftHost
{
    // 系统原生对话框与导出保存：返回 size/mtime/路径。
    internal static class Dialogs
    {
        /// <summary>
        /// Reads the optional keys title, multi and filters from the request body; a null body
        /// gives a single-select dialog with the default title and no filter.
        /// </summary>
        public static List<object> OpenFiles(Dictionary<string, object> body)
        {
            var list = new List<object>();
            var dlg = new OpenFileDialog();
            dlg.Title = GetString(body, "title", "选择文件");
            dlg.Multiselect = GetBool(body, "multi");
            dlg.CheckFileExists = true;
            dlg.CheckPathExists = true;
            dlg.RestoreDirectory = true;
            dlg.DereferenceLinks = true;
            object filtersObj;
            // Filter and FilterIndex are set only when BuildFilter yields text, so a filters value
            // with no usable extensions leaves the dialog unfiltered.
            if (body != null && body.TryGetValue("filters", out filtersObj))
            {
                var filter = BuildFilter(filtersObj);
                if (!string.IsNullOrEmpty(filter))
                {
                    dlg.Filter = filter;
                    dlg.FilterIndex = 1;
                }
            }
            // Cancel returns an empty list rather than null, so callers can iterate the result
            // without a check.
            if (dlg.ShowDialog() != DialogResult.OK) return list;
            foreach (var path in dlg.FileNames)
            {
                var fi = new FileInfo(path);
                // ext is lower-case without the dot, so C:\a\Photo.JPG gives jpg. mtime is
                // milliseconds since the Unix epoch from the UTC write time, so a file last
                // written at 1970-01-01 00:00:01 UTC gives 1000. size is read from disk at this
                // moment.
                list.Add(new Dictionary<string, object>
                {
                    { "path", path },
                    { "name", Path.GetFileName(path) },
                    { "ext", Path.GetExtension(path).TrimStart('.').ToLowerInvariant() },
                    { "size", fi.Length },
                    { "mtime", (long)(fi.LastWriteTimeUtc - new DateTime(1970, 1, 1)).TotalMilliseconds }
                });
            }
            return list;
        }

        // 持久化的"上次导出位置"文件
        private static string SaveDirFile() { return Path.Combine(Bootstrap.DataDir, "save-dir.txt"); }

        /// <summary>
        /// Strips whitespace and surrounding quotes, so a file holding "D:\out" in quotes yields
        /// D:\out. A missing file, an empty value or any read error all give null.
        /// </summary>
        private static string ReadSaveDirFile()
        {
            try
            {
                var file = SaveDirFile();
                if (!File.Exists(file)) return null;
                var v = File.ReadAllText(file).Trim().Trim('"');
                return string.IsNullOrEmpty(v) ? null : v;
            }
            catch { return null; }
        }

        private static void WriteSaveDirFile(string dir)
        {
            // The data directory is created first because WriteAllText does not create missing
            // folders; any failure is ignored, so a pick may not be remembered.
            try { Directory.CreateDirectory(Bootstrap.DataDir); File.WriteAllText(SaveDirFile(), dir); LogSave("save-dir set " + dir); } catch { }
        }

        // 选择导出目录
        public static string PickDir()
        {
            // On cancel this returns null and leaves save-dir.txt untouched. A confirmed choice is
            // persisted, so ResolveSaveDir tries it first on later saves.
            var dlg = new FolderBrowserDialog();
            dlg.Description = "选择导出目录";
            if (dlg.ShowDialog() != DialogResult.OK) return null;
            WriteSaveDirFile(dlg.SelectedPath);
            return dlg.SelectedPath;
        }

        /// <summary>
        /// Replaces each invalid file-name character with an underscore, trims spaces and trailing
        /// dots and caps the result at 160 characters. For example, a:b. becomes a_b. Null, empty
        /// or fully trimmed input becomes output. No extension is added here.
        /// </summary>
        private static string SanitizeName(string name)
        {
            if (string.IsNullOrEmpty(name)) return "output";
            var invalid = Path.GetInvalidFileNameChars();
            var sb = new StringBuilder(name.Length);
            foreach (var ch in name) sb.Append(Array.IndexOf(invalid, ch) >= 0 ? '_' : ch);
            var r = sb.ToString().Trim().TrimEnd('.');
            if (r.Length > 160) r = r.Substring(0, 160);
            return r.Length == 0 ? "output" : r;
        }

        /// <summary>
        /// Writes and then deletes a randomly named one-byte probe file. A folder that exists but
        /// refuses writes therefore returns false, as does any exception.
        /// </summary>
        private static bool CanWrite(string dir)
        {
            try
            {
                if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir)) return false;
                var probe = Path.Combine(dir, ".pc-write-" + Guid.NewGuid().ToString("N") + ".tmp");
                File.WriteAllBytes(probe, new byte[] { 1 });
                File.Delete(probe);
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// Tries Documents, then Desktop, then the user profile. Bootstrap.DataDir is returned
        /// without a probe if none of them is writable.
        /// </summary>
        private static string PickSaveDir()
        {
            var docs = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
            if (CanWrite(docs)) return docs;
            var desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
            if (CanWrite(desktop)) return desktop;
            var profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            if (CanWrite(profile)) return profile;
            return Bootstrap.DataDir;
        }

        /// <summary>
        /// Inserts " (n)" before the extension for n from 1 to 999. For example, if report.zip
        /// exists, the result is report (1).zip, and then report (2).zip. If every numbered name is
        /// taken, the original existing path is returned.
        /// </summary>
        private static string UniquePath(string path)
        {
            if (!File.Exists(path)) return path;
            var dir = Path.GetDirectoryName(path);
            var stem = Path.GetFileNameWithoutExtension(path);
            var ext = Path.GetExtension(path);
            for (int i = 1; i < 1000; i++)
            {
                var p = Path.Combine(dir, stem + " (" + i + ")" + ext);
                if (!File.Exists(p)) return p;
            }
            return path;
        }

        /// <summary>
        /// Candidates in priority order: the save-dir.txt value, preferred, then the fixed
        /// subfolder under the profile, Documents and Desktop, then Bootstrap.DataDir.
        /// </summary>
        public static string ResolveSaveDir(string preferred)
        {
            var userProfile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            var desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
            var docs = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
            var fileDir = ReadSaveDirFile();
            var candidates = new[] {
                fileDir, // 优先读上次保存的目录
                preferred,
                string.IsNullOrEmpty(userProfile) ? null : Path.Combine(userProfile, "A-Briviria Tools"),
                string.IsNullOrEmpty(docs) ? null : Path.Combine(docs, "A-Briviria Tools"),
                string.IsNullOrEmpty(desktop) ? null : Path.Combine(desktop, "A-Briviria Tools"),
                Bootstrap.DataDir // exe 数据目录
            };
            for (int i = 0; i < candidates.Length; i++)
            {
                var c = candidates[i];
                if (string.IsNullOrEmpty(c)) continue;
                // Creation failure is ignored. For the first two candidates the path is returned
                // regardless, so the caller can receive a folder that does not exist or is not
                // writable.
                try { Directory.CreateDirectory(c); }
                catch { }
                // 首选二项（上次目录 + 前端记忆）直接使用
                if (i <= 1) return c;
                // Only the later candidates are probed, and a candidate is used only when the
                // probe file can be written.
                if (CanWrite(c)) return c;
            }
            return Bootstrap.DataDir;
        }

        /// <summary>
        /// Defaults to asking with no configured folder. A key whose value has the wrong JSON type
        /// is ignored and keeps its default.
        /// </summary>
        private static void ReadSaveSettings(out bool ask, out string saveDirSetting)
        {
            ask = true; saveDirSetting = null;
            try
            {
                // A leading byte-order mark is removed before parsing; a missing settings file
                // reads as an empty object.
                var raw = JsonStore.Read("settings.json", "{}").TrimStart('\uFEFF');
                var ser = new JavaScriptSerializer();
                var d = ser.DeserializeObject(raw) as Dictionary<string, object>;
                if (d != null)
                {
                    object v;
                    if (d.TryGetValue("askSavePath", out v) && v is bool) ask = (bool)v;
                    if (d.TryGetValue("saveDir", out v) && v is string) saveDirSetting = (string)v;
                }
            }
            catch { }
        }

        // 普通权限写不进 → 通过 UAC 提权由本 exe 以管理员模式复制
        private static bool TryElevatedCopy(byte[] data, string target)
        {
            // Stages the data in DataDir\temp under a random name that keeps the target's
            // extension. It then relaunches this executable with --elevated-copy and the runas
            // verb, which raises a UAC prompt. Declining the prompt makes Process.Start throw,
            // which is caught and gives false.
            string temp = null;
            try
            {
                temp = Path.Combine(Bootstrap.DataDir, "temp", "save-" + Guid.NewGuid().ToString("N") + Path.GetExtension(target));
                Directory.CreateDirectory(Path.GetDirectoryName(temp));
                File.WriteAllBytes(temp, data);
                using (var process = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = System.Reflection.Assembly.GetExecutingAssembly().Location,
                    Arguments = "--elevated-copy \"" + temp + "\" \"" + target + "\"",
                    Verb = "runas",
                    UseShellExecute = true,
                    WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden
                }))
                {
                    // Waits at most 60 seconds. If the child is still running, reading ExitCode
                    // throws, and the catch turns that into false. Success also requires the
                    // target file to exist afterwards.
                    process.WaitForExit(60000);
                    var ok = process.ExitCode == 0 && File.Exists(target);
                    LogSave("elevated copy " + target + " -> " + (ok ? "ok" : "fail"));
                    return ok;
                }
            }
            catch (Exception ex) { LogSave("elevated copy error " + ex.Message); return false; }
            finally { try { if (temp != null && File.Exists(temp)) File.Delete(temp); } catch { } }
        }

        // 稳定落盘目录：文档/ 桌面 / 用户目录 / exe 数据目录，选第一个可写的
        private static string FallbackDir()
        {
            // Uses the fixed subfolder under Documents, Desktop and the profile, creating each
            // before probing it. Bootstrap.DataDir is the unprobed last resort.
            var docs = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
            var desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
            var profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            var candidates = new[] {
                string.IsNullOrEmpty(docs) ? null : Path.Combine(docs, "A-Briviria Tools"),
                string.IsNullOrEmpty(desktop) ? null : Path.Combine(desktop, "A-Briviria Tools"),
                string.IsNullOrEmpty(profile) ? null : Path.Combine(profile, "A-Briviria Tools"),
                Bootstrap.DataDir
            };
            foreach (var c in candidates)
            {
                if (string.IsNullOrEmpty(c)) continue;
                try { Directory.CreateDirectory(c); } catch { }
                if (CanWrite(c)) return c;
            }
            return Bootstrap.DataDir;
        }

        // 给所有"程序化下载"（导出 zip 等）用：优先使用设置中的保存目录；
        // 未设置/不可写时落到可写的备用目录，绝不抛错
        public static string DownloadDir()
        {
            // 优先校验 settings 里的 saveDir
            var savedDir = ReadSettingString("saveDir");
            // Only the saveDir setting is consulted here; save-dir.txt and lastSaveDir play no
            // part in this route.
            if (!string.IsNullOrEmpty(savedDir))
            {
                try { Directory.CreateDirectory(savedDir); if (CanWrite(savedDir)) return savedDir; }
                catch { }
            }
            return FallbackDir();
        }

        public static void LogDownload(string path)
        {
            // Routes download paths into the same save.log so programmatic downloads and dialog
            // saves appear together.
            LogSave("download -> " + path);
        }

        // 设置 / 导出目录只能靠这串日志排查
        private static void LogSave(string line)
        {
            // Each line is prefixed with a local timestamp. Every failure is swallowed so logging
            // can never make a save fail.
            try
            {
                Directory.CreateDirectory(Bootstrap.DataDir);
                File.AppendAllText(Path.Combine(Bootstrap.DataDir, "save.log"), DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + line + Environment.NewLine);
            }
            catch { }
        }

        // 诊断：settings 文件磁盘值、各目录可写性
        public static Dictionary<string, object> SaveDiagnostics()
        {
            // lastSaveDir is the value that RememberDir writes after each successful save.
            var lastDir = ReadSettingString("lastSaveDir");
            string settingsDir = null;
            try
            {
                var raw = JsonStore.Read("settings.json", "{}");
                var ser = new JavaScriptSerializer();
                var d = ser.DeserializeObject(raw) as Dictionary<string, object>;
                object v;
                if (d != null && d.TryGetValue("saveDir", out v) && v is string) settingsDir = (string)v;
            }
            catch { }
            var check = new List<string>();
            var seen = new List<string>();
            // Duplicates are skipped through an ordinal list lookup. Each checked folder is
            // created and probed, so running diagnostics can leave new empty folders behind.
            foreach (var c in new[] { settingsDir, lastDir, FallbackDir(), Bootstrap.DataDir })
            {
                if (string.IsNullOrEmpty(c) || seen.Contains(c)) continue;
                seen.Add(c);
                var ok = false;
                try { Directory.CreateDirectory(c); ok = CanWrite(c); } catch { }
                // Each entry is the directory followed by a writable or not-writable tag.
                check.Add(c + (ok ? " [可写]" : " [不可写]"));
            }
            return new Dictionary<string, object> {
                { "dataDir", Bootstrap.DataDir },
                { "saveDir", settingsDir },
                { "lastSaveDir", lastDir },
                { "checked", check }
            };
        }

        // 读取单个设置项
        public static string Setting(string key)
        {
            return ReadSettingString(key);
        }

        /// <summary>
        /// Returns a value only when it is a JSON string, so numbers, booleans, missing keys and
        /// parse errors all give null.
        /// </summary>
        private static string ReadSettingString(string key)
        {
            try
            {
                var raw = JsonStore.Read("settings.json", "{}");
                var ser = new JavaScriptSerializer();
                var d = ser.DeserializeObject(raw) as Dictionary<string, object>;
                object v;
                if (d != null && d.TryGetValue(key, out v) && v is string) return (string)v;
            }
            catch { }
            return null;
        }

        // 把上次成功保存的目录记进 settings.json
        private static void RememberDir(string dir)
        {
            // Read-modify-write keeps the other keys. If the stored JSON is not an object, it is
            // replaced by a new object holding only lastSaveDir.
            if (string.IsNullOrEmpty(dir)) return;
            try
            {
                var raw = JsonStore.Read("settings.json", "{}");
                var ser = new JavaScriptSerializer();
                var d = ser.DeserializeObject(raw) as Dictionary<string, object> ?? new Dictionary<string, object>();
                d["lastSaveDir"] = dir;
                JsonStore.Write("settings.json", ser.Serialize(d));
            }
            catch { }
        }

        /// <summary>
        /// defaultName is expected to carry its extension: the quick and forced paths use it as is,
        /// and ext only sets the dialog's DefaultExt. A forced directory skips every setting.
        /// </summary>
        public static Dictionary<string, object> SaveFile(string defaultName, string ext, string filter, string title, byte[] data, string forcedDir = null)
        {
            if (!string.IsNullOrEmpty(forcedDir))
            {
                try
                {
                    Directory.CreateDirectory(forcedDir);
                    // Each forced save gets a fresh numbered name through UniquePath, so an
                    // existing file is not overwritten.
                    var forcedPath = UniquePath(Path.Combine(forcedDir, SanitizeName(defaultName)));
                    File.WriteAllBytes(forcedPath, data);
                    LogSave("forced ok " + forcedPath);
                    RememberDir(forcedDir);
                    return new Dictionary<string, object> { { "saved", true }, { "path", forcedPath }, { "name", Path.GetFileName(forcedPath) }, { "size", data.Length }, { "fallback", false } };
                }
                catch (Exception fe)
                {
                    LogSave("forced fail " + forcedDir + " -> " + fe.Message);
                    // The name is computed again because the first write may have failed after
                    // creating the file.
                    var elevatedPath = UniquePath(Path.Combine(forcedDir, SanitizeName(defaultName)));
                    if (TryElevatedCopy(data, elevatedPath)) return new Dictionary<string, object> { { "saved", true }, { "path", elevatedPath }, { "name", Path.GetFileName(elevatedPath) }, { "size", data.Length }, { "fallback", false }, { "note", "已通过管理员权限写入" } };
                    // A forced save never falls back to another folder; it reports the error with
                    // saved set to false.
                    return new Dictionary<string, object> { { "saved", false }, { "error", "无法写入 " + forcedDir + "：" + fe.Message }, { "fallback", false } };
                }
            }
            bool ask; string saveDirSetting;
            ReadSaveSettings(out ask, out saveDirSetting);
            // When settings.json has no saveDir, the save-dir.txt value is used as the configured
            // folder.
            if (string.IsNullOrEmpty(saveDirSetting)) saveDirSetting = ReadSaveDirFile();
            if (!ask)
            {
                string lastDir = null; try { lastDir = ReadSettingString("lastSaveDir"); } catch { }
                // The configured folder wins over lastSaveDir. ResolveSaveDir still puts
                // save-dir.txt ahead of both. For example, with save-dir.txt holding D:\a and
                // saveDir set to E:\b, the file goes to D:\a.
                var preferred = !string.IsNullOrEmpty(saveDirSetting) ? saveDirSetting : lastDir;
                var target = ResolveSaveDir(preferred);
                LogSave("target=" + target + " preferred=" + (preferred ?? "(null)") + " saveDirSetting=" + (saveDirSetting ?? "(null)") + " lastDir=" + (lastDir ?? "(null)"));
                var path = UniquePath(Path.Combine(target, SanitizeName(defaultName)));
                try
                {
                    File.WriteAllBytes(path, data);
                    LogSave("quick ok " + path);
                    RememberDir(Path.GetDirectoryName(path));
                    return new Dictionary<string, object> { { "saved", true }, { "path", path }, { "name", Path.GetFileName(path) }, { "size", data.Length }, { "fallback", false } };
                }
                catch (Exception qe)
                {
                    // After a quick-save failure, a second attempt goes to FallbackDir with the
                    // same sanitized name, and the result is flagged with fallback true.
                    LogSave("quick failed " + target + " -> " + qe.Message);
                    string fb = null;
                    try
                    {
                        fb = UniquePath(Path.Combine(FallbackDir(), SanitizeName(defaultName)));
                        File.WriteAllBytes(fb, data);
                        LogSave("fallback -> " + fb);
                        return new Dictionary<string, object> { { "saved", true }, { "path", fb }, { "name", Path.GetFileName(fb) }, { "size", data.Length }, { "fallback", true }, { "note", qe.Message } };
                    }
                    catch { return new Dictionary<string, object> { { "saved", false }, { "error", "无法写入 " + target + "：" + qe.Message } }; }
                }
            }
            {
            // 【文件另存】：系统原生另存为，可改文件名、可选文件夹（初始目录 = 先前保存的路径）
            var sfd = new SaveFileDialog();
            sfd.Title = "保存文件（可选择任意位置与文件名）";
            sfd.FileName = SanitizeName(defaultName);
            // The dialog opens in the folder ResolveSaveDir chooses from the configured value.
            sfd.InitialDirectory = ResolveSaveDir(saveDirSetting);
            sfd.OverwritePrompt = true; sfd.RestoreDirectory = true; sfd.AddExtension = true;
            if (!string.IsNullOrEmpty(ext)) sfd.DefaultExt = ext;
            // filter must already be in pipe-separated name|pattern pairs; an all-files entry is
            // always appended.
            sfd.Filter = string.IsNullOrEmpty(filter) ? "所有文件|*.*" : filter + "|所有文件|*.*";
            // Cancel returns only saved false, with no path or error.
            if (sfd.ShowDialog() != DialogResult.OK) return new Dictionary<string, object> { { "saved", false } };
            var path = sfd.FileName;
            bool fellBack = false; string fellBackNote = null;
            // OverwritePrompt has already asked the user, so writing over an existing file here is
            // intended.
            try { File.WriteAllBytes(path, data); LogSave("dialog ok " + path); }
            catch (Exception dfe)
            {
                // 所选位置写入失败 → 改存到备用目录
                fellBack = true; fellBackNote = dfe.Message;
                var fallDir = FallbackDir();
                // The chosen file name is kept but made unique inside FallbackDir; if that also
                // fails, Bootstrap.DataDir is tried.
                try { Directory.CreateDirectory(fallDir); path = UniquePath(Path.Combine(fallDir, Path.GetFileName(path))); File.WriteAllBytes(path, data); }
                catch { path = UniquePath(Path.Combine(Bootstrap.DataDir, Path.GetFileName(path))); File.WriteAllBytes(path, data); }
            }
            // The folder that actually received the file is remembered, which may be the fallback
            // folder.
            RememberDir(Path.GetDirectoryName(path));
            return new Dictionary<string, object> { { "saved", true }, { "path", path }, { "name", Path.GetFileName(path) }, { "size", data.Length }, { "fallback", fellBack }, { "note", fellBackNote } };
            }
        }

        /// <summary>
        /// JavaScriptSerializer produces ArrayList or object[] for JSON arrays. Strings are
        /// excluded so a single string is not iterated character by character.
        /// </summary>
        private static IEnumerable AsItems(object value)
        {
            if (value == null) return null;
            var al = value as ArrayList; if (al != null) return al;
            var arr = value as object[]; if (arr != null) return arr;
            var enumerable = value as IEnumerable;
            if (enumerable != null && !(value is string)) return enumerable;
            return null;
        }

        /// <summary>
        /// For example, a filters value of [{name:"Images", extensions:[".PNG","jpg"]}] gives
        /// Images (*.png;*.jpg)|*.png;*.jpg followed by the all-files pair. Entries that are not
        /// objects, or that have no non-empty extension, are skipped. null is returned when nothing
        /// is usable.
        /// </summary>
        private static string BuildFilter(object filters)
        {
            var sb = new StringBuilder();
            var items = AsItems(filters);
            if (items != null)
            {
                foreach (var item in items)
                {
                    var d = item as Dictionary<string, object>;
                    if (d == null) continue;
                    var name = GetString(d, "name", "文件");
                    var sbExt = new StringBuilder();
                    object exts;
                    if (d.TryGetValue("extensions", out exts))
                    {
                        var exIt = AsItems(exts);
                        if (exIt != null)
                        {
                            foreach (var e in exIt)
                            {
                                var x = Convert.ToString(e).Trim().TrimStart('.').ToLowerInvariant();
                                if (x.Length == 0) continue;
                                if (sbExt.Length > 0) sbExt.Append(";");
                                sbExt.Append("*." + x);
                            }
                        }
                    }
                    if (sbExt.Length == 0) continue;
                    if (sb.Length > 0) sb.Append("|");
                    sb.Append(name + " (" + sbExt.ToString() + ")|" + sbExt.ToString());
                }
            }
            if (sb.Length == 0) return null;
            sb.Append("|所有文件 (*.*)|*.*");
            return sb.ToString();
        }

        /// <summary>
        /// A missing key or a null value gives the fallback. Other values are converted with
        /// ToString, so 5 becomes "5".
        /// </summary>
        internal static string GetString(Dictionary<string, object> d, string key, string fallback)
        {
            object v;
            if (d == null || !d.TryGetValue(key, out v) || v == null) return fallback;
            return v.ToString();
        }

        /// <summary>
        /// Only a JSON true or the exact string "true" gives true; strings such as "True" or "1"
        /// give false.
        /// </summary>
        internal static bool GetBool(Dictionary<string, object> d, string key)
        {
            object v;
            if (d == null || !d.TryGetValue(key, out v) || v == null) return false;
            return v is bool ? (bool)v : v.ToString() == "true";
        }
    }
}

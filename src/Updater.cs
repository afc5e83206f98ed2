/*
 * Brings a local game folder up to the version described by a remote JSON manifest, and can roll
 * it back from versioned backups. A caller usually reads the local version, calls FetchManifest,
 * compares the two with IsNewer and then calls Install. Install checks disk space and skips files
 * whose SHA-256 already matches. For each file it replaces, it backs up the old copy under a
 * folder named for the old version, downloads to a resumable .part file, verifies the hash and
 * copies the file into place. It writes version.json last. LatestBackupVersion and RestoreBackup
 * read those backup folders, and SafeTarget and BackupTarget keep every write inside its folder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

namespace QuanoTor
{
    public class Updater
    {
        /// <summary>
        /// Supplies the manifest URLs, the signature requirement and the launcher version used in
        /// the User-Agent and in version checks.
        /// </summary>
        private readonly LauncherConfig _cfg;
        private readonly string _gameDir;
        private readonly string _backupDir;
        /// <summary>
        /// Always baseDir\temp. The .part files here outlive a run, so a later Install can resume a
        /// download that was cut off.
        /// </summary>
        private readonly string _tempDir;

        /// <summary>
        /// When true, Install and RestoreBackup overwrite files even if a process with the game's
        /// name is running.
        /// </summary>
        public bool SkipGameRunningCheck;

        public Updater(LauncherConfig cfg, string baseDir)
        {
            _cfg = cfg;
            // Directories are resolved once here, so later edits to cfg do not move them.
            _gameDir = ConfigLoader.ResolveDir(baseDir, cfg.game_dir);
            _backupDir = ConfigLoader.ResolveDir(baseDir, cfg.backups_dir);
            _tempDir = Path.Combine(baseDir, "temp");
        }

        public string GameDir { get { return _gameDir; } }
        public string GameExe { get { return Path.Combine(_gameDir, "IsoMMO.exe"); } }

        public string ReadLocalVersion()
        {
            try
            {
                string p = Path.Combine(_gameDir, "version.json");
                // A missing, unreadable or empty version yields "0.0.0", so a fresh folder
                // compares older than any parseable release: IsNewer("0.0.0", "1.2") is true.
                if (!File.Exists(p)) return "0.0.0";
                JavaScriptSerializer js = new JavaScriptSerializer();
                VersionInfo v = js.Deserialize<VersionInfo>(File.ReadAllText(p, Encoding.UTF8));
                if (v != null && !string.IsNullOrEmpty(v.version)) return v.version;
            }
            catch (Exception ex) { Logger.Log("读取本地版本失败: " + ex.Message); }
            return "0.0.0";
        }

        // ------------ manifest ------------

        /// <summary>依次尝试主地址与备用地址，返回首个成功解析的 manifest。</summary>
        public Manifest FetchManifest()
        {
            // The primary URL is tried first, then the fallbacks in order, with empty entries
            // dropped. If none are configured, the loop never runs and the final exception carries
            // no inner message.
            List<string> urls = new List<string>();
            if (!string.IsNullOrEmpty(_cfg.manifest_url)) urls.Add(_cfg.manifest_url);
            if (_cfg.fallback_manifest_urls != null)
                foreach (string u in _cfg.fallback_manifest_urls)
                    if (!string.IsNullOrEmpty(u)) urls.Add(u);

            Exception last = null;
            foreach (string url in urls)
            {
                try
                {
                    Logger.Log("拉取 manifest: " + url);
                    byte[] data = DownloadBytes(url);

                    // ---- 签名校验（零信任核心）----
                    byte[] sig = TryDownloadBytes(url + ".sig");
                    // When signatures are required, a missing or failing signature rejects only
                    // this source and the loop moves on to the next URL. When they are not
                    // required, the result is only logged and the manifest is still used.
                    if (_cfg.require_signature)
                    {
                        if (sig == null)
                            throw new Exception("更新源没有提供签名文件(manifest.json.sig)");
                        if (!SignatureVerifier.VerifyManifest(data, sig))
                            throw new Exception("manifest 签名校验失败（文件可能被篡改或密钥不匹配）");
                        Logger.Log("manifest 签名校验通过");
                    }
                    else if (sig != null)
                    {
                        bool ok = SignatureVerifier.VerifyManifest(data, sig);
                        Logger.Log("manifest 带签名，校验" + (ok ? "通过" : "失败（未开启强制校验，仅记录）"));
                    }

                    JavaScriptSerializer js = new JavaScriptSerializer();
                    // Raises the serializer's length limit so large manifests parse instead of
                    // throwing.
                    js.MaxJsonLength = 16 * 1024 * 1024;
                    // The signature was checked over these exact raw bytes before decoding, so the
                    // text parsed is the text verified.
                    Manifest m = js.Deserialize<Manifest>(Encoding.UTF8.GetString(data));

                    if (m == null || string.IsNullOrEmpty(m.version))
                        throw new Exception("manifest 缺少 version");
                    // A null file list becomes empty so Install and CheckDiskSpace can iterate
                    // without null checks.
                    if (m.files == null) m.files = new List<ManifestFile>();
                    Logger.Log("manifest 版本: " + m.version);
                    return m;
                }
                catch (Exception ex)
                {
                    last = ex;
                    WebException wex = ex as WebException;
                    // Closing the error response frees its connection before the next source is
                    // tried.
                    if (wex != null && wex.Response != null) wex.Response.Close();
                    Logger.Log("manifest 源失败: " + url + " -> " + ex.Message);
                }
            }
            // Only the last source's error reaches the caller; earlier ones are in the log.
            throw new Exception("无法连接更新源" + (last != null ? "：" + last.Message : ""));
        }

        private byte[] DownloadBytes(string url)
        {
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
            req.Timeout = 15000;
            req.ReadWriteTimeout = 30000;
            req.UserAgent = "QuanoTor/" + _cfg.launcher_version;
            req.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;
            // Response body, buffer and stream are disposed even when reading throws, which then
            // propagates to the caller.
            using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
            using (MemoryStream ms = new MemoryStream())
            using (Stream s = resp.GetResponseStream())
            {
                byte[] buf = new byte[65536];
                int n;
                while ((n = s.Read(buf, 0, buf.Length)) > 0) ms.Write(buf, 0, n);
                return ms.ToArray();
            }
        }

        private byte[] TryDownloadBytes(string url)
        {
            // Every failure, not just HTTP errors, becomes null.
            try { return DownloadBytes(url); }
            catch (WebException ex) { if (ex.Response != null) ex.Response.Close(); return null; }
            catch { return null; }
        }

        // ------------ 版本比较 ------------

        public bool IsNewer(string local, string remote)
        {
            if (string.IsNullOrEmpty(remote)) return false;
            if (string.IsNullOrEmpty(local)) return true;
            try
            {
                // Compares numerically, so "1.10" is newer than "1.9".
                return new Version(remote) > new Version(local);
            }
            catch
            {
                // For strings Version cannot parse, such as "2" or "1.0-beta", any difference
                // counts as newer, including a lower version.
                return !string.Equals(local.Trim(), remote.Trim(), StringComparison.OrdinalIgnoreCase);
            }
        }

        public bool IsLauncherOutdated(Manifest m)
        {
            try
            {
                if (m == null || string.IsNullOrEmpty(m.min_launcher)) return false;
                // 启动器版本标为 "selftest" 时不做版本比较
                if (string.Equals(_cfg.launcher_version, "selftest", StringComparison.OrdinalIgnoreCase)) return false;
                // If either version cannot be parsed, the catch returns false, so the launcher is
                // never reported outdated on a malformed value.
                return new Version(m.min_launcher) > new Version(_cfg.launcher_version);
            }
            catch { return false; }
        }

        // ------------ 安装 ------------

        public bool IsGameRunning()
        {
            try
            {
                // GetProcessesByName matches names without the .exe extension.
                string name = Path.GetFileNameWithoutExtension(GameExe);
                return Process.GetProcessesByName(name).Length > 0;
            }
            catch { return false; }
        }

        /// <summary>预检磁盘空间：新文件总体积 + 400MB 余量。
        /// 磁盘不够时文件操作会在中途抛 IOException、留下没换过新的半成品目录。</summary>
        public void CheckDiskSpace(Manifest manifest)
        {
            long need = 0;
            // Sizes are summed over every file, including ones later skipped as current. Three
            // 100MB files need 300MB plus 400MB, so 700MB is required.
            foreach (ManifestFile f in manifest.files)
                if (f != null && f.size > 0) need += f.size;
            try
            {
                string root = Path.GetPathRoot(Path.GetFullPath(_gameDir));
                if (string.IsNullOrEmpty(root)) return;
                DriveInfo drive = new DriveInfo(root);
                long required = need + 400L * 1024 * 1024; // 新文件 + 400MB 余量
                if (drive.AvailableFreeSpace < required)
                    throw new Exception(string.Format("磁盘空间不足：更新约需 {0}MB（含余量），{1} 盘当前可用 {2}MB", required / 1024 / 1024, root, drive.AvailableFreeSpace / 1024 / 1024));
                Logger.Log(string.Format("磁盘预检通过：需要 {0}MB，可用 {1}MB", required / 1024 / 1024, drive.AvailableFreeSpace / 1024 / 1024));
            }
            catch (Exception ex)
            {
                // Recognises its own shortage exception by its message text and rethrows only
                // that; any other error is logged and the install continues.
                if (ex.Message.Contains("磁盘空间不足")) throw;
                // 其它——读不到盘符之类——不该卡住更新，照常试
                Logger.Log("磁盘预检跳过: " + ex.Message);
            }
        }

        public void Install(Manifest manifest, Action<string> status, Action<int> percent)
        {
            // Checked before anything is created or written.
            if (!SkipGameRunningCheck && IsGameRunning())
                throw new Exception("游戏正在运行，请先关闭游戏再更新");

            CheckDiskSpace(manifest);

            Directory.CreateDirectory(_gameDir);
            Directory.CreateDirectory(_backupDir);
            Directory.CreateDirectory(_tempDir);

            long total = 0;
            // Files with no positive size add nothing to the total and give no progress.
            foreach (ManifestFile f in manifest.files) if (f != null && f.size > 0) total += f.size;
            long done = 0;
            // Read before the loop because version.json is rewritten only at the end; this value
            // names the backup folder.
            string oldVersion = ReadLocalVersion(); // 备份按被替换的版本命名

            int idx = 0;
            foreach (ManifestFile f in manifest.files)
            {
                idx++;
                // idx still advances for null entries, so the "n/count" status matches list
                // positions.
                if (f == null || string.IsNullOrEmpty(f.path)) continue;
                // A path escaping the game folder aborts the whole install; files handled earlier
                // stay replaced.
                string target = SafeTarget(f.path);
                Directory.CreateDirectory(Path.GetDirectoryName(target));

                // 已存在 → 算 hash，一致就跳过（只下差异）
                if (File.Exists(target) && !string.IsNullOrEmpty(f.sha256))
                {
                    string cur = ComputeSha256(target);
                    if (string.Equals(cur, f.sha256, StringComparison.OrdinalIgnoreCase))
                    {
                        Logger.Log("跳过（已是最新）: " + f.path);
                        done += f.size;
                        if (total > 0) percent((int)(done * 100 / total));
                        continue;
                    }
                }

                // Checked after the skip, so a current file needs no URL.
                if (f.full == null || f.full.urls == null || f.full.urls.Count == 0)
                    throw new Exception("manifest 文件没有下载地址: " + f.path);

                // 备份旧文件
                if (File.Exists(target))
                {
                    // The copy overwrites any backup of the same file for the same old version, so
                    // retries do not fail.
                    string backup = BackupTarget(oldVersion, f.path);
                    Directory.CreateDirectory(Path.GetDirectoryName(backup));
                    File.Copy(target, backup, true);
                    Logger.Log("已备份: " + target + " -> " + backup);
                }

                // 下载到临时文件，支持断点续传（统一临时名，防止文件名冲突）
                string tempName = f.path.Replace('/', '_').Replace('\\', '_') + ".part";
                string tempFile = Path.Combine(_tempDir, tempName);
                bool okDl = false; Exception lastDl = null;
                foreach (string u in f.full.urls)
                {
                    try
                    {
                        status("正在下载 " + f.path + "  (" + idx + "/" + manifest.files.Count + ")");
                        // A failed mirror deletes its .part below, so the next mirror starts from
                        // zero. Resuming only applies to part files left by a run that stopped
                        // outside this catch.
                        DownloadFile(u, tempFile, f.size, done, total, percent);
                        okDl = true; break;
                    }
                    catch (Exception ex)
                    {
                        lastDl = ex;
                        Logger.Log("下载失败: " + u + " -> " + ex.Message);
                        // 这条线路没下完的部分先删掉，别让 .part 残留无限大
                        try { if (File.Exists(tempFile)) File.Delete(tempFile); } catch { }
                    }
                }
                if (!okDl) throw new Exception("下载失败（已尝试所有镜像）: " + f.path + (lastDl!=null? ("："+lastDl.Message) : ""));

                // 校验 hash
                string actual = ComputeSha256(tempFile);
                // The hash is always computed but only compared when the manifest supplies one.
                if (!string.IsNullOrEmpty(f.sha256) && !string.Equals(actual, f.sha256, StringComparison.OrdinalIgnoreCase))
                {
                    try { File.Delete(tempFile); } catch { }
                    throw new Exception("sha256 校验失败: " + f.path);
                }

                // temp→目标 拷贝成功后再删除 temp
                File.Copy(tempFile, target, true);
                try { File.Delete(tempFile); } catch { }
                // Progress for this step is not reported here; the next download's callback
                // includes it.
                done += f.size;
                Logger.Log("已更新: " + f.path);
            }

            // 写入 version.json
            VersionInfo vi = new VersionInfo();
            vi.version = manifest.version;
            vi.build_time = manifest.build_time;
            vi.channel = manifest.channel;
            JavaScriptSerializer js = new JavaScriptSerializer();
            File.WriteAllText(Path.Combine(_gameDir, "version.json"), js.Serialize(vi), Encoding.UTF8);

            percent(100);
            status("更新完成");
            Logger.Log("游戏更新完成: " + manifest.version);
        }

        /// <summary>最新的备份版本（没有返回 null）。</summary>
        public string LatestBackupVersion()
        {
            try
            {
                if (!Directory.Exists(_backupDir)) return null;
                string best = null;
                Version bestV = null;
                foreach (string d in Directory.GetDirectories(_backupDir))
                {
                    string name = Path.GetFileName(d);
                    Version v;
                    // Folders whose names do not parse as versions are ignored. "1.10" beats
                    // "1.9", and any IO error yields null.
                    if (Version.TryParse(name, out v))
                    {
                        if (bestV == null || v > bestV) { bestV = v; best = name; }
                    }
                }
                return best;
            }
            catch { return null; }
        }

        /// <summary>回滚：把指定版本的备份覆盖回游戏目录</summary>
        public bool RestoreBackup(string version, Action<string> status)
        {
            string src = Path.Combine(_backupDir, version);
            // A missing backup returns false before the running-game check.
            if (!Directory.Exists(src)) return false;
            if (!SkipGameRunningCheck && IsGameRunning())
                throw new Exception("游戏正在运行，请先关闭游戏再恢复");

            // 游戏目录还没建（玩家删过 Game 文件夹），原样写会抛 DirectoryNotFoundException
            Directory.CreateDirectory(_gameDir);
            int n = 0;
            // Only files present in the backup are copied; files in the game folder that are not
            // in the backup are left as they are.
            foreach (string f in Directory.GetFiles(src, "*", SearchOption.AllDirectories))
            {
                // GetFiles returns paths that begin with src, so cutting that prefix and its
                // separator leaves the path relative to the backup.
                string rel = f.Substring(src.Length).TrimStart('\\', '/');
                string target = SafeTarget(rel);
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                File.Copy(f, target, true);
                n++;
                status("正在恢复 " + rel);
            }
            VersionInfo vi = new VersionInfo();
            vi.version = version;
            JavaScriptSerializer js = new JavaScriptSerializer();
            // Only the version is restored; build_time and channel are written as null.
            File.WriteAllText(Path.Combine(_gameDir, "version.json"), js.Serialize(vi), Encoding.UTF8);
            Logger.Log("已回滚到 " + version + "，恢复文件 " + n + " 个");
            // version.json is written even when no file was copied, but the result is then false.
            return n > 0;
        }

        /// <summary>防止 manifest 里写 ../越界覆盖系统文件</summary>
        private string SafeTarget(string relative)
        {
            string full = Path.GetFullPath(_gameDir);
            string target = Path.GetFullPath(Path.Combine(full, relative));
            // Adding the separator stops "C:\Game2\x" from matching "C:\Game". It also rejects a
            // path that resolves to the game folder itself, and "..\Windows\x" resolves outside
            // and throws.
            if (!target.StartsWith(full + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                throw new Exception("manifest 路径越界: " + relative);
            return target;
        }

        /// <summary>备份路径必须落在备份目录的对应版本子目录内</summary>
        private string BackupTarget(string version, string relative)
        {
            string full = Path.GetFullPath(_backupDir).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            string versionDir = Path.GetFullPath(Path.Combine(full, version)).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            // A version such as "..", "." or "../x" would resolve to the backup root or outside
            // it, so it is rejected before being used as a folder name.
            if (!versionDir.StartsWith(full + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                throw new Exception("manifest 版本号不能用作备份目录: " + version);
            string target = Path.GetFullPath(Path.Combine(versionDir, relative));
            // The relative path is then confined within that version folder, the same way
            // SafeTarget does for the game folder.
            if (!target.StartsWith(versionDir + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                throw new Exception("manifest 路径越界: " + relative);
            return target;
        }

        private void DownloadFile(string url, string tempFile, long expectedSize, long completedBefore, long totalSize, Action<int> percent)
        {
            long resumeFrom = 0;
            if (File.Exists(tempFile)) resumeFrom = new FileInfo(tempFile).Length;
            // A part file already at or beyond the expected size cannot be extended, so it is
            // dropped. With expected size 1000 and a 1000-byte part, the download restarts from 0.
            if (expectedSize > 0 && resumeFrom >= expectedSize) { resumeFrom = 0; File.Delete(tempFile); }

            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
            req.Timeout = 15000;
            req.ReadWriteTimeout = 60000;
            req.UserAgent = "QuanoTor/" + _cfg.launcher_version;
            // Asks for the bytes from resumeFrom to the end of the file.
            if (resumeFrom > 0) req.AddRange(resumeFrom);

            try
            {
                using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
                {
                    bool resuming = resp.StatusCode == HttpStatusCode.PartialContent;
                    // If the server ignores the range and sends 200 with the whole body, the file
                    // is opened with Create and rewritten from the start.
                    if (!resuming && resumeFrom > 0) resumeFrom = 0;
                    long respLen = resp.ContentLength;
                    using (Stream s = resp.GetResponseStream())
                    using (FileStream fs = new FileStream(tempFile, resumeFrom > 0 ? FileMode.Append : FileMode.Create, FileAccess.Write, FileShare.None))
                    {
                        byte[] buf = new byte[131072];
                        long got = resumeFrom;
                        int n;
                        int lastPct = -1;
                        while ((n = s.Read(buf, 0, buf.Length)) > 0)
                        {
                            fs.Write(buf, 0, n);
                            got += n;
                            int pct = 0;
                            // With a known size, progress is for the whole install. For example,
                            // 300 done before, 50 received and 1000 total gives 35. It is capped
                            // at 99 so only Install's final call shows 100.
                            if (expectedSize > 0) pct = (int)Math.Min(99, (completedBefore + got) * 100 / Math.Max(1, totalSize));
                            else if (respLen > 0) pct = (int)Math.Min(99, got * 100 / Math.Max(1, respLen));
                            // Reports only when the integer changes, so the callback runs at most
                            // about a hundred times per file.
                            if (pct != lastPct) { lastPct = pct; percent(pct); }
                        }
                    }
                }
            }
            catch (WebException wex)
            {
                HttpWebResponse br = wex.Response as HttpWebResponse;
                // A 416 means the requested range is past the end of the file. The part is deleted
                // and the download retried once; the retry sends no Range header, so it cannot get
                // 416 again.
                if (br != null && br.StatusCode == HttpStatusCode.RequestedRangeNotSatisfiable)
                {
                    br.Close();
                    try { File.Delete(tempFile); } catch { }
                    DownloadFile(url, tempFile, expectedSize, completedBefore, totalSize, percent);
                    return;
                }
                // Any other HTTP error closes its response and rethrows so Install can try the
                // next mirror.
                if (wex.Response != null) wex.Response.Close();
                throw;
            }
        }

        public static string ComputeSha256(string path)
        {
            using (SHA256 sha = SHA256.Create())
            using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                // Reads the file as a stream, so large files are not loaded into memory at once.
                // FileShare.Read still allows other readers.
                byte[] hash = sha.ComputeHash(fs);
                StringBuilder sb = new StringBuilder(hash.Length * 2);
                // Lowercase hex; callers compare it case-insensitively with the manifest's values.
                foreach (byte b in hash) sb.Append(b.ToString("x2"));
                return sb.ToString();
            }
        }
    }
}

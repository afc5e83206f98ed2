/*
 * End-to-end tests that publish a signed release into a temporary folder, serve it over loopback
 * HTTP and run Updater against it. xUnit builds a new instance per test, so each test gets its own
 * base folder and port, set up in the constructor and removed in Dispose. Updater is rooted at
 * base/launcher, so installed files, backups and temp downloads stay apart from the served release
 * folder. Republishing rewrites files the server reads on every request, so the next fetch sees
 * the change.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Xunit;

// 游戏进程检查是全机范围的，测试不能并行
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace QuanoTor
{
    /// <summary>通过替身更新服务器跑 FetchManifest / Install / RestoreBackup。</summary>
    public class UpdateServerTests : IDisposable
    {
        /// <summary>
        /// A fresh GUID folder per instance keeps test runs from seeing each other's files.
        /// </summary>
        private readonly string _base = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        private readonly string _release;
        private readonly int _port;
        private readonly FileServer _server;
        private readonly LauncherConfig _cfg = new LauncherConfig();
        private readonly List<string> _status = new List<string>();
        /// <summary>
        /// The value -1 means the progress callback has not been called yet.
        /// </summary>
        private int _percent = -1;

        public UpdateServerTests()
        {
            _release = Path.Combine(_base, "release");
            Directory.CreateDirectory(Path.Combine(_release, "data"));
            File.WriteAllText(Path.Combine(_release, "a.txt"), "a v1");
            // 300000 bytes from a fixed seed give the same content on every run. A 1000-byte
            // partial download leaves most of it to resume.
            byte[] big = new byte[300000];
            new Random(1).NextBytes(big);
            File.WriteAllBytes(Path.Combine(_release, "data", "b.bin"), big);
            // Port 0 lets the OS pick a free port, which is read back and released so FileServer
            // can listen on it.
            TcpListener l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            _port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            _server = new FileServer(_release, _port);
            _cfg.manifest_url = "http://127.0.0.1:" + _port + "/manifest.json";
            // The first release is 1.0.0, and manifest.json with its .sig is written into the
            // served folder.
            Publish("1.0.0");
        }

        public void Dispose()
        {
            _server.Dispose();
            // The recursive delete removes the release, game, backup and temp folders created
            // under base.
            Directory.Delete(_base, true);
        }

        private void Publish(string version)
        {
            Publisher.Publish(_release, version, null, null, _port);
        }

        /// <summary>
        /// Each step builds a new Updater but reuses _cfg, so config changes made mid-test apply to
        /// the next instance.
        /// </summary>
        private Updater NewUpdater()
        {
            return new Updater(_cfg, Path.Combine(_base, "launcher"));
        }

        private Manifest Install()
        {
            Updater u = NewUpdater();
            Manifest m = u.FetchManifest();
            // Status lines are collected in order and only the last percentage is kept, for the
            // FreshInstall assertions.
            u.Install(m, s => _status.Add(s), p => _percent = p);
            return m;
        }

        private string Installed(string rel)
        {
            return File.ReadAllText(Path.Combine(NewUpdater().GameDir, rel));
        }

        [Fact]
        public void FetchManifestSourcesAndSignature()
        {
            string good = _cfg.manifest_url;
            // The primary URL now points at a file the server answers with 404. Getting 1.0.0 back
            // shows FetchManifest moved on to the fallback list.
            _cfg.manifest_url = "http://127.0.0.1:" + _port + "/missing.json";
            _cfg.fallback_manifest_urls.Add(good);
            Assert.Equal("1.0.0", NewUpdater().FetchManifest().version);

            string manifest = Path.Combine(_release, "manifest.json");
            // Editing the manifest text without signing it again makes the stored signature no
            // longer match the bytes.
            File.WriteAllText(manifest, File.ReadAllText(manifest).Replace("1.0.0", "6.6.6"));
            Assert.Contains("签名校验失败", Assert.Throws<Exception>(() => NewUpdater().FetchManifest()).Message);
            // Without the .sig the error turns into the missing-signature message. Switching
            // require_signature off then accepts the unsigned, edited manifest.
            File.Delete(manifest + ".sig");
            Assert.Contains("没有提供签名文件", Assert.Throws<Exception>(() => NewUpdater().FetchManifest()).Message);
            _cfg.require_signature = false;
            Assert.Equal("6.6.6", NewUpdater().FetchManifest().version);
            _cfg.require_signature = true;
            // This publishes a properly signed manifest whose version is null, and it must still
            // be rejected.
            Publish(null);
            Assert.Contains("缺少 version", Assert.Throws<Exception>(() => NewUpdater().FetchManifest()).Message);
        }

        [Fact]
        public void FreshInstall()
        {
            Install();
            Assert.Equal("a v1", Installed("a.txt"));
            // The binary file is compared byte for byte, so any truncation or text conversion
            // while downloading fails here.
            Assert.Equal(File.ReadAllBytes(Path.Combine(_release, "data", "b.bin")), File.ReadAllBytes(Path.Combine(NewUpdater().GameDir, "data", "b.bin")));
            Assert.Equal("1.0.0", NewUpdater().ReadLocalVersion());
            // Progress must end at exactly 100, and the completion message must be the last status
            // line.
            Assert.Equal(100, _percent);
            Assert.Equal("更新完成", _status[_status.Count - 1]);
        }

        [Fact]
        public void UpdateBacksUpChangedFileAndRollbackRestoresIt()
        {
            Install();
            File.WriteAllText(Path.Combine(_release, "a.txt"), "a v2");
            // Only a.txt differs between 1.0.0 and 1.1.0.
            Publish("1.1.0");
            _status.Clear();
            Install();
            Assert.Equal("a v2", Installed("a.txt"));
            // The unchanged file must produce no status line at all during the second install.
            Assert.DoesNotContain(_status, s => s.Contains("b.bin"));
            // The replaced file's old content is kept under Backups/<previous version>/ with the
            // same relative path.
            Assert.Equal("a v1", File.ReadAllText(Path.Combine(_base, "launcher", "Backups", "1.0.0", "a.txt")));

            Updater u = NewUpdater();
            // Rolling back to the newest backup restores the old content and also sets the local
            // version back to 1.0.0.
            Assert.True(u.RestoreBackup(u.LatestBackupVersion(), s => { }));
            Assert.Equal("a v1", Installed("a.txt"));
            Assert.Equal("1.0.0", u.ReadLocalVersion());
        }

        [Fact]
        public void InstallMirrorsHashesPathsAndResume()
        {
            Updater u = NewUpdater();
            Manifest m = u.FetchManifest();
            // A dead mirror placed first in the first file's URL list must be passed over for the
            // next one.
            m.files[0].full.urls.Insert(0, "http://127.0.0.1:" + _port + "/gone");
            u.Install(m, s => { }, p => { });
            Assert.Equal("a v1", Installed("a.txt"));

            // This combines a local edit with an expected hash the content cannot have. Install
            // must fail naming sha256 and leave the existing file untouched.
            File.WriteAllText(Path.Combine(u.GameDir, "a.txt"), "local");
            m.files[0].sha256 = new string('0', 64);
            Assert.Contains("sha256", Assert.Throws<Exception>(() => u.Install(m, s => { }, p => { })).Message);
            Assert.Equal("local", Installed("a.txt"));

            // A path that climbs out of the game folder must be refused with the out-of-bounds
            // message.
            m.files[0].path = "../evil.txt";
            Assert.Contains("越界", Assert.Throws<Exception>(() => u.Install(m, s => { }, p => { })).Message);

            // A fresh manifest is fetched. Then the installed b.bin is removed and a 1000-byte
            // partial file is left in temp, named from its path with the slash turned into an
            // underscore plus .part.
            m = u.FetchManifest();
            File.Delete(Path.Combine(u.GameDir, "data", "b.bin"));
            byte[] big = File.ReadAllBytes(Path.Combine(_release, "data", "b.bin"));
            using (FileStream part = File.Create(Path.Combine(_base, "launcher", "temp", "data_b.bin.part")))
                part.Write(big, 0, 1000);
            u.Install(m, s => { }, p => { });
            // Exactly one 206 reply shows the download resumed from the part file instead of
            // starting over. The result must still match the release byte for byte.
            Assert.Equal(1, _server.PartialResponses);
            Assert.Equal(big, File.ReadAllBytes(Path.Combine(u.GameDir, "data", "b.bin")));
        }

        [Fact]
        public void RefusesWhileGameRuns()
        {
            Install();
            // An empty backup folder for 1.0.0 gives the rollback call an existing version to act
            // on.
            Directory.CreateDirectory(Path.Combine(_base, "launcher", "Backups", "1.0.0"));
            // The fake game is a copy of /bin/sleep that takes the game executable's name without
            // extension. It sits outside the game folder, so the test expects detection by process
            // name.
            string exe = Path.Combine(_base, Path.GetFileNameWithoutExtension(NewUpdater().GameExe));
            File.Copy("/bin/sleep", exe);
            // Sleeping 30 seconds outlasts the assertions, and the kill at the end stops the
            // process from outliving the test.
            using (Process game = Process.Start(exe, "30"))
            {
                Updater u = NewUpdater();
                Manifest m = u.FetchManifest();
                Assert.Contains("游戏正在运行", Assert.Throws<Exception>(() => u.Install(m, s => { }, p => { })).Message);
                Assert.Contains("游戏正在运行", Assert.Throws<Exception>(() => u.RestoreBackup("1.0.0", s => { })).Message);
                // With the check skipped, both install and rollback must go ahead while the
                // process still runs.
                u.SkipGameRunningCheck = true;
                u.Install(m, s => { }, p => { });
                u.RestoreBackup("1.0.0", s => { });
                game.Kill();
            }
        }
    }
}

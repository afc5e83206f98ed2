/*
 * Unit tests of Updater and SignatureVerifier that need no server. Each instance roots an Updater
 * at a fresh temp folder and writes its input files there directly. The signature test uses
 * Publisher to produce a matching manifest and signature pair.
 */
using System;
using System.IO;
using System.Text;
using Xunit;

namespace QuanoTor
{
    public class UpdaterTests
    {
        private readonly string _base = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));

        private Updater NewUpdater(string launcherVersion)
        {
            LauncherConfig cfg = new LauncherConfig();
            cfg.launcher_version = launcherVersion;
            return new Updater(cfg, _base);
        }

        [Fact]
        public void ReadLocalVersion()
        {
            Updater u = NewUpdater(null);
            // A missing game folder or version.json reads as 0.0.0.
            Assert.Equal("0.0.0", u.ReadLocalVersion());
            Directory.CreateDirectory(u.GameDir);
            File.WriteAllText(Path.Combine(u.GameDir, "version.json"), "{\"version\":\"2.1.0\"}");
            Assert.Equal("2.1.0", u.ReadLocalVersion());
        }

        [Fact]
        public void VersionComparison()
        {
            Updater u = NewUpdater("1.2.0");
            // Comparison is expected to be numeric per segment, so 1.10.0 is newer than 1.9.0,
            // unlike plain string order.
            Assert.True(u.IsNewer("1.9.0", "1.10.0"));
            Assert.False(u.IsNewer("1.10.0", "1.9.0"));
            // Non-numeric versions still compare: gamma counts as newer than beta, but a
            // difference only in case or a trailing space does not.
            Assert.True(u.IsNewer("beta", "gamma"));
            Assert.False(u.IsNewer("beta", "BETA "));
            // An empty remote version is not newer than 1.0.0, while an empty local version is
            // older than 1.0.0.
            Assert.False(u.IsNewer("1.0.0", ""));
            Assert.True(u.IsNewer("", "1.0.0"));
            Manifest m = new Manifest();
            // Without min_launcher nothing is outdated. Against launcher 1.2.0, a minimum of 1.3.0
            // is outdated and 1.1.0 is not, and a non-numeric launcher version such as selftest is
            // not treated as outdated.
            Assert.False(u.IsLauncherOutdated(m));
            m.min_launcher = "1.3.0";
            Assert.True(u.IsLauncherOutdated(m));
            Assert.False(NewUpdater("selftest").IsLauncherOutdated(m));
            m.min_launcher = "1.1.0";
            Assert.False(u.IsLauncherOutdated(m));
        }

        [Fact]
        public void SignatureVerifierChecksPublisherKey()
        {
            Directory.CreateDirectory(_base);
            File.WriteAllText(Path.Combine(_base, "a.txt"), "a");
            // Port 1 only fills in the mirror URLs, which this test never requests.
            Publisher.Publish(_base, "1.0.0", null, null, 1);
            byte[] data = File.ReadAllBytes(Path.Combine(_base, "manifest.json"));
            byte[] sig = File.ReadAllBytes(Path.Combine(_base, "manifest.json.sig"));
            Assert.True(SignatureVerifier.VerifyManifest(data, sig));
            // A garbage signature and one flipped data bit must both give false rather than throw.
            Assert.False(SignatureVerifier.VerifyManifest(data, Encoding.UTF8.GetBytes("not a signature")));
            data[10] ^= 1;
            Assert.False(SignatureVerifier.VerifyManifest(data, sig));
        }

        [Fact]
        public void CheckDiskSpace()
        {
            Updater u = NewUpdater(null);
            Manifest m = new Manifest();
            m.files = new System.Collections.Generic.List<ManifestFile> { new ManifestFile() };
            m.files[0].size = 1024;
            // 1024 bytes passes. long.MaxValue / 4, about 2.3 × 10^18 bytes, cannot fit on the
            // disk, so the check must throw its disk-space error.
            u.CheckDiskSpace(m);
            m.files[0].size = long.MaxValue / 4;
            Exception ex = Assert.Throws<Exception>(() => u.CheckDiskSpace(m));
            Assert.Contains("磁盘空间不足", ex.Message);
        }

        [Fact]
        public void BackupsAndRestore()
        {
            Updater u = NewUpdater(null);
            // With no Backups folder the result is null.
            Assert.Null(u.LatestBackupVersion());
            string backups = Path.Combine(_base, "Backups");
            Directory.CreateDirectory(Path.Combine(backups, "1.9.0"));
            // The folder named latest must not be picked, and 1.10.0 beats 1.9.0 numerically.
            Directory.CreateDirectory(Path.Combine(backups, "latest"));
            Directory.CreateDirectory(Path.Combine(backups, "1.10.0", "sub"));
            File.WriteAllText(Path.Combine(backups, "1.10.0", "a.txt"), "old a");
            File.WriteAllText(Path.Combine(backups, "1.10.0", "sub", "b.txt"), "old b");
            Assert.Equal("1.10.0", u.LatestBackupVersion());
            // Restoring a missing version returns false without throwing. A real one copies nested
            // files into the game folder and sets the local version to the backup folder's name,
            // even though that backup holds no version.json.
            Assert.False(u.RestoreBackup("2.0.0", s => { }));
            Assert.True(u.RestoreBackup("1.10.0", s => { }));
            Assert.Equal("old a", File.ReadAllText(Path.Combine(u.GameDir, "a.txt")));
            Assert.Equal("old b", File.ReadAllText(Path.Combine(u.GameDir, "sub", "b.txt")));
            Assert.Equal("1.10.0", u.ReadLocalVersion());
        }
    }
}

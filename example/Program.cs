// 示例：扮演启动器窗口，在命令行里运行更新与回滚
using System;
using System.IO;
using System.Text;
using System.Web.Script.Serialization;

namespace QuanoTor
{
    public static class Program
    {
        /// <summary>
        /// Exit codes: 2 when the config path is missing, 1 for any exception or an outdated
        /// launcher, and 0 otherwise, including when there is no backup or the game is already
        /// current.
        /// </summary>
        public static int Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.WriteLine("用法: Example.exe <launcher.json> [rollback]");
                return 2;
            }
            try
            {
                // The config path is made absolute so that its folder can be the base directory
                // handed to Updater.
                string cfgPath = Path.GetFullPath(args[0]);
                LauncherConfig cfg = new JavaScriptSerializer().Deserialize<LauncherConfig>(File.ReadAllText(cfgPath, Encoding.UTF8));
                Updater updater = new Updater(cfg, Path.GetDirectoryName(cfgPath));

                // Only the exact lowercase word "rollback" as the second argument selects
                // rollback. Any other second argument runs a normal update.
                if (args.Length > 1 && args[1] == "rollback")
                {
                    // A null result means there is nothing to restore, and that still exits with
                    // 0.
                    string backup = updater.LatestBackupVersion();
                    if (backup == null) { Console.WriteLine("没有可用的备份"); return 0; }
                    updater.RestoreBackup(backup, Console.WriteLine);
                    Console.WriteLine("已回滚到 " + backup);
                    return 0;
                }

                string local = updater.ReadLocalVersion();
                Console.WriteLine("当前版本: " + local);
                Manifest m = updater.FetchManifest();
                Console.WriteLine("最新版本: " + m.version);
                // The launcher check runs before the version comparison, so an outdated launcher
                // exits with 1 even when the game is already current.
                if (updater.IsLauncherOutdated(m))
                {
                    Console.WriteLine("启动器版本过旧，需要 " + m.min_launcher + " 或更高，请先更新启动器");
                    return 1;
                }
                if (!updater.IsNewer(local, m.version))
                {
                    Console.WriteLine("游戏已是最新");
                    return 0;
                }
                // Install reports status lines and percentages through two callbacks, and here
                // both print to the console.
                updater.Install(m, Console.WriteLine, p => Console.WriteLine("进度 " + p + "%"));
                return 0;
            }
            catch (Exception ex)
            {
                // Any failure, from reading the config to installing, becomes its message and exit
                // code 1.
                Console.WriteLine("失败: " + ex.Message);
                return 1;
            }
        }
    }
}

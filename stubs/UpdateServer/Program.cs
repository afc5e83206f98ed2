// 替身：游戏更新服务器（发布方 + 文件服务器）的本地替代品，只供开发与测试。
using System;
using System.Threading;

namespace QuanoTor
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length >= 4 && args[0] == "publish")
            {
                Publisher.Publish(args[1], args[3], args.Length > 4 ? args[4] : null, args.Length > 5 ? args[5] : null, int.Parse(args[2]));
                Console.WriteLine("已发布 " + args[3] + " : " + args[1]);
                return 0;
            }
            if (args.Length == 3 && args[0] == "serve")
            {
                new FileServer(args[1], int.Parse(args[2]));
                Console.WriteLine("正在提供 " + args[1] + " : http://127.0.0.1:" + args[2] + "/");
                Thread.Sleep(Timeout.Infinite);
            }
            Console.WriteLine("用法: UpdateServer.exe publish <目录> <端口> <版本> [min_launcher] [channel]");
            Console.WriteLine("      UpdateServer.exe serve <目录> <端口>");
            return 2;
        }
    }
}

// 替身：游戏更新服务器的文件服务：在 127.0.0.1 上用 HttpListener 提供一个目录，支持 Range: bytes=N-。
using System;
using System.IO;
using System.Net;
using System.Threading;

namespace QuanoTor
{
    public class FileServer : IDisposable
    {
        private readonly string _dir;
        private readonly HttpListener _listener = new HttpListener();

        /// <summary>已回应的 206 次数（断点续传）</summary>
        public int PartialResponses;

        public FileServer(string dir, int port)
        {
            _dir = Path.GetFullPath(dir);
            _listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            _listener.Start();
            new Thread(Loop) { IsBackground = true }.Start();
        }

        private void Loop()
        {
            while (true)
            {
                HttpListenerContext ctx;
                try { ctx = _listener.GetContext(); }
                catch { return; } // 已停止
                try { Handle(ctx); }
                catch (Exception ex) { Console.WriteLine("请求失败: " + ex.Message); }
            }
        }

        private void Handle(HttpListenerContext ctx)
        {
            string rel = Uri.UnescapeDataString(ctx.Request.Url.AbsolutePath).TrimStart('/');
            string p = Path.Combine(_dir, rel);
            HttpListenerResponse resp = ctx.Response;
            long from = 0;
            string range = ctx.Request.Headers["Range"];
            if (!File.Exists(p)) resp.StatusCode = 404;
            else
            {
                byte[] data = File.ReadAllBytes(p);
                if (range != null && range.StartsWith("bytes=") && range.EndsWith("-"))
                {
                    from = long.Parse(range.Substring(6, range.Length - 7));
                    if (from >= data.Length)
                    {
                        resp.StatusCode = 416;
                        resp.AddHeader("Content-Range", "bytes */" + data.Length);
                    }
                    else
                    {
                        resp.StatusCode = 206;
                        resp.AddHeader("Content-Range", "bytes " + from + "-" + (data.Length - 1) + "/" + data.Length);
                        Interlocked.Increment(ref PartialResponses);
                    }
                }
                if (resp.StatusCode != 416)
                {
                    resp.ContentLength64 = data.Length - from;
                    resp.OutputStream.Write(data, (int)from, (int)(data.Length - from));
                }
            }
            Console.WriteLine(ctx.Request.HttpMethod + " /" + rel + " " + (range ?? "") + " -> " + resp.StatusCode);
            resp.Close();
        }

        public void Dispose()
        {
            _listener.Close();
        }
    }
}

// 替身：游戏更新服务器的发布部分：为一个目录生成 manifest.json 并用 signing-key.xml 签名。
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

namespace QuanoTor
{
    public static class Publisher
    {
        public static void Publish(string dir, string version, string minLauncher, string channel, int port)
        {
            string root = Path.GetFullPath(dir).TrimEnd('/', '\\');
            string manifestPath = Path.Combine(root, "manifest.json");
            Manifest m = new Manifest();
            m.version = version;
            m.min_launcher = minLauncher;
            m.channel = channel;
            m.build_time = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss");
            m.files = new List<ManifestFile>();
            foreach (string p in Directory.GetFiles(root, "*", SearchOption.AllDirectories))
            {
                if (p == manifestPath || p == manifestPath + ".sig") continue;
                ManifestFile f = new ManifestFile();
                f.path = p.Substring(root.Length + 1).Replace('\\', '/');
                f.size = new FileInfo(p).Length;
                f.sha256 = Updater.ComputeSha256(p);
                f.full = new ManifestFull();
                f.full.urls = new List<string> { "http://127.0.0.1:" + port + "/" + Uri.EscapeUriString(f.path) };
                m.files.Add(f);
            }
            byte[] data = Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(m));
            File.WriteAllBytes(manifestPath, data);
            using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider())
            {
                rsa.FromXmlString(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "signing-key.xml")));
                File.WriteAllBytes(manifestPath + ".sig", rsa.SignData(data, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
            }
        }
    }
}

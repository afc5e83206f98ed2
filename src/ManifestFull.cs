/*
 * Wraps each file's mirror URL list under the manifest key "full".
 */
using System.Collections.Generic;

namespace QuanoTor
{
    /// <summary>整文件下载：镜像地址列表，按顺序尝试</summary>
    public class ManifestFull
    {
        public List<string> urls;
    }
}

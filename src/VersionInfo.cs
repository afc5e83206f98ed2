/*
 * Gives the shape of version.json in the game folder. A file that holds only version leaves the
 * other fields null.
 */
namespace QuanoTor
{
    /// <summary>游戏目录下 version.json 的内容</summary>
    public class VersionInfo
    {
        public string version;
        public string build_time;
        public string channel;
    }
}

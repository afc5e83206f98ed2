/*
 * Turns a configured folder into a full path: with baseDir C:\L, "Game" gives C:\L\Game, "..\G"
 * normalises to C:\G, and a rooted "D:\G" stays D:\G.
 */
using System.IO;

namespace QuanoTor
{
    public static class ConfigLoader
    {
        /// <summary>绝对路径原样使用，相对路径放在 baseDir 下；返回完整路径。</summary>
        public static string ResolveDir(string baseDir, string dir)
        {
            return Path.GetFullPath(Path.IsPathRooted(dir) ? dir : Path.Combine(baseDir, dir));
        }
    }
}

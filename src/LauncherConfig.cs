/*
 * Holds the launcher settings that JavaScriptSerializer fills from launcher.json. Field names are
 * the JSON keys, and the initializers act as the defaults.
 */
using System.Collections.Generic;

namespace QuanoTor
{
    /// <summary>启动器设置（launcher.json），JSON 里没写的项取默认值。</summary>
    public class LauncherConfig
    {
        public string game_dir = "Game";
        public string backups_dir = "Backups";
        public string manifest_url;
        public List<string> fallback_manifest_urls = new List<string>();
        public bool require_signature = true;
        public string launcher_version;
    }
}

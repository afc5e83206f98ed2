/*
 * Gives the deserialised shape of the update manifest, with field names that are the JSON keys.
 * The files list covers every file of the release.
 */
using System.Collections.Generic;

namespace QuanoTor
{
    /// <summary>更新源发布的 manifest.json</summary>
    public class Manifest
    {
        public string version;
        public string min_launcher;
        public string build_time;
        public string channel;
        public List<ManifestFile> files;
    }
}

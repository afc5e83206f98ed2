/*
 * Describes one release file: its relative path, byte size, SHA-256 hex string and download
 * mirrors.
 */
namespace QuanoTor
{
    public class ManifestFile
    {
        public string path;
        public long size;
        public string sha256;
        public ManifestFull full;
    }
}

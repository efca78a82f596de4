/*
 * One manifest entry: relative path, size, SHA-256 hex digest and optional own URL.
 */
namespace DorlaRex
{
    internal sealed class PatchFile
    {
        public string Path { get; set; }
        public long Size { get; set; }
        public string Sha256 { get; set; }
        public string Url { get; set; }
    }
}

/*
 * A manifest entry that needs downloading, paired with its full destination path.
 */
namespace DorlaRex
{
    internal sealed class PendingFile
    {
        public PatchFile File { get; set; }
        public string Destination { get; set; }
    }
}

/*
 * Progress report passed through IProgress; the console and test reporters read only Message.
 */
namespace DorlaRex
{
    internal sealed class ProgressInfo
    {
        public string Message { get; set; }
        public int CompletedFiles { get; set; }
        public int TotalFiles { get; set; }
        public long CompletedBytes { get; set; }
        public long TotalBytes { get; set; }
    }
}

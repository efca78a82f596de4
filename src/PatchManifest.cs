/*
 * Manifest: a file list plus the base location for entries without their own URL.
 */
using System.Collections.Generic;

namespace DorlaRex
{
    internal sealed class PatchManifest
    {
        public string BaseUrl { get; set; }
        public List<PatchFile> Files { get; set; }
    }
}

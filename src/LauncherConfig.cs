/*
 * Holds the launcher settings that Program reads from launcher.json, and resolves the game folder.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace DorlaRex
{
    internal sealed class LauncherConfig
    {
        public static readonly string BaseDirectory = AppDomain.CurrentDomain.BaseDirectory;

        public List<string> ManifestUrls { get; set; }
        public string GameDirectory { get; set; }
        public int NetworkTimeoutSeconds { get; set; }

        /// <summary>
        /// A rooted GameDirectory is used as is; a relative "game" becomes BaseDirectory joined
        /// with "game".
        /// </summary>
        public string ResolveGameRoot()
        {
            return Path.IsPathRooted(GameDirectory)
                ? GameDirectory
                : Path.Combine(BaseDirectory, GameDirectory);
        }
    }
}

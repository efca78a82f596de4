/*
 * Brings a local game install in line with a patch manifest. LoadManifestAsync fetches the
 * manifest from the first configured source that works. ScanAsync then hashes the local files and
 * lists those that are missing or differ. DownloadAsync fetches each listed file into a temporary
 * file, checks its hash and moves it into place. All HTTP traffic goes through one shared client,
 * which Dispose releases, so the instance must not be used after disposal.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace DorlaRex
{
    internal sealed class GameUpdater : IDisposable
    {
        /// <summary>
        /// Supplies the manifest sources, the network timeout and the game root directory.
        /// </summary>
        private readonly LauncherConfig _config;
        /// <summary>
        /// One client is reused for the manifest and every file download, so its timeout and user
        /// agent apply to all of them.
        /// </summary>
        private readonly HttpClient _http;

        public GameUpdater(LauncherConfig config)
        {
            _config = config;
            _http = new HttpClient();
            // The timeout applies to each request made through this client.
            _http.Timeout = TimeSpan.FromSeconds(config.NetworkTimeoutSeconds);
            _http.DefaultRequestHeaders.UserAgent.ParseAdd("RenriZaLauncher/1.0");
        }

        /// <summary>
        /// Sources are tried in configured order, and blank entries are skipped. The first source
        /// that parses into a manifest with a file list wins.
        /// </summary>
        public async Task<PatchManifest> LoadManifestAsync(CancellationToken token)
        {
            Exception lastError = null;
            foreach (var source in _config.ManifestUrls.Where(x => !string.IsNullOrWhiteSpace(x)))
            {
                try
                {
                    string json;
                    Uri uri;
                    // Only absolute http or https URIs go over the network. Anything else is read
                    // as a file path.
                    if (Uri.TryCreate(source, UriKind.Absolute, out uri) &&
                        (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps))
                    {
                        json = await _http.GetStringAsync(uri).ConfigureAwait(false);
                    }
                    else
                    {
                        // A relative path is taken from the launcher base directory, not from the
                        // current working directory.
                        var path = Path.IsPathRooted(source)
                            ? source
                            : Path.Combine(LauncherConfig.BaseDirectory, source);
                        json = File.ReadAllText(path, Encoding.UTF8);
                    }

                    var serializer = new JavaScriptSerializer();
                    serializer.MaxJsonLength = int.MaxValue;
                    var manifest = serializer.Deserialize<PatchManifest>(json);
                    // A manifest that parses but has no file list counts as a failed source, so
                    // the next source is tried.
                    if (manifest == null || manifest.Files == null) throw new InvalidDataException("Invalid manifest: file list is missing.");
                    return manifest;
                }
                catch (Exception ex)
                {
                    // Any failure is remembered and the loop moves on. Only the last error is kept
                    // as the inner exception.
                    lastError = ex;
                }

                // Cancellation is checked only after a source has failed, since a success has
                // already returned.
                token.ThrowIfCancellationRequested();
            }

            // Reached when every source failed or none was configured. With no sources, the inner
            // exception is null.
            throw new InvalidOperationException("No update source responded.", lastError);
        }

        public async Task<List<PendingFile>> ScanAsync(
            PatchManifest manifest,
            IProgress<ProgressInfo> progress,
            CancellationToken token)
        {
            var root = _config.ResolveGameRoot();
            var pending = new List<PendingFile>();
            var checkedFiles = 0;
            foreach (var file in manifest.Files)
            {
                token.ThrowIfCancellationRequested();
                // Fails the whole scan on an empty path or on a path that resolves outside the
                // game root.
                var destination = SafeCombine(root, file.Path);
                var isCurrent = false;
                if (File.Exists(destination))
                {
                    var info = new FileInfo(destination);
                    // The cheap size check runs first, and the file is hashed only when its length
                    // matches the manifest size.
                    if (info.Length == file.Size)
                    {
                        var sha = await HashFileAsync(destination, token).ConfigureAwait(false);
                        isCurrent = string.Equals(sha, file.Sha256, StringComparison.OrdinalIgnoreCase);
                    }
                }

                // A file is pending when it is missing, has the wrong length, or has the wrong
                // hash.
                if (!isCurrent)
                    pending.Add(new PendingFile { File = file, Destination = destination });

                checkedFiles++;
                // The byte fields carry file counts here. For example, with 40 files, after the
                // tenth both CompletedBytes and CompletedFiles are 10 and both totals are 40.
                progress.Report(new ProgressInfo
                {
                    Message = "Checking files " + checkedFiles.ToString(CultureInfo.InvariantCulture) + "/" + manifest.Files.Count,
                    CompletedFiles = checkedFiles,
                    TotalFiles = manifest.Files.Count,
                    CompletedBytes = checkedFiles,
                    TotalBytes = manifest.Files.Count
                });
            }

            return pending;
        }

        public async Task DownloadAsync(
            PatchManifest manifest,
            List<PendingFile> pending,
            IProgress<ProgressInfo> progress,
            CancellationToken token)
        {
            // The total counts negative manifest sizes as zero. For example, with pending files of
            // 100 and 300 bytes, the total is 400, and progress during the second file is 100 plus
            // the bytes written so far.
            var totalBytes = pending.Sum(x => Math.Max(0L, x.File.Size));
            long completedBytes = 0;
            var completedFiles = 0;

            foreach (var item in pending)
            {
                token.ThrowIfCancellationRequested();
                Directory.CreateDirectory(Path.GetDirectoryName(item.Destination));
                var temp = item.Destination + ".launcher-download";
                // A leftover temporary file from an earlier run must go first, because the file is
                // opened with CreateNew, which throws if it already exists.
                if (File.Exists(temp)) File.Delete(temp);

                var source = ResolveFileSource(manifest, item.File);
                // Both streams are closed before hashing, so the temporary file is fully flushed
                // and released.
                using (var input = await OpenSourceAsync(source, token).ConfigureAwait(false))
                using (var output = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None, 81920, true))
                {
                    var buffer = new byte[81920];
                    long written = 0;
                    int read;
                    while ((read = await input.ReadAsync(buffer, 0, buffer.Length, token).ConfigureAwait(false)) > 0)
                    {
                        await output.WriteAsync(buffer, 0, read, token).ConfigureAwait(false);
                        written += read;
                        progress.Report(new ProgressInfo
                        {
                            Message = "Downloading " + item.File.Path,
                            CompletedBytes = completedBytes + written,
                            TotalBytes = totalBytes,
                            CompletedFiles = completedFiles,
                            TotalFiles = pending.Count
                        });
                    }
                }

                // The hash is taken over the bytes actually written, not the advertised size.
                var sha = await HashFileAsync(temp, token).ConfigureAwait(false);
                if (!string.Equals(sha, item.File.Sha256, StringComparison.OrdinalIgnoreCase))
                {
                    // On a mismatch the temporary file is removed and the loop stops. Files
                    // already moved into place stay as they are.
                    File.Delete(temp);
                    throw new InvalidDataException("Integrity check failed for " + item.File.Path);
                }

                // The existing file is deleted first because File.Move throws when the destination
                // already exists.
                if (File.Exists(item.Destination)) File.Delete(item.Destination);
                File.Move(temp, item.Destination);
                // Progress advances by the manifest size, not by the count of bytes written.
                completedBytes += item.File.Size;
                completedFiles++;
            }
        }

        /// <summary>
        /// Returns either the HTTP response body or a local file stream, and the caller disposes
        /// it.
        /// </summary>
        private async Task<Stream> OpenSourceAsync(string source, CancellationToken token)
        {
            Uri uri;
            if (Uri.TryCreate(source, UriKind.Absolute, out uri) &&
                (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps))
            {
                var response = await _http.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, token).ConfigureAwait(false);
                // Turns a non-success HTTP status into an exception before any bytes are read.
                response.EnsureSuccessStatusCode();
                return await response.Content.ReadAsStreamAsync().ConfigureAwait(false);
            }

            return new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.Read, 81920, true);
        }

        /// <summary>
        /// A per-file URL overrides the manifest base.
        /// </summary>
        private static string ResolveFileSource(PatchManifest manifest, PatchFile file)
        {
            if (!string.IsNullOrWhiteSpace(file.Url)) return file.Url;
            // Backslashes become forward slashes and leading slashes are removed, so a path such
            // as \data\a.pak is appended to the base as data/a.pak, joined by exactly one slash.
            var relative = file.Path.Replace('\\', '/').TrimStart('/');
            Uri baseUri;
            if (Uri.TryCreate(manifest.BaseUrl, UriKind.Absolute, out baseUri) &&
                (baseUri.Scheme == Uri.UriSchemeHttp || baseUri.Scheme == Uri.UriSchemeHttps))
            {
                return new Uri(baseUri.ToString().TrimEnd('/') + "/" + relative).ToString();
            }

            // When the base is not an http or https URI, it is treated as a directory. A relative
            // or null base is resolved from the launcher base directory.
            var root = Path.IsPathRooted(manifest.BaseUrl)
                ? manifest.BaseUrl
                : Path.Combine(LauncherConfig.BaseDirectory, manifest.BaseUrl ?? string.Empty);
            return Path.Combine(root, file.Path.Replace('/', Path.DirectorySeparatorChar));
        }

        /// <summary>
        /// Resolves a manifest path under the root and rejects anything that ends up outside it.
        /// </summary>
        private static string SafeCombine(string root, string relative)
        {
            if (string.IsNullOrWhiteSpace(relative)) throw new InvalidDataException("The manifest contains an empty path.");
            // Exactly one trailing separator is forced onto the root, so a sibling directory whose
            // name merely starts with the root's name fails the prefix test.
            var fullRoot = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            // GetFullPath collapses segments such as .. before the prefix check. A rooted relative
            // path replaces the root in Combine, so it is rejected unless it lies under the root.
            var combined = Path.GetFullPath(Path.Combine(fullRoot, relative.Replace('/', Path.DirectorySeparatorChar)));
            if (!combined.StartsWith(fullRoot, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("Path outside the game directory: " + relative);
            return combined;
        }

        /// <summary>
        /// Hashing runs on the thread pool. The token is checked before the task starts and once
        /// before reading, but not while the hash is being computed.
        /// </summary>
        private static Task<string> HashFileAsync(string path, CancellationToken token)
        {
            return Task.Run(() =>
            {
                token.ThrowIfCancellationRequested();
                using (var sha = SHA256.Create())
                using (var stream = File.OpenRead(path))
                    return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", string.Empty);
            }, token);
        }

        public void Dispose() { _http.Dispose(); }
    }
}

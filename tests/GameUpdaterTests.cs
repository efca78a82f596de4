/*
 * xUnit tests that drive GameUpdater and Program.Main against a fresh temporary folder, which
 * holds a game subfolder and uses local paths or a small HttpListener server as sources. Dispose
 * closes the listener and deletes the folder. The helpers build configs, manifests and entries
 * whose size and SHA-256 come from the given text. Messages records every progress message so the
 * tests can make assertions on it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using Xunit;

namespace DorlaRex
{
    public sealed class GameUpdaterTests : IDisposable
    {
        /// <summary>
        /// A GUID without dashes gives each test instance its own folder, so tests never share
        /// files.
        /// </summary>
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "launcher-tests-" + Guid.NewGuid().ToString("N"));
        private readonly string _game;
        private HttpListener _listener;

        public GameUpdaterTests()
        {
            _game = Path.Combine(_dir, "game");
            Directory.CreateDirectory(_game);
        }

        public void Dispose()
        {
            if (_listener != null) _listener.Close();
            Directory.Delete(_dir, true);
        }

        [Fact]
        public async Task LoadManifestPassesOverAFailingSourceToHttp()
        {
            // The first source is a relative file that does not exist, so the manifest has to come
            // from the HTTP source.
            Write("server/manifest.json", Json(Manifest("x", Entry("a.txt", "A"))));
            var url = Serve("server");
            var manifest = await Updater("no-such-manifest.json", url + "manifest.json").LoadManifestAsync(CancellationToken.None);
            Assert.Equal("x", manifest.BaseUrl);
            Assert.Equal("a.txt", manifest.Files.Single().Path);
        }

        [Fact]
        public async Task LoadManifestFailsWhenEverySourceFails()
        {
            // This manifest parses but has no Files, so it fails too; the test expects that last
            // failure as the inner exception.
            var noFileList = Write("bad.json", "{\"BaseUrl\":\"x\"}");
            var ex = await Assert.ThrowsAsync<InvalidOperationException>(() =>
                Updater(Path.Combine(_dir, "missing.json"), noFileList).LoadManifestAsync(CancellationToken.None));
            Assert.Equal("No update source responded.", ex.Message);
            Assert.IsType<InvalidDataException>(ex.InnerException);
        }

        [Fact]
        public async Task ScanReturnsMissingAndChangedFiles()
        {
            Write("game/same.txt", "same");
            Write("game/changed.txt", "old!");
            // same.txt matches and is skipped; changed.txt has the same 4-byte length with
            // different content, so the hash decides; sub/missing.txt is absent.
            var manifest = Manifest(null, Entry("same.txt", "same"), Entry("changed.txt", "new!"), Entry("sub/missing.txt", "m"));
            var progress = new Messages();
            var pending = await Updater().ScanAsync(manifest, progress, CancellationToken.None);
            // Pending files keep manifest order, and the forward slash becomes the platform
            // separator in Destination.
            Assert.Equal(new[] { "changed.txt", "sub/missing.txt" }, pending.Select(x => x.File.Path));
            Assert.Equal(Path.Combine(_game, "sub", "missing.txt"), pending[1].Destination);
            // The count covers every entry checked, not only the pending ones: 3 of 3 here.
            Assert.Equal("Checking files 3/3", progress.Last());
        }

        [Theory]
        [InlineData("../outside.txt")]
        [InlineData(" ")]
        public async Task ScanRefusesPathsOutsideTheGameFolder(string path)
        {
            var manifest = Manifest(null, new PatchFile { Path = path });
            await Assert.ThrowsAsync<InvalidDataException>(() => Updater().ScanAsync(manifest, new Messages(), CancellationToken.None));
        }

        [Fact]
        public async Task DownloadTakesOwnUrlElseBaseFolderAndReplacesFiles()
        {
            Write("game/a.txt", "old");
            // Write returns the full path, which here becomes a.txt's own URL, so BaseUrl is
            // ignored for it; sub/b.txt has no URL and is fetched from BaseUrl joined with its
            // path.
            var manifest = Manifest(Path.Combine(_dir, "patch"), Entry("a.txt", "new", Write("elsewhere/a.bin", "new")), Entry("sub/b.txt", "B"));
            Write("patch/sub/b.txt", "B");
            var updater = Updater();
            var progress = new Messages();
            await updater.DownloadAsync(manifest, await updater.ScanAsync(manifest, progress, CancellationToken.None), progress, CancellationToken.None);
            Assert.Equal("new", File.ReadAllText(Path.Combine(_game, "a.txt")));
            Assert.Equal("B", File.ReadAllText(Path.Combine(_game, "sub", "b.txt")));
            Assert.Contains("Downloading sub/b.txt", progress);
        }

        [Fact]
        public async Task DownloadWithWrongHashKeepsTheOldFile()
        {
            Write("game/a.txt", "old");
            // The source holds "bad" while the entry's hash is of "new", so verification must
            // fail.
            Write("patch/a.txt", "bad");
            var manifest = Manifest(Path.Combine(_dir, "patch"), Entry("a.txt", "new"));
            var updater = Updater();
            var pending = await updater.ScanAsync(manifest, new Messages(), CancellationToken.None);
            var ex = await Assert.ThrowsAsync<InvalidDataException>(() => updater.DownloadAsync(manifest, pending, new Messages(), CancellationToken.None));
            Assert.Equal("Integrity check failed for a.txt", ex.Message);
            Assert.Equal("old", File.ReadAllText(Path.Combine(_game, "a.txt")));
            // Only a.txt may remain, so the failed download leaves no other file in the game
            // folder's top level.
            Assert.Equal(new[] { "a.txt" }, Directory.GetFiles(_game).Select(Path.GetFileName));
        }

        [Fact]
        public async Task StartDownloadsOverHttpThenFindsNothingToDo()
        {
            Write("server/files/sub/b.txt", "B");
            var url = Serve("server");
            // The manifest is written after Serve because its BaseUrl needs the chosen port; the
            // server reads files on every request, so late writes are still served.
            Write("server/manifest.json", Json(Manifest(url + "files/", Entry("sub/b.txt", "B"))));
            // This overwrites launcher.json beside the test assembly, the same file that
            // Program.Main reads.
            Write(Path.Combine(LauncherConfig.BaseDirectory, "launcher.json"), Json(Config(url + "manifest.json")));
            Assert.Equal("Checking files 1/1|Downloading sub/b.txt|The game is up to date.", await Start());
            Assert.Equal("B", File.ReadAllText(Path.Combine(_game, "sub", "b.txt")));
            // The second run finds the file matching its hash, so nothing is downloaded.
            Assert.Equal("Checking files 1/1|The game is up to date.", await Start());
        }

        /// <summary>
        /// Captures Program.Main's console output, asserts exit code 0, and joins the trimmed lines
        /// with |; the finally restores the console even if the assertion fails.
        /// </summary>
        private static async Task<string> Start()
        {
            var output = new StringWriter();
            var console = Console.Out;
            Console.SetOut(output);
            try { Assert.Equal(0, await Program.Main()); }
            finally { Console.SetOut(console); }
            return output.ToString().Trim().Replace(Environment.NewLine, "|");
        }

        private GameUpdater Updater(params string[] sources)
        {
            return new GameUpdater(Config(sources));
        }

        private LauncherConfig Config(params string[] sources)
        {
            return new LauncherConfig { ManifestUrls = sources.ToList(), GameDirectory = _game, NetworkTimeoutSeconds = 10 };
        }

        private static PatchManifest Manifest(string baseUrl, params PatchFile[] files)
        {
            return new PatchManifest { BaseUrl = baseUrl, Files = files.ToList() };
        }

        private string Write(string path, string text)
        {
            path = Path.Combine(_dir, path);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
            return path;
        }

        private static PatchFile Entry(string path, string text, string url = null)
        {
            // Size and hash come from the UTF-8 bytes; removing the dashes from BitConverter
            // output leaves an uppercase hex digest.
            var bytes = Encoding.UTF8.GetBytes(text);
            using (var sha = SHA256.Create())
                return new PatchFile { Path = path, Size = bytes.Length, Sha256 = BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", ""), Url = url };
        }

        private static string Json(object value) { return new JavaScriptSerializer().Serialize(value); }

        // Serves the files of a folder under _dir on 127.0.0.1, 404 for the rest.
        private string Serve(string folder)
        {
            // Binding port 0 lets the system pick a free port; the probe is stopped so that
            // HttpListener can take that port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var url = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/";
            probe.Stop();
            _listener = new HttpListener();
            _listener.Prefixes.Add(url);
            _listener.Start();
            // The loop runs until Dispose closes the listener, at which point GetContextAsync
            // throws and the task ends.
            Task.Run(async () =>
            {
                while (true)
                {
                    var context = await _listener.GetContextAsync();
                    // The URL path is mapped onto the served folder, so /files/sub/b.txt reads
                    // server/files/sub/b.txt under _dir.
                    var path = Path.Combine(_dir, folder, context.Request.Url.AbsolutePath.TrimStart('/'));
                    if (File.Exists(path)) { var bytes = File.ReadAllBytes(path); context.Response.OutputStream.Write(bytes, 0, bytes.Length); }
                    else context.Response.StatusCode = 404;
                    context.Response.Close();
                }
            });
            return url;
        }

        /// <summary>
        /// Records messages synchronously in report order, so tests can check the whole list or its
        /// last entry.
        /// </summary>
        private sealed class Messages : List<string>, IProgress<ProgressInfo>
        {
            public void Report(ProgressInfo value) { Add(value.Message); }
        }
    }
}

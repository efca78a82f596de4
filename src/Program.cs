/*
 * Runs one console update pass. It reads launcher.json from beside the executable, loads the
 * manifest, scans the game folder for missing or changed files, then downloads them. The three
 * updater calls must run in this order because each one feeds the next. Any exception ends the run
 * with exit code 1 instead of 0.
 */
using System;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace DorlaRex
{
    internal static class Program
    {
        internal static async Task<int> Main()
        {
            try
            {
                var json = File.ReadAllText(Path.Combine(LauncherConfig.BaseDirectory, "launcher.json"), Encoding.UTF8);
                var config = new JavaScriptSerializer().Deserialize<LauncherConfig>(json);
                var progress = new ConsoleProgress();
                using (var updater = new GameUpdater(config))
                {
                    var manifest = await updater.LoadManifestAsync(CancellationToken.None);
                    var pending = await updater.ScanAsync(manifest, progress, CancellationToken.None);
                    await updater.DownloadAsync(manifest, pending, progress, CancellationToken.None);
                }

                Console.WriteLine("The game is up to date.");
                return 0;
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ex.Message);
                // The inner message is printed as well because the updater can wrap the real
                // cause, as it does when every manifest source fails.
                if (ex.InnerException != null) Console.Error.WriteLine(ex.InnerException.Message);
                return 1;
            }
        }

        // Writes each message as it is reported; Progress<T> would post them out of order.
        private sealed class ConsoleProgress : IProgress<ProgressInfo>
        {
            public void Report(ProgressInfo value) { Console.WriteLine(value.Message); }
        }
    }
}

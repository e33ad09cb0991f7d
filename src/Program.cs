/*
 * Runs the launcher from the console: it reads the settings, fetches the GitHub manifest if GitHub
 * mode is on, lets GameUpdateManager work out the state, and then installs or updates as that
 * state calls for. Once the state is Play it launches the game. State changes and download
 * progress are printed as they are raised. The exit code is 0 only when the game process started,
 * and 1 otherwise.
 */
using System;
using System.Text.Json;
using System.Threading.Tasks;
using TalreVik.Models;
using TalreVik.Services;

namespace TalreVik
{
    // Console start: drives the launcher services as the launcher's window did.
    public static class Program
    {
        /// <summary>
        /// Web defaults match property names case-insensitively with camelCase, so manifest keys
        /// such as "version" or "fullZipUrl" bind to the model's properties.
        /// </summary>
        private static readonly JsonSerializerOptions ManifestJson = new(JsonSerializerDefaults.Web);

        public static async Task<int> Main()
        {
            var cfg = ConfigService.Current;

            // GitHub mode: the update manifest supplies the version and download addresses.
            GitHubUpdateInfo? github = null;
            if (cfg.GameUpdateFromGithub)
            {
                var r = await ApiService.GetAsync(cfg.GithubManifest).ConfigureAwait(false);
                // The manifest is read only after a successful GET; a failed request leaves github
                // null for RefreshStateAsync.
                if (r.Ok) github = r.Root.Deserialize<GitHubUpdateInfo>(ManifestJson);
            }

            var game = new GameUpdateManager();
            var prog = game.Progress;
            // Starting at -1 means the first whole percent is printed, even 0.
            var lastPercent = -1;
            game.Changed += () => Console.WriteLine($"State: {game.State}  {game.Phase}");
            prog.PropertyChanged += (_, e) =>
            {
                if (e.PropertyName == nameof(DownloadProgress.Error) && prog.Error != "")
                    Console.WriteLine("  " + prog.Error);
                // Prints only while a download is active, and only when the whole-number percent
                // changes: 41.2 and then 41.9 print once, as 41%.
                if (e.PropertyName != nameof(DownloadProgress.Percent) || !prog.Active || (int)prog.Percent == lastPercent) return;
                lastPercent = (int)prog.Percent;
                Console.WriteLine($"  {prog.CurrentFile}: {prog.Percent:0}%  {DownloadManager.FormatBytes(prog.Received)} / {DownloadManager.FormatBytes(prog.Total)}"
                    + $"  {DownloadManager.FormatSpeed(prog.SpeedBps)}  ETA {DownloadManager.FormatEta(prog.EtaSeconds)}");
            };

            // Must run before reading the versions and the state, which it fills in.
            await game.RefreshStateAsync(github).ConfigureAwait(false);
            Console.WriteLine($"Installed version: {game.LocalVersion}  Server version: {game.RemoteVersion}");
            if (game.State == PlayState.Install) await game.DoInstallAsync().ConfigureAwait(false);
            else if (game.State == PlayState.Update) await game.DoUpdateAsync().ConfigureAwait(false);
            // Install and update must end in Play; any other state, such as Error, exits with 1
            // without launching.
            if (game.State != PlayState.Play) return 1;

            var started = game.LaunchGame();
            Console.WriteLine(started ? "Game started." : "The game could not start.");
            return started ? 0 : 1;
        }
    }
}

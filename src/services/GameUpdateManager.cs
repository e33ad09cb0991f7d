/*
 * Decides whether the game client must be installed, updated or can be played, runs the
 * download-and-extract step, and starts the client. RefreshStateAsync reads the local version
 * file, takes the remote version either from supplied GitHub info, which may also replace the
 * package URLs, or from the API, then picks a PlayState. DoInstallAsync and DoUpdateAsync share
 * InstallPackageAsync, which drives the shared Progress through DownloadManager and records the
 * new version on success. State and Phase changes raise Changed on the calling thread, whereas
 * Progress marshals its own notifications.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace TalreVik.Services
{
    // Play / Install / Update state machine — RAGE:MP self-downloader mode.
    public sealed class GameUpdateManager
    {
        private string _fullZipUrl = "";   // direct full-package (may be overridden by GitHub manifest)
        private string _updateZipUrl = ""; // patch/update zip

        public event Action? Changed;

        public string LocalVersion { get; private set; } = "";
        public string RemoteVersion { get; private set; } = "";
        public string Phase { get; private set; } = ""; // human-readable current phase
        public PlayState State { get; private set; } = PlayState.Checking;

        // Shared progress instance exposed to XAML binding.
        public DownloadProgress Progress { get; } = new();

        public GameUpdateManager()
        {
            _fullZipUrl = ConfigService.Current.RagempZip;
            _updateZipUrl = ConfigService.Current.UpdateZip;
        }

        /// <summary>
        /// Changed carries no detail and fires synchronously on whichever thread called, including
        /// thread-pool continuations after ConfigureAwait(false); listeners re-read State, Phase
        /// and the versions.
        /// </summary>
        private void SetState(PlayState s) { State = s; Changed?.Invoke(); }
        private void SetPhase(string p) { Phase = p; Changed?.Invoke(); }

        // ---------------------------------------------------------------------------
        // Public helpers
        // ---------------------------------------------------------------------------

        // Check if the RAGE:MP game files are present.
        public static bool RagempInstalled() => File.Exists(Helpers.Paths.RagempClientExe);

        // Read locally-stored version string (empty if file missing).
        public static string ReadLocalVersion()
        {
            try
            {
                // Trim drops trailing newlines so the text can equal the remote version; read
                // errors count as no version.
                return File.Exists(Helpers.Paths.VersionPath)
                    ? File.ReadAllText(Helpers.Paths.VersionPath).Trim()
                    : "";
            }
            catch { return ""; }
        }

        private static void WriteLocalVersion(string v)
        {
            try
            {
                // Write failures are ignored, so a later refresh may still see the old or missing
                // version.
                Directory.CreateDirectory(Helpers.Paths.RagempDir);
                File.WriteAllText(Helpers.Paths.VersionPath, v);
            }
            catch { }
        }

        // Fetch remote version from API; returns "" on failure.
        private static async Task<string> FetchRemoteVersionFromApiAsync(CancellationToken ct)
        {
            var r = await ApiService.GetAsync("/api/version", ct).ConfigureAwait(false);
            // A failed call, missing property or non-string value gives an empty string, which
            // RefreshStateAsync treats as no remote version.
            if (r.Ok && r.Json != null && r.Root.TryGetProperty("version", out var ve)
                && ve.ValueKind == JsonValueKind.String)
                return ve.GetString() ?? "";
            return "";
        }

        // ---------------------------------------------------------------------------
        // State refresh
        // ---------------------------------------------------------------------------

        // Determine PlayState by comparing local vs. remote version.
        // Priority of remote version source:
        //   1. GitHub (GameUpdateFromGithub=true): uses the supplied GitHub update info.
        //   2. API (default): queries /api/version.
        public async Task RefreshStateAsync(Models.GitHubUpdateInfo? github, CancellationToken ct = default)
        {
            var cfg = ConfigService.Current;
            // Checking is published before the possibly slow remote lookup.
            SetState(PlayState.Checking);

            LocalVersion = ReadLocalVersion();

            // --- Resolve remote version ---
            if (cfg.GameUpdateFromGithub && github != null && github.Version != null)
            {
                RemoteVersion = github.Version;
                // Prefer GitHub download URLs when available.
                if (!string.IsNullOrEmpty(github.FullZipUrl)) _fullZipUrl = github.FullZipUrl;
                // URLs replaced here stay in effect for this instance until another GitHub refresh
                // supplies non-empty ones.
                if (!string.IsNullOrEmpty(github.UpdateZipUrl)) _updateZipUrl = github.UpdateZipUrl;
            }
            else
            {
                // Fall back to API.
                RemoteVersion = await FetchRemoteVersionFromApiAsync(ct).ConfigureAwait(false);
            }

            // --- Determine PlayState ---
            if (!RagempInstalled())
            {
                // A missing client executable takes priority over any version comparison.
                SetState(PlayState.Install);
                return;
            }

            // Versions are compared only for inequality, not order, so remote 1.2 against local
            // 1.3 also gives Update. An empty local or remote version, or AutoUpdate off, falls
            // through to Play.
            if (cfg.AutoUpdate
                && !string.IsNullOrEmpty(RemoteVersion)
                && RemoteVersion != LocalVersion
                && !string.IsNullOrEmpty(LocalVersion))
            {
                SetState(PlayState.Update);
                return;
            }

            SetState(PlayState.Play);
        }

        // ---------------------------------------------------------------------------
        // Install / Update actions
        // ---------------------------------------------------------------------------

        public Task<bool> DoInstallAsync(CancellationToken ct = default)
            => InstallPackageAsync(_fullZipUrl, "RAGE:MP", ct);

        /// <summary>
        /// Without a patch URL the full package is downloaded instead.
        /// </summary>
        public Task<bool> DoUpdateAsync(CancellationToken ct = default)
            => InstallPackageAsync(string.IsNullOrEmpty(_updateZipUrl) ? _fullZipUrl : _updateZipUrl, "Update", ct);

        // ---------------------------------------------------------------------------
        // Core install/update logic
        // ---------------------------------------------------------------------------

        private async Task<bool> InstallPackageAsync(string zipUrl, string fileLabel, CancellationToken ct)
        {
            SetState(PlayState.Working);
            // Reset clears any error or completion left by an earlier run before Working is shown.
            Progress.Reset();
            Progress.Active = true;
            Progress.CurrentFile = fileLabel;

            Directory.CreateDirectory(Helpers.Paths.RagempDir);
            SetPhase("Downloading " + fileLabel);

            // The archive lands in the install folder, is unpacked in place over existing files,
            // then deleted whether or not extraction succeeded.
            var zipDest = Path.Combine(Helpers.Paths.RagempDir, "_download.zip");

            // Three retries, throttled by the configured DownloadLimit; cancellation surfaces as
            // an exception from this await rather than as false.
            var ok = await DownloadManager.DownloadAsync(zipUrl, zipDest, Progress,
                                                         ConfigService.Current.DownloadLimit, 3, ct)
                                          .ConfigureAwait(false);
            if (!ok)
            {
                SetPhase("Download failed");
                SetState(PlayState.Error);
                return false;
            }

            SetPhase("Extracting files...");
            Progress.Active = false;

            var extracted = DownloadManager.ExtractZip(zipDest, Helpers.Paths.RagempDir);
            try { if (File.Exists(zipDest)) File.Delete(zipDest); } catch { }

            if (!extracted)
            {
                SetPhase("Extraction failed");
                SetState(PlayState.Error);
                return false;
            }

            // Record the installed version in the local version file.
            if (!string.IsNullOrEmpty(RemoteVersion))
            {
                // With no known remote version the version file stays unchanged, so a later
                // refresh still compares against the previous value.
                WriteLocalVersion(RemoteVersion);
                LocalVersion = RemoteVersion;
            }

            SetPhase("");
            SetState(PlayState.Play);
            return true;
        }

        // ---------------------------------------------------------------------------
        // Launch
        // ---------------------------------------------------------------------------

        // Launch the RAGE:MP client and connect to the configured server.
        // Returns false when the game is not installed.
        public bool LaunchGame()
        {
            var exe = Helpers.Paths.RagempClientExe;
            if (!File.Exists(exe)) return false;

            var cfg = ConfigService.Current;
            // The argument string begins with a space and passes ConnectTarget after -connect,
            // followed verbatim by any configured launch options.
            var args = $" -connect {cfg.ConnectTarget}";
            if (!string.IsNullOrEmpty(cfg.LaunchOptions))
                args += $" {cfg.LaunchOptions}";

            try
            {
                // Started without the shell and with the install folder as working directory; a
                // start failure returns false just like a missing executable.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = exe,
                    Arguments = args,
                    WorkingDirectory = Helpers.Paths.RagempDir,
                    UseShellExecute = false
                });
                return true;
            }
            catch { return false; }
        }
    }
}

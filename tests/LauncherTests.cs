/*
 * xUnit tests run the real services against a loopback HTTP server and the RAGEMP folder beside
 * the test binaries. For each test, the constructor points the shared settings at the server and
 * serves a version answer and two zips with one entry each. It then deletes the game folder, so
 * every test starts with nothing installed. Install writes a shell script as the client and sets
 * Unix file modes, so these tests need a Unix host.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using TalreVik.Helpers;
using TalreVik.Models;
using TalreVik.Services;
using Xunit;

// The tests share the game folder and the settings.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TalreVik.Tests
{
    // Small loopback HTTP server: serves Files by path, 404 otherwise; stopped on Dispose.
    public sealed class TestServer : IDisposable
    {
        private readonly HttpListener _listener = new();
        public Dictionary<string, byte[]> Files { get; } = new();
        public string Url { get; }

        public TestServer()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            // Port 0 makes the OS pick a free port, which is read back and released for
            // HttpListener to bind.
            Url = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}";
            probe.Stop();
            _listener.Prefixes.Add(Url + "/");
            _listener.Start();
            _ = Task.Run(ServeAsync);
        }

        private async Task ServeAsync()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext ctx;
                // Dispose closes the listener, so the pending GetContextAsync throws and the loop
                // ends.
                try { ctx = await _listener.GetContextAsync(); } catch { return; }
                // Disposing the response sends it; paths are looked up by AbsolutePath, and
                // unknown ones get an empty 404.
                using var resp = ctx.Response;
                if (Files.TryGetValue(ctx.Request.Url!.AbsolutePath, out var body))
                    await resp.OutputStream.WriteAsync(body);
                else resp.StatusCode = 404;
            }
        }

        public void Dispose() => _listener.Close();
    }

    public sealed class LauncherTests : IDisposable
    {
        private readonly TestServer _server = new();
        /// <summary>
        /// This is the same object as ConfigService.Current, so every assignment below changes what
        /// the services read.
        /// </summary>
        private readonly LauncherConfig _cfg = ConfigService.Current;

        public LauncherTests()
        {
            _cfg.ApiBase = _server.Url;
            _cfg.RagempZip = _server.Url + "/full.zip";
            _cfg.UpdateZip = _server.Url + "/update.zip";
            _cfg.GameUpdateFromGithub = false;
            _cfg.AutoUpdate = true;
            _cfg.ConnectTarget = "127.0.0.1:22005";
            _cfg.LaunchOptions = "-windowed";
            // The checks below expect RefreshStateAsync to take RemoteVersion "1.0" from this
            // answer.
            _server.Files["/api/version"] = Encoding.UTF8.GetBytes("{\"version\": \"1.0\"}");
            _server.Files["/full.zip"] = Zip("ragemp_v.exe", "full");
            _server.Files["/update.zip"] = Zip("ragemp_v.exe", "update");
            if (Directory.Exists(Paths.RagempDir)) Directory.Delete(Paths.RagempDir, true);
        }

        public void Dispose() => _server.Dispose();

        private static byte[] Zip(string entry, string text)
        {
            var ms = new MemoryStream();
            // leaveOpen keeps the stream readable after the archive is disposed, and disposing the
            // archive first writes the central directory that ToArray then copies.
            using (var zip = new ZipArchive(ms, ZipArchiveMode.Create, true))
            using (var w = new StreamWriter(zip.CreateEntry(entry).Open())) w.Write(text);
            return ms.ToArray();
        }

        private static void Install(string version)
        {
            Directory.CreateDirectory(Paths.RagempDir);
            // The fake client writes its arguments to args.txt in its working directory, which the
            // launch test looks for in the game folder.
            File.WriteAllText(Paths.RagempClientExe, "#!/bin/sh\necho \"$@\" > args.txt\n");
            File.SetUnixFileMode(Paths.RagempClientExe, (UnixFileMode)0x1ED); // rwxr-xr-x
            File.WriteAllText(Paths.VersionPath, version);
        }

        private static async Task<GameUpdateManager> Refreshed(GitHubUpdateInfo? github = null)
        {
            var game = new GameUpdateManager();
            await game.RefreshStateAsync(github);
            return game;
        }

        [Fact]
        public async Task CheckGivesInstallUpdateOrPlay()
        {
            var game = await Refreshed();
            // Traced here: no folder gives Install; local 1.0 against remote 1.0 gives Play; 0.9
            // gives Update; with AutoUpdate off, 0.9 gives Play.
            Assert.Equal(PlayState.Install, game.State);
            Assert.Equal("1.0", game.RemoteVersion);
            Install("1.0");
            Assert.Equal(PlayState.Play, (await Refreshed()).State);
            Install("0.9");
            Assert.Equal(PlayState.Update, (await Refreshed()).State);
            _cfg.AutoUpdate = false;
            Assert.Equal(PlayState.Play, (await Refreshed()).State);
        }

        [Fact]
        public async Task InstallExtractsWritesVersionAndEndsInPlay()
        {
            var game = await Refreshed();
            Assert.True(await game.DoInstallAsync());
            Assert.Equal(PlayState.Play, game.State);
            Assert.Equal("full", File.ReadAllText(Paths.RagempClientExe));
            Assert.Equal("1.0", File.ReadAllText(Paths.VersionPath));
            // The temporary package is expected to be deleted after extraction.
            Assert.False(File.Exists(Path.Combine(Paths.RagempDir, "_download.zip")));
        }

        [Fact]
        public async Task UpdateFetchesUpdateZipOrFullPackageWhenEmpty()
        {
            Install("0.9");
            Assert.True(await (await Refreshed()).DoUpdateAsync());
            Assert.Equal("update", File.ReadAllText(Paths.RagempClientExe));
            Assert.Equal("1.0", File.ReadAllText(Paths.VersionPath));
            // With no update package set, the update is expected to fetch the full package, so the
            // client text becomes "full".
            _cfg.UpdateZip = "";
            Assert.True(await (await Refreshed()).DoUpdateAsync());
            Assert.Equal("full", File.ReadAllText(Paths.RagempClientExe));
        }

        [Fact]
        public async Task LaunchPassesConnectTargetAndOptions()
        {
            // Launch must report false while no client is installed.
            Assert.False(new GameUpdateManager().LaunchGame());
            Install("1.0");
            Assert.True(new GameUpdateManager().LaunchGame());
            var args = Path.Combine(Paths.RagempDir, "args.txt");
            // The process runs on its own, so this polls for up to 50 × 100 ms = 5 s for its
            // output.
            for (var i = 0; i < 50 && !File.Exists(args); i++) await Task.Delay(100);
            Assert.Equal("-connect 127.0.0.1:22005 -windowed", File.ReadAllText(args).Trim());
        }

        [Fact]
        public async Task GitHubModeUsesManifestVersionAndAddress()
        {
            _cfg.GameUpdateFromGithub = true;
            // The configured package answers 404, so a successful install proves the manifest's
            // FullZipUrl was used.
            _cfg.RagempZip = _server.Url + "/missing.zip";
            _server.Files["/gh.zip"] = Zip("ragemp_v.exe", "github");
            var game = await Refreshed(new GitHubUpdateInfo { Version = "2.0", FullZipUrl = _server.Url + "/gh.zip" });
            Assert.Equal("2.0", game.RemoteVersion);
            Assert.True(await game.DoInstallAsync());
            Assert.Equal("github", File.ReadAllText(Paths.RagempClientExe));
        }

        [Fact]
        public async Task DownloadAnswering404EndsInError()
        {
            _cfg.RagempZip = _server.Url + "/missing.zip";
            var game = await Refreshed();
            Assert.False(await game.DoInstallAsync());
            Assert.Equal(PlayState.Error, game.State);
            Assert.Equal("Download failed", game.Phase);
            Assert.True(game.Progress.Failed);
            Assert.Equal("HTTP 404", game.Progress.Error);
        }

        [Fact]
        public async Task PackageThatIsNotAZipEndsInError()
        {
            _server.Files["/full.zip"] = Encoding.UTF8.GetBytes("not a zip");
            var game = await Refreshed();
            Assert.False(await game.DoInstallAsync());
            Assert.Equal(PlayState.Error, game.State);
            Assert.Equal("Extraction failed", game.Phase);
        }

        [Fact]
        public void ZipEntryClimbingOutOfTheFolderIsNotWritten()
        {
            var zipPath = Path.Combine(Paths.RagempDir, "slip.zip");
            Directory.CreateDirectory(Paths.RagempDir);
            using (var zip = ZipFile.Open(zipPath, ZipArchiveMode.Create))
                foreach (var name in new[] { "../x", "../game2/x", "../d/", "sub/" }) zip.CreateEntry(name);
            var dest = Path.Combine(Paths.RagempDir, "game");
            // Entries that climb out are skipped, not treated as a failure, so the call still
            // returns true.
            Assert.True(DownloadManager.ExtractZip(zipPath, dest));
            Assert.False(File.Exists(Path.Combine(Paths.RagempDir, "x")));
            Assert.False(Directory.Exists(Path.Combine(Paths.RagempDir, "game2")));
            Assert.False(Directory.Exists(Path.Combine(Paths.RagempDir, "d")));
            Assert.True(Directory.Exists(Path.Combine(dest, "sub")));
        }

        [Fact]
        public async Task DownloadThatStopsMidwayFailsInsteadOfHanging()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var prog = new DownloadProgress();
            var download = DownloadManager.DownloadAsync($"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}/full.zip",
                Path.Combine(Paths.RagempDir, "stall.zip"), prog, 0, 0);
            using var client = await listener.AcceptTcpClientAsync();
            // The header promises 10 bytes but only 4 are sent and the connection stays open, so
            // the download must fail as stalled within 90 s.
            await client.GetStream().WriteAsync(Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Length: 10\r\n\r\nhalf"));
            Assert.False(await download.WaitAsync(TimeSpan.FromSeconds(90)));
            Assert.Equal("Download stalled", prog.Error);
            listener.Stop();
        }

        [Fact]
        public async Task ApiWithoutJsonOrWithErrorStatusLeavesVersionEmpty()
        {
            _server.Files["/api/version"] = Encoding.UTF8.GetBytes("not json");
            // Both a body that is not JSON and a 404 must leave the remote version empty.
            Assert.Equal("", (await Refreshed()).RemoteVersion);
            _server.Files.Remove("/api/version");
            Assert.Equal("", (await Refreshed()).RemoteVersion);
        }

        [Fact]
        public void FormatsBytesAndEta()
        {
            Assert.Equal("512 B", DownloadManager.FormatBytes(512));
            Assert.Equal("1.5 KB", DownloadManager.FormatBytes(1536));
            Assert.Equal("1.5 KB/s", DownloadManager.FormatSpeed(1536));
            // 3725 s is 1 h 2 min 5 s; both 0 and 90000 s (25 h) display as "--:--".
            Assert.Equal("1:02:05", DownloadManager.FormatEta(3725));
            Assert.Equal("--:--", DownloadManager.FormatEta(0));
            Assert.Equal("--:--", DownloadManager.FormatEta(90000));
        }

        [Fact]
        public async Task ProgressRaisesPercentWhenReceivedChanges()
        {
            var prog = new DownloadProgress();
            var raised = new TaskCompletionSource();
            prog.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(DownloadProgress.Percent)) raised.TrySetResult(); };
            // Setting Received must raise a Percent change; WaitAsync throws TimeoutException
            // after 5 s if it does not.
            prog.Received = 1;
            await raised.Task.WaitAsync(TimeSpan.FromSeconds(5));
        }
    }
}

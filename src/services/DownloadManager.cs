/*
 * Streams an HTTP download to disk with retries, per-attempt timeouts, optional throttling and
 * live progress, and unpacks zip archives into a folder. DownloadAsync loops over
 * DownloadOnceAsync, which pushes byte counts, smoothed speed and ETA into a DownloadProgress
 * whose setters post change notifications to the synchronization context captured when it was
 * created. A failed attempt deletes its partial file before the next try, and caller cancellation
 * is rethrown rather than retried. The Format helpers turn bytes, speeds and seconds into display
 * text.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;

namespace TalreVik.Services
{
    // Download with live progress, speed and ETA.
    public sealed class DownloadProgress : System.ComponentModel.INotifyPropertyChanged
    {
        // Marshal progress change notifications onto the UI thread.
        private readonly SynchronizationContext? _sync = SynchronizationContext.Current;
        private bool _active, _done, _failed;
        private long _received, _total;
        private double _speedBps, _etaSeconds;
        private string _currentFile = "";
        private string _error = "";

        /// <summary>
        /// Assigns and raises PropertyChanged under the calling property's name only when the value
        /// differs by object.Equals, so re-assigning the same value is silent.
        /// </summary>
        private void Set<T>(ref T field, T value, [System.Runtime.CompilerServices.CallerMemberName] string? name = null)
        {
            if (Equals(field, value)) return;
            field = value;
            Raise(name ?? "");
        }

        private void Raise(string name)
        {
            // Post queues the event, so a handler may read a newer value than the one that
            // triggered it; with no captured context, handlers run inline on the setting thread.
            if (_sync != null)
                _sync.Post(_ => PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(name)), null);
            else
                PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(name));
        }

        public bool Active { get => _active; set => Set(ref _active, value); }
        public bool Done { get => _done; set => Set(ref _done, value); }
        public bool Failed { get => _failed; set => Set(ref _failed, value); }
        /// <summary>
        /// Fraction and Percent are computed from _received and _total, so they are announced on
        /// every assignment, even an unchanged one.
        /// </summary>
        public long Received { get => _received; set { Set(ref _received, value); Raise(nameof(Fraction)); Raise(nameof(Percent)); } }
        public long Total { get => _total; set { Set(ref _total, value); Raise(nameof(Fraction)); Raise(nameof(Percent)); } }
        public double SpeedBps { get => _speedBps; set => Set(ref _speedBps, value); }
        public double EtaSeconds { get => _etaSeconds; set => Set(ref _etaSeconds, value); }
        public string CurrentFile { get => _currentFile; set => Set(ref _currentFile, value); }
        public string Error { get => _error; set => Set(ref _error, value); }
        /// <summary>
        /// Stays 0 while Total is 0, as for a response without Content-Length; 750 of 1000 bytes
        /// gives 0.75 and Percent 75.
        /// </summary>
        public double Fraction => _total > 0 ? (double)_received / _total : 0;
        public double Percent => Fraction * 100.0;

        public void Reset()
        {
            Active = false; Done = false; Failed = false;
            Received = 0; Total = 0; SpeedBps = 0; EtaSeconds = 0; Error = ""; CurrentFile = "";
        }

        public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
    }

    public static class DownloadManager
    {
        /// <summary>
        /// The infinite Timeout leaves time limits to the per-attempt and per-read cancellation
        /// sources in DownloadOnceAsync, so a long download is not cut off by a whole-request
        /// deadline.
        /// </summary>
        private static readonly HttpClient Http = new(new SocketsHttpHandler
        {
            AllowAutoRedirect = true,
            MaxAutomaticRedirections = 10
        })
        { Timeout = Timeout.InfiniteTimeSpan };

        static DownloadManager()
        {
            Http.DefaultRequestHeaders.UserAgent.ParseAdd("QUADAVEL-Launcher/1.0");
        }

        // Returns true on success. limitKBps>0 = throttle in KB/s.
        // maxRetries = automatic retries on transient failure.
        public static async Task<bool> DownloadAsync(string url, string destPath,
            DownloadProgress prog, int limitKBps = 0, int maxRetries = 3, CancellationToken ct = default)
        {
            var attempt = 0;
            // Allows maxRetries + 1 attempts, so the default 3 gives one try plus three retries,
            // each after a 1.5 second pause; a cancelled token throws out of the loop instead of
            // returning false.
            while (attempt <= maxRetries)
            {
                if (attempt > 0)
                {
                    prog.Error = $"Retrying ({attempt})...";
                    await Task.Delay(1500, ct).ConfigureAwait(false);
                }
                if (await DownloadOnceAsync(url, destPath, prog, limitKBps, ct).ConfigureAwait(false))
                { prog.Done = true; prog.Active = false; return true; }
                attempt++;
            }
            prog.Failed = true; prog.Active = false;
            return false;
        }

        // Single download attempt with live progress and throttling.
        private static async Task<bool> DownloadOnceAsync(string url, string destPath,
            DownloadProgress prog, int limitKBps, CancellationToken ct)
        {
            // Received restarts at 0 because each attempt rewrites the file from the start.
            prog.Active = true; prog.Received = 0;
            using var attemptCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // This 30 second limit covers only getting the response headers; body reads get their
            // own limit below.
            attemptCts.CancelAfter(TimeSpan.FromSeconds(30));
            try
            {
                HttpResponseMessage resp;
                try
                {
                    resp = await Http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, attemptCts.Token).ConfigureAwait(false);
                }
                catch (OperationCanceledException) when (!ct.IsCancellationRequested)
                { prog.Error = "Connection timed out"; return false; }
                using var _ = resp;
                if (!resp.IsSuccessStatusCode) { prog.Error = $"HTTP {(int)resp.StatusCode}"; return false; }

                // Without Content-Length, Total is 0, which keeps Fraction and the ETA at their
                // defaults.
                long total = resp.Content.Headers.ContentLength ?? 0;
                prog.Total = total;

                Directory.CreateDirectory(Path.GetDirectoryName(destPath)!);
                using var src = await resp.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
                // FileMode.Create truncates any partial file left by an earlier attempt.
                using var dst = new FileStream(destPath, FileMode.Create, FileAccess.Write, FileShare.None, 1 << 20, useAsync: true);

                var buffer = new byte[64 * 1024];
                long got = 0;
                double limitBytesPerMs = limitKBps > 0 ? limitKBps * 1024.0 / 1000.0 : 0; // bytes/ms
                var sw = System.Diagnostics.Stopwatch.StartNew();
                long lastTick = 0, tickBytes = 0;
                double ema = 0;

                while (true)
                {
                    using var readCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                    // A new linked source per read restarts the 60 second timer for every chunk,
                    // so only a single read stalled that long ends the attempt; the when filter
                    // tells this apart from caller cancellation.
                    readCts.CancelAfter(TimeSpan.FromSeconds(60));
                    int n;
                    try { n = await src.ReadAsync(buffer.AsMemory(0, buffer.Length), readCts.Token).ConfigureAwait(false); }
                    catch (OperationCanceledException) when (!ct.IsCancellationRequested)
                    { prog.Error = "Download stalled"; TryDelete(destPath); return false; }
                    if (n <= 0) break;

                    await dst.WriteAsync(buffer.AsMemory(0, n), ct).ConfigureAwait(false);
                    got += n;
                    tickBytes += n;
                    prog.Received = got;

                    var now = sw.ElapsedMilliseconds;
                    var elapsedMs = now - lastTick;
                    // Speed is sampled at most every 200 ms: 300,000 bytes over 250 ms gives
                    // 1,200,000 B/s.
                    if (elapsedMs >= 200)
                    {
                        double inst = tickBytes / (elapsedMs / 1000.0); // bytes/s
                        // Moving average weighting the newest sample by 0.3: a first sample of
                        // 1,000,000 B/s is taken as is, and a next one of 2,000,000 B/s yields
                        // 1,300,000 B/s.
                        ema = ema == 0 ? inst : ema * 0.7 + inst * 0.3;
                        prog.SpeedBps = ema;
                        if (total > 0 && ema > 1)
                            prog.EtaSeconds = (total - got) / ema;
                        tickBytes = 0; lastTick = now;
                    }

                    if (limitBytesPerMs > 0)
                    {
                        // Compares bytes received with what the limit allows since the stopwatch
                        // started and sleeps off the excess: at 512 KB/s (524.288 bytes/ms),
                        // 600,000 bytes at 1,000 ms is 75,712 bytes ahead, a wait of about 144 ms.
                        double shouldHave = now * limitBytesPerMs;
                        if (got > shouldHave)
                        {
                            double waitMs = (got - shouldHave) / limitBytesPerMs;
                            if (waitMs > 1) await Task.Delay((int)waitMs, ct).ConfigureAwait(false);
                        }
                    }
                }
                await dst.FlushAsync(ct).ConfigureAwait(false);

                return true;
            }
            catch (OperationCanceledException) { TryDelete(destPath); throw; }
            catch (Exception ex) { prog.Error = ex.Message; TryDelete(destPath); return false; }
        }

        private static void TryDelete(string path)
        {
            // Deletion errors, such as a still-locked file, are swallowed so cleanup does not
            // replace the original outcome.
            try { if (File.Exists(path)) File.Delete(path); } catch { }
        }

        public static bool ExtractZip(string zipPath, string destDir)
        {
            try
            {
                Directory.CreateDirectory(destDir);
                using var zip = ZipFile.OpenRead(zipPath);
                foreach (var entry in zip.Entries)
                {
                    // Entries resolving outside destDir, for instance through ../ segments, are
                    // skipped silently; the trailing separator keeps a sibling folder such as
                    // dest2 from matching dest, and case is ignored.
                    var target = Path.GetFullPath(Path.Combine(destDir, entry.FullName));
                    if (!target.StartsWith(Path.TrimEndingDirectorySeparator(Path.GetFullPath(destDir)) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) continue; // zip-slip guard
                    // An empty Name marks a directory entry, so only the folder is created.
                    if (string.IsNullOrEmpty(entry.Name)) { Directory.CreateDirectory(target); continue; }
                    Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                    // Overwrites existing files; any exception returns false, leaving files
                    // extracted so far in place.
                    entry.ExtractToFile(target, true);
                }
                return true;
            }
            catch { return false; }
        }

        public static string FormatBytes(double b)
        {
            string[] u = { "B", "KB", "MB", "GB", "TB" };
            int i = 0;
            // 1536 becomes 1.5 KB, while 500 stays 500 B without a decimal; values stop scaling at
            // TB.
            while (b >= 1024 && i < u.Length - 1) { b /= 1024; i++; }
            return i == 0 ? $"{b:0} {u[i]}" : $"{b:0.0} {u[i]}";
        }

        public static string FormatSpeed(double bps) => FormatBytes(bps) + "/s";

        public static string FormatEta(double sec)
        {
            if (sec <= 0 || sec > 86400) return "--:--";
            // Rounds to whole seconds: 3725.4 gives 1:02:05 and 65 gives 01:05; zero, negative or
            // over a day show the placeholder above.
            var t = (int)(sec + 0.5);
            int h = t / 3600; t %= 3600;
            int m = t / 60; t %= 60;
            return h > 0 ? $"{h}:{m:00}:{t:00}" : $"{m:00}:{t:00}";
        }
    }
}

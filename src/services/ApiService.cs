/*
 * Sends GET requests against the configured API base through one shared HttpClient and turns every
 * outcome into an ApiResult. A success status with a body that parses as JSON gives Ok with the
 * document; other results give a result that is not Ok. Only an exception raised after the
 * caller's token is cancelled escapes.
 */
using System;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace TalreVik.Services
{
    // Answer of the launcher's API: Ok with the parsed JSON, or not Ok.
    public sealed class ApiResult
    {
        public bool Ok { get; init; }
        public JsonDocument? Json { get; init; }
        /// <summary>
        /// When there is no document, this is a default JsonElement, which cannot be read, so
        /// callers check Ok first.
        /// </summary>
        public JsonElement Root => Json?.RootElement ?? default;
    }

    public static class ApiService
    {
        private static readonly HttpClient Http = new();

        static ApiService()
        {
            Http.DefaultRequestHeaders.UserAgent.ParseAdd("QUADAVEL-Launcher/1.0");
        }

        // GET path (relative to ApiBase, or absolute); never throws.
        public static async Task<ApiResult> GetAsync(string path, CancellationToken ct = default)
        {
            try
            {
                var url = new Uri(new Uri(ConfigService.Current.ApiBase), path);
                using var resp = await Http.GetAsync(url, ct).ConfigureAwait(false);
                if (!resp.IsSuccessStatusCode) return new ApiResult();
                var body = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
                // A body that is not JSON throws JsonException and also gives a result that is not
                // Ok; the caller owns the returned JsonDocument.
                return new ApiResult { Ok = true, Json = JsonDocument.Parse(body) };
            }
            catch (Exception) when (!ct.IsCancellationRequested) { return new ApiResult(); }
        }
    }
}

/*
 * Fetches launcher data from a remote JSON API: configuration, status, news, bonuses, events, file
 * manifests and plain-text lists. Every failure becomes null, an empty list or a status result
 * instead of an exception. Typed calls go through GetAsync, which uses the shared direct
 * HttpClient unless viaDownloadProxy is set. That flag, the manifest status fetch and the text
 * fetch route through SendListAsync, which tries a cached platform-proxy client from
 * ProxyClientFor and then falls back to a direct request. Each call links the caller's token with
 * a 15-second timer, and ReadBodyAsync and ReadBytesAsync make that timer also end a stalled body
 * read.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using PrineTo.Core;
using PrineTo.Models;
using Newtonsoft.Json;
using PrineTo.Services.Download;

namespace PrineTo.Services
{ 
    /// <summary>
    /// One instance owns the direct client and at most one proxy client with its lease; the proxy
    /// fields change only under _proxyLock.
    /// </summary>
    public class ValorApiService : IDisposable
    {
        private const string API_BASE = "https://api.gameportal.example/api/launcher";
        private readonly HttpClient _httpClient;
        private bool _disposed;
        /// <summary>
        /// Last non-null status and its store time. GetStatusAsync serves it while younger than
        /// STATUS_CACHE_SECONDS: a call 12 s after caching reuses it, one at 21 s fetches again.
        /// </summary>
        private ServerStatusResponse _cachedStatus;
        private DateTime _statusCacheTime = DateTime.MinValue;
        private const int STATUS_CACHE_SECONDS = 20;
        /// <summary>
        /// The proxy client, the lease created with it and the address key it was built for are set
        /// and cleared together, so _proxyKey always describes the client held.
        /// </summary>
        private HttpClient _proxyClient;
        private IDisposable _proxyLease;
        private string _proxyKey;
        private readonly object _proxyLock = new object();
        /// <summary>
        /// Result of GetTextWithStatusAsync. Body is filled only on Ok, MediaType on Ok and on the
        /// HTML rejection, and ErrorMessage on failures. All strings default to empty rather than
        /// null.
        /// </summary>
        public sealed class TextFetchResult
        {
            public ManifestFetchStatus Status { get; set; }
            public string Body { get; set; } = "";
            public string MediaType { get; set; } = "";
            public string ErrorMessage { get; set; } = "";
        }

        public ValorApiService()
        {
            // Infinite client timeout, so the only deadline is the per-call one each method sets
            // with CancelAfter on a linked token source.
            _httpClient = new HttpClient { Timeout = System.Threading.Timeout.InfiniteTimeSpan };
            _httpClient.DefaultRequestHeaders.Add("User-Agent", HttpTransport.UserAgent);
            _httpClient.DefaultRequestHeaders.Add("Accept", "application/json");
        }

        /// <summary>
        /// Base for the home-live and world calls; the other typed calls use API_BASE.
        /// </summary>
        private const string SITE_API = "https://api.gameportal.example/api/v2";

        /// <summary>
        /// Returns the proxy client for the current decision, or null to mean send directly. A
        /// no-proxy decision drops any held client. A changed address key disposes the old client
        /// and lease and builds a new one with redirects allowed. After Dispose it returns null.
        /// </summary>
        private HttpClient ProxyClientFor(ProxyDecision d)
        {
            if (!d.UseProxy || d.Address == null)
            {
                if (_proxyClient != null) lock (_proxyLock) DropProxyClientLocked();
                return null;
            }
            lock (_proxyLock)
            {
                // Checked under the same lock Dispose takes, so no new client is created once
                // disposal has run.
                if (_disposed) return null;
                var key = d.Address.Key;
                if (_proxyClient != null && _proxyKey == key)
                    return _proxyClient;
                DropProxyClientLocked();
                _proxyClient = DownloadProxy.CreateProxyClient(d.Address,
                    out _proxyLease, allowRedirect: true);
                // Adds the JSON Accept header to the proxy client as well, matching the direct
                // client's default.
                _proxyClient.DefaultRequestHeaders.TryAddWithoutValidation("Accept", "application/json");
                _proxyKey = key;
                return _proxyClient;
            }
        }

        /// <summary>
        /// Caller must hold _proxyLock. Disposal errors are swallowed so the three fields are
        /// always cleared, and the next ProxyClientFor call builds a fresh client.
        /// </summary>
        private void DropProxyClientLocked()
        {
            try { _proxyClient?.Dispose(); } catch { }
            try { _proxyLease?.Dispose(); } catch { }
            _proxyClient = null;
            _proxyLease = null;
            _proxyKey = null;
        }

        /// <summary>
        /// Limits only the wait for proxy response headers; the direct fallback then gets the
        /// caller's full budget.
        /// </summary>
        private static readonly TimeSpan ProxyHeaderTimeout = TimeSpan.FromSeconds(10);

        /// <summary>
        /// Tries the proxy first when one is decided and returns its response unless it is 407 or a
        /// proxy-error status judged to come from the proxy. Otherwise it logs, reports the failure
        /// and sends the GET directly on cts. Responses are read headers-first, so the caller owns
        /// and disposes them. Direct-send exceptions propagate to the caller.
        /// </summary>
        private async Task<HttpResponseMessage> SendListAsync(string url,
            Action<HttpRequestMessage> setup, CancellationTokenSource cts,
            CancellationToken callerCt, TimeSpan budget,
            Uri authorizedUrl = null)
        {
            // Each attempt builds a fresh request: a sent HttpRequestMessage cannot be reused for the direct fallback.
            var d = DownloadProxy.Decide();
            var proxy = ProxyClientFor(d);
            if (proxy != null)
            {
                string why;
                try
                {
                    // Linked to cts so the caller's own timer still applies, but capped at
                    // ProxyHeaderTimeout so a silent proxy gives up after 10 s.
                    using var pcts = CancellationTokenSource.CreateLinkedTokenSource(cts.Token);
                    pcts.CancelAfter(ProxyHeaderTimeout);
                    // Stream callers need headers before a possibly long asset body. A provider observed
                    // to answer list/API paths with proxy garbage is bypassed for this request only.
                    var r = await proxy.SendAsync(
                        BuildGet(url, authorizedUrl, setup), HttpCompletionOption.ResponseHeadersRead,
                        pcts.Token).ConfigureAwait(false);
                    int status = (int)r.StatusCode;
                    // With a non-SOCKS proxy, any proxy-error status counts as proxy-made. With
                    // SOCKS it counts only if the response carries that header; other error
                    // statuses are returned to the caller like ordinary server responses.
                    bool proxyGenerated = !d.Address.IsSocks
                        || r.Headers.Contains("X-Terra-Bridge");
                    // For example, a 407 always leads to the direct fallback. A proxy-error status
                    // over SOCKS without the header is handed back as is and reported as a working
                    // proxy.
                    if (status != (int)HttpStatusCode.ProxyAuthenticationRequired
                        && !(HttpTransport.IsProxyErrorStatus(status) && proxyGenerated))
                    {
                        DownloadProxy.ReportWorking();
                        return r;
                    }
                    why = "HTTP " + status;
                    r.Dispose();
                }
                catch (OperationCanceledException) when (callerCt.IsCancellationRequested) { throw; }
                catch (Exception ex)
                {
                    // The caller's own cancellation was already rethrown above, so any other
                    // cancellation here is reported as no answer within ProxyHeaderTimeout.
                    why = ex is OperationCanceledException
                        ? $"нет ответа за {ProxyHeaderTimeout.TotalSeconds:F0} с"
                        : HttpTransport.ErrorText(ex);
                }
                // Do not burn the full user timeout on a proxy whose tunnel is not forwarding.
                FileLogger.Warn("Сеть: прокси платформы " + d.ProxyDisplay
                    + " не ответил (" + why + ") на " + url + " — пробуем напрямую");
                DownloadProxy.ReportFailure(why);
                // Restarts the cts timer with the full budget, so the direct attempt gets the
                // whole 15 s instead of whatever the proxy attempt left.
                cts.CancelAfter(budget);
            }
            return await _httpClient.SendAsync(
                BuildGet(url, authorizedUrl, setup), HttpCompletionOption.ResponseHeadersRead, cts.Token)
                .ConfigureAwait(false);
        }

        public async Task<LauncherConfigResponse> GetConfigAsync(CancellationToken ct = default)
        {
            // The only typed call routed through the proxy fallback.
            return await GetAsync<LauncherConfigResponse>($"{API_BASE}/config", ct, viaDownloadProxy: true);
        }
        public async Task<ServerStatusResponse> GetStatusAsync(CancellationToken ct = default)
        {
            if (_cachedStatus != null && (DateTime.Now - _statusCacheTime).TotalSeconds < STATUS_CACHE_SECONDS)
            { 
                return _cachedStatus;
            }
            var result = await GetAsync<ServerStatusResponse>($"{API_BASE}/status", ct, viaDownloadProxy: false);
            // A failed fetch leaves the old cache untouched. Once the old status expires it is no
            // longer served, and each call then retries the network.
            if (result != null)
            {
                _cachedStatus = result;
                _statusCacheTime = DateTime.Now;
            }
            return result;
        }
        public async Task<List<NewsItemResponse>> GetNewsAsync(int limit = 5, CancellationToken ct = default)
        {
            var result = await GetAsync<List<NewsItemResponse>>(
                $"{API_BASE}/news?limit={limit}{Loc.Query(false)}", ct);
            // GetAsync yields null on any failure; callers get an empty list instead.
            return result ?? new List<NewsItemResponse>();
        }
        public async Task<FileManifestResponse> GetFileManifestAsync(CancellationToken ct = default)
        {
            // Null on any failure. SanitizePaths runs only when a manifest was parsed.
            var m = await GetAsync<FileManifestResponse>($"{API_BASE}/files", ct, viaDownloadProxy: false);
            // Updates are only applied inside the game directory. Never build a path from a remote string.
            m?.SanitizePaths();
            return m;
        }
        /// <summary>
        /// Same endpoint as GetFileManifestAsync, but reports why it failed. HTTP errors, non-JSON
        /// or HTML bodies, parse errors, an empty manifest, a manifest whose paths were all
        /// rejected, cancellation and timeout each map to a status and message.
        /// </summary>
        public async Task<ManifestFetchResult> GetFileManifestWithStatusAsync(CancellationToken ct = default)
        {
            string url = $"{API_BASE}/files";
            try
            {
                using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                // The 15 s limit covers headers and body together; SendListAsync may restart it
                // once when falling back from the proxy.
                cts.CancelAfter(TimeSpan.FromSeconds(15));
                using var resp = await SendListAsync(url, null, cts, ct, TimeSpan.FromSeconds(15))
                    .ConfigureAwait(false);
                if (!resp.IsSuccessStatusCode)
                    return ManifestFetchResult.Fail(ManifestFetchStatus.NetworkError,
                        $"HTTP {(int)resp.StatusCode} {resp.ReasonPhrase}");

                string body = await ReadBodyAsync(resp, cts.Token).ConfigureAwait(false);
                string mediaType = resp.Content.Headers.ContentType?.MediaType ?? string.Empty;

                // A body whose first non-space character is '<' counts as HTML.
                string trimmedBody = body.TrimStart();
                bool looksHtml = trimmedBody.StartsWith("<!DOCTYPE", StringComparison.OrdinalIgnoreCase)
                    || trimmedBody.StartsWith("<html", StringComparison.OrdinalIgnoreCase)
                    || trimmedBody.StartsWith("<", StringComparison.Ordinal);
                bool looksJson = mediaType.IndexOf("json", StringComparison.OrdinalIgnoreCase) >= 0;
                // A non-JSON content type fails, but a missing one is allowed, so a JSON body sent
                // without Content-Type is still parsed.
                if (looksHtml || (!looksJson && mediaType.Length > 0))
                    return ManifestFetchResult.Fail(ManifestFetchStatus.InvalidResponse,
                        $"Сервер вернул не-JSON (content-type={mediaType}). Вероятно, запрос перехвачен анти-DDoS/прокси.");

                FileManifestResponse manifest;
                try
                {
                    manifest = JsonConvert.DeserializeObject<FileManifestResponse>(body);
                }
                catch (JsonException ex)
                {
                    return ManifestFetchResult.Fail(ManifestFetchStatus.InvalidResponse,
                        "Ошибка разбора JSON: " + ex.Message);
                }
                // A literal JSON null yields a null manifest, and a manifest without a files list
                // is treated as empty.
                if (manifest == null || manifest.Files == null)
                    return ManifestFetchResult.Fail(ManifestFetchStatus.InvalidResponse,
                        "Пустой манифест");

                // SanitizePaths returns how many entries it rejected. The fetch fails only when
                // rejections leave the list empty; a manifest with some rejections still counts as
                // Ok.
                int rejected = manifest.SanitizePaths();
                if (rejected > 0 && manifest.Files.Count == 0)
                    return ManifestFetchResult.Fail(ManifestFetchStatus.InvalidResponse,
                        $"Все пути в списке файлов недопустимы ({rejected})");

                return ManifestFetchResult.Ok(manifest);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                // Only the caller's own token produces Cancelled; the linked timer's expiry is
                // handled below as a network error.
                return ManifestFetchResult.Fail(ManifestFetchStatus.Cancelled, "Запрос отменён");
            }
            catch (OperationCanceledException)
            {
                // Any other cancellation comes from the 15 s linked timer, including read timeouts
                // rethrown by ReadBodyAsync.
                return ManifestFetchResult.Fail(ManifestFetchStatus.NetworkError, "Сервер не ответил за 15 с");
            }
            catch (HttpRequestException ex)
            {
                return ManifestFetchResult.Fail(ManifestFetchStatus.NetworkError, ex.Message);
            }
            catch (Exception ex)
            {
                return ManifestFetchResult.Fail(ManifestFetchStatus.NetworkError, ex.Message);
            }
        }
        /// <summary>
        /// Fetches a plain-text list. When authorizeArena is given, its returned Uri is requested
        /// instead of url, while url still appears in proxy fallback logs. The authorization step
        /// counts against the same 15 s. Bodies over 8 MiB are refused, UTF-8 is decoded leniently
        /// and a leading BOM is dropped.
        /// </summary>
        public async Task<TextFetchResult> GetTextWithStatusAsync(string url,
            CancellationToken ct = default,
            Func<Uri, CancellationToken, Task<Uri>> authorizeArena = null)
        {
            try
            {
                using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                cts.CancelAfter(TimeSpan.FromSeconds(15));
                Uri arenaTarget = authorizeArena == null
                    ? null
                    : await authorizeArena(new Uri(url), cts.Token).ConfigureAwait(false);
                using var resp = await SendListAsync(url, request =>
                    {
                        // Runs on every request BuildGet creates, so both the proxy and the direct
                        // attempt carry it.
                        request.Headers.Accept.ParseAdd("text/plain, */*;q=0.5");
                    }, cts, ct, TimeSpan.FromSeconds(15), arenaTarget)
                    .ConfigureAwait(false);
                if (!resp.IsSuccessStatusCode)
                    return new TextFetchResult
                    {
                        Status = ManifestFetchStatus.NetworkError,
                        ErrorMessage = $"HTTP {(int)resp.StatusCode} {resp.ReasonPhrase}"
                    };

                string mediaType = resp.Content.Headers.ContentType?.MediaType ?? string.Empty;
                byte[] bytes = await ReadBytesAsync(resp, cts.Token).ConfigureAwait(false);
                // Non-throwing decoder: invalid UTF-8 becomes replacement characters instead of
                // failing the fetch.
                var utf8 = new System.Text.UTF8Encoding(false, false);
                string body = utf8.GetString(bytes);
                // GetString keeps a BOM as U+FEFF, so it is removed here before the body is
                // checked and returned.
                if (body.Length > 0 && body[0] == '\uFEFF')
                    body = body.Substring(1);

                // Unlike the manifest check, any content type is accepted unless it mentions html.
                bool looksHtml = body.TrimStart().StartsWith("<", StringComparison.Ordinal)
                    || mediaType.IndexOf("html", StringComparison.OrdinalIgnoreCase) >= 0;
                if (looksHtml)
                    return new TextFetchResult
                    {
                        Status = ManifestFetchStatus.InvalidResponse,
                        MediaType = mediaType,
                        ErrorMessage = "Сервер вернул HTML вместо списка файлов (content-type=" + mediaType + ")"
                    };

                return new TextFetchResult
                {
                    Status = ManifestFetchStatus.Ok,
                    Body = body,
                    MediaType = mediaType
                };
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                return new TextFetchResult { Status = ManifestFetchStatus.Cancelled, ErrorMessage = "Запрос отменён" };
            }
            catch (OperationCanceledException)
            {
                return new TextFetchResult { Status = ManifestFetchStatus.NetworkError, ErrorMessage = "Сервер не ответил за 15 с" };
            }
            catch (HttpRequestException ex)
            {
                return new TextFetchResult { Status = ManifestFetchStatus.NetworkError, ErrorMessage = ex.Message };
            }
            catch (Exception ex)
            {
                return new TextFetchResult { Status = ManifestFetchStatus.NetworkError, ErrorMessage = ex.Message };
            }
        }

        // Clears the cached server status
        public void ResetCaches()
        {
            _cachedStatus = null;
            _statusCacheTime = DateTime.MinValue;
        }
        public async Task<List<BonusResponse>> GetBonusesAsync(CancellationToken ct = default)
        {
            var res = await GetAsync<List<BonusResponse>>(
                $"{API_BASE}/bonuses{Loc.Query(true)}", ct, viaDownloadProxy: false);
            return res ?? new List<BonusResponse>();
        }
        public async Task<NotificationResponse> GetNotificationAsync(CancellationToken ct = default)
        {
            return await GetAsync<NotificationResponse>(
                $"{API_BASE}/notification{Loc.Query(true)}", ct, viaDownloadProxy: false);
        }
        public async Task<EventsResponse> GetEventsAsync(CancellationToken ct = default)
        {
            return await GetAsync<EventsResponse>(
                $"{API_BASE}/events{Loc.Query(true)}", ct, viaDownloadProxy: false);
        }
        public Task<HomeLiveResponse> GetHomeLiveAsync(CancellationToken ct = default) =>
            GetAsync<HomeLiveResponse>($"{SITE_API}/home-live{Loc.Query(true)}", ct, viaDownloadProxy: false);
        public Task<WorldResponse> GetWorldAsync(CancellationToken ct = default) =>
            GetAsync<WorldResponse>($"{SITE_API}/world{Loc.Query(true)}", ct, viaDownloadProxy: false);
        public Task<BonusTodayResponse> GetBonusTodayAsync(CancellationToken ct = default) =>
            GetAsync<BonusTodayResponse>($"{API_BASE}/bonus-today{Loc.Query(true)}", ct, viaDownloadProxy: false);

        /// <summary>
        /// Reads the whole body as a string under ct. When a read fails only because ct fired and
        /// disposed the response, the failure is rethrown as OperationCanceledException. Callers
        /// therefore see a timeout or cancellation, not a transport error.
        /// </summary>
        private static async Task<string> ReadBodyAsync(HttpResponseMessage resp, CancellationToken ct)
        {
            ct.ThrowIfCancellationRequested();
            // If the transport ignores cancellation while reading, dispose the response on the thread pool.
            using var force = ct.Register(() => ThreadPool.UnsafeQueueUserWorkItem(_ =>
            {
                try { resp.Dispose(); } catch { }
            }, null));
            try
            {
                return await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
            }
            catch (Exception ex) when (ct.IsCancellationRequested && !(ex is OperationCanceledException))
            {
                // Carrying ct keeps the exception inside the callers' cancellation catches, where
                // the filter on the caller's token decides between Cancelled and timeout.
                throw new OperationCanceledException("ответ сервера не пришёл вовремя",
                    ex, ct);
            }
        }

        /// <summary>
        /// Same cancellation scheme as ReadBodyAsync, with an 8 MiB cap. An advertised
        /// Content-Length above the cap is refused before reading. The byte count is checked again
        /// after reading, because the header may be absent.
        /// </summary>
        private static async Task<byte[]> ReadBytesAsync(HttpResponseMessage resp, CancellationToken ct)
        {
            const long maxSize = 8 * 1024 * 1024;
            ct.ThrowIfCancellationRequested();
            if (resp.Content.Headers.ContentLength is long advertised && advertised > maxSize)
                throw new HttpRequestException(
                    $"слишком большой ответ: {advertised} байт");
            using var force = ct.Register(() => ThreadPool.UnsafeQueueUserWorkItem(_ =>
            {
                try { resp.Dispose(); } catch { }
            }, null));
            try
            {
                var bytes = await resp.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
                if (bytes.Length > maxSize)
                    throw new HttpRequestException(
                        $"слишком большой ответ: {bytes.Length} байт");
                return bytes;
            }
            catch (Exception ex) when (ct.IsCancellationRequested && !(ex is OperationCanceledException))
            {
                throw new OperationCanceledException("ответ сервера не пришёл вовремя",
                    ex, ct);
            }
        }

        /// <summary>
        /// Generic JSON GET that turns every exception into null, so callers cannot tell timeouts,
        /// HTTP errors and bad JSON apart. A non-success status throws inside
        /// EnsureSuccessStatusCode and ends in the same null.
        /// </summary>
        private async Task<T> GetAsync<T>(string url, CancellationToken ct, bool viaDownloadProxy = false) where T : class
        {
            try
            {
                using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                cts.CancelAfter(TimeSpan.FromSeconds(15));
                using var request = new HttpRequestMessage(HttpMethod.Get, url);
                // The proxy route sends a request built by BuildGet with no-cache headers. The
                // direct route sends a plain GET carrying only the client defaults.
                HttpResponseMessage resp = viaDownloadProxy
                    ? await SendListAsync(url, null, cts, ct, TimeSpan.FromSeconds(15)).ConfigureAwait(false)
                    : await _httpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cts.Token)
                        .ConfigureAwait(false);
                using (resp)
                {
                    resp.EnsureSuccessStatusCode();
                    string body = await ReadBodyAsync(resp, cts.Token).ConfigureAwait(false);
                    return JsonConvert.DeserializeObject<T>(body);
                }
            }
            catch (TaskCanceledException)
            {
                return null;
            }
            catch (OperationCanceledException)
            {
                return null;
            }
            catch (HttpRequestException)
            {
                return null;
            }
            catch (JsonException)
            {
                return null;
            }
            catch (Exception)
            {
                return null;
            }

        }
        /// <summary>
        /// A second call returns at once. The flag is set under _proxyLock together with dropping
        /// the proxy client, so ProxyClientFor cannot build a new one afterwards.
        /// </summary>
        public void Dispose()
        {
            if (_disposed) return;
            _httpClient?.Dispose();
            lock (_proxyLock) { _disposed = true; DropProxyClientLocked(); }
        }

        /// <summary>
        /// Targets authorizedUrl when given, otherwise url. It adds no-cache headers, then runs
        /// setup last so request-specific headers are applied on top.
        /// </summary>
        private static HttpRequestMessage BuildGet(string url, Uri authorizedUrl = null,
            Action<HttpRequestMessage> setup = null)
        {
            var request = authorizedUrl == null
                ? new HttpRequestMessage(HttpMethod.Get, url)
                : new HttpRequestMessage(HttpMethod.Get, authorizedUrl);
            // Manual UI/API probe; a cached failure would make connection diagnosis ambiguous.
            request.Headers.CacheControl = new System.Net.Http.Headers.CacheControlHeaderValue { NoCache = true };
            request.Headers.Pragma.ParseAdd("no-cache");
            setup?.Invoke(request);
            return request;
        }
    }
}

/*
 * Keeps signed per-project launcher data current and applies it to the project cards, login
 * blocking and download proxy. Start captures the built-in card values, loads the cached envelope
 * and arms a one-shot timer. RefreshLoopAsync then polls a list of URLs and re-arms the timer with
 * a backoff. Every body, cached or downloaded, passes Verify (RSA signature, then JSON
 * normalisation) and Accept (version check, cache write). Apply then runs on the UI thread,
 * overlays remote values on the captured defaults and raises Changed. A 30-second dispatcher timer
 * re-raises it when a milestone is reached; Evaluate derives one project's block and notice state.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PrineTo.Core;
using PrineTo.Models;
using PrineTo.UI;

namespace PrineTo.Services
{
    /// <summary>Данные о проектах, которые лаунчер получает не обновляясь (рекламные страницы входа, блокировка входа).</summary>
    public static class RemoteProjectInfo
    {
        /// <summary>
        /// Always the first entry returned by Urls unless BuiltinUrlOverride is set; the accepted
        /// payload can add further addresses through ConfigUrls.
        /// </summary>
        public const string BuiltinUrl = "https://velletor.example/api/launcher/v1/info";
        /// <summary>Tests only: replaces BuiltinUrl.</summary>
        internal static string BuiltinUrlOverride { get; set; }
        /// <summary>
        /// Lives in the directory passed to Start and holds the whole signed envelope, so on load
        /// it is verified again just like a network response.
        /// </summary>
        public const string CacheFileName = "project_info.json";

        /// <summary>Как часто читается файл обновления. Ошибка — см. RetryDelays.</summary>
        public static readonly TimeSpan RefreshInterval = TimeSpan.FromMinutes(10);
        /// <summary>Пауза после неудачных загрузок подряд: 20 с, 60 с, 3 мин, дальше — обычный интервал.</summary>
        static readonly TimeSpan[] RetryDelays = {
            TimeSpan.FromSeconds(20),
            TimeSpan.FromSeconds(60),
            TimeSpan.FromMinutes(3),
        };

        /// <summary>Тайм-аут одного запроса.</summary>
        public static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(5);
        /// <summary>Для самого первого запроса сессии — заведомо медленнее обычных. Последующие короче.</summary>
        public static readonly TimeSpan FirstRequestTimeout = TimeSpan.FromSeconds(15);
        /// <summary>
        /// Makes the first DownloadAsync call of the process use FirstRequestTimeout. It is cleared
        /// as soon as the timeout is picked, so even if that first request fails, later requests
        /// use RequestTimeout.
        /// </summary>
        static bool _firstRequest = true;

        /// <summary>Максимум дополнительных адресов после встроенного — встроенный адрес всегда опрашивается первым.</summary>
        const int MaxConfigUrls = 5;

        /// <summary>Тексты по умолчанию со стороны лаунчера — на случай, если в файле их нет.</summary>
        public const string DefaultMaintenanceText = "Проект на обслуживании — вход в игру временно закрыт. Проверка и загрузка клиента работают.";
        /// <summary>
        /// Used by Evaluate when a project is closed and the payload gives no Russian maintenance
        /// text.
        /// </summary>
        public const string DefaultClosedText = "Проект закрыт — вход в игру недоступен.";
        /// <summary>Верхний предел тела ответа. Обычный файл весит несколько килобайт.</summary>
        const int MaxResponseBytes = 1024 * 1024;

        /// <summary>Доверенный ключ проверки подписи. Закрытая часть есть только у владельца проекта.</summary>
        static readonly Dictionary<string, RSAParameters> TrustedKeys = new Dictionary<string, RSAParameters>(StringComparer.Ordinal) {
            ["zalrazo-20261118"] = new RSAParameters {
                Modulus = Convert.FromBase64String(
                    "yCszezWlaOGBC2Wxn5x1/Ps/Er6Ka8XtMJm5/DLPpg1Bb4olTtRt8B24cmIkeIIEOjFfzhoIjlTipWJSmIK10BimrmDmA5MVUr9Ov9vI1SLYUmpbR" +
                    "oOKr80xf279QTanQ+hu6oyar7P4z9h4XMx3bJlXuvhrDBFFQZZKs863epgVxxay3jRbXAylaiJx4H2UFOuaUUqV1PWC36zzLryfLPiAK6ESibEbAdryTnNA" +
                    "LLkqK6qrijnfshW7F2z+B7kvYJHEFExMB17/2/D8RWT1KQ/4u9itov+gWyNybS9GWiSE70F5EjLa1KJNe9V2kCHogmD4mDyR9fsOBtN/Inij+qZQBaYIn+p" +
                    "bU0Hx8FPEXvl/ceeP7CGA6iYCMl1z4dXIEik9WQj9k+SM55XCaHV6DXMg7J92Wczefus6TmIQFL5x6SvrkBndiGVVQSVWsYPRd2bvHqMUcNJFyt0elj" +
                    "c8rpxlVihU+wez0fLQY2KvrztrCLsz+INv8DKnza855Wbd"),
                Exponent = Convert.FromBase64String("AQAB"),
            },
        };

        /// <summary>Tests only: replaces TrustedKeys.</summary>
        internal static Dictionary<string, RSAParameters> TrustedKeysOverride { get; set; }

        /// <summary>
        /// Shared by Verify for both the envelope and the payload: dates are read as UTC, and
        /// unknown properties are ignored so additional payload fields do not break parsing.
        /// </summary>
        static readonly JsonSerializerSettings JsonSettings = new JsonSerializerSettings {
            DateTimeZoneHandling = DateTimeZoneHandling.Utc,
            MissingMemberHandling = MissingMemberHandling.Ignore,
            NullValueHandling = NullValueHandling.Include,
        };
        /// <summary>
        /// Accepts exactly two upper-case Latin letters or EU. Apply trims and upper-cases proxy
        /// countries before matching, so " de" passes as DE while "DEU" is dropped.
        /// </summary>
        static readonly Regex CountryCode = new Regex("^(EU|[A-Z]{2})$", RegexOptions.CultureInvariant);
        /// <summary>
        /// Group 1 captures the port so ProxyAllowed can range-check it. The host is a bracketed
        /// IPv6-style literal or a name starting and ending with a letter or digit. An optional
        /// user:password part is allowed, and only a trailing slash may follow the port.
        /// </summary>
        static readonly Regex ProxyPattern = new Regex(
            "^(?:https?|socks5)://(?:[^\\s:@/?#]+(?::[^\\s@/?#]*)?@)?(?:\\[[0-9A-Fa-f:.]+\\]|[A-Za-z0-9](?:[A-Za-z0-9.-]*[A-Za-z0-9])?):(\\d{1,5})/?$",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        /// <summary>
        /// Guards only _current; the other static fields are read and written without it, from the
        /// timer thread or the UI thread.
        /// </summary>
        static readonly object Gate = new object();
        /// <summary>
        /// Replaced as a whole in Apply, so a reference obtained from Current stays one consistent
        /// payload.
        /// </summary>
        static RemotePayload _current;
        /// <summary>
        /// Set by the first Start call; a non-null value makes later Start calls return early and
        /// gives CachePath a directory.
        /// </summary>
        static string _dataDir;
        /// <summary>
        /// One-shot timer: it is created with an infinite period and re-armed by RefreshLoopAsync
        /// after each attempt, so timer-driven attempts run one after another.
        /// </summary>
        static Timer _refreshTimer;
        /// <summary>
        /// Created only when a WPF Application exists; its ticks run on the UI thread.
        /// </summary>
        static DispatcherTimer _phaseTimer;
        /// <summary>
        /// Holds 0 or 1 and is swapped with Interlocked in RefreshAsync, so a concurrent second
        /// call returns false at once instead of downloading in parallel.
        /// </summary>
        static int _fetching;
        /// <summary>
        /// Comma-joined reached-milestone counts from PhaseSignature; the phase timer compares each
        /// new signature with it to detect a newly reached milestone.
        /// </summary>
        static string _phaseSig = "";
        /// <summary>Число подряд неудачных загрузок.</summary>
        static int _failures;
        /// <summary>
        /// Created lazily by Http and reused for every request.
        /// </summary>
        static HttpClient _http;
        /// <summary>Снимок встроенных значений каждого проекта — то, что программа показывает без
        /// загруженного файла. Поля, которых нет в файле, берутся отсюда.</summary>
        static Dictionary<string, Snapshot> _defaults;

        /// <summary>
        /// Per-project copy of the card values, taken before any remote data is applied.
        /// ApplyProject and ApplyHome fall back to these fields whenever the payload omits or
        /// empties a value, so dropping a field remotely restores the built-in value.
        /// </summary>
        sealed class Snapshot
        {
            /// <summary>
            /// Initialised to empty strings, so a Text fallback from a snapshot that does not set
            /// them yields "" rather than null.
            /// </summary>
            public string Kicker = "", Motto = "", Description = "", CardStatus = "", Hint = "";
            /// <summary>
            /// The lists start empty so a snapshot that does not set them still provides non-null
            /// fallbacks.
            /// </summary>
            public IReadOnlyList<string> Facts = Array.Empty<string>();
            public IReadOnlyList<ProjectHighlight> Highlights = Array.Empty<ProjectHighlight>();
            public IReadOnlyList<ProjectMilestone> Milestones = Array.Empty<ProjectMilestone>();
            /// <summary>
            /// Null when the card has none; CaptureDefaults fills Domain from the site URL host
            /// when the card itself has no domain.
            /// </summary>
            public string SiteUrl, RegisterUrl, ForumUrl, DiscordUrl, StatusUrl, Domain;
        }

        /// <summary>Ключ главной страницы входа.</summary>
        const string HomeKey = "home";

        /// <summary>Последние принятые данные.</summary>
        public static RemotePayload Current { get { lock (Gate) return _current; } }

        /// <summary>
        /// Is 0 until something is accepted. RefreshAsync skips any payload whose version does not
        /// exceed it, and Accept rejects versions below it.
        /// </summary>
        public static long Version { get { return Current?.Version ?? 0; } }

        /// <summary>Данные сменились (перед этим уже вызван ProjectVisuals.RaiseChanged). Вызывается в главном потоке.</summary>
        public static event Action Changed;

        /// <summary>Данные проекта, null если в файле о нём нет (или файла нет вовсе).</summary>
        public static RemoteProjectData For(string projectId)
        {
            // Reads the payload once, so the lookup uses a single payload even if Apply swaps it
            // meanwhile.
            var p = Current;
            // Null both before any data is accepted and for an empty id.
            if (p?.Projects == null || string.IsNullOrEmpty(projectId)) return null;
            RemoteProjectData d;
            return p.Projects.TryGetValue(projectId, out d) ? d : null;
        }

        // ------------------------------------------------------------ жизненный цикл

        public static void Start(string dataDirectory)
        {
            // Once a data directory is set, repeated Start calls do nothing.
            if (_dataDir != null) return;
            _dataDir = dataDirectory;
            // Records the built-in card values before LoadCache can overwrite the cards with
            // cached data.
            CaptureDefaults();
            // Accept runs Apply synchronously, so the cards show the cached version before any
            // network request is made.
            LoadCache();
            // Started after the cache is applied, so its initial signature already reflects the
            // cached milestones.
            StartPhaseTimer();
            // First refresh after one second, with no period; RefreshLoopAsync schedules every
            // following run. The returned task is discarded, so the loop handles its own
            // exceptions.
            _refreshTimer = new Timer(_ => _ = RefreshLoopAsync(),
                null, TimeSpan.FromSeconds(1), Timeout.InfiniteTimeSpan);
        }

        /// <summary>Одна загрузка и планирование следующей: после неудачи — по RetryDelays,
        /// иначе (или если данные уже есть) — через RefreshInterval.</summary>
        static async Task RefreshLoopAsync()
        {
            bool ok;
            try { ok = await RefreshAsync().ConfigureAwait(false); }
            catch (Exception ex) { FileLogger.Error("Данные проектов: обновление", ex); ok = false; }
            // The counter grows only while nothing has been accepted. Success, or any accepted
            // version (Version > 0), resets it to 0, so once data exists the loop waits
            // RefreshInterval even if downloads keep failing.
            _failures = ok || Version > 0 ? 0 : _failures + 1;

            // Failures 1, 2 and 3 map to RetryDelays[0], [1] and [2] (20 s, 60 s, 3 min). Zero
            // failures, or a fourth and later one, fall back to RefreshInterval; for example,
            // failures = 4 waits 10 minutes.
            var wait = _failures > 0 && _failures <= RetryDelays.Length
                ? RetryDelays[_failures - 1] : RefreshInterval;
            // Stop can dispose the timer between the null check and Change; the exception is
            // swallowed and no further run is scheduled.
            try { _refreshTimer?.Change(wait, Timeout.InfiniteTimeSpan); }
            catch (ObjectDisposedException) { }
        }

        /// <summary>
        /// Stops both timers but leaves _dataDir set, so a later Start call returns early without
        /// restarting them.
        /// </summary>
        public static void Stop()
        {
            // A refresh already in flight still finishes; afterwards its Change call finds a null
            // timer or hits the disposed-timer catch.
            try { _refreshTimer?.Dispose(); } catch { }
            _refreshTimer = null;
            _phaseTimer?.Stop();
        }

        /// <summary>
        /// Passes save = false because the file itself is the source. A cache that fails
        /// verification or is older than the current data is only logged.
        /// </summary>
        static void LoadCache()
        {
            var path = CachePath();
            // Nothing is loaded before Start sets a data directory or when no cache file exists.
            if (path == null || !File.Exists(path)) return;
            try
            {
                string err;
                if (!Accept(File.ReadAllText(path, Encoding.UTF8), "кэш", false, out err))
                    FileLogger.Warn("Данные проектов: кэш не принят — " + err);
            }
            catch (Exception ex) { FileLogger.Error("Данные проектов: чтение кэша", ex); }
        }

        // ------------------------------------------------------------ загрузка

        /// <summary>Одновременно идёт только одна загрузка. false — ни один адрес не выдал подписанной версии новее принятой.</summary>
        public static async Task<bool> RefreshAsync(CancellationToken ct = default)
        {
            // Exchange returns the previous value, so only the call that turns 0 into 1 proceeds.
            // Any other call reports false without waiting for the running refresh.
            if (Interlocked.Exchange(ref _fetching, 1) == 1) return false;
            try
            {
                // Addresses are tried in order; the first one that yields a verified, newer and
                // accepted payload ends the search.
                foreach (var url in Urls())
                {
                    var body = await DownloadAsync(url, ct).ConfigureAwait(false);
                    // A null body means the address failed; DownloadAsync has already logged the
                    // reason.
                    if (body == null) continue;
                    string err;
                    // Verified here so the version can be compared without applying anything;
                    // Accept verifies the same body again before using it.
                    var parsed = Verify(body, out err);
                    if (parsed == null) { FileLogger.Warn("Данные проектов: ответ " + url + " не принят — " + err); continue; }

                    // An equal or older version is skipped silently, so an address serving stale
                    // data does not stop the search for a newer one.
                    if (parsed.Version <= Version) continue;
                    if (Accept(body, url, true, out err)) return true;
                    FileLogger.Warn("Данные проектов: ответ " + url + " не принят — " + err);
                }
                // Also the result when every address served only the already accepted version.
                return false;
            }
            catch (Exception ex) { FileLogger.Error("Данные проектов: запрос", ex); return false; }
            finally { Interlocked.Exchange(ref _fetching, 0); }
        }

        /// <summary>
        /// Built from the currently accepted payload, so the ConfigUrls of one version decide where
        /// the next version is looked for. Entries are trimmed and must parse as absolute http or
        /// https URIs. They are stored as AbsoluteUri and deduplicated case-insensitively,
        /// including against the built-in entry.
        /// </summary>
        public static IReadOnlyList<string> Urls()
        {
            var list = new List<string> { BuiltinUrlOverride ?? BuiltinUrl };
            var extra = Current?.ConfigUrls ?? new List<string>();
            foreach (var raw in extra)
            {
                // Checked before each candidate, with the built-in entry already counted, so at
                // most MaxConfigUrls extra addresses are added: once the count reaches 6, the loop
                // stops. Invalid or duplicate entries use no slot.
                if (list.Count > MaxConfigUrls) break;
                Uri uri;
                if (!Uri.TryCreate((raw ?? "").Trim(), UriKind.Absolute, out uri)) continue;
                if (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps) continue;
                if (!list.Any(x => string.Equals(x, uri.AbsoluteUri, StringComparison.OrdinalIgnoreCase)))
                    list.Add(uri.AbsoluteUri);
            }
            return list;
        }

        /// <summary>null — ответа нет: сеть, тайм-аут, статус не 200 или тело длиннее разрешённого.</summary>
        static async Task<string> DownloadAsync(string url, CancellationToken ct)
        {
            try
            {
                var http = Http();
                using (var cts = CancellationTokenSource.CreateLinkedTokenSource(ct))
                {
                    // The linked source combines the caller's token with the per-request timeout,
                    // and that one deadline covers both the headers and the body.
                    cts.CancelAfter(_firstRequest ? FirstRequestTimeout : RequestTimeout);
                    _firstRequest = false;
                    using (var req = new HttpRequestMessage(HttpMethod.Get, url))
                    {
                        // Asks caches along the way not to serve a stored copy without
                        // revalidating it.
                        req.Headers.CacheControl = new System.Net.Http.Headers.CacheControlHeaderValue { NoCache = true };
                        // ResponseHeadersRead allows the status and Content-Length to be checked
                        // before the body is read.
                        using (var resp = await http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, cts.Token).ConfigureAwait(false))
                        using (cts.Token.Register(() => resp.Dispose()))
                        {
                            // Any non-success status is logged with its numeric code and treated
                            // as no answer.
                            if (!resp.IsSuccessStatusCode)
                            {
                                FileLogger.Info($"Данные проектов: {url} → HTTP {(int)resp.StatusCode}");
                                return null;
                            }
                            // A declared length over the limit is rejected early. A missing length
                            // compares as false and passes, leaving the read loop to enforce the
                            // limit.
                            if (resp.Content.Headers.ContentLength > MaxResponseBytes) return null;
                            using (var stream = await resp.Content.ReadAsStreamAsync().ConfigureAwait(false))
                            using (var ms = new MemoryStream())
                            {
                                var buf = new byte[16 * 1024];
                                int n;
                                while ((n = await stream.ReadAsync(buf, 0, buf.Length, cts.Token).ConfigureAwait(false)) > 0)
                                {
                                    ms.Write(buf, 0, n);
                                    // Checked after every chunk, so no more than one 16 KiB buffer
                                    // beyond the limit is held before giving up.
                                    if (ms.Length > MaxResponseBytes) return null;
                                }
                                // Bytes are gathered first and decoded at the end, so a multi-byte
                                // UTF-8 character split across two reads still decodes correctly.
                                return Encoding.UTF8.GetString(ms.ToArray());
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Every exception, including cancellation by the timeout or by the caller, ends
                // here and is logged at info level with only the exception type.
                FileLogger.Info("Данные проектов: " + url + " недоступен (" + ex.GetType().Name + ")");
                return null;
            }
        }

        /// <summary>Свой клиент с коротким общим таймаутом — отдельно от клиента файловых загрузок.</summary>
        internal static HttpClient Http()
        {
            // Created on first use and then kept for the life of the process.
            if (_http != null) return _http;
            // Gzip and deflate responses are decompressed by the handler before DownloadAsync
            // reads them.
            var handler = new HttpClientHandler
            {
                AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate,
            };
            var client = new HttpClient(handler)
            {
                // Немного больше предельного ожидания запроса — сам запрос обрывается раньше.
                Timeout = FirstRequestTimeout + TimeSpan.FromSeconds(1),
            };
            // TryAddWithoutValidation adds the header without the typed product-token parser
            // checking the version text.
            client.DefaultRequestHeaders.TryAddWithoutValidation(
                "User-Agent", "TerraLauncher/" + ConfigService.LAUNCHER_VERSION);
            _http = client;
            return client;
        }

        // ------------------------------------------------------------ конверт и подпись

        public static RemotePayload Verify(string envelopeJson, out string error)
        {
            // Every failure path sets error and returns null; on success error stays null.
            error = null;
            SignedEnvelope envelope;
            try { envelope = JsonConvert.DeserializeObject<SignedEnvelope>(envelopeJson, JsonSettings); }
            catch (Exception ex) { error = "не JSON: " + ex.Message; return null; }
            // A missing envelope, payload or signature fails before any key lookup.
            if (envelope == null || string.IsNullOrEmpty(envelope.Payload) || string.IsNullOrEmpty(envelope.Signature))
            { error = "нет payload или signature"; return null; }

            RSAParameters key;
            // The key id must match exactly (ordinal). The test override replaces the built-in
            // table entirely rather than adding to it.
            if (envelope.KeyId == null || !(TrustedKeysOverride ?? TrustedKeys).TryGetValue(envelope.KeyId, out key))
            { error = "неизвестный ключ подписи «" + envelope.KeyId + "»"; return null; }

            byte[] payload, signature;
            // Both fields are decoded together, so a bad value in either one gives the same error.
            try { payload = Convert.FromBase64String(envelope.Payload); signature = Convert.FromBase64String(envelope.Signature); }
            catch (FormatException) { error = "payload или signature — не base64"; return null; }

            bool ok;
            try
            {
                // PersistKeyInCsp = false keeps the imported public key from being saved in the
                // machine key store.
                using (var rsa = new RSACryptoServiceProvider { PersistKeyInCsp = false })
                {
                    rsa.ImportParameters(key);
                    // Checks a PKCS#1 v1.5 signature over the SHA-256 hash of the raw payload
                    // bytes.
                    ok = rsa.VerifyData(payload, "SHA256", signature);
                }
            }
            catch (CryptographicException ex) { error = "ошибка проверки подписи: " + ex.Message; return null; }
            if (!ok) { error = "подпись неверна"; return null; }

            // Подпись проверена по исходным байтам payload; дальше они разбираются в JObject,
            // нормализуются и только после этого превращаются в DTO.
            try
            {
                // Parsed from the verified bytes only, never from the envelope text.
                var json = JsonConvert.DeserializeObject<JObject>(Encoding.UTF8.GetString(payload), JsonSettings);
                if (json == null) { error = "payload пуст"; return null; }
                Normalize(json);
                var data = json.ToObject<RemotePayload>(JsonSerializer.Create(JsonSettings));
                // Format must be at least 1; otherwise the payload counts as an unknown format.
                if (data == null || data.Format < 1) { error = "неизвестный формат данных"; return null; }
                return data;
            }
            catch (Exception ex) { error = "payload не разобран: " + ex.Message; return null; }
        }

        /// <summary>Пустые projects и пустые links проекта могут прийти JSON-массивом — Dictionary
        /// из массива не десериализуется, поэтому они заменяются пустыми объектами.</summary>
        static void Normalize(JObject json)
        {
            // Example: "projects": [] becomes {}, so the dictionary deserialises as empty instead
            // of throwing. Any array is replaced this way, and its contents are discarded.
            if (json["projects"] is JArray) json["projects"] = new JObject();
            var projects = json["projects"] as JObject;
            if (projects != null)
                foreach (var prop in projects.Properties())
                {
                    var project = prop.Value as JObject;
                    // Each project's links get the same treatment; a project value that is not an
                    // object is left as it is for ToObject to handle.
                    if (project != null && project["links"] is JArray) project["links"] = new JObject();
                }
        }

        /// <summary>Принять и применить. save=false — при чтении своего же кэша: перезаписывать файл не нужно.</summary>
        public static bool Accept(string envelopeJson, string source, bool save, out string error)
        {
            // Verifies even when the caller already has, so Accept works on its own for cache
            // reads and for direct callers.
            var data = Verify(envelopeJson, out error);
            if (data == null) return false;

            // Read once so the error message and both comparisons use the same version.
            var cur = Version;
            if (data.Version < cur) { error = $"версия {data.Version} старше уже принятой {cur}"; return false; }
            // An equal version with data already present counts as success without saving or
            // applying. With no data yet (cur 0, Current null), a version-0 payload is still
            // applied.
            if (data.Version == cur && Current != null) return true; // то же содержимое — файл не трогаем и ничего не применяем

            // The cache keeps the original envelope text, so LoadCache can verify the signature
            // again on the next start.
            if (save) SaveCache(envelopeJson);
            // Waits until Apply has finished on the UI thread, so the log line and return come
            // after the cards are updated.
            RunOnUi(() => Apply(data));
            FileLogger.Info($"Данные проектов: версия {data.Version} ({source}), проектов {data.Projects?.Count ?? 0}");
            return true;
        }

        static void RunOnUi(Action action)
        {
            var dispatcher = Application.Current?.Dispatcher;
            // Without an application dispatcher the action runs on the calling thread; on the UI
            // thread it runs directly instead of going through Invoke.
            if (dispatcher == null || dispatcher.CheckAccess()) { action(); return; }
            // Cancellation from a dispatcher that is shutting down is swallowed, and the data is
            // then not applied.
            try { dispatcher.Invoke(action); } catch (TaskCanceledException) { }
        }

        /// <summary>Главный поток: подменённые значения попадают в ProjectVisual, оттуда — в UI.</summary>
        static void Apply(RemotePayload data)
        {
            // Handles Accept being reached before Start has captured the defaults.
            if (_defaults == null) CaptureDefaults();
            // Published before the cards change, so code reacting to RaiseChanged or Changed reads
            // the new payload through Current.
            lock (Gate) _current = data;

            // A registered project missing from the payload still goes through ApplyProject with
            // null, so all of its fields revert to the defaults.
            foreach (var profile in ProjectRegistry.All)
            {
                var v = ProjectVisuals.For(profile.Id);
                Snapshot def;
                // The home card is skipped here and handled below under HomeKey.
                if (v == ProjectVisuals.Home) continue;
                if (_defaults != null && _defaults.TryGetValue(profile.Id, out def))
                {
                    RemoteProjectData r = null;
                    // TryGetValue leaves r null when the project is absent; the null-conditional
                    // skips the lookup when Projects is null.
                    data.Projects?.TryGetValue(profile.Id, out r);
                    ApplyProject(v, def, r);
                }
            }
            Snapshot home; RemoteProjectData rh = null;
            // The home card only changes if a home snapshot was captured.
            if (_defaults != null && _defaults.TryGetValue(HomeKey, out home))
            {
                data.Projects?.TryGetValue(HomeKey, out rh);
                ApplyHome(ProjectVisuals.Home, home, rh);
            }

            // Прокси для загрузок клиента и страны, для которых он включается.
            var pr = data.Proxy;
            // The proxy URL is passed only when enabled and accepted by ProxyAllowed; otherwise
            // null is configured.
            var url = pr != null && pr.Enabled && ProxyAllowed(pr.Url) ? pr.Url.Trim() : null;
            // Countries are trimmed, upper-cased, filtered by CountryCode and deduplicated. For
            // example, [" de", "DE", "usa", null] becomes ["DE"].
            var countries = (pr?.Countries ?? new List<string>())
                .Select(c => (c ?? "").Trim().ToUpperInvariant())
                .Where(c => CountryCode.IsMatch(c))
                .Distinct().ToArray();
            DownloadProxy.Configure(url, countries);

            _phaseSig = PhaseSignature(DateTime.UtcNow); // новые моменты уже учтены — таймеру не нужно повторно оповещать
            // Cards are notified before Changed, matching the order the event's summary states. A
            // handler exception is logged instead of escaping Apply.
            ProjectVisuals.RaiseChanged();
            try { Changed?.Invoke(); }
            catch (Exception ex) { FileLogger.Error("Данные проектов: обработчик", ex); }
        }

        /// <summary>
        /// Rewrites every field on each Apply, taking the remote value when usable and the snapshot
        /// otherwise, so nothing from an earlier payload survives a newer payload that omits it.
        /// </summary>
        static void ApplyProject(ProjectVisual v, Snapshot def, RemoteProjectData r)
        {
            v.Kicker = Text(r?.Kicker, def.Kicker);
            v.Motto = Text(r?.Motto, def.Motto);
            v.Description = Text(r?.Description, def.Description);
            v.CardStatus = Text(r?.CardStatus, def.CardStatus);
            v.Hint = Text(r?.Hint, def.Hint);

            // Keeps only non-null entries with Russian text. If none remain, the built-in list is
            // used whole, so remote facts replace the defaults rather than extending them.
            var facts = (r?.Facts ?? new List<RemoteText>()).Where(f => f != null && f.RuText.Length > 0).ToList();
            foreach (var f in facts) Translate(f);
            v.Facts = facts.Count > 0 ? facts.Select(f => f.RuText).ToArray() : def.Facts;

            // A highlight needs a title with Russian text; a missing body becomes an empty string.
            var hl = (r?.Highlights ?? new List<RemoteHighlight>()).Where(h => h?.Title != null && h.Title.RuText.Length > 0).ToList();
            foreach (var h in hl) { Translate(h.Title); Translate(h.Text); }
            v.Highlights = hl.Count > 0 ? hl.Select(h => new ProjectHighlight(h.Title.RuText, h.Text?.RuText ?? "")).ToArray() : def.Highlights;

            // Milestones whose At is DateTime.MinValue, such as a missing date, are dropped before
            // sorting by time.
            var ms = (r?.Milestones ?? new List<RemoteMilestone>()).Where(m => m != null && m.At > DateTime.MinValue).ToList();
            foreach (var m in ms) { Translate(m.Label); Translate(m.Status); Translate(m.Hint); }
            // Заголовок и текст даты берутся у встроенного момента с тем же временем (с точностью до минуты).
            v.Milestones = ms.Count > 0 ? ms.OrderBy(m => m.At).Select(m => {
                    // Normalised to a UTC-kind value, so matching against the built-in milestones
                    // and comparisons with utcNow use the same clock.
                    var utc = DateTime.SpecifyKind(m.At.ToUniversalTime(), DateTimeKind.Utc);
                    // Matches within less than one minute either way: remote 18:00:30 pairs with
                    // built-in 18:00:00, but 18:01:00 does not. Without a match, Title and
                    // DateText stay null.
                    var prev = def.Milestones.FirstOrDefault(d => Math.Abs((d.Utc - utc).TotalMinutes) < 1);
                    return new ProjectMilestone(utc, m.Label?.RuText ?? "") {
                        CardStatus = m.Status?.RuText ?? "", Hint = m.Hint?.RuText ?? "",
                        Title = prev?.Title, DateText = prev?.DateText,
                    };
                }).ToArray()
                : def.Milestones;

            // A remote domain replaces the card's domain and also becomes the only host the http
            // links below may use.
            var domain = !string.IsNullOrWhiteSpace(r?.Domain) ? r.Domain.Trim() : def.Domain;
            v.Domain = domain;
            v.SiteUrl = Link(r, "site", domain, def.SiteUrl);
            v.RegisterUrl = Link(r, "register", domain, def.RegisterUrl);
            v.ForumUrl = Link(r, "forum", domain, def.ForumUrl);
            v.DiscordUrl = Link(r, "discord", domain, def.DiscordUrl);
            // The status URL only has to be absolute http or https; unlike button links, it has no
            // domain restriction.
            v.StatusUrl = HttpUrl(r?.StatusUrl) ?? def.StatusUrl;

            // Maintenance and notice texts are not stored on the card. Only their English versions
            // are registered, keyed by Russian, for the texts Evaluate shows.
            Translate(r?.Maintenance?.Ru, r?.Maintenance?.En);
            Translate(r?.Notice?.Ru, r?.Notice?.En);
        }

        /// <summary>
        /// The home card takes only texts, domain and links; status, hint, facts, highlights and
        /// milestones stay untouched.
        /// </summary>
        static void ApplyHome(ProjectVisual v, Snapshot def, RemoteProjectData r)
        {
            v.Kicker = Text(r?.Kicker, def.Kicker);
            v.Motto = Text(r?.Motto, def.Motto);
            v.Description = Text(r?.Description, def.Description);
            var d = !string.IsNullOrWhiteSpace(r?.Domain) ? r.Domain.Trim() : def.Domain;
            v.Domain = d;
            v.SiteUrl = Link(r, "site", d, def.SiteUrl);
            v.RegisterUrl = Link(r, "register", d, def.RegisterUrl);
            v.ForumUrl = Link(r, "forum", d, def.ForumUrl);
            v.DiscordUrl = Link(r, "discord", d, def.DiscordUrl);
        }

        static string Text(RemoteText t, string fallback)
        {
            // A null text or an empty Russian version returns the fallback; otherwise the English
            // pair is registered first and RuText is returned.
            if (t == null || t.RuText.Length == 0) return fallback;
            Translate(t);
            return t.RuText;
        }

        /// <summary>Английский вариант текста регистрируется в словаре локализации под русским текстом как ключом.</summary>
        static void Translate(RemoteText t)
        {
            if (t != null) Translate(t.Ru, t.En);
        }

        static void Translate(string ru, string en)
        {
            // The trimmed Russian text is the key and the trimmed English text is the value.
            ru = (ru ?? "").Trim(); en = (en ?? "").Trim();
            // A pair missing either language is skipped; a later pair with the same Russian text
            // overwrites the earlier English one.
            if (ru.Length == 0 || en.Length == 0) return;

            // Loc.Runtime is used as its own lock, so other code that locks it is serialised with
            // these writes.
            lock (Loc.Runtime) Loc.Runtime[ru] = en;
        }

        /// <summary>Ссылка из файла, если она проходит LinkAllowed, иначе — встроенная.</summary>
        static string Link(RemoteProjectData r, string name, string domain, string fallback)
        {
            string u;
            // A link that is present but rejected falls back to the built-in URL instead of
            // removing it.
            if (r?.Links != null && r.Links.TryGetValue(name, out u) && LinkAllowed(u, domain))
                return u.Trim();
            return fallback;
        }

        static string HttpUrl(string url)
        {
            Uri u;
            if (string.IsNullOrWhiteSpace(url) || !Uri.TryCreate(url.Trim(), UriKind.Absolute, out u)) return null;
            // Returns the canonical AbsoluteUri form rather than the input text.
            return u.Scheme == Uri.UriSchemeHttp || u.Scheme == Uri.UriSchemeHttps ? u.AbsoluteUri : null;
        }

        /// <summary>Ссылка кнопки: абсолютная, без учётных данных, https — на любой хост,
        /// http — только на домен проекта или его поддомены.</summary>
        public static bool LinkAllowed(string url, string domain)
        {
            Uri u;
            if (string.IsNullOrWhiteSpace(url) || !Uri.TryCreate(url.Trim(), UriKind.Absolute, out u)) return false;
            // URLs carrying user:password or lacking a host are rejected under every scheme.
            if (!string.IsNullOrEmpty(u.UserInfo) || string.IsNullOrEmpty(u.Host)) return false;
            if (u.Scheme == Uri.UriSchemeHttps) return true;
            if (u.Scheme != Uri.UriSchemeHttp || string.IsNullOrWhiteSpace(domain)) return false;
            var host = u.Host.ToLowerInvariant();
            var d = domain.Trim().ToLowerInvariant();
            return host == d || host.EndsWith("." + d, StringComparison.Ordinal);
        }

        /// <summary>Адрес прокси: http, https или socks5, хост и порт в диапазоне 1–65535.</summary>
        public static bool ProxyAllowed(string url)
        {
            if (string.IsNullOrWhiteSpace(url)) return false;
            var m = ProxyPattern.Match(url.Trim());
            int port;
            // The pattern allows up to five digits, so 0 or 70000 match but fail here; five digits
            // cannot overflow int.TryParse.
            return m.Success && int.TryParse(m.Groups[1].Value, out port) && port >= 1 && port <= 65535;
        }

        // ------------------------------------------------------------ вычисляемые значения

        /// <summary>Состояние проекта: блокировка входа, объявление, адрес статуса. Главный поток.</summary>
        public static ProjectRemoteView Evaluate(string projectId, DateTime utcNow)
        {
            var v = new ProjectRemoteView();
            // A fresh default view is returned for an empty id and for the home card.
            if (string.IsNullOrEmpty(projectId)) return v;
            var card = ProjectVisuals.For(projectId);
            if (card == ProjectVisuals.Home) return v;

            // Taken from the card, so it reflects the applied payload or the built-in status URL.
            v.StatusUrl = card.StatusUrl ?? "";

            var d = For(projectId);
            // Missing data or status means open. Status is trimmed and lower-cased, so "Closed "
            // becomes closed while an unknown value such as "paused" becomes open.
            var status = (d?.Status ?? "open").Trim().ToLowerInvariant();
            v.Status = status == "maintenance" || status == "closed" ? status : "open";
            if (v.Status == "closed")
            {
                v.PlayBlocked = true;
                // Closed always blocks and ignores Until; its text reuses the maintenance Russian
                // text when one is given.
                v.BlockText = NonEmpty(d?.Maintenance?.Ru, DefaultClosedText);
            }
            else if (v.Status == "maintenance")
            {
                var until = d?.Maintenance?.Until;
                // Maintenance blocks until Until, or indefinitely without it. Example: with Until
                // at 12:00 UTC, 11:59 blocks, while 12:00 exactly does not.
                v.PlayBlocked = !until.HasValue || until.Value.ToUniversalTime() > utcNow;
                v.BlockText = NonEmpty(d?.Maintenance?.Ru, DefaultMaintenanceText);
                // The end time is reported even after it has passed, when PlayBlocked is already
                // false.
                v.BlockUntilUtc = until.HasValue ? until.Value.ToUniversalTime() : (DateTime?)null;
            }

            // Объявление показывается, пока не истёк его срок.
            var notice = d?.Notice;
            // A notice needs non-blank Russian text and either no Until or one still in the
            // future.
            if (notice != null && !string.IsNullOrWhiteSpace(notice.Ru) && (!notice.Until.HasValue || notice.Until.Value.ToUniversalTime() > utcNow))
            {
                v.NoticeText = notice.Ru.Trim();
                // Any level other than "warn" (case-insensitive) is shown as info.
                v.NoticeLevel = string.Equals(notice.Level, "warn", StringComparison.OrdinalIgnoreCase) ? "warn" : "info";
            }
            else
            {
                // Без объявления — подсказка текущего момента проекта.
                var phase = card.HintAt(utcNow);
                // The phase hint replaces the notice only when the card returns a non-empty hint
                // for that moment.
                if (phase.Length > 0) { v.NoticeText = phase; v.NoticeLevel = "info"; }
            }

            return v;
        }

        static string NonEmpty(string s, string fallback)
            => string.IsNullOrWhiteSpace(s) ? fallback : s.Trim();

        // ------------------------------------------------------------ моменты сами по себе

        static void StartPhaseTimer()
        {
            // Without a WPF application no phase timer is created, and milestone changes are
            // picked up only by the next Apply.
            if (Application.Current?.Dispatcher == null) return;
            // Текущее состояние запоминается сразу, чтобы первый тик не оповещал без причины.
            _phaseSig = PhaseSignature(DateTime.UtcNow);
            // Checked every 30 seconds, so a newly reached milestone is noticed within about half
            // a minute.
            _phaseTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(30) };
            _phaseTimer.Tick += (_, __) => {
                var sig = PhaseSignature(DateTime.UtcNow);
                // An unchanged signature skips notifications, so ticks between milestones cost
                // only the signature computation.
                if (sig == _phaseSig) return;
                _phaseSig = sig;
                ProjectVisuals.RaiseChanged();
                try { Changed?.Invoke(); }
                catch (Exception ex) { FileLogger.Error("Данные проектов: обработчик", ex); }
            };
            _phaseTimer.Start();
        }

        /// <summary>Число достигнутых моментов по каждому проекту — меняется, только когда наступает очередной момент.</summary>
        static string PhaseSignature(DateTime utcNow)
            => string.Join(",", ProjectRegistry.All.Select(p => ProjectVisuals.For(p.Id).ReachedMilestones(utcNow)));

        /// <summary>
        /// Runs once. It must read the cards before any remote data is applied, because only then
        /// do they hold the built-in values. Ids are compared case-insensitively.
        /// </summary>
        static void CaptureDefaults()
        {
            if (_defaults != null) return;
            var d = new Dictionary<string, Snapshot>(StringComparer.OrdinalIgnoreCase);
            foreach (var p in ProjectRegistry.All)
            {
                var v = ProjectVisuals.For(p.Id);
                if (v == ProjectVisuals.Home) continue;
                // The snapshot's CardStatus comes from BaseCardStatus, not from the displayed
                // CardStatus.
                d[p.Id] = new Snapshot {
                    Kicker = v.Kicker, Motto = v.Motto, Description = v.Description,
                    CardStatus = v.BaseCardStatus, Hint = v.Hint,
                    Facts = v.Facts, Highlights = v.Highlights, Milestones = v.Milestones,
                    SiteUrl = v.SiteUrl, RegisterUrl = v.RegisterUrl, ForumUrl = v.ForumUrl, DiscordUrl = v.DiscordUrl,
                    StatusUrl = v.StatusUrl, Domain = v.Domain ?? HostOf(v.SiteUrl),
                };
            }
            var home = ProjectVisuals.Home;
            d[HomeKey] = new Snapshot {
                Kicker = home.Kicker, Motto = home.Motto, Description = home.Description,
                SiteUrl = home.SiteUrl, RegisterUrl = home.RegisterUrl, ForumUrl = home.ForumUrl, DiscordUrl = home.DiscordUrl,
                Domain = home.Domain ?? HostOf(home.SiteUrl),
            };
            _defaults = d;
        }

        /// <summary>
        /// A null or relative URL returns null and leaves the domain unset, and LinkAllowed then
        /// refuses http links for that card.
        /// </summary>
        static string HostOf(string url)
        {
            Uri u;
            return Uri.TryCreate(url ?? "", UriKind.Absolute, out u) ? u.Host : null;
        }

        // ------------------------------------------------------------ кэш

        static string CachePath()
            => _dataDir != null ? Path.Combine(_dataDir, CacheFileName) : null;

        /// <summary>
        /// Writes a temporary file first and then swaps it in, so an interrupted write leaves the
        /// previous cache intact.
        /// </summary>
        static void SaveCache(string body)
        {
            var path = CachePath();
            // Nothing is written before Start has set a data directory.
            if (path == null) return;
            try
            {
                // Creates the data directory on the first save if it is missing.
                Directory.CreateDirectory(_dataDir);
                var tmp = path + ".tmp";
                // UTF-8 without a byte order mark; LoadCache reads it back as UTF-8.
                File.WriteAllText(tmp, body, new UTF8Encoding(false));
                // File.Replace needs an existing destination, so the first save uses Move instead;
                // the null backup name means no backup copy is kept.
                if (File.Exists(path)) File.Replace(tmp, path, null);
                else File.Move(tmp, path);
            }
            catch (Exception ex) { FileLogger.Error("Данные проектов: запись кэша", ex); }
        }

    }
}

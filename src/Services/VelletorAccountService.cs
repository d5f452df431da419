/*
 * Signs a desktop launcher into a web account through a device-pairing flow with a PKCE verifier,
 * keeps the resulting bearer session in memory and in the session store, and uses it for account,
 * project, avatar and file-delivery calls. Each call goes through RequestAsync, which adds the
 * bearer token, caps the response size, retries some calls once and parses the body as a JSON
 * object. RequireSuccess turns non-2xx results into user-facing VelletorLoginException messages.
 * Session changes go through SetCurrent, which raises Changed. Three semaphores keep logins,
 * eligibility checks with logout, and delivery-grant refreshes from overlapping.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace PrineTo.Services
{
    public sealed class VelletorAccountService : IDisposable
    {
        public static readonly Uri PublicOrigin = new Uri("https://portal.example/");
        /// <summary>
        /// API base; the constructor allows only a bare scheme-and-authority URI, and ValidSession
        /// compares its AbsoluteUri with each session's Issuer.
        /// </summary>
        private readonly Uri _origin;
        /// <summary>
        /// Owns its handler (disposeHandler is true), so Dispose releases both.
        /// </summary>
        private readonly HttpClient _http;
        private readonly ILauncherSessionStore _store;
        /// <summary>
        /// Lets only one pairing flow poll at a time.
        /// </summary>
        private readonly SemaphoreSlim _loginGate = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Shared by CheckArenaAccessAsync and LogoutAsync, so a restore and a logout never
        /// interleave.
        /// </summary>
        private readonly SemaphoreSlim _eligibilityGate = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Serializes reads and refreshes of _arenaDelivery.
        /// </summary>
        private readonly SemaphoreSlim _arenaDeliveryGate = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Cached delivery grant, reused only while it belongs to the current access token and
        /// before its RenewAt tick.
        /// </summary>
        private ArenaDeliveryGrant _arenaDelivery;
        private LauncherAccountSession _current;
        public LauncherAccountSession Current { get { return _current; } }
        public bool HasValidSession { get { return ValidSession(_current); } }
        public event Action Changed;

        public VelletorAccountService(Uri origin, ILauncherSessionStore store, HttpMessageHandler handler = null)
        {
            // Accepts HTTPS, or plain HTTP only on a loopback host; the URI must have no user
            // info, query or fragment, and its path must be exactly "/".
            if (!origin.IsAbsoluteUri || (origin.Scheme != Uri.UriSchemeHttps && (!origin.IsLoopback || origin.Scheme != Uri.UriSchemeHttp)) || origin.UserInfo.Length != 0 || origin.AbsolutePath != "/" || origin.Query.Length != 0 || origin.Fragment.Length != 0) throw new ArgumentException("A secure Velletor origin is required", "origin");
            _origin = origin; _store = store;
            // With auto-redirect off, a 3xx response reaches RequireSuccess and fails instead of
            // being followed.
            _http = handler == null ? new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }, true) : new HttpClient(handler, true);
            _http.Timeout = TimeSpan.FromSeconds(15);
            _http.DefaultRequestHeaders.UserAgent.ParseAdd("ZalraZo/2.0");
        }
        public static string CreateVerifier()
        {
            // 48 random bytes encode to exactly 64 Base64 characters with no padding, so the
            // verifier is 64 URL-safe characters.
            byte[] bytes = new byte[48];
            using (var random = RandomNumberGenerator.Create()) random.GetBytes(bytes);
            return Base64Url(bytes);
        }
        public static string PkceChallenge(string verifier)
        {
            // S256 challenge: SHA-256 of the ASCII verifier, Base64url-encoded; 32 hash bytes give
            // 43 characters once the single '=' is trimmed.
            using (var sha = SHA256.Create()) return Base64Url(sha.ComputeHash(Encoding.ASCII.GetBytes(verifier)));
        }
        private static string Base64Url(byte[] bytes) { return Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_'); }
        public static bool IsTrustedVerificationUri(Uri origin, string value)
        {
            Uri uri; if (!Uri.TryCreate(value, UriKind.Absolute, out uri)) return false;
            // The scheme and authority must match the origin, and the path must be one of the two
            // localized authorize pages; a query string is allowed, a fragment is not.
            return uri.Scheme == origin.Scheme && uri.Authority.Equals(origin.Authority, StringComparison.OrdinalIgnoreCase) && uri.UserInfo.Length == 0 && uri.Fragment.Length == 0 && (uri.AbsolutePath == "/ru/launcher/authorize" || uri.AbsolutePath == "/en/launcher/authorize");
        }
        public async Task<bool> RestoreAsync(CancellationToken ct)
        {
            // Prefers the in-memory session and reads the store only when none is held.
            LauncherAccountSession cached = _current ?? _store.Load();
            // An invalid or expired cached session is removed from the store and cleared, so the
            // next call does not keep trying a dead token.
            if (!ValidSession(cached)) { if (cached != null) _store.Clear(cached.AccessToken); SetCurrent(null); return false; }
            var response = await RequestAsync(HttpMethod.Get, "device", null, cached.AccessToken, ct).ConfigureAwait(false);
            // Only 401 counts as a revoked token; any other failure throws and leaves the stored
            // session in place.
            if (response.Status == HttpStatusCode.Unauthorized) { _store.Clear(cached.AccessToken); SetCurrent(null); return false; }
            RequireSuccess(response);
            // Refreshes the name, game login and Arena flags in place; ReadAccount throws if the
            // server reports a different account id.
            ReadAccount(response.Body, cached); SetCurrent(cached); return true;
        }
        public async Task<LauncherAccountSession> LoginAsync(Action<LauncherLoginPrompt> showConfirmation, string locale, CancellationToken ct)
        {
            await _loginGate.WaitAsync(ct).ConfigureAwait(false);
            try
            {
                string verifier = CreateVerifier();
                // Any locale other than "en" is sent as "ru"; the server gets only the challenge,
                // and the verifier stays local until the token exchange.
                var pair = await RequestAsync(HttpMethod.Post, "pairings", new { code_challenge = PkceChallenge(verifier), code_challenge_method = "S256", device_name = Environment.MachineName, locale = locale == "en" ? "en" : "ru" }, null, ct).ConfigureAwait(false);
                RequireSuccess(pair);
                string id = (string)pair.Body["pairing_id"] ?? "";
                string code = (string)pair.Body["device_code"] ?? "";
                string userCode = (string)pair.Body["user_code"] ?? "";
                string verificationUrl = (string)pair.Body["verification_uri"] ?? "";
                int expiresIn = (int?)pair.Body["expires_in"] ?? 0;
                // The server may omit interval; the 3-second default is then clamped like any
                // other value.
                int interval = (int?)pair.Body["interval"] ?? 3;
                Guid parsedId;
                // Rejects the whole pairing unless the id is a GUID, the device code is 64
                // alphanumerics, the user code is 12, the lifetime is 1 to 600 seconds and the
                // verification page is on this origin.
                if (!Guid.TryParse(id, out parsedId) || !Regex.IsMatch(code, "^[A-Za-z0-9]{64}\\z") || !Regex.IsMatch(userCode, "^[A-Za-z0-9]{12}\\z") || expiresIn < 1 || expiresIn > 600 || !IsTrustedVerificationUri(_origin, verificationUrl)) throw new VelletorLoginException("Неверный ответ сайта Velletor.");
                // Called synchronously before polling starts, so the caller can show the code and
                // open the page.
                showConfirmation(new LauncherLoginPrompt { VerificationUri = new Uri(verificationUrl), UserCode = userCode });
                // The deadline starts after the confirmation callback returns, so time spent in
                // that callback does not count against expiresIn.
                DateTime deadline = DateTime.UtcNow.AddSeconds(expiresIn);
                while (DateTime.UtcNow < deadline)
                {
                    // The wait is clamped to 1 to 10 seconds: an interval of 0 waits 1 second, and
                    // an interval of 30 waits 10.
                    await Task.Delay(TimeSpan.FromSeconds(Math.Max(1, Math.Min(10, interval))), ct).ConfigureAwait(false);
                    var token = await RequestAsync(HttpMethod.Post, "token", new { pairing_id = id, device_code = code, code_verifier = verifier }, null, ct).ConfigureAwait(false);
                    // 202 with authorization_pending means the user has not confirmed yet; any
                    // other status goes through RequireSuccess, so 403 or 410 from the server end
                    // the loop.
                    if (token.Status == HttpStatusCode.Accepted && (string)token.Body["status"] == "authorization_pending") continue;
                    RequireSuccess(token);
                    string access = (string)token.Body["access_token"] ?? "";
                    int expiresInSeconds = (int?)token.Body["expires_in"] ?? 0;
                    // The token must be 64 alphanumerics of type Bearer, and its lifetime must be
                    // 1 second to 7 days (604800 seconds).
                    if (!Regex.IsMatch(access, "^[A-Za-z0-9]{64}\\z") || (string)token.Body["token_type"] != "Bearer" || expiresInSeconds < 1 || expiresInSeconds > 604800) throw new VelletorLoginException("Неверный ответ сайта Velletor.");
                    var session = new LauncherAccountSession { Issuer = _origin.AbsoluteUri, AccessToken = access, ExpiresUtc = DateTime.UtcNow.AddSeconds(expiresInSeconds) };
                    ReadAccount(token.Body, session);
                    // The session is persisted before it becomes current, so Changed handlers can
                    // already find it in the store.
                    _store.Save(session); SetCurrent(session); return session;
                }
                // Reached when expiresIn elapses with every poll still pending.
                throw new VelletorLoginException("Срок подтверждения истёк. Начните вход заново.");
            }
            finally { _loginGate.Release(); }
        }
        public async Task<string> PrepareProjectAsync(string project, CancellationToken ct)
        {
            // Only these two project names can reach the URL path.
            if (project != "elvezo" && project != "arena") throw new ArgumentException("Unknown project", "project");
            LauncherAccountSession session = _current;
            if (!ValidSession(session))
            {
                if (session != null) { _store.Clear(session.AccessToken); SetCurrent(null); }
                throw new VelletorLoginException("Войдите в аккаунт Velletor.");
            }
            var response = await RequestAsync(HttpMethod.Post, "projects/" + project + "/prepare", new { }, session.AccessToken, ct).ConfigureAwait(false);
            // A 401 signs the user out locally before the error is thrown.
            if (response.Status == HttpStatusCode.Unauthorized) { _store.Clear(session.AccessToken); SetCurrent(null); throw new VelletorLoginException("Войдите в аккаунт Velletor заново."); }
            RequireSuccess(response);
            string gameLogin = (string)response.Body["game_login"] ?? "";
            // The server must echo the project, report ready as true and return the same game
            // login the session holds; otherwise the caller is asked to sign in again.
            if (!ValidGameLogin(gameLogin) || gameLogin != session.GameLogin || (string)response.Body["project"] != project || (bool?)response.Body["ready"] != true) throw new VelletorLoginException("Игровой аккаунт ещё не готов. Повторите вход.");
            return gameLogin;
        }
        public async Task<bool> CheckArenaAccessAsync(CancellationToken ct)
        {
            // Links the caller's token with a 5-second cap that covers the gate wait and the
            // restore request.
            using (var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct))
            {
                deadline.CancelAfter(TimeSpan.FromSeconds(5));
                // Tracks whether the gate was acquired, so the finally block never releases a
                // semaphore this call did not take.
                bool entered = false;
                try
                {
                    await _eligibilityGate.WaitAsync(deadline.Token).ConfigureAwait(false);
                    entered = true;
                    if (!await RestoreAsync(deadline.Token).ConfigureAwait(false)) return false;
                    var account = _current; return account != null && account.ArenaAllowed;
                }
                catch (Exception)
                {
                    var account = _current;
                    if (account != null)
                    {
                        account.ArenaAllowed = false;
                        account.ArenaAccessReason = "unavailable";
                        // MinValue marks the flag as never confirmed; Changed is raised directly
                        // because the session object itself stays current.
                        account.ArenaCheckedUtc = DateTime.MinValue;
                        var changed = Changed;
                        if (changed != null) changed();
                    }
                    return false;
                }
                finally { if (entered) _eligibilityGate.Release(); }
            }
        }
        /// <summary>Tests: the Arena files origin accepted in place of http://203.0.113.30/.</summary>
        internal static Uri ArenaFilesOriginOverride { get; set; }

        /// <summary>Tests: the delivery origin used in place of https://arena-files.portal.example/.</summary>
        internal static string ArenaDeliveryOriginOverride { get; set; }

        internal async Task<Uri> AuthorizeArenaDownloadAsync(Uri logicalUrl, CancellationToken ct)
        {
            Uri filesOrigin = ArenaFilesOriginOverride ?? new Uri("http://203.0.113.30/");
            // The logical URL must sit on the files origin with the same scheme, host and port,
            // and its path must be /manifest.txt or under /files/; query, fragment and user info
            // are refused.
            if (!logicalUrl.IsAbsoluteUri || logicalUrl.Scheme != filesOrigin.Scheme || logicalUrl.Host != filesOrigin.Host || logicalUrl.Port != filesOrigin.Port || logicalUrl.UserInfo.Length != 0 || logicalUrl.Query.Length != 0 || logicalUrl.Fragment.Length != 0 || (logicalUrl.AbsolutePath != "/manifest.txt" && !logicalUrl.AbsolutePath.StartsWith("/files/", StringComparison.Ordinal))) throw new VelletorLoginException("Недопустимый адрес файлов Arena Copium.");
            await _arenaDeliveryGate.WaitAsync(ct).ConfigureAwait(false);
            try
            {
                LauncherAccountSession account = _current;
                if (!ValidSession(account) || !account.ArenaAllowed) throw new VelletorLoginException("Arena Copium: требуется действующий допуск тестера.");
                // A new grant is fetched when none exists, the access token has changed or the
                // renew tick has passed.
                if (_arenaDelivery == null || _arenaDelivery.AccessToken != account.AccessToken || Stopwatch.GetTimestamp() >= _arenaDelivery.RenewAt)
                {
                    // Taken before the request, so the renewal time counts network latency against
                    // the grant's lifetime.
                    long requestedAt = Stopwatch.GetTimestamp();
                    var response = await RequestAsync(HttpMethod.Get, "projects/arena/delivery?cdn=production", null, account.AccessToken, ct).ConfigureAwait(false);
                    RequireSuccess(response);
                    string prefix = (string)response.Body["prefix"] ?? "";
                    string token = (string)response.Body["token"] ?? "";
                    long expires = (long?)response.Body["expires"] ?? 0;
                    int expiresIn = (int?)response.Body["expires_in"] ?? 0;
                    // The prefix must be /qa/, 16 lowercase hex digits and a slash, and the token
                    // must be HS256- plus 43 Base64url characters; the lifetime must be 30 to 90
                    // seconds.
                    if (!Regex.IsMatch(prefix, "^/qa/[a-f0-9]{16}/\\z") || !Regex.IsMatch(token, "^HS256-[A-Za-z0-9_-]{43}\\z") || expiresIn < 30 || expiresIn > 90 || expires <= 0) throw new VelletorLoginException("Неверный ответ раздачи Arena Copium.");
                    // RenewAt is expiresIn minus 25 seconds in Stopwatch ticks: with expires_in of
                    // 60, the grant is renewed 35 seconds after requestedAt, and with 30, after 5
                    // seconds.
                    _arenaDelivery = new ArenaDeliveryGrant { AccessToken = account.AccessToken, Base = (ArenaDeliveryOriginOverride ?? "https://arena-files.portal.example/") + "bcdn_token=" + token + "&expires=" + expires.ToString(CultureInfo.InvariantCulture) + "&token_path=" + Uri.EscapeDataString(prefix) + prefix, RenewAt = requestedAt + Stopwatch.Frequency * (expiresIn - 25) };
                }
                LauncherAccountSession current = _current;
                // The session is checked again after the await, since a logout or restore may have
                // replaced it while the grant was being fetched.
                if (!ValidSession(current) || !current.ArenaAllowed || current.AccessToken != account.AccessToken) throw new VelletorLoginException("Arena Copium: требуется действующий допуск тестера.");
                // Drops the logical path's leading slash before appending it to the grant base, so
                // /files/a.bin adds files/a.bin.
                return new Uri(_arenaDelivery.Base + logicalUrl.AbsolutePath.Substring(1));
            }
            finally { _arenaDeliveryGate.Release(); }
        }
        /// <summary>
        /// Does not call RequireSuccess: a non-200 status, a version that differs from the one
        /// requested, or a non-string png field all yield null; transport errors from RequestAsync
        /// still propagate.
        /// </summary>
        internal async Task<byte[]> GetAvatarAsync(LauncherAccountSession session, string version, CancellationToken ct)
        {
            var response = await RequestAsync(HttpMethod.Get, "device/avatar", null, session.AccessToken, ct).ConfigureAwait(false);
            JToken versionToken = response.Body["version"];
            JToken pngToken = response.Body["png"];
            if (response.Status != HttpStatusCode.OK || versionToken == null || versionToken.Type != JTokenType.String || (string)versionToken != version || pngToken == null || pngToken.Type != JTokenType.String) return null;
            // Accepts the data only if it is at least 24 bytes and starts with the PNG signature
            // bytes 0x89 'P' 'N' 'G'; bad Base64 also yields null.
            try { var png = Convert.FromBase64String((string)response.Body["png"]); return png.Length >= 24 && png[0] == 0x89 && png[1] == 0x50 && png[2] == 0x4E && png[3] == 0x47 ? png : null; }
            catch (FormatException) { return null; }
        }
        public async Task LogoutAsync(CancellationToken ct)
        {
            await _eligibilityGate.WaitAsync(ct).ConfigureAwait(false);
            try
            {
                // Local state is cleared first, so the user is signed out even if the server call
                // that follows fails or is cancelled.
                var current = _current; _store.Clear(current == null ? null : current.AccessToken); SetCurrent(null);
                if (current != null)
                { var response = await RequestAsync(HttpMethod.Post, "device/logout", new { }, current.AccessToken, ct).ConfigureAwait(false); if (response.Status != HttpStatusCode.Unauthorized) RequireSuccess(response); }
            }
            finally { _eligibilityGate.Release(); }
        }
        /// <summary>
        /// A session is usable only if it comes from this origin, has not expired, holds a
        /// 64-character alphanumeric token, a positive account id and a valid game login.
        /// </summary>
        private bool ValidSession(LauncherAccountSession s) { return s != null && s.Issuer == _origin.AbsoluteUri && s.ExpiresUtc > DateTime.UtcNow && Regex.IsMatch(s.AccessToken, "^[A-Za-z0-9]{64}\\z") && s.AccountId > 0 && ValidGameLogin(s.GameLogin); }
        /// <summary>
        /// Game logins are 1 to 32 characters of letters, digits, underscore, at sign, dot or
        /// hyphen.
        /// </summary>
        private static bool ValidGameLogin(string value) { return Regex.IsMatch(value, "^[A-Za-z0-9_@.\\-]{1,32}\\z"); }
        private static void ReadAccount(JObject response, LauncherAccountSession session)
        {
            var account = response["account"] as JObject;
            long id = (long?)(account == null ? null : account["id"]) ?? 0; string name = (string)(account == null ? null : account["name"]) ?? ""; string login = (string)(account == null ? null : account["game_login"]) ?? "";
            // A missing account object leaves id at 0, so it fails here rather than with a null
            // reference.
            if (id <= 0 || name.Length == 0 || name.Length > 255 || !ValidGameLogin(login)) throw new VelletorLoginException("Неверный ответ сайта Velletor.");
            // AccountId 0 means a new session; a non-zero id must match, which stops a restored
            // token from switching accounts silently.
            if (session.AccountId != 0 && session.AccountId != id) throw new VelletorLoginException("Аккаунт Velletor изменился. Войдите заново.");
            session.AccountId = id; session.Name = name; session.GameLogin = login;
            // Only a string value is read; a value that is not 64 lowercase hex digits is stored
            // as an empty string.
            string avatarVersion = (string)(account == null || account["avatar_version"] == null || account["avatar_version"].Type != JTokenType.String ? null : account["avatar_version"]) ?? "";
            session.AvatarVersion = Regex.IsMatch(avatarVersion, "\\A[a-f0-9]{64}\\z") ? avatarVersion : "";
            session.ArenaAllowed = (bool?)(account == null ? null : account["arena_allowed"]) ?? false;
            // The reason is empty when access is allowed; when it is denied and the server gives
            // no reason, tester_approval_required is used.
            session.ArenaAccessReason = session.ArenaAllowed ? "" : ((string)(account == null ? null : account["arena_access_reason"]) ?? "tester_approval_required");
            session.ArenaCheckedUtc = DateTime.UtcNow;
        }
        /// <summary>
        /// Changed is raised synchronously on the calling thread, which after ConfigureAwait(false)
        /// may be a thread-pool thread.
        /// </summary>
        private void SetCurrent(LauncherAccountSession session) { _current = session; var handler = Changed; if (handler != null) handler(); }
        private static bool IsTransientStatus(HttpStatusCode status) { int code = (int)status; return code == 429 || code == 502 || code == 503 || code == 504; }
        /// <summary>
        /// Only GETs and the idempotent project prepare POST are retried; pairing, token and logout
        /// POSTs get a single attempt.
        /// </summary>
        private static bool IsRetryableEndpoint(HttpMethod method, string cleanEndpoint) { return method == HttpMethod.Get || (method == HttpMethod.Post && cleanEndpoint.StartsWith("projects/", StringComparison.Ordinal) && cleanEndpoint.EndsWith("/prepare", StringComparison.Ordinal)); }
        private async Task<ApiResult> RequestAsync(HttpMethod method, string path, object data, string token, CancellationToken ct)
        {
            // The query string is stripped, so retry choice and log lines use the bare endpoint,
            // for example projects/arena/delivery.
            string cleanEndpoint = path.Split(new[] { '?' })[0]; int maxAttempts = IsRetryableEndpoint(method, cleanEndpoint) ? 2 : 1;
            for (int attempt = 1; ; attempt++)
            {
                using (var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct))
                using (var request = new HttpRequestMessage(method, new Uri(_origin, "api/launcher/v1/" + path)))
                {
                    // Each attempt has its own 15-second deadline, separate from the caller's
                    // token, so an expired deadline can still be retried.
                    deadline.CancelAfter(TimeSpan.FromSeconds(15));
                    if (token != null) request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
                    if (data != null) request.Content = new StringContent(JsonConvert.SerializeObject(data), Encoding.UTF8, "application/json");
                    try
                    {
                        using (HttpResponseMessage response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, deadline.Token).ConfigureAwait(false))
                        using (deadline.Token.Register(response.Dispose))
                        using (Stream stream = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
                        using (var memory = new MemoryStream())
                        {
                            byte[] buffer = new byte[4096]; int read;
                            while ((read = await stream.ReadAsync(buffer, 0, buffer.Length, deadline.Token).ConfigureAwait(false)) > 0)
                            { if (memory.Length + read > 65536) throw new VelletorLoginException("Слишком большой ответ сайта Velletor."); memory.Write(buffer, 0, read); }
                            // A 429, 502, 503 or 504 on the first of two attempts waits 400 ms and
                            // tries again; on the last attempt the status is returned for the
                            // caller to handle.
                            if (attempt < maxAttempts && IsTransientStatus(response.StatusCode) && !ct.IsCancellationRequested)
                            {
                                FileLogger.Warn(string.Format("Velletor API [{0} {1}]: HTTP {2}, повтор через 400 мс", method.Method, cleanEndpoint, (int)response.StatusCode));
                                await Task.Delay(400, ct).ConfigureAwait(false);
                                continue;
                            }
                            JObject body;
                            // An empty body becomes an empty object, so callers can index Body
                            // without null checks; a top-level array also fails this parse.
                            try { body = memory.Length == 0 ? new JObject() : JObject.Parse(Encoding.UTF8.GetString(memory.ToArray())); }
                            catch (JsonException)
                            {
                                FileLogger.Warn(string.Format("Velletor API [{0} {1}]: невалидный JSON (HTTP {2})", method.Method, cleanEndpoint, (int)response.StatusCode));
                                throw new VelletorLoginException("Не удалось получить ответ сайта Velletor.");
                            }
                            return new ApiResult { Status = response.StatusCode, Endpoint = method.Method + " " + cleanEndpoint, Body = body };
                        }
                    }
                    catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
                    catch (Exception ex) when (attempt < maxAttempts && !ct.IsCancellationRequested && !(ex is VelletorLoginException))
                    {
                        FileLogger.Warn("Velletor API [" + method.Method + " " + cleanEndpoint + "]: " + FileLogger.FormatException(ex) + ", повтор через 400 мс");
                        await Task.Delay(400, ct).ConfigureAwait(false);
                    }
                    catch (Exception ex) when (!(ex is VelletorLoginException))
                    {
                        FileLogger.Warn("Velletor API [" + method.Method + " " + cleanEndpoint + "]: " + FileLogger.FormatException(ex));
                        throw;
                    }
                }
            }
        }
        /// <summary>
        /// Any 2xx passes; 3xx and higher are logged together with the server's error code.
        /// </summary>
        private static void RequireSuccess(ApiResult response)
        {
            if (response.Status >= HttpStatusCode.OK && response.Status < HttpStatusCode.MultipleChoices) return;
            string error = (string)response.Body["error"] ?? "";
            FileLogger.Warn(string.Format("Velletor API [{0}]: HTTP {1}", response.Endpoint, (int)response.Status) + (error.Length > 0 ? " (" + error + ")" : ""));
            // This error code is checked before the status, so it gets its own message whatever
            // the HTTP status is.
            if (error == "tester_approval_required") throw new VelletorLoginException("Arena Copium: доступ только для одобренных тестеров. Обратитесь к администратору проекта.");
            if (response.Status == HttpStatusCode.Forbidden) throw new VelletorLoginException("Вход не подтверждён. Повторите вход в Velletor.");
            if (response.Status == HttpStatusCode.Gone) throw new VelletorLoginException("Срок подтверждения истёк. Начните вход заново.");
            throw new VelletorLoginException("Сайт Velletor временно недоступен. Повторите попытку.");
        }
        public void Dispose() { _http.Dispose(); }
        /// <summary>
        /// The Endpoint text is used only in RequireSuccess log lines.
        /// </summary>
        private sealed class ApiResult { public HttpStatusCode Status; public string Endpoint = ""; public JObject Body = new JObject(); }
        /// <summary>
        /// RenewAt is a Stopwatch timestamp, so it is not affected by wall-clock changes.
        /// </summary>
        private sealed class ArenaDeliveryGrant { public string AccessToken = ""; public string Base = ""; public long RenewAt; }
    }
}

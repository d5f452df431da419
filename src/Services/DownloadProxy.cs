using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Threading;
using PrineTo.Services.Download;

namespace PrineTo.Services
{
    /// <summary>
    /// Прокси, который задаёт только платформа (поле proxy в ответе проверки обновлений): адрес
    /// и страны, для которых он нужен. Пользователь адрес не задаёт и не хранит.
    ///
    /// Для игрока остаётся два переключателя в настройках: Режим (авто/через прокси/напрямую,
    /// авто и есть "в указанных странах") и Страна игрока, по которой решает авто.
    ///
    /// Если указанный прокси перестаёт отвечать, мы на <see cref="FallbackHold"/> откатываемся на прямое скачивание,
    /// а потом пробуем его снова.
    ///
    /// Потоки: <see cref="Configure"/> зовётся из фоновой проверки обновлений, <see cref="Decide()"/> и
    /// <see cref="ReportFailure"/> из загрузок; общее состояние защищено блокировкой. События срабатывают
    /// уже за её пределами.
    /// </summary>
    public static class DownloadProxy
    {
        /// <summary>
        /// Lock guards the address, country list, mode, country and failure fields together, so
        /// Decide reads them as one consistent snapshot.
        /// </summary>
        private static readonly object Lock = new object();

        /// <summary>
        /// long.MinValue means no failure is recorded. Clock.Ms is never below it, so no hold
        /// applies. ReportWorking also checks this sentinel.
        /// </summary>
        private static long _failedUntilMs = long.MinValue;
        private static string _failReason = "";

        /// <summary>Срабатывает, когда меняется настройка прокси (и когда отказ прокси включил / снял прямую загрузку).</summary>
        public static event Action Changed;

        /// <summary>Адрес прокси платформы как он прислан (схема://user:pass@host:port).</summary>
        public static string ConfiguredUrl { get; private set; }

        /// <summary>Страны из ответа платформы. Пустой список: в режиме авто прокси не используется.</summary>
        public static IReadOnlyList<string> Countries { get; private set; } = Array.Empty<string>();

        /// <summary>Режим загрузки игрока: "auto" / "always" / "never".</summary>
        public static string Mode { get; private set; } = "auto";

        /// <summary>Страна игрока: в режиме "auto" по ней решается, качать ли через прокси. ISO 3166-1 alpha-2 либо пусто (неизвестна).</summary>
        public static string Country { get; private set; } = "";

        /// <summary>На сколько уходим в обход прокси, если он не отвечает; по истечении пробуем его снова.</summary>
        public static TimeSpan FallbackHold { get; set; } = TimeSpan.FromMinutes(10.0);

        /// <summary>
        /// Группа, которая в списке стран значит сразу все государства ЕС, ЕЭЗ, а также Великобританию и Швейцарию.
        /// </summary>
        public static IReadOnlyCollection<string> EuGroup => EuSet;

        private static readonly HashSet<string> EuSet = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            // 27 государств-членов ЕС
            "AT","BE","BG","HR","CY","CZ","DK","EE","FI","FR","DE","GR","HU","IE","IT",
            "LV","LT","LU","MT","NL","PL","PT","RO","SK","SI","ES","SE",
            // Прочие государства ЕЭЗ: Исландия, Лихтенштейн, Норвегия
            "IS","LI","NO",
            // Великобритания и Швейцария
            "GB","CH",
        };

        /// <summary>Новый адрес прокси и список стран от платформы. Смена адреса снимает отказ прежнего прокси.</summary>
        public static void Configure(string url, IReadOnlyList<string> countries)
        {
            lock (Lock)
            {
                // Null and whitespace-only both become null, so switching between them does not
                // count as a new address.
                var u = string.IsNullOrWhiteSpace(url) ? null : url.Trim();
                // Only a different address clears the hold. Re-sending the same url keeps a
                // running fallback. The comparison is ordinal, so a change of letter case counts
                // as a new address.
                if (!string.Equals(u, ConfiguredUrl, StringComparison.Ordinal))
                {
                    _failedUntilMs = long.MinValue;
                    _failReason = "";
                }
                ConfiguredUrl = u;
                // Null countries become an empty list, which in auto mode means downloading
                // directly.
                Countries = countries ?? Array.Empty<string>();
            }
            // The handler is copied so an unsubscribe between the check and the call cannot null
            // it. It is raised after the lock is released, so handlers run without holding Lock.
            var h = Changed;
            if (h != null) h();
        }

        /// <summary>Режим и страна игрока из настроек. Смена режима снимает отказ прокси.</summary>
        public static void SetPlayer(string mode, string country)
        {
            bool changed;
            lock (Lock)
            {
                var m = NormalizeMode(mode);
                var c = NormalizeCountry(country);
                // Both mode and country count as a change, but only a mode change clears the hold.
                // A country change keeps it.
                changed = m != Mode || c != Country;
                if (m != Mode)
                {
                    _failedUntilMs = long.MinValue;
                    _failReason = "";
                }
                Mode = m;
                Country = c;
            }
            if (changed)
            {
                var h = Changed;
                if (h != null) h();
            }
        }

        /// <summary>Режим загрузки из настройки (что угодно непонятное, авто).</summary>
        public static string NormalizeMode(string mode)
        {
            // Null becomes auto. For example " ALWAYS " gives "always".
            var m = (mode ?? "").Trim().ToLowerInvariant();
            return m == "always" || m == "never" ? m : "auto";
        }

        /// <summary>ISO код страны из двух букв, иначе пусто.</summary>
        public static string NormalizeCountry(string country)
        {
            var c = (country ?? "").Trim().ToUpperInvariant();
            // This only checks for two letters, not that the code exists, so "ZZ" passes.
            // char.IsLetter also accepts non-Latin letters.
            return c.Length == 2 && char.IsLetter(c[0]) && char.IsLetter(c[1]) ? c : "";
        }

        /// <summary>Страна в списке? Записи: коды из двух букв (UK = GB, EL = GR). "*" / "ALL": любая. "EU" / "EEA" / "EUROPE": любое государство из <see cref="EuGroup"/>.</summary>
        public static bool CountryMatches(string country, IEnumerable<string> list)
        {
            var c = NormalizeCountry(country);
            // An unknown country never matches, not even "*" or "ALL".
            if (c.Length == 0 || list == null) return false;

            foreach (var raw in list)
            {
                var e = (raw ?? "").Trim().ToUpperInvariant();
                if (e.Length == 0) continue;
                if (e == "*" || e == "ALL") return true;
                if (e == "EU" || e == "EEA" || e == "EUROPE")
                {
                    if (EuSet.Contains(c)) return true;
                    // A group entry that does not contain the country keeps scanning the rest of
                    // the list.
                    continue;
                }
                // The UK and EL aliases are applied to list entries only, not to the player's
                // country.
                if (e == "UK") e = "GB";
                if (e == "EL") e = "GR";
                if (e == c) return true;
            }
            return false;
        }

        /// <summary>Куда сейчас качать с учётом отказа прокси: пока длится FallbackHold после отказа, напрямую.</summary>
        public static ProxyDecision Decide()
        {
            string url; IReadOnlyList<string> countries; string mode; string country; bool held; string why;
            lock (Lock)
            {
                url = ConfiguredUrl;
                countries = Countries;
                mode = Mode;
                country = Country;
                // The hold ends once Clock.Ms reaches _failedUntilMs.
                held = Clock.Ms < _failedUntilMs;
                why = _failReason;
            }

            var d = Decide(url, countries, mode, country);
            // A hold only overrides a proxy decision and never turns a direct one into a proxy
            // one. Address stays set, so ProxyDisplay can still name the proxy.
            if (d.UseProxy && held)
            {
                d.UseProxy = false;
                d.FellBack = true;
                d.Reason = "прокси " + d.ProxyDisplay + " недавно не ответил (" + why + ") — пока напрямую";
            }
            return d;
        }

        /// <summary>Чистая версия <see cref="Decide()"/>, без состояния.</summary>
        public static ProxyDecision Decide(string url, IEnumerable<string> countries, string mode, string country)
        {
            var d = new ProxyDecision();

            // A missing or unparsable address means direct download in every mode, including
            // "always".
            if (string.IsNullOrWhiteSpace(url)) { d.Reason = "прокси платформы не задан"; return d; }
            ProxyAddress address; string err;
            if (!ProxyAddress.TryParse(url, out address, out err)) { d.Reason = "неверный адрес прокси платформы: " + err; return d; }
            d.Address = address;

            var m = NormalizeMode(mode);
            var c = NormalizeCountry(country);

            if (m == "never") { d.Reason = "загрузка через прокси выключена в настройках"; return d; }
            // "always" ignores the country and the country list.
            if (m == "always") { d.UseProxy = true; d.Reason = "загрузка через прокси включена в настройках"; return d; }

            // авто: по стране игрока.
            if (c.Length == 0) { d.Reason = "страна игрока неизвестна"; return d; }
            // Auto mode uses the proxy only when the player's country matches an entry or group.
            if (!CountryMatches(c, countries)) { d.Reason = "страна " + c + " — напрямую"; return d; }

            d.UseProxy = true;
            d.Reason = "страна " + c + " — через прокси";
            return d;
        }

        /// <summary>
        /// Прокси не ответил: на <see cref="FallbackHold"/> уходим на прямое скачивание, а потом пробуем его снова.
        /// </summary>
        public static void ReportFailure(string why)
        {
            lock (Lock)
            {
                // Each report restarts the hold from now rather than adding to it. With the
                // default 10 minutes, that is Clock.Ms + 600000.
                _failedUntilMs = Clock.Ms + (long)FallbackHold.TotalMilliseconds;
                _failReason = why ?? "";
            }
            var h = Changed;
            if (h != null) h();
        }

        /// <summary>Прокси снова работает; снимает отказ заранее, не дожидаясь истечения таймера.</summary>
        public static void ReportWorking()
        {
            bool held;
            // held is true for any recorded failure, even one whose hold already expired. In that
            // case Changed still fires once.
            lock (Lock) { held = _failedUntilMs != long.MinValue; _failedUntilMs = long.MinValue; _failReason = ""; }
            if (held)
            {
                var h = Changed;
                if (h != null) h();
            }
        }

        /// <summary>
        /// HttpClient через этот адрес. Для HTTP(S) это обычный прокси в терминах HttpClientHandler,
        /// для SOCKS локальный HTTP-мост <see cref="Socks5Bridge"/>.
        /// <paramref name="lease"/> нужно освободить, когда загрузка закончена.
        /// </summary>
        internal static HttpClient CreateProxyClient(ProxyAddress address, out IDisposable lease, bool allowRedirect = true)
        {
            lease = null;
            IWebProxy web;
            if (address.IsSocks)
            {
                Uri bridge;
                // The lease keeps the local bridge alive. For HTTP(S) it stays null.
                lease = Socks5Bridge.Acquire(address, out bridge);
                web = new WebProxy(bridge);
            }
            else
            {
                web = address.ToWebProxy();
            }

            // Decompression is off, so bodies arrive exactly as the server sent them. Cookies are
            // not kept.
            var handler = new HttpClientHandler
            {
                UseProxy = true,
                Proxy = web,
                AutomaticDecompression = DecompressionMethods.None,
                AllowAutoRedirect = allowRedirect,
                UseCookies = false,
            };
            // The client disposes the handler. The timeout is infinite, so only cancellation can
            // stop a stalled request.
            var client = new HttpClient(handler, true) { Timeout = Timeout.InfiniteTimeSpan };
            client.DefaultRequestHeaders.TryAddWithoutValidation("User-Agent", HttpTransport.UserAgent);
            return client;
        }
    }
}

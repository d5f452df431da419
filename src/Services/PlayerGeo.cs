using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

using System.Globalization;
using Newtonsoft.Json.Linq;

using PrineTo.Services.Download;

namespace PrineTo.Services
{
    /// <summary>
    /// Определение страны игрока и выбор языка лаунчера.
    ///
    /// Страна определяется публичными country-by-IP сервисами, которые
    /// пробуются по одному по порядку (api.country.is → ipinfo), без ключей:
    /// первый ответивший с кодом страны побеждает.
    /// </summary>
    public static class PlayerGeo
    {

        /// <summary>
        /// Outcome of DetectAsync. An empty Country and a null ServerCis both mean "not found",
        /// never an error.
        /// </summary>
        public sealed class Result
        {
            /// <summary>null — на сервере не спрашивали, иначе признак СНГ.</summary>
            public bool? ServerCis { get; set; }
            public string Country { get; set; } = "";
            public string CountrySource { get; set; } = "";
            /// <summary>
            /// False when nothing was learned. LanguageFor then falls back to the Windows language.
            /// </summary>
            public bool Any { get { return Country.Length > 0 || ServerCis != null; } }
        }

        /// <summary>Страны с русским языком интерфейса.</summary>
        private static readonly HashSet<string> Cis = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        { "RU", "BY", "KZ", "UA", "KG", "AM", "AZ", "TJ", "UZ", "MD", "TM", "GE" };

        /// <summary>Для СНГ по умолчанию язык ru; иначе en.</summary>
        public static bool IsCis(string country) { return Cis.Contains(DownloadProxy.NormalizeCountry(country)); }

        /// <summary>Период обновления — 30 суток.</summary>
        public const long RefreshSeconds = 2592000;

        /// <summary>
        /// AskCountryAsync tries these in this order. The first parsable code wins, so later
        /// entries are asked only when earlier ones give nothing.
        /// </summary>
        private static readonly string[] CountryServices = new[]
        {
            "https://api.country.is/",
            "https://ipinfo.io/country",
        };

        /// <summary>Tests only: the country services to ask instead of <see cref="CountryServices"/>.</summary>
        internal static string[] CountryServicesOverride { get; set; }

        /// <summary>
        /// Страна игрока → язык интерфейса: только ru или en.
        /// Приоритет: русская Windows → известная страна (СНГ → ru, остальные → en)
        /// → признак СНГ с сервера → язык системы (en → en, иначе ru).
        /// </summary>
        public static string LanguageFor(string country, bool? serverCis, string windowsLang)
        {
            // Русская Windows → русский интерфейс всегда.
            if (windowsLang == "ru") return "ru";
            string c = DownloadProxy.NormalizeCountry(country);
            // A known country overrides the server flag: country "DE" with serverCis true still
            // gives "en".
            if (c.Length > 0) return IsCis(c) ? "ru" : "en";
            if (serverCis != null) return serverCis.Value ? "ru" : "en";
            // Any Windows language other than "en" ends up Russian: country "", serverCis null and
            // windowsLang "de" give "ru".
            return windowsLang == "en" ? "en" : "ru";
        }

        /// <summary>
        /// Определить страну, если это запрошено. Признак СНГ с сервера сейчас
        /// не запрашивается и остаётся null. Ошибки глотаем — это выбор языка,
        /// не критичный путь.
        /// </summary>
        public static async Task<Result> DetectAsync(bool askValor, bool askCountry, int timeoutMs, CancellationToken ct = default(CancellationToken))
        {
            // The defaults stay empty when both lookups fail, so callers always get a Result
            // rather than an exception.
            var res = new Result();
            using (var http = new HttpClient())
            {
                // Бюджет времени задаёт токен отмены в GetAsync.
                http.Timeout = Timeout.InfiniteTimeSpan;
                http.DefaultRequestHeaders.TryAddWithoutValidation("User-Agent", HttpTransport.UserAgent);
                http.DefaultRequestHeaders.TryAddWithoutValidation("Accept", "application/json, text/plain;q=0.9");

                Task<bool?> valorSide = Task.FromResult<bool?>(null);

                Task<KeyValuePair<string, string>> countrySide = askCountry
                    ? AskCountryAsync(http, timeoutMs, ct)
                    : Task.FromResult(new KeyValuePair<string, string>("", ""));

                // Each side is awaited in its own try, so a failure in one still keeps the other's
                // value.
                try { res.ServerCis = await valorSide.ConfigureAwait(false); } catch (Exception) { }
                try
                {
                    var c = await countrySide.ConfigureAwait(false);
                    res.Country = c.Key;
                    res.CountrySource = c.Value;
                }
                catch (Exception) { }
            }
            return res;
        }

        /// <summary>
        /// Returns the code paired with the host of the service that answered, or two empty
        /// strings. Every request gets its own timeoutMs, so two services at 3000 ms can take about
        /// 6 s in the worst case.
        /// </summary>
        private static async Task<KeyValuePair<string, string>> AskCountryAsync(HttpClient http, int timeoutMs, CancellationToken ct)
        {
            // Сервисы по одному — расходовать лимиты параллельно смысла нет.
            foreach (var url in CountryServicesOverride ?? CountryServices)
            {
                // External cancellation stops before the next service and yields the empty pair.
                if (ct.IsCancellationRequested) break;
                string body = await GetAsync(http, url, timeoutMs, ct).ConfigureAwait(false);
                // A null body from GetAsync parses to "", which moves on to the next service.
                string code = ParseCountry(body);
                if (code.Length > 0)
                    return new KeyValuePair<string, string>(code, new Uri(url).Host);
            }
            return new KeyValuePair<string, string>("", "");
        }

        /// <summary>country.is отдаёт {"country":"RU"}, ipinfo — JSON или голый код.</summary>
        public static string ParseCountry(string body)
        {
            string t = (body ?? "").Trim();
            if (t.Length == 0) return "";
            // JSON keys are tried in order. Malformed JSON returns "" instead of falling through
            // to the bare-code check.
            if (t.StartsWith("{", StringComparison.Ordinal))
            {
                try
                {
                    var jo = JObject.Parse(t);
                    foreach (var k in new[] { "country", "countryCode", "country_code" })
                    {
                        string c = DownloadProxy.NormalizeCountry((string)jo[k]);
                        if (c.Length > 0) return c;
                    }
                }
                catch (Exception) { }
                return "";
            }
            // A plain body must be exactly two characters after trimming: "RU\n" becomes "RU",
            // "Russia" becomes "".
            return t.Length == 2 ? DownloadProxy.NormalizeCountry(t) : "";
        }

        /// <summary>
        /// Returns null on any failure: non-success status, oversized body, timeout or exception.
        /// </summary>
        private static async Task<string> GetAsync(HttpClient http, string url, int timeoutMs, CancellationToken ct)
        {
            try
            {
                // Отмена по таймауту или извне — просто пустой ответ.
                using (var cts = CancellationTokenSource.CreateLinkedTokenSource(ct))
                {
                    // The timeout covers headers and body together, per call, not across all
                    // services.
                    cts.CancelAfter(timeoutMs);
                    // Заголовки и тело — в пределах одного бюджета времени; ответ больше 16 КБ не принимается.
                    using (var resp = await http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, cts.Token).ConfigureAwait(false))
                    {
                        if (!resp.IsSuccessStatusCode) return null;
                        var len = resp.Content.Headers.ContentLength;
                        // Content-Length is checked before reading. Responses without it are still
                        // capped after reading, at 16384 characters.
                        if (len != null && len.Value > 16 * 1024) return null;
                        // ReadAsStringAsync on .NET Framework takes no token, so the response is
                        // disposed on cancellation to abort the read. The resulting exception
                        // becomes null.
                        using (cts.Token.Register(delegate { try { resp.Dispose(); } catch { } }))
                        {
                            string body = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
                            return body.Length <= 16 * 1024 ? body : null;
                        }
                    }
                }
            }
            catch (Exception) { return null; }
        }

        /// <summary>Русские названия частых стран для показа.</summary>
        private static readonly Dictionary<string, string> RuNames =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            {"RU","Россия"},{"BY","Беларусь"},{"KZ","Казахстан"},{"UA","Украина"},{"KG","Киргизия"},
            {"AM","Армения"},{"AZ","Азербайджан"},{"TJ","Таджикистан"},{"UZ","Узбекистан"},
            {"MD","Молдова"},{"TM","Туркменистан"},{"GE","Грузия"},{"AT","Австрия"},{"BE","Бельгия"},
            {"BG","Болгария"},{"HR","Хорватия"},{"CY","Кипр"},{"CZ","Чехия"},{"DK","Дания"},
            {"EE","Эстония"},{"FI","Финляндия"},{"FR","Франция"},{"DE","Германия"},{"GR","Греция"},
            {"HU","Венгрия"},{"IE","Ирландия"},{"IT","Италия"},{"LV","Латвия"},{"LT","Литва"},
            {"LU","Люксембург"},{"MT","Мальта"},{"NL","Нидерланды"},{"PL","Польша"},{"PT","Португалия"},
            {"RO","Румыния"},{"SK","Словакия"},{"SI","Словения"},{"ES","Испания"},{"SE","Швеция"},
            {"IS","Исландия"},{"LI","Лихтенштейн"},{"NO","Норвегия"},{"GB","Великобритания"},
            {"CH","Швейцария"},{"RS","Сербия"},{"ME","Черногория"},{"BA","Босния и Герцеговина"},
            {"MK","Северная Македония"},{"AL","Албания"},{"TR","Турция"},{"IL","Израиль"},
            {"US","США"},{"CA","Канада"},{"MX","Мексика"},{"BR","Бразилия"},{"AR","Аргентина"},
            {"CN","Китай"},{"JP","Япония"},{"KR","Южная Корея"},{"IN","Индия"},{"TH","Таиланд"},
            {"VN","Вьетнам"},{"ID","Индонезия"},{"AE","ОАЭ"},{"AU","Австралия"},
            {"NZ","Новая Зеландия"},{"MN","Монголия"},{"EG","Египет"},{"SG","Сингапур"},{"HK","Гонконг"}
        };

        /// <summary>
        /// Gives the Russian name only for listed codes when english is false. Otherwise it gives
        /// RegionInfo's English name, and a code RegionInfo rejects comes back unchanged.
        /// </summary>
        public static string DisplayName(string country, bool english)
        {
            string c = DownloadProxy.NormalizeCountry(country);
            if (c.Length == 0) return "";
            string ru;
            if (!english && RuNames.TryGetValue(c, out ru)) return ru;
            try { return new RegionInfo(c).EnglishName; } catch { return c; }
        }
    }
}

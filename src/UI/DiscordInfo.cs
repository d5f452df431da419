/*
 * Gets the approximate number of online members for a Discord invite code from Discord's public
 * invite endpoint. Results are cached per code for 10 minutes, and a table of pending tasks lets
 * callers who ask for the same code while a request is running share that request. One lock on
 * Cache guards both dictionaries. Seed and Known write and read the cache without checking age,
 * while OnlineAsync returns only fresh values.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using PrineTo.Services;

namespace PrineTo.UI
{
    // население сообщества по его ссылке-приглашению — публичный
    // счётчик Discord: бот не нужен, ключей не нужно. Значения кэшируются
    // на 10 минут — запрос не тратится перед каждым показом вкладки
    public static class DiscordInfo
    {
        public const int MinShown = 10;

        private static readonly TimeSpan Fresh = TimeSpan.FromMinutes(10);
        private static readonly HttpClient Http = CreateClient();
        private static readonly Dictionary<string, (int Value, DateTime At)> Cache =
            new Dictionary<string, (int, DateTime)>(StringComparer.Ordinal);
        private static readonly Dictionary<string, Task<int?>> Pending =
            new Dictionary<string, Task<int?>>(StringComparer.Ordinal);
        private static readonly Regex InviteCode = new Regex(
            @"^https?://(?:www\.)?(?:discord\.gg|discord(?:app)?\.com/invite)/([A-Za-z0-9-]{2,32})/?$",
            RegexOptions.IgnoreCase);

        private static HttpClient CreateClient()
        {
            var client = new HttpClient { Timeout = TimeSpan.FromSeconds(6) };
            client.DefaultRequestHeaders.UserAgent.ParseAdd("TerraLauncher/" + ConfigService.LAUNCHER_VERSION);
            return client;
        }

        // код приглашения из ссылки discord.gg/… или discord.com/invite/… —
        // null, если это не ссылка на приглашение
        public static string CodeOf(string url)
        {
            var match = InviteCode.Match((url ?? "").Trim());
            return match.Success ? match.Groups[1].Value : null;
        }

        // прогрев из уже полученных данных
        public static void Seed(string code, int online)
        {
            lock (Cache) Cache[code] = (online, DateTime.UtcNow);
        }

        // последнее известное значение из кэша — null, если данных ещё не было
        public static int? Known(string code)
        {
            lock (Cache) return Cache.TryGetValue(code, out var e) ? (int?)e.Value : null;
        }

        public static Task<int?> OnlineAsync(string code)
        {
            lock (Cache)
            {
                // An entry is reused only while it is less than 10 minutes old, and older entries
                // trigger a new request.
                if (Cache.TryGetValue(code, out var e) && DateTime.UtcNow - e.At < Fresh)
                    return Task.FromResult<int?>(e.Value);
                if (Pending.TryGetValue(code, out var running))
                    return running;
                var task = FetchAsync(code);
                Pending[code] = task;
                return task;
            }
        }

        private static async Task<int?> FetchAsync(string code)
        {
            try
            {
                var json = await Http.GetStringAsync(
                    "https://discord.com/api/v10/invites/" + Uri.EscapeDataString(code) + "?with_counts=true")
                    .ConfigureAwait(false);
                // A missing count field gives null, which is returned without being cached.
                var n = JObject.Parse(json)["approximate_presence_count"]?.Value<int?>();
                if (n != null)
                    lock (Cache) Cache[code] = (n.Value, DateTime.UtcNow);
                return n;
            }
            catch (Exception ex)
            {
                // Failures are logged and return null without touching the cache, so the next call
                // tries again.
                FileLogger.Info("Discord: онлайн не получен (" + ex.GetType().Name + ")");
                return null;
            }
            finally
            {
                // The code is removed from Pending under the same lock in every outcome, so a
                // later call can start a new request.
                lock (Cache) Pending.Remove(code);
            }
        }
    }
}

/*
 * Fills the home screen with live site data: online counts and faction shares, realm status, world
 * boss, first kill, upcoming events, news and the daily bonus. The load methods run on the UI
 * thread and stop early whenever SiteActive is false. LoadLiveAsync stores the summary in _live
 * and calls Tick. Tick turns stored Unix times into countdown texts and sends each tray
 * notification only once, keyed in _notified. The static helpers clean site titles, shorten HTML,
 * format durations in Moscow time, add the language to site links, and pick Russian plural forms.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using Ookii.Dialogs.Wpf;

using Velopack;
using Velopack.Sources;
using System.Diagnostics;

using PrineTo.Core;
using PrineTo.Models;
using PrineTo.Services;


namespace PrineTo.ViewModels
{
    public partial class MainViewModel : ViewModelBase, IDisposable
    {
        // ==================================================================
        //  Живые данные с сайта: онлайн/сервер, мировой босс, ближайшие
        //  события, рестарт, новости и бонус дня.
        // ==================================================================

        private async Task LoadLiveAsync()
        {
            if (!SiteActive) return;
            var live = await _apiService.GetHomeLiveAsync().ConfigureAwait(true);
            // Checked again after the await, because the site panel may have been turned off while
            // the request was running.
            if (!SiteActive) return;
            if (live == null)
            {
                // Нет сводки — используем прежний эндпоинт статуса, если ещё
                // не получали данных от home/live.
                if (_live == null)
                {
                    // The older status endpoint is used only when no home/live summary has ever
                    // arrived. After one has, a failed fetch keeps showing the last values.
                    ServerStatusResponse status = await _apiService.GetStatusAsync().ConfigureAwait(true);
                    if (status != null && SiteActive)
                    {
                        RealmOnline = status.ServerStatus == "online";
                        RealmStatus = RealmOnline ? status.RealmName
                                    : (status.ServerStatus == "maintenance" ? "Техобслуживание" : "Реалм недоступен");
                        OnlineBig = status.OnlinePlayers.ToString("N0");
                        OnlineWord = Loc.T("в игре");
                    }
                }
                return;
            }
            _live = live;

            // Онлайн
            OnlineInfo on = live.Online ?? new OnlineInfo();
            OnlineBig = on.Total.ToString("N0");
            OnlineWord = Loc.Plural(on.Total, "игрок", "игрока", "игроков");
            OnlineAlliance = on.Alliance.ToString("N0");
            OnlineHorde = on.Horde.ToString("N0");
            OnlineBots = on.Bots > 0 ? Loc.T("и ") + on.Bots + " " + Loc.Plural(on.Bots, "бот", "бота", "ботов") : "";
            // Доли — пропорционально, но не меньше видимой полоски.
            int a = on.Alliance, h = on.Horde;
            // With no players on either side, both get weight 1, so the two bars split evenly.
            // Otherwise Math.Max keeps an empty side visible: 40 vs 0 becomes 40:1.
            if (a + h == 0) { a = 1; h = 1; }
            AllianceStar = new GridLength(Math.Max(a, 1), GridUnitType.Star);
            HordeStar = new GridLength(Math.Max(h, 1), GridUnitType.Star);

            // Статус реалма
            string st = live.Realm?.Status ?? "online";
            // A missing realm block counts as online, with a fixed default name.
            RealmOnline = st == "online";
            RealmStatus = st == "online" ? (live.Realm?.Name ?? "Valor")
                        : st == "maintenance" ? "Техобслуживание" : "Реалм недоступен";

            // A blank boss name keeps the previous BossName, which Tick also uses as a fallback in
            // its notification.
            if (live.WorldBoss != null && !string.IsNullOrWhiteSpace(live.WorldBoss.Name)) BossName = live.WorldBoss.Name;

            // Первое убийство: босс, режим, рейд, гильдия, иконка
            FirstKillInfo fk = live.FirstKill;
            if (fk != null && !string.IsNullOrEmpty(fk.Boss))
            {
                FirstKillTitle = fk.Boss + (string.IsNullOrEmpty(fk.Mode) ? "" : " · " + fk.Mode);
                // The subtitle is the raid, then the guild in quotes, then how long ago. Each part
                // is added only when present, and a zero or negative date is skipped.
                FirstKillSub = CleanTitle(fk.RaidName)
                             + (string.IsNullOrEmpty(fk.Guild) ? "" : " · «" + fk.Guild + "»")
                             + (fk.Date > 0 ? " · " + Ago(fk.Date) : "");
                FirstKillVisibility = Visibility.Visible;
                // Unlike upcoming-event icons, this icon is awaited, so the rest of the summary is
                // applied only after it loads or fails.
                FirstKillIcon = await ImageService.Icon(fk.Icon);
            }
            else FirstKillVisibility = Visibility.Collapsed;

            // Ближайшие события — не больше пяти.
            var ups = (live.Upcoming ?? new List<UpcomingEvent>()).Take(5).ToList();
            // The signature covers id, time and state of the first five events. The list and its
            // icons are rebuilt only when one of these changes, so periodic reloads don't flicker.
            string sig = string.Join("|", ups.Select(u => u.Id + ":" + u.At + ":" + u.State));
            if (sig != _upcomingSig)
            {
                _upcomingSig = sig;
                Upcoming.Clear();
                foreach (UpcomingEvent u in ups)
                {
                    // State "end" marks an event that is already running, with At as its end; Tick
                    // then counts down the time left instead of the time until start.
                    var it = new UpcomingItem { Id = u.Id, Type = u.Type, Title = CleanTitle(u.Title),
                        Where = u.Where ?? "", At = u.At, IsRunning = u.State == "end",
                        IconName = u.Icon, Url = AbsUrl(u.Url, "/calendar.html") };
                    Upcoming.Add(it);
                    // Fire-and-forget: each icon fills in when it arrives, and LoadIconInto
                    // swallows failures.
                    _ = LoadIconInto(it);
                }
            }
            OnPropertyChanged("TrayOnlineText");
            // Runs right away so the countdown texts match the new data without waiting for the
            // next tick.
            Tick();
        }

        private static async Task LoadIconInto(UpcomingItem it)
        { try { it.Icon = await ImageService.Icon(it.IconName); } catch { } }

        /// <summary>Мировой босс, рестарт, «через X» по ближайшим событиям.</summary>
        private void Tick()
        {
            long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            WorldBossInfo b = _live?.WorldBoss;
            if (b != null)
            {
                // With no respawn time, rem stays 0, and the boss counts as alive only if the site
                // says so.
                long rem = b.RespawnAt.HasValue ? b.RespawnAt.Value - now : 0;
                // The boss also counts as alive once its respawn time has passed, before the site
                // confirms it.
                BossAlive = b.Alive || (b.RespawnAt.HasValue && rem <= 0);
                BossStatus = BossAlive ? Loc.T("в мире — собирайте рейд")
                    : b.RespawnAt.HasValue ? Loc.T("возродится через ") + Clock(rem) : Loc.T("повержен — время появления уточняется");
                // Warns once per respawn time during the last 10 minutes (rem between 1 and 600
                // seconds). The key holds the respawn value, so a new respawn warns again.
                if (!BossAlive && rem > 0 && rem <= 600 && _settings.NotifyBoss)
                    NotifyOnce("boss:" + b.RespawnAt,
                        Loc.F("{0} через 10 минут", string.IsNullOrWhiteSpace(b.Name) ? BossName : b.Name),
                        Loc.F("Мировой босс появится в {0} МСК. Собирайте рейд!", Moscow(b.RespawnAt.Value)));
                OnPropertyChanged("TrayBossText");
            }
            if (_restartAt > 0)
            {
                // left is negative while the restart runs. With _restartDur = 5 the window ends at
                // -(300 + 120) = -420 seconds, seven minutes after the start.
                long left = _restartAt - now;
                // Окно закрылось — перезапрашиваем, чтобы поймать следующий старт.
                if (left < -(_restartDur * 60 + 120)) { _restartAt = 0; RestartText = ""; _ = LoadRestartAsync(); }
                else
                {
                    RestartText = left > 0 ? Loc.F("Рестарт в {0} МСК · через {1}", Moscow(_restartAt), Human(left))
                                           : Loc.T("Идёт рестарт сервера");
                    if (left > 0 && left <= 600 && _settings.NotifyRestart)
                        NotifyOnce("restart:" + _restartAt, Loc.T("Рестарт сервера через 10 минут"),
                            Loc.F("Ежедневный рестарт в {0} МСК, займёт несколько минут.", Moscow(_restartAt)));
                }
            }
            // Updates every item's relative time text on each tick. Events that started less than
            // 5 minutes ago trigger a one-time notification, except "reset" and "restart" types.
            foreach (UpcomingItem u in Upcoming)
            {
                long s = u.At - now;
                u.When = u.IsRunning
                    ? (s > 0 ? Loc.T("идёт · ещё ") + Human(s) : Loc.T("завершается"))
                    : (s > 0 ? Loc.T("через ") + Human(s) : Loc.T("уже идёт"));
                if (!u.IsRunning && s <= 0 && s > -300 && _settings.NotifyEvents &&
                    u.Type != "reset" && u.Type != "restart")
                    NotifyOnce("ev:" + u.Id + ":" + u.At, Loc.T("Началось: ") + u.Title,
                        string.IsNullOrEmpty(u.Where) ? Loc.T("Заходите в игру!") : u.Where);
            }
        }

        /// <summary>
        /// HashSet.Add returns false for a key already seen, so each key notifies at most once
        /// while this view model lives.
        /// </summary>
        private void NotifyOnce(string key, string title, string text)
        { if (_notified.Add(key)) TrayNotify?.Invoke(title, text); }

        private async Task LoadNewsAsync()
        {
            if (!SiteActive) return;
            try
            {
                List<NewsItemResponse> raw = await _apiService.GetNewsAsync(6).ConfigureAwait(true);
                // A null or empty reply leaves the current news in place instead of clearing the
                // list.
                if (!SiteActive || raw == null || raw.Count == 0) return;
                NewsItems.Clear();
                foreach (NewsItemResponse n in raw)
                    NewsItems.Add(new NewsItem
                    {
                        Title = CleanTitle(n.Title), Date = n.Date,
                        Description = Excerpt(n.Description, 200),
                        ImageUrl = n.ImageUrl, Url = AbsUrl(n.Url, "/news.html")
                    });
            }
            catch (Exception) { }
        }

        /// <summary>Бонус дня: эндпоинт дня и каталог бонусов, иначе — запасная
        /// картинка из ресурсов.</summary>
        private async Task LoadDailyBonusAsync()
        {
            if (!SiteActive) return;
            // The three arrays are indexed by DayOfWeek, with Sunday at 0, and must stay in the
            // same order.
            string[] dayRu = { "Воскресенье", "Понедельник", "Вторник", "Среда", "Четверг", "Пятница", "Суббота" };
            string[] dayEn = { "sunday", "monday", "tuesday", "wednesday", "thursday", "friday", "saturday" };
            string[] file = { "sun", "mon", "tue", "wed", "thu", "fri", "sat" };
            try
            {
                BonusTodayResponse today = await _apiService.GetBonusTodayAsync().ConfigureAwait(true);
                if (!SiteActive) return;
                // Without an available day from the site, the weekday is taken from the UTC clock
                // shifted by seven hours. The result is clamped to 0-6 so an out-of-range server
                // value can't overflow the arrays.
                int dow = (today != null && today.Available)
                    ? today.DayOfWeek : (int)DateTime.UtcNow.AddHours(7).DayOfWeek;
                dow = Math.Max(0, Math.Min(6, dow));
                BonusDay = Loc.T(dayRu[dow]);
                string title = "", desc = "";
                // Title and description from the day endpoint take priority; the catalog entry for
                // the same weekday fills only what is still empty.
                if (today != null && today.Available)
                { title = today.Title; desc = today.Description; }
                // Карточка берётся по дню недели из каталога бонусов.
                string imageUrl = null;
                try
                {
                    List<BonusResponse> bs = await _apiService.GetBonusesAsync().ConfigureAwait(true);
                    BonusResponse hit = bs?.FirstOrDefault(b => string.Equals(b.Day, dayEn[dow], StringComparison.OrdinalIgnoreCase));
                    if (hit != null)
                    {
                        imageUrl = hit.ImageUrl;
                        if (string.IsNullOrEmpty(title)) title = hit.Title;
                        if (string.IsNullOrEmpty(desc)) desc = hit.Description;
                    }
                }
                catch { }
                // Titles and descriptions pass through Loc.T before cleaning, so site texts that
                // have translations are shown localized.
                BonusTitle = string.IsNullOrWhiteSpace(title) ? Loc.T("Бонус дня") : CleanTitle(Loc.T(title));
                BonusDesc = Excerpt(Loc.T(desc), 160);
                // Свежую картинку берём с сайта, иначе — запасную из ресурсов.
                string suffix = Loc.En ? "_en" : "";
                // On English the catalog image becomes its "_en.jpg" variant, and the bundled
                // fallback image gets the same suffix.
                if (Loc.En && !string.IsNullOrEmpty(imageUrl)) imageUrl = Regex.Replace(imageUrl, @"\.jpg$", "_en.jpg");
                ImageSource img = await ImageService.Remote(imageUrl, 700);
                // The bundled weekday image is used when there is no catalog URL or the remote
                // load returns null.
                BonusImage = img ?? ImageService.Resource("/Resources/Bonuses/bonus_" + file[dow] + suffix + ".jpg");
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Stores the upper-cased status text, and formats the progress as "NN%" beside the raw
        /// value.
        /// </summary>
        private void UpdateUI(int progress, string status, string message) { ProgressValue = progress; ProgressPercent = string.Format("{0}%", progress); StatusText = status.ToUpperInvariant(); MessageText = message; }

        private void UpdateGamePathDisplay()
        {
            // Stays empty with no project; a selected project with no directory shows a prompt
            // instead of a path.
            GamePathDisplay = _selectedProject == null
                ? ""
                : (string.IsNullOrEmpty(_gameDirectory) ? "Папка игры не выбрана" : _gameDirectory);
            OnPropertyChanged(nameof(GameDirectory));
            CommandManager.InvalidateRequerySuggested();
        }

        /// <summary>
        /// Frozen brushes can't be changed and can be shared across threads.
        /// </summary>
        private static Brush Frozen(byte r, byte g, byte b) { var brush = new SolidColorBrush(Color.FromRgb(r, g, b)); brush.Freeze(); return brush; }

        /// <summary>В ссылки сайта врезает текущий язык: на EN-лаунчере
        /// страницы сразу открываются на английской версии (/ru|/en-префикс).</summary>
        public static string WithSiteLang(string url)
        {
            // Only absolute HTTPS links to the project site on the default port, without user
            // info, are rewritten; every other URL is returned unchanged.
            if (!Uri.TryCreate(url, UriKind.Absolute, out Uri u) || u.Scheme != "https" ||
                !u.IsDefaultPort || u.UserInfo.Length != 0 ||
                !u.Host.Equals("velletor.example", StringComparison.OrdinalIgnoreCase)) return url;
            var b = new UriBuilder(u);
            string p = b.Path;
            // "/" and a bare "/ru" or "/en" become "/" + Loc.Lang. A language-prefixed path swaps
            // only the prefix: with Lang "en", "/ru/news" becomes "/en/news", because Substring(3)
            // keeps "/news".
            if (p == "/") { b.Path = "/" + Loc.Lang; }
            else if (p == "/ru" || p == "/en") { b.Path = "/" + Loc.Lang; }
            else if (p.StartsWith("/ru/", StringComparison.Ordinal) || p.StartsWith("/en/", StringComparison.Ordinal)) { b.Path = "/" + Loc.Lang + p.Substring(3); }
            return b.Uri.AbsoluteUri;
        }

        public static string AbsUrl(string url, string fallbackPath)
        {
            // An empty link falls back to the given site path. Relative links are joined to the
            // site root with one slash, so "/news/5" and "news/5" give the same result.
            if (string.IsNullOrWhiteSpace(url)) return SiteUrl + fallbackPath;
            if (url.StartsWith("http", StringComparison.OrdinalIgnoreCase)) return url;
            return "https://velletor.example/" + url.TrimStart('/');
        }

        public static void OpenUrl(string url)
        {
            if (string.IsNullOrWhiteSpace(url)) return;
            // Relative links are made absolute first, because WithSiteLang only rewrites absolute
            // site URLs.
            if (!url.StartsWith("http", StringComparison.OrdinalIgnoreCase)) url = AbsUrl(url, "/");
            url = WithSiteLang(url);
            try { Process.Start(new ProcessStartInfo { FileName = url, UseShellExecute = true }); } catch (Exception ex) { FileLogger.Error(nameof(OpenUrl), ex); }
        }

        /// <summary>Убирает эмодзи в начале заголовка и служебные символы эмодзи;
        /// если после этого ничего не осталось — возвращает исходный текст.</summary>
        public static string CleanTitle(string t)
        {
            t = t ?? "";
            // First strips leading symbols, modifiers, surrogates, combining marks, emoji joiners
            // and spaces. The second pass then removes leftover surrogate halves and joiners
            // anywhere. If nothing remains, as with a title made only of emoji, the trimmed
            // original is returned.
            string cleaned = Regex.Replace(t, @"^[\p{So}\p{Sk}\p{Cs}\p{Mn}\uFE0F\u200D\u20E3\s]+", "");
            cleaned = Regex.Replace(cleaned, @"[\p{Cs}\uFE0F\u200D]", "");
            return string.IsNullOrWhiteSpace(cleaned) ? t.Trim() : cleaned.Trim();
        }

        private static string Excerpt(string t, int len)
        {
            // Tags become spaces before entity decoding, so words from neighbouring tags don't run
            // together and decoded "<" text is not taken for a tag.
            t = Regex.Replace(t ?? "", "<[^>]+>", " ");
            t = WebUtility.HtmlDecode(t);
            // На Windows эмодзи из описаний не рендерятся (видны как ☐) — убираем.
            t = Regex.Replace(t, @"[\p{So}\p{Cs}\uFE0F\u200D]", "");
            t = Regex.Replace(t, @"\s+", " ").Trim();
            if (t.Length <= len) return t;
            // The result is at most len characters, ellipsis included. With len 200, the text is
            // cut to 199 characters and then back to the last space if it lies past index 100.
            // Trailing punctuation or dashes are then stripped before "…" is added.
            t = t.Substring(0, len - 1); int i = t.LastIndexOf(' ');
            if (i > len / 2) t = t.Substring(0, i);
            return Regex.Replace(t, @"[\s,.;:—-]+$", "") + "…";
        }

        /// <summary>
        /// Negative values show as zero. 3725 seconds gives "1:02:05", and 65 gives "01:05", with
        /// no hour part under an hour.
        /// </summary>
        private static string Clock(long sec)
        { if (sec < 0) sec = 0; long h = sec / 3600, m = (sec % 3600) / 60, s = sec % 60; return h > 0 ? string.Format("{0}:{1:D2}:{2:D2}", h, m, s) : string.Format("{0:D2}:{1:D2}", m, s); }
        private static string Human(long sec)
        {
            if (sec < 60) return Loc.T("меньше минуты");
            // Shows at most the two largest units: 90061 s gives "1 d 1 h" with the minutes
            // dropped, and 3660 s gives "1 h 1 min".
            long d = sec / 86400, h = (sec % 86400) / 3600, m = (sec % 3600) / 60;
            string dayWord = Loc.T("д"), hourWord = Loc.T("ч"), minWord = Loc.T("мин");
            if (d > 0) return h > 0 ? string.Format("{0} {1} {2} {3}", d, dayWord, h, hourWord) : string.Format("{0} {1}", d, dayWord);
            if (h > 0) return m > 0 ? string.Format("{0} {1} {2} {3}", h, hourWord, m, minWord) : string.Format("{0} {1}", h, hourWord);
            return string.Format("{0} {1}", m, minWord);
        }
        /// <summary>
        /// Formats in a fixed UTC+3 offset as hours and minutes only, without a date.
        /// </summary>
        private static string Moscow(long unix) => DateTimeOffset.FromUnixTimeSeconds(unix).ToOffset(TimeSpan.FromHours(3)).ToString("HH:mm");
        private static string Ago(long unix)
        {
            long d = DateTimeOffset.UtcNow.ToUnixTimeSeconds() - unix;
            // Anything under an hour, including a future timestamp (negative difference), counts
            // as "just now".
            if (d < 3600) return Loc.T("только что");
            if (d < 86400) return Loc.F("{0} ч назад", d / 3600);
            long days = d / 86400;
            return Loc.F("{0} назад", string.Format("{0} {1}", days, Loc.Plural(days, "день", "дня", "дней")));
        }

        /// <summary>Русская плюрализация: форма слова для числа n.</summary>
        public static string PluralWord(long n, string one, string few, string many)
        {
            // Only the last two digits matter: 11-19 take the "many" form. Otherwise a last digit
            // of 1 takes "one" and 2-4 take "few". So 21 gives one, 23 gives few, 12 and 111 give
            // many, and negatives use their absolute value.
            n = Math.Abs(n) % 100; long last = n % 10;
            if (n > 10 && n < 20) return many;
            if (last > 1 && last < 5) return few;
            if (last == 1) return one; return many;
        }
        /// <summary>
        /// Returns the number together with its word, for example "5 игроков".
        /// </summary>
        private static string Plural(long n, string one, string few, string many) => string.Format("{0} {1}", n, Loc.Plural(n, one, few, many));

        public void Dispose()
        {
            // The exit flag is set first, so code that checks it stops before the services below
            // are disposed.
            _exiting = true;
            StopSiteTimers();
            StopCatalogPollTimer();
            // Cancellation is wrapped because a source may already be disposed. _checkCts is
            // cancelled and then disposed, and the account handler is detached before its service
            // is disposed.
            try { _projectCts?.Cancel(); } catch { }
            try { _lifetimeCts.Cancel(); } catch { }
            _checkCts?.Cancel(); _checkCts?.Dispose();
            if (_accountService != null) { _accountService.Changed -= AccountChanged; _accountService.Dispose(); }
            _downloadService?.Dispose(); _apiService?.Dispose();
        }
    }
}

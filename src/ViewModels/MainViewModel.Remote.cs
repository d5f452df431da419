/*
 * Works out the maintenance notice, the server status line and the project notice for the selected
 * project, and polls the arena status endpoint. AttachRemote runs once, on the first project
 * change: it subscribes to remote-data and language changes and starts a 15-second timer, and
 * every one of these calls RefreshRemoteState. RefreshRemoteState merges the evaluated remote view
 * with the live fields _liveOnline and _livePlayers. RestartServerStatusPolling and
 * PollServerStatusAsync fill those live fields. A generation counter makes sure a reply that
 * arrives after the project changed or polling restarted is thrown away.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using Newtonsoft.Json.Linq;
using PrineTo.Core;
using PrineTo.Models;
using PrineTo.Services;
using PrineTo.UI;

namespace PrineTo.ViewModels
{
    /// <summary>
    /// Данные проекта с сайта: техработы, статус сервера и объявление проекта.
    /// </summary>
    public partial class MainViewModel
    {
        public bool MaintenanceActive
        {
            get => _maintenanceActive;
            private set
            {
                // The change notification for PlayEnabled and the command requery run only when
                // the value really changes, so the Play button's enabled state follows
                // maintenance.
                if (!SetProperty(ref _maintenanceActive, value, nameof(MaintenanceActive))) return;
                OnPropertyChanged("PlayEnabled");
                CommandManager.InvalidateRequerySuggested();
            }
        }

        public string MaintenanceText
        {
            get => _maintenanceText;
            private set => SetProperty(ref _maintenanceText, value, nameof(MaintenanceText));
        }

        public string ServerStatusText
        {
            get => _serverStatusText;
            private set => SetProperty(ref _serverStatusText, value, nameof(ServerStatusText));
        }

        public string ServerStatusLevel
        {
            get => _serverStatusLevel;
            private set => SetProperty(ref _serverStatusLevel, value, nameof(ServerStatusLevel));
        }

        public string ProjectNoticeText
        {
            get => _projectNoticeText;
            private set => SetProperty(ref _projectNoticeText, value, nameof(ProjectNoticeText));
        }

        public string ProjectNoticeLevel
        {
            get => _projectNoticeLevel;
            private set => SetProperty(ref _projectNoticeLevel, value, nameof(ProjectNoticeLevel));
        }

        /// <summary>Число игроков на арене, если сервер онлайн и число известно.</summary>
        internal string ArenaServerPlayers =>
            _liveOnline == true && _livePlayers.HasValue ? _livePlayers.Value.ToString() : null;

        /// <summary>Смена проекта: сброс живого статуса, пересчёт и новый опрос.</summary>
        private void OnProjectChangedRemote()
        {
            // Errors are logged and swallowed, so a failure in remote data never breaks the
            // project switch.
            try
            {
                if (!_remoteAttached) AttachRemote();
                // The live status belongs to the previous project, so it is cleared before the
                // refresh; until the first poll answers, the status line stays empty.
                _liveOnline = null;
                _livePlayers = null;
                RefreshRemoteState();
                RestartServerStatusPolling();
            }
            catch (Exception ex) { FileLogger.Error("Данные проекта с сайта", ex); }
        }

        /// <summary>Однократно подключается к уведомлениям о смене удалённых
        /// данных и языка и запускает периодический пересчёт состояния.</summary>
        private void AttachRemote()
        {
            // The flag is set before subscribing, so each handler is attached only once, however
            // many project changes follow.
            _remoteAttached = true;
            RemoteProjectInfo.Changed += OnRemoteInfoChanged;
            Loc.Changed += RefreshRemoteState;
            // The timer re-evaluates the view every 15 seconds, so time-based states such as a
            // maintenance window or a notice can start or end without any new data arriving.
            _remoteTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(15) };
            _remoteTimer.Tick += (_, __) => RefreshRemoteState();
            _remoteTimer.Start();
            // In preview mode no remote fetching is started, and the values come from
            // ApplyDesignRemote instead.
            if (!_preview) RemoteProjectInfo.Start(_configService.DataDirectory);
        }

        /// <summary>Удалённые данные сменились: пересчёт состояния и перезапуск
        /// опроса статуса сервера.</summary>
        private void OnRemoteInfoChanged()
        {
            RefreshRemoteState();
            RestartServerStatusPolling();
        }

        /// <summary>Пересчитывает техработы, статус сервера и объявление проекта.</summary>
        private void RefreshRemoteState()
        {
            ProjectProfile p = _selectedProject;
            // With no project selected, every remote-driven property is blanked, so bindings show
            // nothing and Play is not blocked.
            if (p == null)
            {
                MaintenanceActive = false; MaintenanceText = ""; ServerStatusText = ""; ServerStatusLevel = "";
                ProjectNoticeText = ""; ProjectNoticeLevel = "";
                return;
            }
            ProjectRemoteView view = RemoteProjectInfo.Evaluate(p.Id, DateTime.UtcNow);
            // Preview mode never polls, because RestartServerStatusPolling returns early, so a
            // view with a status URL sets the live fields directly here.
            if (_preview)
            {
                ApplyDesignRemote(view);
                if (view.StatusUrl.Length > 0) { _liveOnline = true; _livePlayers = 57; }
            }
            MaintenanceActive = view.PlayBlocked;
            // When maintenance has a known end time, the localized block text gets a suffix with
            // the Moscow time from Msk, for example 12:00 UTC today gives 15:00.
            MaintenanceText = !view.PlayBlocked ? ""
                : Loc.T(view.BlockText) + (view.BlockUntilUtc is DateTime f ? " " + Loc.F("Ориентировочно до {0} МСК.", Msk(f)) : "");
            // The checks run in priority order: closed project ("down"), maintenance ("warn"),
            // online live reply, offline live reply, and otherwise an empty status. A project with
            // no status URL can therefore only show the first two states.
            if (view.Status == "closed") SetServerStatus(Loc.T("Проект закрыт"), "down");
            else if (view.PlayBlocked) SetServerStatus(Loc.T("Техобслуживание"), "warn");
            else if (view.StatusUrl.Length > 0 && _liveOnline == true)
            {
                string text = _livePlayers is int online
                    ? Loc.F("Сервер онлайн · {0} {1}", online, Loc.Plural(online, "игрок", "игрока", "игроков"))
                    : Loc.T("Онлайн недоступен");
                // The server is online but no usable player count came back, so the text says the
                // online count is unavailable and the level drops to "warn".
                SetServerStatus(text, _livePlayers.HasValue ? "ok" : "warn");
            }
            else if (view.StatusUrl.Length > 0 && _liveOnline == false)
                SetServerStatus(Loc.T("Сервер недоступен"), "down");
            else SetServerStatus("", "");
            ProjectNoticeText = Loc.T(view.NoticeText);
            // The level is cleared when there is no notice text, so the UI does not style an empty
            // notice.
            ProjectNoticeLevel = view.NoticeText.Length > 0 ? view.NoticeLevel : "";
        }

        private void SetServerStatus(string text, string level)
        {
            ServerStatusText = text; ServerStatusLevel = level;
        }

        private static string Msk(DateTime utc)
        {
            // The value is shifted to UTC+3. The date part is left out when that Moscow time falls
            // on today's Moscow date, so 21:30 UTC today prints "00:30" with the date only if the
            // next Moscow day has begun.
            DateTime m = utc.ToUniversalTime().AddHours(3);
            return m.Date == DateTime.UtcNow.AddHours(3).Date ? m.ToString("HH:mm") : m.ToString("dd.MM, HH:mm");
        }

        /// <summary>Отказ кнопки «Играть» на техработах.</summary>
        private bool RefuseToPlayForMaintenance()
        {
            // Returns true when the Play press is refused; the maintenance text is then shown as
            // the message instead of launching.
            if (!MaintenanceActive) return false;
            FileLogger.Info("Играть: проект на обслуживании — запуск не выполняется");
            MessageText = MaintenanceText;
            return true;
        }

        /// <summary>Перезапускает опрос статуса арены (раз в 60 с) для текущего проекта.</summary>
        private void RestartServerStatusPolling()
        {
            // The timer is stopped before the checks, so switching to a project without a status
            // URL, or with no project at all, leaves polling off.
            _serverStatusTimer?.Stop();
            // Incrementing the generation makes any poll still in flight for the old project
            // discard its result when it resumes.
            int gen = ++_serverStatusGen;
            ProjectProfile p = _selectedProject;
            if (_preview || p == null) return;
            if ((ProjectVisuals.For(p.Id).StatusUrl ?? "").Length == 0) return;
            // The timer and its handler are created once and reused. The handler reads
            // _serverStatusGen when it fires, so every tick polls under the current generation.
            if (_serverStatusTimer == null)
            {
                _serverStatusTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(60) };
                _serverStatusTimer.Tick += (_, __) => { _ = PollServerStatusAsync(_serverStatusGen); };
            }
            _serverStatusTimer.Start();
            // Polls once right away instead of waiting the first 60 seconds.
            _ = PollServerStatusAsync(gen);
        }

        private async Task PollServerStatusAsync(int gen)
        {
            ProjectProfile p = _selectedProject;
            if (p == null || gen != _serverStatusGen) return;
            string url = ProjectVisuals.For(p.Id).StatusUrl ?? "";
            if (url.Length == 0) return;
            // ConfigureAwait(true) resumes on the UI thread, which the property writes and
            // RefreshRemoteState below require.
            var (online, players) = await FetchServerStatusAsync(url).ConfigureAwait(true);
            // Checked again after the await: a restart or project switch during the request makes
            // the result stale, so it is dropped.
            if (gen != _serverStatusGen || !ReferenceEquals(p, _selectedProject)) return;
            _liveOnline = online;
            _livePlayers = players;
            RefreshRemoteState();
        }

        private static async Task<(bool online, int? players)> FetchServerStatusAsync(string url)
        {
            try
            {
                // The request timeout comes from RemoteProjectInfo.RequestTimeout through the
                // token, so a hanging endpoint is reported as offline.
                using (var cts = new CancellationTokenSource(RemoteProjectInfo.RequestTimeout))
                using (HttpResponseMessage resp = await RemoteProjectInfo.Http().GetAsync(url, cts.Token).ConfigureAwait(false))
                {
                    if (!resp.IsSuccessStatusCode) return (false, null);
                    // The body must be a JSON object; a parse error is caught below like a network
                    // failure.
                    return ParseArenaStatus(JObject.Parse(await resp.Content.ReadAsStringAsync().ConfigureAwait(false)));
                }
            }
            catch (Exception ex)
            {
                // Any exception, including timeout and malformed JSON, is logged at info level and
                // treated as "server offline".
                FileLogger.Info("Статус сервера " + url + ": нет ответа (" + ex.GetType().Name + ")");
                return (false, null);
            }
        }

        /// <summary>Сервер онлайн, если живы и auth, и world; число игроков —
        /// только при онлайне, известном и неотрицательном значении.</summary>
        internal static (bool online, int? players) ParseArenaStatus(JObject status)
        {
            // A missing or non-boolean flag counts as not alive. For example,
            // {"auth":true,"world":true} is online, while {"auth":true} alone is not.
            bool up = status.Value<bool?>("auth") == true && status.Value<bool?>("world") == true;
            JToken token = status["players"];
            // Only an integer token is accepted, so a string or float "players" value yields null.
            int? players = token == null || token.Type != JTokenType.Integer ? (int?)null : (int?)token;
            // The count is kept only when the server is up, "players_known" is not false, and the
            // value is not negative. {"auth":true,"world":true,"players":-1} gives (true, null),
            // and a null count fails the >= 0 test.
            int? known = up && status.Value<bool?>("players_known") != false && players >= 0 ? players : null;
            return (up, known);
        }

        /// <summary>
        /// Preview-only: command-line switches set fields on the passed view, which
        /// RefreshRemoteState reads right after.
        /// </summary>
        private static void ApplyDesignRemote(ProjectRemoteView view)
        {
            string[] args = Environment.GetCommandLineArgs();
            if (args.Any(a => a == "--maintenance"))
            {
                view.Status = "maintenance"; view.PlayBlocked = true;
                view.BlockText = "Обновляем мир — вход откроется после рестарта."; view.BlockUntilUtc = DateTime.UtcNow.Date.AddHours(15);
            }
            if (args.Any(a => a == "--notice")) { view.NoticeText = "Сегодня в 18:00 МСК — короткий рестарт сервера."; view.NoticeLevel = "warn"; }
        }
    }
}

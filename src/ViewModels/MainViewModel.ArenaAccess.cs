/*
 * Gates play actions for the project with id "arena" on a recent access check from the account
 * service. The other projects are never blocked. A 5-second dispatcher timer keeps re-checking
 * while that project is selected. A generation counter discards results that arrive after the
 * selected project has changed.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using Ookii.Dialogs.Wpf;
using PrineTo.Core;
using PrineTo.Models;
using PrineTo.Services;
using PrineTo.UI;

namespace PrineTo.ViewModels
{
    public partial class MainViewModel : ViewModelBase, IDisposable
    {
        public bool ArenaActionsAllowed
        {
            get
            {
                if (_selectedProject?.Id != "arena") return true;
                var session = _accountService?.Current;
                // The session's approval counts only while it is under 15 s old; with the 5-second
                // timer, about three missed refreshes make it stale.
                return session != null && session.ArenaAllowed && DateTime.UtcNow - session.ArenaCheckedUtc < TimeSpan.FromSeconds(15);
            }
        }

        public string ArenaPlayBlockReason
        {
            get
            {
                // Preview mode and allowed access both return an empty reason.
                if (_selectedProject?.Id != "arena" || ArenaActionsAllowed || _preview) return "";
                var session = _accountService?.Current;
                if (session == null) return Loc.T("Чтобы играть, войдите через Velletor.");
                // Any reason code other than the two listed gets the generic retry message.
                return Loc.T(session.ArenaAccessReason switch
                {
                    "identity_missing" => "К аккаунту не привязана игровая учётка Arena Copium.",
                    "tester_approval_required" => "Для игры нужен допуск к закрытому тесту Arena Copium.",
                    _ => "Не удалось проверить доступ к Arena Copium. Повторите попытку."
                });
            }
        }

        private void InitializeTesterAccess()
        {
            // With no account service, the download service's authorization check resolves to
            // false.
            _downloadService.ArenaAuthorization = ct => _accountService?.CheckArenaAccessAsync(ct) ?? Task.FromResult(false);
            _downloadService.ArenaCheckWasTransient = () =>
            {
                var session = _accountService?.Current;
                return session != null && session.ArenaAccessReason == "unavailable";
            };
            if (_preview) return;
            _testerTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(5) };
            // The _testerRefreshing flag stops a tick from starting a second check while an
            // earlier one is still awaiting.
            _testerTimer.Tick += async (_, _) =>
            {
                if (_exiting) { _testerTimer.Stop(); return; }
                if (_testerRefreshing || _selectedProject?.Id != "arena") return;
                _testerRefreshing = true;
                try { await CheckTesterAccessAsync(); }
                finally { _testerRefreshing = false; }
            };
            _testerTimer.Start();
        }

        private async Task<bool> CheckTesterAccessAsync()
        {
            if (_selectedProject?.Id != "arena") return true;
            // If a project switch changes _switchGen or the selection during the await, the result
            // is dropped, false is returned and AccountChanged is not raised.
            int generation = _switchGen;
            bool allowed = _accountService is not null && await _accountService.CheckArenaAccessAsync(_lifetimeCts.Token);
            if (generation != _switchGen || _selectedProject?.Id != "arena") return false;
            AccountChanged();
            return allowed;
        }

        public static string DesignPreviewState { get; private set; } = "play";

        private enum LaunchOutcome
        {
            Launched,
            Failed,
            UpdateRequired
        }
    }
}

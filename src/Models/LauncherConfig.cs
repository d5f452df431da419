using System;
using System.Collections.Generic;
using System.ComponentModel;
using Newtonsoft.Json;
using PrineTo.Services;

namespace PrineTo.Models
{
    // per-project state: path to game folder + last Client64 launch.
    public class ProjectSettings
    {
        public string GamePath { get; set; } = "";

        // serialized as ISO-8601 UTC, culture-invariant ("o")
        public string Last64LaunchUtc { get; set; } = "";

        // per-project realmlist
        public string Realmlist { get; set; } = "";

        // backward compat API: gives/sets DateTime — backed by the Utc string field
        [JsonIgnore]
        public System.DateTime? Last64Launch
        {
            get
            {
                // Empty, whitespace or unparsable text gives null rather than an exception.
                if (string.IsNullOrWhiteSpace(Last64LaunchUtc)) return null;
                // RoundtripKind keeps the kind written by "o", so a stored UTC value comes back as
                // UTC. Text without a zone is treated as local time by ToUniversalTime.
                return System.DateTime.TryParse(Last64LaunchUtc, System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.RoundtripKind, out var dt)
                    ? dt.ToUniversalTime() : (System.DateTime?)null;
            }
            // Converted to UTC before formatting, so the stored string always carries the UTC
            // marker. Null clears it to "".
            set => Last64LaunchUtc = value.HasValue
                ? value.Value.ToUniversalTime().ToString("o", System.Globalization.CultureInfo.InvariantCulture)
                : "";
        }

        public int Crash64Streak { get; set; }

        public List<string> OwnedFolders { get; set; } = new();
    }

    public class LauncherSettings
    {
        public string SelectedProject { get; set; } = "elvezo";
        /// <summary>
        /// Keys are case-insensitive, so "Elvezo" and "elvezo" share one entry.
        /// </summary>
        public Dictionary<string, ProjectSettings> Projects { get; set; } =
            new(StringComparer.OrdinalIgnoreCase);

        public bool ClearCache { get; set; } = true;
        public bool CloseToTray { get; set; }
        public bool LightMode { get; set; }
        // what to do once the game is running
        public string AfterLaunch { get; set; } = "tray";

        // event notification preferences
        public bool NotifyBoss { get; set; } = true;     // world boss
        public bool NotifyRestart { get; set; } = true;  // server restart
        public bool NotifyEvents { get; set; } = true;   // battleground / holiday events

        // UI language: "auto" (Windows language) or culture name, e.g. "ru-RU".
        public string Language { get; set; } = "auto";

        // Arena Classic mode: theme ("A"/"B"/"C") and sound toggle.
        public string ArenaClassicTheme { get; set; } = "A";
        public bool ArenaClassicSound { get; set; } = true;

        // PC language detected automatically
        public string AutoLanguage { get; set; } = "";

        // download proxy mode (default: "auto")
        public string DownloadProxyMode { get; set; } = "auto";

        // detected country
        public string Country { get; set; } = "";
        public long AutoLanguageAt { get; set; }
        public long CountryAt { get; set; }

        // old flat format (fields directly in LauncherSettings), kept for one-time migration
        public string GamePath { get; set; } = "";
        public string Last64LaunchUtc { get; set; } = "";
        public int Crash64Streak { get; set; }

        // per-project settings lookup (creates an empty entry on demand)
        public ProjectSettings For(string projectId)
        {
            // JSON can set this to null; it is recreated with the same case-insensitive comparer.
            Projects ??= new Dictionary<string, ProjectSettings>(StringComparer.OrdinalIgnoreCase);
            // A key mapped to null is replaced with a fresh entry as well, so callers never get
            // null.
            if (!Projects.TryGetValue(projectId, out var ps) || ps == null)
            {
                ps = new ProjectSettings();
                Projects[projectId] = ps;
            }
            return ps;
        }

        // Move old flat settings (GamePath, Last64LaunchUtc, Crash64Streak at the top level)
        // into the per-project structure under the given project id.
        // Returns true if a migration happened (caller should persist settings).
        public bool MigrateLegacy(string legacyProjectId)
        {
            // Any one non-empty field, or a non-zero streak, counts as legacy data.
            bool hadLegacy = !string.IsNullOrWhiteSpace(GamePath)
                || !string.IsNullOrWhiteSpace(Last64LaunchUtc)
                || Crash64Streak != 0;

            if (!hadLegacy) return false;

            Projects ??= new Dictionary<string, ProjectSettings>(StringComparer.OrdinalIgnoreCase);
            bool changed = false;

            // An existing entry for the project wins and the legacy values are dropped. The fields
            // are still cleared, but the method then returns false.
            if (!Projects.ContainsKey(legacyProjectId))
            {
                Projects[legacyProjectId] = new ProjectSettings
                {
                    GamePath = GamePath ?? "",
                    Last64LaunchUtc = Last64LaunchUtc ?? "",
                    Crash64Streak = Crash64Streak
                };
                changed = true;
            }

            // clear legacy fields (ShouldSerialize* should prevent writing them, but reset anyway)
            GamePath = "";
            Last64LaunchUtc = "";
            Crash64Streak = 0;

            return changed;
        }

        /// <summary>
        /// Newtonsoft.Json calls these ShouldSerialize methods, so the legacy fields are read on
        /// load but never written back.
        /// </summary>
        public bool ShouldSerializeGamePath() => false;
        public bool ShouldSerializeLast64LaunchUtc() => false;
        public bool ShouldSerializeCrash64Streak() => false;
    }

    public class LauncherConfig
    {
        public int ClientVersion { get; set; }
        public string RemotePath { get; set; } = "";
        public string FilesBaseUrl { get; set; } = "";
    }

    // UI model for upcoming events (Home tab)
    public class UpcomingItem : INotifyPropertyChanged
    {
        public string Id { get; set; } = "";
        public string Type { get; set; } = "";
        public string Title { get; set; } = "";
        public string Where { get; set; } = "";
        public bool IsRunning { get; set; }
        public long At { get; set; }
        public string Url { get; set; } = "";
        public string IconName { get; set; } = "";

        private System.Windows.Media.ImageSource? _icon;
        public System.Windows.Media.ImageSource? Icon { get => _icon; set { _icon = value; Raise(nameof(Icon)); } }

        private string _when = "";
        public string When { get => _when; set { if (_when != value) { _when = value; Raise(nameof(When)); } } }

        public event PropertyChangedEventHandler? PropertyChanged;
        private void Raise(string n) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));
    }

    public class DailyBonus
    {
        public string Title { get; set; } = "";
        public string Description { get; set; } = "";
        public string ImagePath { get; set; } = "";
    }

    // News item
    public class NewsItem
    {
        public string Title { get; set; } = "";
        public string Date { get; set; } = "";
        public string Description { get; set; } = "";
        public string ImageUrl { get; set; } = "";
        public string Url { get; set; } = "";
    }
}

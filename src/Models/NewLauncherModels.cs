/*
 * Newtonsoft.Json response types for the launcher's remote API: launcher config, server status,
 * news, the file manifest, daily bonus, notifications and game events, plus a result wrapper for
 * manifest fetching. Most types only map snake_case JSON keys onto properties, and the
 * initializers stay in place when a key is absent. The JsonIgnore members of FileManifestResponse
 * and FileEntry are never read from JSON and must be set by code after deserialization.
 * SanitizePaths filters manifest entries through GameClient.IsSafeRelativePath and logs the
 * rejected ones via FileLogger. LauncherConfigResponse interprets the loosely typed client64
 * token.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Windows;
using PrineTo.Services;

namespace PrineTo.Models
{
    public class LauncherConfigResponse
    {
        [JsonProperty("client_version")] public int ClientVersion { get; set; }
        [JsonProperty("remote_path")] public string RemotePath { get; set; } = "";
        [JsonProperty("launcher_size")] public long LauncherSize { get; set; }
        [JsonProperty("launcher_version")] public string LauncherVersion { get; set; } = "";
        [JsonProperty("launcher_download_url")] public string LauncherDownloadUrl { get; set; } = "";
        [JsonProperty("launcher_sha256")] public string LauncherSha256 { get; set; } = "";
        [JsonProperty("maintenance")] public bool Maintenance { get; set; }
        [JsonProperty("maintenance_message")] public string MaintenanceMessage { get; set; } = "";
        // true/false, or an object with an "enabled" flag
        [JsonProperty("client64")] public Newtonsoft.Json.Linq.JToken? Client64 { get; set; }
        /// <summary>
        /// Reports disabled only when client64 is an object whose "enabled" field parses to false.
        /// A bare true/false token, a missing or null field, or an unrecognized value all give null
        /// and so count as not disabled. For example, {"enabled":"off"} is disabled, {"enabled":2}
        /// is not, and client64: false is not a JObject, so it is not disabled.
        /// </summary>
        public bool IsClient64Disabled()
        {
            return Client64Flag("enabled") == false;
        }

        /// <summary>
        /// Three-valued parse of one field of the client64 object: true, false, or null when the
        /// field is absent, of another type, unrecognized, or when conversion throws.
        /// </summary>
        private bool? Client64Flag(string name)
        {
            try
            {
                if (!(Client64 is Newtonsoft.Json.Linq.JObject co)) return null;
                var f = co[name];
                if (f == null || f.Type == Newtonsoft.Json.Linq.JTokenType.Null) return null;
                if (f.Type == Newtonsoft.Json.Linq.JTokenType.Boolean) return f.ToObject<bool>();
                // Any non-zero integer means true, negatives included: 0 gives false and -1 gives
                // true.
                if (f.Type == Newtonsoft.Json.Linq.JTokenType.Integer) return f.ToObject<long>() != 0;
                if (f.Type == Newtonsoft.Json.Linq.JTokenType.String)
                {
                    // Trimming and invariant lowercasing make " YES " and "Off" match the lists
                    // below.
                    var s = (f.ToObject<string>() ?? "").Trim().ToLowerInvariant();
                    if (s == "false" || s == "0" || s == "no" || s == "off") return false;
                    if (s == "true" || s == "1" || s == "yes" || s == "on") return true;
                }
            }
            catch { }
            return null;
        }
    }

    /// <summary>
    /// When keys are absent the initializers remain: status "offline", realm name "Valor".
    /// </summary>
    public class ServerStatusResponse
    {
        [JsonProperty("online_players")] public int OnlinePlayers { get; set; }
        [JsonProperty("server_status")] public string ServerStatus { get; set; } = "offline";
        [JsonProperty("realm_name")] public string RealmName { get; set; } = "Valor";
        [JsonProperty("uptime")] public string Uptime { get; set; } = "";
    }

    public class NewsItemResponse
    {
        [JsonProperty("id")] public int Id { get; set; }
        [JsonProperty("title")] public string Title { get; set; } = "";
        [JsonProperty("description")] public string Description { get; set; } = "";
        [JsonProperty("image_url")] public string ImageUrl { get; set; } = "";
        [JsonProperty("url")] public string Url { get; set; } = "";
        [JsonProperty("date")] public string Date { get; set; } = "";
    }

    /// <summary>
    /// TotalSize and FileCount are kept as read from JSON and are not recomputed when SanitizePaths
    /// drops entries, so afterwards they can differ from Files.
    /// </summary>
    public class FileManifestResponse
    {
        // install_base_url is set by launcher, not from JSON
        [JsonIgnore] public string? InstallBaseUrl { get; set; }
        [JsonProperty("total_size")] public long TotalSize { get; set; }
        [JsonProperty("file_count")] public int FileCount { get; set; }
        /// <summary>
        /// Defaults to an empty list, but an explicit JSON null sets it to null, which
        /// SanitizePaths tolerates.
        /// </summary>
        [JsonProperty("files")] public List<FileEntry> Files { get; set; } = new();

        // Rejected-path counter
        [JsonIgnore] public int RejectedPathCount { get; set; }

        // Removes entries with unsafe paths.
        public int SanitizePaths()
        {
            // An empty or null list returns 0 and leaves RejectedPathCount unchanged.
            if (Files == null || Files.Count == 0) return 0;
            var kept = new List<FileEntry>(Files.Count);
            int bad = 0;
            foreach (var f in Files)
            {
                // Null entries are rejected too and are logged as "(null)".
                if (f != null && GameClient.IsSafeRelativePath(f.Path))
                {
                    kept.Add(f);
                    continue;
                }
                bad++;
                // Only the first five rejected paths get their own warning; the summary below
                // gives the total. For example, 12 bad entries out of 40 produce five per-path
                // warnings and one summary.
                if (bad <= 5) FileLogger.Warn($"Список файлов: недопустимый путь отброшен: {f?.Path ?? "(null)"}");
            }
            if (bad > 0)
            {
                // Files.Count is still the unfiltered count here because Files is replaced only
                // after this line.
                FileLogger.Warn($"Список файлов: отброшено недопустимых записей: {bad} из {Files.Count}");
                Files = kept;
                // The counter accumulates across calls; a second call on an already filtered list
                // adds 0.
                RejectedPathCount += bad;
            }
            return bad;
        }

        [JsonIgnore] public string Realmlist { get; set; } = "";
        [JsonIgnore] public string CatalogSha256 { get; set; } = "";
        [JsonIgnore] public string ReleaseVersion { get; set; } = "";
        [JsonIgnore] public List<string> CleanDirs { get; set; } = new();
        /// <summary>
        /// Flag lookups ignore key case, so "Foo" and "foo" are the same entry.
        /// </summary>
        [JsonIgnore] public Dictionary<string, string> Flags { get; set; } =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    }

    public class FileEntry
    {
        [JsonProperty("path")] public string Path { get; set; } = "";
        [JsonProperty("size")] public long Size { get; set; }
        [JsonProperty("hash")] public string Hash { get; set; } = "";
        [JsonProperty("install_only")] public bool InstallOnly { get; set; }
        /// <summary>
        /// Not read from the entry JSON, unlike Hash; it stays empty until code sets it.
        /// </summary>
        [JsonIgnore] public string SignedSha256 { get; set; } = "";
    }

    // Daily bonus
    public class BonusResponse
    {
        [JsonProperty("is_today")] public bool IsToday { get; set; }
        [JsonProperty("day")] public string Day { get; set; } = "";
        [JsonProperty("title")] public string Title { get; set; } = "";
        [JsonProperty("description")] public string Description { get; set; } = "";
        [JsonProperty("image_url")] public string ImageUrl { get; set; } = "";
    }

    public class NotificationResponse
    {
        [JsonProperty("active")] public bool Active { get; set; }
        [JsonProperty("message")] public string Message { get; set; } = "";
        /// <summary>
        /// Defaults to "info" when the key is absent.
        /// </summary>
        [JsonProperty("type")] public string Type { get; set; } = "info";
    }

    // Game events
    public class EventsResponse
    {
        [JsonProperty("holidays")] public List<HolidayEvent> Holidays { get; set; } = new();
        [JsonProperty("battlegrounds")] public List<BattlegroundEvent> Battlegrounds { get; set; } = new();
        [JsonProperty("world_bosses")] public List<WorldBossEvent> WorldBosses { get; set; } = new();
        /// <summary>
        /// Upcoming events reuse the HolidayEvent shape.
        /// </summary>
        [JsonProperty("next_events")] public List<HolidayEvent> NextEvents { get; set; } = new();
    }

    public class HolidayEvent
    {
        [JsonProperty("event_id")] public int EventId { get; set; }
        [JsonProperty("name")] public string Name { get; set; } = "";
        [JsonProperty("active")] public bool Active { get; set; }
        /// <summary>
        /// Each time comes both as a numeric value and as a preformatted string, and both are
        /// nullable, so missing keys stay null rather than becoming 0.
        /// </summary>
        [JsonProperty("ends_at")] public long? EndsAt { get; set; }
        [JsonProperty("ends_in")] public string? EndsIn { get; set; }
        [JsonProperty("starts_at")] public long? StartsAt { get; set; }
        [JsonProperty("starts_in")] public string? StartsIn { get; set; }
    }

    public class BattlegroundEvent
    {
        [JsonProperty("name")] public string Name { get; set; } = "";
        [JsonProperty("active")] public bool Active { get; set; }
        [JsonProperty("event_id")] public int EventId { get; set; }
        [JsonProperty("ends_at")] public long? EndsAt { get; set; }
        [JsonProperty("ends_in")] public string? EndsIn { get; set; }
        [JsonProperty("starts_at")] public long? StartsAt { get; set; }
        [JsonProperty("starts_in")] public string? StartsIn { get; set; }
        [JsonProperty("icon")] public string Icon { get; set; } = "";
    }

    public class WorldBossEvent
    {
        [JsonProperty("name")] public string Name { get; set; } = "";
        [JsonProperty("zone")] public string Zone { get; set; } = "";
        [JsonProperty("alive")] public bool Alive { get; set; }
        [JsonProperty("respawn_at")] public long? RespawnAt { get; set; }
        [JsonProperty("respawn_in")] public string? RespawnIn { get; set; }
    }

    // ---- result of file-manifest fetching logic -------------------

    public class ManifestFetchResult
    {
        public ManifestFetchStatus Status { get; set; }
        public FileManifestResponse? Manifest { get; set; }
        public string? ErrorMessage { get; set; }
        /// <summary>
        /// A non-null Manifest is also required, so Ok(null) still reports IsSuccess false.
        /// </summary>
        public bool IsSuccess => Status == ManifestFetchStatus.Ok && Manifest != null;

        public static ManifestFetchResult Ok(FileManifestResponse manifest) => new()
        { Status = ManifestFetchStatus.Ok, Manifest = manifest };

        /// <summary>
        /// Manifest stays null here, so even a status of Ok passed to Fail gives IsSuccess false.
        /// </summary>
        public static ManifestFetchResult Fail(ManifestFetchStatus status, string error) => new()
        { Status = status, ErrorMessage = error };
    }
}

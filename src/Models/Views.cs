/*
 * JSON response types for home-tab live data, world restart info and the daily bonus, deserialized
 * with Newtonsoft.Json by mapping snake_case keys onto properties. HomeLiveResponse holds the
 * nested online, realm, world boss and first-kill objects. Each of these is nullable, so a missing
 * section stays null, while the upcoming list defaults to empty.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace PrineTo.Models
{
    // Live data for the home tab: server online, realm, world boss, first kill, upcoming events.
    public class HomeLiveResponse
    {
        [JsonProperty("generated_at")] public long GeneratedAt { get; set; }
        [JsonProperty("online")] public OnlineInfo? Online { get; set; }
        [JsonProperty("realm")] public RealmInfo? Realm { get; set; }
        [JsonProperty("world_boss")] public WorldBossInfo? WorldBoss { get; set; }
        [JsonProperty("first_kill")] public FirstKillInfo? FirstKill { get; set; }
        [JsonProperty("upcoming")] public List<UpcomingEvent> Upcoming { get; set; } = new();
    }
    public class OnlineInfo
    {
        [JsonProperty("alliance")] public int Alliance { get; set; }
        [JsonProperty("horde")] public int Horde { get; set; }
        /// <summary>
        /// Total is read as sent and is not summed here from Alliance, Horde or Bots.
        /// </summary>
        [JsonProperty("total")] public int Total { get; set; }
        [JsonProperty("bots")] public int Bots { get; set; }
    }
    public class RealmInfo
    {
        /// <summary>
        /// When keys are absent the defaults remain: name "Valor", status "online".
        /// </summary>
        [JsonProperty("name")] public string Name { get; set; } = "Valor";
        [JsonProperty("status")] public string Status { get; set; } = "online";
        [JsonProperty("started_at")] public long? StartedAt { get; set; }
    }
    public class WorldBossInfo
    {
        [JsonProperty("name")] public string Name { get; set; } = "";
        [JsonProperty("alive")] public bool Alive { get; set; }
        [JsonProperty("respawn_at")] public long? RespawnAt { get; set; }
    }
    public class UpcomingEvent
    {
        [JsonProperty("id")] public string Id { get; set; } = "";
        [JsonProperty("type")] public string Type { get; set; } = "";
        [JsonProperty("state")] public string State { get; set; } = "";
        [JsonProperty("title")] public string Title { get; set; } = "";
        [JsonProperty("icon")] public string Icon { get; set; } = "";
        [JsonProperty("where")] public string Where { get; set; } = "";
        /// <summary>
        /// At is a non-nullable long, so a missing key reads as 0.
        /// </summary>
        [JsonProperty("at")] public long At { get; set; }
        [JsonProperty("url")] public string Url { get; set; } = "";
    }
    public class FirstKillInfo
    {
        [JsonProperty("raid_name")] public string RaidName { get; set; } = "";
        [JsonProperty("boss")] public string Boss { get; set; } = "";
        /// <summary>
        /// Guild and Leader are nullable, so either may be missing from a first-kill record.
        /// </summary>
        [JsonProperty("guild")] public string? Guild { get; set; }
        [JsonProperty("leader")] public string? Leader { get; set; }
        [JsonProperty("date")] public long Date { get; set; }
        [JsonProperty("mode")] public string Mode { get; set; } = "";
        [JsonProperty("icon")] public string Icon { get; set; } = "";
    }

    public class WorldResponse
    {
        [JsonProperty("restart")] public RestartInfo? Restart { get; set; }
    }
    public class RestartInfo
    {
        /// <summary>
        /// Time is a string while NextAt is a nullable number; DurationMin reads as 0 when absent.
        /// </summary>
        [JsonProperty("time")] public string Time { get; set; } = "";
        [JsonProperty("next_at")] public long? NextAt { get; set; }
        [JsonProperty("duration_min")] public int DurationMin { get; set; }
    }

    // ---- Daily Bonus (DailyBonus) --------------------
    public class BonusTodayResponse
    {
        [JsonProperty("available")] public bool Available { get; set; }
        /// <summary>
        /// A plain int read as sent; its numbering is not interpreted here.
        /// </summary>
        [JsonProperty("day_of_week")] public int DayOfWeek { get; set; }
        [JsonProperty("title")] public string Title { get; set; } = "";
        [JsonProperty("description")] public string Description { get; set; } = "";
    }
}

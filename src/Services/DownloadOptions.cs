/*
 * Holds download tuning settings with defaults and produces a bounded copy for use. Sanitized
 * takes a member-wise clone, so the caller's instance keeps its raw values, and clamps each
 * numeric setting into a fixed range. The two boolean switches pass through untouched.
 */
using Newtonsoft.Json;

namespace PrineTo.Services
{
    public sealed class DownloadOptions
    {
        public int MaxConnections { get; set; } = 6;
        public int MaxParallelFiles { get; set; } = 4;
        public long SegmentThreshold { get; set; } = 16L * 1024 * 1024;
        public int BlockSize { get; set; } = 8 * 1024 * 1024;

        public int StallTimeoutSec { get; set; } = 20;
        public int HeaderTimeoutSec { get; set; } = 30;
        public int SlowCheckSec { get; set; } = 15;
        public double SlowRatio { get; set; } = 0.25;
        public int MaxBackoffSec { get; set; } = 30;

        public bool AllowDirectFallback { get; set; } = true;
        public bool UseProxy { get; set; } = true;

        public int NotFoundGiveUpSec { get; set; } = 60;
        public int ServerMismatchGiveUpSec { get; set; } = 20 * 60;

        internal DownloadOptions Sanitized()
        {
            var o = (DownloadOptions)MemberwiseClone();
            o.MaxConnections = Clamp(o.MaxConnections, 1, 32);
            o.MaxParallelFiles = Clamp(o.MaxParallelFiles, 1, 16);
            o.BlockSize = Clamp(o.BlockSize, 256 * 1024, 256 * 1024 * 1024);
            // This runs after BlockSize is clamped, so the threshold is compared against the final
            // block size and never ends up below it. For example, a BlockSize of 100 KB becomes
            // 256 KB, and a 200 KB threshold is then raised to 256 KB. The threshold has no upper
            // bound.
            if (o.SegmentThreshold < o.BlockSize) o.SegmentThreshold = o.BlockSize;
            o.StallTimeoutSec = Clamp(o.StallTimeoutSec, 3, 600);
            o.HeaderTimeoutSec = Clamp(o.HeaderTimeoutSec, 3, 600);
            o.SlowCheckSec = Clamp(o.SlowCheckSec, 3, 600);
            // NaN fails every comparison, so it needs its own check; NaN and negatives become 0.
            // Positive infinity falls through here and is capped to 0.9 on the next line.
            if (double.IsNaN(o.SlowRatio) || o.SlowRatio < 0) o.SlowRatio = 0;
            if (o.SlowRatio > 0.9) o.SlowRatio = 0.9;
            o.MaxBackoffSec = Clamp(o.MaxBackoffSec, 1, 3600);
            o.NotFoundGiveUpSec = Clamp(o.NotFoundGiveUpSec, 5, 3600);
            o.ServerMismatchGiveUpSec = Clamp(o.ServerMismatchGiveUpSec, 5, 7200);
            return o;
        }

        static int Clamp(int v, int lo, int hi) => v < lo ? lo : (v > hi ? hi : v);
    }
}

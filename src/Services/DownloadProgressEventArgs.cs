/*
 * Carries one progress report from DownloadService. It holds a percent, status and detail text,
 * byte counts, ready-formatted speed, size and ETA strings, and the current file name. Every
 * string starts empty, not null.
 */
using System;

namespace PrineTo.Services
{
    /// <summary>Прогресс <see cref="DownloadService"/>.</summary>
    public class DownloadProgressEventArgs : EventArgs
    {
        public int Percent { get; set; }
        public string Status { get; set; } = "";
        public string Detail { get; set; } = "";

        public long BytesDone { get; set; }
        public long BytesTotal { get; set; }
        public string SpeedText { get; set; } = "";
        public string SizeText { get; set; } = "";

        public string CurrentFile { get; set; } = "";
        public string EtaText { get; set; } = "";
    }
}

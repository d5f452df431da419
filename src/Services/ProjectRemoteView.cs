/*
 * Mutable holder for one project's remote state: whether play is blocked and until when, a status
 * that starts as "open", and block, notice and status-link text.
 */
using System;

namespace PrineTo.Services
{
    public sealed class ProjectRemoteView
    {
        public bool PlayBlocked { get; set; }
        public DateTime? BlockUntilUtc { get; set; }
        public string Status { get; set; } = "open";
        public string BlockText { get; set; } = "";
        public string NoticeText { get; set; } = "";
        public string NoticeLevel { get; set; } = "";
        public string StatusUrl { get; set; } = "";
    }
}

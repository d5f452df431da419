namespace PrineTo.Services
{
    /// <summary>Что нашли, удалили и перенесли при очистке <see cref="ExtraCleanup"/>.</summary>
    public sealed class ExtraCleanupResult
    {
        public int Found { get; set; }
        public int Deleted { get; set; }
        /// <summary>Из них удалённые устаревшие папки.</summary>
        public int RemovedLegacyDirs { get; set; }
        public int Moved { get; set; }
        public string MovedTo { get; set; } = "";
        public int Limit { get; set; }
        public ExtraSkip Skip { get; set; }
        public string Reason { get; set; } = "";

        /// <summary>
        /// Any Skip value other than None marks the cleanup as skipped, whatever Found or Deleted
        /// hold.
        /// </summary>
        public bool Skipped { get { return Skip != ExtraSkip.None; } }
    }
}

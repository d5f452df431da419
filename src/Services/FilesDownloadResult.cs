/*
 * Holds the outcome of one selective DownloadService.DownloadFiles run, and Ok folds its flags
 * into a single success check.
 */
using System.Collections.Generic;

namespace PrineTo.Services
{
    /// <summary>Итог выборочного скачивания <see cref="DownloadService.DownloadFiles"/>.</summary>
    public sealed class FilesDownloadResult
    {
        public bool Busy { get; set; }
        public bool Cancelled { get; set; }
        public bool Stopped { get; set; }
        public string Error { get; set; } = "";
        public List<string> Failed { get; set; } = new List<string>();
        /// <summary>
        /// Ok is true only when the run was neither busy nor cancelled, Error is empty and Failed
        /// is empty; for example, one name in Failed makes it false.
        /// </summary>
        public bool Ok { get { return !Busy && !Cancelled && Error.Length == 0 && Failed.Count == 0; } }
    }
}

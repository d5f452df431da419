using System;
using System.Collections.Generic;

namespace PrineTo.Services
{
    /// <summary>Итог работы <see cref="DownloadService"/>.</summary>
    public sealed class DownloadJobSummary
    {
        public bool Cancelled { get; set; }
        public int Installed { get; set; }

        /// <summary>Байтов скачано и сколько ожидалось (0, если неизвестно).</summary>
        public long BytesDone { get; set; }
        /// <summary>
        /// 0 means unknown, and Percent then returns -1. Example: 50 of 200 bytes gives 25.
        /// BytesDone above BytesTotal is clamped to 100.
        /// </summary>
        public long BytesTotal { get; set; }

        /// <summary>Ошибка, по которой нельзя продолжать.</summary>
        public string Error { get; set; } = "";

        /// <summary>Имена выбранных файлов, которые не удалось установить.</summary>
        public List<string> Failed { get; set; } = new List<string>();

        /// <summary>Причина отказа по имени файла (без учёта регистра).</summary>
        public Dictionary<string, string> Reasons { get; set; }
            = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>0-100, либо -1, если общий размер неизвестен.</summary>
        public int Percent => BytesTotal <= 0 ? -1
            : (int)Math.Max(0, Math.Min(100, BytesDone * 100 / BytesTotal));
    }
}

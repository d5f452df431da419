namespace PrineTo.Services
{
    /// <summary>
    /// По каталогу и тому, что на диске: сколько останется загрузить и хватит ли места.
    /// </summary>
    public sealed class InstallEstimate
    {
        public long TotalBytes { get; set; }
        public long NeedBytes { get; set; }
        public long DiskNeedBytes { get; set; }

        /// <summary>Нужное место с запасом: +5% и 64 МБ.</summary>
        public long DiskWantBytes
        {
            // A zero or negative need gives 0. Example: a need of 1000 MB wants 1000 + 50 + 64 =
            // 1114 MB.
            get { return DiskNeedBytes > 0 ? DiskNeedBytes + DiskNeedBytes / 20 + (64L << 20) : 0; }
        }

        public long FreeBytes { get; set; } = -1;
        public string Drive { get; set; } = "";

        /// <summary>
        /// FreeBytes of -1 means free space is unknown, and that counts as enough.
        /// </summary>
        public bool EnoughSpace { get { return FreeBytes < 0 || FreeBytes >= DiskWantBytes; } }

        /// <summary>Нужно докачать лишь часть, а не всё.</summary>
        public bool Partly { get { return NeedBytes > 0 && NeedBytes < TotalBytes; } }
    }
}

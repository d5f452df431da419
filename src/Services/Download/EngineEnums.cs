namespace PrineTo.Services.Download
{
    internal enum FileStatus { Pending = 0, Activating, Active, Completing, Waiting, Done, Failed, Removed }

    /// <summary>Почему файл ждёт повторной попытки.</summary>
    internal enum WaitReason { None = 0, NotFound, SizeMismatch, Unstable, Md5Stale }

    /// <summary>Почему загрузчик прерван.</summary>
    internal enum AbortKind { Stop, Pause, Wake, Loser, File, Reroute, Stall, Slow }

    /// <summary>Чем закончилась одна выборка диапазона.</summary>
    internal enum FetchEnd
    {
        Done, Aborted, DiskFull, HttpError, LocalIo, ManifestMismatch, NotFound, Protocol, ProxyAuth,
        RangeIgnored, Server, Superseded, Throttled, Transport, VersionChanged
    }

    internal enum EngineOutcome { Completed, Cancelled, Stopped, Error }

    /// <summary>Что решил <see cref="HttpTransport.Tick"/>: строка о смене пути и нужна ли проба другого пути.</summary>
    internal struct PathVerdict
    {
        public string SwitchLog;
        public bool ProbeAlternate;
    }
}

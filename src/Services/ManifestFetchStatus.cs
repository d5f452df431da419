namespace PrineTo.Services
{
    /// <summary>Итог запроса манифеста (<see cref="PrineTo.Models.ManifestFetchResult"/>).</summary>
    public enum ManifestFetchStatus
    {
        Ok,
        Cancelled,
        NetworkError,
        InvalidResponse
    }
}

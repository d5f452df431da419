using System.Threading;
using System.Threading.Tasks;
using PrineTo.Models;

namespace PrineTo.Services
{
    /// <summary>Откуда берётся список файлов клиента. Ошибки возвращаются как <see cref="ManifestFetchResult.Fail"/>.</summary>
    public interface IManifestSource
    {
        Task<ManifestFetchResult> FetchAsync(CancellationToken ct);
    }
}

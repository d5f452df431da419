/*
 * Chooses between two public entry points of one game server, a direct address and a relay, by
 * probing both at once through ArenaGameRoute.ProbeAsync with the same auth and world ports and a
 * five-second timeout. SelectAsync prefers the direct address and falls back to the relay only
 * when the direct probe reports not ready; it returns the matching realmlist string, or null when
 * neither is ready.
 */
using System.Threading.Tasks;

namespace PrineTo.Services
{
    /// <summary>Два публичных входа Elvezo: прямой и резервный маршрут.</summary>
    internal static class ElvezoGameRoute
    {
        private const string DirectAddress = "203.0.113.10";
        private const string RelayAddress = "203.0.113.20";
        private const int AuthPort = 13724;
        private const int WorldPort = 18086;
        private static readonly System.TimeSpan ProbeTimeout = System.TimeSpan.FromMilliseconds(5000);

        /// <summary>
        /// Realmlist strings use address:port form with the auth port only; the world port is used
        /// only for probing.
        /// </summary>
        internal static readonly string DirectRealmlist = DirectAddress + ":" + AuthPort;
        internal static readonly string RelayRealmlist = RelayAddress + ":" + AuthPort;

        internal static Task<bool> IsDirectReadyAsync(System.Threading.CancellationToken token)
            => ArenaGameRoute.ProbeAsync(DirectAddress, AuthPort, WorldPort, ProbeTimeout, token);

        internal static Task<bool> IsRelayReadyAsync(System.Threading.CancellationToken token)
            => ArenaGameRoute.ProbeAsync(RelayAddress, AuthPort, WorldPort, ProbeTimeout, token);

        /// <summary>Возвращает первый полностью готовый вход. Прямой маршрут имеет приоритет;
        /// резервный выбирается, только если прямой не готов.</summary>
        internal static Task<string> SelectAsync(System.Threading.CancellationToken cancellationToken)
        {
            return SelectAsync(
                (address, token) => ArenaGameRoute.ProbeAsync(
                    address, AuthPort, WorldPort, ProbeTimeout, token),
                cancellationToken);
        }

        /// <summary>
        /// Both probes start before either is awaited, so the relay check runs alongside the direct
        /// one and its result is already on the way if the direct one fails. Taking the probe as a
        /// delegate lets a caller substitute its own check.
        /// </summary>
        internal static async Task<string> SelectAsync(
            System.Func<string, System.Threading.CancellationToken, Task<bool>> probe,
            System.Threading.CancellationToken cancellationToken)
        {
            using var probes = System.Threading.CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            Task<bool> direct = probe(DirectAddress, probes.Token);
            Task<bool> relay = probe(RelayAddress, probes.Token);
            try
            {
                bool directReady = await direct.ConfigureAwait(false);
                // This checks the caller's token rather than the linked one, so a caller's
                // cancellation surfaces as OperationCanceledException even if the probe has
                // already finished.
                cancellationToken.ThrowIfCancellationRequested();
                if (directReady)
                    return DirectRealmlist;

                bool relayReady = await relay.ConfigureAwait(false);
                cancellationToken.ThrowIfCancellationRequested();
                return relayReady ? RelayRealmlist : null;
            }
            finally
            {
                // Cancels any probe still running, such as the relay after the direct probe
                // succeeded, and waits for both so that neither outlives the linked source that
                // the using statement disposes.
                probes.Cancel();
                await Task.WhenAll(direct, relay).ConfigureAwait(false);
            }
        }
    }
}

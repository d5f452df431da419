/*
 * Decides which of two fixed IPv4 addresses the client should use by checking that each address
 * answers on an auth port and a world port with replies shaped like that server's handshake.
 * SelectAsync probes both addresses at once and prefers the direct address whenever its probe
 * passes. Otherwise it uses the relay, or returns null when neither passes. Each probe resolves
 * the host to IPv4, then runs the auth and world checks in parallel. Every check opens a fresh TCP
 * socket for each of its two attempts, and most network or reply mismatches count as a failed
 * check rather than an exception.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace PrineTo.Services
{
    internal static class ArenaGameRoute
    {
        internal const string Direct = "203.0.113.30";
        internal const string Relay = "203.0.113.20";
        /// <summary>
        /// This is the budget for one DNS wait and for one endpoint check. Each connect attempt
        /// gets half of it, so 5000 ms gives 2500 ms per attempt.
        /// </summary>
        private static readonly TimeSpan ProbeTimeout = TimeSpan.FromMilliseconds(5000);
        private const int AuthPort = 3724;
        private const int WorldPort = 8085;
        /// <summary>
        /// This is built once when the class initializes, so every probe in the process sends the
        /// same bytes, including the same random account name.
        /// </summary>
        private static readonly byte[] AuthProbe = CreateAuthProbe();

        /// <summary>
        /// This and the relay variant check one address with the default ports and timeout, without
        /// choosing between the two.
        /// </summary>
        internal static Task<bool> IsDirectReadyAsync(CancellationToken token)
        { return ProbeAsync(Direct, AuthPort, WorldPort, ProbeTimeout, token); }

        internal static Task<bool> IsRelayReadyAsync(CancellationToken token)
        { return ProbeAsync(Relay, AuthPort, WorldPort, ProbeTimeout, token); }

        /// <summary>
        /// This is the production overload. It plugs the real port probe into the selection logic,
        /// which can be given a substitute probe.
        /// </summary>
        internal static Task<string> SelectAsync(CancellationToken cancellationToken)
        {
            return SelectAsync((host, token) => ProbeAsync(host, AuthPort, WorldPort, ProbeTimeout, token), cancellationToken);
        }

        /// <summary>
        /// The result is the direct address when its probe returns true, else the relay when its
        /// probe returns true, else null. Caller cancellation is rethrown after a result is known
        /// instead of returning an address.
        /// </summary>
        internal static async Task<string> SelectAsync(
            Func<string, CancellationToken, Task<bool>> probe,
            CancellationToken cancellationToken)
        {
            // The linked source lets the finally block stop whichever probe is still running
            // without cancelling the caller's own token.
            using (var probes = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
            {
                // Probe both addresses independently; applying a timeout around a
                // sequential route made a slow direct candidate block the working relay.
                var direct = probe(Direct, probes.Token);
                var relay = probe(Relay, probes.Token);
                try
                {
                    // Direct is awaited first even if the relay finishes earlier. For example,
                    // relay true at 1 s and direct true at 3 s yields Direct at 3 s; relay is only
                    // consulted after direct returns false.
                    if (await direct.ConfigureAwait(false))
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        return Direct;
                    }
                    bool relayReady = await relay.ConfigureAwait(false);
                    cancellationToken.ThrowIfCancellationRequested();
                    // Null means neither address passed, so the caller has no verified route.
                    return relayReady ? Relay : null;
                }
                finally
                {
                    // The losing probe no longer matters once a usable address has
                    // been chosen. Cancel it and observe both tasks completely.
                    probes.Cancel();
                    // Awaiting both tasks here means neither probe is still running or holding a
                    // socket once this method returns or throws.
                    await Task.WhenAll(direct, relay).ConfigureAwait(false);
                }
            }
        }

        /// <summary>
        /// This returns true only when both the auth and world endpoints pass. DNS can take up to
        /// the timeout, then both checks run concurrently, each with its own two-attempt budget.
        /// </summary>
        internal static async Task<bool> ProbeAsync(
            string host,
            int authPort,
            int worldPort,
            TimeSpan timeout,
            CancellationToken cancellationToken)
        {
            IPAddress address = await ResolveAddressAsync(host, timeout, cancellationToken)
                .ConfigureAwait(false);
            if (address == null) return false;

            Task<bool> authTask = ConfirmEndpointAsync(
                address, authPort, timeout, ReadAuthChallengeAsync, cancellationToken);
            Task<bool> worldTask = ConfirmEndpointAsync(
                address, worldPort, timeout, ReadWorldChallengeAsync, cancellationToken);
            bool[] results = await Task.WhenAll(authTask, worldTask).ConfigureAwait(false);
            // The results follow the order the tasks were passed in: auth first, then world.
            return results[0] && results[1];
        }

        /// <summary>
        /// An IPv4 literal is returned as is, while an IPv6 literal yields null because the sockets
        /// below are IPv4 only. A host name is looked up, and the first IPv4 entry in resolver
        /// order is used.
        /// </summary>
        private static async Task<IPAddress> ResolveAddressAsync(
            string host,
            TimeSpan timeout,
            CancellationToken cancellationToken)
        {
            if (string.IsNullOrWhiteSpace(host)) return null;
            IPAddress literal;
            if (IPAddress.TryParse(host.Trim(), out literal))
                return literal.AddressFamily == AddressFamily.InterNetwork ? literal : null;

            try
            {
                Task<IPAddress[]> lookup = Dns.GetHostAddressesAsync(host.Trim());
                // The lookup races a delay of the full timeout. If the delay finishes first,
                // because of the timeout or caller cancellation, the host is treated as
                // unresolved.
                if (await Task.WhenAny(lookup, Task.Delay(timeout, cancellationToken))
                    .ConfigureAwait(false) != lookup)
                {
                    // The native client still has its bounded address fallback.
                    // Do not block browser launch on a platform resolver call.
                    return null;
                }
                foreach (IPAddress candidate in await lookup.ConfigureAwait(false))
                    if (candidate.AddressFamily == AddressFamily.InterNetwork) return candidate;
                return null;
            }
            catch (SocketException) { return null; }
            catch (ArgumentException) { return null; }
            catch (OperationCanceledException) { return null; }
        }

        /// <summary>
        /// This makes at most two attempts, each limited to half the timeout, and returns true as
        /// soon as one connects and passes the given verifier. A refused connect, a closed stream,
        /// a deadline or a verifier returning false all move on to the next attempt.
        /// </summary>
        private static async Task<bool> ConfirmEndpointAsync(
            IPAddress address,
            int port,
            TimeSpan timeout,
            Func<NetworkStream, CancellationToken, Task<bool>> verify,
            CancellationToken cancellationToken)
        {
            // The route must be usable by both client phases. Give each reachable endpoint two
            // short attempts inside the shared budget so one dropped SYN does not make the browser
            // enter on a different 3.148 endpoint than the native client will use afterwards.
            TimeSpan attemptBudget = TimeSpan.FromTicks(timeout.Ticks / 2);
            // Caller cancellation stops further attempts, and the method then returns false.
            for (int attempt = 0; attempt < 2 && !cancellationToken.IsCancellationRequested; attempt++)
            {
                using (var deadline = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
                {
                    deadline.CancelAfter(attemptBudget);
                    using (var client = new Socket(
                        AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp))
                    {
                        // Closing the socket on the deadline aborts a connect that has no token of
                        // its own. ConnectAsync then sees SocketException or
                        // ObjectDisposedException and reports false.
                        CancellationTokenRegistration abort = deadline.Token.Register(
                            () => client.Close());
                        using (abort)
                        {
                            if (!await ConnectAsync(client, address, port).ConfigureAwait(false))
                                continue;
                            try
                            {
                                // The stream does not own the socket because the enclosing using
                                // block already disposes it.
                                using (var stream = new NetworkStream(client, ownsSocket: false))
                                {
                                    // Even after a passing reply, a caller cancellation that
                                    // arrived in the meantime turns the result into false.
                                    if (await verify(stream, deadline.Token).ConfigureAwait(false))
                                        return !cancellationToken.IsCancellationRequested;
                                }
                            }
                            catch (IOException) { continue; }
                            catch (InvalidOperationException) { continue; }
                            catch (OperationCanceledException) { continue; }
                        }
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// This wraps the Begin/End connect pair into a Task. Cancellation comes only from the
        /// socket being closed by the deadline registration.
        /// </summary>
        private static async Task<bool> ConnectAsync(Socket client, IPAddress address, int port)
        {
            try
            {
                await Task.Factory.FromAsync(
                    (callback, state) => client.BeginConnect(address, port, callback, state),
                    client.EndConnect,
                    null).ConfigureAwait(false);
                return true;
            }
            catch (SocketException) { return false; }
            catch (ObjectDisposedException) { return false; }
        }

        /// <summary>
        /// An account name of 4 fixed letters plus 8 uppercase hex digits gives 12 characters, so
        /// the second 16-bit value is 30 + 12 = 42. That equals the count of bytes written after
        /// it: 4 + 3 + 2 + 12 + 4 + 4 + 1 + 12. BinaryWriter writes the 16-bit and 32-bit values
        /// little-endian.
        /// </summary>
        private static byte[] CreateAuthProbe()
        {
            string account = "KNET" + Guid.NewGuid().ToString("N").Substring(0, 8).ToUpperInvariant();
            using (var buffer = new MemoryStream())
            using (var writer = new BinaryWriter(buffer))
            {
                writer.Write((ushort)0);
                writer.Write((ushort)(30 + account.Length));
                writer.Write(System.Text.Encoding.ASCII.GetBytes("WoW\0"));
                writer.Write(new byte[] { 3, 3, 5 });
                writer.Write((ushort)12340);
                writer.Write(System.Text.Encoding.ASCII.GetBytes("68x\0niW\0URur"));
                writer.Write((int)0);
                writer.Write(new byte[] { 127, 0, 0, 1 });
                writer.Write((byte)account.Length);
                writer.Write(System.Text.Encoding.ASCII.GetBytes(account));
                return buffer.ToArray();
            }
        }

        /// <summary>
        /// The request is sent first, then exactly 3 reply bytes are read. The check passes only
        /// when the first two bytes are 0 and the third is 0 or 4; fewer than 3 bytes before close
        /// fails.
        /// </summary>
        private static async Task<bool> ReadAuthChallengeAsync(
            NetworkStream stream,
            CancellationToken token)
        {
            await stream.WriteAsync(AuthProbe, 0, AuthProbe.Length, token).ConfigureAwait(false);
            byte[] reply = new byte[3];
            return await ReadAsync(stream, reply, token).ConfigureAwait(false)
                && reply[0] == 0
                && reply[1] == 0
                && (reply[2] == 0 || reply[2] == 4);
        }

        /// <summary>
        /// Nothing is sent; the check waits for the server to send first. The first two header
        /// bytes form a big-endian size: 0x00, 0x2A gives 42. Bytes three and four must equal 236
        /// and 1, and then size minus 2 more bytes (40 here) must arrive.
        /// </summary>
        private static async Task<bool> ReadWorldChallengeAsync(
            NetworkStream stream,
            CancellationToken token)
        {
            byte[] header = new byte[4];
            if (!await ReadAsync(stream, header, token).ConfigureAwait(false)) return false;
            int packetSize = (header[0] << 8) | header[1];
            // Sizes outside 6 to 512 are rejected before allocating, which also keeps the
            // following read at 4 bytes or more.
            if (header[2] != 236 || header[3] != 1 || packetSize < 6 || packetSize > 512)
                return false;
            return await ReadAsync(
                stream, new byte[packetSize - 2], token).ConfigureAwait(false);
        }

        /// <summary>
        /// This loops because a stream read may return fewer bytes than requested. It returns false
        /// if the peer closes before the buffer is full, and lets cancellation surface as an
        /// exception for the caller to catch.
        /// </summary>
        private static async Task<bool> ReadAsync(
            NetworkStream stream,
            byte[] buffer,
            CancellationToken token)
        {
            int offset = 0;
            while (offset < buffer.Length)
            {
                int read = await stream.ReadAsync(
                    buffer, offset, buffer.Length - offset, token).ConfigureAwait(false);
                if (read == 0) return false;
                offset += read;
            }
            return true;
        }
    }
}

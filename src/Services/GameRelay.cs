/*
 * Runs a helper copy of the current executable that listens on two loopback ports and forwards
 * each accepted game connection over a pinned TLS channel to a remote relay. On the parent side,
 * OpenAsync starts the helper with Command plus a project word and waits up to 25 seconds for a
 * READY line on its stdout. HoldUntilExit then sends the game's process id on stdin, so the helper
 * keeps forwarding until that process exits. On the helper side, RunWorker opens one verified
 * Channel per port before printing READY, and AcceptAsync gives that warmed channel to the first
 * local connection; later connections get fresh channels through Channel.Start.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;

namespace PrineTo.Services
{
    internal sealed class GameRelay : IDisposable
    {
        /// <summary>
        /// OpenAsync passes this as the helper's first argument, followed by "arena" or "elvezo",
        /// which becomes RunWorker's project.
        /// </summary>
        internal const string Command = "--velletor-game-relay";
        internal const string Host = "203.0.113.10";
        /// <summary>
        /// Compared with the uppercase hex SHA-256 of the leaf certificate's public key, without
        /// dashes, as the validation callback in Channel.Open formats it.
        /// </summary>
        private const string PublicKeyPin = "1066A559061B3A3FEA412F5598D46797B9C57C52BD37777572754856C399E357";

        /// <summary>Tests: relay host instead of Host.</summary>
        internal static string HostOverride { get; set; }

        /// <summary>Tests: relay port instead of 8444.</summary>
        internal static int? PortOverride { get; set; }

        /// <summary>Tests: public key pin instead of PublicKeyPin.</summary>
        internal static string PublicKeyPinOverride { get; set; }

        /// <summary>
        /// Both listeners bind to this loopback address, and Address must name the same auth port
        /// that RunWorker binds: 3724 for arena, 13724 otherwise.
        /// </summary>
        private const string Loopback = "127.0.100.200";
        /// <summary>
        /// The helper process, owned by this instance until HoldUntilExit releases it or Dispose
        /// kills it.
        /// </summary>
        private readonly Process _worker;

        private GameRelay(Process worker, bool arena)
        {
            _worker = worker;
            Address = Loopback + (arena ? ":3724" : ":13724");
        }

        internal string Address
        {
            get;
        }

        internal static async Task<GameRelay> OpenAsync(bool arena, CancellationToken token)
        {
            // Assembly.Location can be empty when the assembly was not loaded from a file, so the
            // main module's path is used as the executable to restart.
            var self = typeof(GameRelay).Assembly.Location;
            if (string.IsNullOrWhiteSpace(self) || !File.Exists(self))
                using (var current = Process.GetCurrentProcess())
                    self = current.MainModule.FileName;
            // All three streams are redirected: stdout carries READY, stdin carries the game's
            // process id, and stderr carries the error text RunWorker writes on failure.
            var worker = Process.Start(new ProcessStartInfo(self, Command + (arena ? " arena" : " elvezo"))
            {
                UseShellExecute = false, CreateNoWindow = true, RedirectStandardInput = true,
                RedirectStandardOutput = true, RedirectStandardError = true
            }) ?? throw new IOException("Could not start the relay helper.");
            // Reading stderr starts at once, so a full stderr pipe does not stall the helper while
            // the parent waits on stdout.
            var stderrTask = worker.StandardError.ReadToEndAsync();
            // The relay is created before the wait so that the catch block can kill the helper on
            // timeout, cancellation or a bad answer.
            GameRelay relay = new GameRelay(worker, arena);
            try
            {
                Task<string> answer = worker.StandardOutput.ReadLineAsync();
                // The delay finishes either after 25 seconds or when the token is cancelled; the
                // next line separates cancellation from a plain timeout.
                if (await Task.WhenAny(answer, Task.Delay(TimeSpan.FromSeconds(25), token)).ConfigureAwait(false) != answer)
                {
                    token.ThrowIfCancellationRequested();
                    throw new IOException("The relay helper did not become ready.");
                }
                // Anything other than exactly "READY" fails, including null when the helper closes
                // stdout after writing its error to stderr.
                if (await answer.ConfigureAwait(false) != "READY")
                {
                    string workerDetail = "";
                    try
                    {
                        // The helper is given up to 500 ms to finish its stderr output; if it
                        // takes longer, the error carries no detail.
                        if (await Task.WhenAny(stderrTask, Task.Delay(500)).ConfigureAwait(false) == stderrTask)
                        {
                            string e = await stderrTask.ConfigureAwait(false);
                            workerDetail = (e ?? "").Replace('\r', ' ').Replace('\n', ' ').Trim();
                        }
                    }
                    catch { }
                    // Line breaks were already turned into spaces, and capping at 300 characters
                    // keeps the message short.
                    if (workerDetail.Length > 300) workerDetail = workerDetail.Substring(0, 300);
                    throw new IOException(workerDetail.Length > 0
                        ? "The relay helper could not open both connections: " + workerDetail
                        : "The relay helper could not open both connections.");
                }
                // Cancellation that arrives after READY still discards the relay through the catch
                // block.
                token.ThrowIfCancellationRequested();
                return relay;
            }
            catch
            {
                relay.Dispose();
                throw;
            }
        }

        /// <summary>
        /// Must run within 40 seconds of READY, because RunWorker stops waiting after that. The id
        /// goes out as invariant decimal digits, since the helper parses it with NumberStyles.None.
        /// Closing stdin and disposing the Process object release this instance's hold; the helper
        /// keeps running until the game exits.
        /// </summary>
        internal void HoldUntilExit(Process game)
        {
            _worker.StandardInput.WriteLine(game.Id.ToString(CultureInfo.InvariantCulture));
            _worker.StandardInput.Close();
            _worker.Dispose();
        }

        public void Dispose()
        {
            // InvalidOperationException covers a process that is not available to query and
            // Win32Exception a kill that failed. Both are ignored so that Dispose never throws.
            try { if (!_worker.HasExited) _worker.Kill(); }
            catch (InvalidOperationException) { }
            catch (Win32Exception) { }
            finally { try { _worker.Dispose(); } catch { } }
        }

        /// <summary>
        /// Entry point of the helper process. Runs until the game exits, until the 40-second wait
        /// for its id lapses, or until setup fails.
        /// </summary>
        internal static void RunWorker(string project)
        {
            // Any other project returns without writing READY, so OpenAsync reads end-of-stream
            // and reports failure.
            if (project != "arena" && project != "elvezo") return;
            using (var stdin = new StreamReader(Console.OpenStandardInput()))
            using (var stdout = new StreamWriter(Console.OpenStandardOutput()) { AutoFlush = true })
            using (var lifetime = new CancellationTokenSource())
            {
                bool arena = project == "arena";
                // Ports are auth 3724 and world 8085 for arena, and 13724 and 18086 otherwise.
                // Purpose bytes are 1 and 2 for arena, 3 and 4 otherwise.
                var auth = new TcpListener(IPAddress.Parse(Loopback), arena ? 3724 : 13724);
                var world = new TcpListener(IPAddress.Parse(Loopback), arena ? 8085 : 18086);
                try
                {
                    // Both ports are bound before READY is written, so the game can connect as
                    // soon as the parent hands out Address.
                    StartListenerWithRetry(auth);
                    StartListenerWithRetry(world);
                    // Channel.Open blocks on network I/O, so both channels are opened in parallel
                    // on the thread pool.
                    var authInitial = Task.Run(() => Channel.Open(arena ? (byte)1 : (byte)3, lifetime.Token));
                    var worldInitial = Task.Run(() => Channel.Open(arena ? (byte)2 : (byte)4, lifetime.Token));
                    try
                    {
                        // If either open fails, the one that succeeded is disposed before
                        // rethrowing, and the outer catch writes the error to stderr for
                        // OpenAsync.
                        Task.WhenAll(authInitial, worldInitial).GetAwaiter().GetResult();
                    }
                    catch
                    {
                        if (authInitial.Status == TaskStatus.RanToCompletion) authInitial.Result.Dispose();
                        if (worldInitial.Status == TaskStatus.RanToCompletion) worldInitial.Result.Dispose();
                        throw;
                    }
                    // The accept loops start before READY, so a connection that arrives straight
                    // away is already served.
                    var authClients = AcceptAsync(auth, arena ? (byte)1 : (byte)3, authInitial.Result, lifetime.Token);
                    var worldClients = AcceptAsync(world, arena ? (byte)2 : (byte)4, worldInitial.Result, lifetime.Token);
                    try
                    {
                        stdout.WriteLine("READY");
                        var resume = stdin.ReadLineAsync();
                        // A timeout, end of input or anything other than plain digits skips
                        // waiting on the game and goes straight to shutdown. GetProcessById throws
                        // ArgumentException for a process that is gone, which the outer filter
                        // reports.
                        if (resume.Wait(TimeSpan.FromSeconds(40)) && int.TryParse(resume.Result, NumberStyles.None,
                                CultureInfo.InvariantCulture, out int gameId))
                            using (var game = Process.GetProcessById(gameId))
                                game.WaitForExit();
                    }
                    finally
                    {
                        // Cancelling first lets each accept loop treat the exceptions caused by
                        // Stop as shutdown. The final wait lets both loops cancel and finish their
                        // active forward.
                        lifetime.Cancel();
                        auth.Stop();
                        world.Stop();
                        Task.WhenAll(authClients, worldClients).GetAwaiter().GetResult();
                    }
                }
                catch (Exception ex) when (ex is IOException || ex is SocketException
                    || ex is ArgumentException || ex is InvalidOperationException || ex is OperationCanceledException)
                {
                    // Wrapped in its own try because stderr may already be unusable; this line is
                    // the detail OpenAsync shows.
                    try { Console.Error.WriteLine(ex.GetType().Name + ": " + ex.Message); } catch { }
                }
                finally
                {
                    // Covers paths that leave before the inner finally, such as a failed listener
                    // start or channel open.
                    auth.Stop();
                    world.Stop();
                }
            }
        }

        /// <summary>
        /// Uses a backlog of 2 and retries only AddressAlreadyInUse, sleeping 150 ms between tries.
        /// Attempts 0 to 5 retry, so there are seven tries in all and about 900 ms of waiting; the
        /// seventh failure, and any other socket error, is thrown.
        /// </summary>
        private static void StartListenerWithRetry(TcpListener listener)
        {
            for (int attempt = 0; ; attempt++)
            {
                try { listener.Start(2); break; }
                catch (SocketException exception)
                    when (attempt < 6 && exception.SocketErrorCode == SocketError.AddressAlreadyInUse)
                { Thread.Sleep(150); }
            }
        }

        /// <summary>
        /// Serves one connection at a time per port. Each newly accepted client replaces the
        /// current forward, so at most one upstream channel per listener is live.
        /// </summary>
        private static async Task AcceptAsync(TcpListener listener, byte purpose, Channel warmed,
            CancellationToken lifetime)
        {
            CancellationTokenSource session = null;
            Task transfer = Task.CompletedTask;
            // Only the first accepted client gets the warmed channel; after that, first is null
            // and Channel.Start opens new ones.
            Channel first = warmed;
            try
            {
                while (!lifetime.IsCancellationRequested)
                {
                    TcpClient local = await listener.AcceptTcpClientAsync().ConfigureAwait(false);
                    // A client accepted just as shutdown began is dropped rather than forwarded.
                    if (lifetime.IsCancellationRequested)
                    {
                        local.Dispose();
                        break;
                    }
                    // The previous session is cancelled and awaited before the next one starts, so
                    // two forwards never share a port.
                    if (session != null)
                    {
                        session.Cancel();
                        await transfer.ConfigureAwait(false);
                        session.Dispose();
                    }
                    session = CancellationTokenSource.CreateLinkedTokenSource(lifetime);
                    transfer = ForwardAsync(local, purpose, first, session.Token);
                    first = null;
                }
            }
            catch (Exception exception) when (lifetime.IsCancellationRequested &&
                (exception is SocketException || exception is InvalidOperationException || exception is OperationCanceledException))
            { }
            finally
            {
                // Disposes the warmed channel if no client ever connected.
                first?.Dispose();
                if (session != null)
                {
                    session.Cancel();
                    await transfer.ConfigureAwait(false);
                    session.Dispose();
                }
            }
        }

        /// <summary>
        /// The token registration closes the local socket, which ends a pending copy or channel
        /// start when the session is replaced or shut down.
        /// </summary>
        private static async Task ForwardAsync(TcpClient local, byte purpose, Channel warmed, CancellationToken token)
        {
            using (local)
            using (token.Register(local.Close))
            {
                try
                {
                    local.NoDelay = true;
                    // Channel.Start uses blocking TLS I/O, so it runs on the pool, limited to 15
                    // seconds and also stopped by the session token.
                    Channel channel = await Task.Run(() =>
                    {
                        using (var timeout = CancellationTokenSource.CreateLinkedTokenSource(token))
                        {
                            timeout.CancelAfter(TimeSpan.FromSeconds(15));
                            return Channel.Start(purpose, warmed, timeout.Token);
                        }
                    }).ConfigureAwait(false);
                    using (channel)
                    using (token.Register(channel.Abort))
                    {
                        var client = local.GetStream();
                        Task send = client.CopyToAsync(channel.Stream);
                        Task receive = channel.Stream.CopyToAsync(client);
                        // When one direction ends, both sockets are closed so the other copy stops
                        // as well. The exceptions this causes are then observed by WhenAll and
                        // absorbed by the filter below.
                        await Task.WhenAny(send, receive).ConfigureAwait(false);
                        local.Close();
                        channel.Abort();
                        await Task.WhenAll(send, receive).ConfigureAwait(false);
                    }
                }
                catch (Exception exception) when (exception is IOException || exception is SocketException ||
                    exception is InvalidOperationException || exception is OperationCanceledException)
                { }
            }
        }

        /// <summary>
        /// A TLS connection to the relay that has passed the echo challenge; _age lets Start
        /// discard a warmed channel older than three minutes.
        /// </summary>
        private sealed class Channel : IDisposable
        {
            private readonly TcpClient _client;
            internal SslStream Stream { get; }
            private readonly Stopwatch _age = Stopwatch.StartNew();

            private Channel(TcpClient client, SslStream stream)
            {
                _client = client;
                Stream = stream;
            }

            internal static Channel Open(byte purpose, CancellationToken token)
            {
                // Five attempts but only four waits: the last failure falls straight through to
                // the final throw.
                int[] waits = { 150, 300, 600, 1000 };
                for (int attempt = 0; attempt < 5; attempt++)
                {
                    token.ThrowIfCancellationRequested();
                    var client = new TcpClient { NoDelay = true };
                    SslStream stream = null;
                    // Closing the socket on cancellation breaks out of a blocking connect,
                    // handshake or read.
                    using (token.Register(client.Close))
                    {
                        try
                        {
                            // A connect that has not finished within 2 seconds counts as a failed
                            // attempt; connect errors arrive wrapped in AggregateException, which
                            // the catch includes.
                            if (!client.ConnectAsync(HostOverride ?? Host, PortOverride ?? 8444).Wait(TimeSpan.FromMilliseconds(2000)))
                                throw new IOException("The verified relay did not accept the connection.");
                            // Acceptance depends only on the leaf certificate: the current UTC
                            // time must lie within its validity dates, and the SHA-256 of its
                            // public key, as uppercase hex without dashes, must equal the pin.
                            stream = new SslStream(client.GetStream(), false, (_, cert, __, ___) =>
                            {
                                if (cert == null) return false;
                                using (var leaf = new X509Certificate2(cert))
                                using (var sha = SHA256.Create())
                                {
                                    var now = DateTime.UtcNow;
                                    if (now < leaf.NotBefore.ToUniversalTime() || now > leaf.NotAfter.ToUniversalTime())
                                        return false;
                                    string hash = BitConverter.ToString(sha.ComputeHash(leaf.GetPublicKey())).Replace("-", "");
                                    return hash == (PublicKeyPinOverride ?? PublicKeyPin);
                                }
                            });
                            client.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.KeepAlive, true);
                            // These 2-second limits cover the handshake and the challenge
                            // exchange; Start later replaces them.
                            stream.ReadTimeout = 2000;
                            stream.WriteTimeout = 2000;
                            // TLS 1.2 only, with no revocation check.
                            stream.AuthenticateAsClient(HostOverride ?? Host, null, System.Security.Authentication.SslProtocols.Tls12,
                                false);
                            // The 17-byte challenge is the tag "KLR2", the purpose byte, and 12
                            // random bytes. The relay must echo all 17 exactly, and the loop
                            // collects the echo across short reads.
                            byte[] challenge = new byte[17];
                            using (var random = RandomNumberGenerator.Create()) random.GetBytes(challenge);
                            challenge[0] = (byte)'K'; challenge[1] = (byte)'L'; challenge[2] = (byte)'R';
                            challenge[3] = (byte)'2'; challenge[4] = purpose;
                            stream.Write(challenge, 0, challenge.Length);
                            byte[] echo = new byte[challenge.Length];
                            int read = 0;
                            while (read < echo.Length)
                            {
                                int n = stream.Read(echo, read, echo.Length - read);
                                if (n == 0) throw new IOException("The relay did not acknowledge this connection.");
                                read += n;
                            }
                            if (!echo.SequenceEqual(challenge))
                                throw new IOException("The relay response did not match the connection challenge.");
                            token.ThrowIfCancellationRequested();
                            return new Channel(client, stream);
                        }
                        catch (Exception exception) when (
                            exception is IOException || exception is SocketException ||
                            exception is AuthenticationException || exception is AggregateException ||
                            exception is InvalidOperationException || exception is OperationCanceledException)
                        {
                            // After a failure the attempt's resources are freed. Unless cancelled,
                            // the loop then waits the listed delay plus 0 to 127 ms taken from the
                            // timestamp's low seven bits; for example, attempt 2 waits 600 to 727
                            // ms.
                            stream?.Dispose();
                            client.Dispose();
                            token.ThrowIfCancellationRequested();
                            if (attempt < waits.Length)
                            {
                                int jitter = (int)(Stopwatch.GetTimestamp() & 127);
                                if (token.WaitHandle.WaitOne(waits[attempt] + jitter))
                                    token.ThrowIfCancellationRequested();
                            }
                        }
                    }
                }
                throw new IOException("Could not verify a data path to the Netherlands relay.");
            }

            /// <summary>
            /// Turns a channel into a live game connection. It writes byte 1 and expects byte 1
            /// back within 3.5 seconds, then removes the timeouts so an idle game connection is not
            /// cut off. Only a failed exchange is retried, up to three times with a freshly opened
            /// channel; a failure of Open itself ends Start.
            /// </summary>
            internal static Channel Start(byte purpose, Channel channel, CancellationToken token)
            {
                if (channel != null && channel._age.Elapsed > TimeSpan.FromMinutes(3))
                {
                    channel.Dispose();
                    channel = null;
                }
                for (int attempt = 0; attempt < 3; attempt++)
                {
                    // The channel is disposed before throwing because the caller never receives
                    // it.
                    if (token.IsCancellationRequested)
                    {
                        channel?.Dispose();
                        token.ThrowIfCancellationRequested();
                    }
                    if (channel == null) channel = Open(purpose, token);
                    // Cancellation aborts the socket so that a ReadByte blocked on the relay
                    // returns.
                    using (token.Register(channel.Abort))
                    {
                        try
                        {
                            channel.Stream.ReadTimeout = 3500;
                            channel.Stream.WriteByte(1);
                            if (channel.Stream.ReadByte() != 1)
                                throw new IOException("The relay did not connect to the game server.");
                            channel.Stream.ReadTimeout = Timeout.Infinite;
                            channel.Stream.WriteTimeout = Timeout.Infinite;
                            return channel;
                        }
                        catch (Exception exception) when (exception is IOException ||
                            exception is SocketException || exception is InvalidOperationException)
                        {
                            channel.Dispose();
                            channel = null;
                            continue;
                        }
                    }
                }
                throw new IOException("Could not open a fresh game connection through the relay.");
            }

            /// <summary>
            /// Closes only the socket, leaving the SslStream for Dispose; token registrations use
            /// it to break blocking reads and copies.
            /// </summary>
            internal void Abort() => _client.Close();
            public void Dispose() { _client.Dispose(); Stream.Dispose(); }
        }
    }
}

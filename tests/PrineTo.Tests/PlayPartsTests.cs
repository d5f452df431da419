/*
 * Tests the pieces behind starting the game: the relay helper worker, the choice between direct
 * and relay routes, crash detection from files the client leaves, and the 64-bit client file plan
 * and integrity check. Loopback servers play the remote side: RelayServer acts as the TLS relay
 * and RealmServer as the auth and world ports. RelayWorker runs GameRelay.RunWorker on a thread
 * with the process's stdin and stdout redirected through pipes. Statics such as GameRelay's
 * overrides and GameClient.Profile are set per test and restored in finally blocks.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32.SafeHandles;
using PrineTo.Models;
using PrineTo.Services;
using Xunit;

namespace PrineTo.Tests
{
    /// <summary>The parts of "Play": relay helper, route choice, crash watch and the 64-bit client plan.</summary>
    public class PlayPartsTests
    {
        // ---------- relay helper (ZalraZo.exe --velletor-game-relay arena) ----------

        /// <summary>
        /// Plays the verified relay on 127.0.0.1: TLS with a self-signed certificate, echoes the
        /// 17-byte challenge (or a changed copy), answers 1 to the 1 that makes a channel live, then answers "ping" with "pong".
        /// </summary>
        private sealed class RelayServer : IDisposable
        {
            /// <summary>
            /// Port 0 lets the system pick a free port, which is read back after Start.
            /// </summary>
            private readonly TcpListener _listener = new TcpListener(IPAddress.Loopback, 0);
            private readonly X509Certificate2 _cert;
            /// <summary>
            /// When set, the echoed challenge has its last byte flipped.
            /// </summary>
            private readonly bool _garbleEcho;
            /// <summary>
            /// Byte 4 of each challenge received, one per channel opened; the success test expects
            /// 1 and 2.
            /// </summary>
            public readonly ConcurrentQueue<byte> Purposes = new ConcurrentQueue<byte>();
            /// <summary>
            /// The 4-byte game payloads that arrived through a live channel.
            /// </summary>
            public readonly ConcurrentQueue<string> GameBytes = new ConcurrentQueue<string>();

            public RelayServer(bool garbleEcho = false)
            {
                _garbleEcho = garbleEcho;
                // A fresh P-256 key and a self-signed certificate valid from one day before now to
                // one day after.
                using (var key = ECDsa.Create(ECCurve.NamedCurves.nistP256))
                    _cert = new CertificateRequest("CN=relay", key, HashAlgorithmName.SHA256)
                        .CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1));
                // The pin is upper-case hex of SHA-256 over the certificate's public key bytes;
                // tests hand it to GameRelay as the expected pin.
                Pin = Convert.ToHexString(SHA256.HashData(_cert.GetPublicKey()));
                _listener.Start();
                Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
                // The accept loop ends when Dispose stops the listener and AcceptTcpClientAsync
                // throws; each client is served on its own task.
                _ = Task.Run(async () =>
                {
                    while (true)
                    {
                        TcpClient c;
                        try { c = await _listener.AcceptTcpClientAsync(); }
                        catch (Exception) { return; }
                        _ = Task.Run(() => ServeAsync(c));
                    }
                });
            }

            public int Port { get; }
            public string Pin { get; }

            /// <summary>
            /// Each connection gets 10 seconds in total. Any failure ends it silently, including a
            /// client that rejects the certificate.
            /// </summary>
            private async Task ServeAsync(TcpClient client)
            {
                using (client)
                using (var tls = new SslStream(client.GetStream()))
                using (var cts = new CancellationTokenSource(TimeSpan.FromSeconds(10)))
                {
                    try
                    {
                        // Offers TLS 1.2 only, with the self-signed certificate.
                        await tls.AuthenticateAsServerAsync(new SslServerAuthenticationOptions
                        { ServerCertificate = _cert, EnabledSslProtocols = SslProtocols.Tls12 }, cts.Token);
                        var challenge = new byte[17];
                        await tls.ReadExactlyAsync(challenge, cts.Token);
                        Purposes.Enqueue(challenge[4]);
                        if (_garbleEcho) challenge[16] ^= 0xFF;
                        await tls.WriteAsync(challenge, cts.Token);
                        var one = new byte[1];
                        await tls.ReadExactlyAsync(one, cts.Token);
                        // Any byte other than 1 ends the channel before it goes live.
                        if (one[0] != 1) return;
                        await tls.WriteAsync(one, cts.Token);
                        var ping = new byte[4];
                        await tls.ReadExactlyAsync(ping, cts.Token);
                        GameBytes.Enqueue(Encoding.ASCII.GetString(ping));
                        await tls.WriteAsync(Encoding.ASCII.GetBytes("pong"), cts.Token);
                        // Waits for the client to send more or to close, keeping the channel open
                        // until then.
                        _ = await tls.ReadAsync(one, cts.Token);
                    }
                    catch (Exception) { }
                }
            }

            /// <summary>
            /// Stopping the listener ends the accept loop; open connections run out on their own
            /// timeouts.
            /// </summary>
            public void Dispose() => _listener.Stop();
        }

        /// <summary>
        /// Runs GameRelay.RunWorker on a thread as the helper process would. The worker opens the
        /// process's raw stdin/stdout (Console.OpenStandardInput/Output, not Console.In/Out), so
        /// descriptors 0 and 1 are pointed at pipes until it has opened them; its stderr line is
        /// caught through Console.Error.
        /// </summary>
        private sealed class RelayWorker : IDisposable
        {
            /// <summary>
            /// These calls bind to libc, so this class needs a platform that provides it.
            /// </summary>
            [DllImport("libc", SetLastError = true)] private static extern int pipe(int[] fds);
            [DllImport("libc", SetLastError = true)] private static extern int dup(int fd);
            [DllImport("libc", SetLastError = true)] private static extern int dup2(int fd, int to);
            [DllImport("libc", SetLastError = true)] private static extern int close(int fd);

            private readonly Thread _thread;
            private readonly TextWriter _stderrBefore = Console.Error;
            /// <summary>
            /// Copies of the test process's original descriptors 0 and 1, put back by RestoreStdio;
            /// int.MinValue marks them as already restored.
            /// </summary>
            private int _savedIn, _savedOut;
            public readonly StreamWriter Stdin;
            public readonly StreamReader Stdout;
            public readonly StringWriter Stderr = new StringWriter();
            /// <summary>
            /// Any exception the worker throws, kept for the test to assert on.
            /// </summary>
            public Exception Fault;

            public RelayWorker(string project)
            {
                // After pipe, index 0 of each array is the read end and index 1 the write end.
                int[] input = new int[2], output = new int[2];
                Assert.Equal(0, pipe(input));
                Assert.Equal(0, pipe(output));
                // Saved before the redirect, so the test's own stdin and stdout can come back
                // later.
                _savedIn = dup(0);
                _savedOut = dup(1);
                // Descriptor 0 becomes the input pipe's read end and 1 the output pipe's write
                // end. The original pipe descriptors are closed because 0 and 1 now refer to them.
                dup2(input[0], 0);
                close(input[0]);
                dup2(output[1], 1);
                close(output[1]);
                // The test keeps the other ends, writing the worker's stdin and reading its
                // stdout, and each SafeFileHandle owns its descriptor. AutoFlush makes every
                // WriteLine reach the worker at once.
                Stdin = new StreamWriter(new FileStream(new SafeFileHandle((IntPtr)input[1], true), FileAccess.Write)) { AutoFlush = true };
                Stdout = new StreamReader(new FileStream(new SafeFileHandle((IntPtr)output[0], true), FileAccess.Read));
                // Console.Error is a TextWriter, so swapping it captures the worker's stderr
                // without touching descriptors.
                Console.SetError(Stderr);
                // A background thread, so a hung worker cannot keep the test host alive.
                _thread = new Thread(() =>
                {
                    try { GameRelay.RunWorker(project); }
                    catch (Exception ex) { Fault = ex; }
                }) { IsBackground = true };
                _thread.Start();
            }

            /// <summary>
            /// The first stdout line, or null when the worker ended without one. The test's own stdio
            /// comes back once the worker has written or ended (it has opened its streams by then).
            /// </summary>
            public string FirstLine()
            {
                // Polling in 50 ms steps stops as soon as a line arrives, the worker thread ends,
                // or 15 seconds pass.
                Task<string> line = Stdout.ReadLineAsync();
                var waited = Stopwatch.StartNew();
                while (!line.IsCompleted && _thread.IsAlive && waited.Elapsed < TimeSpan.FromSeconds(15))
                    line.Wait(50);
                RestoreStdio();
                // The fallback text differs from both "READY" and null, so a timeout fails either
                // kind of assertion.
                return line.Wait(TimeSpan.FromSeconds(2)) ? line.Result : "(no line in 15 s)";
            }

            /// <summary>
            /// Returns true when the worker thread has ended within the given seconds; 0 only
            /// checks, without waiting.
            /// </summary>
            public bool Ended(int seconds) => _thread.Join(TimeSpan.FromSeconds(seconds));

            private void RestoreStdio()
            {
                // int.MinValue means stdio was already restored, so a second call does nothing.
                if (_savedIn == int.MinValue) return;
                // A negative saved descriptor means dup failed; in that case the pipe end on 0 or
                // 1 is only closed.
                if (_savedIn >= 0) { dup2(_savedIn, 0); close(_savedIn); } else close(0);
                if (_savedOut >= 0) { dup2(_savedOut, 1); close(_savedOut); } else close(1);
                _savedIn = _savedOut = int.MinValue;
            }

            public void Dispose()
            {
                // Stdio is restored first, then the worker's input is closed so it can see the end
                // of the stream. After that the thread is joined, and only then are stdout and
                // Console.Error released.
                RestoreStdio();
                try { Stdin.Dispose(); } catch (Exception) { }
                _thread.Join(TimeSpan.FromSeconds(10));
                Stdout.Dispose();
                Console.SetError(_stderrBefore);
            }
        }

        [Fact]
        public void RelayHelperSaysReadyAfterChallengeAndCarriesGameTrafficUntilGameExits()
        {
            // A real "sleep 30" process whose id the worker is given; killing it must end the
            // worker.
            using (var relay = new RelayServer())
            using (var game = Process.Start("sleep", "30"))
            {
                // These statics send the worker to the local relay with its pin; the finally
                // clears them for other tests.
                GameRelay.HostOverride = "127.0.0.1";
                GameRelay.PortOverride = relay.Port;
                GameRelay.PublicKeyPinOverride = relay.Pin;
                try
                {
                    using (var worker = new RelayWorker("arena"))
                    {
                        try
                        {
                            Assert.Equal("READY", worker.FirstLine());
                            // Both channels were opened for arena: world (1) and realm (2).
                            Assert.Equal(new byte[] { 1, 2 }, relay.Purposes.OrderBy(b => b).ToArray());
                            // After READY, the game process id goes to the worker's stdin as one
                            // line.
                            worker.Stdin.WriteLine(game.Id.ToString());

                            // The game's world connection, on the address the realmlist names (GameRelay.Address).
                            using (var client = new TcpClient())
                            using (var cts = new CancellationTokenSource(TimeSpan.FromSeconds(5)))
                            {
                                // The bytes sent here must come out at the relay as a game
                                // payload, and the relay's reply must come back on this
                                // connection.
                                client.ConnectAsync("127.0.100.200", 3724, cts.Token).AsTask().Wait(cts.Token);
                                NetworkStream s = client.GetStream();
                                s.Write(Encoding.ASCII.GetBytes("ping"));
                                var answer = new byte[4];
                                s.ReadExactlyAsync(answer, cts.Token).AsTask().Wait(cts.Token);
                                Assert.Equal("pong", Encoding.ASCII.GetString(answer));
                            }
                            Assert.Equal(new[] { "ping" }, relay.GameBytes.ToArray());
                            // The worker must still be running while the game lives.
                            Assert.False(worker.Ended(0));
                        }
                        finally { game.Kill(); }
                        // After the kill, the worker must end within 10 seconds with no exception
                        // and nothing on stderr.
                        Assert.True(worker.Ended(10), "the helper did not stop when the game exited");
                        Assert.Null(worker.Fault);
                        Assert.Equal("", worker.Stderr.ToString());
                    }
                }
                finally
                {
                    GameRelay.HostOverride = null;
                    GameRelay.PortOverride = null;
                    GameRelay.PublicKeyPinOverride = null;
                }
            }
        }

        [Theory]
        [InlineData(true, false)]   // certificate with another key than the pin
        [InlineData(false, true)]   // right key, challenge not echoed as sent
        public void RelayHelperRefusesUnverifiedRelayAndNeverSaysReady(bool otherKey, bool garbleEcho)
        {
            // The second server exists only to provide a certificate whose pin does not match the
            // first.
            using (var relay = new RelayServer(garbleEcho))
            using (var other = new RelayServer())
            {
                GameRelay.HostOverride = "127.0.0.1";
                GameRelay.PortOverride = relay.Port;
                // With otherKey the worker expects the second server's key, so the relay's
                // certificate fails the pin check. Otherwise the pin matches and garbleEcho breaks
                // the echoed challenge.
                GameRelay.PublicKeyPinOverride = otherKey ? other.Pin : relay.Pin;
                try
                {
                    using (var worker = new RelayWorker("arena"))
                    {
                        // Neither case may produce READY; the worker ends without writing a first
                        // line.
                        Assert.Null(worker.FirstLine());
                        Assert.True(worker.Ended(10));
                        Assert.Null(worker.Fault);
                        // The worker reports the failure as one stderr line starting with the
                        // exception type and message, instead of throwing.
                        Assert.StartsWith("IOException: Could not verify a data path", worker.Stderr.ToString());
                        // A certificate with another key gets no challenge at all.
                        Assert.Equal(otherKey, relay.Purposes.IsEmpty);
                    }
                }
                finally
                {
                    GameRelay.HostOverride = null;
                    GameRelay.PortOverride = null;
                    GameRelay.PublicKeyPinOverride = null;
                }
            }
        }

        // ---------- route choice ----------

        /// <summary>
        /// An auth and a world server on 127.0.0.1. The auth server answers the logon probe with
        /// 0 0 authCode; the world server greets with an auth challenge of worldSize bytes (0: no
        /// world server, its port closed).
        /// </summary>
        private sealed class RealmServer : IDisposable
        {
            private readonly TcpListener _auth = new TcpListener(IPAddress.Loopback, 0);
            private readonly TcpListener _world = new TcpListener(IPAddress.Loopback, 0);

            public RealmServer(byte authCode = 0, int worldSize = 40)
            {
                _auth.Start();
                _world.Start();
                AuthPort = ((IPEndPoint)_auth.LocalEndpoint).Port;
                WorldPort = ((IPEndPoint)_world.LocalEndpoint).Port;
                // With worldSize 0 the world listener stops right after taking its port, leaving
                // that port closed.
                if (worldSize == 0) _world.Stop();
                Serve(_auth, async (s, t) =>
                {
                    // The auth side waits for a 46-byte probe before answering with three bytes:
                    // 0, 0 and authCode.
                    await s.ReadExactlyAsync(new byte[46], t);
                    await s.WriteAsync(new byte[] { 0, 0, authCode }, t);
                });
                Serve(_world, async (s, t) =>
                {
                    // The world greeting is worldSize bytes after a two-byte big-endian length.
                    // With worldSize 40 that is 0x00, 0x28, then two fixed bytes, then zeros, 42
                    // bytes in all.
                    var packet = new byte[2 + worldSize];
                    packet[0] = (byte)(worldSize >> 8);
                    packet[1] = (byte)worldSize;
                    packet[2] = 0xEC;
                    packet[3] = 0x01;
                    await s.WriteAsync(packet, t);
                });
            }

            public int AuthPort { get; }
            public int WorldPort { get; }

            private static void Serve(TcpListener listener, Func<NetworkStream, CancellationToken, Task> answer)
            {
                // Each accepted connection gets 5 seconds: it sends its answer, then waits for the
                // client to send or close, and any error is dropped.
                _ = Task.Run(async () =>
                {
                    while (true)
                    {
                        TcpClient c;
                        try { c = await listener.AcceptTcpClientAsync(); }
                        catch (Exception) { return; }
                        _ = Task.Run(async () =>
                        {
                            using (c)
                            using (var cts = new CancellationTokenSource(TimeSpan.FromSeconds(5)))
                            {
                                try
                                {
                                    await answer(c.GetStream(), cts.Token);
                                    _ = await c.GetStream().ReadAsync(new byte[64], cts.Token);
                                }
                                catch (Exception) { }
                            }
                        });
                    }
                });
            }

            public void Dispose()
            {
                _auth.Stop();
                _world.Stop();
            }
        }

        /// <summary>The route's own probe of both endpoints, aimed at a local server (or a closed port when null).</summary>
        private static Task<bool> Probe(RealmServer server, CancellationToken token)
        {
            // Nothing listens on this free port, so with a null server both probes hit a closed
            // port.
            int closed = LocalHttp.FreePort();
            return ArenaGameRoute.ProbeAsync("127.0.0.1", server?.AuthPort ?? closed, server?.WorldPort ?? closed,
                TimeSpan.FromSeconds(2), token);
        }

        [Theory]
        [InlineData(true, true, "direct")]
        [InlineData(false, true, "relay")]
        [InlineData(false, false, null)]
        public async Task RouteChoicePrefersDirectThenRelayElseNone(bool directUp, bool relayUp, string expected)
        {
            // A null server means that route's host is down.
            using (var direct = directUp ? new RealmServer() : null)
            using (var relay = relayUp ? new RealmServer() : null)
            using (var cts = new CancellationTokenSource(TimeSpan.FromSeconds(10)))
            {
                // Each route host is probed the way SelectAsync(token) probes it, on the local server playing it.
                string arena = await ArenaGameRoute.SelectAsync(
                    (host, t) => Probe(host == ArenaGameRoute.Direct ? direct : relay, t), cts.Token);
                // Elvezo's realmlists include a port, so the direct host is recognised by
                // DirectRealmlist starting with the host followed by ':'.
                string elvezo = await ElvezoGameRoute.SelectAsync(
                    (host, t) => Probe(ElvezoGameRoute.DirectRealmlist.StartsWith(host + ":") ? direct : relay, t), cts.Token);

                // Direct is chosen whenever it answers, relay only when direct does not, and null
                // when neither answers.
                Assert.Equal(expected == "direct" ? ArenaGameRoute.Direct : expected == "relay" ? ArenaGameRoute.Relay : null, arena);
                Assert.Equal(expected == "direct" ? ElvezoGameRoute.DirectRealmlist
                    : expected == "relay" ? ElvezoGameRoute.RelayRealmlist : null, elvezo);
            }
        }

        [Theory]
        [InlineData((byte)4, 40, true)]    // auth answers "suspended" (4): still a live server
        [InlineData((byte)1, 40, false)]   // any other auth answer
        [InlineData((byte)0, 600, false)]  // world greeting larger than an auth challenge can be
        [InlineData((byte)0, 0, false)]    // auth alone: the world port must answer too
        public async Task ProbeCountsOnlyLiveAuthAndWorldAnswers(byte authCode, int worldSize, bool live)
        {
            using (var server = new RealmServer(authCode, worldSize))
            using (var cts = new CancellationTokenSource(TimeSpan.FromSeconds(10)))
                Assert.Equal(live, await Probe(server, cts.Token));
        }

        // ---------- crash watch ----------

        [Fact]
        public void CrashWatchCountsOnlyCrashFilesNewerThanLaunchAndKeepsStreak()
        {
            using (var tmp = new TempDir())
            {
                // tmp.Sub creates game/Errors, and game is its parent folder.
                string errors = tmp.Sub("game/Errors");
                string game = Path.GetDirectoryName(errors);
                DateTime launch = DateTime.UtcNow.AddHours(-1);
                string crash = Path.Combine(errors, "ArenaSydalor64_Crash.txt");
                File.WriteAllText(crash, "ArenaCopium64 fatal exception\r\nStack Trace (Manual)\r\n");
                // The crash file is dated three minutes after the launch stamp, so it is newer
                // than the launch.
                File.SetLastWriteTimeUtc(crash, launch.AddMinutes(3));
                // The streak of 1 stands for an earlier crash run.
                var s = new ProjectSettings { Last64Launch = launch, Crash64Streak = 1 };

                // The game still running: nothing is judged, the stamp waits.
                Assert.Null(Crash64.CheckPrevious(s, game, true, out _, 1, 0, "arenacopium64"));
                Assert.Equal(launch, s.Last64Launch);

                // The newer file makes this a crash: the file is returned, the streak goes from 1
                // to 2 and the stamp is cleared.
                Assert.Equal(Exit64.Crash, Crash64.CheckPrevious(s, game, false, out List<string> files, 1, 0, "arenacopium64"));
                Assert.Equal(new[] { crash }, files);
                Assert.Equal(2, s.Crash64Streak);
                Assert.Null(s.Last64Launch);
                // The stamp is spent: the same run is not judged twice.
                Assert.Null(Crash64.CheckPrevious(s, game, false, out _, 1, 0, "arenacopium64"));

                // The next launch came after that file: a clean run, and the streak starts over.
                s.Last64Launch = launch.AddMinutes(10);
                // The launch is now seven minutes after the file, so the file is old. The run
                // counts as normal, no file is returned and the streak resets to 0.
                Assert.Equal(Exit64.Normal, Crash64.CheckPrevious(s, game, false, out files, 1, 0, "arenacopium64"));
                Assert.Empty(files);
                Assert.Equal(0, s.Crash64Streak);
            }
        }

        // ---------- 64-bit client files ----------

        [Fact]
        public void PlayRefusesAClientExeThatDiffersFromTheListAndOpensTheMatchingOne()
        {
            using var tmp = new TempDir();
            string game = tmp.Sub("game"), exe = Path.Combine(game, "Game64.exe");
            var project = new ProjectProfile { Exe64 = "Game64.exe", LegacyExecutable = "Wow.exe" };
            // Lower-case hex SHA-256 of the expected body, stored in the list's SignedSha256
            // field.
            string signed = Convert.ToHexString(SHA256.HashData(Encoding.ASCII.GetBytes("exe64 body"))).ToLowerInvariant();
            var manifest = new FileManifestResponse { Files = { new FileEntry { Path = "Game64.exe", Size = 10, SignedSha256 = signed } } };

            // The same 10 bytes with different case, so only the hash can tell them apart.
            File.WriteAllText(exe, "exe64 BODY");
            // The refusal names the listed relative path, not the full path on disk.
            var error = Assert.Throws<ClientFileMismatchException>(() => GameIntegrity.OpenForLaunch(game, exe, manifest, project, CancellationToken.None));
            Assert.Equal("Game64.exe", error.FilePath);

            File.WriteAllText(exe, "exe64 body");
            // The matching file opens, and the returned object is disposed at once.
            using (GameIntegrity.OpenForLaunch(game, exe, manifest, project, CancellationToken.None)) { }
        }

        /// <summary>
        /// Content is ASCII, so Size counted in characters equals bytes, and Hash is lower-case hex
        /// MD5.
        /// </summary>
        private static FileEntry Entry(string path, string content) => new FileEntry
        {
            Path = path,
            Size = content.Length,
            Hash = Convert.ToHexString(MD5.HashData(Encoding.ASCII.GetBytes(content))).ToLowerInvariant()
        };

        /// <summary>
        /// Swaps the global profile for a 64-bit test profile and gives the body a fresh temp game
        /// folder. The previous profile is restored even when the body throws.
        /// </summary>
        private static void WithProfile(Action<string> body)
        {
            ProjectProfile before = GameClient.Profile;
            GameClient.Profile = new ProjectProfile
            {
                Id = "test64",
                Exe64 = "Game64.exe",
                Required64 = new[] { "Game64.exe" },
                Required64IfListed = new[] { "XvidDecoder.dll" },
                Archive64Prefix = "Gxar/client64-",
                Archive64Extension = ".gxar"
            };
            try
            {
                using (var tmp = new TempDir())
                    body(tmp.Sub("game"));
            }
            finally { GameClient.Profile = before; }
        }

        [Fact]
        public void Client64MissingFileIsPlannedFromServerListThenVerified()
        {
            WithProfile(dir =>
            {
                var manifest = new FileManifestResponse
                {
                    Files = { Entry("Game64.exe", "exe64 body"), Entry("Data/common.mpq", "mpq") }
                };

                // Data/common.mpq is listed but is not part of the 64-bit set, so only the exe is
                // missing.
                Assert.Equal(new[] { "Game64.exe" }, GameClient.MissingFor64(dir, manifest));
                GameClient.Fetch64Plan plan = GameClient.PlanFetch64(manifest, dir);
                Assert.False(plan.Ready);
                Assert.Empty(plan.NotOnServer);
                Assert.Equal(new[] { "Game64.exe" }, plan.ToDownload.Select(f => f.Path));
                // Bytes sums the sizes to download: 10 for "exe64 body".
                Assert.Equal(10, plan.Bytes);
                // Verify64 lists files that are absent or differ, here the exe that is not yet on
                // disk.
                Assert.Equal(new[] { "Game64.exe" }, GameClient.Verify64(manifest, dir));

                // Downloaded: nothing missing, nothing to fetch, and the content matches the list.
                File.WriteAllText(Path.Combine(dir, "Game64.exe"), "exe64 body");
                Assert.Empty(GameClient.MissingFor64(dir, manifest));
                Assert.True(GameClient.PlanFetch64(manifest, dir).Ready);
                Assert.Empty(GameClient.Verify64(manifest, dir));

                // Same size, other bytes: the plan looks at size only, the check after download catches it.
                File.WriteAllText(Path.Combine(dir, "Game64.exe"), "exe64 BODY");
                Assert.True(GameClient.PlanFetch64(manifest, dir).Ready);
                Assert.Equal(new[] { "Game64.exe" }, GameClient.Verify64(manifest, dir));

                // Another size: fetched again.
                File.WriteAllText(Path.Combine(dir, "Game64.exe"), "exe64");
                // "exe64" has 5 bytes against the listed 10, so the size check queues it again.
                Assert.Equal(new[] { "Game64.exe" }, GameClient.PlanFetch64(manifest, dir).ToDownload.Select(f => f.Path));
            });
        }

        [Fact]
        public void Client64FileSetFollowsProfileAndServerList()
        {
            WithProfile(dir =>
            {
                // Without a list only Required64 counts; a required file the server does not list cannot be fetched.
                Assert.Equal(new[] { "Game64.exe" }, GameClient.MissingFor64(dir, null));
                var bare = new FileManifestResponse { Files = { Entry("Data/common.mpq", "mpq") } };
                GameClient.Fetch64Plan plan = GameClient.PlanFetch64(bare, dir);
                Assert.False(plan.Ready);
                Assert.Equal(new[] { "Game64.exe" }, plan.NotOnServer);
                Assert.Empty(plan.ToDownload);

                // Listed: the optional file and the 64-bit archives join the set; other archives do not.
                File.WriteAllText(Path.Combine(dir, "Game64.exe"), "exe64 body");
                var full = new FileManifestResponse
                {
                    Files =
                    {
                        Entry("Game64.exe", "exe64 body"), Entry("XvidDecoder.dll", "xvid"),
                        Entry("Gxar/client64-a.gxar", "archive"), Entry("Gxar/client32-a.gxar", "old"),
                        Entry("Gxar/client64-a.txt", "note")
                    }
                };
                // XvidDecoder.dll joins through Required64IfListed and client64-a.gxar through the
                // prefix and extension. client32 and the .txt do not join, and the exe is already
                // present.
                Assert.Equal(new[] { "XvidDecoder.dll", "Gxar/client64-a.gxar" }, GameClient.MissingFor64(dir, full));
                plan = GameClient.PlanFetch64(full, dir);
                Assert.Equal(new[] { "XvidDecoder.dll", "Gxar/client64-a.gxar" }, plan.ToDownload.Select(f => f.Path));
                // 4 bytes for "xvid" plus 7 for "archive".
                Assert.Equal(11, plan.Bytes);
            });
        }
    }
}

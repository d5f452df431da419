/*
 * Runs a loopback HTTP proxy that carries every accepted client connection onward through one
 * SOCKS5 proxy. Acquire shares one bridge per proxy key and counts owners through Lease objects;
 * disposing the last lease removes the bridge from the registry and stops it. The accept loop
 * wraps each client in a Tunnel, and RunTunnelAsync reads the request head, works out the target
 * host and port, and opens an upstream through ConnectViaSocksAsync. It then pumps bytes both
 * ways; for plain HTTP it first rewrites the request head and the response head. A timer closes
 * tunnels idle past their limit, and Tunnel.Close only acts on its first call, so pumps, the
 * sweeper, Stop and the finally block can all call it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace PrineTo.Services.Download
{
    // ---------------------------------------------------------------
    // Локальный HTTP-прокси на 127.0.0.1 для клиента, который умеет ходить
    // только через http-прокси. Мост принимает CONNECT host:port и
    // GET http://host/… и ведёт соединение дальше через настоящий
    // SOCKS5-прокси:
    //
    //   http://127.0.0.1:<порт>  ← клиент
    //        │   CONNECT host:port / GET http://host/…
    //        ▼
    //     этот мост → SOCKS5 → настоящий прокси → сеть
    //
    // Мост не терминирует TLS (склейка байт в обе стороны), переписывает
    // только то, что нужно для ровного проезда — ведущий запрос (строку
    // запроса у GET) и Proxy-* и hop-заголовки. На ошибки отвечает коротким
    // ответом с кодом и роняет соединение; сверх 128 соединений не принимает.
    // ---------------------------------------------------------------
    internal sealed class Socks5Bridge
    {
        /// <summary>Таймаут на каждый этап разговора с настоящим SOCKS5-прокси.</summary>
        internal static int SocksTimeoutMs = 15000;

        /// <summary>
        /// Also sizes each pump's copy buffer; ReadHeadAsync gives up once 64 KiB are buffered
        /// without the blank line that ends the head.
        /// </summary>
        private const int MaxHead = 64 * 1024;        // длиннее — это не HTTP-запрос
        /// <summary>
        /// A connection accepted beyond this count is closed at once, with no HTTP reply.
        /// </summary>
        private const int MaxTunnels = 128;           // одновременных соединений клиента
        /// <summary>
        /// Used by SweepIdle for tunnels not yet Established, so reading the request and the whole
        /// SOCKS5 setup must show activity within 30 s of the last Touch.
        /// </summary>
        private const int HandshakeLimitMs = 30000;   // запрос ждём столько, пока не нальётся
        /// <summary>
        /// Five minutes without bytes in either direction closes an established tunnel.
        /// </summary>
        private const int IdleLimitMs = 300000;       // живой туннель без байтов — закрываем

        /// <summary>
        /// Gate guards Running and every bridge's _refs; _lock below guards only this bridge's
        /// tunnel set.
        /// </summary>
        private static readonly object Gate = new object();
        /// <summary>
        /// One bridge per ProxyAddress.Key, compared ordinally; a stopped bridge found here is
        /// replaced by Acquire and ignored by Find.
        /// </summary>
        private static readonly Dictionary<string, Socks5Bridge> Running =
            new Dictionary<string, Socks5Bridge>(StringComparer.Ordinal);
        /// <summary>
        /// Code page 28591 maps each byte 0–255 to one char and back, so header bytes survive
        /// decode, split and re-encode unchanged.
        /// </summary>
        private static readonly Encoding Latin1 = Encoding.GetEncoding(28591);

        private readonly ProxyAddress _socks;
        private readonly TcpListener _listener;
        private readonly HashSet<Tunnel> _tunnels = new HashSet<Tunnel>();
        private readonly object _lock = new object();
        /// <summary>
        /// Fires every 5 s from construction onward and is disposed by Stop.
        /// </summary>
        private System.Threading.Timer _timer;
        /// <summary>
        /// Changed only under Gate: Acquire adds one per lease, Lease.Dispose takes one away.
        /// </summary>
        private int _refs;                            // владельцы моста
        private volatile bool _stopped;
        /// <summary>
        /// Starts a million ms back so that the first error falls outside the 10 s window and is
        /// written.
        /// </summary>
        private long _lastErrorLogMs = -1000000;      // окно «не чаще одной ошибки в 10 с»
        /// <summary>
        /// Errors dropped inside the window; the count is attached to the next written error and
        /// reset to zero.
        /// </summary>
        private int _suppressedErrors;

        public int Port { get; }
        /// <summary>
        /// Always the literal loopback address, matching the address the listener binds to.
        /// </summary>
        public Uri ProxyUri => new Uri("http://127.0.0.1:" + Port.ToString(CultureInfo.InvariantCulture) + "/");

        /// <summary>Сколько соединений клиента сейчас открыто.</summary>
        internal int OpenTunnels { get { lock (_lock) return _tunnels.Count; } }

        /// <summary>
        /// Binding to port 0 lets the OS choose a free loopback port, which is read back into Port.
        /// The constructor starts the idle timer and the accept loop at once, so the bridge already
        /// accepts connections before Acquire hands out its address.
        /// </summary>
        private Socks5Bridge(ProxyAddress socks)
        {
            _socks = socks;
            _listener = new TcpListener(IPAddress.Loopback, 0);
            _listener.Server.ExclusiveAddressUse = true;   // чужому процессу этот порт не перехватить
            // Up to 64 pending connections wait in the OS queue before being accepted.
            _listener.Start(64);
            Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
            _timer = new System.Threading.Timer(_ => SweepIdle(), null, 5000, 5000);
            // Not awaited; the loop ends by itself once _stopped is set or the listener is
            // disposed.
            _ = AcceptLoopAsync();
            FileLogger.Info($"Мост SOCKS5: 127.0.0.1:{Port} → {_socks.Display}");
        }

        /// <summary>
        /// Берёт мост для этого прокси (по одному на ключ). Когда освобождён
        /// последний владелец, мост останавливается и закрывает свои соединения.
        /// </summary>
        public static IDisposable Acquire(ProxyAddress socks, out Uri proxyUri)
        {
            // Only SOCKS addresses are accepted; anything else is rejected before Gate is taken.
            if (socks == null || !socks.IsSocks)
                throw new ArgumentException("нужен адрес socks5://", nameof(socks));

            Socks5Bridge bridge;
            lock (Gate)
            {
                // A missing or stopped bridge is replaced by a new one, which gets a new port.
                if (!Running.TryGetValue(socks.Key, out bridge) || bridge._stopped)
                {
                    // Built while holding Gate, so two concurrent calls for the same key cannot
                    // start two listeners.
                    bridge = new Socks5Bridge(socks);
                    Running[socks.Key] = bridge;
                }
                bridge._refs++;
                proxyUri = bridge.ProxyUri;
                // The lease counts once; disposing it again changes nothing.
                return new Lease(bridge);
            }
        }

        /// <summary>
        /// Lookup only: it takes no reference, so the returned bridge can stop when its last lease
        /// is disposed.
        /// </summary>
        internal static Socks5Bridge Find(ProxyAddress socks)
        {
            lock (Gate) return Running.TryGetValue(socks.Key, out var b) && !b._stopped ? b : null;
        }

        /// <summary>
        /// Stopping the listener ends AcceptLoopAsync through its _stopped or
        /// ObjectDisposedException catch. Tunnels are copied and cleared under _lock and closed
        /// outside it; each close makes its pumps fail, and the later Forget from RunTunnelAsync
        /// finds nothing left to remove.
        /// </summary>
        private void Stop()
        {
            // A second call returns here, so the listener, timer and tunnels are released once.
            if (_stopped) return;
            _stopped = true;
            try { _listener.Stop(); } catch { }
            try { _timer?.Dispose(); } catch { }
            _timer = null;
            List<Tunnel> all;
            lock (_lock) { all = new List<Tunnel>(_tunnels); _tunnels.Clear(); }
            foreach (var t in all) t.Close();
            FileLogger.Info($"Мост SOCKS5 127.0.0.1:{Port} остановлен"
                            + (all.Count > 0 ? $" (закрыто соединений: {all.Count})" : ""));
        }

        // ---------------- приём соединений ----------------

        private async Task AcceptLoopAsync()
        {
            while (!_stopped)
            {
                TcpClient c;
                // Once _stopped is set, any accept error ends the loop; other errors are logged at
                // a limited rate and retried after 200 ms, so a failure that keeps recurring does
                // not spin the loop.
                try { c = await _listener.AcceptTcpClientAsync().ConfigureAwait(false); }
                catch when (_stopped) { break; }
                catch (ObjectDisposedException) { break; }
                catch (Exception ex)
                {
                    LogError("приём соединения: " + ex.Message);
                    try { await Task.Delay(200).ConfigureAwait(false); } catch { }
                    continue;
                }

                // The Tunnel is created before the capacity check so a rejected client can be
                // closed through it.
                var t = new Tunnel(c);
                bool keep;
                lock (_lock)
                {
                    // _stopped is checked under the same lock Stop uses to clear the set, so a
                    // tunnel can't be added after Stop has taken its copy and then be left open.
                    keep = !_stopped && _tunnels.Count < MaxTunnels;
                    if (keep) _tunnels.Add(t);
                }
                if (!keep) { t.Close(); continue; }
                // Not awaited; RunTunnelAsync always closes and forgets the tunnel in its finally
                // block.
                _ = RunTunnelAsync(t);
                c = null;   // дальше его закрывает туннель
            }
        }

        // ---------------- сторож простоя ----------------
        // Соединения, в которых давно не было байтов, закрываем, чтобы сокеты
        // не висели до выхода процесса лаунчера.
        private void SweepIdle()
        {
            if (_stopped) return;
            long t = Clock.Ms;
            List<Tunnel> stale = null;
            lock (_lock)
            {
                foreach (var tunnel in _tunnels)
                {
                    // Example: a tunnel still reading its request, last touched 31 000 ms ago,
                    // exceeds the 30 000 limit and is closed; an established tunnel touched 31 s
                    // ago stays until 300 000 ms have passed.
                    long limit = tunnel.Established ? IdleLimitMs : HandshakeLimitMs;
                    // Interlocked.Read because pump threads rewrite this long concurrently through
                    // Touch.
                    if (t - Interlocked.Read(ref tunnel.LastActivityMs) > limit)
                        (stale ?? (stale = new List<Tunnel>())).Add(tunnel);
                }
            }
            // Closed outside the lock; removal from the set happens later in RunTunnelAsync's
            // finally.
            if (stale != null) foreach (var tunnel in stale) tunnel.Close();
        }

        /// <summary>
        /// Called from each tunnel's finally; removing a tunnel Stop has already cleared is a
        /// no-op.
        /// </summary>
        private void Forget(Tunnel t) { lock (_lock) _tunnels.Remove(t); }

        // Одна запись на 10 с, лишние — счётчиком.
        private void LogError(string msg)
        {
            long now = Clock.Ms;
            // Example: errors at 0 s, 3 s and 7 s write only the first; an error at 12 s is 12 000
            // ms past the last write, so it is written with a suppressed count of 2.
            if (now - Interlocked.Read(ref _lastErrorLogMs) < 10000) { Interlocked.Increment(ref _suppressedErrors); return; }
            Interlocked.Exchange(ref _lastErrorLogMs, now);
            int sup = Interlocked.Exchange(ref _suppressedErrors, 0);
            FileLogger.Warn("Мост SOCKS5 (" + _socks.Display + "): " + msg
                            + (sup > 0 ? $" (ещё ошибок: {sup})" : ""));
        }

        // ---------------- одно соединение клиента ----------------

        private async Task RunTunnelAsync(Tunnel t)
        {
            try
            {
                var cs = t.Client.GetStream();
                // Null means the client closed the connection before the blank line; the finally
                // block cleans up.
                var head = await ReadHeadAsync(cs, t).ConfigureAwait(false);
                if (head == null) return;           // соединение оборвали, не дочитав запрос
                // HeadEnd stays negative only when 64 KiB were buffered without a terminator.
                if (head.HeadEnd < 0) { await RespondAsync(cs, 431, "Request Header Fields Too Large",
                    "слишком длинный запрос").ConfigureAwait(false); return; }
                // The head ends in \r\n\r\n, so the split yields two empty trailing entries; the
                // header loops below skip empty lines for that reason.
                var lines = Latin1.GetString(head.Buffer, 0, head.HeadEnd).Split(new[] { "\r\n" }, StringSplitOptions.None);
                // Needs exactly three space-separated parts, as in "CONNECT h.test:443 HTTP/1.1";
                // a double space adds an empty part and is rejected, and HTTP/1.0 passes the
                // version check.
                var parts = lines[0].Split(new[] { ' ' });
                if (parts.Length != 3 || !parts[2].StartsWith("HTTP/1.", StringComparison.Ordinal))
                { await RespondAsync(cs, 400, "Bad Request", "неверная строка запроса").ConfigureAwait(false); return; }
                string method = parts[0], target = parts[1], httpVer = parts[2];
                bool connect = string.Equals(method, "CONNECT", StringComparison.OrdinalIgnoreCase);

                // Куда пойдём — из запроса, а не из нашего SOCKS5.
                byte[] rewritten = null;              // исходящий HTTP-запрос (только обычный GET/POST)
                string host; int port;
                if (connect)                          // CONNECT host:port
                {
                    // A CONNECT target without a port gets 443.
                    if (!TrySplitHostPort(target, 443, out host, out port))
                    { await RespondAsync(cs, 400, "Bad Request", "неверный адрес CONNECT").ConfigureAwait(false); return; }
                }
                else                                  // GET http://host[:port]/путь
                {
                    int schemeEnd = target.IndexOf("://", StringComparison.Ordinal);
                    if (schemeEnd <= 0
                        || !string.Equals(target.Substring(0, schemeEnd), "http", StringComparison.OrdinalIgnoreCase))
                    { await RespondAsync(cs, 400, "Bad Request", "мост принимает только запросы прокси (http://… или CONNECT)").ConfigureAwait(false); return; }
                    int pathStart = target.IndexOf('/', schemeEnd + 3);
                    string auth = pathStart < 0 ? target.Substring(schemeEnd + 3) : target.Substring(schemeEnd + 3, pathStart - schemeEnd - 3);
                    string path = pathStart < 0 ? "/" : target.Substring(pathStart);
                    int at = auth.LastIndexOf('@');   // логин в адресе сервера отбрасываем
                    if (at >= 0) auth = auth.Substring(at + 1);
                    // Continuing the example, auth "h.test:8080" gives host h.test and port 8080;
                    // without a port 80 is used.
                    if (!TrySplitHostPort(auth, 80, out host, out port))
                    { await RespondAsync(cs, 400, "Bad Request", "неверный адрес сервера").ConfigureAwait(false); return; }
                    var sb = new StringBuilder();
                    // The request line is turned into origin form: the same method and version,
                    // with only the path sent to the server.
                    sb.Append(method).Append(' ').Append(path).Append(' ').Append(httpVer).Append("\r\n");
                    for (int i = 1; i < lines.Length; i++)
                    {
                        var ln = lines[i];
                        // Other header lines are copied byte for byte; the Host header is kept as
                        // the client sent it.
                        if (ln.Length > 0 && !IsHopHeader(ln)) sb.Append(ln).Append("\r\n");
                    }
                    // Connection: close is added so the server ends its response by closing, which
                    // gives the response pump its EOF.
                    sb.Append("Connection: close\r\n\r\n");
                    rewritten = Latin1.GetBytes(sb.ToString());
                }

                // SOCKS5-соединение с настоящим прокси.
                TcpClient up;
                // The target name goes to the SOCKS proxy for resolving unless it is a literal IP
                // (see BuildConnect).
                try { up = await ConnectViaSocksAsync(_socks, host, port, SocksTimeoutMs).ConfigureAwait(false); }
                catch (Exception ex)
                {
                    // TimeoutException comes only from the watchdog in ConnectViaSocksAsync and
                    // maps to 504; every other failure arrives as Socks5Exception and maps to 502.
                    bool timeout = ex is TimeoutException;
                    LogError($"{host}:{port} — {ex.Message}");
                    await RespondAsync(cs, timeout ? 504 : 502, timeout ? "Gateway Timeout" : "Bad Gateway",
                        "SOCKS5: " + ex.Message).ConfigureAwait(false);
                    return;
                }
                // Set first so any later Close also closes the upstream; the next check covers a
                // Close that ran during connect, when Upstream was still null.
                t.Upstream = up;
                if (t.IsClosed || _stopped) { try { up.Close(); } catch { } return; }
                try { up.NoDelay = true; } catch { }
                var us = up.GetStream();
                // From here the sweeper applies the five-minute idle limit instead of 30 s.
                t.Established = true;
                t.Touch();

                // Example: with Length 620 and HeadEnd 517, the last 103 bytes are already client
                // data, such as a TLS ClientHello or the start of a body, and must go upstream
                // before pumping starts.
                int extra = head.Length - head.HeadEnd;   // запрос мог приехать одним куском с первым байтом данных
                Task pump1, pump2;
                if (connect)
                {
                    // The 200 reply is sent only after the SOCKS5 CONNECT succeeded; any earlier
                    // failure gets an error reply instead.
                    var ok = Latin1.GetBytes("HTTP/1.1 200 Connection established\r\n\r\n");
                    await cs.WriteAsync(ok, 0, ok.Length).ConfigureAwait(false);
                    if (extra > 0) await us.WriteAsync(head.Buffer, head.HeadEnd, extra).ConfigureAwait(false);
                    // Each pump half-closes its destination on EOF, so the tunnel stays up until
                    // both directions have finished or one fails.
                    pump1 = PumpAsync(cs, us, up.Client, t);
                    pump2 = PumpAsync(us, cs, t.Client.Client, t);
                }
                else
                {
                    // Order matters: rewritten head, then the buffered body bytes, then pump1 for
                    // the rest of the request.
                    await us.WriteAsync(rewritten, 0, rewritten.Length).ConfigureAwait(false);
                    if (extra > 0) await us.WriteAsync(head.Buffer, head.HeadEnd, extra).ConfigureAwait(false);
                    // остаток тела запроса докачивает pump1
                    pump1 = PumpAsync(cs, us, up.Client, t);
                    pump2 = ResponseThenPumpAsync(us, cs, t);
                }
                // Pump errors are already handled by closing the tunnel, so they are swallowed
                // here.
                try { await Task.WhenAll(pump1, pump2).ConfigureAwait(false); } catch { }
            }
            catch (Exception ex)
            {
                // I/O, disposal and socket errors are the normal way a tunnel ends (peer closed,
                // sweeper or Stop closed it) and are not logged.
                if (!t.IsClosed && !_stopped && !(ex is IOException) && !(ex is ObjectDisposedException) && !(ex is SocketException))
                    LogError("соединение: " + ex.GetType().Name + ": " + ex.Message);
            }
            finally { t.Close(); Forget(t); }
        }

        // GET/POST: читаем заголовок ответа, убираем из него hop-заголовки,
        // ставим Connection: close — и дальше копируем байты как есть.
        private async Task ResponseThenPumpAsync(NetworkStream us, NetworkStream cs, Tunnel t)
        {
            // Serves as the server-to-client direction for plain HTTP: it rewrites only the
            // response head, then falls through to ordinary pumping.
            try
            {
                var head = await ReadHeadAsync(us, t).ConfigureAwait(false);
                // The server closed before sending a full head: the tunnel closes and the client
                // gets no response.
                if (head == null) { t.Close(); return; }
                // A response head that fills 64 KiB without a terminator is passed on unmodified,
                // and pumping continues after it.
                if (head.HeadEnd < 0)
                { await cs.WriteAsync(head.Buffer, 0, head.Length).ConfigureAwait(false); }
                else
                {
                    var lines = Latin1.GetString(head.Buffer, 0, head.HeadEnd).Split(new[] { "\r\n" }, StringSplitOptions.None);
                    var sb = new StringBuilder();
                    // The status line is kept exactly as received.
                    sb.Append(lines[0]).Append("\r\n");
                    for (int i = 1; i < lines.Length; i++)
                    {
                        var ln = lines[i];
                        if (ln.Length > 0 && !IsHopHeader(ln)) sb.Append(ln).Append("\r\n");
                    }
                    // Both headers go after hop headers were removed, telling the client this
                    // proxy connection ends with the response.
                    sb.Append("Connection: close\r\nProxy-Connection: close\r\n\r\n");
                    var b = Latin1.GetBytes(sb.ToString());
                    await cs.WriteAsync(b, 0, b.Length).ConfigureAwait(false);
                    // Bytes after the head are the start of the body and are sent before pumping
                    // resumes.
                    int extra = head.Length - head.HeadEnd;
                    if (extra > 0) await cs.WriteAsync(head.Buffer, head.HeadEnd, extra).ConfigureAwait(false);
                }
                t.Touch();
                await PumpAsync(us, cs, t.Client.Client, t).ConfigureAwait(false);
            }
            catch { t.Close(); throw; }
        }

        /// <summary>
        /// Copies one direction until EOF and refreshes the tunnel's activity time after each
        /// write, which keeps the sweeper away while data flows.
        /// </summary>
        private static async Task PumpAsync(NetworkStream from, NetworkStream to, Socket toSocket, Tunnel t)
        {
            // Each pump has its own 64 KiB buffer.
            var buf = new byte[MaxHead];
            try
            {
                while (true)
                {
                    int n = await from.ReadAsync(buf, 0, buf.Length).ConfigureAwait(false);
                    // A read of zero means the sending side has finished.
                    if (n <= 0) break;
                    await to.WriteAsync(buf, 0, n).ConfigureAwait(false);
                    t.Touch();
                }
                // Shutdown(Send) rather than Close leaves the opposite direction open, so the
                // other pump can run until its own EOF.
                try { toSocket.Shutdown(SocketShutdown.Send); } catch { }   // полузакрытие: другой стороне — FIN
            }
            catch { t.Close(); }
        }

        // hop-заголовки прокси (свои Proxy-* и скользкое Connection/Keep-Alive)
        // из исходящего HTTP-запроса убираем, наш Connection: close ставим сами.
        private static bool IsHopHeader(string line)
        {
            // Lines with no colon, or a colon at position 0, are never treated as hop headers and
            // are kept.
            int colon = line.IndexOf(':');
            if (colon <= 0) return false;
            // Trimming lets "Connection :" match as well.
            string name = line.Substring(0, colon).Trim();
            // Names compare case-insensitively; the same filter is used on requests and on
            // responses, so Proxy-Authorization from the client never reaches the server.
            return name.Equals("Proxy-Connection", StringComparison.OrdinalIgnoreCase)
                || name.Equals("Proxy-Authorization", StringComparison.OrdinalIgnoreCase)
                || name.Equals("Proxy-Authenticate", StringComparison.OrdinalIgnoreCase)
                || name.Equals("Connection", StringComparison.OrdinalIgnoreCase)
                || name.Equals("Keep-Alive", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// One client connection plus, once SOCKS5 is up, its upstream. Close may be called from
        /// the pumps, the sweeper, Stop and RunTunnelAsync; the _closed flag lets only the first
        /// call close the sockets.
        /// </summary>
        private sealed class Tunnel
        {
            public readonly TcpClient Client;
            public TcpClient Upstream;
            /// <summary>
            /// Volatile because the sweeper's timer thread reads it while the tunnel task sets it.
            /// </summary>
            public volatile bool Established;
            /// <summary>
            /// Set at creation, so a client that never sends anything is closed after
            /// HandshakeLimitMs.
            /// </summary>
            public long LastActivityMs = Clock.Ms;
            private int _closed;
            public Tunnel(TcpClient c) { Client = c; try { c.NoDelay = true; } catch { } }
            public void Touch() { Interlocked.Exchange(ref LastActivityMs, Clock.Ms); }
            public void Close()
            {
                // Atomic swap: concurrent callers see 1 and return without closing twice.
                if (Interlocked.Exchange(ref _closed, 1) != 0) return;
                try { Client.Close(); } catch { }
                try { Upstream?.Close(); } catch { }
            }
            public bool IsClosed => Volatile.Read(ref _closed) != 0;
        }

        /// <summary>
        /// Result of ReadHeadAsync: Buffer holds Length bytes read so far, and HeadEnd is the
        /// offset just past \r\n\r\n, or -1 when no terminator fit within MaxHead.
        /// </summary>
        private sealed class Head
        {
            public byte[] Buffer = Array.Empty<byte>();
            public int Length;
            public int HeadEnd = -1;
        }

        // Разбор «хост[:порт]».
        private static bool TrySplitHostPort(string s, int defaultPort, out string host, out int port)
        {
            // On failure the out values stay "" and defaultPort.
            host = ""; port = defaultPort;
            s = (s ?? "").Trim();
            if (s.Length == 0) return false;
            string portStr = "";
            if (s[0] == '[')                                  // [v6]:порт
            {
                // Example: "[::1]:8080" gives host "::1" and port 8080; "[::1]" alone keeps the
                // default port.
                int rb = s.IndexOf(']');
                if (rb < 0) return false;
                host = s.Substring(1, rb - 1);
                string tail = s.Substring(rb + 1);
                // Anything after ']' other than ":port" is rejected.
                if (tail.Length > 0) { if (tail[0] != ':') return false; portStr = tail.Substring(1); }
            }
            else
            {
                int colon = s.LastIndexOf(':');
                // Exactly one colon means host:port, so "h.test:8443" gives h.test and 8443;
                // "h.test:" keeps the default port because portStr is empty.
                if (colon >= 0 && s.IndexOf(':') == colon) { host = s.Substring(0, colon); portStr = s.Substring(colon + 1); }
                else host = s;   // без порта или голый IPv6 (двоеточий несколько — порта там не может быть)
            }
            // NumberStyles.None allows digits only, with no sign or spaces; 0 and 65536 fail the
            // range check.
            if (portStr.Length > 0 && (!int.TryParse(portStr, NumberStyles.None, CultureInfo.InvariantCulture, out port) || port < 1 || port > 65535))
                return false;
            // The host must be 1–255 chars and contain no space, slash, backslash or '@'.
            return host.Length > 0 && host.Length <= 255 && host.IndexOfAny(new[] { ' ', '/', '\\', '@' }) < 0;
        }

        private static async Task<Head> ReadHeadAsync(NetworkStream s, Tunnel t)
        {
            // Starts at 8 KiB and doubles to 16, 32, then 64 KiB as needed.
            var h = new Head { Buffer = new byte[8 * 1024] };
            while (true)
            {
                if (h.Length == h.Buffer.Length)
                {
                    // The buffer is full at 64 KiB with no terminator found; HeadEnd is still -1.
                    if (h.Buffer.Length >= MaxHead) return h;   // HeadEnd < 0 — заголовок слишком длинный
                    Array.Resize(ref h.Buffer, Math.Min(MaxHead, h.Buffer.Length * 2));
                }
                int n = await s.ReadAsync(h.Buffer, h.Length, h.Buffer.Length - h.Length).ConfigureAwait(false);
                // EOF before the terminator returns null, even if some bytes arrived.
                if (n <= 0) return null;
                // Example: if the previous read ended with "\r\n\r" and this one starts with "\n",
                // scanning from Length-3 still finds the terminator.
                int from = Math.Max(0, h.Length - 3);       // \r\n\r\n мог разорваться границей чтения
                h.Length += n;
                t.Touch();
                // i + 3 < Length keeps all four compared bytes inside the data read.
                for (int i = from; i + 3 < h.Length; i++)
                    if (h.Buffer[i] == 13 && h.Buffer[i + 1] == 10 && h.Buffer[i + 2] == 13 && h.Buffer[i + 3] == 10)
                    { h.HeadEnd = i + 4; return h; }
            }
        }

        /// <summary>
        /// Sends a short plain-text reply with an exact Content-Length; write errors are ignored
        /// because the caller closes the tunnel right after.
        /// </summary>
        private static async Task RespondAsync(NetworkStream cs, int code, string reason, string message)
        {
            try
            {
                // The body is UTF-8 text, and Content-Length counts its bytes, not its chars.
                var body = Encoding.UTF8.GetBytes(message + "\n");
                string head = "HTTP/1.1 " + code.ToString(CultureInfo.InvariantCulture) + " " + reason + "\r\n"
                              + "Content-Type: text/plain; charset=utf-8\r\n"
                              + "Content-Length: " + body.Length.ToString(CultureInfo.InvariantCulture) + "\r\n"
                              + "X-Terra-Bridge: error\r\n"
                              + "Connection: close\r\nProxy-Connection: close\r\n\r\n";
                var hb = Latin1.GetBytes(head);
                await cs.WriteAsync(hb, 0, hb.Length).ConfigureAwait(false);
                await cs.WriteAsync(body, 0, body.Length).ConfigureAwait(false);
            }
            catch { }
        }

        // ---------------- SOCKS5-клиент («без входа» и логин:пароль) ----------------

        internal sealed class Socks5Exception : Exception
        {
            public Socks5Exception(string message) : base(message) { }
        }

        /// <summary>
        /// Returns a TcpClient on which the SOCKS5 CONNECT has already succeeded, so its stream is
        /// a raw pipe to host:port. Failures surface as Socks5Exception, or TimeoutException when
        /// the watchdog fired.
        /// </summary>
        internal static async Task<TcpClient> ConnectViaSocksAsync(ProxyAddress socks, string host, int port, int timeoutMs)
        {
            // Таймаут покрывает разрешение имени прокси, TCP-соединение и весь
            // разговор (HELLO→вход→CONNECT) разом, через закрытие сокета — иначе
            // неответивший прокси держал бы вызов сколь угодно долго.
            int timedOut = 0; TcpClient tc = null;
            // timedOut is 0 while running, 1 once the handshake is done, and 2 once the watchdog
            // fired; CompareExchange makes those two changes exclusive, so a call ends as exactly
            // one of a return or a timeout.
            using (var wd = new System.Threading.Timer(_ =>
            {
                if (Interlocked.CompareExchange(ref timedOut, 2, 0) != 0) return;
                // Closing the current socket makes any pending connect, read or write on it fail,
                // which lands in the catch below.
                try { Volatile.Read(ref tc)?.Close(); } catch { }
            }, null, timeoutMs, Timeout.Infinite))
            {
                NetworkStream ss;
                try
                {
                    IPAddress[] ips;
                    // A literal IP address skips DNS.
                    if (!IPAddress.TryParse(socks.Host, out var direct))
                    {
                        try { ips = await Dns.GetHostAddressesAsync(socks.Host).ConfigureAwait(false); }
                        catch (Exception ex) { throw new Socks5Exception("имя прокси " + socks.Host + " не найдено: " + Inner(ex)); }
                    }
                    else ips = new[] { direct };
                    // Sorting on "not IPv4" puts false first, so IPv4 addresses are tried before
                    // IPv6.
                    Array.Sort(ips, (a, b) => (a.AddressFamily != AddressFamily.InterNetwork).CompareTo(b.AddressFamily != AddressFamily.InterNetwork));
                    Exception lastEx = null;
                    // Addresses are tried in turn until one connects; a failure closes that
                    // candidate and moves on.
                    foreach (var ip in ips)
                    {
                        if (Volatile.Read(ref timedOut) != 0) break;
                        var candidate = new TcpClient(ip.AddressFamily) { NoDelay = true };   // сокет под семейство адреса
                        // Published before connecting so the watchdog can close it.
                        Volatile.Write(ref tc, candidate);
                        // A second check covers a watchdog that fired before tc pointed at this
                        // candidate.
                        if (Volatile.Read(ref timedOut) != 0) { candidate.Close(); break; }
                        try { await candidate.ConnectAsync(ip, socks.Port).ConfigureAwait(false); lastEx = null; break; }
                        catch (Exception ex) { lastEx = ex; try { candidate.Close(); } catch { } }
                    }
                    if (Volatile.Read(ref timedOut) != 0) throw new TimeoutException();
                    // An empty address list leaves tc null and is reported as "адрес не найден".
                    if (lastEx != null || tc == null) throw new Socks5Exception("нет соединения с прокси " + socks.Display + ": " + (lastEx != null ? Inner(lastEx) : "адрес не найден"));
                    ss = tc.GetStream();

                    // Шаг 1: приветствие — «без аутентификации», вход по паролю предлагаем только при наличии учётных данных.
                    bool wantAuth = socks.HasCredentials;
                    // Version 5, the number of methods, then the methods: 00 (none) and, with
                    // credentials, 02 (username/password), as in RFC 1928.
                    var hello = wantAuth ? new byte[] { 0x05, 0x02, 0x00, 0x02 } : new byte[] { 0x05, 0x01, 0x00 };
                    await ss.WriteAsync(hello, 0, hello.Length).ConfigureAwait(false);
                    var hr = await ReadExactAsync(ss, 2).ConfigureAwait(false);
                    if (hr[0] != 0x05) throw new Socks5Exception("прокси ответил не по протоколу SOCKS5");
                    // 0xFF means the proxy accepted none of the offered methods.
                    if (hr[1] == 0xFF) throw new Socks5Exception(wantAuth ? "прокси не принял ни вход без пароля, ни логин с паролем" : "прокси требует логин и пароль");

                    // Шаг 2: вход по паролю (RFC 1929), если его запросили.
                    if (hr[1] == 0x02)
                    {
                        if (!wantAuth) throw new Socks5Exception("прокси требует логин и пароль");
                        // Layout is 01, user length, user, password length, password; for user
                        // "ab" and password "xyz" that is 3 + 2 + 3 = 8 bytes.
                        var user = Encoding.UTF8.GetBytes(socks.User ?? "");
                        var pass = Encoding.UTF8.GetBytes(socks.Password ?? "");
                        var auth = new byte[3 + user.Length + pass.Length];
                        auth[0] = 0x01; auth[1] = (byte)user.Length;
                        Buffer.BlockCopy(user, 0, auth, 2, user.Length);
                        auth[2 + user.Length] = (byte)pass.Length;
                        Buffer.BlockCopy(pass, 0, auth, 3 + user.Length, pass.Length);
                        await ss.WriteAsync(auth, 0, auth.Length).ConfigureAwait(false);
                        var ar = await ReadExactAsync(ss, 2).ConfigureAwait(false);
                        // Only the status byte is checked; 00 means success.
                        if (ar[1] != 0x00) throw new Socks5Exception("прокси отклонил логин или пароль");
                    }
                    else if (hr[1] != 0x00)
                    {
                        throw new Socks5Exception("прокси предложил неизвестный способ входа (" + hr[1] + ")");
                    }

                    // Шаг 3: попросить прокси соединиться с нужным узлом (ATYP 1 — IPv4, 4 — IPv6, 3 — имя).
                    var req = BuildConnect(host, port);
                    await ss.WriteAsync(req, 0, req.Length).ConfigureAwait(false);
                    // The reply starts with version, status, a reserved byte and the address type;
                    // the bound address and port follow.
                    var rr = await ReadExactAsync(ss, 4).ConfigureAwait(false);
                    if (rr[0] != 0x05) throw new Socks5Exception("прокси ответил не по протоколу SOCKS5");
                    if (rr[1] != 0x00) throw new Socks5Exception($"прокси не смог подключиться к {host}:{port} ({ReplyText(rr[1])})");
                    int alen;
                    switch (rr[3])
                    {
                        case 0x01: alen = 4; break;
                        case 0x04: alen = 16; break;
                        // Address type 3 carries one length byte and then the name.
                        case 0x03: { var l = await ReadExactAsync(ss, 1).ConfigureAwait(false); alen = l[0]; break; }
                        default: throw new Socks5Exception("прокси прислал неверный адрес в ответе");
                    }
                    await ReadExactAsync(ss, alen + 2).ConfigureAwait(false); // адрес и порт из ответа не используем

                    // Marks completion; if the watchdog already set 2, the timeout wins even
                    // though the handshake finished.
                    if (Interlocked.CompareExchange(ref timedOut, 1, 0) != 0) throw new TimeoutException();
                    return tc;
                }
                catch (Exception ex)
                {
                    // Any failure closes the socket, so a caller never receives a connection left
                    // halfway through the handshake.
                    try { tc?.Close(); } catch { }
                    if (Volatile.Read(ref timedOut) == 2)
                        throw new TimeoutException($"прокси {socks.Display} не ответил за {timeoutMs / 1000} с", ex);
                    // SOCKS5 errors keep their message; any other error, such as the IOException
                    // from ReadExactAsync, is wrapped with the proxy's name.
                    if (ex is Socks5Exception) throw;
                    throw new Socks5Exception("обрыв связи с прокси " + socks.Display + ": " + Inner(ex));
                }
            }
        }

        // ATYP 3 — имя сервера уходит прокси как есть, резолв делает прокси.
        private static byte[] BuildConnect(string host, int port)
        {
            byte[] addr; byte atyp;
            if (IPAddress.TryParse(host, out var ip))
            {
                addr = ip.GetAddressBytes();
                atyp = ip.AddressFamily == AddressFamily.InterNetworkV6 ? (byte)0x04 : (byte)0x01;
            }
            else
            {
                string ascii;
                // IdnMapping turns a non-ASCII name into its punycode form; if that throws, the
                // name is used as is and Encoding.ASCII replaces non-ASCII chars with '?'.
                try { ascii = new IdnMapping().GetAscii(host); } catch { ascii = host; }
                var bytes = Encoding.ASCII.GetBytes(ascii);
                // The name's length must fit in its single length byte.
                if (bytes.Length > 255) throw new Socks5Exception("слишком длинное имя сервера");
                addr = new byte[1 + bytes.Length];
                addr[0] = (byte)bytes.Length;
                Buffer.BlockCopy(bytes, 0, addr, 1, bytes.Length);
                atyp = 0x03;
            }
            // Four header bytes, the address, then two port bytes.
            var req = new byte[4 + addr.Length + 2];
            req[0] = 0x05; req[1] = 0x01 /*CONNECT*/; req[2] = 0x00; req[3] = atyp;
            Buffer.BlockCopy(addr, 0, req, 4, addr.Length);
            // The port goes high byte first, in network order.
            req[req.Length - 2] = (byte)(port >> 8);
            req[req.Length - 1] = (byte)(port & 0xFF);
            return req;
        }

        /// <summary>
        /// Maps SOCKS5 reply codes 1–8 to short messages; any other code is reported by its number.
        /// </summary>
        private static string ReplyText(byte rep)
        {
            switch (rep)
            {
                case 0x01: return "общий сбой";
                case 0x02: return "запрещено правилами прокси";
                case 0x03: return "сеть недоступна";
                case 0x04: return "сервер недоступен";
                case 0x05: return "соединение отклонено";
                case 0x06: return "истёк TTL";
                case 0x07: return "команда не поддерживается";
                case 0x08: return "тип адреса не поддерживается";
                default: return "код " + rep.ToString(CultureInfo.InvariantCulture);
            }
        }

        /// <summary>
        /// Loops because one read may return fewer bytes than asked for; EOF throws IOException,
        /// which ConnectViaSocksAsync wraps as Socks5Exception.
        /// </summary>
        private static async Task<byte[]> ReadExactAsync(NetworkStream s, int count)
        {
            var b = new byte[count];
            int got = 0;
            while (got < count)
            {
                int n = await s.ReadAsync(b, got, count - got).ConfigureAwait(false);
                if (n <= 0) throw new IOException("прокси закрыл соединение");
                got += n;
            }
            return b;
        }

        /// <summary>
        /// Walks to the innermost exception, for example a SocketException inside a wrapper, and
        /// returns its message.
        /// </summary>
        private static string Inner(Exception ex)
        {
            var e = ex;
            while (e.InnerException != null) e = e.InnerException;
            return e.Message;
        }

        // ---------------- владелец ----------------

        private sealed class Lease : IDisposable
        {
            /// <summary>
            /// Cleared by the first Dispose, so later calls return early and the count drops only
            /// once.
            /// </summary>
            private Socks5Bridge _b;
            public Lease(Socks5Bridge b) { _b = b; }
            public void Dispose()
            {
                var b = Interlocked.Exchange(ref _b, null);
                if (b == null) return;
                bool last;
                lock (Gate)
                {
                    // Only removes the entry if it still points at this bridge, so a newer bridge
                    // under the same key is left in place.
                    last = --b._refs <= 0;
                    if (last && Running.TryGetValue(b._socks.Key, out var cur) && ReferenceEquals(cur, b))
                        Running.Remove(b._socks.Key);
                }
                // Stop runs outside Gate, so closing sockets does not hold up Acquire for other
                // keys.
                if (last) b.Stop();
            }
        }
    }
}

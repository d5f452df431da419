using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;

namespace PrineTo.Services.Download
{
    // ================== ТРАНСПОРТ: ОКНА СКОРОСТИ И ПРОБА ДРУГОГО ПУТИ ==================

    internal sealed partial class HttpTransport
    {
        // ---- смена пути ----

        /// <summary>
        /// Called under _lock. The failure counters and the streak start belong to the path being
        /// left, so they start again from zero. The new path's window and body failures are
        /// dropped too, so it is judged only on a full window of its own.
        /// </summary>
        private void SwitchLocked(bool toDirect, long now)
        {
            _direct = toDirect;
            _lastSwitchMs = now;
            _connectFailures = 0;
            _silentFailures = 0;
            _failStreakStartMs = -1;
            PathStat s = _ps[toDirect ? 1 : 0];
            s.Win.Clear();
            s.BodyFails.Clear();
        }

        // ---- учёт тела ответа ----

        public void AddBody(bool direct, long bytes)
        {
            if (bytes <= 0) return;
            lock (_lock)
            {
                // _bodyBytes only grows. Tick moves the part above PathStat.Reported into the
                // window.
                int i = direct ? 1 : 0;
                _bodyBytes[i] += bytes;
                PathStat p = _ps[i];
                p.EverBody = true;
                p.LastBodyMs = Clock.Ms;
            }
        }

        public void OnBodyFailure(bool direct)
        {
            lock (_lock)
            {
                long now = Clock.Ms;
                // As with path failures, a network change in the last 10 seconds makes a stall
                // count for nothing.
                if (_disposed || now - _netEventMs < 10000) return;
                _ps[direct ? 1 : 0].BodyFails.Enqueue(now);
            }
        }

        public void OnRequestRate(bool direct, double rate)
        {
            if (rate <= 0) return;
            lock (_lock)
            {
                PathStat p = _ps[direct ? 1 : 0];
                // The same weights as the engine's per-connection EMA: the old rate 0.6, the
                // new one 0.4. 1000 KiB/s then 500 gives 800.
                p.GoodRate = p.GoodRate > 0 ? p.GoodRate * 0.6 + rate * 0.4 : rate;
            }
        }

        // ---- сторож пути ----

        /// <summary>
        /// Called about once a second. Each path gets one window entry per tick: its new body
        /// bytes and its receiving connections times the milliseconds since the last tick.
        /// Entries older than WindowMs fall out. A pause clears the windows, so the idle time is
        /// never read as slowness.
        /// The current path is judged only on a full window (span of WindowMs) in which at least
        /// one connection was receiving the whole time (connMs >= span). It is bad when it
        /// delivers under MinProbeRate, or when it had 3 body failures in the window and delivers
        /// under half of what it has shown before (RefRate). Then the probe is reserved and the
        /// caller that gets ProbeAlternate runs it.
        /// </summary>
        public PathVerdict Tick(long now, int proxyLoaders, int directLoaders, bool paused, Uri baseUri)
        {
            PathVerdict v = new PathVerdict();
            lock (_lock)
            {
                if (_disposed) return v;
                long dt = _lastTickMs < 0 ? 0 : Math.Max(0, now - _lastTickMs);
                _lastTickMs = now;
                for (int i = 0; i < 2; i++)
                {
                    PathStat s = _ps[i];
                    long bytes = _bodyBytes[i] - s.Reported;
                    s.Reported = _bodyBytes[i];
                    if (paused)
                    {
                        s.Win.Clear();
                        s.BodyFails.Clear();
                        continue;
                    }
                    int loaders = i == 1 ? directLoaders : proxyLoaders;
                    s.Win.Enqueue(new long[] { now, bytes, loaders * dt });
                    while (s.Win.Count > 0 && now - s.Win.Peek()[0] > WindowMs) s.Win.Dequeue();
                    while (s.BodyFails.Count > 0 && now - s.BodyFails.Peek() > WindowMs) s.BodyFails.Dequeue();
                }
                if (paused) return v;

                long winBytes, connMs, span;
                bool[] full = new bool[2];
                double[] rate = new double[2];
                for (int i = 0; i < 2; i++)
                {
                    PathStat s = _ps[i];
                    WindowSums(s, out winBytes, out connMs, out span);
                    full[i] = span >= WindowMs && connMs >= span;
                    rate[i] = span > 0 ? winBytes * 1000.0 / span : 0;
                    if (full[i] && rate[i] > s.PeakWindowRate) s.PeakWindowRate = rate[i];
                }

                if (!_o.AllowDirectFallback || !HasProxyPath) return v;
                // Only one probe at a time, none before _nextAltProbeMs, and none within 60
                // seconds of a switch, which stops the transport from flapping between paths.
                if (_altProbeRunning || now < _nextAltProbeMs || now - _lastSwitchMs <= 60000) return v;
                // A window that holds a network change also holds the outage, so it is not
                // judged.
                if (now - _netEventMs < WindowMs) return v;
                int cur = _direct ? 1 : 0;
                PathStat p = _ps[cur];
                bool bad = full[cur] && (rate[cur] < MinProbeRate
                                         || (p.BodyFails.Count >= 3 && rate[cur] < p.RefRate / 2));
                if (!bad) return v;
            }
            // The host may bypass the system proxy, and then there is no other path to try.
            // SystemProxyFor is called outside the lock.
            if (ProxyNameFor(baseUri) == null) return v;
            lock (_lock)
            {
                if (_disposed || _altProbeRunning || now < _nextAltProbeMs) return v;
                _altProbeRunning = true; v.ProbeAlternate = true;
            }
            return v;
        }

        // ---- проба другого пути ----

        /// <summary>
        /// Runs the probe reserved by Tick or OnPathFailure. It reads up to ProbeBytes (no more
        /// than the file) on the other path and switches to it when the whole piece arrives at
        /// MinProbeRate or better: 1 MiB must come within 8 seconds of the headers. Key is the
        /// switch log, Value the warning when the probe fails. The probe flag is always cleared,
        /// and the next probe waits 60 s, doubled for each failed probe in a row, at most 10
        /// minutes. An origin answer without a body (404, 410, 416) says nothing about the
        /// path, so it does not count as a failed probe.
        /// </summary>
        public async Task<KeyValuePair<string, string>> ProbeAlternateAsync(Uri u, long size, int headerTimeoutSec,
                                                                            int stallTimeoutSec, CancellationToken ct)
        {
            string switchLog = null, warn = null;
            bool pathFailed = false;
            bool toDirect = false;
            string name = ProxyNameFor(u);
            try
            {
                HttpClient client;
                lock (_lock)
                {
                    if (_disposed) return new KeyValuePair<string, string>(null, null);
                    toDirect = !_direct;
                    // The other path's client is created lazily, once, as in GetClient.
                    if (toDirect) client = _directClient ?? (_directClient = CreatePath(true));
                    else client = _proxyClient ?? (_proxyClient = CreatePath(false));
                }
                long want = size > 0 ? Math.Min(size, ProbeBytes) : ProbeBytes;
                var req = new HttpRequestMessage(HttpMethod.Get, u);
                req.Headers.Range = new RangeHeaderValue(0, want - 1);
                HttpResponseMessage resp;
                using (var hcts = CancellationTokenSource.CreateLinkedTokenSource(ct))
                {
                    hcts.CancelAfter(TimeSpan.FromSeconds(headerTimeoutSec));
                    try
                    {
                        resp = await SendFileAsync(client, req, hcts.Token).ConfigureAwait(false);
                    }
                    catch (OperationCanceledException) when (!ct.IsCancellationRequested)
                    {
                        throw new TimeoutException($"сервер не ответил за {headerTimeoutSec} с");
                    }
                }
                using (resp)
                {
                    int status = (int)resp.StatusCode;
                    if (!IsOriginAnswer(status))
                    {
                        pathFailed = true;
                        warn = "HTTP " + status;
                    }
                    else if (status < 200 || status >= 300)
                        warn = "сервер ответил HTTP " + status + ", скорость не измерить";
                    else
                    {
                        Stream body = await resp.Content.ReadAsStreamAsync().ConfigureAwait(false);
                        byte[] buf = new byte[64 * 1024];
                        long got = 0, start = Clock.Ms;
                        // At MinProbeRate the whole piece takes want / MinProbeRate seconds. Past
                        // that the probe has already failed, so reading stops.
                        long budgetMs = (long)(want * 1000 / MinProbeRate);
                        bool ended = false, stalled = false;
                        while (got < want && Clock.Ms - start <= budgetMs)
                        {
                            Task<int> read = body.ReadAsync(buf, 0, (int)Math.Min(buf.Length, want - got), ct);
                            Task first;
                            using (var dcts = CancellationTokenSource.CreateLinkedTokenSource(ct))
                            {
                                first = await Task.WhenAny(read, Task.Delay(TimeSpan.FromSeconds(stallTimeoutSec), dcts.Token)).ConfigureAwait(false);
                                dcts.Cancel();
                            }
                            // The response stream may ignore the token, so a read that lost the
                            // race is left behind. It faults when the response is disposed, and
                            // that fault must not surface as unobserved.
                            if (first != read)
                            {
                                ObserveQuietly(read);
                                ct.ThrowIfCancellationRequested();
                                stalled = true;
                                break;
                            }
                            int n = await read.ConfigureAwait(false);
                            if (n <= 0) { ended = true; break; }
                            got += n;
                            _net?.Add(n);
                            AddBody(toDirect, n);
                        }
                        long ms = Math.Max(1, Clock.Ms - start);
                        double rate = got * 1000.0 / ms;
                        if (got > 0 && (got >= want || ended) && rate >= MinProbeRate)
                        {
                            lock (_lock)
                            {
                                // The path may have changed while the probe ran; then there is
                                // nothing to switch.
                                if (!_disposed && _direct != toDirect)
                                {
                                    SwitchLocked(toDirect, Clock.Ms);
                                    _altProbeFails = 0;
                                    string proxy = ProxyKind + (name != null ? " " + name : "");
                                    string speed = string.Format(CultureInfo.InvariantCulture, "{0:F0} КБ/с", rate / 1024);
                                    switchLog = toDirect
                                        ? Cap(proxy) + " медленный, напрямую " + speed + " — качаем напрямую"
                                        : "Напрямую медленно, через " + proxy + " " + speed + " — качаем через него";
                                    NotePlatform(toDirect, "медленно");
                                }
                            }
                        }
                        else
                        {
                            pathFailed = true;
                            warn = stalled ? $"нет данных {stallTimeoutSec} с"
                                 : string.Format(CultureInfo.InvariantCulture, "{0} КБ за {1:F1} с", got / 1024, ms / 1000.0);
                        }
                    }
                }
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                // Stopping the engine is not a verdict on the path.
            }
            catch (Exception ex)
            {
                pathFailed = true;
                warn = ErrorText(ex);
            }
            finally
            {
                lock (_lock)
                {
                    _altProbeRunning = false;
                    if (pathFailed) _altProbeFails++;
                    _nextAltProbeMs = Clock.Ms + Math.Min(600000, 60000L << Math.Min(_altProbeFails, 4));
                }
            }
            if (warn != null)
                warn = "Сеть: проверка пути " + (toDirect ? "напрямую" : "через " + ProxyKind) + ": " + warn + " — остаёмся на текущем";
            return new KeyValuePair<string, string>(switchLog, warn);
        }
    }
}

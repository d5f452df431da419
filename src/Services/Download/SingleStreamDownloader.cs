/*
 * Downloads one file over a single HTTP connection into targetPath + .partial and records progress
 * in targetPath + .partial.json so that a later attempt can resume. DownloadAsync calls
 * AttemptAsync in a loop with exponential backoff. It decides success only from the saved state,
 * which must show one committed range [0, Size). AttemptAsync decides whether the saved state may
 * be resumed, sends a Range request with If-Range, checks the reply, and streams the body to disk
 * with periodic checkpoints. While the body is read, a timer and the cancellation token can
 * dispose the response to break a stalled or cancelled read.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;

namespace PrineTo.Services.Download
{
    /// <summary>
    /// Загрузка одного файла в один поток с докачкой, если сервер поддерживает диапазоны.
    /// </summary>
    internal static class SingleStreamDownloader
    {
        public static async Task DownloadAsync(string url, string targetPath, long expectedSize,
            Action<long, long> progress, CancellationToken ct,
            int maxAttempts = 8, int headerTimeoutSec = 30, int stallTimeoutSec = 20)
        {
            var partial = targetPath + ".partial";
            var statePath = targetPath + ".partial.json";
            int failures = 0;
            using (var client = HttpTransport.Create(true))
            {
                for (;;)
                {
                    ct.ThrowIfCancellationRequested();
                    // The committed length before the attempt, compared afterwards to tell whether
                    // this attempt moved forward.
                    long before = CommittedLength(statePath);
                    try
                    {
                        await AttemptAsync(client, url, partial, statePath, expectedSize, progress, ct,
                            headerTimeoutSec, stallTimeoutSec).ConfigureAwait(false);
                        var st = PartialState.Load(statePath);
                        // The bool returned by AttemptAsync is ignored. Only a state holding
                        // exactly one range from 0 to Size counts as done, which also covers the
                        // case where AttemptAsync returned early because everything was already
                        // present.
                        if (st != null && st.Size > 0 && st.Committed.Count == 1 &&
                            st.Committed[0][0] == 0 && st.Committed[0][1] == st.Size)
                            return;
                        throw new IOException("загрузка не завершена");
                    }
                    catch (OperationCanceledException) when (ct.IsCancellationRequested)
                    {
                        // Only cancellation of ct itself propagates; an OperationCanceledException
                        // from any other source is treated as an ordinary failure.
                        throw;
                    }
                    catch (Exception ex)
                    {
                        // если что-то докачали — счётчик попыток начинается заново
                        if (CommittedLength(statePath) > before) failures = 0;
                        // With the default maxAttempts of 8, the eighth failure in a row without
                        // new committed bytes throws an IOException carrying the last error's
                        // message.
                        failures++;
                        FileLogger.Warn("Обновление лаунчера: " + HttpTransport.ErrorText(ex) + " (попытка " + failures + "/" + maxAttempts + ")");
                        if (failures >= maxAttempts) throw new IOException(ex.Message, ex);
                        // The delay doubles from 1 s: 1, 2, 4, 8 and 16 s. failures=6 would give
                        // 32 s, which is capped at 30 s. If ct is cancelled this delay throws,
                        // which is how a read broken by cancellation still ends the loop.
                        await Task.Delay((int)Math.Min(30000, 1000 * Math.Pow(2, failures - 1)), ct).ConfigureAwait(false);
                    }
                }
            }
        }

        /// <summary>
        /// true — докачали хоть что-то. Каждый блок фиксируется в .partial.json: после обрыва следующая
        /// попытка продолжит с того же места, а не с нуля.
        /// </summary>
        private static async Task<bool> AttemptAsync(HttpClient client, string url, string partial, string statePath,
            long expectedSize, Action<long, long> progress, CancellationToken ct, int headerTimeoutSec, int stallTimeoutSec)
        {
            var st = PartialState.Load(statePath);
            long have = 0;
            // Resuming needs all of the following: a state for the same URL, an existing .partial
            // at least as long as the committed prefix, a size equal to expectedSize when one is
            // given, a committed part that is one range from 0, and an ETag or Last-Modified to
            // send as If-Range. Otherwise both files are deleted and the download starts at byte
            // 0.
            if (st != null && st.Url == url && File.Exists(partial) && (expectedSize <= 0 || st.Size == expectedSize) &&
                st.Committed.Count == 1 && st.Committed[0][0] == 0 &&
                new FileInfo(partial).Length >= st.Committed[0][1] && (st.ETag != null || st.LastModified != null))
                have = st.Committed[0][1];
            else
            {
                st = null;
                PartialState.DeleteQuiet(statePath);
                PartialState.DeleteQuiet(partial);
            }

            // Every byte is already on disk, so no request is sent.
            if (st != null && have == st.Size) return false;

            var req = new HttpRequestMessage(HttpMethod.Get, url);
            if (have > 0)
            {
                // Asks for bytes from have to the end (bytes=have-). With If-Range, the server
                // sends the whole file with 200 instead if its validator no longer matches.
                req.Headers.Range = new RangeHeaderValue(have, null);
                var ifRange = HttpTransport.IfRange(st.ETag, st.LastModified);
                if (ifRange != null) req.Headers.IfRange = ifRange;
            }

            // Ожидание заголовков ограничено отдельным таймаутом.
            HttpResponseMessage resp;
            // The linked source limits only the wait for headers; the body read afterwards is
            // bounded by the stall timer. A timeout here becomes a TimeoutException, while a real
            // cancellation passes through unchanged.
            using (var hcts = CancellationTokenSource.CreateLinkedTokenSource(ct))
            {
                hcts.CancelAfter(TimeSpan.FromSeconds(headerTimeoutSec));
                try { resp = await client.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, hcts.Token).ConfigureAwait(false); }
                catch (OperationCanceledException) when (!ct.IsCancellationRequested)
                { throw new TimeoutException("сервер не ответил за " + headerTimeoutSec + " с"); }
            }

            using (resp)
            {
                int status = (int)resp.StatusCode;
                var etag = HttpTransport.ETagOf(resp);
                var modified = HttpTransport.LastModifiedOf(resp);
                long total, pos;
                // A 206 is accepted only for a resume, and its Content-Range must start exactly at
                // have and state the full length.
                if (status == 206 && have > 0)
                {
                    var cr = resp.Content.Headers.ContentRange;
                    if (cr == null || !cr.From.HasValue || cr.From.Value != have || !cr.HasLength || !cr.Length.HasValue)
                        throw new IOException("неверный Content-Range");
                    total = cr.Length.Value;
                    // A changed ETag or a different total size means the partial bytes belong to
                    // another file. Both files are deleted so that the next attempt starts from
                    // zero.
                    if ((st.ETag != null && etag != null && etag != st.ETag) || total != st.Size)
                    {
                        PartialState.DeleteQuiet(statePath);
                        PartialState.DeleteQuiet(partial);
                        throw new IOException("файл на сервере изменился — качаем заново");
                    }
                    pos = have;
                }
                else if (status == 200)
                {
                    // A 200 carries the full body from byte 0, whether no range was asked for or
                    // the server ignored it. The total comes from Content-Length, or -1 if that
                    // header is absent.
                    total = resp.Content.Headers.ContentLength ?? -1;
                    pos = 0;
                }
                else
                {
                    // A 416 with saved state discards that state so the next attempt starts over.
                    // Any other status, including a 206 to a request without Range, is a plain
                    // HTTP error.
                    if (status == 416 && st != null)
                    {
                        PartialState.DeleteQuiet(statePath);
                        PartialState.DeleteQuiet(partial);
                        throw new IOException("HTTP 416 — качаем заново");
                    }
                    throw new HttpRequestException("HTTP " + status + " " + resp.ReasonPhrase);
                }
                if (total <= 0) throw new IOException("сервер не сообщил размер файла");
                if (expectedSize > 0 && total != expectedSize)
                    throw new IOException("размер на сервере " + total + " вместо " + expectedSize);

                // Validators are taken from this response only when starting from zero; a resume
                // keeps the ones saved with the first bytes. BlockSize 0 and a single committed
                // prefix describe a one-stream download.
                var data = new PartialStateData
                {
                    Url = url, Size = total,
                    ETag = pos == 0 ? etag : st.ETag,
                    LastModified = pos == 0 ? modified : st.LastModified,
                    BlockSize = 0
                };

                bool progressed = false;
                // A buffer size of 1 turns off FileStream buffering. A resume opens the file
                // without truncating and seeks to have, so bytes past the committed end are
                // written over.
                using (var fs = new FileStream(partial, pos == 0 ? FileMode.Create : FileMode.OpenOrCreate, FileAccess.Write, FileShare.Read, 1))
                {
                    if (pos == 0) fs.SetLength(0);
                    fs.Position = pos;
                    // A fresh download records its URL, size and validators with nothing committed
                    // before any body byte is read.
                    if (pos == 0) SaveState(statePath, data, 0);

                    var stream = await resp.Content.ReadAsStreamAsync().ConfigureAwait(false);
                    var buffer = new byte[256 * 1024];
                    long lastByte = Clock.Ms, lastCommit = pos;
                    // Once a second, the timer compares the time of the last received bytes with
                    // stallTimeoutSec and disposes the response when it is exceeded, so the
                    // pending read fails instead of hanging. lastByte is accessed with Interlocked
                    // because the timer callback runs on another thread.
                    using (new Timer(_ =>
                    {
                        if (Clock.Ms - Interlocked.Read(ref lastByte) > stallTimeoutSec * 1000L)
                            try { resp.Dispose(); } catch { }
                    }, null, 1000, 1000))
                    using (ct.Register(() => { try { resp.Dispose(); } catch { } }))
                    {
                        // The ct registration disposes the response the same way. A cancelled read
                        // therefore fails like a stalled one and reaches DownloadAsync through its
                        // general catch.
                        try
                        {
                            while (pos < total)
                            {
                                // The read never asks for more than total - pos, so no bytes past
                                // the announced size are consumed.
                                int n = await stream.ReadAsync(buffer, 0, (int)Math.Min(buffer.Length, total - pos)).ConfigureAwait(false);
                                if (n <= 0) throw new IOException("сервер закрыл соединение раньше времени");
                                Interlocked.Exchange(ref lastByte, Clock.Ms);
                                fs.Write(buffer, 0, n);
                                pos += n;
                                progressed = true;
                                if (progress != null) progress(pos, total);
                                // Every 4 MiB the file is flushed to disk before the state is
                                // saved, so the state never claims bytes that have not been
                                // written yet.
                                if (pos - lastCommit >= 4 * 1024 * 1024)
                                {
                                    fs.Flush(true);
                                    SaveState(statePath, data, pos);
                                    lastCommit = pos;
                                }
                            }
                        }
                        finally
                        {
                            // Runs on success and on failure. It saves whatever was written since
                            // the last checkpoint, always saves once the download is complete, and
                            // swallows its own errors so the original exception is not masked.
                            try { fs.Flush(true); if (pos > lastCommit || pos == total) SaveState(statePath, data, pos); } catch { }
                        }
                    }
                }
                // A cancellation that arrives after the last byte still throws here, even though
                // the file is complete.
                ct.ThrowIfCancellationRequested();
                return progressed;
            }
        }

        /// <summary>Сколько докачано подряд с начала — для сброса счётчика попыток.</summary>
        private static long CommittedLength(string statePath)
        {
            var a = PartialState.Load(statePath);
            // A missing state, or anything other than one range starting at 0, counts as nothing
            // committed.
            return (a != null && a.Committed.Count == 1 && a.Committed[0][0] == 0) ? a.Committed[0][1] : 0;
        }

        private static void SaveState(string statePath, PartialStateData data, long committedEnd)
        {
            // Replaces the Committed list of the shared data object on each call: an empty list
            // for 0, otherwise the single range [0, committedEnd).
            data.Committed = committedEnd <= 0 ? new System.Collections.Generic.List<long[]>()
                                               : new System.Collections.Generic.List<long[]> { new long[] { 0, committedEnd } };
            PartialState.Save(statePath, data);
        }
    }
}

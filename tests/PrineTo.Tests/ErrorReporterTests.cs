/*
 * Checks the crash reporter's store-and-forward path. A crash is saved to
 * pending_crash_report.json, and FlushPendingAsync posts it as gzip JSON to a local endpoint,
 * deleting the file only when the post is accepted. The nested Reporter points the reporter's
 * static overrides at a temp folder, the local server and a fixed clock, and clears them on
 * dispose. Tests move the clock or change the server's status to drive deduplication and refusal.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.IO.Compression;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PrineTo.Services;
using Xunit;

namespace PrineTo.Tests
{
    public class ErrorReporterTests
    {
        /// <summary>
        /// A fixed UTC instant, so occurred_at can be compared as exact text and the dedup window
        /// can be measured from it.
        /// </summary>
        private static readonly DateTime Now = new DateTime(2025, 3, 1, 12, 0, 0, DateTimeKind.Utc);

        /// <summary>The reporter pointed at a temp data dir and a local endpoint; the statics are reset at the end.</summary>
        private sealed class Reporter : IDisposable
        {
            public readonly TempDir Dir = new TempDir();
            /// <summary>
            /// Every gzip body the server receives, whether the post is accepted or refused.
            /// </summary>
            public readonly ConcurrentQueue<JObject> Reports = new ConcurrentQueue<JObject>();
            /// <summary>
            /// The status returned to every post; tests set 500 to refuse.
            /// </summary>
            public int Status = 201;
            private readonly LocalHttp _server;

            public Reporter()
            {
                _server = new LocalHttp(async ctx =>
                {
                    var body = new MemoryStream();
                    await ctx.Request.InputStream.CopyToAsync(body);
                    // Only gzip bodies are parsed; other bodies are read and answered but not
                    // recorded.
                    if (ctx.Request.Headers["Content-Encoding"] == "gzip")
                    {
                        // Rewinds the buffer the copy left at its end. DateParseHandling.None
                        // keeps occurred_at as the raw string instead of turning it into a
                        // DateTime.
                        body.Position = 0;
                        using (var gzip = new GZipStream(body, CompressionMode.Decompress))
                        using (var text = new JsonTextReader(new StreamReader(gzip)) { DateParseHandling = DateParseHandling.None })
                            Reports.Enqueue(JObject.Load(text));
                    }
                    await LocalHttp.Send(ctx, new byte[0], Status);
                });
                ErrorReporter.DataDirectoryOverride = Dir.Sub("data");
                ErrorReporter.EndpointOverride = _server.Url + "api/launcher/v1/error-reports";
                ErrorReporter.SkipNetworkCheckForTests = true;
                ErrorReporter.UtcNowOverride = Now;
            }

            public string PendingFile => Path.Combine(ErrorReporter.DataDirectoryOverride, "pending_crash_report.json");

            public void Crash() =>
                ErrorReporter.SavePendingCrash(new InvalidOperationException("Collection was modified"), "dispatcher", "Arena");

            /// <summary>
            /// Capped at 15 seconds, so a stuck post fails the test.
            /// </summary>
            public Task FlushAsync() => ErrorReporter.FlushPendingAsync().WaitAsync(TimeSpan.FromSeconds(15));

            public void Dispose()
            {
                ErrorReporter.DataDirectoryOverride = null;
                ErrorReporter.EndpointOverride = null;
                ErrorReporter.SkipNetworkCheckForTests = false;
                ErrorReporter.UtcNowOverride = null;
                _server.Dispose();
                Dir.Dispose();
            }
        }

        [Fact]
        public async Task SavedCrashIsPostedAsGzipReportOnNextStartAndThenRemoved()
        {
            using (var r = new Reporter())
            {
                r.Crash();
                Assert.True(File.Exists(r.PendingFile));

                await r.FlushAsync();

                JObject report = Assert.Single(r.Reports);
                Assert.Equal("launcher_crash", (string)report["event_type"]);
                // The summary is built as "[source] Type: message", and the project name comes
                // back lower-cased.
                Assert.Equal("[dispatcher] InvalidOperationException: Collection was modified", (string)report["summary"]);
                Assert.Equal("arena", (string)report["project_id"]);
                Assert.Contains("Collection was modified", (string)report["crash_tail"]);
                Assert.Equal("2025-03-01T12:00:00Z", (string)report["occurred_at"]);
                Assert.False(File.Exists(r.PendingFile));
            }
        }

        [Fact]
        public async Task SameCrashInsideDedupWindowIsNotSentAgainButIsAfterIt()
        {
            using (var r = new Reporter())
            {
                r.Crash();
                await r.FlushAsync();
                Assert.Single(r.Reports);

                // 59 minutes later the same signature is held back, and the file waits for a later start.
                ErrorReporter.UtcNowOverride = Now.AddMinutes(59);
                r.Crash();
                await r.FlushAsync();
                Assert.Single(r.Reports);
                Assert.True(File.Exists(r.PendingFile));

                ErrorReporter.UtcNowOverride = Now.AddMinutes(61);
                await r.FlushAsync();
                // After 61 minutes the held file is sent, so the dedup window lies between 59 and
                // 61 minutes.
                Assert.Equal(2, r.Reports.Count);
                Assert.False(File.Exists(r.PendingFile));
            }
        }

        [Fact]
        public async Task RefusedPostKeepsPendingCrashAndDoesNotCountAsSent()
        {
            using (var r = new Reporter())
            {
                r.Status = 500;
                r.Crash();
                await r.FlushAsync();
                // The refused post still reached the server, so one report is recorded.
                Assert.Single(r.Reports);
                Assert.True(File.Exists(r.PendingFile));

                // The refused report took no dedup slot: the next start sends it at once.
                r.Status = 201;
                await r.FlushAsync();
                Assert.Equal(2, r.Reports.Count);
                Assert.False(File.Exists(r.PendingFile));
            }
        }
    }
}

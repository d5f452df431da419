/*
 * Exercises the Velletor sign-in flow and the signed remote project info against an in-process
 * HTTP server. The Velletor helper plays the site's pairing, token, device and logout endpoints
 * with state shared in its closure, and records every request in a list the assertions inspect.
 * The remote-info tests sign a payload with a fresh RSA key and point RemoteProjectInfo at the
 * local server and that key through static overrides. Those overrides are reset in finally blocks,
 * since they are static and would otherwise carry into later tests.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using PrineTo.Services;
using Xunit;

namespace PrineTo.Tests
{
    public class AccountAndRemoteTests
    {
        private static readonly string AccessToken = new string('a', 64);

        /// <summary>Plays the Velletor site: a pairing, then the given replies to the token polls in turn
        /// (a token whose verifier does not match the pairing's challenge gets 403), the granted account, and logout.</summary>
        private static LocalHttp Velletor(List<string> calls, params (int Status, string Body)[] tokenReplies)
        {
            // Declared before the handler is built because the handler reads server.Url to compose
            // the verification address; it is read only when a request arrives, after the
            // assignment below.
            LocalHttp server = null;
            string challenge = null, grant = null;
            // challenge, grant and poll live in the closure and persist across requests: the
            // pairing stores the challenge, each token poll advances poll, and a 200 token reply
            // becomes the account body later served from the device endpoint.
            int poll = 0;
            server = new LocalHttp(ctx =>
            {
                string path = ctx.Request.Url.AbsolutePath;
                string text = new StreamReader(ctx.Request.InputStream).ReadToEnd();
                // Requests without a body, such as the GET of the device, get an empty JObject, so
                // field lookups on it give null instead of a parse failure.
                JObject body = text.Length > 0 ? JObject.Parse(text) : new JObject();
                // Locked because the test thread reads the list too. A request without
                // Authorization appends nothing after the path's trailing space, which is why
                // assertions match prefixes such as "POST /api/launcher/v1/token ".
                lock (calls) calls.Add(ctx.Request.HttpMethod + " " + path + " " + ctx.Request.Headers["Authorization"]);
                string reply; int status = 200;
                if (path == "/api/launcher/v1/pairings")
                {
                    challenge = (string)body["code_challenge"];
                    reply = new JObject {
                        ["pairing_id"] = "6f1c2f0e-1d7a-4b8e-9a51-3c2d4e5f6a7b", ["device_code"] = new string('d', 64),
                        ["user_code"] = "ABCD1234EFGH", ["verification_uri"] = server.Url + (string)body["locale"] + "/launcher/authorize",
                        ["expires_in"] = 30, ["interval"] = 1,
                    }.ToString();
                }
                else if (path == "/api/launcher/v1/token")
                {
                    using (var sha = SHA256.Create())
                    {
                        // Recomputes the challenge from the posted verifier in the S256 form:
                        // SHA-256 of the ASCII verifier, then Base64 with padding removed and +
                        // and / replaced by - and _. A mismatch, or a wrong device code, gets 403
                        // invalid_grant.
                        string sent = Convert.ToBase64String(sha.ComputeHash(Encoding.ASCII.GetBytes((string)body["code_verifier"])))
                            .TrimEnd('=').Replace('+', '-').Replace('/', '_');
                        (status, reply) = sent != challenge || (string)body["device_code"] != new string('d', 64)
                            ? (403, "{\"error\":\"invalid_grant\"}")
                            : tokenReplies[Math.Min(poll++, tokenReplies.Length - 1)];
                        // Replies are taken in order, and the last one repeats once they run out.
                        // With (Pending, Granted), the first poll gets 202 and the second and
                        // every later poll get 200. Only a 200 body is kept as the grant.
                        if (status == 200) grant = reply;
                    }
                }
                else if (path == "/api/launcher/v1/device") reply = grant;
                else if (path == "/api/launcher/v1/device/logout") reply = "{}";
                else { status = 404; reply = "{}"; }
                return LocalHttp.Send(ctx, Encoding.UTF8.GetBytes(reply), status);
            });
            return server;
        }

        private static readonly (int, string) Pending = (202, "{\"status\":\"authorization_pending\"}");
        /// <summary>
        /// Carries the 64-character token and an account with arena_allowed true; the arena test
        /// derives its refused variant by replacing that flag in this body.
        /// </summary>
        private static readonly (int, string) Granted = (200, "{\"access_token\":\"" + AccessToken + "\",\"token_type\":\"Bearer\",\"expires_in\":3600," +
            "\"account\":{\"id\":42,\"name\":\"Тестер\",\"game_login\":\"tester_1\",\"arena_allowed\":true}}");

        [Fact]
        public async Task SignInPairsWaitsForConfirmationAndSignsInThenSignOutClearsTheSession()
        {
            var calls = new List<string>();
            var store = new MemorySessionStore();
            using (var server = Velletor(calls, Pending, Granted))
            using (var service = new VelletorAccountService(new Uri(server.Url), store))
            using (var cts = new CancellationTokenSource(TimeSpan.FromSeconds(10)))
            {
                LauncherLoginPrompt prompt = null;
                // The callback captures the prompt handed out while waiting, so its user code and
                // locale-specific address can be checked after the login returns.
                var session = await service.LoginAsync(p => prompt = p, "en", cts.Token);

                Assert.Equal("ABCD1234EFGH", prompt.UserCode);
                Assert.Equal(server.Url + "en/launcher/authorize", prompt.VerificationUri.AbsoluteUri);
                Assert.Equal("Тестер", session.Name);
                Assert.Equal("tester_1", session.GameLogin);
                Assert.Same(session, service.Current);
                Assert.True(service.HasValidSession);
                Assert.Same(session, store.Session);
                Assert.Equal(2, calls.Count(c => c.StartsWith("POST /api/launcher/v1/token ")));   // pending, then the token

                await service.LogoutAsync(cts.Token);

                Assert.Null(service.Current);
                Assert.False(service.HasValidSession);
                Assert.Null(store.Session);
                Assert.Contains("POST /api/launcher/v1/device/logout Bearer " + AccessToken, calls);
            }
        }

        /// <summary>
        /// The single error reply is repeated for every poll. The expected Russian texts are the
        /// same keys that LocTerraTech translates.
        /// </summary>
        [Theory]
        [InlineData(403, "access_denied", "Вход не подтверждён. Повторите вход в Velletor.")]
        [InlineData(410, "expired_token", "Срок подтверждения истёк. Начните вход заново.")]
        public async Task SignInRefusedOrExpiredOnTheSiteEndsWithItsMessageAndNoSession(int status, string error, string message)
        {
            var store = new MemorySessionStore();
            using (var server = Velletor(new List<string>(), (status, "{\"error\":\"" + error + "\"}")))
            using (var service = new VelletorAccountService(new Uri(server.Url), store))
            using (var cts = new CancellationTokenSource(TimeSpan.FromSeconds(10)))
            {
                var ex = await Assert.ThrowsAsync<VelletorLoginException>(() => service.LoginAsync(_ => { }, "ru", cts.Token));

                Assert.Equal(message, ex.Message);
                Assert.Null(service.Current);
                Assert.Null(store.Session);
            }
        }

        [Fact]
        public async Task ArenaWithoutTesterApprovalGivesNoAccessAndNoDeliveryGrant()
        {
            var calls = new List<string>();
            using (var server = Velletor(calls, (200, Granted.Item2.Replace("\"arena_allowed\":true", "\"arena_allowed\":false"))))
            using (var service = new VelletorAccountService(new Uri(server.Url), new MemorySessionStore()))
            using (var cts = new CancellationTokenSource(TimeSpan.FromSeconds(10)))
            {
                await service.LoginAsync(_ => { }, "en", cts.Token);
                // A static override, so it is cleared in finally. The assertions below require
                // that the download is refused and that no /projects/arena/delivery request ever
                // reaches the local server.
                VelletorAccountService.ArenaFilesOriginOverride = new Uri(server.Url);
                try
                {
                    Assert.False(await service.CheckArenaAccessAsync(cts.Token));
                    Assert.Equal("tester_approval_required", service.Current.ArenaAccessReason);
                    await Assert.ThrowsAsync<VelletorLoginException>(() => service.AuthorizeArenaDownloadAsync(new Uri(server.Url + "manifest.txt"), cts.Token));
                }
                finally { VelletorAccountService.ArenaFilesOriginOverride = null; }

                Assert.Contains(calls, c => c.StartsWith("GET /api/launcher/v1/device Bearer "));
                Assert.DoesNotContain(calls, c => c.Contains("/projects/arena/delivery"));
            }
        }

        private const string KeyId = "test-key";

        /// <summary>The signed envelope the site serves: payload and RSA SHA-256 PKCS#1 signature in Base64.</summary>
        private static string Envelope(RSA key, string payloadJson, string servedPayloadJson = null, string keyId = KeyId)
        {
            // Signs payloadJson but can serve servedPayloadJson instead, which lets a test send a
            // payload that no longer matches its signature; keyId lets a test name a key the
            // client does not hold.
            byte[] signature = key.SignData(Encoding.UTF8.GetBytes(payloadJson), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            return new JObject {
                ["payload"] = Convert.ToBase64String(Encoding.UTF8.GetBytes(servedPayloadJson ?? payloadJson)),
                ["signature"] = Convert.ToBase64String(signature),
                ["key_id"] = keyId,
            }.ToString();
        }

        /// <summary>
        /// Builds an info document with one elvezo project. The until value is written in the
        /// round-trip "o" format, which for a UTC DateTime ends in Z.
        /// </summary>
        private static string Maintenance(long version, string status, DateTime until) =>
            "{\"format\":1,\"version\":" + version + ",\"projects\":{\"elvezo\":{\"status\":\"" + status + "\"," +
            "\"maintenance\":{\"ru\":\"Плановые работы\",\"until\":\"" + until.ToString("o") + "\"}}}}";

        [Fact]
        public async Task SignedRemoteInfoIsFetchedAndBlocksPlayUntilTheMaintenanceEnds()
        {
            using (var key = RSA.Create(2048))
            using (var dir = new TempDir())
            {
                var until = new DateTime(2030, 1, 1, 12, 0, 0, DateTimeKind.Utc);
                // Uses a version one above the current one, so the served document is newer than
                // whatever state earlier tests left in the static RemoteProjectInfo.
                string body = Envelope(key, Maintenance(RemoteProjectInfo.Version + 1, "maintenance", until));
                // RunContinuationsAsynchronously keeps the awaiting test from resuming inline on
                // the thread that raises Changed. WaitAsync fails the test with a timeout after 10
                // seconds if the event never comes.
                var changed = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
                Action onChanged = () => changed.TrySetResult(true);
                using (var server = new LocalHttp(ctx => LocalHttp.Send(ctx, Encoding.UTF8.GetBytes(body))))
                {
                    RemoteProjectInfo.BuiltinUrlOverride = server.Url + "api/launcher/v1/info";
                    RemoteProjectInfo.TrustedKeysOverride = new Dictionary<string, RSAParameters> { [KeyId] = key.ExportParameters(false) };
                    RemoteProjectInfo.Changed += onChanged;
                    try
                    {
                        string data = dir.Sub("data");
                        RemoteProjectInfo.Start(data);
                        await changed.Task.WaitAsync(TimeSpan.FromSeconds(10));

                        // Checked one minute on either side of until: play is blocked before and
                        // open after, and a project absent from the document is not blocked.
                        var during = RemoteProjectInfo.Evaluate("elvezo", until.AddMinutes(-1));
                        Assert.True(during.PlayBlocked);
                        Assert.Equal("maintenance", during.Status);
                        Assert.Equal("Плановые работы", during.BlockText);
                        Assert.Equal(until, during.BlockUntilUtc);
                        Assert.False(RemoteProjectInfo.Evaluate("elvezo", until.AddMinutes(1)).PlayBlocked);
                        Assert.False(RemoteProjectInfo.Evaluate("arena", until.AddMinutes(-1)).PlayBlocked);
                        Assert.True(File.Exists(Path.Combine(data, RemoteProjectInfo.CacheFileName)));
                    }
                    finally
                    {
                        RemoteProjectInfo.Changed -= onChanged;
                        RemoteProjectInfo.Stop();
                        RemoteProjectInfo.BuiltinUrlOverride = null;
                        RemoteProjectInfo.TrustedKeysOverride = null;
                    }
                }
            }
        }

        [Theory]
        [InlineData("payload")]
        [InlineData("key id")]
        public async Task RemoteInfoWithATamperedPayloadOrAnUnknownKeyIsRefused(string fault)
        {
            using (var key = RSA.Create(2048))
            using (var cts = new CancellationTokenSource(TimeSpan.FromSeconds(10)))
            {
                // Captured first: a refused document must leave Version exactly at this value.
                long before = RemoteProjectInfo.Version;
                var until = DateTime.UtcNow.AddDays(1);
                string signedPayload = Maintenance(before + 1, "maintenance", until);
                // In the payload case only the status value changes. The text "maintenance", with
                // a trailing comma occurs once, as the status, because the maintenance key is
                // followed by a colon. So the served payload says closed while the signature still
                // covers maintenance.
                string body = fault == "payload"
                    ? Envelope(key, signedPayload, servedPayloadJson: signedPayload.Replace("\"maintenance\",", "\"closed\","))
                    : Envelope(key, signedPayload, keyId: "other-key");
                int requests = 0;
                using (var server = new LocalHttp(ctx => { Interlocked.Increment(ref requests); return LocalHttp.Send(ctx, Encoding.UTF8.GetBytes(body)); }))
                {
                    RemoteProjectInfo.BuiltinUrlOverride = server.Url + "api/launcher/v1/info";
                    RemoteProjectInfo.TrustedKeysOverride = new Dictionary<string, RSAParameters> { [KeyId] = key.ExportParameters(false) };
                    try
                    {
                        Assert.False(await RemoteProjectInfo.RefreshAsync(cts.Token));
                        // Exactly one request: the refused document is not fetched again within
                        // this call.
                        Assert.Equal(1, requests);
                        Assert.Equal(before, RemoteProjectInfo.Version);
                    }
                    finally
                    {
                        RemoteProjectInfo.BuiltinUrlOverride = null;
                        RemoteProjectInfo.TrustedKeysOverride = null;
                    }
                }
            }
        }
    }
}

using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using PrineTo.Services;
using Xunit;

// The launcher keeps its state in statics (settings dir, selected profile, proxy, overrides):
// the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PrineTo.Tests
{
    /// <summary>A small HTTP server on 127.0.0.1 that plays a launcher's server in a test.</summary>
    internal sealed class LocalHttp : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();
        private readonly Func<HttpListenerContext, Task> _handler;

        public LocalHttp(Func<HttpListenerContext, Task> handler)
        {
            _handler = handler;
            Port = FreePort();
            _listener.Prefixes.Add("http://127.0.0.1:" + Port + "/");
            _listener.Start();
            _ = Task.Run(LoopAsync);
        }

        public int Port { get; }
        public string Url => "http://127.0.0.1:" + Port + "/";

        public static int FreePort()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        /// <summary>Writes a whole body with its length.</summary>
        public static async Task Send(HttpListenerContext ctx, byte[] body, int status = 200)
        {
            ctx.Response.StatusCode = status;
            ctx.Response.ContentLength64 = body.Length;
            try { await ctx.Response.OutputStream.WriteAsync(body, 0, body.Length); ctx.Response.Close(); }
            catch (Exception) { }
        }

        private async Task LoopAsync()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext ctx;
                try { ctx = await _listener.GetContextAsync(); }
                catch (Exception) { return; }
                _ = Task.Run(async () =>
                {
                    try { await _handler(ctx); }
                    catch (Exception) { try { ctx.Response.Abort(); } catch (Exception) { } }
                });
            }
        }

        public void Dispose()
        {
            try { _listener.Stop(); _listener.Close(); } catch (Exception) { }
        }
    }

    /// <summary>A temp folder, removed at the end; also the launcher's data dir while it lives.</summary>
    internal sealed class TempDir : IDisposable
    {
        public TempDir()
        {
            Path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "prineto-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path);
            Environment.SetEnvironmentVariable("TERRA_LAUNCHER_DATA_DIR", System.IO.Path.Combine(Path, "data"));
        }

        public string Path { get; }

        public string Sub(string name)
        {
            var p = System.IO.Path.Combine(Path, name);
            Directory.CreateDirectory(p);
            return p;
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("TERRA_LAUNCHER_DATA_DIR", null);
            try { Directory.Delete(Path, true); } catch (Exception) { }
        }
    }

    /// <summary>The account session store without DPAPI (not on Linux .NET): Clear(null) always clears, a token only its own session.</summary>
    internal sealed class MemorySessionStore : ILauncherSessionStore
    {
        public LauncherAccountSession Session;
        public LauncherAccountSession Load() => Session;
        public void Save(LauncherAccountSession s) => Session = s;
        public void Clear(string expectedToken) { if (expectedToken == null || Session?.AccessToken == expectedToken) Session = null; }
    }
}

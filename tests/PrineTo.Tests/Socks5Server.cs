/*
 * Runs a minimal SOCKS5 CONNECT relay on loopback. The constructor starts the listener and an
 * accept loop that hands each client to its own handler. The handler answers the no-auth greeting
 * and reads the request. It refuses anything other than CONNECT to a loopback address, and
 * otherwise connects onward and relays bytes both ways. Dispose stops the listener, which ends the
 * accept loop, and closes the accepted clients.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace PrineTo.Tests
{
    /// <summary>
    /// A tiny SOCKS5 proxy on 127.0.0.1 (no auth, CONNECT only) that plays the platform proxy in a
    /// test. It forwards to loopback targets only and records the local port of each onward
    /// connection, so the target server can tell which requests came through it.
    /// </summary>
    internal sealed class Socks5Server : IDisposable
    {
        private readonly TcpListener _listener = new TcpListener(IPAddress.Loopback, 0);
        /// <summary>
        /// Accepted clients are never removed, so Dispose can close every one.
        /// </summary>
        private readonly ConcurrentBag<TcpClient> _open = new ConcurrentBag<TcpClient>();

        public Socks5Server()
        {
            _listener.Start();
            // Binding to port 0 lets the system choose a free port, read back after Start.
            Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
            _ = Task.Run(LoopAsync);
        }

        public int Port { get; }
        public ConcurrentDictionary<int, bool> UpstreamPorts { get; } = new ConcurrentDictionary<int, bool>();

        private async Task LoopAsync()
        {
            while (true)
            {
                TcpClient c;
                // Accepting throws once the listener is stopped, which ends the loop.
                try { c = await _listener.AcceptTcpClientAsync(); }
                catch (Exception) { return; }
                _open.Add(c);
                _ = Task.Run(() => ServeAsync(c));
            }
        }

        private async Task ServeAsync(TcpClient client)
        {
            var up = new TcpClient();
            try
            {
                NetworkStream s = client.GetStream();
                // The greeting is a version byte and a method count. The methods are read and
                // ignored, and the reply selects method 0, no authentication.
                byte[] hello = await ReadAsync(s, 2);
                await ReadAsync(s, hello[1]);
                await s.WriteAsync(new byte[] { 5, 0 }, 0, 2);
                // The request header holds version, command, a reserved byte and the address type.
                // Type 1 is four IPv4 bytes, and type 3 is a length-prefixed name accepted only as
                // an IP literal. Any other type becomes None and is refused.
                byte[] req = await ReadAsync(s, 4);
                IPAddress ip;
                if (req[3] == 1) ip = new IPAddress(await ReadAsync(s, 4));
                else if (req[3] == 3) ip = IPAddress.TryParse(System.Text.Encoding.ASCII.GetString(await ReadAsync(s, (await ReadAsync(s, 1))[0])), out var p) ? p : IPAddress.None;
                else ip = IPAddress.None;
                byte[] pb = await ReadAsync(s, 2);
                // Big-endian: the bytes 0x1F, 0x90 give port 8080.
                int port = pb[0] << 8 | pb[1];
                if (req[1] != 1 || !IPAddress.IsLoopback(ip))
                {
                    // Reply code 2 refuses the connection.
                    await s.WriteAsync(new byte[] { 5, 2, 0, 1, 0, 0, 0, 0, 0, 0 }, 0, 10);
                    return;
                }
                await up.ConnectAsync(IPAddress.Loopback, port);
                // The onward socket's local port is what the target server sees as the client
                // port.
                UpstreamPorts[((IPEndPoint)up.Client.LocalEndPoint).Port] = true;
                await s.WriteAsync(new byte[] { 5, 0, 0, 1, 127, 0, 0, 1, 0, 0 }, 0, 10);
                NetworkStream us = up.GetStream();
                // Returns when either direction ends; the finally block then closes both sockets,
                // stopping the other pump.
                await Task.WhenAny(PumpAsync(s, us), PumpAsync(us, s));
            }
            catch (Exception) { }
            finally { client.Close(); up.Close(); }
        }

        private static async Task PumpAsync(NetworkStream from, NetworkStream to)
        {
            var buf = new byte[65536];
            int n;
            while ((n = await from.ReadAsync(buf, 0, buf.Length)) > 0) await to.WriteAsync(buf, 0, n);
        }

        private static async Task<byte[]> ReadAsync(NetworkStream s, int count)
        {
            var b = new byte[count];
            // Loops until exactly count bytes arrive. An early end of stream throws, and
            // ServeAsync swallows the exception and closes both sockets.
            for (int got = 0, n; got < count; got += n)
                if ((n = await s.ReadAsync(b, got, count - got)) <= 0) throw new EndOfStreamException();
            return b;
        }

        public void Dispose()
        {
            try { _listener.Stop(); } catch (Exception) { }
            foreach (var c in _open) try { c.Close(); } catch (Exception) { }
        }
    }
}

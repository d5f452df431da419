/*
 * Downloads update packages and checks each against a published size and SHA-256 digest.
 * DownloadAsync reuses an existing destination file that still verifies. Otherwise it makes up to
 * four attempts that cycle through the release mirrors, each writing to a partial file named after
 * the expected digest and resuming with a Range request when part of it exists. The partial file
 * is moved into place only after OpenVerified accepts it. A verification failure deletes it, while
 * network, I/O and timeout errors keep it for the next attempt.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;

namespace PrineTo.Services
{
    /// <summary>
    /// Verified byte container for launcher-to-launcher package updates.
    /// A package is used only after its published size and SHA-256 match.
    /// </summary>
    internal static class VerifiedPackage
    {
        /// <summary>
        /// Redirects, cookies and automatic decompression are off, so the bytes hashed are exactly
        /// the bytes the mirror sent and the length checks in GetAsync apply to the raw body.
        /// </summary>
        private static readonly HttpClient Client = new HttpClient(new HttpClientHandler
        {
            AllowAutoRedirect = false,
            UseCookies = false,
            AutomaticDecompression = DecompressionMethods.None
        })
        { Timeout = Timeout.InfiniteTimeSpan };

        internal static string Hash(Stream stream) =>
            ComputeHash(stream, CancellationToken.None);

        /// <summary>
        /// Hashes from the stream's current position to its end in 128 KiB blocks and checks ct
        /// between blocks. It returns lowercase hex without separators, which OpenVerified compares
        /// exactly with release.Sha256.
        /// </summary>
        internal static string ComputeHash(Stream stream, CancellationToken ct)
        {
            using var sha = SHA256.Create();
            var buffer = new byte[128 * 1024];
            int read;
            while ((read = stream.Read(buffer, 0, buffer.Length)) > 0)
            {
                ct.ThrowIfCancellationRequested();
                sha.TransformBlock(buffer, 0, read, null, 0);
            }
            sha.TransformFinalBlock(Array.Empty<byte>(), 0, 0);
            return BitConverter.ToString(sha.Hash).Replace("-", "").ToLowerInvariant();
        }

        /// <summary>
        /// Returns a read-only stream only if the path is not a reparse point and both its length
        /// and digest match. On a mismatch it throws InvalidDataException after disposing the
        /// stream. Callers that only need the check dispose the result at once.
        /// </summary>
        internal static FileStream OpenVerified(string path, LauncherRelease release)
        {
            // A publisher package is a regular byte container, never a directory junction.
            var attributes = File.GetAttributes(path);
            if ((attributes & FileAttributes.ReparsePoint) != 0)
                throw new InvalidDataException("Unexpected link at the package path.");
            var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
            try
            {
                // Length is compared first, so a wrong-sized file is rejected without hashing.
                // Hash leaves the stream at its end, hence the rewind before returning.
                if (stream.Length != release.Size || Hash(stream) != release.Sha256)
                    throw new InvalidDataException("Package checksum or size mismatch.");
                stream.Position = 0;
                return stream;
            }
            catch { stream.Dispose(); throw; }
        }

        internal static async Task DownloadAsync(LauncherRelease release, string destination,
            CancellationToken ct)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(destination));
            // The lease lives until the method returns, covering reuse checks, all attempts and
            // the final move.
            using var parentLease = new GameIntegrity();
            parentLease.LockParents(Path.GetDirectoryName(destination), destination, false);
            if (File.Exists(destination))
            {
                // An already verified package is reused; a mismatching one is removed.
                try { using var _ = OpenVerified(destination, release); return; }
                catch (InvalidDataException) { File.Delete(destination); }
            }
            // Putting the digest in the name ties a partial file to one release, so leftovers from
            // a different release are never resumed.
            string partial = destination + "." + release.Sha256 + ".partial";
            Exception lastError = null;
            // With two mirrors, attempts 0 to 3 use mirrors 0, 1, 0, 1; with one mirror all four
            // attempts hit it.
            for (int attempt = 0; attempt < 4; attempt++)
            {
                ct.ThrowIfCancellationRequested();
                // Bound every attempt so a stalled connection moves on to the next mirror.
                using var transferLimit = CancellationTokenSource
                    .CreateLinkedTokenSource(ct);
                // A fresh 10-minute limit for each attempt. Its expiry surfaces as
                // OperationCanceledException and is retried, because ct itself is not cancelled.
                transferLimit.CancelAfter(TimeSpan.FromMinutes(10));
                try
                {
                    await GetAsync(release, release.Mirrors[attempt % release.Mirrors.Length],
                        partial, transferLimit.Token).ConfigureAwait(false);
                    // Only verifies and closes the file, so the handle is released before
                    // File.Move.
                    using (OpenVerified(partial, release)) { }
                    File.Move(partial, destination);
                    return;
                }
                catch (InvalidDataException ex)
                {
                    // A mismatch creates no progress that could be resumed safely.
                    File.Delete(partial);
                    lastError = ex;
                }
                catch (Exception ex) when (!ct.IsCancellationRequested
                    && (ex is IOException || ex is HttpRequestException
                        || ex is OperationCanceledException))
                {
                    // The partial file is kept, so the next attempt resumes from its current
                    // length.
                    lastError = ex;
                }
            }
            // Reached after four failed attempts; the last error becomes the inner exception.
            throw new IOException("Не удалось получить проверенный пакет с зеркал.", lastError);
        }

        /// <summary>
        /// Continues the partial file from its current length. A file already at full size returns
        /// without a request, and a larger one is invalid. Only 200, which rewrites from byte 0, or
        /// a 206 covering exactly the rest of the package is accepted; other statuses throw.
        /// </summary>
        private static async Task GetAsync(LauncherRelease release, Uri url, string path,
            CancellationToken ct)
        {
            long position = File.Exists(path) ? new FileInfo(path).Length : 0;
            if (position > release.Size) throw new InvalidDataException("Partial package is too large.");
            if (position == release.Size) return;
            using var request = new HttpRequestMessage(HttpMethod.Get, url);
            // With 4000000 of 10000000 bytes present, it requests bytes=4000000-, and a valid 206
            // must report 4000000-9999999/10000000.
            if (position > 0) request.Headers.Range = new System.Net.Http.Headers.RangeHeaderValue(position, null);
            // Asks for an unencoded body; any Content-Encoding in the response is rejected below.
            request.Headers.AcceptEncoding.ParseAdd("identity");
            using var response = await Client.SendAsync(request,
                HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
            if (response.StatusCode == HttpStatusCode.OK)
            {
                // A full response restarts the file from the beginning.
                position = 0;
            }
            else if (response.StatusCode == HttpStatusCode.PartialContent)
            {
                // Only an exact continuation up to the end of the package is accepted.
                var range = response.Content.Headers.ContentRange;
                if (range?.Unit != "bytes" || range.From != position
                    || range.To != release.Size - 1 || range.Length != release.Size)
                    throw new InvalidDataException("Unexpected byte range.");
            }
            else { response.EnsureSuccessStatusCode(); throw new InvalidDataException("Unexpected response for a package."); }
            long? transferLength = response.Content.Headers.ContentLength;
            // When Content-Length is present it must equal the missing bytes: 6000000 in the
            // example above, or the full size after a 200.
            if ((transferLength.HasValue && transferLength != release.Size - position)
                || response.Content.Headers.ContentEncoding.Count != 0)
                throw new InvalidDataException("Invalid package transfer length or encoding.");
            using var source = await response.Content.ReadAsStreamAsync()
                .ConfigureAwait(false);
            // Disposing the source on cancellation ends a read that does not observe the token.
            using var registration = ct.Register(() => source.Dispose());
            using var output = GameIntegrity.OpenPartial(path, position == 0);
            // A full restart truncates the file. A resume requires the length to still equal
            // position, catching a file that changed after it was measured.
            if (position == 0) output.SetLength(0);
            if (output.Length != position)
                throw new InvalidDataException("Partial package length changed.");
            output.Position = position;
            byte[] buffer = new byte[128 * 1024];
            int read;
            while ((read = await source.ReadAsync(buffer, 0, buffer.Length, ct)
                .ConfigureAwait(false)) > 0)
            {
                // Bytes beyond the published size stop the transfer before they are written.
                if (position + read > release.Size)
                    throw new InvalidDataException("Oversized response.");
                await output.WriteAsync(buffer, 0, read, ct).ConfigureAwait(false);
                position += read;
            }
            output.Flush(true);
            // A body ending early throws EndOfStreamException, an IOException, so DownloadAsync
            // keeps the partial file and the next attempt resumes it.
            if (position != release.Size) throw new EndOfStreamException("Package transfer interrupted.");
        }
    }
}

/*
 * Stores one launcher account session per issuer on disk, encrypted with Windows DPAPI for the
 * current user. The issuer URI is cut down to scheme and authority plus a trailing slash, and its
 * SHA-256 serves both as the DPAPI entropy and, through its first 8 bytes in hex, as part of the
 * file name. Load, Save and Clear skip or reject the path when GameClient.IsReparsePoint reports
 * it. Properties marked JsonIgnore are not written and come back at their defaults after Load.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;

namespace PrineTo.Services
{
    public sealed class LauncherAccountSession
    {
        public string Issuer { get; set; } = "";
        public long AccountId { get; set; }
        public string AccessToken { get; set; } = "";
        public string Name { get; set; } = "";
        public DateTime ExpiresUtc { get; set; }
        [JsonIgnore] public bool ArenaAllowed { get; set; }
        [JsonIgnore] public string ArenaAccessReason { get; set; } = "unavailable";
        [JsonIgnore] public DateTime ArenaCheckedUtc { get; set; }
        public string GameLogin { get; set; } = "";
        [JsonIgnore] public string AvatarVersion { get; set; } = "";
    }

    public sealed class LauncherLoginPrompt
    {
        public Uri VerificationUri { get; internal set; }
        public string UserCode { get; internal set; } = "";
    }

    public sealed class ProtectedLauncherSessionStore : ILauncherSessionStore
    {
        private readonly string _path;
        private readonly string _issuer;
        private readonly byte[] _entropy;

        public ProtectedLauncherSessionStore(string directory, Uri issuer)
        {
            Directory.CreateDirectory(directory);
            // Path, query and fragment are dropped, so all URIs with the same scheme and authority
            // share one session file.
            _issuer = issuer.GetLeftPart(UriPartial.Authority).TrimEnd('/') + "/";
            using (SHA256 sha = SHA256.Create())
                _entropy = sha.ComputeHash(Encoding.UTF8.GetBytes(_issuer));
            // The file name is "launcher_account_" followed by 16 hex characters and ".bin".
            _path = Path.Combine(directory, "launcher_account_" + BitConverter.ToString(_entropy, 0, 8).Replace("-", "") + ".bin");
        }

        public LauncherAccountSession Load()
        {
            if (!File.Exists(_path) || GameClient.IsReparsePoint(_path))
                return null;
            try
            {
                byte[] encrypted = File.ReadAllBytes(_path);
                // Files larger than 16384 bytes are treated as if no session were stored.
                if (encrypted.Length > 16384)
                    return null;
                byte[] plain = ProtectedData.Unprotect(encrypted, _entropy, DataProtectionScope.CurrentUser);
                try
                {
                    var session = JsonConvert.DeserializeObject<LauncherAccountSession>(Encoding.UTF8.GetString(plain));
                    // A session saved for another issuer is rejected, and the decrypted bytes are
                    // zeroed before returning.
                    return session != null && session.Issuer == _issuer ? session : null;
                }
                finally { Array.Clear(plain, 0, plain.Length); }
            }
            catch (CryptographicException) { return null; }
            catch (IOException) { return null; }
            catch (UnauthorizedAccessException) { return null; }
            catch (JsonException) { return null; }
        }

        public void Save(LauncherAccountSession session)
        {
            // Issuer must equal the normalized form exactly, including the trailing slash.
            if (session.Issuer != _issuer)
                throw new InvalidOperationException("Wrong launcher session issuer");
            if (File.Exists(_path) && GameClient.IsReparsePoint(_path))
                throw new IOException("Session cache is a link");
            byte[] plain = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(session));
            byte[] protectedBytes;
            try { protectedBytes = ProtectedData.Protect(plain, _entropy, DataProtectionScope.CurrentUser); }
            finally { Array.Clear(plain, 0, plain.Length); }
            // The write goes to a uniquely named temp file, which then replaces or becomes the
            // session file; the finally block removes the temp file if it was not moved.
            string temp = _path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                File.WriteAllBytes(temp, protectedBytes);
                if (File.Exists(_path))
                    File.Replace(temp, _path, null);
                else
                    File.Move(temp, _path);
            }
            finally { if (File.Exists(temp)) File.Delete(temp); }
        }

        public void Clear(string expectedToken)
        {
            if (!File.Exists(_path) || GameClient.IsReparsePoint(_path))
                return;
            // With a token given, the file is deleted only when it still holds a session with that
            // token; a file that fails to load is kept. A null token deletes the file without
            // checking.
            if (expectedToken != null && Load()?.AccessToken != expectedToken)
                return;
            File.Delete(_path);
        }
    }

    public sealed class VelletorLoginException : Exception
    {
        public VelletorLoginException(string message) : base(message) { }
    }
}

/*
 * Describes one game project as a plain settings object: where its manifest comes from, executable
 * names, required files, process names and realmlist rules. Apart from storage it offers three
 * checks. It can tell whether a path equals the legacy executable name, whether a realmlist host
 * is permitted, and it gives the 64-bit process name derived from Exe64.
 */
using System;
using System.IO;
using PrineTo.Services;

namespace PrineTo.Models
{
    /// <summary>
    /// One playable project: where its file list comes from, which executables it uses
    /// and which realmlists it accepts.
    /// </summary>
    public class ProjectProfile
    {
        public string Id { get; set; } = "";
        public string Name { get; set; } = "";
        public string ManifestUrl { get; set; } = "";
        public string LegacyExecutable { get; set; } = "";
        public string Exe64 { get; set; } = "";
        public string[] Required64 { get; set; } = Array.Empty<string>();
        public string[] Required64IfListed { get; set; } = Array.Empty<string>();
        public string[] ProcessNames { get; set; } = Array.Empty<string>();
        public string Crash64Marker { get; set; } = "";
        public string Realmlist { get; set; } = "";
        public string DefaultFolderName { get; set; } = "";
        public string RemovedFolderName { get; set; } = "_Terra_removed";
        public string[] AllowedRealmlists { get; set; } = Array.Empty<string>();

        public ManifestKind ManifestKind { get; set; }
        public string? FilesBaseUrl { get; set; }
        public bool UsesValorConfig { get; set; }

        /// <summary>
        /// Compares the whole string and ignores case; an empty LegacyExecutable matches nothing,
        /// not even an empty path.
        /// </summary>
        internal bool IsLegacyExecutable(string path)
            => LegacyExecutable.Length > 0 && string.Equals(path, LegacyExecutable, StringComparison.OrdinalIgnoreCase);

        public string? Archive64Prefix { get; set; }
        public string? Archive64Extension { get; set; }
        public bool WritesRealmlist { get; set; }
        public bool UsesValorSiteApi { get; set; }
        public CleanupMode Cleanup { get; set; }
        public bool StrictIntegrity { get; set; }

        // With an explicit list only its hosts are allowed; otherwise the project's own realmlist.
        public bool IsRealmlistAllowed(string? host)
        {
            // The host is trimmed first, and a null or blank host is never allowed.
            var h = (host ?? "").Trim();
            if (h.Length == 0) return false;
            var list = AllowedRealmlists;
            // With a non-empty list, only its entries count (each trimmed, case ignored) and
            // Realmlist is not consulted. For example, a list of just ["a.host"] rejects the
            // project's own Realmlist unless that is listed too.
            if (list != null && list.Length > 0)
            {
                foreach (var a in list)
                {
                    if (string.Equals((a ?? "").Trim(), h, StringComparison.OrdinalIgnoreCase)) return true;
                }
                return false;
            }
            // Without a list, only the trimmed Realmlist matches, and an empty Realmlist allows
            // nothing.
            return Realmlist.Length > 0 && string.Equals(Realmlist.Trim(), h, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Strips the directory and extension, so "bin\Game64.exe" gives "Game64"; a null or empty
        /// Exe64 gives "".
        /// </summary>
        public string Process64 => Path.GetFileNameWithoutExtension(Exe64 ?? "");

        public override string ToString() => Name;
    }
}

/*
 * Defines the two static game profiles. Each profile describes where the files come from, which
 * executables and processes belong to it, the realm addresses and how cleanup works. All lists
 * both profiles, and Find picks one by id.
 */
using System;
using System.Collections.Generic;

using PrineTo.Models;

namespace PrineTo.Services
{
    /// <summary>
    /// Реестр игровых проектов: источник файлов, исполняемые файлы,
    /// процессы, адрес реалма и правила очистки каждого проекта.
    ///
    /// Режимы манифеста:
    ///   SignedCatalog — бинарный каталог (Elvezo).
    ///   Text          — текстовый манифест.
    /// </summary>
    public static class ProjectRegistry
    {
        /// <summary>
        /// Find compares these ids ignoring case.
        /// </summary>
        public const string ElvezoId = "elvezo";
        public const string ArenaId = "arena";

        /// <summary>
        /// This is a signed-catalog profile, so no ManifestUrl is set, and its 64-bit archives are
        /// found by prefix and extension.
        /// </summary>
        public static readonly ProjectProfile Elvezo = new ProjectProfile
        {
            Id = ElvezoId,
            Name = "Elvezo",
            ManifestKind = ManifestKind.SignedCatalog,
            FilesBaseUrl = "https://files.example/objects",
            LegacyExecutable = "valor.exe",
            Exe64 = "Elvezo64.exe",
            Required64 = new[] { "Elvezo64.exe", "XvidDecoder.dll" },
            Required64IfListed = Array.Empty<string>(),
            Archive64Prefix = "Gxar/client64-",
            Archive64Extension = ".gxar",
            ProcessNames = new[] { "Elvezo64", "Valor64", "valor" },
            Crash64Marker = "elvezo64",
            WritesRealmlist = true,
            Realmlist = "203.0.113.10:13724",
            AllowedRealmlists = new[] { "203.0.113.10:13724", "203.0.113.20:13724" },
            DefaultFolderName = "Elvezo",
            UsesValorSiteApi = false,
            Cleanup = CleanupMode.Valor,
            RemovedFolderName = "_Terra_removed"
        };

        /// <summary>
        /// This is a text-manifest profile that reads ManifestUrl. It has no archive prefix or
        /// extension, and it is the only profile with StrictIntegrity set.
        /// </summary>
        public static readonly ProjectProfile Arena = new ProjectProfile
        {
            Id = ArenaId,
            Name = "ARENA SYDALOR",
            ManifestKind = ManifestKind.Text,
            ManifestUrl = "http://203.0.113.30/manifest.txt",
            FilesBaseUrl = "http://203.0.113.30/files",
            UsesValorConfig = false,
            LegacyExecutable = "Wow.exe",
            Exe64 = "ArenaSydalor64.exe",
            Required64 = new[] { "ArenaSydalor64.exe" },
            Required64IfListed = new []{ "XvidDecoder.dll" },
            Archive64Prefix = null,
            Archive64Extension = null,
            ProcessNames = new[] { "Wow", "ArenaSydalor64" },
            Crash64Marker = "arenacopium64",
            WritesRealmlist = true,
            Realmlist = "203.0.113.30",
            DefaultFolderName = "ARENA SYDALOR",
            UsesValorSiteApi = false,
            Cleanup = CleanupMode.Valor,
            RemovedFolderName = "_ArenaSydalor_removed",
            AllowedRealmlists = new []{"203.0.113.30","203.0.113.20"},
            StrictIntegrity = true
        };

        /// <summary>
        /// The order is Elvezo, then Arena, and Find returns the first match.
        /// </summary>
        public static IReadOnlyList<ProjectProfile> All { get; } =
            new[] { Elvezo, Arena };

        public static ProjectProfile Find(string id)
        {
            // A null or blank id gives null. Other ids are trimmed, so " ARENA " finds Arena.
            if (string.IsNullOrWhiteSpace(id)) return null;
            foreach (var p in All)
                if (string.Equals(p.Id, id.Trim(), StringComparison.OrdinalIgnoreCase))
                    return p;
            return null;
        }
    }
}

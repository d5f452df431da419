/*
 * Runs a launcher update as a journaled transaction watched by a separate guard process. Stage
 * writes the transaction to a per-user encrypted journal, copies the launcher's executable and
 * libraries into a guard folder, starts the guard from there and exits. The guard, entered through
 * Enter, waits for the old process to end, installs the package with Update.exe, starts the new
 * launcher with the transaction nonce in an environment variable and waits for Ready to set a
 * named event. On success the journal is cleared. On failure the version is marked rejected, and
 * if the release policy still allows it, the verified fallback package is reinstalled and the old
 * launcher restarted.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using PrineTo.Models;
using Newtonsoft.Json;

namespace PrineTo.Services
{
    /// <summary>Проверяет пакет обновления по хешу, хранит резервный пакет и откатывает неудачное обновление.</summary>
    internal static class UpdateRecovery
    {
        private const string Watch = "--velletor-recover";
        private const string ReadyVariable = "VELLETOR_UPDATE_TRIAL";
        /// <summary>
        /// Stage invokes this just before Environment.Exit and ignores any exception from it.
        /// </summary>
        internal static System.Action BeforeExit;

        private sealed class Transaction
        {
            public string Root = "", AppId = "", Version = "", Hash = "", OldVersion = "", OldHash = "", Guard = "", Nonce = "";
            public long Bytes, OldBytes;
        }

        /// <summary>
        /// Returns the parent of the base directory. For a launcher running from root\current this
        /// is the install root; for the guard running from home\guard-&lt;nonce&gt; it is the
        /// recovery home.
        /// </summary>
        private static string CurrentRoot => Path.GetDirectoryName(AppDomain.CurrentDomain.BaseDirectory.TrimEnd('\\'))!;
        /// <summary>
        /// Derives a per-install folder name as the 64-hex-character SHA-256 of the full root path,
        /// with trailing backslashes trimmed and the path upper-cased. As a result, C:\Games\App\
        /// and c:\games\app map to the same recovery home.
        /// </summary>
        private static string Home(string root)
        {
            using var sha = SHA256.Create();
            string digest = BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(Path.GetFullPath(root).TrimEnd('\\').ToUpperInvariant()))).Replace("-", "");
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Velletor", "Recovery", digest);
        }
        private static string Journal(string home) => Path.Combine(home, "transaction.dat");
        private static string PackageName(string id, string version) => id + "-" + version + "-full.nupkg";

        /// <summary>
        /// Writes to a uniquely named temp file that is flushed to disk, then swaps it in with
        /// File.Replace or File.Move, so readers see either the old content or the whole new
        /// content. The temp file is deleted if any step fails.
        /// </summary>
        private static void WriteAtomic(string path, byte[] data)
        {
            string temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                using (var output = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                { output.Write(data, 0, data.Length); output.Flush(true); }
                if (File.Exists(path)) File.Replace(temp, path, null);
                else File.Move(temp, path);
            }
            finally { if (File.Exists(temp)) File.Delete(temp); }
        }

        private static Transaction Read(string home)
        {
            // Decryption uses the current user's DPAPI scope, so only the user who staged the
            // update can read the journal.
            byte[] data = ProtectedData.Unprotect(File.ReadAllBytes(Journal(home)), null, DataProtectionScope.CurrentUser);
            Transaction tx = JsonConvert.DeserializeObject<Transaction>(Encoding.UTF8.GetString(data)) ?? throw new InvalidDataException("Invalid recovery journal.");
            // A journal is accepted only if its root hashes back to this same home, its nonce
            // parses as a dashless GUID and its hash passes SignedGameManifest.ValidHash.
            if (!string.Equals(home, Home(tx.Root), StringComparison.OrdinalIgnoreCase) || !Guid.TryParseExact(tx.Nonce, "N", out _) || !SignedGameManifest.ValidHash(tx.Hash))
                throw new InvalidDataException("Unrecognized recovery transaction.");
            return tx;
        }

        /// <summary>
        /// Checks the file's length and hash, then returns the stream rewound to the start and
        /// still open with read-only sharing, which keeps writers out while the caller holds it. On
        /// a mismatch the stream is disposed and InvalidDataException is thrown.
        /// </summary>
        private static FileStream Verified(string path, long size, string hash)
        {
            var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
            try
            {
                if (stream.Length != size || VerifiedPackage.Hash(stream) != hash) throw new InvalidDataException("Invalid recovery package.");
                stream.Position = 0;
                return stream;
            }
            catch { stream.Dispose(); throw; }
        }

        private static void CopyVerified(string source, string target, long size, string digest)
        {
            using var input = Verified(source, size, digest);
            string temp = target + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                using (var output = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { input.CopyTo(output); output.Flush(true); }
                if (File.Exists(target)) File.Replace(temp, target, null); else File.Move(temp, target);
            }
            finally { if (File.Exists(temp)) File.Delete(temp); }
        }

        /// <summary>
        /// True once a guard has rolled this version back, since only the rollback path writes the
        /// rejected-&lt;version&gt; marker.
        /// </summary>
        internal static bool Rejected(string version) => File.Exists(Path.Combine(Home(CurrentRoot), "rejected-" + version));

        internal static void Stage(string id, LauncherRelease release)
        {
            string root = CurrentRoot, home = Home(root), oldVersion = ConfigService.LAUNCHER_VERSION;
            Directory.CreateDirectory(home);
            // Refuses to stage while a journal exists, so only one update can be pending per
            // install.
            if (File.Exists(Journal(home))) throw new IOException("A launcher update is already pending.");
            var tx = new Transaction { Root = root, AppId = id, Version = release.Version.ToString(), Hash = release.Sha256, Bytes = release.Size, OldVersion = oldVersion, Nonce = Guid.NewGuid().ToString("N") };
            // A fallback is kept only when the installed version is at least the release minimum.
            // Below it, OldHash stays empty and the guard later refuses to roll back; for example,
            // with a minimum of 2.0 and 1.9 installed, no fallback is copied.
            if (Version.Parse(oldVersion) >= release.Minimum)
            {
                if (!release.Fallbacks.TryGetValue(oldVersion, out var old)) throw new InvalidDataException("Для установленной версии отсутствует подтверждённый резервный пакет.");
                tx.OldHash = old.Hash; tx.OldBytes = old.Size;
                // Copies the installed version's package from root\packages only if its size and
                // hash match the release's fallback entry.
                CopyVerified(Path.Combine(root, "packages", PackageName(id, oldVersion)), Path.Combine(home, "fallback.nupkg"), old.Size, old.Hash);
            }
            tx.Guard = "guard-" + tx.Nonce;
            string guard = Path.Combine(home, tx.Guard);
            Directory.CreateDirectory(guard);
            // The guard runs from this copy, so its own executable is not among the files
            // Update.exe replaces. Overwrite is false, and the fresh nonce guarantees a new
            // folder.
            foreach (string file in new[] { "ZalraZo.exe", "ZalraZo.exe.config", "Velopack.dll", "Newtonsoft.Json.dll", "Ookii.Dialogs.Wpf.dll", "velletor-verify.exe" })
                File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, file), Path.Combine(guard, file), false);
            byte[] json = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(tx));
            byte[] protectedData = ProtectedData.Protect(json, null, DataProtectionScope.CurrentUser);
            WriteAtomic(Journal(home), protectedData);
            FileLogger.Info($"UpdateRecovery.Stage: {oldVersion} -> {release.Version} (guard={tx.Guard})");
            StartGuard(home, tx);
            try { BeforeExit?.Invoke(); } catch { }
            // Stage never returns; the process exits so that the guard's wait on this process id
            // can end.
            Environment.Exit(0);
        }

        internal static void AbortBrokenJournal()
        {
            try { string journal = Journal(Home(CurrentRoot)); if (File.Exists(journal)) File.Delete(journal); }
            catch { }
        }

        private static void PruneOldGuards(string home, string keepGuard)
        {
            // Каждое обновление копирует exe и библиотеки в свою папку guard-<nonce>.
            // Чистим все, кроме текущей — вызывается при успехе и при откате.
            try
            {
                foreach (var dir in Directory.EnumerateDirectories(home, "guard-*"))
                    if (!string.Equals(Path.GetFileName(dir), keepGuard, StringComparison.OrdinalIgnoreCase))
                        try { Directory.Delete(dir, true); } catch { }
            }
            catch { }
        }

        private static void StartGuard(string home, Transaction tx)
        {
            string agent = Path.Combine(home, tx.Guard, "ZalraZo.exe");
            var info = new ProcessStartInfo(agent, Watch + " " + Process.GetCurrentProcess().Id) { UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(agent)! };
            Process.Start(info)?.Dispose();
        }

        internal static bool Enter(string[] args)
        {
            // Guard mode: the copied executable is started with exactly the watch switch and a
            // parent id, and here CurrentRoot is the recovery home.
            if (args.Length == 2 && args[0] == Watch && int.TryParse(args[1], out int parent))
            {
                string root = CurrentRoot;
                RunGuard(root, Read(root), parent);
                return true;
            }
            if (!File.Exists(Path.Combine(CurrentRoot, "Update.exe"))) return false;
            string home = Home(CurrentRoot), journal = Journal(home);
            if (!File.Exists(journal)) return false;
            Transaction tx = Read(home);
            // The trial launcher started by the guard carries the nonce, so it runs normally
            // instead of starting another guard. Any other launch while a journal exists restarts
            // the guard and returns true.
            if (Environment.GetEnvironmentVariable(ReadyVariable) == tx.Nonce) return false;
            StartGuard(home, tx);
            return true;
        }

        internal static void Ready()
        {
            // Called in the trial launcher. With a valid nonce it opens the guard's named event
            // and sets it; if no guard created the event, nothing happens.
            string nonce = Environment.GetEnvironmentVariable(ReadyVariable) ?? "";
            if (!Guid.TryParseExact(nonce, "N", out _)) return;
            try { using var gate = EventWaitHandle.OpenExisting(@"Local\VelletorReady-" + nonce); gate.Set(); FileLogger.Info("UpdateRecovery.Ready: запуск версии " + ConfigService.LAUNCHER_VERSION + " подтверждён"); }
            catch (WaitHandleCannotBeOpenedException) { }
        }

        private static void Apply(string root, string path)
        {
            // Runs Update.exe silently without restart. A run longer than 120 s is killed, and
            // either a timeout or a nonzero exit code becomes an IOException.
            var info = new ProcessStartInfo(Path.Combine(root, "Update.exe"), $"apply --silent --norestart --rootDir \"{root}\" --package \"{path}\"")
            { UseShellExecute = false, CreateNoWindow = true, WorkingDirectory = root };
            using var process = Process.Start(info) ?? throw new IOException("Update.exe did not start.");
            if (!process.WaitForExit(120_000)) { try { if (!process.HasExited) process.Kill(); } catch { } throw new IOException("Update.exe timed out after 120s."); }
            if (process.ExitCode != 0) throw new IOException("Update.exe returned " + process.ExitCode);
        }

        private static void RunGuard(string home, Transaction tx, int parent)
        {
            FileLogger.EnsureInitialized(AppPaths.DataDirectory);
            FileStream single;
            // An exclusive lock on guard.lock stops a second guard from running for the same home;
            // if the file is already held, this guard returns.
            try { single = new FileStream(Path.Combine(home, "guard.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None); }
            catch (IOException) { return; }
            using (single)
            {
                // Waits up to 60 s for the launcher that started the guard. If that launcher is
                // still running, the guard leaves and the journal stays for the next start;
                // ArgumentException means the process is already gone.
                try { using var previous = Process.GetProcessById(parent); if (!previous.WaitForExit(60_000)) return; }
                catch (ArgumentException) { }
                string exe = Path.Combine(tx.Root, "current", "ZalraZo.exe");
                // The trial marker is written before the test launch, so finding it at the start
                // means an earlier trial never finished, and that counts as a failure.
                string trial = Path.Combine(home, tx.Nonce + ".trial");
                string package = Path.Combine(tx.Root, "packages", PackageName(tx.AppId, tx.Version));
                var failure = "Trial launcher did not signal Ready within 120s";
                try
                {
                    if (!File.Exists(trial))
                    {
                        using (Verified(package, tx.Bytes, tx.Hash))
                            if (!File.Exists(exe) || FileVersionInfo.GetVersionInfo(exe).FileVersion != tx.Version + ".0") Apply(tx.Root, package);
                        if (FileVersionInfo.GetVersionInfo(exe).FileVersion != tx.Version + ".0") throw new InvalidDataException("The signed update did not install the expected version.");
                        WriteAtomic(trial, Array.Empty<byte>());
                        using var ready = new EventWaitHandle(false, EventResetMode.ManualReset, @"Local\VelletorReady-" + tx.Nonce);
                        var info = new ProcessStartInfo(exe) { UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(exe)! };
                        info.EnvironmentVariables[ReadyVariable] = tx.Nonce;
                        using var trialProcess = Process.Start(info) ?? throw new IOException("Updated launcher did not start.");
                        var timer = Stopwatch.StartNew();
                        // Polls the event every 200 ms and stops when it is set, the trial process
                        // exits or 120 s pass.
                        do { } while (!ready.WaitOne(200) && !trialProcess.HasExited && timer.Elapsed < TimeSpan.FromSeconds(120));
                        // Checks the event again because the loop may have ended on exit or
                        // timeout after the trial had already signalled.
                        if (ready.WaitOne(0))
                        {
                            FileLogger.Info($"UpdateRecovery: обновление {tx.OldVersion} -> {tx.Version} успешно завершено");
                            File.Delete(Journal(home)); File.Delete(trial); File.Delete(Path.Combine(home, "fallback.nupkg"));
                            PruneOldGuards(home, tx.Guard);
                            return;
                        }
                        // Reaching this line means the trial exited or timed out without
                        // signalling; a trial that is still running is killed before rollback.
                        failure = trialProcess.HasExited ? $"Trial launcher v{tx.Version} exited early with code {trialProcess.ExitCode}" : $"Trial launcher v{tx.Version} did not signal Ready within 120s";
                        if (!trialProcess.HasExited) { try { trialProcess.Kill(); trialProcess.WaitForExit(5000); } catch { } }
                    }
                    else failure = $"Previous trial phase marker already existed for v{tx.Version}";
                }
                catch (Exception ex) when (ex is IOException or InvalidDataException or Win32Exception or UnauthorizedAccessException)
                { failure = FileLogger.FormatException(ex); FileLogger.Error($"UpdateRecovery: ошибка установки v{tx.Version}", ex); WriteAtomic(Path.Combine(home, "last-update-error.txt"), Encoding.UTF8.GetBytes(ex.GetType().Name)); }
                // Every failure path above ends here, with failure holding the reason. Exceptions
                // other than I/O, invalid-data, Win32 and access errors propagate out of RunGuard
                // instead.
                FileLogger.Warn($"UpdateRecovery: откат обновления {tx.Version} -> {tx.OldVersion} ({failure})");
                ErrorReporter.SavePendingRecovery(tx.OldVersion, tx.Version, failure);
                // The rejected marker, which holds the package hash, is what Rejected checks. It
                // is written before rollback, so the version stays marked even if rollback fails.
                WriteAtomic(Path.Combine(home, "rejected-" + tx.Version), Encoding.ASCII.GetBytes(tx.Hash));
                // An empty OldHash means Stage kept no fallback, so no rollback is possible.
                if (tx.OldHash.Length == 0) throw new InvalidDataException("Предыдущая версия ниже обязательного минимума. Требуется исправленный установщик Velletor.");
                LauncherRelease current = LauncherUpdater.ResolveAsync(CancellationToken.None).GetAwaiter().GetResult();
                // Fetches the release policy again, and the fallback must still be allowed: the
                // old version must not be below the current minimum, and a fallback entry must
                // exist with the same size and hash as at staging.
                if (Version.Parse(tx.OldVersion) < current.Minimum || !current.Fallbacks.TryGetValue(tx.OldVersion, out var recovery) || recovery.Size != tx.OldBytes || recovery.Hash != tx.OldHash)
                    throw new InvalidDataException("Текущая политика выпуска не разрешает восстановление этой версии.");
                string old = Path.Combine(home, "fallback.nupkg");
                using (Verified(old, tx.OldBytes, tx.OldHash)) Apply(tx.Root, old);
                if (FileVersionInfo.GetVersionInfo(exe).FileVersion != tx.OldVersion + ".0") throw new IOException("Recovery did not install the expected version.");
                File.Delete(Journal(home));
                File.Delete(trial);
                PruneOldGuards(home, tx.Guard);
                // With the journal gone, the restored launcher starts as a normal launch.
                using var restored = Process.Start(new ProcessStartInfo(exe) { UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(exe)! });
            }
        }
    }
}

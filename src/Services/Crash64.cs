using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using PrineTo.Models;

namespace PrineTo.Services
{
    /// <summary>
    /// Pure core of Launcher-owned Valor64 diagnostics.
    /// Input → ExitCode? + CrashFiles[] → Normal | Crash | Unknown; the state machine reacts
    /// to exactly one input. WMI exit observation, final file locking and UI stay at the edges.
    /// </summary>
    public static class Crash64
    {
        /// <summary>
        /// Marker slack is 1–2 s (clock/cache) overlapping does not mean "ours". 5 s lies
        /// above it and still keeps the rule "files at least as old as the launch do not exist".
        /// </summary>
        public static readonly TimeSpan Slack = TimeSpan.FromSeconds(5);

        public const int HeadBytes = 65536;

        /// <summary>
        /// At most the newest N files are read; `Errors\` lives in GameDirectory and other
        /// tools can drop CrashRpt text there too.
        /// </summary>
        public const int MaxFilesToRead = 20;

        /// <summary>
        /// "A text file is a Valor64 crash" check: the "valor64"
        /// marker is present, or the CrashRpt body contains "Stack Trace (x64 unwind)" (a
        /// line present only in 64-bit builds).
        /// </summary>
        public static bool IsValor64CrashText(string head)
        {
            return IsOwn64CrashText(head, "valor64");
        }

        /// <summary>
        /// Generalized marker check for any project profile. Empty marker disables the named
        /// check; the x64-unwind body marker remains the safety fallback.
        /// </summary>
        public static bool IsOwn64CrashText(string head, string marker)
        {
            string h = head ?? "";
            if (h.Length == 0) return false;
            // The x64-unwind line is matched case-sensitively, while the project marker is matched
            // ignoring case.
            bool x64Unwind = h.IndexOf("Stack Trace (x64 unwind)",
                StringComparison.Ordinal) >= 0;
            bool named = !string.IsNullOrEmpty(marker)
                && h.IndexOf(marker, StringComparison.OrdinalIgnoreCase) >= 0;
            return x64Unwind || named;
        }

        /// <summary>
        /// NTSTATUS high bit set: 0xC000xxxx (access violation etc.), plus 0xE0000000+
        /// customer/debugger codes. Exit=0 is never a crash. This rule works even when the
        /// WMI Win32_Process event was missed.
        /// </summary>
        public static bool IsCrashExitCode(int code) { return unchecked((uint)code >= 0xC0000000u); }

        /// <summary>0xC0000005 — the Event Viewer form of the code; "-1073741819" — the WMI form of the same value.</summary>
        public static string ExitCodeText(int code)
        {
            // Non-negative codes print in decimal (3 gives "3"); negative ones print as 8-digit
            // hex (−1 gives "0xFFFFFFFF").
            return unchecked((uint)code) < 0x80000000u
                ? code.ToString()
                : "0x" + unchecked((uint)code).ToString("X8");
        }

        /// <summary>
        /// Head of a `*Crash.txt` (up to 64 KB), read as Latin-1. When a NUL
        /// byte shows up in the first 512 bytes, the UTF-16LE decoding of the same bytes is
        /// appended as well. While the file is held by a writer (IOException) the read is
        /// retried up to <paramref name="attempts"/> times; a missing or inaccessible file,
        /// any other error, or running out of attempts yields null.
        /// </summary>
        public static string ReadHead(string path, int maxBytes = HeadBytes,
            int attempts = 3, int delayMs = 200)
        {
            // At least one attempt always runs, even when attempts is 0 or negative.
            for (int i = 0; i < Math.Max(1, attempts); i++)
            {
                try
                {
                    using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read,
                        FileShare.ReadWrite | FileShare.Delete))
                    {
                        // A negative maxBytes reads nothing and gives an empty head, which never
                        // counts as a crash.
                        int n = (int)Math.Min((long)Math.Max(0, maxBytes), fs.Length);
                        byte[] buf = new byte[n];
                        int got = 0;
                        while (got < n)
                        {
                            int r = fs.Read(buf, got, n - got);
                            // The file may shrink during the read; whatever was read so far is
                            // used.
                            if (r <= 0) break;
                            got += r;
                        }
                        // Latin-1 maps every byte to one character, so ASCII markers are found
                        // without decoding errors.
                        string h = Encoding.GetEncoding(28591).GetString(buf, 0, got);
                        if (Array.IndexOf(buf, (byte)0, 0, Math.Min(got, 512)) >= 0)
                            h += "\n" + Encoding.Unicode.GetString(buf, 0, got - got % 2);
                        return h;
                    }
                }
                catch (FileNotFoundException) { return null; }       // → ignore
                catch (DirectoryNotFoundException) { return null; }  // → ignore
                catch (UnauthorizedAccessException) { return null; } // → ignore
                catch (IOException) { if (i + 1 < attempts) System.Threading.Thread.Sleep(Math.Max(0, delayMs)); }
                catch { return null; }
            }
            return null;
        }

        /// <summary>
        /// Our `*Crash.txt` files near a moment: the date comparison needs
        /// no text read (NTFS metadata), then heads are examined newest first,
        /// at most <see cref="MaxFilesToRead"/> — the directory is writable by any tool.
        /// </summary>
        public static List<string> FindValor64Crashes(string gameDirectory, DateTime launchUtc,
            int attempts = 3, int delayMs = 200, string marker = null)
        {
            // Null takes the profile's marker. An empty string disables the named check, leaving
            // only the x64-unwind line.
            if (marker == null) marker = GameClient.Profile.Crash64Marker;
            var result = new List<string>();
            if (string.IsNullOrWhiteSpace(gameDirectory)) return result;
            string dir = Path.Combine(gameDirectory, "Errors");
            // A launch at 12:00:00 UTC accepts files written at 11:59:55 or later.
            DateTime threshold = launchUtc.ToUniversalTime() - Slack;

            // One metadata layer only for the lookup. Reparse points (the directory itself
            // or single files) are skipped.
            List<KeyValuePair<string, DateTime>> candidates;
            try
            {
                if (!Directory.Exists(dir) || GameClient.IsReparsePoint(dir)) return result;
                candidates = new List<KeyValuePair<string, DateTime>>();
                foreach (string f in Directory.GetFiles(dir, "*Crash.txt", SearchOption.TopDirectoryOnly))
                {
                    // Search patterns with a three-letter extension also match longer extensions,
                    // so the suffix is checked again.
                    if (!f.EndsWith("Crash.txt", StringComparison.OrdinalIgnoreCase)) continue;
                    DateTime mtime;
                    // A file removed between listing and reading its timestamp is skipped.
                    try { mtime = File.GetLastWriteTimeUtc(f); } catch { continue; }
                    if (mtime >= threshold) candidates.Add(new KeyValuePair<string, DateTime>(f, mtime));
                }
            }
            catch { return result; }

            // Only the 20 newest candidates are read; older ones are never examined, even if they
            // would match.
            foreach (var cand in System.Linq.Enumerable.Take(System.Linq.Enumerable.OrderByDescending(candidates, x => x.Value), MaxFilesToRead))
                if (!GameClient.IsReparsePoint(cand.Key)
                    && IsOwn64CrashText(ReadHead(cand.Key, attempts: attempts,
                        delayMs: delayMs), marker)) result.Add(cand.Key);
            return result;
        }

        /// <summary>
        /// One verdict from the full input: any new crash file dominates any code; no code or
        /// exit 0 counts as a normal run.
        /// </summary>
        public static Exit64 Classify(int? exitCode, bool crashFileFound)
        {
            // A crash file wins even over exit code 0.
            if (crashFileFound) return Exit64.Crash;
            if (exitCode.HasValue && IsCrashExitCode(exitCode.Value)) return Exit64.Crash;
            // A nonzero code below 0xC0000000 is Unknown, which leaves the streak unchanged.
            if (!exitCode.HasValue || exitCode.Value == 0) return Exit64.Normal;
            return Exit64.Unknown;
        }

        /// <summary>
        /// The verdict of the new run: crash increments (the 99 cap is a guard against an
        /// unbounded UI string; the dialog threshold is 2 — see the state machine), a clean
        /// exit clears the streak, Unknown carries the value over to the new run.
        /// The caller configures the baseline itself (the domain layer does not reach out for
        /// files): on a first/clean/re-enable launch this is 0 BEFORE the launch.
        /// </summary>
        public static int NextStreak(int streak, Exit64 outcome)
        {
            // A negative stored streak restarts from 0; a crash then gives 1.
            if (streak < 0) streak = 0;
            if (outcome == Exit64.Crash) return Math.Min(streak + 1, 99);
            if (outcome == Exit64.Normal) return 0;
            return streak;
        }

        /// <summary>
        /// Applies the verdict to the settings (shared by `CheckPrevious` and the exit
        /// callback): streak + burn (consume grace). The burn is compare-and-clear:
        /// clear only when the value on the settings still equals OUR exactly-parsed launch stamp —
        /// in one reference assignment, AFTER every read. `CheckPrevious` reads the stamp on
        /// every MainWindow open (Loaded, create-or-select, environment repair, catch clauses),
        /// so a stamp is normally already consumed, and the callback end burn must target the
        /// run that just ended, not whatever LaunchStamp returns at exit time.
        /// </summary>
        public static void Account(ProjectSettings s, Exit64 outcome, DateTime launchUtc)
        {
            // The streak is updated even when the stamp below belongs to another launch.
            s.Crash64Streak = NextStreak(s.Crash64Streak, outcome);
            var stamp = s.Last64Launch;
            // The stamp is cleared only when it lies within 1 s of launchUtc; a stamp from a
            // different launch survives.
            if (stamp.HasValue
                && Math.Abs((stamp.Value - launchUtc.ToUniversalTime()).TotalSeconds) < 1)
                s.Last64Launch = null;
        }

        /// <summary>
        /// The handler for the next UI start: pending on the
        /// settings + not running = classify each start. `null` — nothing to account
        /// (not launched, or Valor64.exe still running: an exit scan would destroy the evidence,
        /// and the callback removes the pair itself). `crashFiles` is an output for the dialog
        /// ("<game dir>\Errors").
        /// </summary>
        public static Exit64? CheckPrevious(ProjectSettings s, string gameDirectory,
            bool valor64Running, out List<string> crashFiles,
            int attempts = 3, int delayMs = 200, string marker = null)
        {
            crashFiles = new List<string>();
            var stamp = s.Last64Launch;
            if (!stamp.HasValue)
            {
                // Garbage must not survive into later codepaths: clear the empty-but-non-null
                // field too (so the burn stops on it). Truly null stays untouched — there is
                // no long-standing write to stamp needlessly.
                if (!string.IsNullOrWhiteSpace(s.Last64LaunchUtc)) s.Last64LaunchUtc = "";
                return null; // nothing was launched through the Launcher
            }
            // The stamp is kept, so the first check after the game exits still accounts this run.
            if (valor64Running) return null; // the game environment is still in use

            crashFiles = FindValor64Crashes(gameDirectory, stamp.Value, attempts, delayMs, marker);
            // No exit code is known here, so the verdict is only Crash or Normal. A run that left
            // no matching file counts as Normal.
            Exit64 outcome = Classify(null, crashFiles.Count > 0);
            Account(s, outcome, stamp.Value);
            return outcome;
        }
    }
}

/*
 * Checks and pins game client files on Windows so that what was checked is what gets installed or
 * launched. A download lands in a ".partial" file beside its target. The InstallPartial methods
 * lock the directory chain from the game root, then check the partial's length and SHA-256 through
 * its open handle. They then rename that same handle over the target. OpenForLaunch pins and
 * hashes every executable-type file in the signed manifest and rejects unlisted ones, returning a
 * GameIntegrity whose handles stay open until HoldWhileRunning or Dispose releases them.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32.SafeHandles;
using PrineTo.Models;
using PrineTo.Services.Download;

namespace PrineTo.Services
{
    /// <summary>
    /// Raised when a manifest file is missing on disk or differs in size or hash. FilePath keeps
    /// the manifest-relative path, and a null path is stored as an empty string.
    /// </summary>
    internal sealed class ClientFileMismatchException : IOException
    {
        internal string FilePath { get; }
        internal ClientFileMismatchException(string filePath, string message) : base(message) { FilePath = filePath ?? ""; }
    }

    // Кооперативный «замок» файлов игры на Windows.
    //
    // Исполняемые файлы клиента открываются с FileShare.Read, а каталоги от корня игры до файла —
    // с FileShare.ReadWrite (без Delete) и FILE_FLAG_OPEN_REPARSE_POINT. Пока хэндлы открыты,
    // такие файлы нельзя записать или удалить, а каталоги — удалить или переименовать.
    //
    // Два места используют хэндлы этой схемы:
    //   OpenForLaunch — длиной всей сессии игры, до WaitForExit (см. HoldWhileRunning);
    //   InstallPartial — на время атомарной замены: новое содержимое ПРОВЕРЯЕТСЯ ХЭШОМ ПО ТОМУ ЖЕ
    //   ХЭНДЛУ, КОТОРЫЙ ПОТОМ ПЕРЕИМЕНОВЫВАЕТСЯ в целевой путь. Обычный статический Rename/Replace
    //   не даёт этой гарантии, потому что открывает проверенный файл заново по пути.
    internal sealed class GameIntegrity : IDisposable
    {
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode, EntryPoint = "CreateFile")]
        private static extern SafeFileHandle CreateFile(string path, uint access, FileShare share, IntPtr security, uint disposition, uint flags, IntPtr template);

        [DllImport("kernel32.dll", SetLastError = true, EntryPoint = "GetFileInformationByHandle")]
        private static extern bool GetFileInformationByHandle(SafeFileHandle file, out FileInformation info);

        [DllImport("kernel32.dll", SetLastError = true, EntryPoint = "SetFileInformationByHandle")]
        private static extern bool SetFileInformationByHandle(SafeFileHandle file, int kind,
            byte[] buffer, uint count);

        /// <summary>
        /// Mirrors the Win32 BY_HANDLE_FILE_INFORMATION layout field for field, so the order must
        /// not change. Links is the hard-link count, and the checks below read only Attributes and
        /// Links.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct FileInformation
        {
            public uint Attributes;
            public System.Runtime.InteropServices.ComTypes.FILETIME Created;
            public System.Runtime.InteropServices.ComTypes.FILETIME Accessed;
            public System.Runtime.InteropServices.ComTypes.FILETIME Modified;
            public uint Volume;
            public uint SizeHigh;
            public uint SizeLow;
            public uint Links;
            public uint IndexHigh;
            public uint IndexLow;
        }

        /// <summary>
        /// Access is read, write and DELETE; DELETE is what later allows the rename by handle.
        /// Sharing is Read only, so no one else can write the file while it is open. The file is
        /// opened with OPEN_ALWAYS when create is true and OPEN_EXISTING otherwise.
        /// FILE_FLAG_OPEN_REPARSE_POINT opens a link itself instead of its target.
        /// </summary>
        internal static FileStream OpenPartial(string path, bool create)
        {
            ClearReadOnlyIfRegularFile(path, false);
            SafeFileHandle handle = CreateFile(path, 0x80000000u | 0x40000000u | 0x10000u,
                FileShare.Read, IntPtr.Zero, (uint)(create ? 4 : 3), 0x200000, IntPtr.Zero);
            if (handle.IsInvalid)
                throw NativeFile.IoError(Marshal.GetLastWin32Error(), "Open game partial");
            try
            {
                FileInformation info;
                if (!GetFileInformationByHandle(handle, out info))
                    throw NativeFile.IoError(Marshal.GetLastWin32Error(), "Inspect game partial");
                // 0x410 is the directory bit plus the reparse-point bit. A file with more than one
                // hard link could also be reached and changed through another name, so it is
                // refused.
                if (info.Links != 1 || (info.Attributes & 0x410) != 0)
                    throw new InvalidDataException("Временный файл клиента должен быть обычным файлом.");
                // On success the FileStream owns the handle. Every failure path disposes the
                // handle before rethrowing.
                return new FileStream(handle, FileAccess.ReadWrite, 1, false);
            }
            catch { handle.Dispose(); throw; }
        }

        /// <summary>
        /// Does nothing unless the path is an existing plain file with the ReadOnly bit (1) set.
        /// Every error is swallowed, so callers cannot rely on the bit actually being cleared.
        /// </summary>
        private static void ClearReadOnlyIfRegularFile(string path, bool logCleared)
        {
            try
            {
                using (SafeFileHandle handle = CreateFile(path, 0x180u,
                    FileShare.ReadWrite | FileShare.Delete, IntPtr.Zero, 3, 0x200000, IntPtr.Zero))
                {
                    if (handle.IsInvalid) return;
                    FileInformation info;
                    if (!GetFileInformationByHandle(handle, out info)) return;
                    if ((info.Attributes & 0x410) != 0 || (info.Attributes & 1) == 0) return;
                    uint attrs = info.Attributes & ~1u;
                    // In FILE_BASIC_INFO an attribute value of 0 means "leave unchanged", so a
                    // file whose only attribute was ReadOnly gets FILE_ATTRIBUTE_NORMAL (0x80)
                    // instead.
                    if (attrs == 0) attrs = 0x80;
                    // FILE_BASIC_INFO holds four 8-byte timestamps followed by the attributes at
                    // offset 32. The timestamps are left at zero, which tells Windows not to
                    // change them.
                    byte[] basic = new byte[40];
                    BitConverter.GetBytes(attrs).CopyTo(basic, 32);
                    if (SetFileInformationByHandle(handle, 0, basic, (uint)basic.Length) && logCleared)
                        FileLogger.Info("GameIntegrity: снят атрибут ReadOnly перед заменой файла " + Path.GetFileName(path));
                }
            }
            catch { }
        }

        internal static void InstallPartial(string root, string partial, string target,
            long size, string hash)
        {
            // This is the single-attempt install. A sharing violation on the rename is thrown to
            // the caller rather than retried.
            InstallPartialCancellable(root, partial, target, size, hash, CancellationToken.None);
        }

        internal static void InstallPartialCancellable(string root, string partial, string target,
            long size, string hash, CancellationToken ct)
        {
            // The partial must sit exactly at target + ".partial". The size must not be negative,
            // and the hash must be well-formed before anything is opened.
            if (!ValidPartialName(target, partial) || size < 0 || !SignedGameManifest.ValidHash(hash))
                throw new InvalidDataException("Недопустимые данные файла клиента.");
            using (var guard = new GameIntegrity())
            {
                // The parent directories are pinned first, so they cannot be renamed or replaced
                // by a link between verification and rename.
                guard.LockParents(root, target, false);
                using (FileStream file = OpenPartial(partial, false))
                {
                    VerifyPartialHandle(file, target, size, hash, ct);
                    ClearReadOnlyIfRegularFile(target, true);
                    // Information class 3 is FileRenameInfo. It renames the open, already-verified
                    // handle, so the bytes that were hashed are the bytes that end up at the
                    // target path.
                    byte[] info = BuildRenameInfo(target);
                    if (!SetFileInformationByHandle(file.SafeFileHandle, 3, info, (uint)info.Length))
                        throw NativeFile.IoError(Marshal.GetLastWin32Error(), "Install verified game file");
                }
            }
        }

        internal static async Task InstallPartialAsync(string root, string partial, string target,
            long size, string hash, Action onHashVerified,
            Func<Exception, int, CancellationToken, Task> onSharingViolation, CancellationToken ct)
        {
            if (!ValidPartialName(target, partial) || size < 0 || !SignedGameManifest.ValidHash(hash))
                throw new InvalidDataException("Недопустимые данные файла клиента.");
            using (var guard = new GameIntegrity())
            {
                guard.LockParents(root, target, false);
                using (FileStream file = OpenPartial(partial, false))
                {
                    VerifyPartialHandle(file, target, size, hash, ct);
                    if (onHashVerified != null) onHashVerified();
                    byte[] info = BuildRenameInfo(target);
                    // attempt drives both logging and the callback. The ReadOnly-cleared message
                    // is logged only on the first pass, while each retry passes its 1-based
                    // attempt number to onSharingViolation.
                    int attempt = 0;
                    while (true)
                    {
                        ct.ThrowIfCancellationRequested();
                        ClearReadOnlyIfRegularFile(target, attempt == 0);
                        bool ok = SetFileInformationByHandle(file.SafeFileHandle, 3, info, (uint)info.Length);
                        if (ok) return;
                        IOException error = NativeFile.IoError(Marshal.GetLastWin32Error(), "Install verified game file");
                        // Only sharing violations are retried, and a full disk is thrown even if
                        // it is also reported as a sharing violation. The caller's callback
                        // decides how long to wait and can end the loop by throwing.
                        if (!NativeFile.IsSharingViolation(error) || NativeFile.IsDiskFull(error)) throw error;
                        attempt++;
                        await onSharingViolation(error, attempt, ct).ConfigureAwait(false);
                    }
                }
            }
        }

        private static void VerifyPartialHandle(FileStream file, string target, long size,
            string hash, CancellationToken ct)
        {
            // The file may be exactly size bytes or one byte longer; the extra byte is cut off
            // before hashing. For example, with size 1000 a 1001-byte partial is truncated to
            // 1000, while a 999-byte or 1002-byte partial is rejected.
            if (file.Length != size && file.Length != size + 1)
            {
                FileLogger.Warn(string.Format("GameIntegrity.InstallPartial: неверная длина {0} (partial={1}, expected={2})",
                    Path.GetFileName(target), file.Length, size));
                throw new InvalidDataException("Неверная длина скачанного файла.");
            }
            if (file.Length != size) file.SetLength(size);
            // Data is flushed to disk and the position is rewound, so the hash covers the full,
            // persisted contents.
            file.Flush(true);
            file.Position = 0;
            string actual = VerifiedPackage.ComputeHash(file, ct);
            if (actual != hash)
            {
                FileLogger.Warn("GameIntegrity.InstallPartial: несовпадение SHA-256 " + Path.GetFileName(target)
                    + " (got=" + ClientUpdateChecker.ShortHash(actual) + ", expected=" + ClientUpdateChecker.ShortHash(hash) + ")");
                throw new InvalidDataException("Проверка SHA-256 не пройдена: " + Path.GetFileName(target));
            }
        }

        /// <summary>
        /// Builds a FILE_RENAME_INFO. ReplaceIfExists sits at byte 0, the RootDirectory handle at
        /// pointer size (left null, so the path must be absolute), FileNameLength at 2×pointer
        /// size, then the UTF-16 name and a 2-byte terminator. For a 20-character path on 64-bit,
        /// the buffer is 16+4+40+2 = 62 bytes.
        /// </summary>
        private static byte[] BuildRenameInfo(string target)
        {
            byte[] name = Encoding.Unicode.GetBytes(Path.GetFullPath(target));
            int header = 2 * IntPtr.Size;
            byte[] info = new byte[header + 4 + name.Length + 2];
            // Setting ReplaceIfExists lets the rename overwrite an existing target.
            info[0] = 1;
            BitConverter.GetBytes(name.Length).CopyTo(info, header);
            name.CopyTo(info, header + 4);
            return info;
        }

        private static bool ValidPartialName(string target, string partial)
        {
            // The comparison uses full paths and ignores case. For example, target "a\\x.dll"
            // matches partial "A\\X.DLL.partial" after both are resolved against the same current
            // directory.
            return string.Equals(Path.GetFullPath(target) + ".partial", Path.GetFullPath(partial),
                StringComparison.OrdinalIgnoreCase);
        }

        internal static bool IsCritical(string path)
        {
            return CriticalExtensions.Contains(Path.GetExtension(path));
        }

        internal static bool IsManagedArchive(string path)
        {
            return string.Equals(Path.GetExtension(path), ".gxar", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Critical files and .gxar archives are the ones this predicate marks for cleanup
        /// tracking.
        /// </summary>
        internal static bool IsCleanupTracked(string path)
        {
            return IsCritical(path) || IsManagedArchive(path);
        }

        /// <summary>
        /// Holds directory handles and file streams in the order they were acquired. Dispose
        /// releases them in reverse order.
        /// </summary>
        private readonly List<IDisposable> locks = new List<IDisposable>();

        private void LockDirectory(string path)
        {
            // Each directory is opened at most once per guard, because opened remembers every path
            // already seen.
            if (!opened.Add(path)) return;
            // Access 0x80 only reads attributes. FILE_FLAG_BACKUP_SEMANTICS is required to open a
            // directory, and omitting Delete from the sharing mode blocks deleting or renaming the
            // directory while the handle is open.
            SafeFileHandle h = CreateFile(path, 0x80, FileShare.ReadWrite, IntPtr.Zero,
                3, 0x02000000 | 0x00200000, IntPtr.Zero);
            if (h.IsInvalid) { h.Dispose(); throw new IOException("Не удалось закрепить папку клиента."); }
            locks.Add(h);
            // The handle is added to locks before this check, so if the check throws, the handle
            // is still released by Dispose.
            if (GameClient.IsReparsePoint(path)) throw new InvalidDataException("В пути клиента обнаружена ссылка.");
        }

        internal void LockParents(string root, string file, bool create)
        {
            // The trailing backslash is trimmed so root can compare equal to the strings
            // Path.GetDirectoryName returns.
            root = Path.GetFullPath(root).TrimEnd('\\');
            if (!GameClient.IsInsideDirectory(root, file))
                throw new InvalidDataException("Недопустимый путь клиента.");
            var pending = new Stack<string>();
            string parent = Path.GetDirectoryName(Path.GetFullPath(file));
            // Walks upward from the file's directory to the root, stacking each level. For root
            // C:\G and file C:\G\a\b\x.dll, the stack becomes C:\G\a\b then C:\G\a, and the
            // directories are locked in the order C:\G, C:\G\a, C:\G\a\b.
            while (parent != null && !parent.Equals(root, StringComparison.OrdinalIgnoreCase))
            {
                pending.Push(parent);
                parent = Path.GetDirectoryName(parent);
            }
            // A null parent means the walk went past the top of the drive without meeting root.
            if (parent == null) throw new InvalidDataException("Путь вне папки игры.");
            LockDirectory(root);
            while (pending.Count > 0)
            {
                string directory = pending.Pop();
                // With create set, missing directories are created just before they are locked.
                // Each one is created only after its parent is already pinned.
                if (create && !Directory.Exists(directory)) Directory.CreateDirectory(directory);
                LockDirectory(directory);
            }
        }

        // Каждый исполняемый файл из подписанного списка открывается с FileShare.Read и проверяется
        // по размеру и SHA-256 через тот же хэндл; все каталоги от корня до файла закрепляются
        // (FileShare.ReadWrite без Delete; FILE_FLAG_OPEN_REPARSE_POINT — без перехода по ссылке).
        internal static GameIntegrity OpenForLaunch(string root, string exe, FileManifestResponse manifest,
            ProjectProfile project, CancellationToken ct)
        {
            var guard = new GameIntegrity();
            try
            {
                // Only the project's 64-bit executable may be launched. Any other exe path is
                // refused before any file is opened.
                string fullExe = Path.GetFullPath(Path.Combine(root, project.Exe64));
                if (!string.Equals(Path.GetFullPath(exe), fullExe, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException("К запуску допускается только 64-битный клиент проекта.");
                string fullLegacy = project.LegacyExecutable.Length == 0 ? null
                    : Path.GetFullPath(Path.Combine(root, project.LegacyExecutable));
                var tracked = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (FileEntry file in manifest.Files.Where(f => IsCritical(f.Path)))
                {
                    ct.ThrowIfCancellationRequested();
                    string path = Path.GetFullPath(Path.Combine(root, file.Path));
                    tracked.Add(path);
                    guard.LockParents(root, path, false);
                    if (!File.Exists(path))
                    {
                        FileLogger.Warn("GameIntegrity.OpenForLaunch: файл отсутствует на диске: " + file.Path);
                        throw new ClientFileMismatchException(file.Path, "Проверка файла не пройдена: " + file.Path);
                    }
                    FileStream stream = OpenReadWithRetry(path, ct);
                    // The stream is added to locks before the link, size and hash checks, so a
                    // failed check still closes it through the catch below.
                    guard.locks.Add(stream);
                    if (GameClient.IsBehindReparsePoint(root, path))
                    {
                        FileLogger.Warn("GameIntegrity.OpenForLaunch: обнаружена ссылка/reparse point: " + file.Path);
                        throw new InvalidDataException("Проверка файла не пройдена: " + file.Path);
                    }
                    if (stream.Length != file.Size)
                    {
                        FileLogger.Warn(string.Format("GameIntegrity.OpenForLaunch: неверный размер {0} (на диске {1}, ожидалось {2})",
                            file.Path, stream.Length, file.Size));
                        throw new ClientFileMismatchException(file.Path, "Проверка файла не пройдена: " + file.Path);
                    }
                    // The file is hashed only when the signed hash is well-formed. Otherwise
                    // actual stays empty, and the next check fails for that file.
                    string actual = SignedGameManifest.ValidHash(file.SignedSha256)
                        ? VerifiedPackage.ComputeHash(stream, ct) : "";
                    if (!SignedGameManifest.ValidHash(file.SignedSha256) || actual != file.SignedSha256)
                    {
                        FileLogger.Warn("GameIntegrity.OpenForLaunch: несовпадение SHA-256 " + file.Path
                            + " (на диске " + ClientUpdateChecker.ShortHash(actual) + ", ожидалось " + ClientUpdateChecker.ShortHash(file.SignedSha256) + ")");
                        throw new ClientFileMismatchException(file.Path, "Проверка файла не пройдена: " + file.Path);
                    }
                }
                // The executable being launched must itself be among the hashed, locked files.
                if (!tracked.Contains(fullExe))
                    throw new InvalidDataException("Файл запуска отсутствует в подписанном списке.");
                // Scans every directory that holds a tracked file. Any file with a critical
                // extension that is neither in the manifest nor the legacy executable aborts the
                // launch.
                foreach (string directory in tracked.Select(Path.GetDirectoryName)
                    .Distinct(StringComparer.OrdinalIgnoreCase))
                    foreach (string stray in Directory.EnumerateFiles(directory))
                        if (IsCritical(stray) && !tracked.Contains(Path.GetFullPath(stray))
                            && !string.Equals(Path.GetFullPath(stray), fullLegacy, StringComparison.OrdinalIgnoreCase))
                        {
                            string strayName = Path.GetFileName(stray);
                            FileLogger.Warn("GameIntegrity.OpenForLaunch: посторонний исполняемый файл: " + strayName);
                            // A stray file with a launcher-owned name, found while the running
                            // launcher is inside the game folder, gets a message about the shared
                            // folder instead of the generic one.
                            if (GameClient.IsLauncherOwnFile(strayName) && GameClient.IsCurrentLauncherInside(root))
                                throw new InvalidDataException("Папка игры совпадает с папкой лаунчера. Выберите для игры отдельную папку.");
                            throw new InvalidDataException("В папке игры обнаружен посторонний исполняемый файл: " + strayName);
                        }
                // On success the caller owns the guard and must keep it alive for the whole
                // session. On any failure, the catch releases every handle taken so far.
                return guard;
            }
            catch { guard.Dispose(); throw; }
        }

        /// <summary>
        /// Allows up to 6 open attempts. Each of the first 5 sharing violations waits 200 ms or
        /// until cancellation, and after that the exception propagates.
        /// </summary>
        private static FileStream OpenReadWithRetry(string file, CancellationToken ct)
        {
            for (int attempt = 0; ; attempt++)
            {
                ct.ThrowIfCancellationRequested();
                try
                {
                    return new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read);
                }
                catch (Exception ex) when (attempt < 5 && NativeFile.IsSharingViolation(ex))
                {
                    // WaitOne returns true only when the token is cancelled, so cancellation
                    // during the pause throws at once.
                    if (ct.WaitHandle.WaitOne(200)) ct.ThrowIfCancellationRequested();
                }
            }
        }

        internal void HoldWhileRunning(Process process)
        {
            Process observer;
            // If the process has already exited or is invalid, the locks are released immediately
            // instead of being held.
            try { observer = Process.GetProcessById(process.Id); }
            catch (Exception ex) when (ex is ArgumentException || ex is InvalidOperationException)
            {
                Dispose();
                return;
            }
            // Фоновый наблюдатель владеет замком до завершения наблюдаемого процесса.
            Task.Run(() =>
            {
                // From this point the background task owns the guard. Dispose runs on its thread
                // once the process exits, or if WaitForExit fails.
                using (observer)
                    try { observer.WaitForExit(); }
                    catch { }
                finally { Dispose(); }
            });
        }

        /// <summary>
        /// Records the directory paths passed to LockDirectory, compared case-insensitively so that
        /// each directory gets a single handle.
        /// </summary>
        private readonly HashSet<string> opened = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Files with these extensions are the ones hashed at launch and treated as strays when
        /// they are not in the manifest.
        /// </summary>
        private static readonly HashSet<string> CriticalExtensions = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            { ".exe", ".dll", ".ocx", ".asi", ".drv", ".cpl", ".manifest" };

        public void Dispose()
        {
            // Handles are closed in reverse order, so files and inner directories go before their
            // parents. A failure to dispose one handle does not stop the rest, and clearing the
            // list makes a second Dispose do nothing.
            for (int i = locks.Count - 1; i >= 0; i--)
                try { locks[i].Dispose(); } catch { }
            locks.Clear();
        }
    }
}

/*
 * Mutable records the download engine keeps per file (FileJob), per byte range (Block) and per
 * HTTP request (Fetcher). The engine reads and changes most fields under its own lock. WriteLock
 * guards changes to Stream, Handle and Gen against concurrent writes, and StateLock serialises
 * state-file work. Fetcher guards its response with a private lock so Abort and SetResponse cannot
 * interleave.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Net.Http;
using System.Net.Sockets;
using System.Runtime;
using System.Security.Cryptography;
using System.Threading;
using Microsoft.Win32.SafeHandles;

namespace PrineTo.Services.Download
{
    internal sealed class FileJob
    {
        public int Index;
        public GameIntegrity Parents;
        /// <summary>
        /// Only large files keep a state file. IsLarge comes from the manifest size and is updated
        /// once the server size is known.
        /// </summary>
        public bool Persist => IsLarge;
        public string Rel = "", Target = "", Partial = "", StatePath = "", Url = "";
        /// <summary>
        /// -1 means unknown: ManifestSize when the list gave no positive size, and Size until a
        /// response reports the server's total.
        /// </summary>
        public long ManifestSize = -1;
        public string Md5 = "", Sha256 = "";
        public string? ETag, LastModified;
        public long Size = -1;
        /// <summary>
        /// Bumped on every reset or reopen; a Fetcher or commit snapshot with a different Gen is
        /// dropped without writing.
        /// </summary>
        public int Gen;
        public bool IsLarge;

        public FileStatus Status;
        public string FailReason = "";
        public bool Probing;

        /// <summary>
        /// Committed ranges are flushed to disk and may appear in the state file; Pending ranges
        /// are finished blocks waiting for the next flush.
        /// </summary>
        public readonly RangeSet Committed = new();
        public readonly RangeSet Pending = new();
        public readonly List<Block> Blocks = new();
        public readonly object WriteLock = new();
        public readonly object StateLock = new();
        /// <summary>
        /// While the file downloads, its .partial is one byte longer than Size.
        /// </summary>
        public FileStream? Stream;
        public SafeFileHandle? Handle;
        public bool StateDirty;

        public long LastCommitMs;
        public long LastInFlightCommitMs;
        public long PreCommitted;
        public WaitReason Wait;
        public long WaitSinceMs;
        public long NextCheckMs;
        public int WaitStep;
        public bool ProbeRunning;
        public string? LastProbeTag;
        public int VersionChanges, Md5Failures, IoFailures, FinishFailures, ActivationFailures;
        public long HttpErrorSinceMs;
        public long NotBefore;
        public bool ResetOnActivate;
        public long StartedMs, BytesAtStart;
        public int Reconnects, Duplicates;
        public bool Verifying;
        public bool IsSentinel, Sequential, RangeBroken, RequiresMd5, Finishing, InstallBlocked;
        public string? BadMd5, BadMd5Expect;
        public int Md5Redownloads;
        public long MissingSinceMs;
        public int MissingSeq;
    }

    internal sealed class Block
    {
        public FileJob File = null!;
        public long Start, End;
        public readonly RangeSet Written = new();
        public bool Done;
        public long NotBefore;
        public bool IsProbe;
        public readonly List<Fetcher> Fetchers = new();
    }

    internal sealed class Fetcher
    {
        public Block Block = null!;
        public int Gen;
        /// <summary>
        /// From is the first byte requested and End is exclusive. KnownSize is the file size when
        /// the request was built, or -1.
        /// </summary>
        public long From, End, KnownSize;
        public bool IsDuplicate;

        public bool Small;
        public string? ETag, LastModified;
        HttpResponseMessage? _resp;

        public FileJob File => Block.File;
        /// <summary>
        /// 0 while waiting for headers and 1 while reading the body; the watchdog picks the connect
        /// or stall timeout by it.
        /// </summary>
        public volatile int Phase;
        public long StartMs, LastByteMsRaw;
        public long Received, WrittenPos, WinStartMsAtBody;
        public double Ema;
        public long EmaMark;
        public bool EmaInit;
        public volatile bool Direct;
        public volatile bool PathKnown;
        public long LastByteMs { get => Interlocked.Read(ref LastByteMsRaw); set => Interlocked.Exchange(ref LastByteMsRaw, value); }
        public readonly CancellationTokenSource Cts = new();
        readonly object _rl = new();
        public volatile bool Aborted;
        public AbortKind AbortKind;
        public readonly List<long[]> Samples = new();
        public bool SetResponse(HttpResponseMessage r)
        {
            lock (_rl)
            {
                if (Aborted)
                {
                    try { r.Dispose(); } catch { }
                    return false;
                }
                _resp = r;
                return true;
            }
        }
        public void ClearResponse()
        {
            lock (_rl) _resp = null;
        }
        /// <summary>
        /// Sets Aborted under _rl so SetResponse cannot attach a response afterwards. It then
        /// cancels the token and disposes any current response on the thread pool.
        /// </summary>
        public void Abort(AbortKind kind)
        {
            HttpResponseMessage? r;
            lock (_rl)
            {
                if (Aborted) return;    // 重复中止: no-op
                Aborted = true;
                AbortKind = kind;
                r = _resp;
            }
            var cts = Cts;
            ThreadPool.UnsafeQueueUserWorkItem(_ => { try { cts.Cancel(); } catch { }
                try { r?.Dispose(); } catch { } }, null);
        }
    }
}

using System;
using System.Collections.Generic;
using System.IO;
using PrineTo.Services;

namespace PrineTo.Services.Download
{
    // Input description of a job file.
    internal sealed class JobFileSpec
    {
        public string Rel = "";
        public long Size = -1;
        public string Md5 = "";
        public string Sha256 = "";
    }

    // Download and apply result: file lists, failures and removals for the caller.
    internal sealed class EngineResult
    {
        public EngineOutcome Outcome;
        public int Installed;
        public string Error = "";
        public List<string> Failed = new List<string>();  // rel paths that errored
        public List<string> Removed = new List<string>(); // rel paths removed by sync
        /// <summary>
        /// Keys compare case-insensitively, so paths that differ only in case share one entry.
        /// </summary>
        public Dictionary<string, string> FailReasons =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    }

    // Wraps a local filesystem error, keeping its message and HResult.
    internal sealed class LocalIoException : IOException
    {
        /// <summary>
        /// Keeps the inner message and HResult so checks on HResult still see the original code.
        /// </summary>
        public LocalIoException(Exception inner) : base(inner.Message, inner)
        {
            HResult = inner.HResult;
        }
    }

    // Raised when an install stays blocked past its wait time.
    internal sealed class InstallBlockedTimeoutException : IOException
    {
        public InstallBlockedTimeoutException(string message, Exception inner)
            : base(message, inner) { }
    }
}

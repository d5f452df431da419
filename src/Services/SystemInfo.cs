using System;
using System.Globalization;
using PrineTo.Core;
using Microsoft.Win32;
using System.Runtime.InteropServices;

namespace PrineTo.Services
{
    /// <summary>A few facts about this Windows installation — bitness, architecture,
    /// build, edition and release — and whether the 64-bit client can run here.</summary>
    public sealed class SystemInfo
    {
        public const int Win11Build = 22000;
        /// <summary>
        /// This is the native machine value IsWow64Process2 reports on an ARM64 host.
        /// </summary>
        public const ushort MachineArm64 = 0xAA64;

        /// <summary>
        /// The layout must match the native OSVERSIONINFOEXW. szCSDVersion holds 128 UTF-16
        /// characters, and the last two fields are single bytes.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct OsVersionInfoEx
        {
            public int dwOSVersionInfoSize;
            public int dwMajorVersion;
            public int dwMinorVersion;
            public int dwBuildNumber;
            public int dwPlatformId;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
            public string szCSDVersion;
            public ushort wServicePackMajor;
            public ushort wServicePackMinor;
            public ushort wSuiteMask;
            public byte wProductType;
            public byte wReserved;
        }

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool IsWow64Process2(IntPtr process, out ushort processMachine, out ushort nativeMachine);

        [DllImport("kernel32.dll")]
        private static extern IntPtr GetCurrentProcess();

        /// <summary>
        /// RtlGetVersion reports the real build, unaffected by the version shims GetVersionEx
        /// applies to unmanifested programs. A return value of 0 means success.
        /// </summary>
        [DllImport("ntdll.dll")]
        private static extern int RtlGetVersion(ref OsVersionInfoEx info);

        /// <summary>Is the operating system itself 64-bit? A 32-bit one cannot run the game.</summary>
        public bool Is64BitOs { get; }

        public bool IsArm64 { get; }

        /// <summary>
        /// The Windows build number (10240, 19045, 22631, 26100…). What matters for the game is the
        /// "Windows 11" threshold — 22000 and above.
        /// </summary>
        public int Build { get; }

        /// <summary>Windows edition from the registry (<c>ProductName</c> — <c>Windows 10 Pro</c>).
        /// Microsoft has not renamed it for Windows 11, so on Win11 that registry field
        /// still reads «Windows 10 …». The read-out
        /// itself is guarded by <see cref="NiceProductName"/>.</summary>
        public string ProductName { get; }

        /// <summary>The Windows release version (<c>DisplayVersion</c>; at worst <c>ReleaseId</c>).</summary>
        public string DisplayVersion { get; }

        public SystemInfo(bool is64BitOs, bool isArm64, int build,
                          string productName, string displayVersion)
        {
            IsArm64 = isArm64;
            // An ARM64 host always counts as a 64-bit OS, even if the caller passed false.
            Is64BitOs = is64BitOs || isArm64;
            // A negative build is clamped to 0, which the naming code treats as unknown.
            Build = Math.Max(0, build);
            ProductName = (productName ?? "").Trim();
            DisplayVersion = (displayVersion ?? "").Trim();
        }

        public static bool CanRun64(bool is64BitOs, bool isArm64, int build)
        {
            // A 32-bit OS returns false. An x64 OS returns true at any build. ARM64 needs build
            // 22000 or higher: 19045 gives false, 22631 gives true.
            return (is64BitOs || isArm64) && (!isArm64 || build >= Win11Build);
        }

        public bool CanRunX64
        {
            get { return CanRun64(Is64BitOs, IsArm64, Build); }
        }

        public string X64UnavailableReason
        {
            get
            {
                if (!Is64BitOs)
                    return "Для запуска игры требуется 64-битная Windows.";
                // These messages must follow the same rules as CanRun64. An empty string means the
                // client can run.
                if (IsArm64 && Build < Win11Build)
                    return "Для запуска 64-битного клиента на компьютере ARM требуется Windows 11.";
                return "";
            }
        }

        /// <summary>The name as shown to the player: a "Windows 10" registry name on a
        /// build-22000+ host reads "Windows 11", since the registry keeps the old name
        /// after an upgrade. Empty name → "Windows (build N)", or just "Windows"
        /// when the build is unknown.</summary>
        public static string NiceProductName(string productName, int build)
        {
            string p = (productName ?? "").Trim();
            if (p.Length == 0)
                return build > 0 ? Loc.F("Windows (сборка {0})", build) : "Windows";
            return Win11Fix(p, build);
        }

        /// <summary>Host build 22000+ with a "Windows 10" registry name → "Windows 11".
        /// The one shared rule of NiceProductName and LogLine.</summary>
        private static string Win11Fix(string p, int build)
        {
            // For example, "Windows 10 Pro" on build 22631 becomes "Windows 11 Pro", while on
            // build 19045 it stays unchanged. The prefix match ignores case, and the rest of the
            // name is kept.
            return build >= Win11Build && p.StartsWith("Windows 10", StringComparison.OrdinalIgnoreCase)
                ? "Windows 11" + p.Substring("Windows 10".Length) : p;
        }

        public string ArchWord
        {
            // ARM64 is tested first because Is64BitOs is also true on ARM64.
            get { return IsArm64 ? "ARM64" : (Is64BitOs ? "64-бит" : "32-бит"); }
        }

        /// <summary>«Windows 11 Pro 23H2, 64-бит» — the name as shown to the player
        /// (<see cref="NiceProductName"/>).</summary>
        public string Caption
        {
            get
            {
                // Example: "Windows 11 Pro" + " 23H2" + ", " + the localized ArchWord.
                return NiceProductName(ProductName, Build)
                    + (DisplayVersion.Length > 0 ? " " + DisplayVersion : "")
                    + ", " + Loc.T(ArchWord);
            }
        }

        /// <summary>One line for the log with the device's facts — not left to guesswork.</summary>
        public string LogLine
        {
            // The log shows the same corrected name as the UI; DisplayVersion is left as is.
            get
            {
                // Unlike Caption, ArchWord is not localized here, and the build is printed with
                // the invariant culture so the log reads the same in any locale.
                return Win11Fix(ProductName.Length > 0 ? ProductName : "Windows", Build)
                    + (DisplayVersion.Length > 0 ? " " + DisplayVersion : "")
                    + " (сборка " + Build.ToString(CultureInfo.InvariantCulture) + "), " + ArchWord
                    + (CanRunX64 ? "" : ", 64-бит клиент недоступен");
            }
        }

        private static SystemInfo _current;
        public static SystemInfo Current
        {
            // The first read runs Detect. Concurrent first reads may each run it, and the last
            // result is the one stored.
            get { return _current ?? (_current = Detect()); }
        }

        public static SystemInfo Detect()
        {
            bool is64 = false;
            try { is64 = Environment.Is64BitOperatingSystem; } catch { }

            ushort nativeMachine = NativeMachine();
            // NativeMachine returns 0 when the API is unavailable, so such a host is never
            // reported as ARM64.
            bool isArm64 = nativeMachine == MachineArm64;

            int build = RtlBuild();
            // The registry is read only when RtlGetVersion fails. A value that does not parse
            // leaves the build at 0.
            if (build <= 0)
                int.TryParse(RegString("CurrentBuildNumber"), NumberStyles.Integer, CultureInfo.InvariantCulture, out build);

            string displayVersion = RegString("DisplayVersion");
            // ReleaseId is the fallback for hosts whose registry has no DisplayVersion.
            if (displayVersion.Length == 0) displayVersion = RegString("ReleaseId");

            return new SystemInfo(is64, isArm64, build, RegString("ProductName"), displayVersion);
        }

        private static ushort NativeMachine()
        {
            try
            {
                ushort processMachine, nativeMachine;
                if (IsWow64Process2(GetCurrentProcess(), out processMachine, out nativeMachine))
                    return nativeMachine;
            }
            catch (EntryPointNotFoundException) { /* Windows 7 */ }
            catch { /* a sandbox without the API */ }
            return 0;
        }

        private static int RtlBuild()
        {
            try
            {
                OsVersionInfoEx info = new OsVersionInfoEx();
                info.szCSDVersion = "";
                // The size field must be set before the call, telling the API which structure
                // variant it is filling.
                info.dwOSVersionInfoSize = Marshal.SizeOf(typeof(OsVersionInfoEx));
                return RtlGetVersion(ref info) == 0 ? info.dwBuildNumber : 0;
            }
            catch { return 0; }
        }

        /// <summary>A value under the native registry hive — not under
        /// WOW6432Node, on whichever bitness the launcher is running.</summary>
        private static string RegString(string name)
        {
            try
            {
                // On a 64-bit OS the 64-bit view is forced, so a 32-bit process does not land in
                // WOW6432Node. On a 32-bit OS only the default view exists.
                RegistryView view = Environment.Is64BitOperatingSystem
                    ? RegistryView.Registry64 : RegistryView.Default;
                using (RegistryKey baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view))
                using (RegistryKey key = baseKey.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion"))
                {
                    // A missing key or value yields an empty string.
                    object value = key?.GetValue(name);
                    return Convert.ToString(value, CultureInfo.InvariantCulture)?.Trim() ?? "";
                }
            }
            catch { return ""; }
        }
    }
}

/*
 * Pins the parsing and guard rules the download and check jobs depend on: each test feeds literal
 * input straight into a static parser, checker or a fresh RangeSet and asserts on the result. The
 * manifest tests read back files, realm, clean folders, flags and the bad, duplicate and rejected
 * counts from one text. The path tests run strings through GameClient's two guards. The range test
 * drives a single RangeSet through adds, queries and removes, so every assertion depends on the
 * state the earlier calls left.
 */
using System.IO;
using System.Linq;
using PrineTo.Services;
using PrineTo.Services.Download;
using Xunit;

namespace PrineTo.Tests
{
    /// <summary>Rules the download and check jobs rest on: the text file list, path guards, byte ranges, proxy addresses.</summary>
    public class RulesTests
    {
        [Fact]
        public void TextManifestKeepsFilesRealmCleanAndFlagsAndCountsBadAndDuplicateLines()
        {
            // A leading BOM and CRLF endings are tolerated, and the comment line's key=value words
            // become flags while the bare word is dropped. Backslashes, "./" and doubled slashes
            // normalise to forward-slash paths, and a leading "?" marks a file InstallOnly.
            string text = "\uFEFF# version=3 note build.id=7\r\n" +
                          "realmlist=logon.example.com:3724\r\n" +
                          "realmlist=bad host\r\n" +                                   // bad: previous realm stays
                          "clean=.\\Interface\\AddOns\\\r\n" +
                          "clean=interface/addons\r\n" +                               // same folder, listed once
                          "clean=../Outside\r\n" +                                     // bad
                          "patch_url = http://x/\r\n" +
                          "Wow-64.exe|1000|0123456789ABCDEF0123456789ABCDEF\r\n" +
                          "?WTF/Config.wtf|20\r\n" +
                          "Data\\enUS\\realmlist.wtf|5\r\n" +
                          "./Data//enUS/realmlist.wtf|9\r\n" +                         // duplicate
                          "DATA/enUS/REALMLIST.WTF|9\r\n" +                            // duplicate, other case
                          "../evil.dll|3\r\n" +                                        // unsafe: rejected, not bad
                          "Data/a.MPQ|-1\r\n" +
                          "justaname\r\n";

            TextManifestParseResult res = TextManifestParser.Parse(text);
            var m = res.Manifest;

            // Files keep the order they first appear in, and a duplicate found after normalisation
            // and case folding keeps the first entry, so realmlist.wtf keeps size 5, not 9.
            Assert.Equal(new[] { "Wow-64.exe", "WTF/Config.wtf", "Data/enUS/realmlist.wtf" }, m.Files.Select(f => f.Path));
            Assert.Equal(new long[] { 1000, 20, 5 }, m.Files.Select(f => f.Size));
            // Hashes are lowercased, and a line with no hash field gives an empty string.
            Assert.Equal(new[] { "0123456789abcdef0123456789abcdef", "", "" }, m.Files.Select(f => f.Hash));
            Assert.Equal(new[] { false, true, false }, m.Files.Select(f => f.InstallOnly));
            Assert.Equal("logon.example.com:3724", m.Realmlist);
            Assert.Equal(new[] { "Interface/AddOns" }, m.CleanDirs);
            Assert.Equal("3", m.Flags["version"]);
            Assert.Equal("7", m.Flags["build.id"]);
            // The uppercase key still finds the patch_url line with the spaces around '=' trimmed,
            // so flag lookup ignores case.
            Assert.Equal("http://x/", m.Flags["PATCH_URL"]);
            Assert.False(m.Flags.ContainsKey("note"));
            Assert.Equal(2, res.Duplicates);
            // The escaping ../evil.dll is not among these four.
            Assert.Equal(4, res.BadLines);                 // realmlist, clean, size, line without size
            // Duplicates are neither bad nor rejected: 4 bad lines plus 1 unsafe path gives 5.
            Assert.Equal(5, m.RejectedPathCount);          // bad lines + the unsafe path
            // 3 kept files plus 5 rejected gives 8, so duplicates do not add to the count.
            Assert.Equal(3 + 5, m.FileCount);              // what SupportedGameManifestSource checks
        }

        [Theory]
        [InlineData("Data/a.MPQ|+5", 1)]
        [InlineData("Data/a.MPQ|5|0123456789abcdef0123456789abcde", 1)]   // 31 hex digits
        [InlineData("Data/a.MPQ|5|0123456789abcdef0123456789abcdef|x", 1)]
        [InlineData(" |5", 1)]
        [InlineData("Data/a.MPQ", 1)]
        [InlineData("?Data/../../a.MPQ|5", 0)]
        public void TextManifestRefusesABadFileLineAndCountsItRejected(string line, int badLines)
        {
            // Each case is followed by one valid line, so every row expects 1 kept, 1 rejected and
            // 2 counted. The last row is a well-formed line whose path escapes the root: it is
            // rejected without being counted bad.
            TextManifestParseResult res = TextManifestParser.Parse(line + "\nWow-64.exe|1\n");

            Assert.Equal(new[] { "Wow-64.exe" }, res.Manifest.Files.Select(f => f.Path));
            Assert.Equal(badLines, res.BadLines);
            Assert.Equal(1, res.Manifest.RejectedPathCount);
            Assert.Equal(2, res.Manifest.FileCount);
        }

        /// <summary>
        /// "..hidden" is a plain name, not a parent segment. "./" normalises to nothing and is
        /// refused, as is a "..." segment.
        /// </summary>
        [Theory]
        [InlineData("./Data//enUS/realmlist.wtf", true)]
        [InlineData("Data\\common.MPQ", true)]
        [InlineData("..hidden/x", true)]
        [InlineData(null, false)]
        [InlineData("./", false)]
        [InlineData("a\\..\\b", false)]
        [InlineData("a/.../b", false)]
        [InlineData("/Data/x", false)]
        [InlineData("\\\\server\\share\\x", false)]
        [InlineData("C:x", false)]
        [InlineData("Data/a\tb", false)]
        public void SafeRelativePathRefusesRootsDrivesUncColonsAndParentSegments(string path, bool safe)
        {
            Assert.Equal(safe, GameClient.IsSafeRelativePath(path));
        }

        [Theory]
        [InlineData("Game/", "Game/Data", true)]
        [InlineData("Game", "GAME/data", true)]
        [InlineData("Game", "Game", false)]
        [InlineData("Game", "Gamer/x", false)]
        [InlineData("Game", "Game/../Other/x", false)]
        public void InsideDirectoryIsStrictAndIgnoresCase(string root, string path, bool inside)
        {
            // Both arguments resolve under the temp folder. The root itself is not inside it, a
            // sibling sharing its prefix is not either, and ".." is resolved before the
            // comparison.
            string baseDir = Path.Combine(Path.GetTempPath(), "prineto-rules");
            Assert.Equal(inside, GameClient.IsInsideDirectory(Path.Combine(baseDir, root), Path.Combine(baseDir, path)));
        }

        [Fact]
        public void RangeSetMergesTouchingRangesAndFindsGaps()
        {
            var r = new RangeSet();
            // Ranges are half-open start-end pairs, so Add(5,5) and the reversed Add(40,35) add
            // nothing. Total is 10 + 10 = 20.
            r.Add(20, 30); r.Add(0, 10); r.Add(5, 5); r.Add(40, 35);
            Assert.Equal("0-10,20-30", r.ToString());
            Assert.Equal(20, r.Total);
            Assert.True(r.Covers(2, 10));
            // Covers(12,12) asks about an empty span and is true. 5-25 crosses the gap 10-20.
            Assert.False(r.Covers(5, 25));
            Assert.True(r.Covers(12, 12));
            // FirstGap returns the first uncovered position at or after the start: 10 is where
            // 0-10 ends, and 12 is itself uncovered. From 20 the span is covered up to the limit,
            // so the limit 25 comes back.
            Assert.Equal(10, r.FirstGap(0, 100));
            Assert.Equal(12, r.FirstGap(12, 100));
            Assert.Equal(25, r.FirstGap(20, 25));
            Assert.Equal(new[] { "10-20", "30-40" }, r.Gaps(0, 40).Select(kv => kv.Key + "-" + kv.Value));
            // 5-10 and 20-25 give 5 + 5.
            Assert.Equal(10, r.CoveredIn(5, 25));

            // Ranges that only touch still merge, so 0-10, 10-20 and 20-30 become 0-30.
            r.Add(10, 20);                                  // touches both neighbours
            r.Add(40, 50); r.Add(60, 70); r.Add(45, 65);    // overlaps two
            Assert.Equal("0-30,40-70", r.ToString());
            Assert.True(r.Covers(0, 30));

            // 0-30 loses 10-15 and splits in two. 15-30 is then cut to 15-25, and 40-70 to 45-70.
            r.Remove(10, 15);                               // splits one range
            r.Remove(25, 45);                               // trims across two
            Assert.Equal("0-10,15-25,45-70", r.ToString());
            r.Remove(0, 100);
            Assert.True(r.IsEmpty);
        }

        /// <summary>
        /// Key is scheme|host|port|user|password. Scheme and host are lowercased and socks5h
        /// becomes socks5. User info splits at the last '@' and then at the first ':', so a
        /// password keeps its '@' and ':', and the user is percent-decoded. A password with no user
        /// is dropped, and IPv6 brackets are stripped. Refused are a missing scheme, https, a path,
        /// a missing or signed port, a port above 65535, a space in the host, an unclosed or
        /// portless bracket, and a 256-character password.
        /// </summary>
        public static TheoryData<string, string> ProxyCases => new TheoryData<string, string>
        {
            { "  HTTP://Proxy.Local:3128/ ", "http|proxy.local|3128||" },
            { "socks5h://u:p@ss@host:1080", "socks5|host|1080|u|p@ss" },
            { "http://us%3Aer:pa:ss@h:65535", "http|h|65535|us:er|pa:ss" },
            { "http://user@h:80", "http|h|80|user|" },
            { "http://:pw@h:80", "http|h|80||" },
            { "http://[::1]:8080", "http|::1|8080||" },
            { null, null },
            { "127.0.0.1:8080", null },
            { "https://h:1", null },
            { "http://h:1/path", null },
            { "http://h", null },
            { "http://h:65536", null },
            { "http://h:+80", null },
            { "http://a b:80", null },
            { "http://[::1]", null },
            { "http://[::1:80", null },
            { "socks5://u:" + new string('p', 256) + "@h:1", null },
        };

        [Theory]
        [MemberData(nameof(ProxyCases))]
        public void ProxyAddressAcceptsHttpAndSocks5FormsAndRefusesOthers(string url, string key)
        {
            bool ok = ProxyAddress.TryParse(url, out ProxyAddress address, out string error);

            Assert.Equal(key != null, ok);
            // On failure the address is null and the error text is not empty.
            if (ok) Assert.Equal(key, address.Key);
            else { Assert.Null(address); Assert.NotEqual("", error); }
        }
    }
}

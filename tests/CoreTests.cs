/*
 * Unit tests, run with xUnit, for the VDF parser, Steam library, mod and save-folder discovery,
 * the pinned editor bundle loader, the embedded loader extraction, and the path scope with bounded
 * reads. Each test builds its input in memory or under fresh folders from the Temp helper, then
 * checks results, error messages and refusals.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Xunit;

namespace RennoVio.Tests
{
    public class VdfParserTests
    {
        [Fact]
        public void ReadsQuotedAndUnquotedTokensEscapesAndComments()
        {
            // The input mixes // comments at line start and after a key, an unquoted key and
            // value, escaped quote, backslash and tab, a // inside a quoted value that must stay
            // text, and a nested block.
            VdfNode root = VdfParser.Parse(
                "// header comment\n\"AppState\" // after a key\n{\n  appid 952860\n  \"name\" \"a \\\"b\\\" c\\\\d\\te\"\n  \"url\" \"http://x//y\"\n  \"Nested\" { \"k\" \"v\" }\n}\n");
            // The lookups here use a different letter case than the text, so keys must be matched
            // without regard to case.
            VdfNode app = root.GetObject("appstate");

            Assert.Equal("952860", app.GetString("AppID"));
            Assert.Equal("a \"b\" c\\d\te", app.GetString("name"));
            Assert.Equal("http://x//y", app.GetString("url"));
            Assert.Equal("v", app.GetObject("nested").GetString("k"));
            // Asking for a string value as an object gives null rather than throwing.
            Assert.Null(app.GetObject("name"));
        }

        [Fact]
        public void RefusesBrokenInput()
        {
            // The cases, in order: an unclosed brace, a stray closing brace, a key without a
            // value, an unterminated string, an unknown escape, two strings with no space between
            // them, and a block without a key.
            string[] broken = {
                "\"a\" { \"b\" \"c\"",
                "\"a\" \"b\" }",
                "\"a\"",
                "\"a\" \"b",
                "\"a\" \"b\\q\"",
                "\"a\"\"b\"",
                "{ \"a\" \"b\" }",
            };
            foreach (string text in broken) Assert.Throws<FormatException>(() => VdfParser.Parse(text));
            // The byte-array overload is checked too; these bytes must also raise FormatException.
            Assert.Throws<FormatException>(() => VdfParser.Parse(new byte[] { 0x22, 0xC3, 0x28, 0x22, 0x20, 0x22, 0x22 }));
        }

        [Fact]
        public void NestingStopsAtTheDepthLimit()
        {
            // Builds depth openers "k {" followed by as many closers; depth 2 gives "k {k {}}".
            // Exactly MaxDepth levels parse, and one more throws.
            Func<int, string> nested = depth =>
                string.Concat(Enumerable.Repeat("k {", depth)) + string.Concat(Enumerable.Repeat("}", depth));
            Assert.NotNull(VdfParser.Parse(nested(VdfParser.MaxDepth)));
            Assert.Throws<FormatException>(() => VdfParser.Parse(nested(VdfParser.MaxDepth + 1)));
        }
    }

    public class SteamScannerTests
    {
        [Fact]
        public void StateFlagsNeedTheInstalledBit()
        {
            // 4 carries the installed bit; 6 and 1028 add other bits to it and report that an
            // update is needed; 2 lacks bit 4, so it is not installed.
            Assert.Equal(GameInstallStatus.Installed, SteamScanner.EvaluateStateFlags(4));
            Assert.Equal(GameInstallStatus.UpdateRequired, SteamScanner.EvaluateStateFlags(6));
            Assert.Equal(GameInstallStatus.UpdateRequired, SteamScanner.EvaluateStateFlags(1028));
            Assert.Equal(GameInstallStatus.NotInstalled, SteamScanner.EvaluateStateFlags(2));
        }

        [Fact]
        public void LibrariesComeFromBothLibraryFolderFormats()
        {
            string steam = Temp.NewDir();
            string vdf = Path.Combine(steam, "steamapps", "libraryfolders.vdf");

            // New format: numbered blocks with a path key. The trailing slash on the second path
            // is trimmed, and the Steam folder appears once, first.
            Temp.Write(vdf, "\"libraryfolders\" { \"0\" { \"path\" \"" + steam + "\" } \"1\" { \"path\" \"/games/lib1/\" } }");
            Assert.Equal(new[] { steam, "/games/lib1" }, SteamScanner.DiscoverLibraries(steam));

            // Old format: numbered keys map straight to paths, and contentstatsid is skipped. The
            // result holds the Steam folder but not /games/zero, so entry "0" is not taken from
            // the file.
            Temp.Write(vdf, "\"LibraryFolders\" { \"contentstatsid\" \"-123\" \"0\" \"/games/zero\" \"1\" \"/games/lib2\" }");
            Assert.Equal(new[] { steam, "/games/lib2" }, SteamScanner.DiscoverLibraries(steam));
        }

        [Fact]
        public void FourteenBooksModIsFoundInAnyOfItsThreePlaces()
        {
            string library = Temp.NewDir();
            string install = Path.Combine(library, "steamapps", "common", "HoTuLoShu");
            Directory.CreateDirectory(Path.Combine(install, "Mod", "empty"));
            // An empty Mod subfolder does not count.
            Assert.False(SteamScanner.Detect14BooksModInstalled(library, install));

            // A workshop item folder in the library that holds any file counts; the same install
            // paired with another library does not.
            Temp.Write(Path.Combine(library, "steamapps", "workshop", "content", "952860", "3138418939", "a.txt"), "mod");
            Assert.True(SteamScanner.Detect14BooksModInstalled(library, install));
            Assert.False(SteamScanner.Detect14BooksModInstalled(Temp.NewDir(), install));

            Temp.Write(Path.Combine(install, "Mod", "other", "Mod.config"), "<mod/>");
            // A Mod.config in any Mod subfolder counts even without the workshop copy.
            Assert.True(SteamScanner.Detect14BooksModInstalled(Temp.NewDir(), install));
        }

        [Fact]
        public void JinshuFolderCheckExplainsWhatIsMissing()
        {
            string dir = Temp.NewDir();
            string message;
            // The messages tell apart a missing folder, a folder with game data but no executable,
            // and one with an executable but no data; each of the two executable names qualifies.
            Assert.False(SteamScanner.VerifyJinshuDirectory(Path.Combine(dir, "none"), out message));
            Assert.Equal("설치 폴더가 없습니다.", message);

            Temp.Write(Path.Combine(dir, "talk.grp"), "data");
            Assert.False(SteamScanner.VerifyJinshuDirectory(dir, out message));
            Assert.Equal("실행 파일이 없어 저장 자료 백업 폴더로 보입니다.", message);

            string exeOnly = Temp.NewDir();
            Temp.Write(Path.Combine(exeOnly, "qunxia52 .exe"), "exe");
            Assert.False(SteamScanner.VerifyJinshuDirectory(exeOnly, out message));
            Assert.Equal("게임 자료가 없어 저장 자료 백업 폴더로 보입니다.", message);

            Temp.Write(Path.Combine(dir, "JinShuQunXiaZhuan.exe"), "exe");
            Assert.True(SteamScanner.VerifyJinshuDirectory(dir, out message));
        }

        [Fact]
        public void SaveCandidatesFollowTheHints()
        {
            string steam = Temp.NewDir();
            string install = Path.Combine(steam, "steamapps", "common", "Game");
            Directory.CreateDirectory(Path.Combine(install, "Data", "BeastSagaSaves"));
            Directory.CreateDirectory(Path.Combine(install, "Data", "Deeper", "Deepest", "BeastSaga"));
            Temp.Write(Path.Combine(install, "Logs", "beastsaga_slot.dat"), "save");
            Directory.CreateDirectory(Path.Combine(steam, "userdata", "42", "2232880", "remote"));
            List<string> allowed = new List<string>();

            // The hint matches folders whose names contain it and files whose names contain it
            // (yielding their folder), but not a match three levels below Data. The app's userdata
            // remote folder is included, the install root is not a candidate but is the first
            // allowed root, and every candidate is allowed.
            List<string> candidates = SteamScanner.DiscoverSaveCandidates("beast-saga", "2232880", install, steam, new[] { "BeastSaga" }, allowed);

            Assert.Contains(Path.Combine(install, "Data", "BeastSagaSaves"), candidates);
            Assert.Contains(Path.Combine(install, "Logs"), candidates);
            Assert.Contains(Path.Combine(steam, "userdata", "42", "2232880", "remote"), candidates);
            Assert.DoesNotContain(Path.Combine(install, "Data", "Deeper", "Deepest", "BeastSaga"), candidates);
            Assert.DoesNotContain(install, candidates);
            Assert.Equal(install, allowed[0]);
            Assert.True(candidates.All(allowed.Contains));
        }
    }

    public class BundleStoreTests
    {
        private static readonly byte[] Page = Encoding.UTF8.GetBytes("<html>editor</html>");

        private static string Sha256(byte[] bytes)
        {
            // Reference hash in lowercase hex, to build pins from.
            using (SHA256 sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", "").ToLowerInvariant();
        }

        private static bool Load(PinSpec pin, out byte[] bytes)
        {
            using (MemoryStream zip = new MemoryStream())
            {
                // leaveOpen true keeps the memory stream usable after the archive is disposed and
                // its directory written.
                using (ZipArchive archive = new ZipArchive(zip, ZipArchiveMode.Create, true))
                using (Stream entry = archive.CreateEntry("game.html").Open())
                    entry.Write(Page, 0, Page.Length);
                // Rewind so the loader reads the zip from its start.
                zip.Position = 0;
                string errorKo;
                bool ok = BundleStore.LoadVerifiedEditorBytesFromStream(zip, pin, out bytes, out errorKo);
                // Failure always gives the one integrity message, and success gives null.
                Assert.Equal(ok ? null : "내장 에디터 리소스 무결성 검증에 실패했습니다.", errorKo);
                return ok;
            }
        }

        [Fact]
        public void PinnedEntryMustMatchItsSizeAndHash()
        {
            byte[] bytes;
            Assert.True(Load(new PinSpec("game", "game.html", Page.Length, Sha256(Page)), out bytes));
            Assert.Equal(Page, bytes);
            // The pinned hash is compared without regard to case.
            Assert.True(Load(new PinSpec("game", "game.html", Page.Length, Sha256(Page).ToUpperInvariant()), out bytes));

            // A wrong size, a wrong hash or a missing entry all fail, and the output bytes are
            // null.
            Assert.False(Load(new PinSpec("game", "game.html", Page.Length + 1, Sha256(Page)), out bytes));
            Assert.Null(bytes);
            Assert.False(Load(new PinSpec("game", "game.html", Page.Length, Sha256(new byte[] { 1 })), out bytes));
            Assert.False(Load(new PinSpec("game", "other.html", Page.Length, Sha256(Page)), out bytes));
        }

        [Fact]
        public void EmbeddedLoaderIsWrittenOnceAndThenLeftAlone()
        {
            string dir = Path.Combine(Temp.NewDir(), "empty");
            Assert.True(BundleStore.TryExtractEmbeddedLoader(dir));
            string written = Directory.GetFiles(dir).Single();
            Assert.Equal("Microsoft.Web.WebView2.WinForms.dll", Path.GetFileName(written));
            // The written file must equal, byte for byte, the assembly that holds the WebView2
            // control type.
            Assert.Equal(File.ReadAllBytes(typeof(Microsoft.Web.WebView2.WinForms.WebView2).Assembly.Location), File.ReadAllBytes(written));

            // The write time is set back so that any rewrite would show; a second call must
            // succeed and leave the time unchanged.
            DateTime old = new DateTime(2020, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            File.SetLastWriteTimeUtc(written, old);
            Assert.True(BundleStore.TryExtractEmbeddedLoader(dir));
            Assert.Equal(old, File.GetLastWriteTimeUtc(written));
        }
    }

    public class SafeFileStoreTests
    {
        [Fact]
        public void ScopeHoldsOnlyPathsUnderItsRoots()
        {
            AllowedRootScope scope = new AllowedRootScope();
            // A trailing slash is tolerated, and an empty root does not widen the scope, as the
            // refusal of "/a" shows.
            scope.AddRoot("/a/b/");
            scope.AddRoot("");

            Assert.True(scope.IsPathAllowed("/a/b"));
            // Paths are normalised first: a ../ that stays inside passes, one that climbs out
            // fails, and /a/bc is not under /a/b even though it shares the prefix.
            Assert.True(scope.IsPathAllowed("/a/b/c/../d.sav"));
            Assert.False(scope.IsPathAllowed("/a/bc"));
            Assert.False(scope.IsPathAllowed("/a/b/../x"));
            Assert.False(scope.IsPathAllowed("/a"));
        }

        [Fact]
        public void ReadsAreBoundedAndStayOffLinks()
        {
            string dir = Temp.NewDir();
            string file = Temp.Write(Path.Combine(dir, "real", "save.dat"), new byte[10]);
            // A link to the real folder, itself inside the allowed root, must still be refused.
            Temp.Link(Path.Combine(dir, "link"), Path.Combine(dir, "real"));
            AllowedRootScope scope = new AllowedRootScope();
            scope.AddRoot(dir);
            byte[] bytes;
            string errorKo;

            // The limit is inclusive: 10 bytes pass with a limit of 10 and fail with 9.
            Assert.True(SafeFileStore.ReadBoundedBytesSafe(scope, file, 10, out bytes, out errorKo));
            Assert.Equal(10, bytes.Length);
            Assert.False(SafeFileStore.ReadBoundedBytesSafe(scope, file, 9, out bytes, out errorKo));
            Assert.Null(bytes);
            Assert.NotEmpty(errorKo);
            Assert.False(SafeFileStore.ReadBoundedBytesSafe(scope, Path.Combine(dir, "link", "save.dat"), 10, out bytes, out errorKo));
            // A scope with no roots allows nothing.
            Assert.False(SafeFileStore.ReadBoundedBytesSafe(new AllowedRootScope(), file, 10, out bytes, out errorKo));
        }
    }
}

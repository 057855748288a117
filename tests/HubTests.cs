/*
 * Runs the hub side end to end. Each test starts MainForm through App.Run, optionally with a Steam
 * root setting, and acts as the hub page by posting cmd messages. It then checks the scan messages
 * posted back, the form's status text and the settings file. ArtTests covers the art route the hub
 * page requests directly, with Steam caches prepared before the form starts. Commands that trigger
 * a rescan are awaited with PostAndAwaitScan, which only considers messages posted after the
 * command.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace RennoVio.Tests
{
    /// <summary>The main window, the hub page, the Steam scan and the hub's commands.</summary>
    public class HubTests
    {
        /// <summary>
        /// {ROOT} becomes the test's temporary folder in App.Run.
        /// </summary>
        private const string SteamSettings = "{\"SteamRoot\":\"{ROOT}/steam\"}";

        [Fact]
        public void StartShowsTheHubPage()
        {
            App.Run(app =>
            {
                Assert.True(app.Form.Visible);
                Assert.Contains("<h1>RennoVio</h1>", app.Web.DocumentText);
                // With no settings file, the hub starts in the dark theme.
                Assert.Contains(app.Web.ExecutedScripts, s => s.Contains("setAttribute('data-theme', \"dark\")"));
            });
        }

        [Fact]
        public void ScanBringsTheSteamFoldersGamesToThePage()
        {
            App.Run(app =>
            {
                string second = Path.Combine(app.Root, "library2");
                // libraryfolders.vdf in the Steam root lists a second library, and the game
                // installed only there must still be found.
                Temp.Write(Path.Combine(app.Root, "steam", "steamapps", "libraryfolders.vdf"),
                    "\"libraryfolders\"\n{\n\t\"0\"\n\t{\n\t\t\"path\"\t\t\"" + second + "\"\n\t}\n}\n");
                Temp.AddInstalledGame(second, "2232880", "BeastSaga");

                Dictionary<string, object> scan = app.PostAndAwaitScan("{\"cmd\":\"scan\"}");

                Assert.Equal(Path.Combine(app.Root, "steam"), scan["steamRoot"]);
                Assert.Equal("Installed", App.Game(scan, "beast-saga")["status"]);
                // Each game carries a Korean display text next to its status code.
                Assert.Equal("설치됨", App.Game(scan, "beast-saga")["statusTextKo"]);
                // heroes-vow has a manifest in neither library.
                Assert.Equal("NotInstalled", App.Game(scan, "heroes-vow")["status"]);
                // Every catalog game appears in the scan, whether installed or not.
                Assert.Equal(GameCatalog.All.Length, ((object[])scan["games"]).Length);
            }, SteamSettings);
        }

        [Fact]
        public void LinkingJinshuChecksTheChosenFolder()
        {
            App.Run(app =>
            {
                string good = Path.Combine(app.Root, "jinshu");
                // A folder holding the executable and data/game-config.db counts as an installed
                // game.
                Temp.Write(Path.Combine(good, "qunxia52.exe"), "exe");
                Temp.Write(Path.Combine(good, "data", "game-config.db"), "db");
                string backup = Path.Combine(app.Root, "backup");
                // This folder holds only a save file, which the link check reports with a reason.
                Temp.Write(Path.Combine(backup, "save1.dat"), "save");

                app.Dialogs.Answers.Enqueue(good);
                Dictionary<string, object> scan = app.PostAndAwaitScan("{\"cmd\":\"link\",\"slug\":\"jinshu-qunxiazhuan\"}");
                Assert.Equal("Installed", App.Game(scan, "jinshu-qunxiazhuan")["status"]);

                app.Dialogs.Answers.Enqueue(backup);
                scan = app.PostAndAwaitScan("{\"cmd\":\"link\",\"slug\":\"jinshu-qunxiazhuan\"}");
                Assert.Equal("MissingDlcOrBase", App.Game(scan, "jinshu-qunxiazhuan")["status"]);
                Assert.Equal("실행 파일이 없어 저장 자료 백업 폴더로 보입니다.", App.Game(scan, "jinshu-qunxiazhuan")["errorReasonKo"]);
                // The chosen folder is kept under ManualDirs by slug even though its check failed.
                Assert.Equal(backup, ((Dictionary<string, object>)App.Parse(File.ReadAllText(app.SettingsPath))["ManualDirs"])["jinshu-qunxiazhuan"]);
            });
        }

        [Fact]
        public void SteamFolderCommandKeepsTheChosenFolder()
        {
            App.Run(app =>
            {
                // The space in the folder name checks that the path survives the picker, the scan
                // and the settings file.
                string steam = Path.Combine(app.Root, "my steam");
                Temp.AddInstalledGame(steam, "3020510", "ThreeKingdom");
                app.Dialogs.Answers.Enqueue(steam);

                Dictionary<string, object> scan = app.PostAndAwaitScan("{\"cmd\":\"steamRoot\"}");

                Assert.Equal(steam, scan["steamRoot"]);
                // heroes-vow is found through app id 3020510 in the chosen root.
                Assert.Equal("Installed", App.Game(scan, "heroes-vow")["status"]);
                Assert.Contains("my steam", File.ReadAllText(app.SettingsPath));
            });
        }

        [Fact]
        public void ThemeCommandReachesThePageAndTheSettings()
        {
            App.Run(app =>
            {
                // The theme is applied to the page by script and written to the settings file.
                app.Web.PagePostMessage("{\"cmd\":\"theme\",\"theme\":\"light\"}");

                Assert.Contains("setAttribute('data-theme', \"light\")", app.Web.ExecutedScripts.Last());
                Assert.Contains("\"Theme\":\"light\"", File.ReadAllText(app.SettingsPath));
            });
        }

        [Fact]
        public void UnknownCommandsAndCancelledDialogsChangeNothing()
        {
            App.Run(app =>
            {
                app.Web.PagePostMessage("{\"cmd\":\"fly\"}");
                // An unknown command puts its own name in the status text.
                Assert.Contains("fly", app.Form.StatusText);

                // With no queued dialog answer, a link for beast-saga only changes the status
                // text, which names the slug.
                app.Web.PagePostMessage("{\"cmd\":\"link\",\"slug\":\"beast-saga\"}");
                Assert.Contains("beast-saga", app.Form.StatusText);

                app.Web.PagePostMessage("{\"cmd\":\"steamRoot\"}");
                // A cancelled steamRoot dialog saves nothing, so no settings file appears.
                Assert.False(File.Exists(app.SettingsPath));
            });
        }
    }

    /// <summary>The hub's game pictures, served from Steam's librarycache.</summary>
    public class ArtTests
    {
        /// <summary>
        /// Arbitrary bytes written as a cached picture; the tests only check that they come back
        /// unchanged.
        /// </summary>
        private static readonly byte[] Jpeg = { 0xFF, 0xD8, 0xFF, 0xE0, 1, 2, 3 };

        private static Microsoft.Web.WebView2.Core.PageResponse Art(App app, string slug)
        {
            // Art is fetched through the page's request path on the hub origin, with no headers or
            // body.
            return app.Web.PageSendRequest("GET", "https://hub.local/art/" + slug, null, null);
        }

        [Fact]
        public void ArtComesFromTheLibraryCache()
        {
            App.Run(app =>
            {
                // The cache files are written only after the form has posted to the page, so art
                // must be looked up per request.
                app.PumpUntil(() => app.Web.PostedMessages.Count > 0);
                string cache = Path.Combine(app.Root, "steam", "appcache", "librarycache");
                // Two cache layouts are covered: a per-app folder holding library_header.jpg, used
                // for beast-saga, and a flat <appid>_header.jpg file, used for heroes-vow.
                Temp.Write(Path.Combine(cache, "2232880", "library_header.jpg"), Jpeg);
                Temp.Write(Path.Combine(cache, "3020510_header.jpg"), Jpeg);
                Temp.Write(Path.Combine(cache, "1948980", "header.jpg"), "not a picture");

                Microsoft.Web.WebView2.Core.PageResponse response = Art(app, "beast-saga");
                Assert.Equal(200, response.StatusCode);
                Assert.Contains("Content-Type: image/jpeg", response.Headers);
                Assert.Equal(Jpeg, response.Body);
                Assert.Equal(Jpeg, Art(app, "heroes-vow").Body);
                // heros-adventure gets 404, as does a slug with an encoded ../ in it.
                Assert.Equal(404, Art(app, "heros-adventure").StatusCode);
                Assert.Equal(404, Art(app, "..%2Fbeast-saga").StatusCode);
            }, "{\"SteamRoot\":\"{ROOT}/steam\"}", app => Directory.CreateDirectory(Path.Combine(app.Root, "steam")));
        }

        [Fact]
        public void LinkedLibraryCacheIsRefused()
        {
            App.Run(app =>
            {
                app.PumpUntil(() => app.Web.PostedMessages.Count > 0);
                // The cache holds a file for beast-saga, but only through a linked folder, and the
                // request still gets 404.
                Assert.Equal(404, Art(app, "beast-saga").StatusCode);
            }, "{\"SteamRoot\":\"{ROOT}/steam\"}", app =>
            {
                string real = Path.Combine(app.Root, "elsewhere");
                Temp.Write(Path.Combine(real, "2232880", "library_header.jpg"), Jpeg);
                Directory.CreateDirectory(Path.Combine(app.Root, "steam", "appcache"));
                // The librarycache folder itself is the link; its target holds the picture.
                Temp.Link(Path.Combine(app.Root, "steam", "appcache", "librarycache"), real);
            });
        }
    }
}

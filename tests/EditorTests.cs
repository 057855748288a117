/*
 * Drives the editor side of the app end to end. Each test runs inside App.Run with a Steam root
 * setting and PrepareSteam's three installed games, waits for the first scan, then opens an editor
 * session for one slug with the fixed Page and waits for the web view to reach that editor's
 * origin. From there the test acts as the page: it posts bridge requests through Ask or
 * PagePostMessage, then checks the replies, the files on disk, the served document and the form's
 * status and back button. Dialog answers are queued on app.Dialogs beforehand, so each picker the
 * bridge opens returns the next queued path, or null once the queue is empty.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Web.WebView2.Core;
using Xunit;

namespace RennoVio.Tests
{
    /// <summary>Editors opened behind the integrity check with a page of the test's own.</summary>
    public class EditorTests
    {
        /// <summary>
        /// App.Run replaces {ROOT} with the test's own temporary folder, so every test gets a
        /// separate Steam root.
        /// </summary>
        private const string Settings = "{\"SteamRoot\":\"{ROOT}/steam\"}";
        /// <summary>
        /// The inline script stores in window.result whether the light and dark colour-scheme
        /// queries match. The page runner's matchMedia never matches, so the "false,true" the
        /// editor test expects can only come from code served ahead of this script.
        /// </summary>
        private const string Page = "<!DOCTYPE html><html lang=\"ko\"><head><title>t</title><script>const keys = ['theme']; var result = [matchMedia('(prefers-color-scheme: light)').matches, matchMedia('(prefers-color-scheme: dark)').matches].join();</script></head><body>test editor page</body></html>";
        /// <summary>
        /// Each pair is a Steam app id and an install folder name; the tests open them by catalog
        /// slug, for example 2232880 as beast-saga.
        /// </summary>
        private static readonly string[][] Games = { new[] { "2232880", "BeastSaga" }, new[] { "1909840", "Jianghu" }, new[] { "377530", "TaleOfWuxia" } };

        /// <summary>A Steam folder with three installed games, each with a save file in its Steam cloud folder.</summary>
        private static void PrepareSteam(App app)
        {
            // App.Run calls this before MainForm is created, so the very first scan already sees
            // these games.
            foreach (string[] game in Games)
            {
                Temp.AddInstalledGame(Path.Combine(app.Root, "steam"), game[0], game[1]);
                // Every game gets slot1.sav holding "original", which the read tests expect back
                // after base64 decoding.
                Temp.Write(SavePath(app, game[0], "slot1.sav"), "original");
            }
        }

        private static string SavePath(App app, string appId, string name)
        {
            // Follows the userdata/<user>/<appid>/remote layout with a single user folder named 1;
            // files picked from here are the ones the bridge accepts.
            return Path.Combine(app.Root, "steam", "userdata", "1", appId, "remote", name);
        }

        private static void Open(App app, string slug, string origin)
        {
            // OpenEditorSession needs the ScannedGameEntry of a finished scan, so the helper waits
            // for LastScan first; Single throws if the slug is missing from the scan.
            app.PumpUntil(() => app.Form.LastScan != null);
            ScannedGameEntry entry = app.Form.LastScan.Entries.Single(e => e.Slug == slug);
            // Passing the test's Page as the editor content is what lets the session get past the
            // integrity check that the hub's open command stops at.
            app.Form.OpenEditorSession(GameCatalog.FindBySlug(slug), entry, Page);
            // Each editor is served under its own origin, so reaching that URL marks the session
            // as loaded.
            app.PumpUntil(() => app.Web.Source == origin);
        }

        private static string Base64(string text)
        {
            // Save requests carry content as base64 of UTF-8 bytes, which is why the saved files
            // read back as the plain text.
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(text));
        }

        private static string Text(object base64)
        {
            // Deserialized replies hold values as object; the cast throws if the key holds
            // anything but a string.
            return Encoding.UTF8.GetString(Convert.FromBase64String((string)base64));
        }

        [Fact]
        public void OpeningFromTheHubStopsAtTheIntegrityCheck()
        {
            App.Run(app =>
            {
                app.PumpUntil(() => app.Form.LastScan != null);
                // heroes-vow has no manifest in PrepareSteam's library, so it is refused at the
                // install check.
                app.Web.PagePostMessage("{\"cmd\":\"open\",\"slug\":\"heroes-vow\"}");
                Assert.Contains("설치된 게임만", app.Form.StatusText);

                // beast-saga is installed, so the request gets past the install check and stops at
                // the integrity check; no session starts, and the back button stays disabled.
                app.Web.PagePostMessage("{\"cmd\":\"open\",\"slug\":\"beast-saga\"}");
                Assert.Equal("내장 에디터 리소스 무결성 검증에 실패했습니다.", app.Form.StatusText);
                Assert.False(app.Form.BackButton.Enabled);
            }, Settings, PrepareSteam);
        }

        [Fact]
        public void EditorOpensReadsAndSavesTheChosenSave()
        {
            App.Run(app =>
            {
                Open(app, "beast-saga", "https://beast-saga.local/");
                Assert.Contains("test editor page", app.Web.DocumentText);
                // With no Theme in the settings, dark is the theme added to the page.
                Assert.Contains("data-theme=\"dark\"", app.Web.DocumentText);
                Assert.Contains("<style id=\"fenrolio-unified-skin\">", app.Web.DocumentText);
                // The page's own scripts still run after the theme preload, and see the dark theme.
                Assert.Equal("false,true", Temp.RunPageScripts(app.Web.DocumentText));
                // The back button is enabled only while an editor session is open; on the hub it
                // is disabled.
                Assert.True(app.Form.BackButton.Enabled);

                string save = SavePath(app, "2232880", "slot1.sav");
                app.Dialogs.Answers.Enqueue(save);
                // The reply echoes the request id so the page can match it to its call, and
                // carries the picked path and the file content as base64.
                Dictionary<string, object> reply = app.Ask("{\"cmd\":\"openFile\",\"id\":7}");
                Assert.Equal(7, reply["id"]);
                Assert.Equal("original", Text(reply["base64"]));

                // The page sends back the path from the reply, as an editor would; saving is
                // allowed because the user picked this file in the dialog.
                reply = app.Ask("{\"cmd\":\"saveFile\",\"path\":" + App.Json(reply["path"]) + ",\"base64\":\"" + Base64("edited") + "\"}");
                Assert.Equal(true, reply["ok"]);
                Assert.Equal("edited", File.ReadAllText(save));

                // A change written on disk after the bridge's own save makes the next save fail
                // with an error, and the file keeps the outside content.
                File.WriteAllText(save, "changed by the game");
                reply = app.Ask("{\"cmd\":\"saveFile\",\"path\":" + App.Json(save) + ",\"base64\":\"" + Base64("lost") + "\"}");
                Assert.Equal(false, reply["ok"]);
                Assert.Contains("바뀌었습니다", (string)reply["error"]);
                Assert.Equal("changed by the game", File.ReadAllText(save));
            }, Settings, PrepareSteam);
        }

        [Fact]
        public void BridgeRefusesWhatTheUserDidNotChoose()
        {
            App.Run(app =>
            {
                Open(app, "beast-saga", "https://beast-saga.local/");
                // slot2.sav sits in the same remote folder as the picked save but was never
                // chosen, so both reading and saving it are refused.
                string other = Temp.Write(SavePath(app, "2232880", "slot2.sav"), "other");
                string outside = Temp.Write(Path.Combine(app.Root, "outside.sav"), "outside");

                Dictionary<string, object> reply = app.Ask("{\"cmd\":\"readFile\",\"path\":" + App.Json(other) + "}");
                Assert.Equal("허용되지 않은 파일입니다.", reply["error"]);
                reply = app.Ask("{\"cmd\":\"saveFile\",\"path\":" + App.Json(other) + ",\"base64\":\"" + Base64("x") + "\"}");
                Assert.Equal("허용되지 않은 파일입니다.", reply["error"]);
                // Even a file the user picks in the dialog is refused when it lies outside the
                // Steam save folders.
                app.Dialogs.Answers.Enqueue(outside);
                reply = app.Ask("{\"cmd\":\"openFile\"}");
                Assert.Equal("허용되지 않은 파일입니다.", reply["error"]);
                // The queue is now empty, so the dialog answers null and the reply reports
                // cancelled rather than an error.
                reply = app.Ask("{\"cmd\":\"openFile\"}");
                Assert.Equal(true, reply["cancelled"]);
                // An unknown command still gets a reply, carrying a generic error.
                reply = app.Ask("{\"cmd\":\"format\"}");
                Assert.Equal("잘못된 요청입니다.", reply["error"]);

                int before = app.Web.PostedMessages.Count;
                // A bare JSON string instead of an object gets no reply at all, so the count of
                // posted messages is unchanged.
                app.Web.PagePostMessage("\"openFile\"");
                Assert.Equal(before, app.Web.PostedMessages.Count);
                // slot2.sav keeps its content, so the refused save wrote nothing.
                Assert.Equal("other", File.ReadAllText(other));
            }, Settings, PrepareSteam);
        }

        [Fact]
        public void PickedFilesCanBeReadAndSavedUnderANewName()
        {
            App.Run(app =>
            {
                Open(app, "beast-saga", "https://beast-saga.local/");
                string folder = Path.GetDirectoryName(SavePath(app, "2232880", "slot1.sav"));
                app.Dialogs.Answers.Enqueue(folder);
                // These requests use type instead of cmd as the command key; pickFolder replies
                // with the files of the chosen folder, here slot1.sav alone.
                Dictionary<string, object> reply = app.Ask("{\"type\":\"pickFolder\"}");
                string picked = (string)((object[])reply["paths"]).Single();

                // A path returned by pickFolder counts as chosen by the user, so reading it is
                // allowed.
                reply = app.Ask("{\"type\":\"readFile\",\"path\":" + App.Json(picked) + "}");
                Assert.Equal("original", Text(reply["base64"]));

                string copy = Path.Combine(folder, "copy.sav");
                app.Dialogs.Answers.Enqueue(copy);
                // saveFileAs takes its target from the save dialog, here the queued copy.sav,
                // which need not exist beforehand.
                reply = app.Ask("{\"type\":\"saveFileAs\",\"name\":\"copy.sav\",\"base64\":\"" + Base64("copied") + "\"}");
                Assert.Equal(true, reply["ok"]);
                Assert.Equal("copied", File.ReadAllText(copy));
            }, Settings, PrepareSteam);
        }

        [Fact]
        public void ExecScriptEditorGetsItsReplyThroughItsResolveFunction()
        {
            App.Run(app =>
            {
                // This editor is served from the jhl.local origin.
                Open(app, "jianghu-chronicles", "https://jhl.local/");
                app.Dialogs.Answers.Enqueue(SavePath(app, "1909840", "slot1.sav"));
                // The message is a JSON string holding JSON; the reply comes back as a script that
                // calls the page's resolve function, with the file content as base64 inside it.
                app.Web.PagePostMessage(App.Json("{\"action\":\"openFile\"}"));

                string script = app.Web.ExecutedScripts.Last();
                Assert.StartsWith("__JHL_BRIDGE_RESOLVE__(", script);
                Assert.Contains(Base64("original"), script);
            }, Settings, PrepareSteam);
        }

        [Fact]
        public void RestEditorNeedsItsSessionToken()
        {
            App.Run(app =>
            {
                Open(app, "tale-of-wuxia", "http://127.0.0.1/");
                // The page gets a 64-hex-digit token in a meta tag; if the tag is missing,
                // Groups[1] is empty and the 200 check below fails.
                string token = Regex.Match(app.Web.DocumentText, "<meta name=\"twx-bridge-token\" content=\"([0-9a-f]{64})\">").Groups[1].Value;
                // Requests go to the local address, with the token in the X-TWX-Token header.
                Func<string, string, PageResponse> post = (sentToken, body) => app.Web.PageSendRequest("POST", "http://127.0.0.1/api/openFile",
                    new Dictionary<string, string> { { "X-TWX-Token", sentToken } }, Encoding.UTF8.GetBytes(body));

                app.Dialogs.Answers.Enqueue(SavePath(app, "377530", "slot1.sav"));
                PageResponse response = post(token, "{}");
                Assert.Equal(200, response.StatusCode);
                Assert.Equal("original", Text(App.Parse(Encoding.UTF8.GetString(response.Body))["base64"]));
                // The token check is case-sensitive: the same token in upper case gets 403.
                Assert.Equal(403, post(token.ToUpperInvariant(), "{}").StatusCode);
                // A body that is not JSON gets 400 even with the right token.
                Assert.Equal(400, post(token, "not json").StatusCode);
            }, Settings, PrepareSteam);
        }

        [Fact]
        public void BackReturnsToTheHub()
        {
            App.Run(app =>
            {
                Open(app, "beast-saga", "https://beast-saga.local/");
                // The editor page reports a theme change through a JSON string holding a
                // theme-sync object.
                app.Web.PagePostMessage(App.Json("{\"__fenrolioThemeSync\":true,\"theme\":\"light\"}"));
                // AwaitScan only looks at messages after this count, so it waits for the scan sent
                // once the hub is back.
                int before = app.Web.PostedMessages.Count;
                app.Form.BackButton.PerformClick();
                app.PumpUntil(() => app.Web.Source == App.HubRoot);

                Assert.Equal("Installed", App.Game(app.AwaitScan(before), "beast-saga")["status"]);
                Assert.False(app.Form.BackButton.Enabled);
                Assert.Contains("<h1>RennoVio</h1>", app.Web.DocumentText);
                // The light theme from the editor carries over to the hub page and is written to
                // the settings file.
                Assert.Contains("setAttribute('data-theme', \"light\")", app.Web.ExecutedScripts.Last());
                Assert.Contains("\"Theme\":\"light\"", File.ReadAllText(app.SettingsPath));
            }, Settings, PrepareSteam);
        }
    }
}

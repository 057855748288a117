/*
 * Supplies the harness the hub and editor tests share. Temp builds throwaway folders, files, links
 * and Steam libraries; QueuedDialogs answers the bridge's file and folder prompts from a queue;
 * App runs MainForm on its own STA thread and plays the page side of the web view. App.Run writes
 * settings and files before the form is created, pumps Windows messages until the hub loads, then
 * runs the test body on that same thread. PumpUntil, Ask and AwaitScan belong inside the body.
 * Tests run one at a time because App.Run sets a process-wide environment variable.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using RennoVio;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RennoVio.Tests
{
    /// <summary>
    /// Everything goes under the system temp folder, with a fresh directory per call; nothing is
    /// removed afterwards.
    /// </summary>
    internal static class Temp
    {
        public static string NewDir()
        {
            // The "N" format gives 32 hex digits without hyphens.
            string dir = Path.Combine(Path.GetTempPath(), "rennovio-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        public static string Write(string path, string text)
        {
            // Missing parent folders are created first; a bare file name has no folder part, and
            // CreateDirectory throws on the empty string. The path is returned so callers can keep
            // it.
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
            return path;
        }

        public static string Write(string path, byte[] bytes)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllBytes(path, bytes);
            return path;
        }

        /// <summary>A symbolic link on Linux, a junction on Windows.</summary>
        public static void Link(string link, string target)
        {
            // Windows is detected by its separator. mklink /J takes the link before the target and
            // ln -s the other way round, hence the swapped arguments.
            bool windows = Path.DirectorySeparatorChar == '\\';
            System.Diagnostics.Process process = System.Diagnostics.Process.Start(
                windows ? "cmd" : "ln", (windows ? "/c mklink /J \"" : "-s \"") + (windows ? link : target) + "\" \"" + (windows ? target : link) + "\"");
            process.WaitForExit();
            // A failing link command fails the test at once.
            Assert.Equal(0, process.ExitCode);
        }

        /// <summary>
        /// Runs a served page's inline scripts in order in Node, against a bare window and document,
        /// and returns what they leave in window.result, or the first script error.
        /// </summary>
        public static string RunPageScripts(string html)
        {
            string page = Write(Path.Combine(NewDir(), "page.html"), html);
            // The runner gives the scripts a minimal window whose matchMedia never matches. It
            // runs each plain <script> block in one shared context and prints window.result.
            // Blocks with attributes do not match the pattern and are skipped, and after an error
            // only its message is printed.
            string runner = Write(Path.Combine(NewDir(), "run.js"),
                "const vm = require('vm'); const html = require('fs').readFileSync(process.argv[2], 'utf8');\n" +
                "const root = { setAttribute() {}, getAttribute() { return null; }, hasAttribute() { return false; }, style: {} };\n" +
                "const w = { document: { documentElement: root, addEventListener() {}, querySelector() { return null; } },\n" +
                "  localStorage: { setItem() {} }, addEventListener() {}, matchMedia: q => ({ matches: false, media: q }) };\n" +
                "w.window = w; vm.createContext(w);\n" +
                "try { for (const m of html.matchAll(/<script>([\\s\\S]*?)<\\/script>/g)) vm.runInContext(m[1], w); console.log(w.result); }\n" +
                "catch (e) { console.log(e.message); }\n");
            // Needs node on the PATH; only standard output is captured.
            var info = new System.Diagnostics.ProcessStartInfo("node", "\"" + runner + "\" \"" + page + "\"") { UseShellExecute = false, RedirectStandardOutput = true };
            using (System.Diagnostics.Process process = System.Diagnostics.Process.Start(info))
            {
                // Output is read to the end before WaitForExit, so the child never blocks on a
                // full pipe.
                string output = process.StandardOutput.ReadToEnd().Trim();
                process.WaitForExit();
                return output;
            }
        }

        /// <summary>A Steam library holding an installed (StateFlags 4) game for each app id and folder name.</summary>
        public static void AddInstalledGame(string library, string appId, string installDir)
        {
            // The manifest carries appid, installdir and StateFlags in Steam's key-value text
            // format.
            Write(Path.Combine(library, "steamapps", "appmanifest_" + appId + ".acf"),
                "\"AppState\"\n{\n\t\"appid\"\t\t\"" + appId + "\"\n\t\"installdir\"\t\t\"" + installDir + "\"\n\t\"StateFlags\"\t\t\"4\"\n}\n");
            // The install folder is created empty under steamapps/common.
            Directory.CreateDirectory(Path.Combine(library, "steamapps", "common", installDir));
        }
    }

    /// <summary>Dialog answers that a test queues; an empty queue answers as a cancelled dialog.</summary>
    internal sealed class QueuedDialogs : IBridgeUiCallbacks
    {
        /// <summary>
        /// Queue a string for the single-path prompts and a string[] for PromptOpenFiles; an answer
        /// of the other type becomes null through as, the same as a cancel.
        /// </summary>
        public readonly Queue<object> Answers = new Queue<object>();

        public string PromptOpenFile(string titleKo, string filter, string initialDir) { return Next() as string; }
        public string[] PromptOpenFiles(string titleKo, string filter, string initialDir) { return Next() as string[]; }
        public string PromptSaveFile(string titleKo, string filter, string initialDir, string defaultFileName) { return Next() as string; }
        public string PromptSelectDirectory(string descriptionKo, string initialDir) { return Next() as string; }

        private object Next() { return Answers.Count > 0 ? Answers.Dequeue() : null; }
    }

    /// <summary>
    /// Starts MainForm on its own STA thread, with a settings folder of its own, and plays the page
    /// through the WebView2 stand-in's page side.
    /// </summary>
    internal sealed class App
    {
        /// <summary>
        /// The hub page's origin; Run waits for the web view to reach it.
        /// </summary>
        public const string HubRoot = "https://hub.local/";
        /// <summary>
        /// Each App gets its own root, which holds the settings, the Steam folders and the saves.
        /// </summary>
        public readonly string Root = Temp.NewDir();
        public readonly QueuedDialogs Dialogs = new QueuedDialogs();
        public MainForm Form;

        /// <summary>
        /// Null until the form has created its Host.
        /// </summary>
        public CoreWebView2 Web { get { return Form.Host == null ? null : Form.Host.WebView.CoreWebView2; } }
        /// <summary>
        /// Matches XDG_DATA_HOME as set in Run, so this is the file the app reads and writes.
        /// </summary>
        public string SettingsPath { get { return Path.Combine(Root, "data", "RennoVio", "settings.json"); } }

        /// <summary>Runs body against a shown MainForm whose hub page has loaded.</summary>
        public static void Run(Action<App> body, string settingsJson = null, Action<App> prepare = null)
        {
            // Exceptions on the UI thread are kept and rethrown on the test's thread after Join.
            Exception failure = null;
            Thread thread = new Thread(() =>
            {
                App app = new App();
                try
                {
                    Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(app.Root, "data"));
                    // Backslashes are doubled so Windows paths stay valid inside the JSON string;
                    // C:\t becomes C:\\t.
                    if (settingsJson != null) Temp.Write(app.SettingsPath, settingsJson.Replace("{ROOT}", app.Root.Replace("\\", "\\\\")));
                    // Files are prepared before the form exists, so its first scan already sees
                    // them.
                    if (prepare != null) prepare(app);
                    app.Form = new MainForm();
                    // The queued dialogs are set before Show, so every prompt the form raises
                    // draws from the test's queue.
                    app.Form.Dialogs = app.Dialogs;
                    app.Form.Show();
                    app.PumpUntil(() => app.Web != null && app.Web.Source == HubRoot);
                    body(app);
                }
                catch (Exception ex)
                {
                    failure = ex;
                }
                finally
                {
                    // The form is disposed even when the body fails.
                    if (app.Form != null) app.Form.Dispose();
                }
            });
            // Windows Forms needs a single-threaded apartment.
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            thread.Join();
            // The message is copied into the new exception and the original is kept as its inner
            // exception.
            if (failure != null) throw new Exception("UI thread: " + failure.Message, failure);
        }

        /// <summary>
        /// Handles pending messages and polls every 5 ms; after 20 seconds by default it throws a
        /// TimeoutException.
        /// </summary>
        public void PumpUntil(Func<bool> done, int timeoutMs = 20000)
        {
            DateTime end = DateTime.UtcNow.AddMilliseconds(timeoutMs);
            while (!done())
            {
                if (DateTime.UtcNow > end) throw new TimeoutException("The awaited state was not reached.");
                Application.DoEvents();
                Thread.Sleep(5);
            }
        }

        public static Dictionary<string, object> Parse(string json)
        {
            // The length limit is lifted for large base64 payloads; arrays come back as object[]
            // and integers as int, which the tests' casts rely on.
            return (Dictionary<string, object>)new JavaScriptSerializer { MaxJsonLength = int.MaxValue }.DeserializeObject(json);
        }

        public static string Json(object value)
        {
            // Gives quoted, escaped JSON text, used to put paths into request strings.
            return new JavaScriptSerializer().Serialize(value);
        }

        /// <summary>The page posts a command and waits for the scan that follows it to reach the page.</summary>
        public Dictionary<string, object> PostAndAwaitScan(string commandJson)
        {
            int before = Web.PostedMessages.Count;
            Web.PagePostMessage(commandJson);
            return AwaitScan(before);
        }

        public Dictionary<string, object> AwaitScan(int messagesBefore)
        {
            // Only scans after the count are considered, and the last one is returned, so an
            // earlier scan is never taken for the command's result.
            PumpUntil(() => Web.PostedMessages.Skip(messagesBefore).Any(m => m.Contains("\"type\":\"scan\"")));
            return Parse(Web.PostedMessages.Skip(messagesBefore).Last(m => m.Contains("\"type\":\"scan\"")));
        }

        public static Dictionary<string, object> Game(Dictionary<string, object> scan, string slug)
        {
            // Single throws unless exactly one game has the slug.
            return ((object[])scan["games"]).Cast<Dictionary<string, object>>().Single(g => (string)g["slug"] == slug);
        }

        /// <summary>The page posts a message and gets the reply that was posted back to it.</summary>
        public Dictionary<string, object> Ask(string requestJson)
        {
            int before = Web.PostedMessages.Count;
            Web.PagePostMessage(requestJson);
            // The reply must be posted during PagePostMessage and be the only new message; no
            // reply, or more than one, makes Single throw.
            return Parse(Web.PostedMessages.Skip(before).Single());
        }
    }
}

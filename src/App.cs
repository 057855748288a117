/*
 * Starts a WinForms window that hosts a WebView2 page, shows a hub page, and swaps it for one
 * game's editor page on request. Settings live in a JSON file, and game scans run on the thread
 * pool; a generation counter drops results that a newer scan has replaced. The hub sends JSON
 * commands to OnHubCommand, which can rescan, pick folders, change the theme or open an editor.
 * Opening an editor checks the last scan and the page's integrity, then builds an
 * EditorSessionContext with a random token. The host reads that context through a lambda until
 * Back or a load failure clears it.
 */
using System;
using System.Windows.Forms;
using System.Collections.Generic;
using System.Web.Script.Serialization;
using System.Security.Cryptography;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace RennoVio
{
    /// <summary>
    /// Describes one catalog game. Here only Slug, TitleKo, IsManualFreeGame and Pin are read
    /// directly; the whole object is handed to the host inside the session context.
    /// </summary>
    public sealed class EditorSpec
    {
        public string Slug { get; set; }
        public string TitleKo { get; set; }
        public string AppId { get; set; }
        public string WorkshopId { get; set; }
        /// <summary>
        /// Only games with this set accept the hub's "link" command, which stores a folder chosen
        /// by hand in ManualDirs.
        /// </summary>
        public bool IsManualFreeGame { get; set; }
        public string HostMode { get; set; }
        public string Origin { get; set; }
        public string ReplyMode { get; set; }
        public string BridgeFamily { get; set; }
        public string ExecResolveFn { get; set; }
        public string TokenHeader { get; set; }
        public string TokenMetaName { get; set; }
        public string[] ProcessNames { get; set; }
        public string[] SaveHints { get; set; }
        /// <summary>
        /// Passed to BundleStore.LoadVerifiedEditorHtml, and the editor opens only when that call
        /// succeeds.
        /// </summary>
        public PinSpec Pin { get; set; }
    }

    /// <summary>
    /// Built once per editor opening in OpenEditorSession, and returned by the host's context
    /// lookup until the window clears it.
    /// </summary>
    public sealed class EditorSessionContext
    {
        public EditorSpec Spec { get; set; }
        public ScannedGameEntry GameEntry { get; set; }
        public AllowedRootScope Scope { get; set; }
        /// <summary>
        /// 32 random bytes written as 64 lowercase hex characters.
        /// </summary>
        public string SessionToken { get; set; }
        /// <summary>
        /// Created empty, with case-insensitive keys so that paths differing only in letter case
        /// match.
        /// </summary>
        public Dictionary<string,string> LastLoadedSha256ByPath { get; set; }
        public List<string> PendingOpenPaths { get; set; }
        public HashSet<string> LoadedPaths { get; set; }
        public IBridgeUiCallbacks UiCallbacks { get; set; }
        /// <summary>
        /// Bound to the host's PostToWebJson; the two members below are bound to PostToWebString
        /// and ExecuteScript.
        /// </summary>
        public Action<string> UiReplyPostJson { get; set; }
        public Action<string> UiReplyPostStr { get; set; }
        public Action<string> UiExecScript { get; set; }
    }
}

namespace RennoVio
{
    internal static class Program
    {
        [STAThread]
        private static void Main()
        {
            // Runs before any form exists; RunMainForm is the first place WebView2 types are
            // touched.
            BundleStore.TryExtractEmbeddedLoader(AppDomain.CurrentDomain.BaseDirectory);
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            RunMainForm();
        }

        /// <summary>
        /// Kept apart and never inlined, so that no WebView2 type is loaded before the loader
        /// files have been written.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static void RunMainForm()
        {
            Application.Run(new MainForm());
        }
    }

    /// <summary>
    /// settings.json in LocalApplicationData/RennoVio. A missing or broken file gives the defaults.
    /// </summary>
    public sealed class AppSettings
    {
        /// <summary>
        /// Stays null until the user picks a folder; the scan receives whatever value is stored
        /// here.
        /// </summary>
        public string SteamRoot { get; set; }
        /// <summary>
        /// Keyed by game slug, and case-insensitive after Load.
        /// </summary>
        public Dictionary<string, string> ManualDirs { get; set; }
        /// <summary>
        /// Holds "light" or "dark" after Load or KeepTheme.
        /// </summary>
        public string Theme { get; set; }

        internal static string FilePath
        {
            get
            {
                return System.IO.Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RennoVio", "settings.json");
            }
        }

        /// <summary>
        /// Any failure to read or parse the file is swallowed, so a missing file and broken JSON
        /// both give a fresh AppSettings. ManualDirs is then copied into a case-insensitive
        /// dictionary, so slug lookups ignore case whatever the deserializer built.
        /// </summary>
        internal static AppSettings Load()
        {
            AppSettings settings = null;
            try
            {
                settings = new JavaScriptSerializer().Deserialize<AppSettings>(System.IO.File.ReadAllText(FilePath));
            }
            catch (Exception)
            {
            }
            if (settings == null) settings = new AppSettings();
            settings.ManualDirs = settings.ManualDirs == null
                ? new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
                : new Dictionary<string, string>(settings.ManualDirs, StringComparer.OrdinalIgnoreCase);
            // For example "Light" becomes "light", while null or "blue" becomes "dark".
            settings.Theme = MainForm.NormalizeTheme(settings.Theme);
            return settings;
        }

        /// <summary>
        /// Creates the folder first, because the first save can happen before it exists. IO errors
        /// propagate; MainForm.SaveSettings catches them.
        /// </summary>
        internal void Save()
        {
            System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(FilePath));
            System.IO.File.WriteAllText(FilePath, new JavaScriptSerializer().Serialize(this));
        }
    }

    /// <summary>The file and folder dialogs; each returns null when cancelled.</summary>
    internal sealed class WinFormsDialogs : IBridgeUiCallbacks
    {
        public string PromptOpenFile(string titleKo, string filter, string initialDir)
        {
            using (OpenFileDialog dialog = new OpenFileDialog { Title = titleKo, Filter = filter, InitialDirectory = initialDir })
            {
                return dialog.ShowDialog() == DialogResult.OK ? dialog.FileName : null;
            }
        }

        public string[] PromptOpenFiles(string titleKo, string filter, string initialDir)
        {
            using (OpenFileDialog dialog = new OpenFileDialog { Title = titleKo, Filter = filter, InitialDirectory = initialDir, Multiselect = true })
            {
                return dialog.ShowDialog() == DialogResult.OK ? dialog.FileNames : null;
            }
        }

        public string PromptSaveFile(string titleKo, string filter, string initialDir, string defaultFileName)
        {
            using (SaveFileDialog dialog = new SaveFileDialog { Title = titleKo, Filter = filter, InitialDirectory = initialDir, FileName = defaultFileName })
            {
                return dialog.ShowDialog() == DialogResult.OK ? dialog.FileName : null;
            }
        }

        public string PromptSelectDirectory(string descriptionKo, string initialDir)
        {
            // A null starting folder is replaced with an empty string.
            using (FolderBrowserDialog dialog = new FolderBrowserDialog { Description = descriptionKo, SelectedPath = initialDir ?? string.Empty })
            {
                return dialog.ShowDialog() == DialogResult.OK ? dialog.SelectedPath : null;
            }
        }
    }

    /// <summary>
    /// The main window: a top bar with Back, the web view showing the hub or an editor, and a
    /// status line where every error message appears.
    /// </summary>
    public sealed class MainForm : Form
    {
        /// <summary>
        /// A finished navigation whose source equals this URL, while no editor context is active,
        /// counts as the hub being shown.
        /// </summary>
        private const string HubRoot = "https://hub.local/";
        private readonly Panel _topBar;
        private readonly Button _backButton;
        private readonly Panel _webPanel;
        private readonly Label _statusLabel;
        private readonly AppSettings _settings;
        private UnifiedWebHost _host;
        private string _hubHtml;
        private EditorSessionContext _activeContext;
        private SteamScanResult _lastScan;
        /// <summary>
        /// Incremented by each StartScan, and a finished scan is accepted only if its number is not
        /// below the current value.
        /// </summary>
        private long _scanGeneration;
        /// <summary>
        /// Gates posting scan results to the page, so results never go into an editor page.
        /// </summary>
        private bool _hubShown;

        /// <summary>The dialogs that hub commands and every editor session use.</summary>
        internal IBridgeUiCallbacks Dialogs = new WinFormsDialogs();

        public MainForm()
        {
            Text = "RennoVio";
            _settings = AppSettings.Load();
            _webPanel = new Panel { Dock = DockStyle.Fill };
            _topBar = new Panel { Dock = DockStyle.Top, Height = DpiHelper.Scale(this, 36) };
            _backButton = new Button { Text = "← 허브", Enabled = false, Dock = DockStyle.Left, Width = DpiHelper.Scale(this, 96), FlatStyle = FlatStyle.Flat };
            _backButton.Click += delegate { GoBackToHub(); };
            _topBar.Controls.Add(_backButton);
            _statusLabel = new Label { Dock = DockStyle.Bottom, Height = DpiHelper.Scale(this, 24), AutoEllipsis = true, TextAlign = System.Drawing.ContentAlignment.MiddleLeft };
            // The Fill panel is added before the two docked bars, so WinForms docks the bars first
            // and the panel takes the space left between them.
            Controls.Add(_webPanel);
            Controls.Add(_topBar);
            Controls.Add(_statusLabel);
            Size = new System.Drawing.Size(DpiHelper.Scale(this, 1100), DpiHelper.Scale(this, 760));
            ApplyWindowTheme();
            Load += OnFormLoad;
            // _host is null if the window closes before OnFormLoad has created it.
            FormClosed += delegate { if (_host != null) _host.Dispose(); };
        }

        internal UnifiedWebHost Host { get { return _host; } }
        internal Button BackButton { get { return _backButton; } }
        internal string StatusText { get { return _statusLabel.Text; } }
        internal SteamScanResult LastScan { get { return _lastScan; } }

        internal static string NormalizeTheme(string theme)
        {
            return string.Equals(theme, "light", StringComparison.OrdinalIgnoreCase) ? "light" : "dark";
        }

        /// <summary>
        /// Loads the hub HTML and the skin CSS, reporting errors to the status line without
        /// stopping, then builds and initializes the host. NavigationFinished is subscribed before
        /// InitializeAsync and OpenHub, so the first hub load is seen. The scan starts last because
        /// OnScanFinished calls into _host.
        /// </summary>
        private async void OnFormLoad(object sender, EventArgs e)
        {
            string errorKo;
            _hubHtml = BundleStore.LoadHubUiHtml(out errorKo);
            if (errorKo != null) SetStatus(errorKo);
            // A second error message here replaces the first on the status line.
            string skinCss = BundleStore.LoadEditorSkinCss(out errorKo);
            if (errorKo != null) SetStatus(errorKo);

            _host = new UnifiedWebHost(AppDomain.CurrentDomain.BaseDirectory, _hubHtml);
            _host.SetEditorSkinCss(skinCss);
            _host.SetTheme(_settings.Theme);
            _host.NavigationFinished += OnNavigationFinished;
            // The lambda reads _activeContext at each call, so the host sees the current session,
            // or null while the hub is active.
            await _host.InitializeAsync(_webPanel, _ => _activeContext, OnHubCommand, SetStatus, OnEditorLoadFailed);
            _host.SetOnThemeChangedCallback(KeepTheme);
            _host.OpenHub(_hubHtml);
            StartScan();
        }

        private void SetStatus(string messageKo)
        {
            _statusLabel.Text = messageKo ?? string.Empty;
        }

        private void OnNavigationFinished(bool isSuccess, string source)
        {
            if (!isSuccess) return;
            // An editor page, a failed load, or the hub URL while a context is still set all leave
            // this false.
            _hubShown = _activeContext == null && string.Equals(source, HubRoot, StringComparison.OrdinalIgnoreCase);
            if (!_hubShown) return;
            // Each completed hub load gets the current theme and, if a scan has already finished,
            // its result.
            _host.SetTheme(_settings.Theme);
            if (_lastScan != null) _host.PostToWebJson(BuildScanJson(_lastScan));
        }

        private void StartScan()
        {
            // The generation, Steam root and a copy of ManualDirs are captured on the UI thread,
            // so the worker does not read _settings while hub commands change it.
            long generation = ++_scanGeneration;
            string steamRoot = _settings.SteamRoot;
            Dictionary<string, string> manualDirs = new Dictionary<string, string>(_settings.ManualDirs, StringComparer.OrdinalIgnoreCase);
            System.Threading.ThreadPool.QueueUserWorkItem(delegate
            {
                SteamScanResult result = null;
                string errorKo = null;
                try
                {
                    result = SteamScanner.Scan(GameCatalog.ToTargetInfos(), steamRoot, null, manualDirs, 0, generation, null);
                }
                catch (Exception ex)
                {
                    // A throwing scan becomes a status message with a null result.
                    errorKo = "게임 목록을 검색하지 못했습니다: " + ex.Message;
                }
                try
                {
                    // Returns to the UI thread before touching any control or _host.
                    BeginInvoke(new Action(delegate { OnScanFinished(generation, result, errorKo); }));
                }
                catch (InvalidOperationException)
                {
                    // The window closed while the scan ran.
                }
            });
        }

        private void OnScanFinished(long generation, SteamScanResult result, string errorKo)
        {
            // For example, if scan 1 finishes after scan 2 has started, 1 < 2 and it is dropped. A
            // failed newer scan leaves the previous _lastScan in place.
            if (generation < _scanGeneration) return;
            if (result == null)
            {
                SetStatus(errorKo);
                return;
            }
            _lastScan = result;
            _host.SetSteamRoot(result.SteamRoot);
            // When the hub is not showing, the result is only stored, and OnNavigationFinished
            // posts it on the next hub load.
            if (_hubShown) _host.PostToWebJson(BuildScanJson(result));
        }

        private static ScannedGameEntry FindEntry(SteamScanResult result, string slug)
        {
            if (result == null) return null;
            return result.Entries.Find(entry => string.Equals(entry.Slug, slug, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Emits one entry per catalog game in catalog order, including games the scan did not
        /// list. Such a game gets VerificationDelayed if any library is listed as delayed,
        /// otherwise NotInstalled, with the scanner's text for that status.
        /// </summary>
        private static string BuildScanJson(SteamScanResult result)
        {
            List<object> games = new List<object>();
            foreach (EditorSpec spec in GameCatalog.All)
            {
                ScannedGameEntry entry = FindEntry(result, spec.Slug);
                GameInstallStatus status = entry != null ? entry.Status
                    : result.DelayedLibraries.Count > 0 ? GameInstallStatus.VerificationDelayed : GameInstallStatus.NotInstalled;
                games.Add(new Dictionary<string, object> {
                    { "slug", spec.Slug },
                    { "titleKo", spec.TitleKo },
                    { "status", status.ToString() },
                    { "statusTextKo", entry != null ? entry.StatusTextKo : SteamScanner.GetStatusText(status) },
                    { "errorReasonKo", entry != null ? entry.ErrorReasonKo ?? string.Empty : string.Empty },
                    { "isManualFreeGame", spec.IsManualFreeGame }
                });
            }
            // The page receives type "scan", the scan's own generation, the Steam root, the
            // delayed libraries and the games list.
            return new JavaScriptSerializer().Serialize(new Dictionary<string, object> {
                { "type", "scan" },
                { "generation", result.ScanGeneration },
                { "steamRoot", result.SteamRoot },
                { "delayedLibraries", result.DelayedLibraries },
                { "games", games }
            });
        }

        /// <summary>
        /// Malformed JSON, a non-object, or a missing or non-string "cmd" leaves the name null, so
        /// the default branch shows the raw JSON. For example {"cmd":"scan"} just starts a new
        /// scan.
        /// </summary>
        private void OnHubCommand(string json)
        {
            Dictionary<string, object> command = null;
            try
            {
                command = new JavaScriptSerializer().DeserializeObject(json) as Dictionary<string, object>;
            }
            catch (Exception)
            {
            }
            object name = null;
            object slug = null;
            object theme = null;
            if (command != null)
            {
                command.TryGetValue("cmd", out name);
                command.TryGetValue("slug", out slug);
                command.TryGetValue("theme", out theme);
            }

            switch (name as string)
            {
                case "scan":
                    StartScan();
                    return;
                case "steamRoot":
                {
                    // Cancelling the dialog leaves the settings alone and starts no scan.
                    string dir = Dialogs.PromptSelectDirectory("Steam 폴더를 선택해 주세요.", _settings.SteamRoot);
                    if (dir == null) return;
                    _settings.SteamRoot = dir;
                    SaveSettings();
                    StartScan();
                    return;
                }
                case "link":
                {
                    EditorSpec spec = GameCatalog.FindBySlug(slug as string);
                    // Also rejects a missing or unknown slug, since FindBySlug then gives null.
                    if (spec == null || !spec.IsManualFreeGame)
                    {
                        SetStatus("폴더를 연결할 수 없는 게임입니다: " + slug);
                        return;
                    }
                    string current;
                    // With no stored folder, current stays null and the dialog opens with no
                    // starting folder.
                    _settings.ManualDirs.TryGetValue(spec.Slug, out current);
                    string dir = Dialogs.PromptSelectDirectory(spec.TitleKo + " 게임 폴더를 선택해 주세요.", current);
                    if (dir == null) return;
                    _settings.ManualDirs[spec.Slug] = dir;
                    SaveSettings();
                    StartScan();
                    return;
                }
                case "theme":
                {
                    // The theme is applied to the page first, then stored and applied to the
                    // window.
                    string normalized = NormalizeTheme(theme as string);
                    _host.SetTheme(normalized);
                    KeepTheme(normalized);
                    return;
                }
                case "open":
                    OpenFromHub(slug as string);
                    return;
                default:
                    SetStatus("알 수 없는 허브 명령입니다: " + (name ?? json));
                    return;
            }
        }

        /// <summary>
        /// Also registered as the host's theme-change callback, so a theme changed inside the page
        /// is saved the same way.
        /// </summary>
        private void KeepTheme(string theme)
        {
            _settings.Theme = NormalizeTheme(theme);
            SaveSettings();
            ApplyWindowTheme();
        }

        /// <summary>
        /// Save errors go to the status line only; the in-memory settings keep the new value.
        /// </summary>
        private void SaveSettings()
        {
            try
            {
                _settings.Save();
            }
            catch (Exception ex)
            {
                SetStatus("설정을 저장하지 못했습니다: " + ex.Message);
            }
        }

        private void ApplyWindowTheme()
        {
            // Theme is always normalized, so any value other than "dark" gives the light colors.
            bool dark = _settings.Theme == "dark";
            System.Drawing.Color back = dark ? System.Drawing.Color.FromArgb(32, 33, 38) : System.Drawing.Color.FromArgb(243, 244, 247);
            System.Drawing.Color fore = dark ? System.Drawing.Color.FromArgb(232, 232, 234) : System.Drawing.Color.FromArgb(29, 30, 34);
            foreach (Control control in new Control[] { this, _topBar, _backButton, _statusLabel })
            {
                control.BackColor = back;
                control.ForeColor = fore;
            }
        }

        /// <summary>
        /// Checks, in order, that the slug is known, that the last scan lists the game as Installed
        /// or UpdateRequired, and that the editor HTML verifies against its Pin. Each failure only
        /// sets the status, so the hub stays open. Before any scan has finished, _lastScan is null
        /// and every game is refused.
        /// </summary>
        private void OpenFromHub(string slug)
        {
            EditorSpec spec = GameCatalog.FindBySlug(slug);
            if (spec == null)
            {
                SetStatus("알 수 없는 게임입니다: " + slug);
                return;
            }
            ScannedGameEntry entry = FindEntry(_lastScan, spec.Slug);
            if (entry == null || (entry.Status != GameInstallStatus.Installed && entry.Status != GameInstallStatus.UpdateRequired))
            {
                SetStatus(spec.TitleKo + ": 설치된 게임만 에디터를 열 수 있습니다.");
                return;
            }
            string html;
            string errorKo;
            if (!BundleStore.LoadVerifiedEditorHtml(spec.Pin, out html, out errorKo))
            {
                SetStatus(errorKo);
                return;
            }
            OpenEditorSession(spec, entry, html);
        }

        /// <summary>Builds the session for an editor page that passed its integrity check, and opens it.</summary>
        internal EditorSessionContext OpenEditorSession(EditorSpec spec, ScannedGameEntry entry, string verifiedHtml)
        {
            // The scope holds exactly the scan entry's allowed roots; none are added when that
            // list is null.
            AllowedRootScope scope = new AllowedRootScope();
            if (entry.AllowedRoots != null)
            {
                foreach (string root in entry.AllowedRoots) scope.AddRoot(root);
            }
            // For example, bytes 0x0A and 0xFF turn into "0A-FF", then "0AFF", then "0aff".
            byte[] token = new byte[32];
            using (RandomNumberGenerator random = RandomNumberGenerator.Create())
            {
                random.GetBytes(token);
            }
            EditorSessionContext ctx = new EditorSessionContext {
                Spec = spec,
                GameEntry = entry,
                Scope = scope,
                SessionToken = BitConverter.ToString(token).Replace("-", string.Empty).ToLowerInvariant(),
                LastLoadedSha256ByPath = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase),
                PendingOpenPaths = new List<string>(),
                LoadedPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase),
                UiCallbacks = Dialogs,
                UiReplyPostJson = _host.PostToWebJson,
                UiReplyPostStr = _host.PostToWebString,
                UiExecScript = _host.ExecuteScript
            };
            // The context is set before OpenEditor, so the host's lookup already returns it during
            // the editor navigation. Clearing _hubShown stops scan results from being posted into
            // the editor page.
            _activeContext = ctx;
            _hubShown = false;
            _host.OpenEditor(ctx, verifiedHtml);
            _backButton.Enabled = true;
            return ctx;
        }

        /// <summary>
        /// The active context is cleared first: while the host gets one, it stays in Editor mode
        /// and refuses the hub.
        /// </summary>
        private void GoBackToHub()
        {
            // Back is disabled again until the next editor opens.
            _activeContext = null;
            _backButton.Enabled = false;
            _host.OpenHub(_hubHtml);
        }

        /// <summary>
        /// Clears the session and disables Back but starts no navigation.
        /// </summary>
        private void OnEditorLoadFailed()
        {
            _activeContext = null;
            _backButton.Enabled = false;
        }
    }
}

/*
 * Finds the Steam installation, lists its library folders, and builds a scan result. The result
 * says which configured games are installed, where they are, and which folders may hold their
 * saves. Scan resolves the Steam root from an override or the registry, reads libraryfolders.vdf
 * for more libraries, then scans each library's app manifests on its own background thread. It
 * keeps results only from threads that finish within the per-library timeout. Manual free games
 * are skipped in the manifest scan and added afterwards from user-supplied folders, replacing any
 * entry with the same slug. File system, registry and parse errors are swallowed, so a failure
 * yields fewer results instead of an exception.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Win32;

namespace RennoVio
{
    public static class SteamScanner
    {
        /// <summary>
        /// Returns the first existing directory, normalized, taken first from the override and then
        /// from the registry, or null when none is found. An override wins whenever it names an
        /// existing folder, whether or not that folder contains Steam.
        /// </summary>
        public static string FindSteamRoot(string overrideSteamRootOrNull)
        {
            string normalized;
            if (TryNormalizeExistingDirectory(overrideSteamRootOrNull, out normalized)) return normalized;

            // The 32-bit view is tried before the default view. Within each view the per-user
            // SteamPath comes before the two machine-wide InstallPath values, so up to six
            // registry reads happen before null is returned.
            RegistryView[] views = new RegistryView[] { RegistryView.Registry32, RegistryView.Default };
            string[,] paths = new string[,] {
                { "HKCU", @"Software\Valve\Steam", "SteamPath" },
                { "HKLM", @"SOFTWARE\WOW6432Node\Valve\Steam", "InstallPath" },
                { "HKLM", @"SOFTWARE\Valve\Steam", "InstallPath" }
            };
            for (int v = 0; v < views.Length; v++)
            {
                for (int i = 0; i < paths.GetLength(0); i++)
                {
                    string candidate = ReadRegistryPath(paths[i,0], paths[i,1], paths[i,2], views[v]);
                    if (TryNormalizeExistingDirectory(candidate, out normalized)) return normalized;
                }
            }
            return null;
        }

        /// <summary>
        /// Returns the Steam root first, followed by each distinct library path listed in
        /// steamapps\libraryfolders.vdf, deduplicated case-insensitively after normalization. An
        /// invalid root yields an empty list, and a missing or unparsable VDF yields just the root.
        /// </summary>
        public static List<string> DiscoverLibraries(string steamRoot)
        {
            List<string> libraries = new List<string>();
            HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            string normalized;
            if (!TryNormalizeExistingDirectory(steamRoot, out normalized)) return libraries;

            AddUniquePath(libraries, seen, normalized);

            string vdf = Path.Combine(Path.Combine(normalized, "steamapps"), "libraryfolders.vdf");
            // Any exception while reading or walking the VDF ends the loop silently, and the
            // libraries gathered so far are still returned.
            try
            {
                if (!File.Exists(vdf)) return libraries;
                VdfNode root = VdfParser.ParseFile(vdf);
                if (root == null) return libraries;
                VdfNode folders = root.GetObject("libraryfolders");
                if (folders == null) return libraries;

                // Object children supply their "path" value. Plain string children count only
                // under a positive integer key, so "1" mapped to a path is kept, while a string
                // under "0" or a non-numeric key is ignored. Library paths are not checked for
                // existence here.
                foreach (KeyValuePair<string, VdfNode> kv in GetChildren(folders))
                {
                    string candidate = null;
                    VdfNode child = kv.Value;
                    if (child != null)
                    {
                        if (child.IsObject) candidate = child.GetStringOrEmpty("path");
                        else if (IsLegacyLibraryIndex(kv.Key)) candidate = child.Value;
                    }
                    if (!string.IsNullOrEmpty(candidate)) AddUniquePath(libraries, seen, candidate);
                }
            }
            catch
            {
            }
            return libraries;
        }

        /// <summary>
        /// Maps manifest StateFlags bits to a status. Bit 4 must be set, or the game counts as not
        /// installed; with it set, either bit 2 or bit 1024 marks an update. For example, 4 gives
        /// Installed, 6 gives UpdateRequired, and 1026 gives NotInstalled because bit 4 is clear.
        /// </summary>
        public static GameInstallStatus EvaluateStateFlags(int stateFlags)
        {
            if ((stateFlags & 4) != 4) return GameInstallStatus.NotInstalled;
            if ((stateFlags & 2) != 0 || (stateFlags & 1024) != 0) return GameInstallStatus.UpdateRequired;
            return GameInstallStatus.Installed;
        }

        /// <summary>
        /// Reports Installed whenever the base install folder exists, and NotInstalled for a null,
        /// empty, missing or inaccessible folder.
        /// </summary>
        public static GameInstallStatus CheckWorkshop14Books(string libraryRoot, string baseInstallDir)
        {
            return DirectoryExistsSafely(baseInstallDir)
                ? GameInstallStatus.Installed
                : GameInstallStatus.NotInstalled;
        }

        /// <summary>
        /// Returns true on the first of three checks that succeeds. The first is the fixed-number
        /// folder under Mod containing at least one file. The second is any direct subfolder of Mod
        /// holding Mod.config. The third is the matching workshop content folder in the library
        /// containing a file.
        /// </summary>
        public static bool Detect14BooksModInstalled(string libraryRoot, string baseInstallDir)
        {
            if (string.IsNullOrEmpty(baseInstallDir)) return false;
            string directModPath = Path.Combine(Path.Combine(baseInstallDir, "Mod"), "3138418939");
            if (DirectoryHasFileSafely(directModPath)) return true;
            string modDir = Path.Combine(baseInstallDir, "Mod");
            if (DirectoryExistsSafely(modDir))
            {
                try
                {
                    // Only direct subfolders of Mod are checked; an exception while listing them
                    // is ignored and the workshop check still runs.
                    foreach (string dir in Directory.GetDirectories(modDir))
                    {
                        if (File.Exists(Path.Combine(dir, "Mod.config"))) return true;
                    }
                }
                catch {}
            }
            // A null libraryRoot becomes an empty string, so the combined path stays relative and
            // is resolved against the current directory.
            string workshopPath = Path.Combine(
                Path.Combine(
                    Path.Combine(Path.Combine(libraryRoot ?? string.Empty, "steamapps"), "workshop"),
                    "content"),
                "952860");
            workshopPath = Path.Combine(workshopPath, "3138418939");
            return DirectoryHasFileSafely(workshopPath);
        }

        /// <summary>
        /// Accepts a folder only if its top level holds one of the three recognised executable
        /// names and there is some sign of game data. The Korean text in messageKo explains the
        /// outcome either way.
        /// </summary>
        public static bool VerifyJinshuDirectory(string candidateDir, out string messageKo)
        {
            messageKo = "설치 폴더를 확인할 수 없습니다.";
            if (!DirectoryExistsSafely(candidateDir))
            {
                messageKo = "설치 폴더가 없습니다.";
                return false;
            }

            bool hasExe = false;
            bool hasData = false;
            try
            {
                // Names are compared case-insensitively against top-level files only, so an
                // executable inside a subfolder does not count.
                string[] files = Directory.GetFiles(candidateDir, "*", SearchOption.TopDirectoryOnly);
                for (int i = 0; i < files.Length; i++)
                {
                    string name = Path.GetFileName(files[i]);
                    if (string.Equals(name, "jinshuqunxiazhuan.exe", StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(name, "qunxia52.exe", StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(name, "qunxia52 .exe", StringComparison.OrdinalIgnoreCase))
                    {
                        hasExe = true;
                        break;
                    }
                }

                string dataDir = Path.Combine(candidateDir, "data");
                // Any one of these counts as game data: data\game-config.db, talk.grp or talk.idx
                // in the folder itself, or any file at any depth under data.
                if (FileExistsSafely(Path.Combine(dataDir, "game-config.db")) ||
                    FileExistsSafely(Path.Combine(candidateDir, "talk.grp")) ||
                    FileExistsSafely(Path.Combine(candidateDir, "talk.idx")) ||
                    DirectoryHasFileSafely(dataDir))
                {
                    hasData = true;
                }
            }
            catch
            {
                messageKo = "설치 폴더를 읽을 수 없습니다.";
                return false;
            }

            // The executable check comes first, so a folder lacking both gets the
            // missing-executable message.
            if (!hasExe)
            {
                messageKo = "실행 파일이 없어 저장 자료 백업 폴더로 보입니다.";
                return false;
            }
            if (!hasData)
            {
                messageKo = "게임 자료가 없어 저장 자료 백업 폴더로 보입니다.";
                return false;
            }
            messageKo = "게임 폴더를 확인했습니다.";
            return true;
        }

        /// <summary>
        /// Collects folders that may hold saves. When outAllowedRoots is given, it also appends
        /// every directory the entry may later access. The install folder is an allowed root and a
        /// scan root, but it is a candidate only if its name or files match a hint. Steam userdata
        /// remote folders for the app are candidates outright. With no hints, only those remote
        /// folders are returned, because ScanSaveRoot stops on an empty hint list.
        /// </summary>
        public static List<string> DiscoverSaveCandidates(string slug, string appId, string installDir, string steamRoot, string[] hints, List<string> outAllowedRoots)
        {
            List<string> candidates = new List<string>();
            HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            List<string> roots = new List<string>();
            HashSet<string> rootSeen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Seeding the set from the existing list keeps paths already in outAllowedRoots from
            // being appended twice.
            HashSet<string> allowedSeen = outAllowedRoots != null
                ? new HashSet<string>(outAllowedRoots, StringComparer.OrdinalIgnoreCase)
                : new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            if (DirectoryExistsSafely(installDir))
            {
                string normalized = NormalizePath(installDir);
                AddRoot(roots, rootSeen, normalized);
                if (outAllowedRoots != null) AddUniquePath(outAllowedRoots, allowedSeen, normalized);
            }

            // Per-user folders are searched for hints after the install folder; AddRoot drops any
            // that repeat it or each other.
            AddRoot(roots, rootSeen, Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData));
            AddRoot(roots, rootSeen, Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData));
            AddRoot(roots, rootSeen, Environment.GetFolderPath(Environment.SpecialFolder.Personal));
            AddRoot(roots, rootSeen, Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Saved Games"));
            AddRoot(roots, rootSeen, Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "AppData\\LocalLow"));

            // Each account folder under userdata is probed for <appId>\remote. An error listing
            // userdata skips all of them but leaves other results intact.
            if (!string.IsNullOrEmpty(steamRoot) && !string.IsNullOrEmpty(appId))
            {
                string userdata = Path.Combine(steamRoot, "userdata");
                try
                {
                    if (Directory.Exists(userdata))
                    {
                        string[] userDirs = Directory.GetDirectories(userdata);
                        for (int i = 0; i < userDirs.Length; i++)
                        {
                            string remote = Path.Combine(Path.Combine(userDirs[i], appId), "remote");
                            if (DirectoryExistsSafely(remote))
                            {
                                string normalized = NormalizePath(remote);
                                AddCandidate(candidates, seen, normalized);
                                if (outAllowedRoots != null) AddUniquePath(outAllowedRoots, allowedSeen, normalized);
                            }
                        }
                    }
                }
                catch
                {
                }
            }

            string[] safeHints = hints ?? new string[0];
            for (int r = 0; r < roots.Count; r++)
            {
                string root = roots[r];
                if (DirectoryExistsSafely(root)) ScanSaveRoot(root, safeHints, candidates, seen, 0);
            }

            // Every candidate also becomes an allowed root, so anything offered as a save location
            // is within the allowed set.
            if (outAllowedRoots != null)
            {
                for (int i = 0; i < candidates.Count; i++) AddUniquePath(outAllowedRoots, allowedSeen, candidates[i]);
            }
            return candidates;
        }

        /// <summary>
        /// Forwards with no per-slug manual folders, so among manual free games only the jinshu
        /// slug can get an entry, through the jinshu folder argument.
        /// </summary>
        public static SteamScanResult Scan(IList<GameTargetInfo> targets, string overrideSteamRootOrNull, string jinshuManualDirOrNull, int perLibraryTimeoutMs, long scanGeneration, Func<string, int> optionalDelaySimulatorMs)
        {
            return Scan(targets, overrideSteamRootOrNull, jinshuManualDirOrNull, null, perLibraryTimeoutMs, scanGeneration, optionalDelaySimulatorMs);
        }

        /// <summary>
        /// Runs the full scan; without a Steam root, only manual entries are produced. Threads run
        /// concurrently but are joined in order, each join waiting up to perLibraryTimeoutMs. The
        /// total wait is therefore bounded by about the timeout times the number of libraries.
        /// </summary>
        public static SteamScanResult Scan(IList<GameTargetInfo> targets, string overrideSteamRootOrNull, string jinshuManualDirOrNull, IDictionary<string, string> manualDirsOrNull, int perLibraryTimeoutMs, long scanGeneration, Func<string, int> optionalDelaySimulatorMs)
        {
            SteamScanResult result = new SteamScanResult();
            result.ScanGeneration = scanGeneration;
            result.SteamRoot = FindSteamRoot(overrideSteamRootOrNull);
            if (result.SteamRoot != null)
            {
                result.LibraryPaths = DiscoverLibraries(result.SteamRoot);
                // Zero or negative timeouts fall back to 1500 ms.
                if (perLibraryTimeoutMs <= 0) perLibraryTimeoutMs = 1500;
                List<LibraryWorkerState> workerStates = new List<LibraryWorkerState>();
                List<System.Threading.Thread> workers = new List<System.Threading.Thread>();

                for (int l = 0; l < result.LibraryPaths.Count; l++)
                {
                    string library = result.LibraryPaths[l];
                    LibraryWorkerState state = new LibraryWorkerState();
                    workerStates.Add(state);
                    // library and state are declared inside the loop body, so each thread captures
                    // its own pair rather than the last iteration's values.
                    System.Threading.Thread worker = new System.Threading.Thread(delegate()
                    {
                        LibraryScanData data = new LibraryScanData();
                        try
                        {
                            // The optional callback returns a per-library delay in milliseconds,
                            // slept before scanning; zero or negative values skip the sleep.
                            if (optionalDelaySimulatorMs != null)
                            {
                                int delay = optionalDelaySimulatorMs(library);
                                if (delay > 0) System.Threading.Thread.Sleep(delay);
                            }
                            // An exception from ScanLibrary is swallowed, and the entries added
                            // before it are still published.
                            ScanLibrary(library, result.SteamRoot, targets, data);
                        }
                        catch
                        {
                        }
                        // Publishing under the state's lock pairs with the lock the joining thread
                        // takes before reading Data.
                        lock (state)
                        {
                            state.Data = data;
                            state.Finished = true;
                        }
                    });
                    // Background threads do not keep the process alive, which matters for workers
                    // abandoned after a timeout.
                    worker.IsBackground = true;
                    workers.Add(worker);
                    worker.Start();
                }

                for (int i = 0; i < workers.Count; i++)
                {
                    // workers and LibraryPaths share indexes because exactly one thread is started
                    // per library. A thread still running after its wait is listed as delayed, and
                    // its results are never read, even if it finishes later.
                    bool finished = workers[i].Join(perLibraryTimeoutMs);
                    if (!finished)
                    {
                        result.DelayedLibraries.Add(result.LibraryPaths[i]);
                        continue;
                    }
                    lock (workerStates[i])
                    {
                        if (workerStates[i].Data != null) result.Entries.AddRange(workerStates[i].Data.Entries);
                    }
                }
            }

            // Manual entries are added last so they can replace any Steam-derived entry with the
            // same slug.
            AddManualEntries(result, targets, jinshuManualDirOrNull, manualDirsOrNull, result.SteamRoot);
            return result;
        }

        /// <summary>
        /// Result slot shared between one worker thread and the joining thread, guarded by locking
        /// the instance itself.
        /// </summary>
        private sealed class LibraryWorkerState
        {
            public bool Finished;
            public LibraryScanData Data;
        }

        private sealed class LibraryScanData
        {
            public readonly List<ScannedGameEntry> Entries = new List<ScannedGameEntry>();
        }

        /// <summary>
        /// Reads every appmanifest_*.acf in the library's steamapps folder. It adds one entry per
        /// matching target whose status is not NotInstalled and whose steamapps\common folder
        /// exists. A manifest that fails to parse, or lacks an appid or a numeric StateFlags, is
        /// skipped without affecting the others.
        /// </summary>
        private static void ScanLibrary(string library, string steamRoot, IList<GameTargetInfo> targets, LibraryScanData data)
        {
            string steamapps = Path.Combine(library, "steamapps");
            if (!DirectoryExistsSafely(steamapps)) return;

            string[] manifests;
            try
            {
                manifests = Directory.GetFiles(steamapps, "appmanifest_*.acf", SearchOption.TopDirectoryOnly);
            }
            catch
            {
                return;
            }

            for (int i = 0; i < manifests.Length; i++)
            {
                try
                {
                    VdfNode root = VdfParser.ParseFile(manifests[i]);
                    if (root == null) continue;
                    VdfNode app = root.GetObject("AppState");
                    // Manifests whose keys are not wrapped in an AppState object are read from the
                    // root node directly.
                    if (app == null) app = root;

                    string appId = app.GetStringOrEmpty("appid");
                    string installFolder = app.GetStringOrEmpty("installdir");
                    string stateFlagsText = app.GetStringOrEmpty("StateFlags");
                    int flags;
                    if (string.IsNullOrEmpty(appId) || !int.TryParse(stateFlagsText, out flags)) continue;

                    GameInstallStatus status = EvaluateStateFlags(flags);
                    if (status == GameInstallStatus.NotInstalled) continue;

                    string installDir = Path.Combine(Path.Combine(steamapps, "common"), installFolder);
                    if (!DirectoryExistsSafely(installDir)) continue;

                    // Several targets may share an app id; each one not flagged as a manual free
                    // game gets its own entry.
                    List<GameTargetInfo> matched = FindTargetsByAppId(targets, appId);
                    for (int m = 0; m < matched.Count; m++)
                    {
                        GameTargetInfo target = matched[m];
                        if (target.IsManualFreeGame) continue;
                        GameInstallStatus entryStatus = status;
                        // For the 14books target, an Installed status is rechecked against the
                        // base folder. If it is still Installed, the status text is replaced by
                        // one that says whether a mod was detected, the error reason is cleared,
                        // and the install folder's Mod directory is added to the allowed roots.
                        if (string.Equals(target.Slug, "ho-tu-lo-shu-14books", StringComparison.OrdinalIgnoreCase) &&
                            entryStatus == GameInstallStatus.Installed)
                        {
                            entryStatus = CheckWorkshop14Books(library, installDir);
                        }
                        ScannedGameEntry entry = CreateEntry(target, entryStatus, installDir, library, steamRoot);
                        if (string.Equals(target.Slug, "ho-tu-lo-shu-14books", StringComparison.OrdinalIgnoreCase) &&
                            entry.Status == GameInstallStatus.Installed)
                        {
                            bool modInstalled = Detect14BooksModInstalled(library, installDir);
                            entry.StatusTextKo = modInstalled ? "설치됨 (모드 감지)" : "설치됨 (하락군협전 본편 기준)";
                            entry.ErrorReasonKo = string.Empty;
                            string modDir = Path.Combine(installDir, "Mod");
                            if (DirectoryExistsSafely(modDir))
                            {
                                if (entry.AllowedRoots == null) entry.AllowedRoots = new List<string>();
                                // List.Contains compares ordinally and case-sensitively, unlike
                                // the case-insensitive sets used elsewhere in this class.
                                if (!entry.AllowedRoots.Contains(modDir)) entry.AllowedRoots.Add(modDir);
                            }
                        }
                        data.Entries.Add(entry);
                    }
                }
                catch
                {
                    continue;
                }
            }
        }

        /// <summary>
        /// Builds entries for manual free games from user-chosen folders. The per-slug dictionary
        /// is consulted first, and the jinshu slug falls back to jinshuDir when the dictionary
        /// gives no non-empty value. Targets left without a folder get no entry.
        /// </summary>
        private static void AddManualEntries(SteamScanResult result, IList<GameTargetInfo> targets, string jinshuDir, IDictionary<string, string> manualDirs, string steamRoot)
        {
            if (targets == null) return;
            for (int i = 0; i < targets.Count; i++)
            {
                GameTargetInfo target = targets[i];
                if (target == null || !target.IsManualFreeGame) continue;
                string manualDir = null;
                if (manualDirs != null && !string.IsNullOrEmpty(target.Slug) && manualDirs.ContainsKey(target.Slug))
                    manualDir = manualDirs[target.Slug];
                if (string.IsNullOrEmpty(manualDir) && string.Equals(target.Slug, "jinshu-qunxiazhuan", StringComparison.OrdinalIgnoreCase))
                    manualDir = jinshuDir;
                if (string.IsNullOrEmpty(manualDir)) continue;

                bool verified;
                string reason;
                // The jinshu folder must pass the executable and data checks; any other manual
                // folder only has to exist.
                if (string.Equals(target.Slug, "jinshu-qunxiazhuan", StringComparison.OrdinalIgnoreCase))
                    verified = VerifyJinshuDirectory(manualDir, out reason);
                else
                {
                    verified = DirectoryExistsSafely(manualDir);
                    reason = verified ? string.Empty : "연결한 게임 폴더를 찾을 수 없습니다.";
                }
                string normalized;
                // A folder that cannot be resolved as an existing directory is recorded exactly as
                // given.
                string normalizedDir = TryNormalizeExistingDirectory(manualDir, out normalized) ? normalized : manualDir;
                // The manual folder doubles as the library path. A failed check yields
                // MissingDlcOrBase, and the check's reason is stored as the error reason.
                ScannedGameEntry entry = CreateEntry(target,
                    verified ? GameInstallStatus.Installed : GameInstallStatus.MissingDlcOrBase,
                    normalizedDir,
                    normalizedDir,
                    steamRoot);
                if (!verified) entry.ErrorReasonKo = reason;
                // Every earlier entry with this slug, Steam-derived or manual, is removed first,
                // so each manual slug ends with exactly one entry.
                RemoveEntriesForTarget(result.Entries, target);
                result.Entries.Add(entry);
            }
        }

        /// <summary>
        /// Copies the target's identity onto a new entry, sets the Korean status text and, for two
        /// statuses, a default error reason, then discovers save candidates. AllowedRoots is passed
        /// as the new entry holds it; if it is null, no allowed roots are collected here.
        /// </summary>
        private static ScannedGameEntry CreateEntry(GameTargetInfo target, GameInstallStatus status, string installDir, string library, string steamRoot)
        {
            ScannedGameEntry entry = new ScannedGameEntry();
            entry.Slug = target.Slug;
            entry.TitleKo = target.TitleKo;
            entry.AppId = target.AppId;
            entry.WorkshopId = target.WorkshopId;
            entry.IsManualFreeGame = target.IsManualFreeGame;
            entry.Status = status;
            entry.StatusTextKo = GetStatusText(status);
            entry.InstallDir = installDir;
            entry.LibraryPath = library;
            if (status == GameInstallStatus.MissingWorkshopItem) entry.ErrorReasonKo = "필요한 창작마당 자료를 찾을 수 없습니다.";
            if (status == GameInstallStatus.UpdateRequired) entry.ErrorReasonKo = "게임 업데이트가 필요합니다.";
            entry.SaveCandidates = DiscoverSaveCandidates(target.Slug, target.AppId, installDir, steamRoot, target.SaveHints, entry.AllowedRoots);
            return entry;
        }

        /// <summary>
        /// NotInstalled and any status not listed fall through to the default text.
        /// </summary>
        internal static string GetStatusText(GameInstallStatus status)
        {
            switch (status)
            {
                case GameInstallStatus.Installed: return "설치됨";
                case GameInstallStatus.UpdateRequired: return "업데이트 필요";
                case GameInstallStatus.MissingWorkshopItem: return "창작마당 자료 없음";
                case GameInstallStatus.MissingDlcOrBase: return "게임 자료 확인 필요";
                case GameInstallStatus.VerificationDelayed: return "확인 지연";
                default: return "설치되지 않음";
            }
        }

        /// <summary>
        /// App ids compare case-insensitively; a null target list or an empty id yields an empty
        /// list, and null targets are skipped.
        /// </summary>
        private static List<GameTargetInfo> FindTargetsByAppId(IList<GameTargetInfo> targets, string appId)
        {
            List<GameTargetInfo> matches = new List<GameTargetInfo>();
            if (targets == null || string.IsNullOrEmpty(appId)) return matches;
            for (int i = 0; i < targets.Count; i++)
            {
                GameTargetInfo target = targets[i];
                if (target != null && string.Equals(target.AppId, appId, StringComparison.OrdinalIgnoreCase)) matches.Add(target);
            }
            return matches;
        }

        /// <summary>
        /// Iterates backwards so that RemoveAt does not shift items not yet visited.
        /// </summary>
        private static void RemoveEntriesForTarget(List<ScannedGameEntry> entries, GameTargetInfo target)
        {
            for (int i = entries.Count - 1; i >= 0; i--)
            {
                if (string.Equals(entries[i].Slug, target.Slug, StringComparison.OrdinalIgnoreCase)) entries.RemoveAt(i);
            }
        }

        /// <summary>
        /// Any hive name other than "HKCU" opens HKEY_LOCAL_MACHINE. A missing key, a missing value
        /// or an access error returns null, and non-string values go through Convert.ToString. Both
        /// keys are disposed on every path.
        /// </summary>
        private static string ReadRegistryPath(string hiveName, string subKey, string valueName, RegistryView view)
        {
            RegistryKey baseKey = null;
            RegistryKey key = null;
            try
            {
                RegistryHive hive = hiveName == "HKCU" ? RegistryHive.CurrentUser : RegistryHive.LocalMachine;
                baseKey = RegistryKey.OpenBaseKey(hive, view);
                key = baseKey.OpenSubKey(subKey, false);
                if (key == null) return null;
                object value = key.GetValue(valueName);
                return value == null ? null : Convert.ToString(value);
            }
            catch
            {
                return null;
            }
            finally
            {
                if (key != null) key.Dispose();
                if (baseKey != null) baseKey.Dispose();
            }
        }

        /// <summary>
        /// Expands environment variables such as %USERPROFILE% before testing existence. It returns
        /// false, leaving normalized null, for a null, empty, missing or invalid path.
        /// </summary>
        private static bool TryNormalizeExistingDirectory(string path, out string normalized)
        {
            normalized = null;
            if (string.IsNullOrEmpty(path)) return false;
            try
            {
                string expanded = Environment.ExpandEnvironmentVariables(path);
                if (!Directory.Exists(expanded)) return false;
                normalized = NormalizePath(expanded);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Resolves to a full path and trims trailing separators without touching the root:
        /// "C:\Games\" becomes "C:\Games", while "C:\" stays as is. Relative input resolves against
        /// the current directory.
        /// </summary>
        internal static string NormalizePath(string path)
        {
            string full = Path.GetFullPath(path);
            string root = Path.GetPathRoot(full);
            while (full.Length > root.Length && (full[full.Length - 1] == Path.DirectorySeparatorChar || full[full.Length - 1] == Path.AltDirectorySeparatorChar))
                full = full.Substring(0, full.Length - 1);
            return full;
        }

        /// <summary>
        /// Expands, normalizes and appends the path only if the case-insensitive set has not seen
        /// it; a path that fails to normalize is skipped silently.
        /// </summary>
        private static void AddUniquePath(List<string> paths, HashSet<string> seen, string path)
        {
            if (string.IsNullOrEmpty(path)) return;
            try
            {
                string normalized = NormalizePath(Environment.ExpandEnvironmentVariables(path));
                if (seen.Add(normalized)) paths.Add(normalized);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Applies the same expand, normalize and deduplicate steps as AddUniquePath to the list of
        /// folders searched for hints.
        /// </summary>
        private static void AddRoot(List<string> roots, HashSet<string> seen, string path)
        {
            if (string.IsNullOrEmpty(path)) return;
            try
            {
                string normalized = NormalizePath(Environment.ExpandEnvironmentVariables(path));
                if (seen.Add(normalized)) roots.Add(normalized);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Null, empty, missing or inaccessible paths all read as false.
        /// </summary>
        private static bool DirectoryExistsSafely(string path)
        {
            try { return !string.IsNullOrEmpty(path) && Directory.Exists(path); }
            catch { return false; }
        }

        private static bool FileExistsSafely(string path)
        {
            try { return !string.IsNullOrEmpty(path) && File.Exists(path); }
            catch { return false; }
        }

        /// <summary>
        /// True when the folder contains a file at any depth. If the recursive listing throws, for
        /// example on an unreadable subfolder, it retries with top-level files only.
        /// </summary>
        private static bool DirectoryHasFileSafely(string path)
        {
            try
            {
                return Directory.Exists(path) && Directory.GetFiles(path, "*", SearchOption.AllDirectories).Length > 0;
            }
            catch
            {
                try
                {
                    return Directory.Exists(path) && Directory.GetFiles(path, "*", SearchOption.TopDirectoryOnly).Length > 0;
                }
                catch
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// Accepts only positive integer keys: "1" passes, while "0", "-1" and "path" do not.
        /// </summary>
        private static bool IsLegacyLibraryIndex(string key)
        {
            int id;
            return int.TryParse(key, out id) && id > 0;
        }

        private static bool HasChild(VdfNode node, string key)
        {
            if (node == null) return false;
            if (node.GetObject(key) != null) return true;
            foreach (KeyValuePair<string, VdfNode> kv in GetChildren(node))
            {
                if (string.Equals(kv.Key, key, StringComparison.OrdinalIgnoreCase)) return true;
            }
            return false;
        }

        /// <summary>
        /// Copies the children into a new list; a null node or null Children gives an empty list.
        /// </summary>
        private static List<KeyValuePair<string, VdfNode>> GetChildren(VdfNode node)
        {
            List<KeyValuePair<string, VdfNode>> children = new List<KeyValuePair<string, VdfNode>>();
            if (node == null || node.Children == null) return children;
            foreach (KeyValuePair<string, VdfNode> kv in node.Children) children.Add(kv);
            return children;
        }

        /// <summary>
        /// Searches below a scan root for hint matches. A folder becomes a candidate when its own
        /// name contains a hint, or, at depths 0 and 1, when one of its top-level file names does.
        /// Child names are tested before recursing, so names are matched down to grandchildren
        /// while file names only down to children. For example, root Documents with hint "Qunxia"
        /// adds Documents\My Games\Qunxia52.
        /// </summary>
        private static void ScanSaveRoot(string root, string[] hints, List<string> candidates, HashSet<string> candidateSet, int depth)
        {
            // An empty hint list ends the search at once, and a call at depth 2 returns before
            // doing any work.
            if (hints == null || hints.Length == 0 || depth > 1 || !DirectoryExistsSafely(root)) return;

            bool rootMatches = MatchesHints(Path.GetFileName(root), hints);
            if (!rootMatches && HasFilesSafely(root)) rootMatches = MatchesHintInFiles(root, hints);
            if (rootMatches) AddCandidate(candidates, candidateSet, root);

            string[] directories;
            try { directories = Directory.GetDirectories(root); }
            catch { return; }

            for (int i = 0; i < directories.Length; i++)
            {
                string directory = directories[i];
                if (MatchesHints(Path.GetFileName(directory), hints)) AddCandidate(candidates, candidateSet, directory);
                ScanSaveRoot(directory, hints, candidates, candidateSet, depth + 1);
            }
        }

        /// <summary>
        /// Case-insensitive substring match. Empty hints are skipped, so a list holding only empty
        /// strings matches nothing.
        /// </summary>
        private static bool MatchesHints(string value, string[] hints)
        {
            if (string.IsNullOrEmpty(value) || hints == null || hints.Length == 0) return false;
            for (int i = 0; i < hints.Length; i++)
            {
                if (string.IsNullOrEmpty(hints[i])) continue;
                if (value.IndexOf(hints[i], StringComparison.OrdinalIgnoreCase) >= 0) return true;
            }
            return false;
        }

        /// <summary>
        /// Errors while listing files count as no match.
        /// </summary>
        private static bool MatchesHintInFiles(string directory, string[] hints)
        {
            try
            {
                string[] files = Directory.GetFiles(directory, "*", SearchOption.TopDirectoryOnly);
                for (int i = 0; i < files.Length; i++)
                {
                    if (MatchesHints(Path.GetFileName(files[i]), hints)) return true;
                }
            }
            catch
            {
            }
            return false;
        }

        private static bool HasFilesSafely(string directory)
        {
            try { return Directory.GetFiles(directory, "*", SearchOption.TopDirectoryOnly).Length > 0; }
            catch { return false; }
        }

        /// <summary>
        /// Candidates are normalized and deduplicated case-insensitively; a path that fails to
        /// normalize is dropped.
        /// </summary>
        private static void AddCandidate(List<string> candidates, HashSet<string> seen, string path)
        {
            try
            {
                string normalized = NormalizePath(path);
                if (seen.Add(normalized)) candidates.Add(normalized);
            }
            catch
            {
            }
        }
    }
}

/*
 * Hosts one embedded WebView2 browser that switches between a hub page and per-game editor pages,
 * and serves their content from memory by intercepting requests rather than loading it from the
 * network. OpenHub and OpenEditor record the mode, the editor context and a one-shot navigation
 * permit, then start a navigation. OnNavigationStarting lets only that expected navigation
 * through, and OnWebResourceRequested answers every intercepted request with hub HTML, cached game
 * art, themed editor HTML, a REST reply from BridgeAdapters or a 404. InitializeAsync must
 * complete before anything can navigate. Theme state flows in through SetTheme and back from the
 * page through theme-sync web messages.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Security;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace RennoVio
{
    /// <summary>
    /// Owns the WebView2 control and all of its event handlers, and keeps the state of the hub and
    /// editor modes. Every public navigation or messaging method is a no-op or an error report
    /// until InitializeAsync has created CoreWebView2.
    /// </summary>
    public sealed class UnifiedWebHost : IDisposable
    {
        /// <summary>
        /// Used only to look for a bundled WebView2Runtime folder when the environment is created.
        /// </summary>
        private readonly string _baseDir;
        private string _hubHtml;
        /// <summary>
        /// Root under which appcache\librarycache is searched for art; while it is null or empty
        /// every /art/ request gets a 404.
        /// </summary>
        private string _steamRoot;
        /// <summary>
        /// CSS injected into editor HTML as a single style tag; SetEditorSkinCss stores an empty
        /// string instead of null.
        /// </summary>
        private string _editorSkinCss;
        private Action<string> _onThemeChangedFromEditor;
        /// <summary>
        /// Passed to WebView2 as the user data folder, so the browser profile lives under the
        /// per-user local application data directory.
        /// </summary>
        private readonly string _userDataFolder;
        private readonly WebView2 _webView;
        
        private CoreWebView2Environment _environment;
        /// <summary>
        /// Invoked with a null argument on every lookup; a non-null result takes priority over
        /// _editorContext.
        /// </summary>
        private Func<string, EditorSessionContext> _getActiveContext;
        private Action<string> _onHubCommandJson;
        private Action<string> _onErrorKo;
        /// <summary>
        /// Context set by OpenEditor and cleared by OpenHub or by a failed editor navigation;
        /// GetContext uses it as the fallback.
        /// </summary>
        private EditorSessionContext _editorContext;
        /// <summary>
        /// Markup given to OpenEditor; it is served at the editor origin root for virtual and REST
        /// contexts after theme injection.
        /// </summary>
        private string _verifiedEditorHtml;
        /// <summary>
        /// Holds "Hub" or "Editor" in the shown code; a null value is read as "Hub" by
        /// GetActiveMode.
        /// </summary>
        private string _mode;
        private bool _disposed;

        /// <summary>
        /// Raised after every completed navigation with the success flag and the current source
        /// URL, or an empty string when the core is gone.
        /// </summary>
        public event Action<bool, string> NavigationFinished;

        private Action _onEditorNavFailed;
        /// <summary>
        /// One-shot permit set by OpenHub; the first matching NavigationStarting in hub mode
        /// consumes it, so later hub navigations are cancelled.
        /// </summary>
        private bool _hubNavigationPending;
        /// <summary>
        /// One-shot permit set by OpenEditor and consumed by the first accepted editor navigation.
        /// </summary>
        private bool _editorNavigationPending;
        /// <summary>
        /// Always "light" or "dark": SetTheme normalizes its input and the message handler only
        /// stores one of those two values.
        /// </summary>
        private string _currentTheme = "dark";
        /// <summary>
        /// Read only inside ConfigureSecurity, so a value set after InitializeAsync has run has no
        /// effect on the current instance.
        /// </summary>
        private static bool _allowDevTools;

        /// <summary>
        /// Builds the control and paths only; the browser core is not created until
        /// InitializeAsync.
        /// </summary>
        public UnifiedWebHost(string baseDir, string hubHtml)
        {
            _baseDir = baseDir;
            _hubHtml = hubHtml;
            // For example, the data folder resolves to LocalApplicationData\RennoVio\WebView2Data
            // under the current user's profile.
            _userDataFolder = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "RennoVio",
                "WebView2Data");
            _webView = new WebView2();
        }

        public WebView2 WebView
        {
            get { return _webView; }
        }

        public static bool AllowDevTools
        {
            get { return _allowDevTools; }
            set { _allowDevTools = value; }
        }

        /// <summary>
        /// Returns the bundled runtime folder only when it exists and contains msedgewebview2.exe;
        /// otherwise it returns null, and CreateAsync then uses an installed runtime.
        /// </summary>
        public static string ResolveWebView2FixedRuntimeFolder(string baseDir)
        {
            if (string.IsNullOrEmpty(baseDir))
            {
                return null;
            }

            string runtimeFolder = Path.Combine(baseDir, "WebView2Runtime");
            if (Directory.Exists(runtimeFolder) &&
                File.Exists(Path.Combine(runtimeFolder, "msedgewebview2.exe")))
            {
                return runtimeFolder;
            }

            return null;
        }

        /// <summary>
        /// Convenience overload that passes no callback for failed editor navigations.
        /// </summary>
        public Task InitializeAsync(
            Control parentControl,
            Func<string, EditorSessionContext> getActiveContext,
            Action<string> onHubCommandJson,
            Action<string> onErrorKo)
        {
            return InitializeAsync(parentControl, getActiveContext, onHubCommandJson, onErrorKo, null);
        }

        /// <summary>
        /// Order matters: the environment is created first, then the control is docked into the
        /// parent, then the core is awaited, and only then are settings, events and request filters
        /// applied, because those steps need CoreWebView2. The same message is reported through
        /// onErrorKo for any exception, and CoreWebView2 then stays null, which makes later
        /// navigation and messaging calls no-ops.
        /// </summary>
        public async Task InitializeAsync(
            Control parentControl,
            Func<string, EditorSessionContext> getActiveContext,
            Action<string> onHubCommandJson,
            Action<string> onErrorKo,
            Action onEditorNavFailed)
        {
            // Checked before any state is stored, so a null parent leaves the callbacks untouched.
            if (parentControl == null)
            {
                throw new ArgumentNullException("parentControl");
            }

            _getActiveContext = getActiveContext;
            _onHubCommandJson = onHubCommandJson;
            _onErrorKo = onErrorKo;
            _onEditorNavFailed = onEditorNavFailed;
            
            try
            {
                string runtimeFolder = ResolveWebView2FixedRuntimeFolder(_baseDir);
                // ConfigureAwait(true) resumes on the UI thread, which the following control and
                // CoreWebView2 calls require.
                _environment = await CoreWebView2Environment.CreateAsync(runtimeFolder, _userDataFolder, null).ConfigureAwait(true);

                _webView.Dock = DockStyle.Fill;
                parentControl.Controls.Add(_webView);
                await _webView.EnsureCoreWebView2Async(_environment).ConfigureAwait(true);
                
                ConfigureSecurity();
                RegisterEvents();
                RegisterResourceFilters();
            }
            catch (Exception)
            {
                if (_onErrorKo != null)
                {
                    _onErrorKo("WebView2 고정 런타임을 찾을 수 없습니다. 인터넷 연결 없이 사용하려면 프로그램 폴더에 .\\WebView2Runtime\\ 폴더를 배치하고 다시 실행해 주세요.");
                }
            }
        }

        /// <summary>
        /// Turns off default context menus, the status bar, host objects and built-in error pages,
        /// and enables dev tools only when the static flag allows it.
        /// </summary>
        private void ConfigureSecurity()
        {
            CoreWebView2Settings settings = _webView.CoreWebView2.Settings;
            settings.AreDefaultContextMenusEnabled = false;
            settings.AreDevToolsEnabled = _allowDevTools;
            settings.IsStatusBarEnabled = false;
            settings.AreHostObjectsAllowed = false;
            settings.IsBuiltInErrorPageEnabled = false;
        }

        /// <summary>
        /// Attaches all six handlers to the core; each one checks the current mode itself rather
        /// than relying on the order of registration.
        /// </summary>
        private void RegisterEvents()
        {
            _webView.CoreWebView2.NavigationStarting += OnNavigationStarting;
            _webView.CoreWebView2.NavigationCompleted += OnNavigationCompleted;
            _webView.CoreWebView2.NewWindowRequested += OnNewWindowRequested;
            _webView.CoreWebView2.DownloadStarting += OnDownloadStarting;
            _webView.CoreWebView2.WebResourceRequested += OnWebResourceRequested;
            _webView.CoreWebView2.WebMessageReceived += OnWebMessageReceived;
        }

        /// <summary>
        /// The mode is captured before NavigationFinished runs, so the fallback below uses the
        /// state at completion even if a handler changes it.
        /// </summary>
        private void OnNavigationCompleted(object sender, CoreWebView2NavigationCompletedEventArgs e)
        {
            string mode = GetActiveMode();

            Action<bool, string> handler = NavigationFinished;
            if (handler != null)
            {
                handler(e.IsSuccess, (_webView.CoreWebView2 == null) ? string.Empty : (_webView.CoreWebView2.Source ?? string.Empty));
            }

            // Cancelled navigations are skipped here, so only genuine failures trigger the
            // fallback to the hub.
            if (!e.IsSuccess && e.WebErrorStatus != CoreWebView2WebErrorStatus.OperationCanceled)
            {
                // A failed editor load drops the context, re-opens the hub with the stored hub
                // HTML, then notifies the caller and reports the error, in that order.
                if (string.Equals(mode, "Editor", StringComparison.OrdinalIgnoreCase))
                {
                    _editorContext = null;
                    _mode = "Hub";
                    
                    OpenHub(_hubHtml);

                    if (_onEditorNavFailed != null)
                    {
                        _onEditorNavFailed();
                    }

                    if (_onErrorKo != null)
                    {
                        _onErrorKo("에디터 화면을 여는 데 실패했습니다.");
                    }
                }
            }
        }

        private void RegisterResourceFilters()
        {
            _webView.CoreWebView2.AddWebResourceRequestedFilter(
                "https://*.local/*",
                CoreWebView2WebResourceContext.All);

            _webView.CoreWebView2.AddWebResourceRequestedFilter(
                "http://127.0.0.1/*",
                CoreWebView2WebResourceContext.All);
        }

        private void OnNavigationStarting(object sender, CoreWebView2NavigationStartingEventArgs e)
        {
            Uri uri;
            string mode = GetActiveMode();
            
            // Relative or unparseable URIs are always cancelled before the mode is examined.
            if (!Uri.TryCreate(e.Uri, UriKind.Absolute, out uri))
            {
                e.Cancel = true;
                return;
            }

            if (string.Equals(mode, "Hub", StringComparison.OrdinalIgnoreCase))
            {
                // about:blank is accepted in hub mode only while the hub permit is outstanding,
                // and it consumes that permit.
                if (string.Equals(e.Uri, "about:blank", StringComparison.OrdinalIgnoreCase) && _hubNavigationPending)
                {
                    _hubNavigationPending = false;
                    return;
                }

                if (IsExactRoot(e.Uri, "https://hub.local/") && _hubNavigationPending)
                {
                    _hubNavigationPending = false;
                    return;
                }

                e.Cancel = true;
                return;
            }

            if (string.Equals(mode, "Editor", StringComparison.OrdinalIgnoreCase))
            {
                // Without a context or an outstanding permit, every editor navigation is
                // cancelled, including links the page itself follows.
                if (_editorContext == null || !_editorNavigationPending)
                {
                    e.Cancel = true;
                    return;
                }

                // about:blank and data:text/html are the URIs accepted for NavigateToString
                // content, and only when the context is of the navigate-to-string kind.
                if (string.Equals(e.Uri, "about:blank", StringComparison.OrdinalIgnoreCase) || e.Uri.StartsWith("data:text/html", StringComparison.OrdinalIgnoreCase))
                {
                    if (IsNavigateToString(_editorContext))
                    {
                        _editorNavigationPending = false;
                        return;
                    }
                }

                // Virtual and REST editors may only load the exact root of their spec origin.
                if (IsExactRoot(e.Uri, _editorContext.Spec.Origin))
                {
                    _editorNavigationPending = false;
                    return;
                }

                e.Cancel = true;
                return;
            }

            // Any other mode value cancels the navigation.
            e.Cancel = true;
        }

        private void OnNewWindowRequested(object sender, CoreWebView2NewWindowRequestedEventArgs e)
        {
            // Marking the request handled without supplying a new window means no popup is opened.
            e.Handled = true;
        }

        private void OnDownloadStarting(object sender, CoreWebView2DownloadStartingEventArgs e)
        {
            e.Cancel = true;
        }

        /// <summary>
        /// Checks run in a fixed order: hub root, hub art, editor origin root, loopback REST, and
        /// finally 404. Every intercepted request therefore receives a response from this method.
        /// </summary>
        private void OnWebResourceRequested(object sender, CoreWebView2WebResourceRequestedEventArgs e)
        {
            Uri uri;
            if (!Uri.TryCreate(e.Request.Uri, UriKind.Absolute, out uri))
            {
                e.Response = CreateResponse(400, "Bad Request", "text/plain; charset=utf-8", string.Empty);
                return;
            }

            string mode = GetActiveMode();
            EditorSessionContext ctx = GetContext();

            // The hub page is served only in hub mode; in editor mode the same URL falls through
            // to a later branch or to 404.
            if (IsExactRoot(e.Request.Uri, "https://hub.local/") && string.Equals(mode, "Hub", StringComparison.OrdinalIgnoreCase))
            {
                e.Response = CreateResponse(200, "OK", "text/html; charset=utf-8", _hubHtml ?? string.Empty);
                return;
            }

            if (string.Equals(mode, "Hub", StringComparison.OrdinalIgnoreCase) &&
                string.Equals(e.Request.Method, "GET", StringComparison.OrdinalIgnoreCase) &&
                string.Equals(uri.Scheme, "https", StringComparison.OrdinalIgnoreCase) &&
                string.Equals(uri.Host, "hub.local", StringComparison.OrdinalIgnoreCase) &&
                uri.AbsolutePath.StartsWith("/art/", StringComparison.OrdinalIgnoreCase))
            {
                byte[] artBytes;
                string artMime;
                string artHeaders;
                if (TryHandleSteamArt(mode, uri, out artBytes, out artMime, out artHeaders))
                {
                    e.Response = CreateBinaryResponse(200, "OK", artHeaders, artBytes);
                    return;
                }
                e.Response = CreateResponse(404, "Not Found", "text/plain; charset=utf-8", string.Empty);
                return;
            }

            // Because IsExactRoot requires path "/", this branch only serves the root document of
            // a virtual or REST editor.
            if (ctx != null && string.Equals(mode, "Editor", StringComparison.OrdinalIgnoreCase) &&
                IsExactRoot(e.Request.Uri, ctx.Spec.Origin) &&
                IsVirtualOrRest(ctx))
            {
                if (IsRestContext(ctx))
                {
                    HandleRestRequest(e, ctx);
                    return;
                }

                // Theme and skin are injected per request, so a reload picks up the current
                // _currentTheme and _editorSkinCss.
                string html = _verifiedEditorHtml ?? string.Empty;
                html = InjectThemePreloadAndObserver(html, _currentTheme, ctx.Spec.Slug, _editorSkinCss);
                e.Response = CreateResponse(200, "OK", "text/html; charset=utf-8", html);
                return;
            }

            // In REST mode every loopback http request, whatever its path, goes to
            // HandleRestRequest; for a non-loopback origin, paths other than the root end in the
            // final 404.
            if (uri.Scheme == "http" &&
                string.Equals(uri.Host, "127.0.0.1", StringComparison.OrdinalIgnoreCase) &&
                ctx != null &&
                string.Equals(mode, "Editor", StringComparison.OrdinalIgnoreCase) &&
                IsRestContext(ctx))
            {
                HandleRestRequest(e, ctx);
                return;
            }

            e.Response = CreateResponse(404, "Not Found", "text/plain; charset=utf-8", string.Empty);
        }

        /// <summary>
        /// Serves the editor root with its session token at GET "/", forwards GET and POST under
        /// /api/ to BridgeAdapters, and answers everything else with a 404 JSON body. A null method
        /// becomes an empty string, so it only matches the final 404.
        /// </summary>
        private void HandleRestRequest(CoreWebView2WebResourceRequestedEventArgs e, EditorSessionContext ctx)
        {
            string method = (e.Request.Method == null) ? string.Empty : e.Request.Method.ToUpperInvariant();
            Uri uri;

            if (!Uri.TryCreate(e.Request.Uri, UriKind.Absolute, out uri))
            {
                e.Response = CreateResponse(400, "Bad Request", "application/json; charset=utf-8", "{}");
                return;
            }

            string path = uri.AbsolutePath;

            if (method == "GET" && path == "/")
            {
                string currentHtml = _verifiedEditorHtml ?? string.Empty;
                currentHtml = InjectThemePreloadAndObserver(currentHtml, _currentTheme, ctx.Spec.Slug, _editorSkinCss);

                // Rewrites a Content-Security-Policy directive connect-src 'none' (single or
                // double quotes, any case) to connect-src 'self', so the page can call its own
                // origin; policies written in any other form are left alone.
                currentHtml = Regex.Replace(
                    currentHtml,
                    "connect-src\\s+['\"]none['\"]",
                    "connect-src 'self'",
                    RegexOptions.IgnoreCase);

                // The token is XML-escaped with SecurityElement.Escape and placed in a meta tag
                // inserted immediately before the first </head>.
                string tokenMeta = "<meta name=\"" + ctx.Spec.TokenMetaName + "\" content=\"" + SecurityElement.Escape(ctx.SessionToken) + "\">";
                int headIdx = currentHtml.IndexOf("</head>", StringComparison.OrdinalIgnoreCase);
                if (headIdx >= 0)
                {
                    currentHtml = currentHtml.Insert(headIdx, tokenMeta);
                }
                else
                {
                    // Without a closing head tag, the token is appended at the end as a script
                    // global instead, JSON-escaped by JsonString.
                    currentHtml = currentHtml + "<script>window.__FENROLIO_SESSION_TOKEN__=" + JsonString(ctx.SessionToken) + ";</script>";
                }

                e.Response = CreateResponse(200, "OK", "text/html; charset=utf-8", currentHtml);
                return;
            }

            if (method == "GET" || method == "POST")
            {
                if (path.StartsWith("/api/", StringComparison.OrdinalIgnoreCase))
                {
                    // A missing header or a failure while reading it leaves the token empty;
                    // BridgeAdapters receives it either way.
                    string token = string.Empty;
                    try
                    {
                        if (e.Request.Headers.Contains(ctx.Spec.TokenHeader))
                        {
                            token = e.Request.Headers.GetHeader(ctx.Spec.TokenHeader);
                        }
                    }
                    catch (Exception)
                    {
                        token = string.Empty;
                    }

                    // The body is read for GET requests as well; with no content it is an empty
                    // string.
                    string body = ReadRequestBody(e.Request);
                    int statusCode;
                    string responseBody;

                    try
                    {
                        // Exceptions are mapped to JSON errors: UnauthorizedAccessException to
                        // 403, ArgumentException and its subclasses to 400, and anything else to
                        // 500.
                        responseBody = BridgeAdapters.HandleRestRequest(ctx, method, path, token, body, out statusCode);
                    }
                    catch (UnauthorizedAccessException)
                    {
                        responseBody = "{\"error\":\"forbidden\"}";
                        statusCode = 403;
                    }
                    catch (ArgumentException)
                    {
                        responseBody = "{\"error\":\"bad request\"}";
                        statusCode = 400;
                    }
                    catch (Exception)
                    {
                        responseBody = "{\"error\":\"internal error\"}";
                        statusCode = 500;
                    }

                    // A null reply body is sent as "{}", and the reason phrase comes from
                    // StatusDescription.
                    e.Response = CreateResponse(statusCode, StatusDescription(statusCode), "application/json; charset=utf-8", responseBody ?? "{}");
                    return;
                }
            }

            e.Response = CreateResponse(404, "Not Found", "application/json; charset=utf-8", "{}");
        }

        /// <summary>
        /// Drops messages whose source does not fit the current mode. Hub messages go to the hub
        /// callback as raw JSON; editor messages are either theme-sync notices handled here or
        /// payloads forwarded to BridgeAdapters.
        /// </summary>
        private void OnWebMessageReceived(object sender, CoreWebView2WebMessageReceivedEventArgs e)
        {
            string mode = GetActiveMode();
            EditorSessionContext ctx = GetContext();
            string source = e.Source ?? string.Empty;
            
            if (!IsExpectedMessageSource(source, mode, ctx))
            {
                return;
            }

            if (string.Equals(mode, "Hub", StringComparison.OrdinalIgnoreCase))
            {
                if (_onHubCommandJson != null)
                {
                    _onHubCommandJson(e.WebMessageAsJson);
                }
                return;
            }

            if (string.Equals(mode, "Editor", StringComparison.OrdinalIgnoreCase) && ctx != null)
            {
                string raw;
                try
                {
                    // TryGetWebMessageAsString throws when the message was not posted as a string,
                    // so the JSON form is used instead.
                    raw = e.TryGetWebMessageAsString();
                }
                catch (Exception)
                {
                    raw = null;
                }

                if (raw == null)
                {
                    raw = e.WebMessageAsJson;
                }
                
                // Example: the injected observer posts
                // {"__fenrolioThemeSync":true,"theme":"Light"}; the regex captures "Light" and
                // stores "light". Without a match, any occurrence of "light" selects light, and
                // everything else selects dark.
                if (raw != null && raw.Contains("__fenrolioThemeSync"))
                {
                    string detectedTheme = "dark";
                    Match m = Regex.Match(raw, "\"theme\"\\s*:\\s*\"(light|dark)\"", RegexOptions.IgnoreCase);
                    if (m.Success)
                    {
                        detectedTheme = m.Groups[1].Value.ToLowerInvariant();
                    }
                    else if (raw.Contains("light"))
                    {
                        detectedTheme = "light";
                    }

                    // Updating the field makes later HTML injection use the page's choice; the
                    // message is not forwarded to BridgeAdapters.
                    _currentTheme = detectedTheme;
                    if (_onThemeChangedFromEditor != null)
                    {
                        _onThemeChangedFromEditor(detectedTheme);
                    }
                    return;
                }
                
                BridgeAdapters.DispatchWebMessage(ctx, raw);
            }
        }

        /// <summary>
        /// Hub messages must come from the exact hub root. Editor messages may come from
        /// about:blank, a data:text/html page or the exact spec origin root, whatever the context's
        /// host mode.
        /// </summary>
        private bool IsExpectedMessageSource(string source, string mode, EditorSessionContext ctx)
        {
            if (string.Equals(mode, "Hub", StringComparison.OrdinalIgnoreCase))
            {
                return IsExactRoot(source, "https://hub.local/");
            }

            if (string.Equals(mode, "Editor", StringComparison.OrdinalIgnoreCase) && ctx != null)
            {
                return string.Equals(source, "about:blank", StringComparison.OrdinalIgnoreCase) ||
                       source.StartsWith("data:text/html", StringComparison.OrdinalIgnoreCase) ||
                       IsExactRoot(source, ctx.Spec.Origin);
            }

            return false;
        }

        /// <summary>
        /// A context from either source makes the mode Editor even when _mode says Hub; only
        /// without a context does _mode decide.
        /// </summary>
        private string GetActiveMode()
        {
            EditorSessionContext ctx = GetContext();
            if (ctx == null)
            {
                return _mode ?? "Hub";
            }
            return "Editor";
        }

        /// <summary>
        /// The external callback wins when it returns a context; a null result or any exception
        /// falls back to the stored _editorContext.
        /// </summary>
        private EditorSessionContext GetContext()
        {
            if (_getActiveContext == null)
            {
                return _editorContext;
            }

            try
            {
                return _getActiveContext(null) ?? _editorContext;
            }
            catch (Exception)
            {
                return _editorContext;
            }
        }

        /// <summary>
        /// Also guards against a null context or spec, which IsVirtualContext and IsRestContext do
        /// not check themselves.
        /// </summary>
        private static bool IsVirtualOrRest(EditorSessionContext ctx)
        {
            return ctx != null && ctx.Spec != null && (IsVirtualContext(ctx) || IsRestContext(ctx));
        }

        private static bool IsVirtualContext(EditorSessionContext ctx)
        {
            return string.Equals(ctx.Spec.HostMode, "WebResourceVirtual", StringComparison.OrdinalIgnoreCase);
        }

        private static bool IsRestContext(EditorSessionContext ctx)
        {
            return string.Equals(ctx.Spec.HostMode, "WebResourceRest", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Any HostMode other than WebResourceVirtual or WebResourceRest, including null, is
        /// treated as content loaded through NavigateToString.
        /// </summary>
        private static bool IsNavigateToString(EditorSessionContext ctx)
        {
            return ctx != null && ctx.Spec != null && !IsVirtualContext(ctx) && !IsRestContext(ctx);
        }

        private static bool IsExactRoot(string candidate, string root)
        {
            Uri candidateUri;
            Uri rootUri;

            if (string.IsNullOrEmpty(candidate) || string.IsNullOrEmpty(root) ||
                !Uri.TryCreate(candidate, UriKind.Absolute, out candidateUri) ||
                !Uri.TryCreate(root, UriKind.Absolute, out rootUri))
            {
                return false;
            }

            return string.Equals(candidateUri.Scheme, rootUri.Scheme, StringComparison.OrdinalIgnoreCase) &&
                   string.Equals(candidateUri.Host, rootUri.Host, StringComparison.OrdinalIgnoreCase) &&
                   candidateUri.Port == rootUri.Port &&
                   string.Equals(candidateUri.AbsolutePath, "/", StringComparison.Ordinal) &&
                   string.IsNullOrEmpty(candidateUri.Query) &&
                   string.IsNullOrEmpty(candidateUri.Fragment);
        }

        /// <summary>
        /// Copies the whole request content into memory and decodes it as UTF-8.
        /// </summary>
        private string ReadRequestBody(CoreWebView2WebResourceRequest request)
        {
            if (request.Content == null)
            {
                return string.Empty;
            }
            using (MemoryStream ms = new MemoryStream())
            {
                request.Content.CopyTo(ms);
                return Encoding.UTF8.GetString(ms.ToArray());
            }
        }

        /// <summary>
        /// Encodes the body as UTF-8 and sends a single Content-Type header; the stream is handed
        /// to WebView2 and not disposed here.
        /// </summary>
        private CoreWebView2WebResourceResponse CreateResponse(int statusCode, string reasonPhrase, string contentType, string body)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(body ?? string.Empty);
            MemoryStream stream = new MemoryStream(bytes);
            return _webView.CoreWebView2.Environment.CreateWebResourceResponse(
                stream,
                statusCode,
                reasonPhrase,
                "Content-Type: " + contentType + "\r\n");
        }

        /// <summary>
        /// Headers are passed through unchanged, and a null byte array becomes an empty body.
        /// </summary>
        private CoreWebView2WebResourceResponse CreateBinaryResponse(int statusCode, string reasonPhrase, string headers, byte[] bytes)
        {
            MemoryStream stream = new MemoryStream(bytes ?? new byte[0]);
            return _webView.CoreWebView2.Environment.CreateWebResourceResponse(
                stream,
                statusCode,
                reasonPhrase,
                headers ?? string.Empty);
        }

        /// <summary>
        /// Read on every art request, so a change takes effect on the next lookup.
        /// </summary>
        public void SetSteamRoot(string steamRoot)
        {
            _steamRoot = steamRoot;
        }

        public void SetEditorSkinCss(string editorSkinCss)
        {
            _editorSkinCss = editorSkinCss ?? string.Empty;
        }

        /// <summary>
        /// Maps /art/{slug} to an image file in the library cache of the game that has that slug,
        /// and returns its bytes, MIME type and response headers. The hub, host and path checks are
        /// repeated, so the method does not depend on its caller. Any failure returns false with
        /// all outputs null.
        /// </summary>
        private bool TryHandleSteamArt(string mode, Uri uri, out byte[] imageBytes, out string mimeType, out string responseHeaders)
        {
            imageBytes = null;
            mimeType = null;
            responseHeaders = null;

            if (!string.Equals(mode, "Hub", StringComparison.OrdinalIgnoreCase) ||
                uri == null ||
                !string.Equals(uri.Scheme, "https", StringComparison.OrdinalIgnoreCase) ||
                !string.Equals(uri.Host, "hub.local", StringComparison.OrdinalIgnoreCase) ||
                !uri.AbsolutePath.StartsWith("/art/", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            // Takes the text after "/art/" (5 characters) and unescapes it, so "/art/a%2Fb"
            // becomes "a/b" and is rejected by the separator check below.
            string slug = Uri.UnescapeDataString(uri.AbsolutePath.Substring(5));
            if (string.IsNullOrEmpty(slug) || slug.IndexOf('/') >= 0 || slug.IndexOf('\\') >= 0 || slug.IndexOf("..", StringComparison.Ordinal) >= 0)
            {
                return false;
            }

            // The slug must name a catalog entry that has an AppId, and a root must have been set.
            EditorSpec spec = GameCatalog.FindBySlug(slug);
            if (spec == null || string.IsNullOrEmpty(spec.AppId) || string.IsNullOrEmpty(_steamRoot))
            {
                return false;
            }

            string libraryCachePath = Path.Combine(Path.Combine(_steamRoot, "appcache"), "librarycache");
            // The cache folder has to exist and pass VerifyNoLinksAndReparse before any file name
            // is probed.
            if (!Directory.Exists(libraryCachePath) || !SafeFileStore.VerifyNoLinksAndReparse(libraryCachePath, false))
            {
                return false;
            }

            // Priority order: the first name that exists wins, with the koreana variants ahead of
            // their plain counterparts.
            string[] candidates = new string[] {
                "library_header_koreana.jpg",
                "header_koreana.jpg",
                "library_header.jpg",
                "header.jpg",
                "library_hero.jpg",
                "library_capsule_koreana.jpg",
                "library_600x900_koreana.jpg",
                "library_capsule.jpg",
                "library_600x900.jpg"
            };

            // Search order for AppId 123: files in librarycache\123 first, then in each immediate
            // subfolder of it, then root-level files such as librarycache\123_library_header.jpg.
            string appDirPath = Path.Combine(libraryCachePath, spec.AppId);
            string foundPath = FindCandidateInDirectory(appDirPath, candidates);

            if (foundPath == null && Directory.Exists(appDirPath) && SafeFileStore.VerifyNoLinksAndReparse(appDirPath, false))
            {
                try
                {
                    string[] subDirs = Directory.GetDirectories(appDirPath);
                    for (int i = 0; i < subDirs.Length && foundPath == null; i++)
                    {
                        string subDir = subDirs[i];
                        try
                        {
                            // Subfolders that are reparse points are skipped, and errors on one
                            // subfolder are ignored so the scan goes on to the next.
                            if ((File.GetAttributes(subDir) & FileAttributes.ReparsePoint) != 0) { continue; }
                            foundPath = FindCandidateInDirectory(subDir, candidates);
                        }
                        catch { }
                    }
                }
                catch { }
            }

            if (foundPath == null)
            {
                string[] directPrefixedCandidates = new string[candidates.Length];
                for (int i = 0; i < candidates.Length; i++)
                {
                    directPrefixedCandidates[i] = spec.AppId + "_" + candidates[i];
                }
                foundPath = FindCandidateInDirectory(libraryCachePath, directPrefixedCandidates);
            }

            if (foundPath == null)
            {
                return false;
            }

            // The read is limited to 8 * 1024 * 1024 = 8,388,608 bytes and scoped to the library
            // cache root.
            AllowedRootScope readRootScope = new AllowedRootScope();
            readRootScope.AddRoot(libraryCachePath);

            string errorKo;
            if (!SafeFileStore.ReadBoundedBytesSafe(readRootScope, foundPath, 8 * 1024 * 1024, out imageBytes, out errorKo))
            {
                imageBytes = null;
                return false;
            }

            // The type comes from the file's leading bytes, not from its .jpg name, so a PNG
            // stored under a .jpg name is served as image/png and unknown content gets a 404.
            if (!GetImageMimeType(imageBytes, out mimeType))
            {
                imageBytes = null;
                mimeType = null;
                return false;
            }

            // nosniff stops the browser from reinterpreting the content, and the image may be
            // cached privately for 300 seconds.
            responseHeaders = "Content-Type: " + mimeType + "\r\nX-Content-Type-Options: nosniff\r\nCache-Control: private, max-age=300\r\n";
            return true;
        }

        /// <summary>
        /// Returns the first candidate that exists, in array order, or null when the directory is
        /// missing or none exists.
        /// </summary>
        private static string FindCandidateInDirectory(string directory, string[] candidates)
        {
            if (string.IsNullOrEmpty(directory) || !Directory.Exists(directory))
            {
                return null;
            }

            for (int i = 0; i < candidates.Length; i++)
            {
                string candidatePath = Path.Combine(directory, candidates[i]);
                if (File.Exists(candidatePath))
                {
                    return candidatePath;
                }
            }
            return null;
        }

        /// <summary>
        /// Checks the leading signature bytes for JPEG, PNG and WebP; arrays shorter than a
        /// signature fail that check.
        /// </summary>
        private static bool GetImageMimeType(byte[] data, out string mimeType)
        {
            mimeType = null;
            if (data == null)
            {
                return false;
            }

            if (data.Length >= 3 && data[0] == 0xFF && data[1] == 0xD8 && data[2] == 0xFF)
            {
                mimeType = "image/jpeg";
                return true;
            }

            if (data.Length >= 8 && data[0] == 0x89 && data[1] == 0x50 && data[2] == 0x4E && data[3] == 0x47 &&
                data[4] == 0x0D && data[5] == 0x0A && data[6] == 0x1A && data[7] == 0x0A)
            {
                mimeType = "image/png";
                return true;
            }

            if (data.Length >= 12 && data[0] == 0x52 && data[1] == 0x49 && data[2] == 0x46 && data[3] == 0x46 &&
                data[8] == 0x57 && data[9] == 0x45 && data[10] == 0x42 && data[11] == 0x50)
            {
                mimeType = "image/webp";
                return true;
            }

            return false;
        }

        /// <summary>
        /// Escapes backslashes first so the escapes added afterwards are not doubled. Example: a"b
        /// becomes "a\"b"; null becomes the literal null.
        /// </summary>
        private static string JsonString(string value)
        {
            if (value == null) return "null";
            return "\"" + value
                .Replace("\\", "\\\\")
                .Replace("\"", "\\\"")
                .Replace("\r", "\\r")
                .Replace("\n", "\\n")
                .Replace("\t", "\\t") + "\"";
        }

        /// <summary>
        /// Any status code not listed, such as 201, maps to "Not Found".
        /// </summary>
        private static string StatusDescription(int statusCode)
        {
            if (statusCode == 200) return "OK";
            if (statusCode == 400) return "Bad Request";
            if (statusCode == 403) return "Forbidden";
            if (statusCode == 500) return "Internal Server Error";
            return "Not Found";
        }

        public void SetOnThemeChangedCallback(Action<string> callback)
        {
            _onThemeChangedFromEditor = callback;
        }

        /// <summary>
        /// Example: "LIGHT" becomes "light" and "blue" becomes "dark". Before initialization the
        /// theme is only stored and applied at the next HTML injection.
        /// </summary>
        public void SetTheme(string theme)
        {
            if (theme == null) theme = "dark";
            theme = theme.ToLowerInvariant();
            if (theme != "light" && theme != "dark") theme = "dark";

            _currentTheme = theme;
            if (_webView.CoreWebView2 != null)
            {
                ExecuteScript(BuildApplyThemeScript(_currentTheme));
            }
        }

        /// <summary>
        /// Builds a script that sets the active theme global, writes it to every listed
        /// localStorage key and updates data-theme, color-scheme and the color-scheme meta tag. It
        /// then calls each matchMedia listener captured by the preload script.
        /// </summary>
        private static string BuildApplyThemeScript(string theme)
        {
            if (theme == null) theme = "dark";
            string themeJson = JsonString(theme);

            // The suppress flag is raised before data-theme changes and is cleared with setTimeout
            // 0; MutationObserver callbacks run as microtasks before that timeout, so the observer
            // does not echo the host's own change back as a theme-sync message.
            return
                "(function() { " +
                "  window.__FENROLIO_ACTIVE_THEME__ = " + themeJson + "; " +
                "  var keys = ['htls-theme','ssts-theme','jingu_theme','lom-theme','lyz_theme','myjh-theme','nj2-theme','pow_editor_theme','lrs-editor-theme','twx-theme','twxp-theme','ws-theme','wsse-theme','wok-theme','msse-color-scheme','color-scheme','theme']; " +
                "  for (var i = 0; i < keys.length; i++) { try { localStorage.setItem(keys[i], " + themeJson + "); } catch(e) {} } " +
                "  if (document.documentElement) { " +
                "    window.__FENROLIO_SUPPRESS_THEME_SYNC__ = true; " +
                "    document.documentElement.setAttribute('data-theme', " + themeJson + "); " +
                "    if (document.body && document.body.hasAttribute('data-theme')) { document.body.setAttribute('data-theme', " + themeJson + "); } " +
                "    setTimeout(function() { window.__FENROLIO_SUPPRESS_THEME_SYNC__ = false; }, 0); " +
                "    document.documentElement.style.colorScheme = " + themeJson + "; " +
                "  } " +
                "  try { " +
                "    var meta = document.querySelector('meta[name=\"color-scheme\"]'); " +
                "    if (!meta && document.head) { meta = document.createElement('meta'); meta.name = 'color-scheme'; document.head.appendChild(meta); } " +
                "    if (meta) { meta.setAttribute('content', " + themeJson + "); } " +
                "  } catch(e) {} " +
                "  if (window.__FENROLIO_MATCH_MEDIA_LISTENERS__) { " +
                "    for (var j = 0; j < window.__FENROLIO_MATCH_MEDIA_LISTENERS__.length; j++) { " +
                "      try { window.__FENROLIO_MATCH_MEDIA_LISTENERS__[j]({ matches: (" + themeJson + " === 'dark') }); } catch(e) {} " +
                "    } " +
                "  } " +
                "})();";
        }

        /// <summary>
        /// Steps: normalize the theme, build the preload script, set the color-scheme meta tag,
        /// insert the preload right after the opening head tag, add or replace the skin style, then
        /// set attributes on the html tag.
        /// </summary>
        private static string InjectThemePreloadAndObserver(string html, string theme, string slug, string skinCss)
        {
            if (html == null) html = string.Empty;
            if (theme == null) theme = "dark";
            theme = theme.ToLowerInvariant();
            if (theme != "light" && theme != "dark") theme = "dark";

            string themeJson = JsonString(theme);

            string preload =
                "<script>(function() { " +
                "window.__fenrolioErrors = []; " +
                "window.addEventListener('error', function(e) { window.__fenrolioErrors.push((e && e.message) ? e.message : 'script error'); }); " +
                "window.addEventListener('unhandledrejection', function(e) { window.__fenrolioErrors.push((e && e.reason) ? String(e.reason) : 'unhandled rejection'); }); " +
                "window.__FENROLIO_ACTIVE_THEME__ = " + themeJson + "; " +
                "var keys = ['htls-theme','ssts-theme','jingu_theme','lom-theme','lyz_theme','myjh-theme','nj2-theme','pow_editor_theme','lrs-editor-theme','twx-theme','twxp-theme','ws-theme','wsse-theme','wok-theme','msse-color-scheme','color-scheme','theme']; " +
                "for (var i = 0; i < keys.length; i++) { try { localStorage.setItem(keys[i], " + themeJson + "); } catch(e) {} } " +
                "window.__FENROLIO_MATCH_MEDIA_LISTENERS__ = []; " +
                "var origMatchMedia = window.matchMedia; " +
                "if (origMatchMedia) { " +
                "  window.matchMedia = function(query) { " +
                "    var m = origMatchMedia.call(window, query); " +
                "    if (query && query.indexOf('prefers-color-scheme') >= 0) { " +
                "      var fake = { " +
                "        matches: (window.__FENROLIO_ACTIVE_THEME__ === (query.indexOf('light') >= 0 ? 'light' : 'dark')), " +
                "        media: query, " +
                "        onchange: null, " +
                "        addListener: function(cb) { if (cb) window.__FENROLIO_MATCH_MEDIA_LISTENERS__.push(cb); }, " +
                "        removeListener: function(cb) { " +
                "          var idx = window.__FENROLIO_MATCH_MEDIA_LISTENERS__.indexOf(cb); " +
                "          if (idx >= 0) window.__FENROLIO_MATCH_MEDIA_LISTENERS__.splice(idx, 1); " +
                "        }, " +
                "        addEventListener: function(type, cb) { if (type === 'change' && cb) window.__FENROLIO_MATCH_MEDIA_LISTENERS__.push(cb); }, " +
                "        removeEventListener: function(type, cb) { " +
                "          if (type === 'change') { " +
                "            var idx = window.__FENROLIO_MATCH_MEDIA_LISTENERS__.indexOf(cb); " +
                "            if (idx >= 0) window.__FENROLIO_MATCH_MEDIA_LISTENERS__.splice(idx, 1); " +
                "          } " +
                "        }, " +
                "        dispatchEvent: function(ev) { return true; } " +
                "      }; " +
                "      return fake; " +
                "    } " +
                "    return m; " +
                "  }; " +
                "} " +
                "if (document.documentElement) { " +
                "  document.documentElement.setAttribute('data-theme', window.__FENROLIO_ACTIVE_THEME__); " +
                "  document.documentElement.style.colorScheme = window.__FENROLIO_ACTIVE_THEME__; " +
                "} " +
                "document.addEventListener('DOMContentLoaded', function() { " +
                "  setTimeout(function() { " +
                "    if (!window.__FENROLIO_SUPPRESS_THEME_SYNC__) { " +
                "      if (document.documentElement) { " +
                "        var cur = document.documentElement.getAttribute('data-theme'); " +
                "        if (!cur || cur === 'auto' || cur === '자동') { " +
                "          document.documentElement.setAttribute('data-theme', window.__FENROLIO_ACTIVE_THEME__); " +
                "        } " +
                "        if (document.body && document.body.hasAttribute('data-theme')) { " +
                "          document.body.setAttribute('data-theme', window.__FENROLIO_ACTIVE_THEME__); " +
                "        } " +
                "        document.documentElement.style.colorScheme = window.__FENROLIO_ACTIVE_THEME__; " +
                "      } " +
                "      try { " +
                "        var meta = document.querySelector('meta[name=\"color-scheme\"]'); " +
                "        if (!meta && document.head) { meta = document.createElement('meta'); meta.name = 'color-scheme'; document.head.appendChild(meta); } " +
                "        if (meta) { meta.setAttribute('content', window.__FENROLIO_ACTIVE_THEME__); } " +
                "      } catch(e) {} " +
                "      try { " +
                "        var observer = new MutationObserver(function(mutations) { " +
                "          if (window.__FENROLIO_SUPPRESS_THEME_SYNC__) return; " +
                "          if (document.documentElement) { " +
                "            var raw = document.documentElement.getAttribute('data-theme'); " +
                "            var val = (raw === '어두움') ? 'dark' : ((raw === '밝음') ? 'light' : raw); " +
                "            if (val === 'light' || val === 'dark') { " +
                "              if (window.chrome && window.chrome.webview && window.chrome.webview.postMessage) { " +
                "                window.chrome.webview.postMessage(JSON.stringify({ __fenrolioThemeSync: true, theme: val })); " +
                "              } " +
                "            } " +
                "          } " +
                "        }); " +
                "        observer.observe(document.documentElement, { attributes: true, attributeFilter: ['data-theme'] }); " +
                "      } catch(e) {} " +
                "    } " +
                "  }, 0); " +
                "}); " +
                "})();</script>";

            // Every existing color-scheme meta tag is replaced; when there is none, a new one is
            // placed in front of the preload script.
            string colorSchemeMeta = "<meta name=\"color-scheme\" content=\"" + theme + "\">";
            if (Regex.IsMatch(html, "<meta\\s+[^>]*name\\s*=\\s*['\"]color-scheme['\"][^>]*>", RegexOptions.IgnoreCase))
            {
                html = Regex.Replace(html, "<meta\\s+[^>]*name\\s*=\\s*['\"]color-scheme['\"][^>]*>", colorSchemeMeta, RegexOptions.IgnoreCase);
            }
            else
            {
                preload = colorSchemeMeta + preload;
            }

            // The preload goes right after the first "<head" tag's closing '>'; without an opening
            // head tag it goes before </head>, or else at the very start.
            int headOpenIdx = html.IndexOf("<head", StringComparison.OrdinalIgnoreCase);
            if (headOpenIdx >= 0)
            {
                int closeTagIdx = html.IndexOf(">", headOpenIdx);
                if (closeTagIdx >= 0)
                {
                    html = html.Insert(closeTagIdx + 1, preload);
                }
                else
                {
                    html = preload + html;
                }
            }
            else
            {
                int headCloseIdx = html.IndexOf("</head>", StringComparison.OrdinalIgnoreCase);
                if (headCloseIdx >= 0)
                {
                    html = html.Insert(headCloseIdx, preload);
                }
                else
                {
                    html = preload + html;
                }
            }
            
            
            // Skipped entirely for empty or whitespace CSS, so an existing skin style tag in the
            // page is then left as it is.
            if (!string.IsNullOrWhiteSpace(skinCss))
            {
                // 인라인 스타일(<style> 태그) 내에서 문자열 리터럴로 "</style>"이 등장하여
                // 조기 종료되는 현상을 방지하기 위해 이스케이프 처리
                string safeSkinCss = Regex.Replace(skinCss, "</style", @"<\/style", RegexOptions.IgnoreCase);
                string styleTag = "<style id=\"fenrolio-unified-skin\">\n" + safeSkinCss + "\n</style>";
                // Flag captured by the delegate: the first matching skin tag is replaced and any
                // later duplicates are removed. Example: two existing tags leave one new tag.
                bool replaced = false;
                html = Regex.Replace(html,
                    @"<style\b[^>]*\bid\s*=\s*[""']fenrolio-unified-skin[""'][^>]*>.*?</style\s*>",
                    delegate(Match m) {
                        if (replaced) { return string.Empty; }
                        replaced = true;
                        return styleTag;
                    },
                    RegexOptions.IgnoreCase | RegexOptions.Singleline);

                // With no existing tag, the style goes before </head>, or at the start of the
                // document when there is none.
                if (!replaced)
                {
                    int headClose = html.IndexOf("</head>", StringComparison.OrdinalIgnoreCase);
                    if (headClose >= 0)
                    {
                        html = html.Insert(headClose, styleTag + "\n");
                    }
                    else
                    {
                        html = styleTag + "\n" + html;
                    }
                }
            }

            return EnsureHtmlDataTheme(html, theme, slug);
        }

        /// <summary>
        /// Rewrites only the first &lt;html tag: it sets data-fenrolio-skin to m1, the slug when
        /// present, and data-theme. A style attribute is written only when the tag lacks
        /// "color-scheme" anywhere, and in that case it replaces any existing style attribute; for
        /// example &lt;html style="margin:0"&gt; ends up with style="color-scheme: dark;".
        /// </summary>
        private static string EnsureHtmlDataTheme(string html, string theme, string slug)
        {
            if (html == null) return html;
            int htmlTagIdx = html.IndexOf("<html", StringComparison.OrdinalIgnoreCase);
            if (htmlTagIdx >= 0)
            {
                int endTagIdx = html.IndexOf(">", htmlTagIdx);
                if (endTagIdx >= 0)
                {
                    string htmlTag = html.Substring(htmlTagIdx, endTagIdx - htmlTagIdx + 1);

                    htmlTag = SetHtmlAttribute(htmlTag, "data-fenrolio-skin", "m1");
                    if (!string.IsNullOrEmpty(slug))
                    {
                        htmlTag = SetHtmlAttribute(htmlTag, "data-fenrolio-slug", slug);
                    }
                    htmlTag = SetHtmlAttribute(htmlTag, "data-theme", theme);

                    if (htmlTag.IndexOf("color-scheme", StringComparison.OrdinalIgnoreCase) < 0)
                    {
                        htmlTag = SetHtmlAttribute(htmlTag, "style", "color-scheme: " + theme + ";");
                    }

                    html = html.Substring(0, htmlTagIdx) + htmlTag + html.Substring(endTagIdx + 1);
                }
            }
            return html;
        }

        /// <summary>
        /// Replaces every occurrence of the attribute, whether quoted or bare, with a double-quoted
        /// value escaped by SecurityElement.Escape; otherwise it inserts the attribute before the
        /// final '&gt;' or '/&gt;'. Example: &lt;html lang=en&gt; with data-theme dark becomes
        /// &lt;html lang=en data-theme="dark"&gt;.
        /// </summary>
        private static string SetHtmlAttribute(string tag, string name, string value)
        {
            string safe = SecurityElement.Escape(value ?? string.Empty) ?? string.Empty;
            // The leading \s keeps the pattern from matching the name when it appears as the tail
            // of a longer attribute name.
            string pattern = "\\s" + Regex.Escape(name) + "\\s*=\\s*(\"[^\"]*\"|'[^']*'|[^\\s>]+)";
            if (Regex.IsMatch(tag, pattern, RegexOptions.IgnoreCase))
            {
                return Regex.Replace(tag, pattern, " " + name + "=\"" + safe + "\"", RegexOptions.IgnoreCase);
            }

            int insertAt = tag.Length - 1;
            if (insertAt > 0 && tag[insertAt - 1] == '/') insertAt--;
            return tag.Substring(0, insertAt) + " " + name + "=\"" + safe + "\"" + tag.Substring(insertAt);
        }

        /// <summary>
        /// Resets all editor state and grants the hub one navigation. Without a core the state is
        /// still stored and nothing navigates. It is also used as the fallback after an editor load
        /// fails.
        /// </summary>
        public void OpenHub(string hubHtml)
        {
            _mode = "Hub";
            _editorContext = null;
            _verifiedEditorHtml = null;
            _hubNavigationPending = true;
            _editorNavigationPending = false;
            _hubHtml = hubHtml;

            if (_webView.CoreWebView2 != null)
            {
                _webView.CoreWebView2.Navigate("https://hub.local/");
            }
        }

        /// <summary>
        /// Throws for a missing context or spec, and reports rather than throws when the core is
        /// not ready. Navigate-to-string editors get their injected HTML directly; virtual and REST
        /// editors navigate to their origin, which OnWebResourceRequested then answers.
        /// </summary>
        public void OpenEditor(EditorSessionContext ctx, string verifiedHtml)
        {
            if (ctx == null || ctx.Spec == null)
            {
                throw new ArgumentNullException("ctx");
            }

            if (_webView.CoreWebView2 == null)
            {
                if (_onErrorKo != null) _onErrorKo("웹 뷰 초기화가 완료되지 않았습니다.");
                return;
            }

            _mode = "Editor";
            _editorContext = ctx;
            _verifiedEditorHtml = verifiedHtml ?? string.Empty;
            _hubNavigationPending = false;
            _editorNavigationPending = true;

            if (IsNavigateToString(ctx))
            {
                // The HTML is themed once here at the current theme; later SetTheme calls act on
                // the loaded page through script instead.
                _webView.NavigateToString(InjectThemePreloadAndObserver(_verifiedEditorHtml, _currentTheme, ctx.Spec.Slug, _editorSkinCss));
            }
            else
            {
                _webView.CoreWebView2.Navigate(ctx.Spec.Origin);
            }
        }

        /// <summary>
        /// Does nothing before initialization; the JSON string is passed to the page as given.
        /// </summary>
        public void PostToWebJson(string json)
        {
            if (_webView.CoreWebView2 != null)
            {
                _webView.CoreWebView2.PostWebMessageAsJson(json);
            }
        }

        public void PostToWebString(string text)
        {
            if (_webView.CoreWebView2 != null)
            {
                _webView.CoreWebView2.PostWebMessageAsString(text);
            }
        }

        /// <summary>
        /// Fire-and-forget: the returned task is not awaited, so script results and errors are not
        /// observed.
        /// </summary>
        public void ExecuteScript(string script)
        {
            if (_webView.CoreWebView2 != null)
            {
                _webView.CoreWebView2.ExecuteScriptAsync(script);
            }
        }

        /// <summary>
        /// Writes a PNG of the current view to outputPath; before initialization no file is
        /// written.
        /// </summary>
        public async Task CaptureScreenshotToFileAsync(string outputPath)
        {
            if (_webView.CoreWebView2 != null)
            {
                using (MemoryStream stream = new MemoryStream())
                {
                    await _webView.CoreWebView2.CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat.Png, stream).ConfigureAwait(true);
                    File.WriteAllBytes(outputPath, stream.ToArray());
                }
            }
        }

        /// <summary>
        /// Returns the JSON-encoded result that ExecuteScriptAsync produces, or null before
        /// initialization.
        /// </summary>
        public async Task<string> ExecuteScriptWithResultAsync(string script)
        {
            if (_webView.CoreWebView2 != null)
            {
                return await _webView.CoreWebView2.ExecuteScriptAsync(script).ConfigureAwait(true);
            }
            return null;
        }

        /// <summary>
        /// Repeated calls return early because of the flag; only the WebView2 control is disposed.
        /// </summary>
        public void Dispose()
        {
            if (_disposed)
            {
                return;
            }

            _disposed = true;
            _webView.Dispose();
        }
    }
}

// STAND-IN for the WebView2 assemblies (Microsoft.Web.WebView2.Core and Microsoft.Web.WebView2.WinForms)
// on machines where the Edge runtime does not exist. It is not a browser: it renders no HTML and runs
// no script. It keeps the flow the program relies on: posted navigations, NavigationStarting and
// NavigationCompleted, documents served through WebResourceRequested, web messages both ways, and
// shows a document's text in a read-only text box. The members marked "page side" stand for the page
// that a real browser would run, so tests and manual tries can post messages and send requests.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using WebView2Control = Microsoft.Web.WebView2.WinForms.WebView2;

namespace Microsoft.Web.WebView2.Core
{
    public enum CoreWebView2WebErrorStatus { Unknown, OperationCanceled }

    public enum CoreWebView2WebResourceContext { All }

    public enum CoreWebView2CapturePreviewImageFormat { Png }

    public sealed class CoreWebView2EnvironmentOptions
    {
    }

    public sealed class CoreWebView2Environment
    {
        private CoreWebView2Environment()
        {
        }

        /// <summary>
        /// This stub ignores all three arguments and always succeeds. The real method uses the
        /// browser and user data folders and fails when no WebView2 runtime is installed.
        /// </summary>
        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder = null, string userDataFolder = null, CoreWebView2EnvironmentOptions options = null)
        {
            return Task.FromResult(new CoreWebView2Environment());
        }

        public CoreWebView2WebResourceResponse CreateWebResourceResponse(Stream Content, int StatusCode, string ReasonPhrase, string Headers)
        {
            return new CoreWebView2WebResourceResponse { Content = Content, StatusCode = StatusCode, ReasonPhrase = ReasonPhrase, HeaderText = Headers };
        }
    }

    public sealed class CoreWebView2WebResourceResponse
    {
        internal CoreWebView2WebResourceResponse()
        {
        }

        public Stream Content { get; set; }
        public int StatusCode { get; set; }
        public string ReasonPhrase { get; set; }
        internal string HeaderText { get; set; }
    }

    public sealed class CoreWebView2HttpRequestHeaders
    {
        private readonly Dictionary<string, string> _headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        internal CoreWebView2HttpRequestHeaders(IDictionary<string, string> headers)
        {
            if (headers != null)
            {
                foreach (KeyValuePair<string, string> kv in headers) _headers[kv.Key] = kv.Value;
            }
        }

        public bool Contains(string name)
        {
            return name != null && _headers.ContainsKey(name);
        }

        public string GetHeader(string name)
        {
            return _headers[name];
        }
    }

    public sealed class CoreWebView2WebResourceRequest
    {
        internal CoreWebView2WebResourceRequest(string uri, string method, IDictionary<string, string> headers, Stream content)
        {
            Uri = uri;
            Method = method;
            Headers = new CoreWebView2HttpRequestHeaders(headers);
            Content = content;
        }

        public string Uri { get; set; }
        public string Method { get; set; }
        public Stream Content { get; set; }
        public CoreWebView2HttpRequestHeaders Headers { get; private set; }
    }

    public sealed class CoreWebView2WebResourceRequestedEventArgs : EventArgs
    {
        internal CoreWebView2WebResourceRequestedEventArgs(CoreWebView2WebResourceRequest request)
        {
            Request = request;
        }

        public CoreWebView2WebResourceRequest Request { get; private set; }
        public CoreWebView2WebResourceResponse Response { get; set; }
    }

    public sealed class CoreWebView2NavigationStartingEventArgs : EventArgs
    {
        internal CoreWebView2NavigationStartingEventArgs(string uri)
        {
            Uri = uri;
        }

        public string Uri { get; private set; }
        public bool Cancel { get; set; }
    }

    public sealed class CoreWebView2NavigationCompletedEventArgs : EventArgs
    {
        internal CoreWebView2NavigationCompletedEventArgs(bool isSuccess, CoreWebView2WebErrorStatus status)
        {
            IsSuccess = isSuccess;
            WebErrorStatus = status;
        }

        public bool IsSuccess { get; private set; }
        public CoreWebView2WebErrorStatus WebErrorStatus { get; private set; }
    }

    /// <summary>Nothing in the stand-in opens windows; the event exists for the handler that refuses them.</summary>
    public sealed class CoreWebView2NewWindowRequestedEventArgs : EventArgs
    {
        public bool Handled { get; set; }
    }

    /// <summary>Nothing in the stand-in downloads; the event exists for the handler that refuses them.</summary>
    public sealed class CoreWebView2DownloadStartingEventArgs : EventArgs
    {
        public bool Cancel { get; set; }
    }

    public sealed class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        private readonly string _text;

        internal CoreWebView2WebMessageReceivedEventArgs(string source, string json, string text)
        {
            Source = source;
            WebMessageAsJson = json;
            _text = text;
        }

        public string Source { get; private set; }
        public string WebMessageAsJson { get; private set; }

        /// <summary>Throws, as the real one does, when the page posted something other than a string.</summary>
        public string TryGetWebMessageAsString()
        {
            if (_text == null) throw new ArgumentException("The web message was not posted as a string.");
            return _text;
        }
    }

    public sealed class CoreWebView2Settings
    {
        /// <summary>
        /// In this stub every flag starts false and nothing reads it. In the real Settings these
        /// flags default to true and change the browser's behaviour.
        /// </summary>
        public bool AreDefaultContextMenusEnabled { get; set; }
        public bool AreDevToolsEnabled { get; set; }
        public bool IsStatusBarEnabled { get; set; }
        public bool AreHostObjectsAllowed { get; set; }
        public bool IsBuiltInErrorPageEnabled { get; set; }
    }

    /// <summary>Page side: what the page got back for a request.</summary>
    public sealed class PageResponse
    {
        public int StatusCode { get; internal set; }
        public string Headers { get; internal set; }
        public byte[] Body { get; internal set; }
    }

    public sealed class CoreWebView2
    {
        private readonly WebView2Control _host;
        private readonly List<Regex> _filters = new List<Regex>();
        private readonly JavaScriptSerializer _json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };

        internal CoreWebView2(CoreWebView2Environment environment, WebView2Control host)
        {
            Environment = environment;
            _host = host;
            Settings = new CoreWebView2Settings();
            Source = "about:blank";
            PostedMessages = new List<string>();
            ExecutedScripts = new List<string>();
        }

        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
        public event EventHandler<CoreWebView2DownloadStartingEventArgs> DownloadStarting;
        public event EventHandler<CoreWebView2WebResourceRequestedEventArgs> WebResourceRequested;
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;

        public CoreWebView2Settings Settings { get; private set; }
        public CoreWebView2Environment Environment { get; private set; }
        public string Source { get; private set; }

        /// <summary>Page side: the text of the document now shown.</summary>
        public string DocumentText { get; private set; }

        /// <summary>Page side: each message posted to the page, as JSON.</summary>
        public List<string> PostedMessages { get; private set; }

        /// <summary>Page side: each script run in the page.</summary>
        public List<string> ExecutedScripts { get; private set; }

        /// <summary>Returns at once; the navigation runs afterwards on the UI thread.</summary>
        public void Navigate(string uri)
        {
            SynchronizationContext context = SynchronizationContext.Current;
            if (_host.IsHandleCreated) _host.BeginInvoke(new Action(delegate { RunNavigation(uri); }));
            else if (context != null) context.Post(delegate { RunNavigation(uri); }, null);
            else RunNavigation(uri);
        }

        /// <summary>
        /// The resource context argument is ignored here, so every pattern applies to all requests.
        /// The real method filters by that context as well.
        /// </summary>
        public void AddWebResourceRequestedFilter(string uri, CoreWebView2WebResourceContext resourceContext)
        {
            string pattern = "^" + Regex.Escape(uri).Replace("\\*", ".*") + "$";
            _filters.Add(new Regex(pattern, RegexOptions.IgnoreCase));
        }

        /// <summary>
        /// The message is only recorded and no page receives it, unlike the real method, which
        /// delivers it to the page's message listeners.
        /// </summary>
        public void PostWebMessageAsJson(string webMessageAsJson)
        {
            PostedMessages.Add(webMessageAsJson);
        }

        public void PostWebMessageAsString(string webMessageAsString)
        {
            PostedMessages.Add(_json.Serialize(webMessageAsString));
        }

        /// <summary>
        /// The script is recorded and never run, and the result is always the JSON text null. The
        /// real method runs the script and returns its result as JSON.
        /// </summary>
        public Task<string> ExecuteScriptAsync(string javaScript)
        {
            ExecutedScripts.Add(javaScript);
            return Task.FromResult("null");
        }

        public Task CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat imageFormat, Stream imageStream)
        {
            // This draws the WinForms control itself, whose only content is the text box, whereas
            // the real method captures the rendered page.
            using (Bitmap picture = new Bitmap(Math.Max(1, _host.Width), Math.Max(1, _host.Height)))
            {
                _host.DrawToBitmap(picture, new Rectangle(0, 0, picture.Width, picture.Height));
                picture.Save(imageStream, ImageFormat.Png);
            }
            return Task.FromResult(true);
        }

        /// <summary>Page side: the page posts a JSON value, as chrome.webview.postMessage does.</summary>
        public void PagePostMessage(string json)
        {
            string text = _json.DeserializeObject(json) as string;
            EventHandler<CoreWebView2WebMessageReceivedEventArgs> handler = WebMessageReceived;
            if (handler != null) handler(this, new CoreWebView2WebMessageReceivedEventArgs(Source, json, text));
        }

        /// <summary>
        /// Page side: the page sends a request. Null when no filter matches it or no handler answered.
        /// </summary>
        public PageResponse PageSendRequest(string method, string uri, IDictionary<string, string> headers, byte[] body)
        {
            bool matched = false;
            foreach (Regex filter in _filters) matched |= filter.IsMatch(uri);
            if (!matched) return null;

            CoreWebView2WebResourceRequestedEventArgs args = new CoreWebView2WebResourceRequestedEventArgs(
                new CoreWebView2WebResourceRequest(uri, method, headers, body == null ? null : new MemoryStream(body)));
            EventHandler<CoreWebView2WebResourceRequestedEventArgs> handler = WebResourceRequested;
            if (handler != null) handler(this, args);
            if (args.Response == null) return null;

            using (MemoryStream memory = new MemoryStream())
            {
                if (args.Response.Content != null) args.Response.Content.CopyTo(memory);
                return new PageResponse { StatusCode = args.Response.StatusCode, Headers = args.Response.HeaderText ?? string.Empty, Body = memory.ToArray() };
            }
        }

        private void RunNavigation(string uri)
        {
            CoreWebView2NavigationStartingEventArgs starting = new CoreWebView2NavigationStartingEventArgs(uri);
            if (NavigationStarting != null) NavigationStarting(this, starting);
            if (starting.Cancel)
            {
                Complete(false, CoreWebView2WebErrorStatus.OperationCanceled);
                return;
            }

            string document = null;
            if (uri.StartsWith("data:text/html", StringComparison.OrdinalIgnoreCase))
            {
                int comma = uri.IndexOf(',');
                string data = uri.Substring(comma + 1);
                document = uri.Substring(0, comma).EndsWith(";base64", StringComparison.OrdinalIgnoreCase)
                    ? Encoding.UTF8.GetString(Convert.FromBase64String(data))
                    : Uri.UnescapeDataString(data);
            }
            else
            {
                // Any URI that is not a data URI is loaded only through WebResourceRequested. With
                // no matching filter or no handler response, the navigation fails, where the real
                // browser would load it from the network.
                PageResponse response = PageSendRequest("GET", uri, null, null);
                if (response != null && response.StatusCode >= 200 && response.StatusCode < 300)
                    document = Encoding.UTF8.GetString(response.Body);
            }

            if (document == null)
            {
                Complete(false, CoreWebView2WebErrorStatus.Unknown);
                return;
            }

            Source = uri;
            DocumentText = document;
            _host.ShowDocument(document);
            Complete(true, CoreWebView2WebErrorStatus.Unknown);
        }

        private void Complete(bool isSuccess, CoreWebView2WebErrorStatus status)
        {
            if (NavigationCompleted != null) NavigationCompleted(this, new CoreWebView2NavigationCompletedEventArgs(isSuccess, status));
        }
    }
}

namespace Microsoft.Web.WebView2.WinForms
{
    using Microsoft.Web.WebView2.Core;

    public class WebView2 : Control
    {
        private TextBox _documentView;

        public CoreWebView2 CoreWebView2 { get; private set; }

        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment = null)
        {
            if (CoreWebView2 == null)
            {
                CoreWebView2 = new CoreWebView2(environment ?? CoreWebView2Environment.CreateAsync().Result, this);
            }
            return Task.FromResult(true);
        }

        public void NavigateToString(string htmlContent)
        {
            CoreWebView2.Navigate("data:text/html;charset=utf-8;base64," + Convert.ToBase64String(Encoding.UTF8.GetBytes(htmlContent ?? string.Empty)));
        }

        internal void ShowDocument(string text)
        {
            if (_documentView == null)
            {
                _documentView = new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Both, WordWrap = false, Dock = DockStyle.Fill };
                Controls.Add(_documentView);
            }
            _documentView.Text = text;
        }
    }
}

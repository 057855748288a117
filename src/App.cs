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
    /// Settings for one supported editor. Every property is a plain settable one, so nothing here
    /// checks that values are present or agree with each other.
    /// </summary>
    public sealed class EditorSpec
    {
        public string Slug { get; set; }
        public string TitleKo { get; set; }
        public string AppId { get; set; }
        public string WorkshopId { get; set; }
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
        public RennoVio.PinSpec Pin { get; set; }
    }

    /// <summary>
    /// State for one editing session. No property has an initializer, so the collections and
    /// callbacks stay null until the caller assigns them.
    /// </summary>
    public sealed class EditorSessionContext
    {
        public EditorSpec Spec { get; set; }
        public RennoVio.ScannedGameEntry GameEntry { get; set; }
        public RennoVio.AllowedRootScope Scope { get; set; }
        public string SessionToken { get; set; }
        /// <summary>
        /// Path matching follows the comparer the assigned dictionary was built with.
        /// </summary>
        public Dictionary<string,string> LastLoadedSha256ByPath { get; set; }
        public List<string> PendingOpenPaths { get; set; }
        public HashSet<string> LoadedPaths { get; set; }
        public RennoVio.IBridgeUiCallbacks UiCallbacks { get; set; }
        public Action<string> UiReplyPostJson { get; set; }
        public Action<string> UiReplyPostStr { get; set; }
        public Action<string> UiExecScript { get; set; }
    }
}

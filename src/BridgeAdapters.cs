/*
 * Serves an editor page's file requests against one session's context. A web message goes through
 * DispatchWebMessage, which parses it, picks the operation, runs Execute, turns any exception into
 * an error reply and sends the reply back by the spec's reply mode. A REST call goes through
 * HandleRestRequest, which checks the session token and lets access and argument errors escape to
 * its caller. Execute shows the host's file dialogs, confines every path to ctx.Scope, and reads
 * or writes through SafeFileStore. The context's LoadedPaths, LastLoadedSha256ByPath and
 * PendingOpenPaths carry state between calls, so a file must first be loaded, or queued by a
 * dialog, before readFile or saveFile accepts it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Web.Script.Serialization;

namespace RennoVio
{
    /// <summary>
    /// Answers an editor page's save-file requests, from web messages or from REST calls. Every
    /// BridgeFamily uses one request shape: a JSON object whose operation is the first of
    /// "cmd", "action", "type", "kind" or "method" that it holds (for REST, the path after
    /// /api/), with an optional "id" that the reply echoes.
    /// </summary>
    public static class BridgeAdapters
    {
        /// <summary>
        /// Upper bound passed to every read, 64 MiB (67,108,864 bytes); SafeFileStore refuses a
        /// larger file with its own message.
        /// </summary>
        private const int MaxReadBytes = 64 * 1024 * 1024;
        /// <summary>
        /// Dialog filter used when the request carries no "filter" string; the pattern matches
        /// every file.
        /// </summary>
        private const string AllFilesFilter = "모든 파일 (*.*)|*.*";
        /// <summary>
        /// Script function used in ExecScript mode when the spec names none; the reply JSON is
        /// passed to it as its only argument.
        /// </summary>
        private const string DefaultResolveFn = "window.__FENROLIO_BRIDGE_RESOLVE__";
        private static readonly string[] OperationKeys = new string[] { "cmd", "action", "type", "kind", "method" };

        public static void DispatchWebMessage(EditorSessionContext ctx, string raw)
        {
            // Without a context or spec there is no reply channel, so the message is dropped
            // without a reply.
            if (ctx == null || ctx.Spec == null) return;
            Dictionary<string, object> request = ParseObject(raw);
            // Text that is not a JSON object gets no reply at all, since there is no id to echo.
            if (request == null) return;

            string reply;
            try
            {
                string operation = null;
                // A key whose value is not a string counts as absent. If no key matches, operation
                // stays null, and Execute throws ArgumentException for an unknown request.
                for (int i = 0; i < OperationKeys.Length && operation == null; i++) operation = GetString(request, OperationKeys[i]);
                reply = Execute(ctx, operation, request);
            }
            catch (UnauthorizedAccessException)
            {
                // Each exception becomes a reply with ok false and a fixed message, so exception
                // text never reaches the page; scope and loaded-file refusals land here.
                reply = Reply(request, false, "error", "허용되지 않은 파일입니다.");
            }
            catch (ArgumentException)
            {
                reply = Reply(request, false, "error", "잘못된 요청입니다.");
            }
            catch (Exception)
            {
                reply = Reply(request, false, "error", "요청을 처리하지 못했습니다.");
            }

            // ReplyMode is matched without case. PostStr sends the JSON as a string message,
            // ExecScript wraps it in a call, and any other value, null included, uses the JSON
            // post. A missing callback drops the reply.
            if (string.Equals(ctx.Spec.ReplyMode, "PostStr", StringComparison.OrdinalIgnoreCase))
            {
                if (ctx.UiReplyPostStr != null) ctx.UiReplyPostStr(reply);
            }
            else if (string.Equals(ctx.Spec.ReplyMode, "ExecScript", StringComparison.OrdinalIgnoreCase))
            {
                // With no ExecResolveFn and reply {"ok":true}, the script is
                // window.__FENROLIO_BRIDGE_RESOLVE__({"ok":true}); JSON text is also a valid
                // script expression.
                string fn = string.IsNullOrEmpty(ctx.Spec.ExecResolveFn) ? DefaultResolveFn : ctx.Spec.ExecResolveFn;
                if (ctx.UiExecScript != null) ctx.UiExecScript(fn + "(" + reply + ");");
            }
            else if (ctx.UiReplyPostJson != null)
            {
                ctx.UiReplyPostJson(reply);
            }
        }

        /// <summary>
        /// UnauthorizedAccessException and ArgumentException reach the caller, which turns them
        /// into 403 and 400.
        /// </summary>
        public static string HandleRestRequest(EditorSessionContext ctx, string method, string path, string token, string body, out int statusCode)
        {
            // statusCode stays 0 when an exception leaves the method. It is set to 200 only after
            // Execute returns, even when the reply has ok false.
            statusCode = 0;
            // The comparison is ordinal, so the token must match exactly. A null ctx also fails
            // here and is reported the same way as a bad token.
            if (ctx == null || !string.Equals(token, ctx.SessionToken, StringComparison.Ordinal))
            {
                throw new UnauthorizedAccessException("세션 토큰이 맞지 않습니다.");
            }
            if (path == null || !path.StartsWith("/api/", StringComparison.OrdinalIgnoreCase))
            {
                throw new ArgumentException("path");
            }

            // An empty or blank body counts as an empty request, which is enough for operations
            // that only show dialogs; a body that is not a JSON object is a bad request.
            Dictionary<string, object> request = string.IsNullOrWhiteSpace(body) ? new Dictionary<string, object>() : ParseObject(body);
            if (request == null)
            {
                throw new ArgumentException("body");
            }

            // This strips "/api/" (five characters), and what remains is the operation, matched
            // case-sensitively. "/API/openFile" passes the prefix check and runs openFile, but
            // "/api/openfile" is unknown.
            string reply = Execute(ctx, path.Substring(5), request);
            statusCode = 200;
            return reply;
        }

        private static string Execute(EditorSessionContext ctx, string operation, Dictionary<string, object> request)
        {
            // The dialog filter and start folder are computed for every operation, even for those
            // that show no dialog.
            string filter = GetString(request, "filter") ?? AllFilesFilter;
            string initialDir = InitialDirectory(ctx.GameEntry);
            IBridgeUiCallbacks ui = ctx.UiCallbacks;

            switch (operation)
            {
                case "openFile":
                {
                    // A null path means the user cancelled. The reply then has ok false and
                    // cancelled true rather than an error.
                    string path = ui.PromptOpenFile("저장 파일 열기", filter, initialDir);
                    if (path == null) return Cancelled(request);
                    // The chosen file is read and recorded at once, so it becomes a loaded path
                    // that saveFile will accept.
                    return ReadChosen(ctx, request, RequireInScope(ctx, path));
                }
                case "openFiles":
                {
                    string[] paths = ui.PromptOpenFiles("저장 파일 여러 개 열기", filter, initialDir);
                    if (paths == null || paths.Length == 0) return Cancelled(request);
                    List<string> chosen = new List<string>();
                    // These files are not read here. Each one is only queued in PendingOpenPaths,
                    // which lets a later readFile fetch it without another dialog. A path outside
                    // the scope throws and loses the whole reply, but paths queued before it stay
                    // queued.
                    foreach (string path in paths) chosen.Add(AddPending(ctx, RequireInScope(ctx, path)));
                    return Reply(request, true, "paths", chosen);
                }
                case "pickFolder":
                {
                    string dir = ui.PromptSelectDirectory("저장 폴더 선택", initialDir);
                    if (dir == null) return Cancelled(request);
                    dir = RequireInScope(ctx, dir);
                    List<string> chosen = new List<string>();
                    // Only files directly in the folder are listed, not those in subfolders. Each
                    // one is checked against the scope and queued as pending.
                    foreach (string path in Directory.GetFiles(dir)) chosen.Add(AddPending(ctx, RequireInScope(ctx, path)));
                    return Reply(request, true, "dir", dir, "paths", chosen);
                }
                case "readFile":
                {
                    string path = RequireInScope(ctx, RequirePath(request));
                    // A path can be read without a dialog only if it was loaded or saved before,
                    // or queued by openFiles or pickFolder. Pending matches ignore letter case.
                    if (!ctx.LoadedPaths.Contains(path) && !IsPending(ctx, path))
                    {
                        throw new UnauthorizedAccessException("선택하지 않은 파일입니다.");
                    }
                    return ReadChosen(ctx, request, path);
                }
                case "saveFile":
                {
                    string path = RequireInScope(ctx, RequirePath(request));
                    // The payload is decoded before the access checks, so a malformed base64
                    // string is reported as a bad request even for a path that was never loaded.
                    byte[] bytes = RequireBase64(request);
                    if (!ctx.LoadedPaths.Contains(path))
                    {
                        throw new UnauthorizedAccessException("불러오지 않은 파일입니다.");
                    }
                    byte[] current;
                    string errorKo;
                    string loadedSha;
                    // The file on disk is read again so that its hash can be compared with the one
                    // recorded at its last load or save.
                    if (!SafeFileStore.ReadBoundedBytesSafe(ctx.Scope, path, MaxReadBytes, out current, out errorKo))
                    {
                        return Reply(request, false, "error", errorKo, "path", path);
                    }
                    // A missing hash, or one that differs (compared without case), means the file
                    // changed since this session last touched it. The save is then refused with a
                    // message to reload, and the file is not overwritten.
                    if (!ctx.LastLoadedSha256ByPath.TryGetValue(path, out loadedSha) ||
                        !string.Equals(loadedSha, BundleStore.ComputeSha256Lowercase(current), StringComparison.OrdinalIgnoreCase))
                    {
                        return Reply(request, false, "error", "파일을 불러온 뒤 다른 곳에서 바뀌었습니다. 다시 불러온 뒤 저장해 주세요.", "path", path);
                    }
                    return WriteChosen(ctx, request, path, bytes);
                }
                case "saveFileAs":
                {
                    byte[] bytes = RequireBase64(request);
                    string path = ui.PromptSaveFile("다른 이름으로 저장", filter, initialDir, GetString(request, "name"));
                    if (path == null) return Cancelled(request);
                    // A save-as target is checked only against the scope and needs no earlier
                    // load. A successful write records it, so later saveFile calls on it work.
                    return WriteChosen(ctx, request, RequireInScope(ctx, path), bytes);
                }
                default:
                    throw new ArgumentException("알 수 없는 요청입니다: " + operation);
            }
        }

        private static string ReadChosen(EditorSessionContext ctx, Dictionary<string, object> request, string path)
        {
            byte[] bytes;
            string errorKo;
            if (!SafeFileStore.ReadBoundedBytesSafe(ctx.Scope, path, MaxReadBytes, out bytes, out errorKo))
            {
                return Reply(request, false, "error", errorKo, "path", path);
            }
            // Recording after a successful read makes the path saveable and removes it from the
            // pending list.
            Record(ctx, path, bytes);
            return Reply(request, true, "path", path, "name", Path.GetFileName(path), "base64", Convert.ToBase64String(bytes));
        }

        private static string WriteChosen(EditorSessionContext ctx, Dictionary<string, object> request, string path, byte[] bytes)
        {
            string errorKo;
            if (!SafeFileStore.WriteBytesSafe(ctx.Scope, path, bytes, out errorKo))
            {
                return Reply(request, false, "error", errorKo, "path", path);
            }
            Record(ctx, path, bytes);
            return Reply(request, true, "path", path);
        }

        private static void Record(EditorSessionContext ctx, string path, byte[] bytes)
        {
            ctx.LoadedPaths.Add(path);
            // The hash is of the bytes as read or as written, so a second save compares against
            // the content of the first one.
            ctx.LastLoadedSha256ByPath[path] = BundleStore.ComputeSha256Lowercase(bytes);
            // Pending entries are removed ignoring letter case, in the same way IsPending matches
            // them.
            ctx.PendingOpenPaths.RemoveAll(p => string.Equals(p, path, StringComparison.OrdinalIgnoreCase));
        }

        private static bool IsPending(EditorSessionContext ctx, string path)
        {
            return ctx.PendingOpenPaths.Exists(p => string.Equals(p, path, StringComparison.OrdinalIgnoreCase));
        }

        private static string AddPending(EditorSessionContext ctx, string path)
        {
            // Queuing the same file twice, in any letter case, leaves one entry. The path is
            // returned for the reply list.
            if (!IsPending(ctx, path)) ctx.PendingOpenPaths.Add(path);
            return path;
        }

        /// <summary>Returns the full path, or throws UnauthorizedAccessException outside the scope.</summary>
        private static string RequireInScope(EditorSessionContext ctx, string path)
        {
            // A context with no scope refuses every path. The check runs on the raw path, and
            // GetFullPath then normalises it, so "/a/b/c/../d.sav" is stored and compared as
            // "/a/b/d.sav".
            if (ctx.Scope == null || !ctx.Scope.IsPathAllowed(path))
            {
                throw new UnauthorizedAccessException("허용된 폴더 밖의 경로입니다.");
            }
            return Path.GetFullPath(path);
        }

        private static string RequirePath(Dictionary<string, object> request)
        {
            string path = GetString(request, "path");
            // Null, a non-string value and "" are all rejected.
            if (string.IsNullOrEmpty(path)) throw new ArgumentException("path");
            return path;
        }

        private static byte[] RequireBase64(Dictionary<string, object> request)
        {
            string base64 = GetString(request, "base64");
            if (base64 == null) throw new ArgumentException("base64");
            try
            {
                return Convert.FromBase64String(base64);
            }
            catch (FormatException ex)
            {
                // Bad base64 is rethrown as ArgumentException, so both entry points report it as a
                // bad request.
                throw new ArgumentException("base64", ex);
            }
        }

        private static string InitialDirectory(ScannedGameEntry entry)
        {
            if (entry == null) return null;
            // The first save candidate becomes the dialog's start folder. With no candidates, the
            // install folder is used, and it may itself be null.
            if (entry.SaveCandidates != null && entry.SaveCandidates.Count > 0) return entry.SaveCandidates[0];
            return entry.InstallDir;
        }

        private static string GetString(Dictionary<string, object> request, string key)
        {
            object value;
            // Values that are not strings, such as numbers or objects, read as null.
            return request.TryGetValue(key, out value) ? value as string : null;
        }

        private static string Cancelled(Dictionary<string, object> request)
        {
            return Reply(request, false, "cancelled", true);
        }

        /// <summary>Builds {id?, ok, name1: value1, ...} from the name and value pairs.</summary>
        private static string Reply(Dictionary<string, object> request, bool ok, params object[] pairs)
        {
            Dictionary<string, object> reply = new Dictionary<string, object>();
            object id;
            // The id is echoed with its original JSON type, number or string. A request without an
            // id gets a reply without one.
            if (request.TryGetValue("id", out id)) reply["id"] = id;
            reply["ok"] = ok;
            // Pairs alternate name then value, and a trailing name without a value is ignored. For
            // example, Reply(req, true, "path", p) gives {"id":…,"ok":true,"path":p}.
            for (int i = 0; i + 1 < pairs.Length; i += 2) reply[(string)pairs[i]] = pairs[i + 1];
            return NewSerializer().Serialize(reply);
        }

        /// <summary>Null for text that is not a JSON object.</summary>
        private static Dictionary<string, object> ParseObject(string json)
        {
            if (string.IsNullOrWhiteSpace(json)) return null;
            try
            {
                // Arrays, strings and numbers deserialize to other types, and the as cast turns
                // them into null. Malformed JSON throws, which also yields null.
                return NewSerializer().DeserializeObject(json) as Dictionary<string, object>;
            }
            catch (Exception)
            {
                return null;
            }
        }

        private static JavaScriptSerializer NewSerializer()
        {
            // The length limit is raised because base64 payloads of files up to 64 MiB far exceed
            // the serializer's default limit.
            return new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
        }
    }
}

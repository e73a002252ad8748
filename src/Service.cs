/*
 * Talks to one JSON web API as a single signed-in account through an HttpClient whose cookie jar
 * holds the session cookie. Every request is built by Request, which adds headers for origin,
 * expected account, billing routes and image-bearing chat. Most calls then go through Json, which
 * turns error statuses into ResponseError and empties the page cache after 401/403 replies or
 * content writes. Owner is the shared state: changing it clears the cache and bumps OwnerVersion.
 * The workspace, export and library paths capture Owner or OwnerVersion before awaiting and
 * compare afterwards, so replies that belong to an earlier account are rejected or not cached.
 * Keep queues bodies that TakeReplyAsync later dequeues in arrival order.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace PelnoFen {
    internal sealed class Service {
        /// <summary>
        /// Carries the HTTP status and the server's optional "code" field; Identity and Logout
        /// catch it only when Status is 401 or 403.
        /// </summary>
        internal sealed class ResponseError : IOException {
            internal readonly int Status;
            internal readonly string Code;
            internal ResponseError(int status, string code, string message) : base(message) { Status = status; Code = code; }
        }
        internal sealed class PagePreview {
            internal readonly JObject Data;
            /// <summary>
            /// True for 30 seconds after construction, measured by the stopwatch that starts when
            /// the field is initialised.
            /// </summary>
            internal bool Fresh { get { return age.Elapsed.TotalSeconds < 30; } }
            readonly Stopwatch age = Stopwatch.StartNew();
            internal PagePreview(JObject data) { Data = data; }
        }
        // The server address is a setting: PELNOFEN_ORIGIN, else the product's own origin.
        internal static readonly string Origin = Environment.GetEnvironmentVariable("PELNOFEN_ORIGIN") ?? "https://app.example";
        readonly HttpClient http;
        /// <summary>
        /// The same container backs the handler, so cookies set by replies are readable here by
        /// Remember and ForgetLogin.
        /// </summary>
        readonly CookieContainer jar = new CookieContainer();
        /// <summary>
        /// Keyed by page name; LibraryIndex stores under "资料与项目" and WarmLibrary tests that same
        /// key.
        /// </summary>
        internal readonly ConcurrentDictionary<string, PagePreview> Pages = new ConcurrentDictionary<string, PagePreview>();
        /// <summary>
        /// Also forgets the shared library fetch, so the next LibraryIndex call starts fresh
        /// instead of joining a request made before the clear.
        /// </summary>
        void ClearPages() { Pages.Clear(); libraryInFlight = null; }
        string owner = "";
        internal long OwnerVersion { get; private set; }
        /// <summary>
        /// Assigning the current value does nothing. A different value clears the cache and
        /// increments OwnerVersion, so a switch A→B→A leaves Owner equal but the version two
        /// higher, which CheckOwner still catches.
        /// </summary>
        internal string Owner { get { return owner; } set { if (owner != value) { ClearPages(); owner = value; OwnerVersion++; } } }
        /// <summary>
        /// Both lists are fetched concurrently for the given account; if either request throws,
        /// Task.WhenAll throws and no partial result is returned.
        /// </summary>
        async Task<JObject> FetchLibrary(string account) {
            var query = "?expectedAccountId=" + Uri.EscapeDataString(account);
            var r = await Task.WhenAll(Json("GET", "/api/files" + query), Json("GET", "/api/projects" + query));
            // A reply lacking either array rejects the whole listing rather than caching half of
            // it.
            if (!(r[0]["files"] is JArray) || !(r[1]["projects"] is JArray)) throw new IOException("资料列表不完整。");
            return new JObject { { "files", r[0]["files"] }, { "projects", r[1]["projects"] } };
        }
        /// <summary>
        /// The one pending library fetch shared by all callers; null when idle or after ClearPages.
        /// </summary>
        Task<JObject> libraryInFlight;
        internal async Task<JObject> LibraryIndex() {
            // A call made while a fetch is pending awaits that same task, so concurrent callers
            // cause one pair of requests.
            var owned = libraryInFlight ?? (libraryInFlight = FetchLibrary(Owner));
            // The finally clears the shared task only if it is still this one, so a newer fetch
            // started after a ClearPages is not dropped.
            try {
                var files = await owned;
                // If ClearPages ran during the await, the result may be out of date, so it is
                // returned to this caller but not cached.
                if (libraryInFlight == owned) Pages["资料与项目"] = new PagePreview(files);
                return files;
            } finally { if (libraryInFlight == owned) libraryInFlight = null; }
        }
        /// <summary>
        /// Fire-and-forget prefetch: it does nothing without an owner, with the page already
        /// cached, or with a fetch pending, and any failure is swallowed.
        /// </summary>
        internal async void WarmLibrary() {
            if (Owner == "" || Pages.ContainsKey("资料与项目") || libraryInFlight != null) return;
            try {
                await LibraryIndex();
            } catch { }
        }
        internal Service() {
            // ServicePointManager is process-wide, so this sets TLS 1.2 for every connection the
            // process makes through it.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            // Redirects are not followed, so a 3xx reply is not a success status and Check turns
            // it into a ResponseError.
            http = new HttpClient(new HttpClientHandler {
                CookieContainer = jar, AllowAutoRedirect = false,
                AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate
            });
            http.BaseAddress = new Uri(Origin);
            http.Timeout = TimeSpan.FromMinutes(3);
            // Restores the session that Remember saved; a missing or empty value leaves the jar
            // without a session cookie.
            var saved = (string)LocalState.Read("login").GetValue("session");
            if (!string.IsNullOrEmpty(saved)) jar.Add(http.BaseAddress, new Cookie("aurora_session", saved, "/"));
        }
        /// <summary>
        /// The signed-in account id, or "" when the server no longer knows the session.
        /// </summary>
        internal async Task<string> Identity() {
            // A reply without account.id also yields "", the same as an unknown session.
            try { return (string)(await Json("GET", "/api/account")).SelectToken("account.id") ?? ""; }
            catch (ResponseError e) when (e.Status == 401 || e.Status == 403) { return ""; }
        }
        internal void SetOwner(string account) { Owner = account; }
        internal async Task<JArray> Models() { return (JArray)(await Json("GET", "/api/chat"))["catalog"]; }
        /// <summary>
        /// Expiring the cookie stops the jar from sending it, and writing an empty object means the
        /// next constructor restores no session.
        /// </summary>
        internal void ForgetLogin() { ClearPages(); var s = jar.GetCookies(http.BaseAddress)["aurora_session"]; if (s != null) s.Expired = true; LocalState.Write("login", new JObject()); }
        /// <summary>
        /// Saves "" when there is no cookie, which the constructor treats as no session.
        /// </summary>
        internal void Remember() { var s = jar.GetCookies(http.BaseAddress)["aurora_session"]; LocalState.Write("login", new JObject { { "session", s == null ? "" : s.Value } }); }
        HttpRequestMessage Request(string method, string path, JObject body) {
            var m = new HttpRequestMessage(new HttpMethod(method), path);
            // Some browser filters guard cross-site requests; a native client has
            // no site to forge, so it announces the app's own origin instead.
            m.Headers.Add("Origin", Origin);
            // Matches the cash payment prefix and exactly "/api/billing" with or without a query
            // string; any other path starting "/api/billing" gets no client header.
            if (path.StartsWith("/api/payments/cash", StringComparison.Ordinal) || path == "/api/billing" || path.StartsWith("/api/billing?", StringComparison.Ordinal)) {
                m.Headers.Add("X-Yonder-Client", "windows");
            }
            // 退出或切换账户期间，已发出的请求绝不能把旧 JSON 写入新账户。
            if (Owner != "") m.Headers.Add("X-Yonder-Expected-Account", Owner);
            // The media header is added once, at the first message whose "images" is an array,
            // however many messages carry images.
            if (path == "/api/chat" && body != null && body.SelectToken("messages") is JArray) {
                // attached images must be inspected by the model; ask the
                // server to choose the vision-capable route for this turn.
                foreach (JObject mm in (JArray)body["messages"]) if (mm["images"] is JArray) { m.Headers.Add("X-Yonder-Media", "1"); break; }
            }
            // GET requests pass a null body and so carry no content.
            if (body != null) m.Content = new StringContent(body.ToString(Formatting.None), Encoding.UTF8, "application/json");
            return m;
        }
        /// <summary>
        /// Success is any 2xx status. Otherwise the server's JSON "error" and "code" are used; a
        /// non-JSON body leaves code null and produces a generic message containing the status
        /// number.
        /// </summary>
        static async Task Check(HttpResponseMessage res) {
            if (res.IsSuccessStatusCode) return;
            string raw = await res.Content.ReadAsStringAsync(), msg = null, code = null;
            try { var j = JObject.Parse(raw); msg = (string)j["error"]; code = (string)j["code"]; } catch (JsonException) { }
            throw new ResponseError((int)res.StatusCode, code, msg ?? "服务返回 " + (int)res.StatusCode + "，请核对登录和连接。");
        }
        /// <summary>
        /// Order matters: on 401/403 the cache is cleared before Check throws, and write-caused
        /// clears happen only after a successful status. The success body must parse as a JSON
        /// object, or JObject.Parse throws.
        /// </summary>
        internal async Task<JObject> Json(string method, string path, JObject body = null, CancellationToken cancellation = default(CancellationToken)) {
            using (var m = Request(method, path, body))
            using (var res = await http.SendAsync(m, cancellation)) {
                if (res.StatusCode == HttpStatusCode.Unauthorized || res.StatusCode == HttpStatusCode.Forbidden) ClearPages();
                await Check(res);
                // write endpoints change server-side content, so remove every cached page
                // and drop shared fetches that the server may answer with older data
                if (method != "GET" && (path.StartsWith("/api/files") || path.StartsWith("/api/projects") || path.StartsWith("/api/work-") || path.StartsWith("/api/agent/tasks") || path.StartsWith("/api/account/hub"))) ClearPages();
                return JObject.Parse(await res.Content.ReadAsStringAsync());
            }
        }
        /// <summary>
        /// Streams the account export into output without buffering it whole; expected must be the
        /// current non-empty Owner.
        /// </summary>
        internal async Task DownloadAccountExport(string expected, Stream output, CancellationToken token) {
            // Captured before any await so a sign-out and sign-in during the download is detected
            // even if the same account returns.
            long generation = OwnerVersion;
            if (expected == "" || Owner != expected) throw new IOException("请重新登录后导出。");
            using (var m = Request("POST", "/api/account/export", new JObject { { "expectedAccountId", expected } }))
            using (var res = await http.SendAsync(m, HttpCompletionOption.ResponseHeadersRead, token)) {
                await Check(res);
                if (res.Content.Headers.ContentType == null || res.Content.Headers.ContentType.MediaType != "application/json") throw new IOException("服务未返回账户文件。");
                using (var stream = await res.Content.ReadAsStreamAsync())
                using (token.Register(stream.Dispose)) {
                    var buffer = new byte[65536];
                    int read; long total = 0;
                    while ((read = await stream.ReadAsync(buffer, 0, buffer.Length, token)) > 0) {
                        total += read;
                        // The limit is checked before the chunk is written: with 63,990,000 bytes
                        // already written, a 65,536-byte read brings the total over 64,000,000, so
                        // that chunk is not written and the method throws.
                        if (total > 64000000) throw new IOException("账户文件超过导出大小限制。");
                        await output.WriteAsync(buffer, 0, read, token);
                    }
                }
            }
            // Makes a cancellation that ended the loop without an exception still surface as
            // cancellation instead of a completed export.
            token.ThrowIfCancellationRequested();
            // The data is already in output; this throw tells the caller it was read under a
            // session that has since changed.
            if (Owner != expected || OwnerVersion != generation) throw new IOException("登录账户已改变，请重新导出。");
        }
        internal async Task<byte[]> DownloadWork(string path, int expectedBytes, string sha256) {
            // Size must be 1 to 24,000 bytes, and the hash exactly 64 lowercase hex characters,
            // anchored by \A and \z.
            if (expectedBytes < 1 || expectedBytes > 24000 || !Regex.IsMatch(sha256, @"\A[a-f0-9]{64}\z")) throw new IOException("成果大小或校验值无效。");
            using (var m = Request("GET", path, null))
            using (var cancel = new CancellationTokenSource(TimeSpan.FromSeconds(30)))
            using (var res = await http.SendAsync(m, HttpCompletionOption.ResponseHeadersRead, cancel.Token)) {
                await Check(res);
                if (res.Content.Headers.ContentType == null || res.Content.Headers.ContentType.MediaType != "application/octet-stream") throw new IOException("服务器未返回成果文件。");
                var bytes = new byte[expectedBytes];
                using (var stream = await res.Content.ReadAsStreamAsync()) {
                    int total = 0;
                    while (total < expectedBytes) {
                        int n = await stream.ReadAsync(bytes, total, expectedBytes - total, cancel.Token);
                        // A zero read before expectedBytes arrive means the body was shorter than
                        // promised.
                        if (n == 0) throw new IOException("下载中断，请重试原成果。");
                        total += n;
                    }
                    // Probing one more byte catches a body longer than expectedBytes.
                    if (await stream.ReadAsync(new byte[1], 0, 1, cancel.Token) != 0) throw new IOException("成果大小已变化。");
                }
                // The hash is rendered as dash-free lowercase hex to compare with the already
                // validated lowercase sha256.
                using (var sum = SHA256.Create())
                    if (BitConverter.ToString(sum.ComputeHash(bytes)).Replace("-", "").ToLowerInvariant() != sha256)
                        throw new IOException("成果校验失败，请重新读取。");
                return bytes;
            }
        }
        /// <summary>
        /// Reads the chat reply as one JSON object per line. Each event, including "error" and
        /// "done", is passed to apply before its type is acted on; "error" then throws with its
        /// message and "done" ends the loop.
        /// </summary>
        internal async Task Stream(JObject body, Func<JObject, Task> apply, CancellationToken token) {
            using (var m = Request("POST", "/api/chat", body))
            using (var res = await http.SendAsync(m, HttpCompletionOption.ResponseHeadersRead, token)) {
                await Check(res);
                using (var stream = await res.Content.ReadAsStreamAsync())
                using (token.Register(stream.Dispose))
                using (var reader = new StreamReader(stream))
                    while (true) {
                        token.ThrowIfCancellationRequested();
                        string line;
                        try { line = await reader.ReadLineAsync(); }
                        catch (IOException e) { throw new IOException("连接意外中断，请检查网络。", e); }
                        // End of stream before a "done" event counts as a broken connection.
                        if (line == null) throw new IOException("连接意外中断，请检查网络。");
                        if (string.IsNullOrWhiteSpace(line)) continue;
                        // A non-blank line that is not a JSON object throws out of Stream.
                        var evt = JObject.Parse(line);
                        string kind = (string)evt["type"];
                        await apply(evt);
                        if (kind == "error") throw new IOException((string)evt["message"] ?? "生成失败");
                        if (kind == "done") break;
                    }
            }
        }
        /// <summary>
        /// CheckOwner also requires the reply's accountId to equal the owner captured before the
        /// request.
        /// </summary>
        internal async Task<JObject> Workspace() {
            string expected = Owner; long generation = OwnerVersion;
            var result = await Json("GET", "/api/workspace?sync=1&expectedAccountId=" + Uri.EscapeDataString(expected));
            CheckOwner(expected, generation, result);
            return result;
        }
        /// <summary>
        /// thread is the local copy and original the copy this device last saw. If the server copy
        /// equals thread, nothing is sent. If it equals original, it is replaced or appended and
        /// written back. Otherwise the method throws. A new thread with a null original matches a
        /// missing server row and is appended.
        /// </summary>
        internal async Task Sync(JObject thread, JToken original) {
            string expected = Owner; long generation = OwnerVersion;
            var loaded = await Workspace();
            CheckOwner(expected, generation, loaded);
            var workspace = loaded["workspace"] as JObject;
            // When the server has no workspace yet, a fresh one is built with this thread as the
            // active session.
            if (workspace == null) workspace = new JObject { { "version", 2 }, { "sessions", new JArray() }, { "projects", new JArray() }, { "activeId", thread["id"] }, { "activeProjectId", JValue.CreateNull() }, { "theme", "light" }, { "modelId", thread["modelId"] }, { "systemPrompt", "" } };
            var sessions = (JArray)workspace["sessions"];
            var existing = Find(sessions, (string)thread["id"]);
            // If the visible baseline differs, serialize writers instead of
            // clobbering another device's newer copy.
            if (!JToken.DeepEquals(existing, thread)) {
                if (!JToken.DeepEquals(existing, original)) throw new IOException("这段对话已在另一台设备更新。本机版本已保存，可另存为新对话。");
                if (existing == null) sessions.Add(thread.DeepClone()); else existing.Replace(thread.DeepClone());
                if (thread.Value<int?>("version") == 2 && thread.Value<int?>("version") != null) workspace["version"] = 2;
                // Sends the revision that was read together with the edited workspace and the
                // expected account.
                var result = await Json("PUT", "/api/workspace", new JObject { { "workspace", workspace }, { "revision", loaded["revision"] }, { "expectedAccountId", expected }, { "sync", true } });
                CheckOwner(expected, generation, result);
            }
        }
        /// <summary>
        /// Blanks each selected session only if the server copy still equals the given original;
        /// any mismatch throws before the PUT, so nothing is written.
        /// </summary>
        internal async Task<JObject> TrashHistory(List<JObject> originals) {
            string expected = Owner; long generation = OwnerVersion;
            var loaded = await Workspace();
            CheckOwner(expected, generation, loaded);
            var workspace = loaded["workspace"] as JObject;
            // Without a workspace every lookup returns null, so any selected session fails the
            // check.
            var sessions = workspace == null ? null : workspace["sessions"] as JArray;
            // One timestamp is shared by every session trashed in this call.
            long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            foreach (JObject original in originals) {
                var live = Find(sessions, (string)original["id"]);
                // Only an unchanged, not yet purged session snapshot may be hidden.
                if (live == null || live.Value<long?>("purgedAt").GetValueOrDefault() != 0 || !JToken.DeepEquals(live, original)) throw new IOException("所选对话已在其他设备更改，请刷新后重新选择。");
                // The row stays in the array as a purged tombstone with its content cleared,
                // rather than being removed.
                live["deletedAt"] = now; live["purgedAt"] = now; live["updatedAt"] = now;
                live["messages"] = new JArray();
                live["draft"] = ""; live["title"] = "已删除的对话"; live["pinned"] = false;
                foreach (string field in new[] { "attachments", "review", "file", "projectId" }) live.Remove(field);
            }
            var sent = await Json("PUT", "/api/workspace", new JObject { { "workspace", workspace }, { "revision", loaded["revision"] }, { "expectedAccountId", expected }, { "sync", true } });
            CheckOwner(expected, generation, sent);
            // Re-reads after the write so the caller gets the server's state, again checked
            // against the captured owner.
            var read = await Workspace(); CheckOwner(expected, generation, read); return read;
        }
        /// <summary>
        /// Ends this device's server session through the login-sessions routes: the session the
        /// server marks current is disconnected. A session the server no longer knows (401/403, as
        /// in Identity) is already ended.
        /// </summary>
        internal async Task Logout() {
            try {
                // Looks at up to five sessions and disconnects only the first marked current; if
                // none is marked, nothing is disconnected.
                var list = await Json("GET", "/api/account/sessions?expectedAccountId=" + Uri.EscapeDataString(Owner) + "&limit=5");
                foreach (JObject session in list["sessions"] as JArray ?? new JArray())
                    if ((string)session["is_current"] == "true") { await Json("POST", "/api/account/sessions/disconnect", new JObject { { "sessionId", session["id"] } }); return; }
            } catch (ResponseError e) when (e.Status == 401 || e.Status == 403) { }
        }
        internal Task<JObject> ActivityJsonAsync(string path) { return Json("GET", path); }
        internal Task<JObject> AccountPostAsync(string path, string json) { return Json("POST", path, JObject.Parse(json)); }
        readonly ConcurrentQueue<JObject> kept = new ConcurrentQueue<JObject>();
        /// <summary>
        /// Sends without throwing on a refusal and returns the HTTP status; TakeReplyAsync then hands
        /// over the reply's body, in the order the replies arrived, so overlapping calls (the
        /// statement's two tabs) each get their own. A lost connection still throws.
        /// </summary>
        internal Task<long> PostAsync(string path, JObject body, object origin = null) { return Keep("POST", path, body); }
        internal Task<long> GetAsync(string path) { return Keep("GET", path, null); }
        /// <summary>
        /// Returns the oldest queued body whatever status is passed, or an empty object when the
        /// queue is empty.
        /// </summary>
        internal Task<JObject> TakeReplyAsync(long status) { return Task.FromResult(kept.TryDequeue(out var body) ? body : new JObject()); }
        /// <summary>
        /// Unlike Json, error statuses do not throw, and an empty or non-JSON body queues an empty
        /// object. A failed send throws before anything is queued.
        /// </summary>
        async Task<long> Keep(string method, string path, JObject body) {
            using (var m = Request(method, path, body))
            using (var res = await http.SendAsync(m)) {
                if (res.StatusCode == HttpStatusCode.Unauthorized || res.StatusCode == HttpStatusCode.Forbidden) ClearPages();
                var reply = new JObject(); try { reply = JObject.Parse(await res.Content.ReadAsStringAsync()); } catch (JsonException) { }
                kept.Enqueue(reply); return (long)res.StatusCode;
            }
        }
        internal Task<JObject> ChargesJsonAsync(string path) { return Json("GET", path); }
        /// <summary>
        /// Fails when no owner was captured, the owner or version changed since capture, or the
        /// reply names another account.
        /// </summary>
        void CheckOwner(string expected, long version, JObject envelope) {
            if (expected == "" || Owner != expected || OwnerVersion != version || (string)envelope["accountId"] != expected)
                throw new IOException("账号已变更，请重新读取。");
        }
        /// <summary>
        /// Returns the first row whose id matches, or null for null rows or no match.
        /// </summary>
        internal static JObject Find(JArray rows, string id) {
            if (rows != null) foreach (JObject s in rows) if ((string)s["id"] == id) return s;
            return null;
        }
    }
}

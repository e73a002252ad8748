/*
 * Sends a new question, or retries or continues an interrupted reply, and streams the answer into
 * the active session. Send checks the draft, the account, the model, the project instructions and
 * the size limits. It then builds the request history, appends the user and assistant messages,
 * streams through the handler and finishes on the UI dispatcher. A 409
 * "model_unavailable_before_dispatch" error undoes those steps and refreshes the model catalog.
 * OpenLinkedSession opens a session named by an external link after checking the remote workspace,
 * and DeferredLaunch runs such a launch again later. All of them share `active`, `Messages`,
 * `streaming` and the launch ticket.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Documents;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
namespace PelnoFen {
    internal sealed partial class Chat {
        /// <summary>
        /// A null interrupted means a fresh question taken from Input; otherwise interrupted is an
        /// assistant reply to retry or continue. The context object carries prior, resume, user,
        /// reply and the stream and sync errors into the handler and the finish callbacks.
        /// </summary>
        private async Task Send(JObject interrupted) {
            ReplyContext context = new ReplyContext();
            context.Host = this;
            if (Busy) {
                return;
            }
            // If the question behind interrupted can't be recovered, sending stops with a note
            // instead of falling back to the current input box.
            context.prior = ((interrupted == null) ? null : RecoveryQuestion(interrupted));
            if (interrupted != null && context.prior == null) {
                Note("原回复或可用型号已变化，请重新核对。");
                return;
            }
            // A reply with partial text is continued with a fixed instruction; a blank one
            // re-sends the original question's text as it stands.
            context.resume = (context.prior != null && !string.IsNullOrWhiteSpace((string)interrupted["text"]));
            string text = ((context.prior == null) ? Input.Text.Trim() : (context.resume ? "请从中断处继续回答，直接写后面的内容。" : ((string)context.prior["text"])));
            // Retries never take draft files.
            List<JObject> files = ((context.prior == null) ? Chat.DraftFiles(active) : new List<JObject>());
            JObject file = ((files.Count == 1) ? files[0] : null);
            // Files become structured attachments only when every file has an id; a lone file
            // without an id is inlined as text below.
            JArray attachments = ((files.Count > 0 && files.All((JObject f) => f["id"] != null)) ? new JArray(from f in files
            select f.DeepClone()) : null);
            if (attachments != null && text.Length == 0) {
                text = "请阅读附件。";
            }
            // Example: empty input and one file "a.txt" without an id gives "请阅读附件。\n\n附件：a.txt\n"
            // followed by the file text.
            if (file != null && attachments == null) {
                text = text + (text == "" ? "请阅读附件。" : "") + "\n\n附件：" + file["name"] + "\n" + file["text"];
            }
            if (text.Length == 0) {
                return;
            }
            // An empty owner means no account is signed in, so the account flow opens instead of
            // sending.
            if (api.Owner == "") {
                Account();
                return;
            }
            JObject model = Selected();
            if (model == null) {
                if (MemberModelsUnavailable()) {
                    ShowPausedMemberModels();
                    return;
                }
                Note("请选择可用模型，提问已保留。");
                Choose();
                return;
            }
            if (VisionUnavailable()) {
                Note("请选择支持识图的模型，草稿与图片已保留。");
                return;
            }
            // Sessions holding review or canvas messages are not sent from this path at all.
            if (Messages.Any((JToken m) => m["review"] != null || m["canvasId"] != null)) {
                Note("请在原工作区继续这段带复核或作品上下文的对话。");
                return;
            }
            string prompt = systemPrompt;
            string projectId = (string)active["projectId"];
            if (!string.IsNullOrEmpty(projectId)) {
                JObject project = Service.Find(projects, projectId);
                if (project == null) {
                    Note("当前项目不可读取，请同步后再试。");
                    return;
                }
                JToken instructions = project["instructions"];
                // Instructions may be absent; if present they must be a string of at most 1000
                // characters with no NUL character.
                if (instructions != null && (instructions.Type != JTokenType.String || ((string)instructions).Length > 1000 || ((string)instructions).Contains("\0"))) {
                    Note("项目指令格式无效，请在项目设置中检查。");
                    return;
                }
                if (!string.IsNullOrWhiteSpace((string)instructions)) {
                    prompt = prompt + "\n\n【用户设置的项目专用指令；与通用回复偏好冲突时，优先遵循本项目指令。】\n" + (string)instructions;
                }
            }
            // The 2000 limit applies to the base prompt plus the appended project block.
            if (prompt.Length > 2000) {
                Note("项目指令与回复偏好合计不能超过 2000 字。");
                return;
            }
            string modelId = (string)model["id"];
            JArray history = new JArray();
            bool textOnly = false;
            // History stops at the prior question so a retry doesn't repeat it or later messages.
            // Messages with a non-zero deletedAt are skipped, and so are messages with no text and
            // no attachments. Continuation data is kept only when the same model produced it;
            // otherwise textOnly makes the user confirm.
            foreach (JToken token in Messages) {
                JObject message = (JObject)token;
                if (message == context.prior) {
                    break;
                }
                if ((message.Value<long?>("deletedAt") ?? 0L) == 0L) {
                    if (string.IsNullOrEmpty((string)message["text"]) && (((message["attachments"] as JArray) ?? new JArray()).Count == 0)) {
                        continue;
                    }
                    JObject row = ChatImages.SavedInputRow(message);
                    if (message["continuation"] is JObject) {
                        if ((string)message["modelId"] == modelId) {
                            row["continuation"] = message["continuation"];
                        } else {
                            textOnly = true;
                        }
                    }
                    history.Add(row);
                }
            }
            if (textOnly && MessageBoxResult.Yes != MessageBox.Show(win, "所选模型只能接收这段对话的可见文字。继续发送？", "模型上下文", MessageBoxButton.YesNo)) {
                return;
            }
            string sent = text;
            // Example: a 5000-character partial reply gives start 3000; if index 3000 is a low
            // surrogate, start moves to 3001 so the surrogate pair isn't split.
            if (context.resume) {
                history.Add(ChatImages.SavedInputRow(context.prior));
                string previous = (string)interrupted["text"];
                int start = Math.Max(0, previous.Length - 2000);
                if (start > 0 && char.IsLowSurrogate(previous[start])) {
                    start++;
                }
                sent = text + "\n\n上次回答的末尾：\n" + previous.Substring(start);
            }
            // A plain retry re-sends the saved prior row; new questions and continuations send
            // `sent` along with any attachments.
            history.Add((context.prior != null && !context.resume) ? ChatImages.SavedInputRow(context.prior) : ChatImages.InputRow("user", sent, attachments));
            // Web research is "auto" only when the automaticWeb setting is true, the request is
            // not a continuation, and any retried question had no research sources.
            bool web = (!context.resume && (context.prior == null || ((context.prior.SelectToken("research.sources") as JArray) ?? new JArray()).Count == 0) && state.Value<bool?>("automaticWeb") == true);
            JObject request = new JObject();
            request.Add("modelId", modelId);
            request.Add("messages", history);
            request.Add("systemPrompt", prompt);
            request.Add("webResearch", web ? "auto" : "off");
            request["expectedFunding"] = (string)model["funding"];
            // The image limits cover the whole history: at most 6 images and at most 900000
            // data-URL characters in total.
            List<JToken> images = history.OfType<JObject>().SelectMany<JObject, JToken>((JObject m) => (m["images"] as JArray) ?? new JArray()).ToList();
            if (images.Count > 6 || images.Sum((JToken m) => ((string)m["dataUrl"] ?? "").Length) > 900000) {
                Note("本次对话中的图片超过限制，请新建对话或减少附件。");
                return;
            }
            // Size is measured on a copy without images, so the real request keeps them. Each
            // assistant message may have up to 1000000 characters, other messages up to 20000, and
            // the whole serialized request up to 2000000 UTF-8 bytes.
            JObject measured = (JObject)request.DeepClone();
            foreach (JToken token in (JArray)measured["messages"]) {
                ((JObject)token).Remove("images");
            }
            if (history.Any((JToken m) => ((string)m["content"]).Length > (((string)m["role"] == "assistant") ? 1000000 : 20000)) || Encoding.UTF8.GetByteCount(measured.ToString(Formatting.None)) > 2000000) {
                Note("这次发送的正文或附件超过请求大小限制，请缩短本次输入。");
                return;
            }
            // These values are captured before any change so the 409 path can restore the title,
            // draft, file and pending entry.
            string draft = Input.Text;
            string title = (string)active["title"];
            JToken draftFile = active["file"];
            JObject pending = (JObject)state["pending"];
            string sessionId = (string)active["id"];
            bool wasPending = (pending.Property(sessionId) != null);
            // When the model is chosen automatically and its funding qualifies, that model and
            // policy are pinned to the session.
            if (AutomaticModel() && Chat.AutomaticFunding((string)model["funding"])) {
                active["modelId"] = modelId;
                active["modelPolicy"] = (string)model["funding"];
            }
            context.user = new JObject();
            context.user.Add("id", Chat.Id());
            context.user.Add("role", "user");
            context.user.Add("text", text);
            context.user.Add("modelId", modelId);
            context.user.Add("status", "complete");
            if (attachments != null) {
                context.user["attachments"] = attachments;
            }
            context.reply = new JObject();
            context.reply.Add("id", Chat.Id());
            context.reply.Add("role", "assistant");
            context.reply.Add("text", "");
            context.reply.Add("modelId", modelId);
            context.reply.Add("status", "streaming");
            // The first message titles the session with its first 44 characters.
            if (Messages.Count == 0) {
                active["title"] = text.Substring(0, Math.Min(44, text.Length));
            }
            // A plain retry reuses the existing question, so only the new reply is appended.
            if (context.prior == null || context.resume) {
                Messages.Add(context.user);
            }
            Messages.Add(context.reply);
            if (context.prior == null) {
                active["draft"] = "";
                active.Remove("file");
            }
            active["updatedAt"] = Chat.Now();
            // liveBody is cleared here and used after Render, so Render must supply the live reply
            // view.
            streaming = new CancellationTokenSource();
            liveBody = null;
            context.streamError = null;
            try {
                StreamHandler handler = new StreamHandler();
                handler.Context = context;
                Pending();
                renderedThread = null;
                Render();
                Note("正在等待回复…");
                FlowDocument document = new FlowDocument(new Paragraph());
                document.PagePadding = new Thickness(0.0);
                liveBody.Document = document;
                // The handler's counters and stopwatches start fresh for each stream. api.Stream
                // feeds every event to Dispatch. Any exception, including cancellation, is stored
                // instead of thrown, so the finishing steps below still run.
                handler.displayed = 0;
                handler.Accumulator = new StringBuilder();
                handler.tick = Stopwatch.StartNew();
                handler.checkpoint = Stopwatch.StartNew();
                await api.Stream(request, handler.Dispatch, streaming.Token);
            }
            catch (Exception ex) {
                context.streamError = ex;
            }
            Service.ResponseError error = (context.streamError as Service.ResponseError);
            // Rollback: the appended messages are removed and the old title is restored, as if the
            // send never happened.
            if (error != null && error.Code == "model_unavailable_before_dispatch" && error.Status == 409) {
                context.reply.Remove();
                if (context.prior == null || context.resume) {
                    context.user.Remove();
                }
                active["title"] = title;
                // Input typed while waiting (the draft was cleared earlier) means the failed
                // question goes to a new branch titled "待重发 · " plus up to 44 characters of it.
                // The branch also gets copied history and the model and project fields. Otherwise
                // the draft returns to the active session.
                bool branched = (context.prior == null && !string.IsNullOrEmpty((string)active["draft"]));
                if (context.prior == null) {
                    JObject branch = active;
                    if (branched) {
                        branch = Chat.Blank();
                        branch["title"] = "待重发 · " + (string.IsNullOrWhiteSpace(draft) ? title : draft.Substring(0, Math.Min(44, draft.Length)));
                        branch["localDraftBranch"] = true;
                        branch["messages"] = Chat.CopyBranchHistory(Messages);
                        foreach (string prop in new string[] { "modelId", "modelPolicy", "projectId" }) {
                            if (active[prop] != null) {
                                branch[prop] = active[prop].DeepClone();
                            }
                        }
                        Sessions.Add(branch);
                    }
                    branch["draft"] = draft;
                    if (draftFile != null) {
                        branch["file"] = draftFile;
                    }
                }
                // The pending entry is removed only if it was absent before this send.
                if (!wasPending) {
                    pending.Remove(sessionId);
                }
                streaming.Dispose();
                streaming = null;
                // loading stays true while the catalog is refetched; the finally block clears it
                // and shows the notice, with an extra phrase if the refresh failed.
                loading = true;
                Save();
                Render();
                string notice = error.Message + (branched ? " 新写的内容已保留，原问题可在历史的「待重发」中打开。" : " 原内容已保留。");
                try {
                    try {
                        JObject response = await api.Json("GET", "/api/chat", null, default(CancellationToken));
                        catalog = (JArray)response["catalog"];
                    }
                    catch (Exception) {
                        notice += " 模型列表暂时无法刷新。";
                    }
                }
                finally {
                    loading = false;
                    Render();
                    Note(notice);
                }
                return;
            }
            // Normal path, run in order on the dispatcher: finish the stream, save to the remote
            // with any error captured, then report through FinishSync.
            await win.Dispatcher.InvokeAsync(context.FinishStream);
            context.syncError = null;
            try {
                await win.Dispatcher.InvokeAsync(SaveRemote).Task.Unwrap();
            }
            catch (Exception ex) {
                context.syncError = ex;
            }
            await win.Dispatcher.InvokeAsync(context.FinishSync);
        }
        /// <summary>
        /// ticket and owner identify the launch that started this call; they are checked again
        /// after each await.
        /// </summary>
        private async Task OpenLinkedSession(ExternalTarget target, long ticket, string owner) {
            JObject current = active;
            try {
                JObject response = await api.Workspace();
                // Returns quietly if a newer launch began, the account or profile changed, the
                // window is hidden, or the user switched sessions during the request.
                if (launchSequence != ticket || owner != api.Owner || profile != owner || !win.IsVisible || active != current) {
                    return;
                }
                // While busy, or while another window is visible, the target is queued again
                // rather than opened.
                if (Busy || Application.Current.Windows.Cast<Window>().Any(IsOtherVisibleWindow)) {
                    pendingLaunch = target;
                    DispatchLaunch();
                    return;
                }
                JObject workspace = (response["workspace"] as JObject);
                JArray sessions = (workspace == null) ? null : (workspace["sessions"] as JArray);
                JObject remoteSession = Service.Find(sessions, target.Session);
                // The remote copy must be readable, and a local copy, if one exists, must be
                // readable too, so a local deletion is respected.
                if (!Chat.ReadableSession(remoteSession)) {
                    Note("当前账号中找不到这段对话，或它已删除。");
                    return;
                }
                JObject localSession = Service.Find(Sessions, target.Session);
                if (localSession != null && !Chat.ReadableSession(localSession)) {
                    Note("这段对话已在本机删除。");
                    return;
                }
                // Local state is saved, the remote workspace is merged in, and the target is
                // looked up again in the merged list before a second save.
                Save();
                Merge(workspace);
                Open(Service.Find(Sessions, target.Session));
                Save();
                Input.Focus();
            }
            catch (Exception) {
                // Errors are reported only when this launch is still current.
                if (launchSequence == ticket && owner == api.Owner && profile == owner) {
                    Note("未能核对这段对话。请检查网络，再打开原链接。");
                }
            }
        }
        /// <summary>
        /// Holds a launch for later. When run, it dispatches only if its ticket still matches
        /// launchSequence and an account is signed in, and it stamps the target with the current
        /// owner.
        /// </summary>
        private sealed class DeferredLaunch {
            public ExternalTarget target;
            public long ticket;
            public Chat host;
            public void DispatchWhenCurrent() {
                if (host.launchSequence == ticket && !string.IsNullOrEmpty(host.api.Owner)) {
                    target.Owner = host.api.Owner;
                    host.pendingLaunch = target;
                    host.DispatchLaunch();
                }
            }
        }
    }
}

/*
 * Builds the desk pages for the signed-in account: a list drawn from a per-page cache and
 * refreshed from the service, a file preview that checks the server copy against its listed size
 * and SHA-256 before showing it, and reminder forms that submit through SaveAccount. Two counters
 * drop stale async results: requestNumber tickets belong to list loads, and generation is captured
 * by Preview and SaveResource and compared after each await. The owner account id is checked
 * against hub responses and sent with every save.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using Newtonsoft.Json.Linq;

namespace PelnoFen {
    internal sealed partial class Chat {
        sealed partial class DesktopPage {
            /// <summary>
            /// Shows the loading text only if this same load is still pending after 450 ms, so fast
            /// responses never flash it.
            /// </summary>
            async void ShowSlowRead(int ticket) {
                await Task.Delay(450);
                if (Current && listing && ticket == requestNumber && !receivedList) status.Text = "正在载入列表…";
            }
            async void Load(bool force) {
                // Each load takes a new ticket, and any response whose ticket is no longer the
                // latest is ignored.
                int ticket = ++requestNumber;
                Service.PagePreview cached; chat.api.Pages.TryGetValue(page, out cached);
                // Paints the cached copy right away, or an empty list when nothing is cached,
                // before the network request starts.
                PaintList(cached == null ? null : cached.Data);
                // A fresh cache is enough unless the caller forces a reload.
                if (cached != null && cached.Fresh && !force) return;
                if (cached == null) ShowSlowRead(ticket);
                try {
                    JObject data = page == "资料与项目" ? await chat.api.LibraryIndex()
                        : await chat.api.Json("GET", "/api/account/hub" + query, null);
                    JObject responseData = data;
                    if (page != "资料与项目") {
                        // A hub response is rejected if it belongs to another account or lacks a
                        // reminders array, so the error path runs instead of caching it.
                        if ((string)data["accountId"] != owner || !(data.SelectToken("hub.reminders") is JArray)) throw new IOException("提醒列表未能核对。");
                        responseData = (JObject)data["hub"];
                    }
                    if (!Current || ticket != requestNumber) return;
                    chat.api.Pages[page] = new Service.PagePreview(responseData);
                    // Repaints only when the data differs from what was already drawn from the
                    // cache.
                    if (listing && (cached == null || !JToken.DeepEquals(responseData, cached.Data))) PaintList(responseData);
                } catch (Exception error) {
                    if (!Current || !listing || ticket != requestNumber) return;
                    // Bumping the counter here keeps a pending ShowSlowRead from overwriting the
                    // error text.
                    ++requestNumber; Service.ResponseError e = error as Service.ResponseError;
                    // On 401 or 403 the cached list is cleared and treated as absent, so the full
                    // error is shown instead of the stale-data notice.
                    if (e != null && (e.Status == 401 || e.Status == 403)) { PaintList(null); cached = null; }
                    status.Text = cached == null ? Error(error) : "未能同步，显示上次的记录。";
                    Command("重试", Load);
                }
            }
            void OpenAfterSignIn() { chat.SignInOrRegister(() => chat.OpenDesk(page)); }
            /// <summary>
            /// The settings page has no list of its own, so it opens the library desk instead of
            /// reloading.
            /// </summary>
            void OpenOrLoad() { if (page == "设置") chat.OpenDesk("资料与项目"); else Load(); }
            async void Preview(JObject f) {
                // The generation is read after Reset, so the checks after the await only pass if
                // no other view has been built since.
                Reset(); int generation = this.generation;
                Command(project == null ? "返回资料" : "返回项目", Browse); Group((string)f["name"]);
                status.Text = "正在校验文件…";
                try {
                    JObject document = await chat.api.Json("GET", "/api/files" + query + "&action=visible&id=" + WorkParam(f, "id"), null);
                    if (!Current || generation != this.generation) return;
                    JToken file = document["file"];
                    // The returned file must have string content and the same id as the listing
                    // entry being previewed.
                    if (file == null || file["content"] == null || file["content"].Type != JTokenType.String
                        || (string)file["id"] != (string)f["id"]) throw new IOException("文件已变化，请刷新资料。");
                    string content = (string)file["content"]; byte[] bytes = Encoding.UTF8.GetBytes(content);
                    // Size is compared in UTF-8 bytes, and the hash as lowercase hex without
                    // dashes, matching the "sha256" field of the listing entry.
                    using (SHA256 sha = SHA256.Create()) if (bytes.LongLength != (long)f["size"]
                        || BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", "").ToLowerInvariant() != (string)f["sha256"])
                            throw new IOException("文件校验失败，请刷新资料。");
                    status.Text = Size(f);
                    // Only files of at most 16,000 bytes can be quoted into the chat; larger ones
                    // are still shown in full below.
                    if (bytes.Length <= 16000) Command("引用到当前对话", delegate {
                        if (!Current) return; var current = Service.Find(projects, (string)chat.active["projectId"]);
                        try {
                            chat.AppendDraftFiles(new JObject[] { new JObject { { "id", f["id"] }, { "name", f["name"] }, { "content", content },
                                { "selectedFrom", current != null && Attached(current, f) ? "project" : "library" } } }); chat.Save(); chat.CloseDesk(); chat.Render(); chat.Input.Focus();
                        } catch (Exception error) { if (Current) status.Text = Error(error); }
                    }); else status.Text += " · 已打开全文，聊天单份附件上限为 16,000 字节。";
                    var viewer = new TextBox { Text = content, IsReadOnly = true, BorderThickness = new Thickness(0),
                        TextWrapping = TextWrapping.Wrap, Padding = new Thickness(12), FontSize = 15 };
                    AutomationProperties.SetName(viewer, "文件正文"); body.Children.Add(viewer); viewer.Focus();
                } catch (Exception error) { if (Current && generation == this.generation) { status.Text = Error(error); Command("重试", () => Preview(f)); } }
            }
            async void SaveResource(string path, JObject request) {
                int generation = this.generation;
                // A disabled body means a save is already running, so a second call returns here
                // without sending.
                if (!Current || !body.IsEnabled) return;
                body.IsEnabled = commands.IsEnabled = false; search.IsEnabled = false;
                status.Text = "正在保存…";
                request["expectedAccountId"] = owner;
                try {
                    try {
                        JObject saved = await chat.api.Json("POST", path + query, request);
                        // For projects, the id to reopen comes from the request, else from
                        // project.id in the response, else from its top-level id.
                        if (path == "/api/projects") reopen = (string)(request["id"] ?? saved.SelectToken("project.id") ?? saved["id"]);
                        if (Current && generation == this.generation) { if (page == "设置") chat.OpenDesk("资料与项目"); else Load(); }
                    } catch (Exception error) {
                        // The save may have reached the server even though the call failed, so the
                        // user is offered a refresh to check the result.
                        if (Current && generation == this.generation) { status.Text = Error(error) + "\u3000请刷新核对保存结果。"; Command("刷新核对", OpenOrLoad); }
                    }
                } finally {
                    commands.IsEnabled = search.IsEnabled = true;
                    // Commands and search are always re-enabled; the body is re-enabled only if
                    // the page was rebuilt meanwhile.
                    if (generation != this.generation) body.IsEnabled = true;
                }
            }
            void EditReminder(JObject r) {
                Reset(); Command("返回详情", () => Reminder(r)); Group("编辑提醒");
                var text = new TextBox { Text = (string)r["text"], MaxLength = 1000 };
                // dueAt is Unix milliseconds, shown as local date and HH:mm time.
                WorkField(body, "提醒内容", text); DateTime due = DateTimeOffset.FromUnixTimeMilliseconds((long)r["dueAt"]).LocalDateTime;
                var d = new DatePicker { SelectedDate = due.Date }; var t = new TextBox { Text = due.ToString("HH:mm") };
                WorkField(body, "日期", d); WorkField(body, "本地时间", t);
                body.Children.Add(ActionButton("保存更改", delegate {
                    long when; if (!Due(d, t, out when)) return;
                    if (string.IsNullOrWhiteSpace(text.Text)) { status.Text = "请填写提醒内容。"; return; }
                    // The old dueAt and editRevision are sent alongside the new values.
                    SaveAccount(new JObject { { "action", "reminder-edit" }, { "id", r["id"] }, { "text", text.Text.Trim() },
                        { "dueAt", when }, { "expectedDueAt", r["dueAt"] }, { "revision", r.Value<long>("editRevision") } });
                })); text.Focus();
            }
            void NewReminder() {
                Reset(); Command("返回提醒", Schedule);
                var text = new TextBox { MaxLength = 1000, MinHeight = 36 };
                Group("提醒内容"); body.Children.Add(text); AutomationProperties.SetName(text, "提醒内容");
                // Indexes 0 to 2 map to the fixed offsets below; index 3 reveals the custom date
                // and time fields.
                var when = new ComboBox { ItemsSource = new[] { "10 分钟后", "1 小时后", "1 天后", "指定日期和时间" }, SelectedIndex = 0 };
                Group("首次提醒"); body.Children.Add(when); var custom = new StackPanel { Visibility = Visibility.Collapsed }; body.Children.Add(custom);
                // The custom fields start one hour from now.
                DateTime defaultDue = DateTime.Now.AddHours(1); var d = new DatePicker { SelectedDate = defaultDue.Date }; var t = new TextBox { Text = defaultDue.ToString("HH:mm") };
                WorkField(custom, "日期", d); WorkField(custom, "本地时间", t);
                when.SelectionChanged += delegate {
                    custom.Visibility = when.SelectedIndex == 3 ? Visibility.Visible : Visibility.Collapsed; };
                var repeat = new ComboBox { ItemsSource = new[] { "不重复", "每天", "每周" }, SelectedIndex = 0 };
                Group("重复"); body.Children.Add(repeat);
                // The id is made once per form, so repeated clicks on save send the same id.
                string id = Id();
                body.Children.Add(ActionButton("保存提醒", delegate {
                    if (string.IsNullOrWhiteSpace(text.Text)) { status.Text = "请填写提醒内容。"; text.Focus(); return; }
                    long after;
                    if (when.SelectedIndex == 3) {
                        // A custom time becomes an offset from now, e.g. a due time 5,400,000 ms
                        // ahead sends afterMs 5400000.
                        long dueAt; if (!Due(d, t, out dueAt)) return; after = dueAt - Now();
                    } else after = new[] { 600000L, 3600000L, 86400000L }[when.SelectedIndex];
                    SaveAccount(new JObject { { "action", "reminder-create" }, { "id", id }, { "text", text.Text.Trim() },
                        { "original", text.Text.Trim() }, { "afterMs", after },
                        { "intervalMs", new[] { 0L, 86400000L, 604800000L }[repeat.SelectedIndex] } });
                }));
                text.Focus();
            }
        }
    }
}

/*
 * Builds the desktop view's pages inside Chat: a filterable listing of saved files, projects and
 * their chats, a project editor, text-file import, a local source-folder setting, reminder list
 * and detail pages, and export of a one-off reminder to an iCalendar file. Each page method first
 * calls Reset and then fills body with commands, groups, rows and labels, reporting problems
 * through status.Text. The pages share the fields project, projectList, listing and receivedList
 * and the loaded arrays files, projects, reminders and messages. Edits go out through SaveResource
 * or SaveAccount. After every modal dialog the code checks Current before acting, so a page that
 * is no longer current does nothing.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;

namespace PelnoFen {
    sealed partial class Chat {
        sealed partial class DesktopPage {
            /// <summary>
            /// Renders one of three modes: the detail of one project when project is set, the
            /// project list when projectList is true, or otherwise every saved file.
            /// </summary>
            void Browse() {
                Reset();
                listing = true;
                filter.Visibility = Visibility.Visible;
                Command("全部资料", () => { project = null; projectList = false; ClearFilter(); });
                Command("项目", () => { project = null; projectList = true; ClearFilter(); });
                Command("刷新", Load);
                // Looks up the held project again by id in the current projects array, so the page
                // shows the freshest copy after a reload. A project that is gone or carries any
                // deletedAt value becomes null, and the page falls back to the list or file mode.
                if (project != null) project = projects.OfType<JObject>().FirstOrDefault(p => (string)p["id"] == (string)project["id"] && !p.Value<long?>("deletedAt").HasValue);
                if (project != null) {
                    Command("编辑项目", () => EditProject(project));
                    Command("已保存的对话", () => Load(null));
                } else if (projectList) {
                    // The create button appears only after the list has been received.
                    if (receivedList) Command("新建项目", () => EditProject(null));
                } else {
                    Command("导入文件", () => Import());
                    // The import shortcut is offered only when a source folder has been stored;
                    // SourceFolder returns "" when none is set.
                    if (SourceFolder != "") Command("从常用目录导入", () => Import(SourceFolder));
                }
                Group(project != null ? (string)project["name"] : projectList ? "我的项目" : "已保存的文件");
                if (project != null && !string.IsNullOrEmpty((string)project["description"])) {
                    body.Children.Add(DeskLabel((string)project["description"], 14, false));
                }
                int count = 0;
                if (projectList && project == null) {
                    foreach (JObject p in projects.OfType<JObject>().Where(p => !p.Value<long?>("deletedAt").HasValue && Matches((string)p["name"]))) {
                        // Counts the ids in fileIds, which is 0 when the array is missing, whether
                        // or not those files are still in files.
                        string summary = "" + ((p["fileIds"] as JArray ?? new JArray()).Count) + " 份关联资料";
                        // Selecting a row stores the project and redraws through ClearFilter,
                        // which lands in the project-detail branch.
                        Row((string)p["name"], summary, () => { project = p; ClearFilter(); });
                        count++;
                    }
                } else {
                    foreach (JObject f in files.OfType<JObject>().Where(f =>
                        (project == null || Attached(project, f)) && Matches((string)f["name"]))) {
                        // Names of live projects that attach this file, followed by its size. For
                        // example, "Alpha · Beta · 1.5 KB", or just "1.5 KB" when no project links
                        // it.
                        IEnumerable<string> links = projects.OfType<JObject>().Where(p =>
                            !p.Value<long?>("deletedAt").HasValue && Attached(p, f))
                            .Select(p => (string)p["name"]);
                        Row((string)f["name"], string.Join(" · ", links.Concat(new[] { Size(f) })),
                            () => Preview(f));
                        count++;
                    }
                    if (project != null) {
                        // Unlike projects, chats are hidden only when deletedAt is a nonzero
                        // value, so a deletedAt of 0 still counts as live.
                        var chats = chat.Sessions.OfType<JObject>().Where(t =>
                            (string)t["projectId"] == (string)project["id"] &&
                            t.Value<long?>("deletedAt").GetValueOrDefault() == 0 && Matches((string)t["title"])).ToList();
                        // The heading is added only when at least one chat matches.
                        if (chats.Count > 0) Group("关联对话");
                        foreach (JObject t in chats) {
                            Row((string)t["title"], "打开对话", () => chat.Open(t));
                            count++;
                        }
                    }
                }
                // The empty message waits for receivedList, so nothing is claimed before data has
                // arrived. A non-empty search takes precedence over the mode-specific messages.
                if (receivedList && count == 0) {
                    status.Text = search.Text.Trim() != "" ? "没有匹配结果。" :
                        project != null ? "这个项目暂时没有可见的资料或对话。" :
                        projectList ? "还没有项目。" : "还没有已保存的文件。";
                }
            }

            /// <summary>
            /// Redraws directly when the search box is already empty. Otherwise it only clears the
            /// box and does not call Browse itself.
            /// </summary>
            void ClearFilter() { if (search.Text == "") Browse(); else search.Clear(); }

            /// <summary>
            /// Values of 1024 bytes and above are shown in KB with at most one decimal place. For
            /// example, 1536 becomes "1.5 KB", 2048 becomes "2 KB" and 1023 becomes "1023 B".
            /// </summary>
            static string Size(JObject f) {
                long bytes = (long)f["size"];
                return bytes >= 1024 ? (bytes / 1024.0).ToString("0.#") + " KB" : bytes + " B";
            }

            /// <summary>
            /// A null existing means a new project.
            /// </summary>
            void EditProject(JObject existing) {
                Reset();
                Command("返回项目", () => Browse());
                Group(existing == null ? "新建项目" : "编辑项目");
                var name = new TextBox { Text = existing == null ? "" : (string)existing["name"], MaxLength = 80 };
                var desc = new TextBox { Text = existing == null ? "" : (string)existing["description"],
                    MaxLength = 1000, TextWrapping = TextWrapping.Wrap, AcceptsReturn = true, MinHeight = 55 };
                WorkField(body, "项目名称", name);
                WorkField(body, "说明", desc);
                Group("关联资料");
                // ids starts as a copy of the project's fileIds, and the checkbox handlers add or
                // remove ids as boxes change. Ids that have no matching entry in files stay in the
                // set and are sent back on save.
                var ids = new HashSet<string>(existing == null ? Enumerable.Empty<string>() : (existing["fileIds"] as JArray ?? new JArray()).Values<string>());
                foreach (JObject f in files.OfType<JObject>()) {
                    string id = (string)f["id"];
                    var box = new CheckBox { Content = (string)f["name"], IsChecked = ids.Contains(id),
                        Margin = new Thickness(0, 4, 0, 4) };
                    box.Checked += (s, e) => ids.Add(id);
                    box.Unchecked += (s, e) => ids.Remove(id);
                    body.Children.Add(box);
                }
                body.Children.Add(ActionButton("保存项目", () => {
                    // A blank or whitespace-only name blocks the save and returns focus to the
                    // name box.
                    if (string.IsNullOrWhiteSpace(name.Text)) { status.Text = "请填写项目名称。"; name.Focus(); return; }
                    var request = new JObject { { "name", name.Text.Trim() }, { "description", desc.Text.Trim() },
                        { "fileIds", new JArray(ids) }, { "revision", existing == null ? 0L : (long)existing["revision"] } };
                    // Only edits carry an id, which separates an update from a create in the same
                    // request.
                    if (existing != null) request["id"] = existing["id"];
                    SaveResource("/api/projects", request);
                }));
                name.Focus();
            }

            void Import() { Import(null); }

            /// <summary>
            /// folder only sets where the open dialog starts; null or empty leaves the dialog
            /// default.
            /// </summary>
            void Import(string folder) {
                var d = new OpenFileDialog {
                    Title = "选择要保存到账户的文本资料",
                    Filter = "文本资料|*.txt;*.md;*.csv;*.json;*.ts;*.tsx;*.js;*.jsx;*.py;*.css;*.html;*.yaml;*.yml;*.sql"
                };
                if (!string.IsNullOrEmpty(folder)) {
                    // An unreachable stored folder stops before any dialog opens.
                    if (!Directory.Exists(folder)) { status.Text = "目录目前无法访问，请在设置中重新选择。"; return; }
                    d.InitialDirectory = folder;
                }
                // Stops when the dialog is cancelled or the page stopped being current while it
                // was open.
                if (d.ShowDialog(chat.win) != true || !Current) return;
                try {
                    // The 1,000,000-byte limit is checked twice: once on the file's reported
                    // length and again on the opened stream, in case the file changed in between.
                    const long maxFile = 1000000L;
                    var file = new FileInfo(d.FileName);
                    if (file.Length > maxFile) throw new IOException("单份资料最多 1 MB。");
                    string content;
                    using (FileStream stream = file.OpenRead()) {
                        if (stream.Length > maxFile) throw new IOException("单份资料最多 1 MB。");
                        // The strict UTF-8 decoder throws on invalid bytes, and the catch below
                        // reports that. BOM detection is off, so a leading BOM decodes as U+FEFF
                        // and is trimmed next.
                        using (var reader = new StreamReader(stream, new UTF8Encoding(false, true), false)) {
                            content = reader.ReadToEnd().TrimStart('\uFEFF');
                        }
                    }
                    // The preview replaces the current page. The back command returns to Sources
                    // or Browse depending on which page the import started from.
                    Reset();
                    Command(page == "设置" ? "返回资料来源" : "返回资料", () => {
                        if (page == "设置") Sources(); else Browse();
                    });
                    Group(file.Name);
                    body.Children.Add(DeskLabel("保存到当前账户后，可从资料与项目中找回。", 14, false));
                    // The content captured here is what gets uploaded, even though the text box
                    // below is only for viewing.
                    body.Children.Add(ActionButton("保存到账户", () =>
                        SaveResource("/api/files", new JObject { { "name", file.Name }, { "content", content } })));
                    var text = new TextBox { Text = content, IsReadOnly = true, TextWrapping = TextWrapping.Wrap };
                    body.Children.Add(text);
                } catch (Exception e) { status.Text = Error(e); }
            }

            /// <summary>
            /// The folder is stored per owner in a local JSON file. A missing path key yields "".
            /// </summary>
            string SourceFolder { get { return (string)LocalState.Read("desktop-source-" + owner + ".json")["path"] ?? ""; } }

            void Sources() {
                Reset();
                Command("返回设置", () => DesktopAccount());
                Group("资料来源");
                string folder = SourceFolder;
                Row("本机文件夹", folder == "" ? "选择一个常用资料目录" : folder, () => {
                    using (var pick = new System.Windows.Forms.FolderBrowserDialog {
                        Description = "选择常用资料目录", ShowNewFolderButton = false }) {
                        // Preselects the stored folder only if it still exists.
                        if (Directory.Exists(folder)) pick.SelectedPath = folder;
                        if (pick.ShowDialog() != System.Windows.Forms.DialogResult.OK || !Current) return;
                        // Saves the choice, then redraws so the new path and its commands appear.
                        LocalState.Write("desktop-source-" + owner + ".json", new JObject { { "path", pick.SelectedPath } });
                        Sources();
                    }
                });
                if (folder != "") {
                    Command("从目录选择文件", () => Import(folder));
                    Command("移除目录", () => {
                        // Writing an empty object removes the path, so SourceFolder returns ""
                        // afterwards.
                        LocalState.Write("desktop-source-" + owner + ".json", new JObject());
                        Sources();
                    });
                    body.Children.Add(DeskLabel("目录位置保存在这台电脑。选择文件并确认保存后，文件才会加入账号资料库。", 13, false));
                }
            }

            /// <summary>
            /// Converts Unix milliseconds to local time in the form year-month-day hours:minutes.
            /// </summary>
            static string Time(JToken value) {
                return DateTimeOffset.FromUnixTimeMilliseconds((long)value).LocalDateTime.ToString("yyyy-MM-dd HH:mm");
            }

            /// <summary>
            /// "delivered" and "fired" share one label. Any other value, including a missing
            /// status, gets the fallback text.
            /// </summary>
            static string State(JObject r) {
                switch ((string)r["status"]) {
                case "active": return "待提醒";
                case "paused": return "已暂停";
                case "delivered": case "fired": return "已送达";
                case "cancelled": return "已取消";
                default: return "状态待确认";
                }
            }

            void Schedule() {
                Reset();
                listing = true;
                Command("新建提醒", NewReminder);
                Command("刷新", Load);
                // Active reminders come first, and each group is sorted by due time, earliest
                // first.
                foreach (JObject r in reminders.OfType<JObject>().OrderBy(r => (string)r["status"] == "active" ? 0 : 1).ThenBy(r => r.Value<long>("dueAt"))) {
                    Row((string)r["text"], State(r) + " · " + Time(r["dueAt"]) +
                        (r.Value<long>("intervalMs") > 0 ? " · 重复" : ""), () => Reminder(r));
                }
                // HasValues is false for an empty array, which triggers the empty message once
                // data has been received.
                if (receivedList && !reminders.HasValues) status.Text = "还没有提醒。";
            }

            void Reminder(JObject r) {
                Reset();
                Command("返回提醒", Schedule);
                Group((string)r["text"]);
                body.Children.Add(DeskLabel(State(r) + " · " + Time(r["dueAt"]), 15, false));
                string state = (string)r["status"], id = (string)r["id"];
                // Pause and resume exist only for repeating reminders. The direction is fixed when
                // the page is drawn, and the request carries routineRevision.
                if (r.Value<long>("intervalMs") > 0) {
                    if (state == "active" || state == "paused") {
                        bool pause = state == "active";
                        Command(pause ? "暂停" : "恢复", () => SaveAccount(new JObject {
                            { "action", "routine-state" }, { "id", id }, { "command", pause ? "pause" : "resume" },
                            { "revision", r.Value<long>("routineRevision") } }));
                    }
                }
                // Editing is offered only for active reminders that are tied to neither a
                // meetingAction nor a scheduleFollow.
                if (state == "active" && r["meetingAction"] == null && r["scheduleFollow"] == null) {
                    Command("编辑提醒", () => EditReminder(r));
                }
                // These checks match the status, interval and due-time conditions in CalendarFile,
                // so the button appears only when those conditions hold at draw time.
                if (state == "active" && r.Value<long>("intervalMs") == 0 &&
                    r.Value<long>("dueAt") > Now()) Command("导出到日历", () => ExportReminder(r));
                if (state == "active" || state == "paused") {
                    Command("取消提醒", () => SaveAccount(new JObject {
                        { "action", "reminder-cancel" }, { "id", id } }));
                }
                Group("送达记录");
                // The trailing colon keeps id "12" from matching event keys that start with
                // "reminder:123:".
                string prefix = "reminder:" + id + ":";
                // A null messages is treated as empty. Delivery records are listed newest first.
                var records = (messages ?? new JArray()).OfType<JObject>()
                    .Where(m => (string)m["source"] == "reminder" && ((string)m["eventKey"] ?? "").StartsWith(prefix, StringComparison.Ordinal))
                    .OrderByDescending(m => m.Value<long>("at")).ToList();
                foreach (JObject record in records) {
                    body.Children.Add(DeskLabel(Time(record["at"]) + "\u3000" + (string)record["text"], 14, false));
                }
                if (records.Count == 0) body.Children.Add(DeskLabel("暂无送达记录。", 14, false));
            }

            /// <summary>
            /// stamp is the current time in Unix milliseconds. It becomes DTSTAMP and must be
            /// earlier than dueAt.
            /// </summary>
            internal static string CalendarFile(JObject r, long stamp) {
                // Replace all control characters; CR/LF would forge properties.
                string summary = string.Concat(((string)r["text"]).Select(ch => char.IsControl(ch) ? ' ' : ch)).Trim();
                if ((string)r["status"] != "active" || r.Value<long>("intervalMs") != 0 ||
                    r.Value<long>("dueAt") <= stamp || string.IsNullOrEmpty(summary)) {
                    throw new IOException("仅可导出尚未送达的一次性提醒。");
                }
                // Formats UTC times in basic form with a Z suffix, using the invariant culture so
                // digits and separators do not depend on locale.
                Func<long, string> iso = t => DateTimeOffset.FromUnixTimeMilliseconds(t)
                    .UtcDateTime.ToString("yyyyMMdd'T'HHmmss'Z'", CultureInfo.InvariantCulture);
                var lines = new[] { "BEGIN:VCALENDAR", "VERSION:2.0",
                    "PRODID:-//PelnoFen//Yonder Works//ZH", "BEGIN:VEVENT",
                    "UID:" + WorkParam(r, "id") + "@pelnofen.example",
                    "DTSTAMP:" + iso(stamp), "DTSTART:" + iso((long)r["dueAt"]),
                    "DTEND:" + iso((long)r["dueAt"] + 30 * 60 * 1000L),
                    "SUMMARY:" + summary.Replace("\\", "\\\\").Replace(",", "\\,").Replace(";", "\\;"),
                    "END:VEVENT", "END:VCALENDAR" };
                StringBuilder b = new StringBuilder();
                foreach (string line in lines) {
                    // RFC 5545 §3.1 allows at most 75 octets per physical line (excluding CRLF);
                    // fold so multibyte summaries stay importable.
                    int octets = 0, i = 0;
                    while (i < line.Length) {
                        // A surrogate pair is measured and written as one unit, so a fold never
                        // splits a character.
                        int n = char.IsSurrogatePair(line, i) ? 2 : 1;
                        string unit = line.Substring(i, n);
                        int size = Encoding.UTF8.GetByteCount(unit);
                        // Folding inserts CRLF plus a space, and that space counts as 1 octet. For
                        // example, a 3-byte CJK character arriving at 73 octets would make 76, so
                        // the line folds and the count becomes 4.
                        if (octets + size > 75) { b.Append("\r\n "); octets = 1; }
                        b.Append(unit);
                        octets += size;
                        i += n;
                    }
                    // Every line, including the last, ends with CRLF.
                    b.Append("\r\n");
                }
                return b.ToString();
            }

            /// <summary>
            /// Writes the calendar text to a temporary file in the target's directory and then
            /// moves or replaces it into place, so the chosen file is never left half written.
            /// </summary>
            void ExportReminder(JObject r) {
                string temp = null;
                try {
                    var d = new SaveFileDialog { Title = "导出 30 分钟的日历事件",
                        FileName = "提醒.ics", Filter = "日历文件 (*.ics)|*.ics",
                        DefaultExt = ".ics", OverwritePrompt = true };
                    if (d.ShowDialog(chat.win) != true || !Current) return;
                    string final = d.FileName;
                    temp = Path.Combine(Path.GetDirectoryName(final), Path.GetRandomFileName());
                    // Exceptions from CalendarFile for reminders that cannot be exported land in
                    // the catch and are shown as status text.
                    File.WriteAllText(temp, CalendarFile(r, Now()), new UTF8Encoding(false));
                    if (File.Exists(final)) File.Replace(temp, final, null);
                    else File.Move(temp, final);
                    // Clearing temp after the move keeps the finally block from deleting the file
                    // that was just delivered.
                    temp = null;
                    status.Text = "日历文件已保存，可在日历应用中导入。";
                } catch (Exception e) { status.Text = Error(e); }
                finally {
                    // Removes a leftover temporary file after a failure. Only IOException from the
                    // delete is swallowed.
                    if (temp != null && File.Exists(temp)) try { File.Delete(temp); } catch (IOException) { }
                }
            }

            /// <summary>
            /// Combines the picked date with an HH:mm clock text into Unix milliseconds. The out
            /// value is meaningful only when the method returns true.
            /// </summary>
            bool Due(DatePicker date, TextBox clock, out long time) {
                time = 0;
                DateTime day, p;
                if (!date.SelectedDate.HasValue || !DateTime.TryParseExact(clock.Text.Trim(), "HH:mm",
                    CultureInfo.InvariantCulture, DateTimeStyles.None, out day)) {
                    status.Text = "请选择日期，并以 HH:mm 填写本地时间。"; return false;
                }
                p = date.SelectedDate.Value.Date.Add(day.TimeOfDay);
                // Local times that fall in a daylight-saving gap or overlap are rejected, because
                // they have no single UTC instant.
                if (TimeZoneInfo.Local.IsInvalidTime(p) || TimeZoneInfo.Local.IsAmbiguousTime(p)) {
                    status.Text = "这个本地时间存在夏令时跳变，请换一个时间。";
                    return false;
                }
                // The combined date is converted using the local offset.
                time = new DateTimeOffset(p).ToUnixTimeMilliseconds();
                // The time must be more than one second in the future and at most 365 days ahead.
                if (time <= Now() + 1000 || time > Now() + 365L * 24 * 3600 * 1000) {
                    status.Text = "请选择一年内的未来时间。"; return false;
                }
                return true;
            }
        }
    }
}

/*
 * Runs local speech dictation into the chat draft, moves guest drafts into signed-in accounts, and
 * builds and searches the conversation history list. Dictate shows a modal dialog that drives a
 * speech engine through shared local flags and inserts the transcript only if the draft context is
 * unchanged when the dialog closes. UpgradeGuestDrafts, ClaimGuestDraft and ReceiveGuestDrafts
 * pass drafts through guest.json, where a per-owner transfer list is filled on one side and
 * emptied on the other. History builds the rows, BindHistorySearch wires keyboard and mouse
 * handling, and OpenSearchResult stores a return query and scroll offset that ReturnToSearch
 * restores.
 */
namespace PelnoFen;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using System.Xml.Linq;
using Path = System.IO.Path;

internal sealed partial class Chat {
    /// <summary>
    /// Before the modal opens, it records the draft text, thread id, profile, owner version and
    /// caret. After the dialog closes, these are compared again so the transcript is only inserted
    /// into the same draft it was spoken for.
    /// </summary>
    private void Dictate() {
        if (Busy) return;
        var draftText = Input.Text;
        var threadId = (string?)active["id"];
        var owner = profile;
        var ownerVersion = api.OwnerVersion;
        var caret = Input.CaretIndex;
        var panel = new StackPanel { Margin = new Thickness(20) };
        var dialog = Dialog("语音输入", panel, 270);
        var status = new TextBlock { Text = "正在启动本机听写…", TextWrapping = TextWrapping.Wrap };
        AutomationProperties.SetLiveSetting(status, AutomationLiveSetting.Polite);
        var preview = new TextBlock { Margin = new Thickness(0, 12, 0, 8), TextWrapping = TextWrapping.Wrap };
        panel.Children.Add(status); panel.Children.Add(preview);
        var actions = new WrapPanel();
        // settingsPage is filled by offerSettings before the button is shown. If the shell cannot
        // open the page, the Win32Exception handler adds a hint to the status and keeps the dialog
        // open.
        string? settingsPage = null;
        var settingsButton = ActionButton("", delegate {
            try {
                Process.Start(settingsPage!);
                dialog.Close();
            } catch (Win32Exception) {
                status.Text += " 请从 Windows 开始菜单手动打开设置。";
            }
        });
        settingsButton.Visibility = Visibility.Collapsed;
        // This button has two roles. While listening it stops recognition, and once ready it
        // confirms the dialog. The real handler is attached further down.
        var primary = ActionButton("结束录音", delegate { });
        var cancel = ActionButton("取消", delegate { dialog.Close(); });
        cancel.IsCancel = true;
        primary.IsEnabled = false;
        actions.Children.Add(primary); actions.Children.Add(settingsButton); actions.Children.Add(cancel);
        panel.Children.Add(actions);
        // Each recognized phrase is appended in order with no separator, and the preview shows the
        // running total.
        var words = new StringBuilder();
        // This is a hard cap: after 60 seconds the timer calls stop, the same as pressing the
        // button.
        var limit = new DispatcherTimer { Interval = TimeSpan.FromSeconds(60) };
        System.Speech.Recognition.SpeechRecognitionEngine? engine = null;
        // listening is true from the start of recognition until stop or completion. ready is set
        // only when recognition completes with no error, no cancellation and at least one
        // character.
        var listening = false;
        var ready = false;
        // A null uri means there is no recovery page, so only cancel gets focus. Otherwise the
        // settings button is labelled and shown. The primary button is hidden in both cases.
        Action<string?, string?> offerSettings = delegate(string? uri, string? label) {
            primary.Visibility = Visibility.Collapsed;
            settingsPage = uri;
            if (uri == null) { cancel.Focus(); return; }
            settingsButton.Content = label;
            settingsButton.Visibility = Visibility.Visible;
            settingsButton.Focus();
        };
        // DictationError turns the exception into the status text and, optionally, a settings URI
        // and a button label.
        Action<Exception> showFailure = delegate(Exception failure) {
            status.Text = DictationError(failure, out var recovery, out var action);
            offerSettings(recovery, action);
        };
        // The listening guard makes a second call do nothing, for example when the timer and a
        // click both fire. RecognizeAsyncStop lets the engine finish its current phrase, and the
        // RecognizeCompleted handler then settles the ready state.
        Action stop = delegate {
            if (!listening) return;
            listening = false;
            limit.Stop();
            primary.IsEnabled = false;
            status.Text = "正在完成转写…";
            engine!.RecognizeAsyncStop();
        };
        limit.Tick += delegate { stop(); };
        primary.Click += delegate {
            // Before completion ready is false, so a click only stops listening. After a
            // successful completion the same button, now relabelled, closes the dialog with
            // DialogResult true.
            if (ready) dialog.DialogResult = true;
            else stop();
        };
        // The engine is built only once the dialog has loaded, so status changes appear inside it.
        // Any exception disposes a partly built engine and shows the failure with its recovery
        // option.
        dialog.Loaded += delegate {
            System.Speech.Recognition.RecognizerInfo? recognizer;
            try {
                recognizer = FindChineseRecognizer();
                if (recognizer == null) {
                    status.Text = "此电脑缺少中文语音识别组件。请在 Windows 的中文语言选项中安装语音识别，回来后再次点击语音输入。";
                    offerSettings("ms-settings:regionlanguage", "打开语言设置");
                    return;
                }
                engine = new System.Speech.Recognition.SpeechRecognitionEngine(recognizer);
                engine.LoadGrammar(new System.Speech.Recognition.DictationGrammar());
                // If no speech starts within seven seconds, recognition can finish with no words,
                // which leads to the not-heard message.
                engine.InitialSilenceTimeout = TimeSpan.FromSeconds(7);
                ConnectDictationInput(engine);
                engine.SpeechRecognized += delegate(object? sender, System.Speech.Recognition.SpeechRecognizedEventArgs args) {
                    // Results that arrive after the dialog is hidden or after ready is set are
                    // ignored, so the confirmed transcript cannot change.
                    if (!dialog.IsVisible || ready) return;
                    if (args.Result != null) words.Append(args.Result.Text);
                    preview.Text = words.ToString();
                };
                engine.RecognizeCompleted += delegate(object? sender, System.Speech.Recognition.RecognizeCompletedEventArgs args) {
                    // Completion events after the dialog closes are ignored; the finally block
                    // below disposes the engine.
                    if (!dialog.IsVisible) return;
                    limit.Stop(); listening = false;
                    // Detaching the audio input after completion frees the microphone while the
                    // dialog stays open.
                    engine!.SetInputToNull();
                    ready = args.Error == null && !args.Cancelled && words.Length > 0;
                    // Error or cancellation leaves ready false, and the error path shows recovery
                    // options instead of the result text.
                    if (args.Error != null) { showFailure(args.Error); return; }
                    status.Text = ready ? "转写完成，可以写入草稿。" : "没有听清语音。请关闭后再试。";
                    primary.Content = "写入草稿";
                    primary.IsEnabled = ready;
                    if (ready) primary.Focus();
                    else cancel.Focus();
                };
                // Multiple mode keeps recognizing successive phrases until stopped, the time limit
                // fires or recognition completes.
                engine.RecognizeAsync(System.Speech.Recognition.RecognizeMode.Multiple);
                // These are set only after RecognizeAsync returns. If it throws, listening stays
                // false, so stop never touches a failed engine.
                listening = true;
                primary.IsEnabled = true;
                status.Text = "正在本机听写…";
                primary.Focus();
                limit.Start();
            } catch (Exception failure) {
                if (engine != null) { engine.Dispose(); engine = null; }
                showFailure(failure);
            }
        };
        bool confirmed;
        try {
            // Confirmation needs both DialogResult true and ready. Cancel or Escape closes the
            // dialog without inserting anything.
            confirmed = dialog.ShowDialog() == true && ready;
        } finally {
            // The timer is stopped and the engine disposed whether ShowDialog returns or throws.
            limit.Stop();
            if (engine != null) engine.Dispose();
        }
        if (!confirmed) return;
        if (owner != profile || ownerVersion != api.OwnerVersion || threadId != (string?)active["id"] || draftText != Input.Text) {
            Note("草稿或账号已变化，请在当前输入框重新听写。");
            return;
        }
        var transcript = words.ToString();
        // An empty selection at the saved caret makes SelectedText an insertion, so no text is
        // replaced. For example, caret 5 with a 3-character transcript leaves the caret at 8.
        Input.Select(caret, 0);
        Input.SelectedText = transcript;
        Input.CaretIndex = caret + transcript.Length;
        Input.Focus();
    }

    /// <summary>
    /// This runs once per guest file and returns immediately when guestTransferVersion is already 1
    /// or higher. A draft is a session whose messages is an empty array and which has draft text or
    /// a file; rows without a messages array are skipped.
    /// </summary>
    private static void UpgradeGuestDrafts(JObject guest) {
        if ((guest.Value<int?>("guestTransferVersion") ?? 0) >= 1) return;
        var sessions = guest["sessions"] as JArray;
        var drafts = sessions == null ? new List<JObject>() : sessions.OfType<JObject>().Where(delegate(JObject row) {
            return row["messages"] is JArray messages && !messages.Any() && (!string.IsNullOrEmpty((string?)row["draft"]) || row["file"] != null);
        }).ToList();
        if (drafts.Count > 0) {
            var ids = new HashSet<string>(drafts.Select(delegate(JObject d) { return (string?)d["id"]; })!, StringComparer.Ordinal);
            var owned = new HashSet<string>(StringComparer.Ordinal);
            // Every account file is scanned for sessions with a candidate id. The scan stops early
            // once every id has been found in some account.
            foreach (var user in LocalState.AccountFiles()) {
                if (LocalState.Read(user)["sessions"] is JArray userSessions) {
                    foreach (var row in userSessions.OfType<JObject>()) if (ids.Contains((string?)row["id"]!)) owned.Add((string?)row["id"]!);
                    if (owned.Count == ids.Count) break;
                }
            }
            // Only drafts found in an account are moved from sessions into legacyClaimedDrafts,
            // and the others stay. activeId is cleared if it pointed at a moved draft, so it does
            // not name a removed session.
            foreach (var draft in drafts.Where(delegate(JObject d) { return owned.Contains((string?)d["id"]!); })) {
                if (guest["legacyClaimedDrafts"] is not JArray legacy) guest["legacyClaimedDrafts"] = legacy = new JArray();
                draft.Remove();
                legacy.Add(draft);
                if ((string?)guest["activeId"] == (string?)draft["id"]) guest["activeId"] = "";
            }
        }
        // The version is written even when nothing moved, so the account scan is not repeated.
        guest["guestTransferVersion"] = 1;
        LocalState.Write("guest.json", guest);
    }

    /// <summary>
    /// This acts only on an active session with no messages that has draft text or a file. The
    /// edits go to a deep clone, and state and active are replaced only after the write returns.
    /// </summary>
    private void ClaimGuestDraft(string owner) {
        if (Messages.Count != 0 || (string.IsNullOrEmpty((string?)active["draft"]) && active["file"] == null)) return;
        var updated = (JObject)state.DeepClone();
        if (updated["accountDraftTransfers"] is not JObject transfers) updated["accountDraftTransfers"] = transfers = new JObject();
        // Transfers are grouped by owner, and each new claim for the same owner is appended.
        if (transfers[owner] is not JArray transferred) transfers[owner] = transferred = new JArray();
        transferred.Add(active.DeepClone());
        var source = Service.Find((JArray)updated["sessions"]!, (string?)active["id"]);
        if (source != null) source.Remove();
        updated["activeId"] = "";
        LocalState.Write("guest.json", updated);
        state = updated;
        active = Blank();
    }

    /// <summary>
    /// guest.json is read fresh here. Each transferred draft whose id is not already in Sessions is
    /// added as a deep clone, so duplicates are skipped and the last one added becomes active.
    /// </summary>
    private void ReceiveGuestDrafts(string owner) {
        var guest = LocalState.Read("guest.json");
        var transfers = guest["accountDraftTransfers"] as JObject;
        var transferred = transfers == null ? null : transfers[owner] as JArray;
        if (transferred == null) return;
        foreach (var draft in transferred.OfType<JObject>()) {
            if (Service.Find(Sessions, (string?)draft["id"]!) == null) {
                active = (JObject)draft.DeepClone();
                Sessions.Add(active);
            }
        }
        // Saving happens before the owner entry is removed. If Save throws, the transfer stays in
        // guest.json for a later attempt.
        Save();
        transfers!.Remove(owner);
        LocalState.Write("guest.json", guest);
    }

    private string SearchQuery => Get<TextBox>("Find").Text.Trim();
    /// <summary>
    /// ApplyTemplate makes sure the template parts exist before FindName. The result is null when
    /// the template has no ScrollViewer with that name.
    /// </summary>
    private ScrollViewer? HistoryViewport() {
        var list = Get<ListBox>("History"); list.ApplyTemplate();
        return list.Template.FindName("HistoryViewport", list) as ScrollViewer;
    }
    private void ClearSearchReturn() {
        returnQuery = ""; returnOffset = 0; Get<Button>("SearchReturn").Visibility = Visibility.Collapsed;
    }
    /// <summary>
    /// The snippet keeps up to 14 characters before the match and 36 after its end, with ellipses
    /// where it was cut. For body length 100, at 50 and length 4, start is 36 and end is 90, giving
    /// "…", 54 characters and "…".
    /// </summary>
    private static string HistorySnippet(string body, int at, int length) {
        var start = Math.Max(0, at - 14); var end = Math.Min(body.Length, at + length + 36);
        return (start == 0 ? "" : "…") + body.Substring(start, end - start).Replace("\r", " ").Replace("\n", " ") + (end == body.Length ? "" : "…");
    }
    /// <summary>
    /// Deleted or purged sessions are excluded and the rest are sorted newest updatedAt first. A
    /// query that differs from the stored return query drops the return button.
    /// </summary>
    private void History() {
        var query = SearchQuery;
        if (returnQuery != "" && query != returnQuery) ClearSearchReturn();
        var rows = new List<Row>();
        var group = "";
        foreach (var item in Sessions.OfType<JObject>().Where(delegate(JObject t) { return (t.Value<long?>("deletedAt") ?? 0) == 0 && (t.Value<long?>("purgedAt") ?? 0) == 0; }).OrderByDescending(delegate(JObject t) { return t.Value<long?>("updatedAt"); })) {
            var row = new Row { Thread = item, Title = ((string?)item["title"] ?? "").Replace("\n", " ").Replace("\r", " "), Snippet = "" };
            // An untouched default title is replaced by a single-line preview of the draft.
            if ((string?)item["title"] == "新对话" && !string.IsNullOrWhiteSpace((string?)item["draft"])) row.Title = "草稿 · " + ((string?)item["draft"]!).Replace("\r", " ").Replace("\n", " ").Trim();
            // The first non-deleted message containing the query, ignoring case, gives the row its
            // message id and snippet. A row with no matching message is kept only if its title
            // matches.
            if (query != "") {
                foreach (var m in ((JArray?)item["messages"] ?? new JArray()).OfType<JObject>()) {
                    if ((m.Value<long?>("deletedAt") ?? 0) != 0) continue;
                    var body = (string?)m["text"] ?? ""; var index = body.IndexOf(query, StringComparison.OrdinalIgnoreCase);
                    if (index < 0) continue;
                    row.Message = (string?)m["id"]; row.Snippet = HistorySnippet(body, index, query.Length); break;
                }
                if (row.Snippet == "" && row.Title.IndexOf(query, StringComparison.OrdinalIgnoreCase) < 0) continue;
            }
            // Without a query, the snippet is the draft or else the last non-deleted message with
            // text. It is made single-line, cut to 96 characters and omitted when the title
            // already contains it.
            if (query == "") {
                var text = (string?)item["draft"];
                if (string.IsNullOrWhiteSpace(text)) {
                    var m = ((JArray?)item["messages"] ?? new JArray()).OfType<JObject>().LastOrDefault(delegate(JObject message) { return (message.Value<long?>("deletedAt") ?? 0) == 0 && !string.IsNullOrWhiteSpace((string?)message["text"]); });
                    text = m == null ? "" : (string?)m["text"];
                }
                text = (text ?? "").Trim().Replace("\r", " ").Replace("\n", " ");
                if (text != "" && !row.Title.Contains(text)) row.Snippet = text.Substring(0, Math.Min(96, text.Length));
            }
            // updatedAt is clamped to the valid range so FromUnixTimeMilliseconds cannot throw.
            // Age in days sorts rows into groups: 0 or less (including future dates) is today, 1
            // is yesterday, 2 to 6 is the past week, and anything older is earlier.
            var updated = DateTimeOffset.FromUnixTimeMilliseconds(Math.Max(0L, Math.Min(DateTimeOffset.MaxValue.ToUnixTimeMilliseconds(), item.Value<long?>("updatedAt") ?? 0))).LocalDateTime.Date;
            var age = (DateTime.Today - updated).Days;
            var next = age <= 0 ? "今天" : age == 1 ? "昨天" : age < 7 ? "近七天" : "更早";
            // A period header appears only on the first row of each group and only when no search
            // is active. The descending sort keeps each group contiguous.
            row.Period = query == "" && next != group ? next : ""; group = next;
            rows.Add(row);
        }
        // The selecting flag makes the list handler ignore selection events caused by this rebuild.
        selecting = true; try {
            var list = Get<ListBox>("History"); list.ItemsSource = rows;
            Get<Button>("ManageHistory").IsEnabled = rows.Any(delegate(Row r) { return CanTrashHistory(r.Thread); });
            Get<Button>("HistoryBin").Visibility = DeletedThreads().Any() ? Visibility.Visible : Visibility.Collapsed;
            // The active thread's row is reselected if it is still listed; otherwise nothing is
            // selected.
            list.SelectedItem = rows.FirstOrDefault(delegate(Row r) { return (string?)r.Thread["id"] == (string?)active["id"]; });
        }
        finally { selecting = false; }
    }
    private bool CanTrashHistory(JObject thread) { return (thread.Value<long?>("purgedAt") ?? 0) == 0; }
    private void BindHistorySearch() {
        var list = Get<ListBox>("History"); TextBox find = Get<TextBox>("Find");
        Click("SearchReturn", ReturnToSearch);
        Click("ManageHistory", delegate { TrashHistoryDialog(list.Items.OfType<Row>().Where(delegate(Row r) { return CanTrashHistory(r.Thread); }).ToArray(), false); });
        Click("HistoryBin", RecycleBin);
        // The Delete key offers only the selected row for deletion, and only when it can be trashed.
        list.PreviewKeyDown += delegate(object s, KeyEventArgs e) {
            if (e.Key == Key.Delete && !Busy && list.SelectedItem is Row row && CanTrashHistory(row.Thread)) { e.Handled = true; TrashHistoryDialog(new[] { row }, true); }
        };
        // This uses the right-clicked row, or the selected row if the click was not on an item.
        // The menu is suppressed when busy or when the row cannot be trashed, and otherwise
        // rebuilt with a single entry.
        list.ContextMenuOpening += delegate(object s, ContextMenuEventArgs e) {
            var item = e.OriginalSource is DependencyObject source ? ItemsControl.ContainerFromElement(list, source) as ListBoxItem : null;
            var row = item == null ? list.SelectedItem as Row : item.Content as Row;
            if (Busy || row == null || !CanTrashHistory(row.Thread)) { e.Handled = true; return; }
            list.ContextMenu!.Items.Clear(); Item(list.ContextMenu, "永久删除", delegate { TrashHistoryDialog(new[] { row }, true); });
        };
        list.ContextMenu = new ContextMenu();
        // While searching, a left click opens the row as a search result and marks the event
        // handled.
        list.PreviewMouseLeftButtonUp += delegate(object s, MouseButtonEventArgs e) {
            if (SearchQuery == "" || Busy) return;
            var item = ItemsControl.ContainerFromElement(list, e.OriginalSource as DependencyObject) as ListBoxItem;
            if (item?.Content is Row row) { e.Handled = true; OpenSearchResult(row); }
        };
        list.PreviewKeyDown += delegate(object s, KeyEventArgs e) {
            if (e.Key != Key.Return || SearchQuery == "" || Busy) return;
            if (list.SelectedItem is Row row) { e.Handled = true; OpenSearchResult(row); }
        };
        // From the search box, Down moves focus to the first result and Return opens it directly.
        // UpdateLayout makes sure the container exists before ContainerFromIndex.
        find.PreviewKeyDown += delegate(object s, KeyEventArgs e) {
            if (Busy || SearchQuery == "" || list.Items.Count == 0 || (e.Key != Key.Down && e.Key != Key.Return)) return;
            e.Handled = true;
            if (e.Key == Key.Return) { OpenSearchResult((Row)list.Items[0]); return; }
            list.SelectedIndex = 0; list.ScrollIntoView(list.SelectedItem); list.UpdateLayout();
            if (list.ItemContainerGenerator.ContainerFromIndex(0) is ListBoxItem selected) selected.Focus();
        };
        // Escape anywhere in the window goes back to the search while a return point is stored.
        win.PreviewKeyDown += delegate(object s, KeyEventArgs e) {
            if (e.Key == Key.Escape && returnQuery != "" && !Busy) { e.Handled = true; ReturnToSearch(); }
        };
    }
    private void ReturnToSearch() {
        if (Busy || returnQuery == "") return;
        // The offset is read before ClearSearchReturn sets it to zero.
        var offset = returnOffset; ClearSearchReturn(); Rail(true, false);
        TextBox find = Get<TextBox>("Find"); find.Focus(); find.CaretIndex = find.Text.Length;
        var viewport = HistoryViewport(); if (viewport != null) viewport.ScrollToVerticalOffset(offset);
    }
    /// <summary>
    /// The search query and list scroll offset are recorded before the thread opens, so the search
    /// can be restored later. The matching message body is found by its Tag. The phrase is selected
    /// at ContextIdle priority, after pending layout, and skipped if the return query has changed
    /// since.
    /// </summary>
    private void OpenSearchResult(Row row) {
        if (Busy) return;
        var query = SearchQuery; var viewport = HistoryViewport(); var offset = viewport == null ? 0 : viewport.VerticalOffset;
        Open(row.Thread); returnQuery = query; returnOffset = offset;
        Get<Button>("SearchReturn").Visibility = Visibility.Visible;
        if (row.Message == null) return;
        var body = FindBody(Get<StackPanel>("Turns"), row.Message);
        if (body == null) return;
        win.Dispatcher.BeginInvoke(DispatcherPriority.ContextIdle, new Action(delegate {
            if (returnQuery != query || !body.IsLoaded) return;
            body.UpdateLayout();
            var range = FindPhraseRange(body.Document, query); body.Focus();
            if (range != null) {
                body.Selection.Select(range.Start, range.End);
                var startRect = range.Start.GetCharacterRect(LogicalDirection.Forward);
                var endRect = range.End.GetCharacterRect(LogicalDirection.Backward);
                // Horizontal scrolling happens only when the content is wider than the viewport
                // and the match lies outside it. The match is then centred, for example viewport
                // 200 with a match at 250 to 290 adds 170 to the offset.
                if (!startRect.IsEmpty && !endRect.IsEmpty && body.ExtentWidth > body.ViewportWidth) {
                    var left = Math.Min(startRect.Left, endRect.Left); var right = Math.Max(startRect.Right, endRect.Right);
                    if (left < 0 || right > body.ViewportWidth) body.ScrollToHorizontalOffset(body.HorizontalOffset + left - Math.Max(0, (body.ViewportWidth - (right - left)) / 2));
                }
            }
            // The phrase start, or the body's top-left when there is no range, is translated into
            // the outer scroller and placed 32 pixels below its top.
            var caret = range == null ? new Rect(0, 0, 1, 1) : range.Start.GetCharacterRect(LogicalDirection.Forward);
            var scroll = Get<ScrollViewer>("Scroll");
            var position = body.TranslatePoint(caret.IsEmpty ? default(Point) : caret.TopLeft, scroll);
            scroll.ScrollToVerticalOffset(scroll.VerticalOffset + position.Y - 32);
        }));
    }
    /// <summary>
    /// This is a depth-first search of the visual tree. A RichTextBox ends the descent down its
    /// branch whether or not its Tag equals the id.
    /// </summary>
    private static RichTextBox? FindBody(DependencyObject parent, string id) {
        if (parent is RichTextBox body) return (string)body.Tag == id ? body : null;
        for (var child = 0; child < VisualTreeHelper.GetChildrenCount(parent); child++) {
            var found = FindBody(VisualTreeHelper.GetChild(parent, child), id); if (found != null) return found;
        }
        return null;
    }
    /// <summary>
    /// Returns the start of the first phrase range FindPhraseRange reports, or null when there is
    /// none.
    /// </summary>
    private static TextPointer? FindVisiblePhrase(FlowDocument document, string query) {
        var range = FindPhraseRange(document, query); return range?.Start;
    }
}

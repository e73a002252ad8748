/*
 * Shows the files a piece of work references and the work or thread records behind it, all fed by
 * JSON from Host.api. In FilePanel, LoadFiles fills the file list, and LoadPreview fetches one
 * file's text, checks it against the size and SHA-256 in its list entry, and restores a saved
 * scroll offset. The handlers below route keyboard, mouse and retry input into these loads. Each
 * load bumps the shared generation counter and drops its result if that counter, the API owner or
 * its version has moved on, or if the dialog has closed. WorkListContext.ApplyPage checks that a
 * page of records belongs to the current account and thread before adding it to the list.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace PelnoFen
{
    sealed partial class Chat
    {
        sealed partial class FilePanel
        {
            async Task LoadPreview()
            {
                ListBoxItem entry = files.SelectedItem as ListBoxItem;
                if (entry == null) return;
                remember();
                JObject file = (JObject)entry.Tag;
                // Taking a new ticket makes any earlier preview or list load that is still waiting
                // for its response discard its result when it returns.
                int ticket = ++generation;
                reading = true;
                adapt();
                title.Text = (string)file["name"];
                metadata.Text = description(file);
                back.Content = "返回原项目";
                body.Text = "正在打开文件…";
                body.ScrollToHome();
                retry.Visibility = Visibility.Collapsed;
                try
                {
                    JObject detail = await Host.api.Json("GET", "/api/files?action=visible&" + query + "&id=" + WorkParam(file, "id"), null);
                    // Anything may have changed during the await: a sign-in switch, a closed
                    // dialog or a newer selection all make this response stale, so it is dropped
                    // without touching the UI.
                    if (Host.api.Owner != owner || Host.api.OwnerVersion != accountGeneration || !dialog.IsVisible || generation != ticket) return;
                    JObject full = detail["file"] as JObject;
                    // The detail must match the requested id and carry string content; anything
                    // else is treated like a failed request and goes to the catch.
                    if (full == null || WorkParam(full, "id") != (string)file["id"] || full["content"] == null || full["content"].Type != JTokenType.String) throw new IOException();
                    string text = (string)full["content"];
                    byte[] bytes = Encoding.UTF8.GetBytes(text);
                    // Size is compared in UTF-8 bytes and the hash as lowercase hex without
                    // dashes, so the listed sha256 must be in that form to match; a mismatch means
                    // the content differs from what the list showed.
                    using (System.Security.Cryptography.SHA256 sha = System.Security.Cryptography.SHA256.Create())
                        if (bytes.LongLength != (long)file["size"] || BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", "").ToLowerInvariant() != (string)file["sha256"])
                        {
                            body.Text = "文件版本已变化，请重新读取资料。";
                            // OnRetryClick tells the two retry cases apart by this exact label, so
                            // both places must change together.
                            retry.Content = "重新读取资料";
                            retry.Visibility = Visibility.Visible;
                            return;
                        }
                    body.Text = text.Length == 0 ? "这份文件没有正文。" : text;
                    // Because the key combines id and hash, a saved scroll position only comes
                    // back for the same file content.
                    currentKey = (string)file["id"] + "-" + (string)file["sha256"];
                    double offset = 0;
                    // Without a saved offset, offset stays 0 and the text opens at the top.
                    offsets.TryGetValue(currentKey, out offset);
                    if (dialog.ActualWidth < 680) body.Focus();
                    // Scrolling at ContextIdle waits until the new text has been laid out, so the
                    // offset is applied against the final content height.
                    await body.Dispatcher.InvokeAsync(delegate { body.ScrollToVerticalOffset(offset); }, System.Windows.Threading.DispatcherPriority.ContextIdle);
                }
                catch (Exception)
                {
                    // Errors from a stale load are swallowed so they cannot overwrite a newer
                    // view.
                    if (dialog.IsVisible && Host.api.Owner == owner && Host.api.OwnerVersion == accountGeneration && generation == ticket)
                    {
                        body.Text = "暂时无法打开这份文件。";
                        retry.Content = "重新打开文件";
                        retry.Visibility = Visibility.Visible;
                    }
                }
            }
            async Task LoadFiles()
            {
                int ticket = ++generation;
                files.Items.Clear();
                reload.Visibility = Visibility.Collapsed;
                // With no referenced ids there is nothing to request, so the list stays empty.
                if (ids.Length == 0)
                {
                    notice.Text = "这项工作没有引用文件。";
                    return;
                }
                notice.Text = "正在读取资料…";
                try
                {
                    JObject response = await Host.api.Json("GET", "/api/files?" + query, null);
                    if (Host.api.Owner != owner || Host.api.OwnerVersion != accountGeneration || !dialog.IsVisible || generation != ticket) return;
                    // The response can list more than this work's files, and ContainsId keeps only
                    // the referenced ones; a files value that is not an array throws into the
                    // catch.
                    foreach (JObject file in ((JArray)response["files"]).OfType<JObject>().Where(ContainsId))
                    {
                        StackPanel stack = new StackPanel { Margin = new Thickness(6, 5, 6, 5) };
                        stack.Children.Add(new TextBlock { Text = (string)file["name"], FontSize = 15, TextWrapping = TextWrapping.Wrap });
                        stack.Children.Add(new TextBlock { Text = description(file), FontSize = 12, Margin = new Thickness(0, 2, 0, 0) });
                        ListBoxItem entry = new ListBoxItem { Content = stack, Tag = file };
                        // Screen readers get the name and description as one string, while the
                        // visible entry shows them on two lines.
                        AutomationProperties.SetName(entry, (string)file["name"] + "，" + description(file));
                        files.Items.Add(entry);
                    }
                    // Fewer listed entries than distinct referenced ids means some files can no
                    // longer be seen.
                    notice.Text = files.Items.Count < ids.Distinct().Count() ? "部分原资料现已无法查看。" : "";
                }
                catch (Exception)
                {
                    if (dialog.IsVisible && Host.api.Owner == owner && Host.api.OwnerVersion == accountGeneration && generation == ticket)
                    {
                        notice.Text = "暂时无法读取资料。";
                        reload.Visibility = Visibility.Visible;
                    }
                }
            }
            async void OpenSelected(object s, EventArgs e) { if (files.SelectedItem != null) await open(); }
            async void OnFilesKeyDown(object s, KeyEventArgs e)
            {
                if (e.Key == Key.Return && files.SelectedItem != null)
                {
                    e.Handled = true;
                    await open();
                }
            }
            async void OnFilesMouseDown(object s, MouseButtonEventArgs e)
            {
                if (reading || files.SelectedItem == null) return;
                // A click opens the item only when it lands on the item that is already selected;
                // a click on any other item just changes the selection.
                DependencyObject container = ItemsControl.ContainerFromElement(files, e.OriginalSource as DependencyObject);
                if (container == files.SelectedItem) await open();
            }
            async void OnRetryClick(object s, RoutedEventArgs e)
            {
                // This label is set only when the size or hash check failed, so the list is
                // reloaded instead of reopening the same outdated entry.
                if (object.Equals(retry.Content, "重新读取资料"))
                {
                    toList();
                    await load();
                }
                else await open();
            }
            async void Reload() { await load(); }
            async void AdaptAndLoad()
            {
                adapt();
                await load();
            }
        }

        sealed partial class WorkListContext
        {
            public Func<JObject, bool, Task> readDraft;

            public bool history;

            public Window dialog;

            public ListBox list;

            public TextBlock info;

            public bool opening;

            public Button open;

            public Button page;

            public string cursor;

            public bool loadingPage;

            /// <summary>
            /// Compared with Host.api.OwnerVersion, so a page fetched under an earlier sign-in is
            /// rejected.
            /// </summary>
            public long epoch;

            public Action<JObject, bool> renderPage;

            public Func<Task> loadPage;

            public Button back;

            public Chat Host;

            public string owner;

            public JObject thread;

            /// <summary>
            /// When set, rows come from the history array and the per-row ownership check is
            /// skipped.
            /// </summary>
            public bool earlier;

            public void ApplyPage(JObject response, bool replace)
            {
                // The account is checked both locally and in the response before any row is read;
                // a failure surfaces as InvalidDataException with a message for the user.
                if (Host.api.Owner != owner || Host.api.OwnerVersion != epoch || (string)response["accountId"] != owner)
                    throw new InvalidDataException("登录账户已变化。");
                // earlier takes precedence and selects history; otherwise history selects threads,
                // and the default is tasks.
                JArray rows = response[earlier ? "history" : history ? "threads" : "tasks"] as JArray,
                    runs = response["runs"] as JArray;
                // For tasks, runs is a parallel array read by position, so it must have exactly
                // one entry per row.
                if (rows == null || !history && (runs == null || runs.Count != rows.Count))
                    throw new InvalidDataException("记录不完整，请重新读取。");
                // All rows are converted before the list is touched, so a row that fails a check
                // leaves the existing items unchanged.
                var loaded = rows.Select((value, index) =>
                {
                    JObject row = (JObject)value;
                    string id = WorkParam(row, "id");
                    if (!earlier && ((history ? (string)row["accountId"] != owner : (string)row["projectId"] != (string)thread["projectId"] || (string)runs[index]["accountId"] != owner || (string)runs[index]["threadId"] != (string)thread["id"] || (string)runs[index]["taskId"] != id)))
                        throw new InvalidDataException("记录归属未确认。");
                    int? ordinal = history ? null : WorkOrdinal(runs[index]);
                    string title = (string)row[history ? "title" : "goal"],
                        detail = history ? "" : WorkStatus(row, ordinal);
                    if (history && !earlier)
                    {
                        // Example: tailOrdinal 3 with a draftRecordId gives 3 轮 · 有草稿 followed by
                        // the local update time; tailOrdinal 0 without a draft gives only the
                        // time.
                        int tail = (int)row["tailOrdinal"];
                        if (tail > 0) detail = tail + " 轮";
                        if (row.Value<string>("draftRecordId") != null)
                            detail += (detail == "" ? "" : " · ") + "有草稿";
                        DateTime updated = DateTimeOffset.FromUnixTimeMilliseconds((long)row["updatedAt"]).LocalDateTime;
                        detail += (detail == "" ? "" : " · ") + updated.ToString("yyyy-MM-dd HH:mm");
                    }
                    // Task labels put the status first, so a task shows as its status, a dot, then
                    // its goal.
                    return new WorkItem { Value = row, Ordinal = ordinal, Title = title, Detail = detail, Label = history ? title : detail + " · " + title };
                }).ToList();
                if (replace) list.Items.Clear();
                foreach (WorkItem item in loaded) list.Items.Add(item);
                list.Visibility = open.Visibility = list.HasItems ? Visibility.Visible : Visibility.Collapsed;
                // A missing nextCursor yields null, which hides the load-more button because there
                // are no further pages.
                cursor = (string)response["nextCursor"];
                page.Visibility = cursor == null ? Visibility.Collapsed : Visibility.Visible;
                info.Text = list.Items.Count == 0 ? (history ? "还没有工作记录。" : "尚无已提交的轮次。") : "";
                // The first row is selected only when nothing is selected yet, so loading more
                // rows keeps the user's selection.
                if (list.SelectedIndex < 0 && list.Items.Count > 0) list.SelectedIndex = 0;
                page.Content = "载入更多";
            }
            public void ShowList()
            {
                Host.ShowWorkList(dialog, owner, null, true);
            }
            public void ShowLinkDialog()
            {
                Host.WorkLinkDialog(dialog, owner);
            }
        }
    }
}

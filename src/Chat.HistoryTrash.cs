/*
 * Lets the user pick history conversations and permanently delete them, and pages a list of other
 * device logins for an account. TrashHistoryDialog builds a modal checklist whose checkboxes fill
 * a set of thread ids, then passes that set to TrashHistory. TrashHistory sends server copies of
 * the threads, then drops them from local sessions, pending entries and conflict copies. Both
 * methods snapshot `state` and `api.Owner` before waiting and give up if either has changed
 * afterwards. DeviceActions keeps the window controls, a busy flag and a paging cursor, and its
 * handlers reload or extend the list through the `read` and `buttons` delegates.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Security;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Shell;
using System.Windows.Threading;
using System.Xml.Linq;
using Microsoft.VisualBasic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using WinForms = System.Windows.Forms;

namespace PelnoFen
{
    internal sealed partial class Chat
    {
        private async void TrashHistoryDialog(Row[] rows, bool preselect)
        {
            if (Busy || rows.Length == 0) return;
            // Snapshot taken before the modal opens, so a workspace or account switch during the
            // dialog cancels the deletion at the final check.
            var startedState = state;
            var startedOwner = api.Owner;
            var picker = new StackPanel { Margin = new Thickness(18) };
            var dialog = Dialog("选择对话", picker, 430);

            var list = new StackPanel();
            var scroller = new ScrollViewer { Content = list, MaxHeight = 245, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
            picker.Children.Add(scroller);
            var actions = new WrapPanel();
            picker.Children.Add(actions);
            Button purge = ActionButton("永久删除", () => dialog.DialogResult = true), cancel = ActionButton("取消", () => dialog.DialogResult = false);
            // Stays disabled until a box is checked, because UpdatePurge is the only place that
            // enables it.
            purge.IsEnabled = false;
            cancel.IsCancel = true;
            actions.Children.Add(purge);
            actions.Children.Add(cancel);

            // Holds thread ids rather than rows, so checking and unchecking the same box just adds
            // and removes one entry.
            var selected = new HashSet<string>();
            void UpdatePurge()
            {
                purge.IsEnabled = selected.Count > 0;
                purge.Content = selected.Count == 0 ? "永久删除" : "永久删除 " + selected.Count;
            }
            foreach (var row in rows)
            {
                string id = (string)row.Thread["id"];
                var box = new CheckBox { Content = row.Title, Padding = new Thickness(4), MinHeight = 34, VerticalContentAlignment = VerticalAlignment.Center };
                box.Checked += (sender, args) => { selected.Add(id); UpdatePurge(); };
                box.Unchecked += (sender, args) => { selected.Remove(id); UpdatePurge(); };
                list.Children.Add(box);
                // Set after the handlers are attached, so a true value raises Checked and fills
                // `selected` and the button label at once.
                box.IsChecked = preselect;
            }
            // Checked again after ShowDialog returns, since the app may have become busy or
            // switched owner while the dialog was open.
            if (dialog.ShowDialog() != true || selected.Count == 0 || Busy || state != startedState || api.Owner != startedOwner) return;
            await TrashHistory(selected);
        }

        private async Task TrashHistory(HashSet<string> selected)
        {
            if (Busy || selected.Count == 0) return;
            var startedState = state;
            var startedOwner = api.Owner;
            var sent = new List<JObject>();
            // Validates the whole batch first: one missing or non-trashable thread aborts
            // everything before any save or request.
            foreach (string id in selected)
            {
                JObject thread = Service.Find(Sessions, id);
                if (thread == null || !CanTrashHistory(thread)) return;
                // Only threads with a JObject in `remote` are sent, as deep copies; local-only
                // threads are still removed below without a server call.
                if (remote[id] is JObject copy) sent.Add((JObject)copy.DeepClone());
            }
            Save();
            loading = true;
            Controls();
            try
            {
                JObject restored = null;
                // The request is skipped when nothing was sent, leaving `restored` null so Merge
                // is not called.
                if (sent.Count > 0) restored = await api.TrashHistory(sent);
                // Leaving here still runs the finally block, so `loading` is reset and the view
                // re-rendered even when the result is dropped.
                if (state != startedState || api.Owner != startedOwner) return;
                // If the open conversation is among the deleted ones, it is replaced by a blank
                // one.
                if (selected.Contains((string)active["id"])) active = Blank();
                foreach (string id in selected)
                {
                    JObject thread = Service.Find(Sessions, id);
                    thread?.Remove();
                    ((JObject)state["pending"]).Remove(id);
                    if (state["conflictCopies"] is JObject copies) copies.Remove(id);
                }
                if (restored != null) Merge((JObject)restored["workspace"]);
                Save();
                Note(selected.Count + " 条对话已永久删除");
            }
            catch (Exception e)
            {
                // Errors are only shown if the workspace state is unchanged, so a stale failure
                // does not appear in a different state.
                if (state == startedState) Note(Error(e));
            }
            finally
            {
                loading = false;
                Render();
            }
        }

        private sealed partial class DeviceActions
        {
            /// <summary>
            /// With `epoch`, identifies the account and owner version the window was opened for;
            /// each action compares them with `chat.api` first.
            /// </summary>
            public string owner;
            public long epoch;
            public string endpoint;
            public Window window;
            public TextBlock currentInfo;
            public ListBox rows;
            public TextBlock status;
            public Button refresh, next, disconnect;
            public bool busy;
            /// <summary>
            /// Paging position from the last response; null means no further page and hides the
            /// next button.
            /// </summary>
            public long? cursor;
            public Func<bool> live;
            public Action buttons;
            public DeviceLogin current;
            public Func<long, Task> read;
            public Chat chat;

            public void CloseWindow() { window.Close(); }
            public void VerifyAccountEmail() { if (chat.api.Owner == owner && chat.api.OwnerVersion == epoch) chat.VerifyAccountEmail(window, owner, EmailOrigin.Settings); }
            public void ChangeOwnerPassword() { if (chat.api.Owner == owner && chat.api.OwnerVersion == epoch) chat.ChangePassword(window, owner, epoch); }
            public bool CanUseWindow() { return window.IsVisible && chat.api.Owner == owner && chat.api.OwnerVersion == epoch; }

            public void RefreshButtons()
            {
                DeviceLogin login = rows.SelectedItem as DeviceLogin;
                rows.IsEnabled = refresh.IsEnabled = !busy;
                next.Visibility = cursor.HasValue ? Visibility.Visible : Visibility.Collapsed;
                next.IsEnabled = !busy;
                // The disconnect button only appears for a selected login that is not the current
                // one.
                disconnect.Visibility = login != null && !login.Current ? Visibility.Visible : Visibility.Collapsed;
                disconnect.IsEnabled = !busy;
            }

            /// <summary>
            /// An `after` of 0 reloads from scratch; any other value appends the next page to the
            /// existing rows.
            /// </summary>
            public async Task LoadSessionsAsync(long after)
            {
                busy = true;
                buttons();
                status.Text = "正在核对登录记录…";
                try
                {
                    JObject response = await chat.api.Json("GET", endpoint + "&after=" + after, null);
                    // If the window is no longer usable, results are discarded; the finally block
                    // still clears `busy` but skips `buttons`.
                    if (!live()) return;
                    var array = response["sessions"] as JArray;
                    // Rejects a response for a different account or one without a sessions array.
                    if ((string)response["accountId"] != owner || array == null) throw new InvalidDataException("请重新打开登录记录。");
                    var sessions = array.Select(row => new DeviceLogin(row)).ToArray();
                    var nextCursor = (long?)response["after"];
                    // The cursor must strictly advance: with `after` = 40, a returned value of 40
                    // or less raises an error instead of repeating a page.
                    if (nextCursor != null && nextCursor <= after) throw new InvalidDataException("登录记录分页无效。");
                    var publicCurrent = response["currentSession"] as JObject;
                    // Prefers the separate currentSession object and otherwise falls back to the
                    // first row flagged current.
                    var newCurrent = publicCurrent == null ? sessions.FirstOrDefault(row => row.Current) : new DeviceLogin(publicCurrent);
                    if (newCurrent != null && !newCurrent.Current) throw new InvalidDataException("当前登录记录无效。");
                    if (after == 0)
                    {
                        rows.Items.Clear();
                        current = null;
                    }
                    // On later pages, `current` is only replaced when the response names a current
                    // login.
                    if (newCurrent != null) current = newCurrent;
                    currentInfo.Text = current == null ? "当前连接编号尚未读到。" : "连接 " + current.Label + "  ·  " + current.Expiry + " 到期";
                    // The current login is shown in `currentInfo`, never in the list.
                    foreach (var row in sessions.Where(row => !row.Current)) rows.Items.Add(row);
                    cursor = nextCursor;
                    // The empty message only shows when there are no rows and no further page to
                    // load.
                    status.Text = rows.Items.Count == 0 && !cursor.HasValue ? "没有其他有效登录。" : "";
                    rows.Visibility = rows.Items.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
                }
                catch (Exception e) { if (live()) status.Text = Error(e) + (after == 0 ? " 请刷新重试。" : " 请重新点击显示更多连接。"); }
                finally
                {
                    busy = false;
                    if (live()) buttons();
                }
            }

            public void OnSelectionChanged(object s, SelectionChangedEventArgs e) { buttons(); }
            public async void OnRefreshClick(object s, RoutedEventArgs e) { if (!busy && live()) await read(0); }
            /// <summary>
            /// Continues from the stored cursor; the handler does nothing while a load is in
            /// progress.
            /// </summary>
            public async void OnNextClick(object s, RoutedEventArgs e) { if (!busy && live() && cursor.HasValue) await read(cursor.Value); }
        }
    }
}

/*
 * Loads a payment ledger or refund list into a view, acts on a selected refund, and replays a
 * locally saved work request against the server. LoadRows picks the endpoint, row limit and texts
 * from Flags.refunds, and keeps or restores the selection through the wanted key. The refund
 * actions and tab handlers each finish by calling read() so the list shows the server's state.
 * SubmitFrozenWork saves the draft, then posts the task, and records progress in storage between
 * the two calls, so a retry skips a draft save that is already confirmed.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Newtonsoft.Json.Linq;

namespace PelnoFen
{
    internal sealed partial class Chat
    {
        private sealed partial class LedgerView
        {
            private async Task LoadRows()
            {
                // The loadingRows guard drops overlapping loads, so a second refresh during a
                // fetch does nothing.
                if (loadingRows)
                    return;
                // Read before ItemsSource is cleared below, which also clears the selection; it is
                // used only to decide whether to auto-select the first refund.
                StatementEntry previous = list.SelectedItem as StatementEntry;
                loadingRows = true;
                loaded = false;
                refresh.IsEnabled = false;
                list.ItemsSource = null;
                list.Visibility = Visibility.Collapsed;
                cancel.Visibility = Visibility.Collapsed;
                label.Text = "正在读取…";
                try
                {
                    try
                    {
                        // Refund mode asks for up to 100 refund rows; ledger mode asks for 50
                        // commerce rows.
                        JArray rows = await Statement.Host.StatementRows(Flags.refunds ? "/api/payments/refunds" : "/api/account/commerce", Flags.refunds ? "refunds" : "ledger", Statement.owner, Flags.refunds ? 100 : 50);
                        // When the statement is no longer current, the fetched rows are dropped
                        // and the list stays collapsed; the finally block still re-enables
                        // refresh.
                        if (!Statement.current())
                            return;
                        if (Flags.refunds)
                            list.ItemsSource = rows.Select(ToRefund).ToArray();
                        else
                            list.ItemsSource = rows.Select(CashMovement).ToArray();
                        list.Visibility = rows.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
                        label.Text = rows.Count == 0
                            ? (Flags.refunds ? "暂无退款申请" : "暂无收支记录")
                            : (Flags.refunds ? "选择记录可核对原付款方式与订单编号。" : "最近 50 条收支");
                        // wanted is the key of the record to show again after a reload; when that
                        // record is gone, nothing is selected and the label asks the user to pick
                        // again.
                        StatementEntry selected = wanted != null ? list.Items.Cast<StatementEntry>().FirstOrDefault(MatchesWanted) : null;
                        if (wanted != null && selected == null)
                            label.Text = "列表已更新，请重新选择记录。";
                        // The first row is chosen automatically only in refund mode, with rows
                        // present, when no record was wanted and nothing was selected before the
                        // load.
                        if (wanted == null && previous == null && Flags.refunds && rows.Count > 0)
                            selected = list.Items[0] as StatementEntry;
                        // Cleared here, before the selection is assigned, so code reacting to the
                        // new selection no longer sees a load in progress.
                        loadingRows = false;
                        list.SelectedItem = selected;
                        display(selected);
                        // Remembers the shown record for the next reload, or forgets it when
                        // nothing is selected.
                        wanted = selected == null ? null : selected.Key;
                        // Set only when a load succeeds. CheckBank and WithdrawSelectedRefund
                        // refuse to act until it is true, and the tab handlers use it to avoid
                        // loading twice.
                        loaded = true;
                        refresh.Content = Flags.refunds ? "刷新退款记录" : "刷新收支记录";
                    }
                    catch (Exception error)
                    {
                        // Failures are shown only while the statement is still current; otherwise
                        // the error is swallowed.
                        if (Statement.current())
                        {
                            label.Text = (Flags.refunds ? "退款记录读取失败。" : "收支明细读取失败。") + Error(error);
                            refresh.Content = Flags.refunds ? "重新读取退款记录" : "重新读取收支记录";
                        }
                    }
                }
                finally
                {
                    // Runs on the early return and on failure too, so refresh never stays
                    // disabled.
                    loadingRows = false;
                    refresh.IsEnabled = true;
                }
            }

            private async void ReloadRows()
            {
                await read();
            }

            /// <summary>
            /// Acts only on a selected refund that allows a bank check, after a finished load; the
            /// whole body is disabled while the request runs.
            /// </summary>
            private async void CheckBank()
            {
                WalletRefund refund = list.SelectedItem as WalletRefund;
                if (refund == null || !refund.CanCheckBank || !Statement.current() || !loaded || loadingRows)
                    return;
                body.IsEnabled = false;
                label.Text = "正在向支付宝核对…";
                try
                {
                    try
                    {
                        string message = await Statement.Host.CheckBank(Statement.owner, refund.OrderId, refund.Id, "wallet");
                        if (!Statement.current())
                            return;
                        // The list is reloaded first so it reflects the check result, and the
                        // server's message replaces the status text afterwards.
                        await read();
                        // The message is shown only if the reload succeeded; otherwise the
                        // reload's error text stays visible.
                        if (Statement.current() && loaded)
                            label.Text = message;
                    }
                    catch (Exception error)
                    {
                        if (Statement.current())
                            label.Text = Error(error);
                    }
                }
                finally
                {
                    body.IsEnabled = true;
                }
            }

            private async void WithdrawSelectedRefund()
            {
                WalletRefund refund = list.SelectedItem as WalletRefund;
                // Only refunds still in the "requested" state can be withdrawn.
                if (refund == null || refund.State != "requested" || !Statement.current() || !loaded || loadingRows)
                    return;
                bool withdrawn;
                // WithdrawRefund reports through the withdrawn out-parameter; nothing is reloaded
                // when it is false.
                string message = Statement.Host.WithdrawRefund(Statement.dialog, Statement.owner, refund, out withdrawn);
                if (!withdrawn)
                    return;
                await read();
                // The message is shown only if the dialog is still open, the same account is
                // signed in, and the reload succeeded.
                if (message != null && Statement.dialog.IsVisible && Statement.Host.api.Owner == Statement.owner && loaded)
                    label.Text = message;
            }

            private async void SelectionChanged(object sender, SelectionChangedEventArgs e)
            {
                // Selection events bubble up from nested selectors; the OriginalSource check
                // reacts only to the tab control itself. The tab loads once, the first time it is
                // shown.
                if (!ReferenceEquals(e.OriginalSource, Statement.tabs) || !tab.IsSelected || !Statement.dialog.IsVisible || loaded)
                    return;
                await read();
            }

            private async void OpenRefund()
            {
                if (!tab.IsSelected || loaded)
                    return;
                await read();
            }
        }

        /// <summary>
        /// The frozen object holds a draft, an append request and a draftSaved flag. Any account
        /// change or mismatched reply throws IOException and leaves storage holding the request for
        /// a later retry.
        /// </summary>
        private async Task<JObject> SubmitFrozenWork(string owner, JObject frozen, string storage)
        {
            JObject draft = (JObject)frozen["draft"];
            JObject append = (JObject)frozen["append"];
            if (api.Owner != owner || (string)append["expectedAccountId"] != owner || (string)draft["expectedAccountId"] != owner)
                throw new IOException("登录账户已变化。");
            // Skipped when an earlier attempt already confirmed the draft, so a retry resumes at
            // the task post.
            if ((bool?)frozen["draftSaved"] != true)
            {
                JObject savedDraft = await api.Json("PUT", "/api/work-threads", draft, default(CancellationToken));
                // The reply must match the owner and the draft's thread id, carry the append's
                // work record id as its draft id, and be at revision 1.
                if (api.Owner != owner
                    || (string)savedDraft["accountId"] != owner
                    || (string)savedDraft.SelectToken("view.thread.id") != (string)draft["id"]
                    || (string)savedDraft.SelectToken("view.draft.id") != (string)append.SelectToken("workRecord.id")
                    || (int?)savedDraft.SelectToken("view.draft.revision") != 1)
                    throw new IOException("原工作草稿尚未确认。");
                // Saved before the task post, so a failure after this point does not repeat the
                // draft save.
                frozen["draftSaved"] = true;
                LocalState.Write(storage, frozen);
            }
            JObject taskResult = await api.Json("POST", "/api/agent/tasks", append, default(CancellationToken));
            // The task reply must echo the request id, intent hash, thread and project, and its
            // task id must match the run's task id.
            if (api.Owner != owner
                || (string)taskResult["accountId"] != owner
                || (string)taskResult.SelectToken("run.requestId") != (string)append["requestId"]
                || (string)taskResult.SelectToken("run.intentHash") != (string)append["intentHash"]
                || (string)taskResult.SelectToken("run.threadId") != (string)draft["id"]
                || (string)taskResult.SelectToken("task.projectId") != (string)append["projectId"]
                || WorkParam(taskResult["task"] as JObject, "id") != (string)taskResult.SelectToken("run.taskId"))
                throw new IOException("原工作提交结果尚未确认。");
            // Storage is emptied only after both steps are confirmed.
            LocalState.Write(storage, new JObject());
            return (JObject)taskResult["task"];
        }

        private async Task OpenNewWork(string owner, string question, JArray attachments)
        {
            // Returns silently when busy, when another account is signed in, or when the question
            // is blank.
            if (Busy || api.Owner != owner || string.IsNullOrWhiteSpace(question))
                return;
            // Null attachments count as none, non-object entries are skipped, and a missing name
            // gets a fallback label.
            string[] fileNames = (attachments ?? new JArray()).OfType<JObject>().Select(f => (string)f["name"] ?? "附件").ToArray();
            JObject task = NewWorkDialog(win, owner, question, (string)active["projectId"], fileNames);
            // A null task means the dialog produced no task, and nothing is opened.
            if (task == null)
                return;
            await OpenKnownWork(win, owner, task, null);
        }

        private sealed partial class WorkDialog
        {
            /// <summary>
            /// Key under which LocalState keeps the frozen request between attempts.
            /// </summary>
            public string storage;
            public JObject frozen;
            public JObject result;
            public JObject limits;
            public Window dialog;
            public StackPanel fields;
            public TextBox goal;
            public ComboBox projects;
            public ComboBox models;
            public StackPanel filesPanel;
            public TextBlock lengthHint;
            public TextBlock cost;
            public CheckBox consent;
            public TextBlock status;
            public Button submit;
            public Button reload;
            public Button cancel;
            public Button release;
            public bool busy;
            public bool automaticWeb;
            public int projectEpoch;
            public JArray metadata;
            public Func<JObject[]> selectedFiles;
            public Action update;
            public Action recover;
            public Func<Task> load;
            public Chat OwnerChat;
            public string owner;
            public string projectId;

            public void CloseDialog()
            {
                dialog.Close();
            }

            /// <summary>
            /// Writes the same empty object as a confirmed submit, so the saved request is
            /// discarded; this happens only after the user answers Yes.
            /// </summary>
            public void AbandonSavedRequest()
            {
                if (MessageBox.Show(dialog, "本次提交可能已经成功。放弃后仍可在工作记录中查看已建任务。放弃本机保存的请求？", "核对工作", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                    return;
                LocalState.Write(storage, new JObject());
                dialog.Close();
            }

            /// <summary>
            /// Each checked box's Tag must hold the file's JObject; the cast fails for any other
            /// Tag.
            /// </summary>
            public JObject[] GetSelectedFiles()
            {
                return filesPanel.Children.OfType<CheckBox>()
                    .Where(c => c.IsChecked == true)
                    .Select(c => (JObject)c.Tag)
                    .ToArray();
            }
        }
    }
}

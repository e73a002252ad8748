/*
 * Shows one server-held agent task in a dialog, checks it against the server and moves it forward
 * through approve, run and step requests. TaskPanel keeps the last accepted task row in current,
 * and shares the busy, allowed, queuedJob and pending flags between its handlers. SyncAsync reads
 * the task and the account catalog, then calls render. OnApprovePressed sends up to eight POSTs
 * and passes each reply to the accept delegate. ApplyRevision refuses rows for another task or
 * with a stale revision, and LinkQuery tests whether a query key is repeated.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using Markdig;
using Markdig.Extensions.Tables;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace PelnoFen
{
    internal sealed partial class Chat
    {
        private sealed partial class WorkDialog
        {
            public async void Start()
            {
                // When frozen already holds values, recover runs and the method returns, so the
                // goal box is focused only after load.
                if (frozen.HasValues) { recover(); return; }
                await load();
                goal.Focus();
            }
        }

        private sealed class TaskPanel
        {
            public string id;
            public string project;
            public string url;
            /// <summary>
            /// Last accepted task row; its status, revision and execution fields drive both the
            /// display and the next request, so it must be set before any other member runs.
            /// </summary>
            public JObject current;
            /// <summary>
            /// Re-entry guard shared by SyncAsync and OnApprovePressed; each returns at once while
            /// it is set.
            /// </summary>
            public bool busy;
            public bool allowed;
            public bool queuedJob;
            /// <summary>
            /// Cancellation source of the running approve loop, null at other times.
            /// </summary>
            public CancellationTokenSource pending;
            public Button action;
            public Button stop;
            public Button check;
            public Func<bool> active;
            public Action<JObject, bool> accept;
            public Func<Task> render;
            public Func<Task> reload;
            public Chat Host;
            public Window dialog;
            public string owner;
            public int? ordinal;
            public TextBlock status;
            public Action<string, bool> showContent;
            public TextBlock info;
            public Func<JObject, Task> showResult;

            public void CancelPending()
            {
                if (pending != null) pending.Cancel();
            }

            public bool IsDialogCurrent()
            {
                return dialog.IsVisible && Host.api.Owner == owner;
            }

            public void ApplyRevision(JObject row, bool wrote)
            {
                // Accepts only a row with the same id and projectId whose revision is not lower
                // than the current one, or at least one higher after a write. For example, with
                // current revision 4, a write reply at 4 throws and one at 5 is accepted, while a
                // read reply at 4 is accepted.
                if (row == null || (string)row["id"] != id || (string)row["projectId"] != project
                    || row.Value<int>("revision") < current.Value<int>("revision") + (wrote ? 1 : 0))
                    throw new IOException("工作版本未确认，请重新核对任务状态。");
                current = row;
            }

            public async Task RefreshStatusAsync()
            {
                status.Text = WorkStatus(current, ordinal);
                string phase = (string)current.SelectToken("execution.phase"), state = (string)current["status"];
                // Text is chosen in order: error, then report, then plan title, then empty.
                string content = (string)current["error"] ?? (string)current["report"] ?? (string)current.SelectToken("execution.plan.title") ?? "";
                JArray steps = current.SelectToken("execution.plan.steps") as JArray;
                // Steps are listed as "1. title · tool", and are left out during publish or once
                // the task has succeeded.
                if (steps != null && phase != "publish" && state != "succeeded")
                    content += "\n" + string.Join("\n", steps.Select((step, i) =>
                        (i + 1) + ". " + (string)step["title"] + " · " + (string)step["tool"]));
                showContent(content, current["report"] != null && current["error"] == null);
                // All buttons are reset first, and the branches below decide which ones to show
                // again.
                action.Visibility = stop.Visibility = Visibility.Collapsed;
                check.Visibility = Visibility.Visible;
                if (state == "succeeded")
                {
                    check.Visibility = Visibility.Collapsed;
                    await showResult(current);
                    return;
                }
                if (!allowed) info.Text = "当前账户可查看这份工作。";
                else if (queuedJob) info.Text = "此任务已交给后台，可核对最新进度。";
                else if (state == "awaiting_approval" && (phase != "planning" || steps != null && steps.Count > 0) && (phase == "planning" || !string.IsNullOrWhiteSpace((string)current["report"])))
                { action.Content = phase == "planning" ? "批准计划并执行" : "确认这份成果"; action.Visibility = Visibility.Visible; }
                else if (state == "queued" || state == "running")
                { action.Content = phase == "planning" ? "准备计划" : "继续执行"; action.Visibility = Visibility.Visible; }
            }

            public async Task SyncAsync()
            {
                if (busy || !active()) return;
                busy = true;
                check.IsEnabled = false;
                action.Visibility = Visibility.Collapsed;
                info.Text = "正在核对…";
                try
                {
                    JObject read = await Host.api.Json("GET", url, null, CancellationToken.None);
                    // active is checked again after every await, so a dialog that is closed or
                    // switched is not updated.
                    if (!active()) return;
                    // false because a read does not need a revision increase.
                    accept(read["task"] as JObject, false);
                    queuedJob = read["job"] as JObject != null;
                    JObject catalog = await Host.api.Json("GET", "/api/agent/tasks?catalog=1&expectedAccountId=" + Uri.EscapeDataString(this.owner), null, CancellationToken.None);
                    if (!active()) return;
                    // A missing workbenchEnabled flag counts as false, and an account mismatch
                    // also denies actions.
                    allowed = (string)catalog["accountId"] == this.owner && ((bool?)catalog["workbenchEnabled"]).GetValueOrDefault();
                    info.Text = "";
                    await render();
                }
                catch (Exception x) { info.Text = Error(x); check.Visibility = Visibility.Visible; }
                finally { busy = false; check.IsEnabled = true; }
            }

            public async void OnApprovePressed(object s, RoutedEventArgs e)
            {
                if (busy || !active() || !allowed || queuedJob) return;
                busy = true;
                check.Visibility = action.Visibility = Visibility.Collapsed;
                stop.Visibility = Visibility.Visible;
                // A local copy lets finally dispose exactly this source after the field is
                // cleared.
                CancellationTokenSource pending = new CancellationTokenSource();
                this.pending = pending;
                try
                {
                    bool approve = (string)current["status"] == "awaiting_approval";
                    // Eight passes when approving (one approve, then up to seven more), otherwise
                    // seven.
                    for (int pass = 0; pass < (approve ? 8 : 7); pass++)
                    {
                        pending.Token.ThrowIfCancellationRequested();
                        string status = (string)current["status"];
                        bool first = approve && pass == 0;
                        // The loop stops once the task leaves queued or running, except on the
                        // approval pass.
                        if (!first && status != "queued" && status != "running") break;
                        // The first approving pass sends approve, a task with an execution object
                        // gets run, and one without gets step.
                        string operation = first ? "approve" : current["execution"] is JObject ? "run" : "step";
                        info.Text = first ? "正在提交确认…" : "正在执行…";
                        JObject body = new JObject
                        {
                            { "expectedAccountId", owner },
                            { "action", operation },
                            { "id", id },
                            { "revision", current["revision"] }
                        };
                        JObject result = await Host.api.Json("POST", "/api/agent/tasks", body, pending.Token);
                        if (!active()) return;
                        // A reply that arrives after Stop is not applied.
                        pending.Token.ThrowIfCancellationRequested();
                        // true so that ApplyRevision-style checks demand a revision at least one
                        // higher after this write.
                        accept(result["task"] as JObject, true);
                    }
                    info.Text = "";
                    await render();
                }
                catch (Exception x)
                {
                    if (active())
                    {
                        // Cancellation and failure get different messages; in both cases only the
                        // check button is left for the user to confirm the real state.
                        info.Text = pending.IsCancellationRequested ? "已停止等待。请核对刚才的一步，再决定是否继续。" : "操作结果需要核对。" + Error(x);
                        action.Visibility = Visibility.Collapsed;
                        check.Visibility = Visibility.Visible;
                    }
                }
                finally
                {
                    stop.Visibility = Visibility.Collapsed;
                    busy = false;
                    this.pending = null;
                    // The field is cleared before disposal, so CancelPending and OnDialogClosed
                    // cannot reach a disposed source.
                    pending.Dispose();
                }
            }

            /// <summary>
            /// Reload and Retry both run the same reload delegate.
            /// </summary>
            public async void OnReloadPressed(object s, RoutedEventArgs e)
            {
                await reload();
            }

            public async void OnRetryPressed(object s, RoutedEventArgs e)
            {
                await reload();
            }

            public void OnDialogClosed(object s, EventArgs e)
            {
                // Closing the dialog cancels a running approve loop; its catch then skips the UI
                // update once active is false.
                if (pending != null) pending.Cancel();
            }
        }

        private sealed class LinkQuery
        {
            public NameValueCollection query;

            public bool HasMultipleValues(string k)
            {
                // True when the key is present with zero or more values other than one, and false
                // when the key is absent.
                return query.GetValues(k) != null && query.GetValues(k).Length != 1;
            }
        }
    }
}

/*
 * Opens a task link from chat by checking the URL and its query, then looking up the thread, run,
 * project and task through the API, and finally showing either a read-only or a full result view.
 * Every lookup response must name the current owner and the expected ids, and after each await the
 * code stops if the parent window has closed or the account has changed. Any rejected link or
 * failed lookup ends in WorkMissing. FilePanel holds the shared state of a file dialog that
 * switches between one and two panes and keeps a scroll offset for each item.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using System.Runtime.CompilerServices;
using System.Web;
using Markdig;
using System.Security.Cryptography;
using System.Windows.Input;
using Control = System.Windows.Controls.Control;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
namespace PelnoFen
{
    sealed partial class Chat
    {
        async void OpenWorkLink(Window parent, string owner, string link)
        {
            // && binds tighter than ||, so the final two path tests form one term: only "/" or
            // "/tasks" pass, on https, that exact host, the default port and with no user info.
            if (!Uri.TryCreate(link.Trim(), UriKind.Absolute, out var target) || target.Scheme != "https" || target.Host != "tasks.portal.example" || !target.IsDefaultPort || target.UserInfo != "" || target.AbsolutePath != "/" && target.AbsolutePath != "/tasks")
            {
                WorkMissing(parent, owner);
                return;
            }
            var linkQuery = new LinkQuery { query = HttpUtility.ParseQueryString(target.Query) };
            var names = new[] { "workThread", "workRun", "workProject", "workTask" };
            // Checked before reading values because the parsed query's indexer joins repeated
            // values with commas, so workTask=a&workTask=b would otherwise read as "a,b".
            if (names.Any(linkQuery.HasMultipleValues))
            {
                WorkMissing(parent, owner);
                return;
            }
            var thread = linkQuery.query["workThread"];
            var run = linkQuery.query["workRun"];
            var project = linkQuery.query["workProject"];
            var task = linkQuery.query["workTask"];
            // Two shapes are accepted: ?workThread=T with an optional workRun=R, or
            // ?workProject=P&workTask=K. Any mix of the two, such as a thread plus a project, is
            // rejected.
            if (WorkId(thread) && (run == null || WorkId(run)) && project == null && task == null)
            {
                // The run id is passed in the task slot, so OpenWorkLocator treats it as the run
                // to find inside the thread.
                await OpenWorkLocator(parent, owner, null, run, thread);
            }
            else if (thread == null && run == null && WorkId(project) && WorkId(task))
            {
                await OpenWorkLocator(parent, owner, project, task, null);
            }
            else
            {
                WorkMissing(parent, owner);
            }
        }
        async Task OpenWorkLocator(Window parent, string owner, string project, string task, string thread)
        {
            // Network, parse and mismatch failures all land in the catch, which reports the link
            // as missing only while the window and owner are still current.
            try
            {
                if (!parent.IsVisible || api.Owner != owner) return;
                int? ordinal = null;
                if (thread != null)
                {
                    // Without a run the thread is fetched by its own id. With a run it is fetched
                    // by run id, and the response then carries both the thread and the run.
                    var view = await api.Json("GET", WorkThreadsUrl + Uri.EscapeDataString(owner) + (task == null ? "&id=" + thread : "&taskId=" + task));
                    if (!parent.IsVisible || api.Owner != owner) return;
                    var thr = view.SelectToken("view.thread") as JObject;
                    // IOException is used as the signal for a response that does not match the
                    // link, and the catch turns it into WorkMissing.
                    if ((string)view["accountId"] != owner || thr == null || WorkParam(thr, "id") != thread || (string)thr["accountId"] != owner)
                        throw new IOException();
                    // A thread-only link ends here with the thread's work list.
                    if (task == null)
                    {
                        ShowWorkList(parent, owner, thr, false);
                        return;
                    }
                    if ((string)view.SelectToken("run.threadId") != thread || (string)view.SelectToken("run.taskId") != task)
                        throw new IOException();
                    // The run's ordinal and the thread's project id replace the missing link
                    // values, so the task lookup below is the same for both link shapes.
                    ordinal = WorkOrdinal(view["run"]);
                    project = (string)thr["projectId"];
                }
                if (!WorkId(project) || !WorkId(task)) throw new IOException();
                var fetched = await api.Json("GET", "/api/agent/tasks?expectedAccountId=" + Uri.EscapeDataString(owner) + "&id=" + task);
                var row = fetched["task"] as JObject;
                // The task must report the same id and the project the link or thread named.
                if (row == null || WorkParam(row, "id") != task || (string)row["projectId"] != project)
                    throw new IOException();
                await OpenKnownWork(parent, owner, row, ordinal);
            }
            catch (Exception) { if (parent.IsVisible && api.Owner == owner) WorkMissing(parent, owner); }
        }
        async Task OpenKnownWork(Window parent, string owner, JObject task, int? ordinal)
        {
            if (!parent.IsVisible || owner != api.Owner) return;
            try
            {
                const string account = "expectedAccountId=";
                var requestOwner = account + Uri.EscapeDataString(owner);
                var projects = await api.Json("GET", "/api/projects?" + requestOwner);
                // Single throws if the project is not listed or is listed twice, and the catch
                // then reports the work as missing.
                var project = projects["projects"].OfType<JObject>().Single(p => (string)p["id"] == WorkParam(task, "projectId"));
                var enabled = false;
                // A deleted project skips the catalog call, so enabled stays false and the task
                // opens read-only.
                if (project.Value<long?>("deletedAt") == null)
                {
                    var catalog = await api.Json("GET", "/api/agent/tasks?catalog=1&" + requestOwner);
                    if ((string)catalog["accountId"] != owner) throw new IOException();
                    // Only an explicit true enables the full view. A missing or null flag means
                    // read-only.
                    enabled = (bool?)catalog["workbenchEnabled"] == true;
                }
                if (!parent.IsVisible || owner != api.Owner) return;
                if (!enabled) ReadOnlyWork(parent, owner, task, project, ordinal);
                else ShowWorkResult(parent, owner, task, project, ordinal);
            }
            catch (Exception) { if (parent.IsVisible && owner == api.Owner) WorkMissing(parent, owner); }
        }
        sealed partial class FilePanel
        {
            public Window dialog; public string[] ids; public ColumnDefinition left, right; public DockPanel listPane; public TextBlock notice; public Button reload, retry; public ListBox files; public DockPanel preview; public TextBlock title, metadata; public TextBox body;
            public bool reading; public int generation; public long accountGeneration; public string currentKey; public Dictionary<string, double> offsets; public Action remember, adapt; public Func<JObject, string> description;
            public Button back; public Action toList; public string query; public Func<Task> load; public Func<Task> open; public Chat Host; public string owner;
            public void SaveScrollOffset()
            {
                // Clearing the key makes a second call a no-op, so a later offset cannot overwrite
                // the saved one.
                if (currentKey != null) offsets[currentKey] = body.VerticalOffset;
                currentKey = null;
            }
            public sealed class RenderTicket
            {
                public int ticket;
            }
            public sealed class OpenContext
            {
                public RenderTicket Ticket; public FilePanel Host;
                public double offset;
                public void RestoreScroll()
                {
                    // Scroll is restored only if no newer preview has started since the ticket was
                    // taken and the dialog, owner and account version are unchanged.
                    if (Host.generation == Ticket.ticket && Host.dialog.IsVisible && Host.Host.api.Owner == Host.owner && Host.Host.api.OwnerVersion == Host.accountGeneration)
                    {
                        // Forces measurement of the new text first, otherwise the scroll would be
                        // clamped to the old content height.
                        Host.body.UpdateLayout();
                        Host.body.ScrollToVerticalOffset(offset);
                    }
                }
            }
            public void ApplyLayout()
            {
                // Example: at 900 wide the list gets 0.4 and the preview 0.6 of the width, with
                // the preview in column 1. At 500 wide both share column 0 and only one is shown,
                // chosen by reading.
                var twoPane = dialog.ActualWidth >= 680;
                left.Width = new GridLength(twoPane ? .4 : 1d, GridUnitType.Star);
                right.Width = twoPane ? new GridLength(.6, GridUnitType.Star) : new GridLength(0);
                Grid.SetColumn(preview, twoPane ? 1 : 0);
                preview.Margin = new Thickness(twoPane ? 18 : 0, 0, 0, 0);
                listPane.Visibility = twoPane || !reading ? Visibility.Visible : Visibility.Collapsed;
                preview.Visibility = twoPane || reading ? Visibility.Visible : Visibility.Collapsed;
            }
            public void ResetPreview()
            {
                // Saves the current offset, then bumps generation so any pending render or scroll
                // restore for the old item is dropped.
                remember(); generation++; reading = false; adapt();
                back.Content = "返回工作";
                retry.Visibility = Visibility.Collapsed;
                title.Text = "选择一份资料";
                metadata.Text = body.Text = "";
                // Assumes the list's items are ListBoxItem instances, since the selection is cast
                // to one to give it focus.
                if (files.SelectedItem != null) { files.ScrollIntoView(files.SelectedItem); ((ListBoxItem)files.SelectedItem).Focus(); }
                else files.Focus();
            }
            public void OnBackClick(object s, RoutedEventArgs e)
            {
                // While a file is being read, Back returns to the list instead of closing the
                // dialog, and Escape below does the same.
                if (reading) { toList(); return; }
                dialog.Close();
            }
            public void OnKeyDown(object s, KeyEventArgs e)
            {
                if (e.Key == Key.Escape)
                {
                    e.Handled = true;
                    if (reading) { toList(); return; }
                    dialog.Close();
                }
            }
            public void OnSizeChanged(object s, SizeChangedEventArgs e)
            {
                adapt();
            }
            public bool ContainsId(JObject f) { return ids.Contains((string)f["id"]); }
        }
    }
}

/*
 * Drives a work-history dialog: loading pages of work threads or earlier records, opening a
 * selected entry as a draft, a nested list or known work, and mapping Enter and a repeat left
 * click to the open button. Each network call records the owner and its `OwnerVersion` before
 * awaiting and drops the result if the dialog closed or that account changed meanwhile. The
 * `loadingPage` and `opening` flags keep a second load or open from starting while one is in
 * flight.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
namespace PelnoFen {
sealed partial class Chat {
private sealed partial class WorkListContext {
/// <summary>
/// The epoch is taken before the request so a switch of account during the await is detected even
/// if the same owner comes back.
/// </summary>
public async Task LoadDraft(JObject item, bool fromHistory) { string id = WorkParam(item, "id"); long epoch = Host.api.OwnerVersion;
JObject fresh = await Host.api.Json("GET", WorkThreadsUrl + Uri.EscapeDataString(owner) + "&id=" + id);
if(!dialog.IsVisible || Host.api.Owner != owner || Host.api.OwnerVersion != epoch) return;
// From history, a reply is ignored once the user has selected a different row, so a slow load
// never opens a stale choice.
WorkItem selection = list.SelectedItem as WorkItem; if(fromHistory && !ReferenceEquals(selection == null ? null : selection.Value, item)) return;
JObject view = fresh.SelectToken("view.thread") as JObject;
if((string)fresh["accountId"] != owner || view == null || WorkParam(view, "id") != id || (string)view["accountId"] != owner) throw new InvalidDataException("工作归属未能核对，请重新打开记录。");
// A positive `tailOrdinal` means the thread has moved past its draft, so its list is shown instead
// of the draft text.
if(fromHistory && (int?)view["tailOrdinal"] > 0) { Host.ShowWorkList(dialog, owner, view, false); return; }
JObject draft = fresh.SelectToken("view.draft") as JObject;
// The draft must belong to the owner, be the record named by the thread's `draftRecordId`, and
// hold a string; otherwise the user is sent back to choose again.
if(draft == null || (string)draft["accountId"] != owner || WorkParam(draft, "id") != WorkParam(view, "draftRecordId") || draft["draft"] == null || draft["draft"].Type != JTokenType.String) throw new InvalidDataException("这份草稿已变化，请返回工作记录重新选择。");
Host.WorkTextDialog(dialog, "工作草稿", (string)draft["draft"], Host.WorkBackLabel(dialog)); }
/// <summary>
/// Only the first history page (history, not earlier records, no cursor) uses the shared "work"
/// preview cache.
/// </summary>
public async Task LoadPage() { if(loadingPage) return; string request = cursor; long epoch = Host.api.OwnerVersion; bool firstHistoryPage = history && !earlier && request == null;
// A cached page is drawn at once; when it is still fresh no request is made, otherwise the request
// runs and redraws over it.
Service.PagePreview old = null; if(firstHistoryPage && Host.api.Pages.TryGetValue("work", out old)) { renderPage(old.Data, true); if(old.Fresh) return; } loadingPage = true; page.IsEnabled = false; try {
// Earlier records use a separate endpoint; a single thread's view adds its id and `runs=1`.
string url = (earlier ? "/api/work-records?expectedAccountId=" : WorkThreadsUrl) + Uri.EscapeDataString(owner); if(!history) url += "&id=" + WorkParam(thread, "id") + "&runs=1";
if(request != null) url += "&cursor=" + Uri.EscapeDataString(request);
JObject data = await Host.api.Json("GET", url);
if(!dialog.IsVisible || Host.api.Owner != owner || Host.api.OwnerVersion != epoch) return;
renderPage(data, firstHistoryPage); if(firstHistoryPage) Host.api.Pages["work"] = new Service.PagePreview(data); }
catch(Exception e) { if(!dialog.IsVisible || Host.api.Owner != owner || Host.api.OwnerVersion != epoch) return; Service.ResponseError rejection = e as Service.ResponseError;
// On 401 or 403 the list is emptied and `old` cleared, so the message below reports the error
// instead of claiming older records are shown.
if(rejection != null && (rejection.Status == 401 || rejection.Status == 403)) { list.Items.Clear(); open.IsEnabled = false; old = null; }
// Restoring the cursor makes the "重试" button repeat the same page request.
cursor = request; info.Text = old == null? Error(e): "未能同步，显示上次的工作记录。"; page.Content = "重试"; page.Visibility = Visibility.Visible; }
finally { loadingPage = false; page.IsEnabled = true; } }
public async void OnNewWorkClicked(object s, RoutedEventArgs e) {
if(!loadingPage && Host.api.Owner == owner) { JObject task = Host.NewWorkDialog(dialog, owner, "", null, null);
// After creating work the cursor and list are reset so the reload starts from the first page.
if(task != null) { await Host.OpenKnownWork(dialog, owner, task, null); cursor = null; list.Items.Clear(); await loadPage(); } } }
public async void OpenSelectedWork(object sender, RoutedEventArgs e) { WorkItem selection = list.SelectedItem as WorkItem; if(selection == null || opening) return; opening = true; info.Text = "";
// An earlier record with a `taskId` opens its task; one without is fetched and its `record.draft`
// shown as text.
try { if(earlier) { if(selection.Value["taskId"] != null) await Host.OpenWorkLocator(dialog, owner, (string)selection.Value["projectId"], (string)selection.Value["taskId"], null); else { JObject draft = await Host.api.Json("GET", "/api/work-records?expectedAccountId=" + Uri.EscapeDataString(owner) + "&id=" + WorkParam(selection.Value, "id")); if(dialog.IsVisible && Host.api.Owner == owner && (string)draft["accountId"] == owner) Host.WorkTextDialog(dialog, "工作草稿", (string)draft.SelectToken("record.draft"), Host.WorkBackLabel(dialog)); } }
else if(history && (int?)selection.Value["tailOrdinal"] == 0 && selection.Value["draftRecordId"] != null) await readDraft(selection.Value, true);
else if(history) Host.ShowWorkList(dialog, owner, selection.Value, false);
else await Host.OpenKnownWork(dialog, owner, selection.Value, selection.Ordinal); }
catch(Exception f) { if(dialog.IsVisible && owner == Host.api.Owner) info.Text = Error(f); } finally { opening = false; if(dialog.IsVisible && ReferenceEquals(list.SelectedItem, selection)) { ListBoxItem item = list.ItemContainerGenerator.ContainerFromItem(selection) as ListBoxItem; if(item != null) item.Focus(); } } }
/// <summary>
/// Shares the `opening` flag with `OpenSelectedWork`, so reading a draft and opening a row never
/// run together.
/// </summary>
public async void OnReadDraftClicked(object s, RoutedEventArgs e) { if(opening) return; opening = true; try { await readDraft(thread, false); }
catch(Exception f) { if(dialog.IsVisible && owner == Host.api.Owner) info.Text = Error(f); } finally { opening = false; } }
public async void OnPageClicked(object s, RoutedEventArgs e) { await loadPage(); }
public async void OnReloadAndFocusClicked(object s, RoutedEventArgs e) { await loadPage(); if(list.HasItems) list.Focus(); else if(dialog.IsVisible) back.Focus(); }
public void OnSelectionChanged(object s, SelectionChangedEventArgs e) { open.IsEnabled = list.SelectedItem != null; }
public void CloseDialog() { dialog.Close(); }
/// <summary>
/// Plain Enter acts like clicking the open button, but only while it is enabled.
/// </summary>
public void OnKeyDown(object s, KeyEventArgs e) { if(e.Key != Key.Return || Keyboard.Modifiers != ModifierKeys.None || !open.IsEnabled) return; e.Handled=true; open.RaiseEvent(new RoutedEventArgs(Button.ClickEvent)); }
/// <summary>
/// A left click on a row that is already selected opens it; the first click only selects.
/// </summary>
public void OnMouseDown(object s, MouseButtonEventArgs e) { DependencyObject origin = e.OriginalSource as DependencyObject; ListBoxItem item = origin == null? null: ItemsControl.ContainerFromElement(list, origin) as ListBoxItem; if(e.ChangedButton != MouseButton.Left || item == null || !item.IsSelected || !open.IsEnabled) return; e.Handled=true; open.RaiseEvent(new RoutedEventArgs(Button.ClickEvent)); }
}
/// <summary>
/// Shows the create button when the catalog reply confirms the same account and has
/// `workbenchEnabled` set to true.
/// </summary>
private sealed class HistoryActions {
public WorkListContext context;
public Button create;
public async void OnDialogLoaded(object s, RoutedEventArgs e) {
try { JObject data = await context.Host.api.Json("GET", "/api/agent/tasks?catalog=1&expectedAccountId=" + Uri.EscapeDataString(context.owner));
// Any failure is swallowed, leaving the create button's visibility unchanged.
if(context.Host.api.Owner == context.owner && (string)data["accountId"] == context.owner && (bool?)data["workbenchEnabled"] == true) create.Visibility = Visibility.Visible; }
catch(Exception) { } }
}
}
}

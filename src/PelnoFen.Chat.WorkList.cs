namespace PelnoFen;

using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Threading;
using Newtonsoft.Json.Linq;

internal sealed partial class Chat
{
    /// <summary>
    /// Shows either the account's work history (thread null) or the rounds of one thread; earlier
    /// switches the history to the older records. The dialog is modal and returns only when a
    /// button, Enter, double-click or Escape sets DialogResult.
    /// </summary>
    private void ShowWorkList(Window parent, string owner, JObject thread, bool earlier = false)
    {
        // A null thread is the only signal for history mode; every later branch reads this flag,
        // and thread is dereferenced only when it is false.
        bool history = thread == null;
        var panel = new StackPanel { Margin = new Thickness(20) };
        var dialog = Dialog(earlier ? "早期工作记录" : history ? "工作记录" : "历史轮次", panel, 460);
        dialog.Owner = parent;
        // Content height, not a full-height window shell, determines how much
        // of the list remains visible.
        dialog.MinHeight = 160;
        dialog.SizeToContent = SizeToContent.Height;
        dialog.Width = Math.Min(650, SystemParameters.WorkArea.Width);

        var headerLine = new DockPanel { LastChildFill = true, Margin = new Thickness(0, 0, 0, 12) };
        var toolbar = new WrapPanel { HorizontalAlignment = HorizontalAlignment.Right };
        DockPanel.SetDock(toolbar, Dock.Right);
        headerLine.Children.Add(toolbar);
        headerLine.Children.Add(new TextBlock
        {
            Text = history ? earlier ? "早期工作记录" : "我的工作" : (string)thread["title"],
            FontSize = 22,
            FontWeight = FontWeights.SemiBold,
            VerticalAlignment = VerticalAlignment.Center,
            TextWrapping = TextWrapping.Wrap
        });
        panel.Children.Add(headerLine);
        var list = new ListBox
        {
            MaxHeight = Math.Min(380, SystemParameters.WorkArea.Height * 0.48),
            ItemTemplate = (DataTemplate)win.FindResource("WorkLibraryRow"),
            Margin = new Thickness(0, 0, 0, 8)
        };
        list.SetResourceReference(Control.BackgroundProperty, "CanvasBrush");
        list.BorderThickness = new Thickness(0);
        list.ItemContainerStyle = (Style)win.FindResource("ModelRow");
        AutomationProperties.SetName(list, dialog.Title);
        var empty = new TextBlock { TextWrapping = TextWrapping.Wrap };
        AutomationProperties.SetLiveSetting(empty, AutomationLiveSetting.Polite);
        // Set while a draft is being delivered so the SelectionChanged handler ignores selection
        // churn caused by the transcript being rebuilt.
        bool opening = false;
        // A simple completion often deserves the transcript itself, not a
        // second dialog that makes the reader choose an obvious next action.
        Func<JObject, bool, Task> readDraft = async (draft, updateEmpty) =>
        {
            opening = true;
            Output.Text = "";
            AddBubble("assistant", "");
            await DeliverDraft(owner, draft, updateEmpty ? empty : null, parent);
            opening = false;
            Focus();
        };
        var actions = new WrapPanel();
        var open = ActionButton(history ? "查看工作" : "查看轮次", async () =>
        {
            if (list.SelectedItem is not JObject selectedEntry)
                return;
            if (!history)
            {
                dialog.DialogResult = true;
                return;
            }
            var selection = Value(selectedEntry, "value");
            var task = Object(selection, "task");
            var project = Object(selection, "project");
            var draft = Object(selection, "draft");
            bool report = Str(task, "status") != "succeeded" && draft != null;
            // A draft opens straight in the transcript unless the task failed with a draft report
            // attached; a needs_review task is still read as a draft even then.
            if (REnum(task, "deliveryStatus") == "draft" && (!report || REnum(task, "status") == "needs_review"))
            {
                dialog.DialogResult = true;
                await readDraft(task, false);
                return;
            }
            // The task is deep-cloned so the retry path cannot mutate the JObject still held by
            // the list's ItemsSource.
            await Chat.ResultForRetry(owner, (JObject)task.DeepClone(), project);
            dialog.DialogResult = true;
        });
        WorkPrimary(open);
        // Both stay hidden until a page arrives, and the open button stays disabled until the user
        // selects a row.
        list.Visibility = open.Visibility = Visibility.Collapsed;
        open.IsEnabled = false;
        var page = ActionButton("载入更多", () => { });
        string cursor = null;
        bool loadingPage = false;
        // Captured once so a page that arrives after an account switch is dropped instead of
        // mixing another owner's works into this list.
        long epoch = api.OwnerVersion;
        Action<JObject, bool> renderPage = (data, append) =>
        {
            if (!append)
                Reset(list);
            // The list shows the cached page for this owner, scope and filter rather than the raw
            // response, so appended pages merge with what was already remembered.
            AccountWorkCache.Remember(data);
            JObject cached = AccountWorkCache.Page(owner, earlier, CurrentTaskFilter);
            // The log is laid out first so ScrollableHeight reflects the current transcript before
            // it is stored as the scroll limit.
            log.UpdateLayout();
            AccountWorkCache.RememberScrollLimit(owner, earlier, CurrentTaskFilter, log.ScrollableHeight);
            var known = Values(cached, "works");
            list.ItemsSource = known;
            page.Visibility = !earlier && CachedWorkMayHaveMore(cached, log)
                ? Visibility.Visible : Visibility.Collapsed;
            cursor = (string)data?["nextCursor"];
            // While a page click is in flight the button stays disabled; the click handler owns
            // re-enabling it.
            if (!loadingPage)
                page.IsEnabled = cursor != null;
            if (history)
                panel.Tag = data?["profile"] as JObject;
            var summary = (JObject)(data?["summary"]);
            int total = summary == null ? 0 : I(summary, "relevant");
            // Three or fewer works get a short 150 list; anything else is capped at 380 or 48% of
            // the work area, whichever is smaller.
            list.MaxHeight = total <= 3 && list.Items.Count <= 3
                ? 150 : Math.Min(380, SystemParameters.WorkArea.Height * 0.48);
            if (append && list.Items.Count > 0)
                list.ScrollIntoView(list.Items[list.Items.Count - 1]);
            if (!append)
                list.SelectedItem = list.Items.Cast<object>().FirstOrDefault();
            Info(empty, data?["docsDegraded"] != null || data?["degradedOwners"] is JArray bad && bad.Count > 0 ? "部分旧访问记录暂不可读，可返回或关闭后再试。"
                : summary == null ? "这里的工作"
                : total == 0 ? history ? "没有匹配的工作记录。" : "没有匹配的旧工作。"
                : I(summary, "running") > 0 ? "正在运行的工作会留在这里，直到有成果或明确失败。"
                : history ? "只列出真正开始执行的一次工作；最近 3 天保持最新，更早记录只在点“早期工作记录”。" : "这里没有正在运行或等待处理的旧工作。");
            // A re-render leaves no row confirmed for opening; the next SelectionChanged enables
            // it again.
            open.IsEnabled = false;
        };
        Func<Task> loadPage = async () =>
        {
            var value = cursor;
            // A missing cursor means there is no further page; a changed owner version means the
            // cursor belongs to another account.
            if (value == null || epoch != api.OwnerVersion)
                return;
            QueueWorkListPage(list, epoch, () =>
            {
                // The list parameter may already carry a query string, so the limit and cursor are
                // joined with & in that case and ? otherwise.
                var separator = workListParam.Contains('?') ? '&' : '?';
                return workListParam + separator + "limit=12&cursor=" + Uri.EscapeDataString(value);
            });
        };
        if (history)
        {
            if (!earlier)
                actions.Children.Add(ActionButton("早期工作记录", () => ShowWorkList(dialog, owner, null, true)));
            actions.Children.Add(ActionButton("打开工作链接", () => ShowWorkLink(dialog, owner)));
            var create = ActionButton("新建工作", () => { });
            create.Visibility = Visibility.Collapsed;
            // The create button stays collapsed until the permission check answers, so it never
            // flashes for owners who cannot create work.
            dialog.Loaded += async (_, _) =>
                create.Visibility = await CanCreateWork(owner) ? Visibility.Visible : Visibility.Collapsed;
            create.Click += (_, _) => NewWork(dialog, owner);
            WorkPrimary(create);
            toolbar.Children.Add(create);
        }
        else if (thread["draftRecordId"] != null)
            actions.Children.Add(ActionButton("查看当前草稿", async () => await readDraft(thread, true)));
        page.Click += async (_, _) => { page.IsEnabled = false; loadingPage = true; await loadPage(); loadingPage = false; };

        list.SelectionChanged += async (_, _) =>
        {
            if (opening || list.SelectedItem is not JObject entry)
                return;
            var value = Value(entry, "value");
            var project = Object(value, "project");
            var task = Object(value, "task");
            if (history)
            {
                // Running, queued and needs_review count as running only when delivery is not a
                // draft; such rows keep the generic label.
                bool runningHistory = Str(task, "status") is "running" or "queued"
                    or "needs_review" && REnum(task, "deliveryStatus") != "draft";
                open.Content = REnum(task, "deliveryStatus") == "draft" && !runningHistory ? "查看草稿" : "查看工作";
            }
            open.IsEnabled = true;
            // Import a few immediately visible neighbours, not an unbounded page.
            string ownerEpoch = api.OwnerVersion.ToString(System.Globalization.CultureInfo.InvariantCulture);
            // At most the ten items after the selection are imported, and only those with a
            // non-empty id; each import is fire-and-forget.
            var neighbours = list.SelectedIndex < 0 ? Enumerable.Empty<JObject>() : list.Items.Cast<JObject>().Skip(list.SelectedIndex + 1).Take(10)
                .Select(item => Value(item, "value")).Where(item => Str(item, "id").Length > 0);
            foreach (var item in neighbours) _ = Chat.ImportContext(owner, item, ownerEpoch);
        };
        list.PreviewKeyDown += async (_, key) =>
        {
            if (key.Key == System.Windows.Input.Key.Return && list.SelectedItem is JObject item)
            {
                // Yielding at input priority lets the selection change settle the button label
                // before the dialog closes.
                if (history)
                    await open.Dispatcher.InvokeAsync(() => { }, DispatcherPriority.Input);
                dialog.DialogResult = true;
            }
        };
        list.MouseDoubleClick += (_, _) =>
        {
            if (list.SelectedItem is JObject) dialog.DialogResult = true;
        };

        var back = ActionButton(WorkBackLabel(parent), () => dialog.DialogResult = false);
        // Escape closes this detail without tearing down the whole flow.
        back.IsCancel = true;
        var footer = new DockPanel { Margin = new Thickness(0, 6, 0, 0) };
        var footerActions = new WrapPanel { HorizontalAlignment = HorizontalAlignment.Right };
        footerActions.Children.Add(back);
        footerActions.Children.Add(open);
        DockPanel.SetDock(footerActions, Dock.Right);
        footer.Children.Add(footerActions);
        actions.Children.Add(page);
        footer.Children.Add(actions);
        panel.Children.Add(list);
        panel.Children.Add(empty);
        panel.Children.Add(footer);
        dialog.Loaded += async (_, _) =>
        {
            if (epoch != api.OwnerVersion)
                return;
            // The first page loads only once; a dialog re-shown with items already bound keeps
            // them.
            if (list.ItemsSource == null)
                renderPage((JObject)await api.Get(AccountWorkParam(workListParam + "&limit=12")), false);
        };

        dialog.ShowDialog();
    }
}

/*
 * Shows a modal list of work, in one of three forms: the account's work history when thread is
 * null, the earlier records when earlier is also set, or the rounds of a single thread. The
 * dialog's controls and flags go into a WorkListContext, whose delegates and handlers are wired
 * here and do the loading, paging, selection and opening. The list and the open button start
 * hidden and disabled. The first page is requested on Loaded, but only if the list is still empty
 * and the account version has not changed since the dialog was built.
 */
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
    private void ShowWorkList(Window parent, string owner, JObject thread, bool earlier = false)
    {
        // A null thread means history mode; earlier changes only the titles and labels within that
        // mode.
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
        list.SetResourceReference(System.Windows.Controls.Control.BackgroundProperty, "CanvasBrush");
        list.BorderThickness = new Thickness(0);
        list.ItemContainerStyle = (Style)win.FindResource("ModelRow");
        AutomationProperties.SetName(list, dialog.Title);
        var info = new TextBlock { TextWrapping = TextWrapping.Wrap };
        AutomationProperties.SetLiveSetting(info, AutomationLiveSetting.Polite);
        var actions = new WrapPanel();
        // open and page start with empty actions; their real Click handlers come from the context
        // below.
        var open = ActionButton(history ? "查看工作" : "查看轮次", () => { });
        WorkPrimary(open);
        list.Visibility = open.Visibility = Visibility.Collapsed;
        open.IsEnabled = false;
        var page = ActionButton("载入更多", () => { });
        // Snapshot compared on Loaded, so a dialog built before an account switch does not load
        // for the new account.
        long epoch = api.OwnerVersion;
        var c = new WorkListContext { Host = this, owner = owner, thread = thread, earlier = earlier, history = history, dialog = dialog, list = list, info = info, open = open, page = page, epoch = epoch };
        // The delegates are assigned before any handler is attached, so handlers that call
        // loadPage or renderPage find them set.
        c.readDraft = c.LoadDraft; c.renderPage = c.ApplyPage; c.loadPage = c.LoadPage; open.Click += c.OpenSelectedWork;
        if (history)
        {
            // Only the regular history dialog offers the earlier records; that list opens as a
            // nested modal owned by this dialog.
            if (!earlier)
                actions.Children.Add(ActionButton("早期工作记录", () => ShowWorkList(dialog, owner, null, true)));
            actions.Children.Add(ActionButton("打开工作链接", c.ShowLinkDialog));
            var create = ActionButton("新建工作", () => { });
            create.Visibility = Visibility.Collapsed;
            // The create button starts collapsed, and HistoryActions decides on Loaded.
            dialog.Loaded += new HistoryActions { context = c, create = create }.OnDialogLoaded;
            create.Click += c.OnNewWorkClicked;
            WorkPrimary(create);
            toolbar.Children.Add(create);
        }
        else if (thread["draftRecordId"] != null)
            actions.Children.Add(ActionButton("查看当前草稿", () => c.OnReadDraftClicked(null, null)));
        page.Click += c.OnPageClicked;

        list.SelectionChanged += c.OnSelectionChanged;
        // In history mode, the open label switches to "查看草稿" for an earlier entry with no taskId,
        // or for a regular entry whose tailOrdinal is 0 and that has a draftRecordId. An entry
        // with tailOrdinal 2 keeps "查看工作". Nothing changes while c.opening is set or when the
        // selection is not a WorkItem.
        list.SelectionChanged += async (_, _) =>
        {
            if (c.opening || list.SelectedItem is not WorkItem entry)
                return;
            if (history)
            {
                open.Content = (earlier ? entry.Value["taskId"] == null : (int?)entry.Value["tailOrdinal"] == 0 && entry.Value["draftRecordId"] != null) ? "查看草稿" : "查看工作";
            }
        };
        list.PreviewKeyDown += c.OnKeyDown;
        list.PreviewMouseLeftButtonDown += c.OnMouseDown;

        // Setting DialogResult closes this modal and returns control to the parent window.
        var back = ActionButton(WorkBackLabel(parent), () => dialog.DialogResult = false);
        // Escape closes this detail without tearing down the whole flow.
        back.IsCancel = true;
        c.back = back;
        var footer = new DockPanel { Margin = new Thickness(0, 6, 0, 0) };
        var footerActions = new WrapPanel { HorizontalAlignment = HorizontalAlignment.Right };
        footerActions.Children.Add(back);
        footerActions.Children.Add(open);
        DockPanel.SetDock(footerActions, Dock.Right);
        footer.Children.Add(footerActions);
        actions.Children.Add(page);
        footer.Children.Add(actions);
        panel.Children.Add(list);
        panel.Children.Add(info);
        panel.Children.Add(footer);
        // A second Loaded handler; in history mode it runs alongside the HistoryActions one.
        dialog.Loaded += async (_, _) =>
        {
            if (epoch != api.OwnerVersion)
                return;
            if (!list.HasItems)
                await c.loadPage();
        };

        // Blocks until the dialog closes.
        dialog.ShowDialog();
    }
}

/*
 * ExternalTarget turns a custom-scheme link into a target record, and DesktopPage draws one desk
 * page into the chat window's DeskPane in place of the chat pane. A page records the account owner
 * and owner version when it is constructed. Show then claims a new desk revision, so Current can
 * reject results that arrive for an older page or a different account. Show builds the header and,
 * on the "资料与项目" page only, a search filter, then starts the first read. PaintList stores the
 * returned arrays and hands drawing to Browse or Schedule, while Reset clears the view between
 * redraws.
 */
#nullable enable
namespace PelnoFen;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

internal sealed partial class Chat
{
    /// <summary>
    /// Result of Parse. Each accepted link shape fills one fixed combination of these fields and
    /// leaves the rest null or false.
    /// </summary>
    private sealed class ExternalTarget
    {
        internal string? Cash, Thread, Project, Task, Owner, SubscriptionOrder;
        internal string? Session, SessionOwner;
        internal bool Membership;

        internal static ExternalTarget? Parse(string? input)
        {
            const string prefix = "yonder-works://";
            // Browser returns are forgeable. Bound the length before a copied
            // value is parsed.
            if (input == null || input.Length > 170 || !input.StartsWith(prefix, StringComparison.Ordinal)) return null;
            // Split keeps empty segments, so a trailing or doubled slash changes the part count
            // and the link fails the length checks below.
            string[] parts = input.Substring(prefix.Length).Split('/');
            if (parts.Length == 1 && parts[0] == "membership")
                return new ExternalTarget { Membership = true };
            if (parts.Length == 4 && parts[0] == "chat" && parts[1] == "session"
                && WorkId(parts[2]) && WorkId(parts[3]))
                return new ExternalTarget { SessionOwner = parts[2], Session = parts[3] };
            // Every remaining shape needs at least three parts with an id in the third. Checking
            // here once covers the membership order, wallet order and work branches.
            if (parts.Length < 3 || !WorkId(parts[2])) return null;
            if (parts.Length == 3 && parts[0] == "membership" && parts[1] == "order")
                return new ExternalTarget { Membership = true, SubscriptionOrder = parts[2] };
            if (parts.Length == 3 && parts[0] == "wallet" && parts[1] == "order")
                return new ExternalTarget { Cash = parts[2] };
            if (parts[0] != "work") return null;
            if (parts.Length == 3 && parts[1] == "thread")
                return new ExternalTarget { Thread = parts[2] };
            // Both five-part work forms also require the fifth part to pass WorkId.
            if (parts.Length != 5 || !WorkId(parts[4])) return null;
            if (parts[1] == "thread" && parts[3] == "run")
                return new ExternalTarget { Thread = parts[2], Task = parts[4] };
            if (parts[1] == "project" && parts[3] == "task")
                return new ExternalTarget { Project = parts[2], Task = parts[4] };
            return null;
        }
    }

    private sealed partial class DesktopPage
    {
        /// <summary>
        /// owner and accountVersion are fixed for the life of this page; query sends owner with
        /// each request so it is tied to that account.
        /// </summary>
        private readonly Chat chat; private readonly string page, owner;
        private readonly long accountVersion;
        /// <summary>
        /// These stay null until PaintList runs, and the search box re-filters only once files is
        /// set.
        /// </summary>
        private JArray? files, projects, reminders, messages;
        private JObject? project;
        private bool projectList, listing, receivedList;
        // A stale continuation must never win over the newer one after
        // switching between pages.
        private int requestNumber, generation, version;
        private string query => "?expectedAccountId=" + Uri.EscapeDataString(owner);
        // Suspend a stale read even if its own revision is otherwise current.
        private bool Current => chat.deskRevision == version && chat.api.Owner == owner && chat.api.OwnerVersion == accountVersion;
        private readonly DockPanel layout = new() { Margin = new Thickness(24, 16, 24, 18) };
        private readonly StackPanel body = new();
        private readonly Grid filter = new();
        private readonly WrapPanel commands = new() { Margin = new Thickness(0, 0, 0, 10) };
        private readonly TextBlock status = DeskLabel("", 13, false);
        private readonly ScrollViewer scroll = new()
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled
        };
        private readonly TextBox search = new()
        {
            MinHeight = 34,
            MaxLength = 200,
            Margin = new Thickness(0, 0, 0, 8)
        };

        /// <summary>
        /// Captures the account identity only; nothing is drawn until Show is called.
        /// </summary>
        public DesktopPage(Chat chat, string name)
        {
            this.chat = chat;
            page = name;
            owner = chat.api.Owner;
            accountVersion = chat.api.OwnerVersion;
        }

        /// <summary>
        /// The previous desk is closed first, and the incremented revision is then claimed, so any
        /// earlier page's Current turns false.
        /// </summary>
        public void Show()
        {
            chat.CloseDesk();
            version = ++chat.deskRevision;
            // Any page name other than these two highlights ScheduleNav.
            string nav = page == "资料与项目" ? "LibraryNav"
                : page == "设置" ? "SettingsNav" : "ScheduleNav";
            chat.Get<Button>(nav).Background = new SolidColorBrush(Color.FromRgb(65, 66, 68));
            var area = chat.Get<ContentControl>("DeskPane");
            area.Content = layout;
            chat.Get<Grid>("ChatPane").Visibility = Visibility.Collapsed;
            area.Visibility = Visibility.Visible;
            var header = new StackPanel();
            DockPanel.SetDock(header, Dock.Top);
            layout.Children.Add(header);
            // Polite live setting lets screen readers announce status text changes without
            // interrupting.
            AutomationProperties.SetLiveSetting(status, AutomationLiveSetting.Polite);
            var top = new DockPanel();
            header.Children.Add(top);
            var back = ActionButton("返回对话", () =>
            {
                chat.CloseDesk();
                chat.Input.Focus();
            });
            DockPanel.SetDock(back, Dock.Right);
            top.Children.Add(back);
            top.Children.Add(DeskLabel(page, 25, true));
            header.Children.Add(commands);
            // The hint and glyph share the search box's grid cell as overlays, and turning off hit
            // testing lets clicks reach the box.
            if (page == "资料与项目")
            {
                AutomationProperties.SetName(search, "搜索文件或项目");
                search.ToolTip = "按文件名或项目名搜索";
                search.SetResourceReference(FrameworkElement.StyleProperty, "DialogField");
                search.Padding = new Thickness(34, 6, 8, 6);
                filter.Children.Add(search);
                var hint = DeskLabel("搜索文件或项目", 13, false);
                hint.Margin = new Thickness(34, 0, 8, 8);
                hint.VerticalAlignment = VerticalAlignment.Center;
                hint.IsHitTestVisible = false;
                filter.Children.Add(hint);
                var glyph = new TextBlock
                {
                    Text = "\uE721",
                    FontFamily = new FontFamily("Segoe MDL2 Assets"),
                    Margin = new Thickness(10, 0, 0, 8),
                    VerticalAlignment = VerticalAlignment.Center,
                    IsHitTestVisible = false
                };
                filter.Children.Add(glyph);
                header.Children.Add(filter);
                // Shows the placeholder only while the box is empty.
                search.TextChanged += (_, _) =>
                {
                    hint.Visibility = search.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
                };
                // Typing before the first list arrives does nothing, because files is still null.
                search.TextChanged += (_, _) => { if (files != null) Browse(); };
            }
            header.Children.Add(status);
            scroll.Content = body;
            layout.Children.Add(scroll);
            // Build the first page before the initial network read.
            area.UpdateLayout();
            back.Focus();
            // The settings page builds from DesktopAccount; every other page starts with
            // Load(false).
            if (page == "设置") DesktopAccount(); else Load(false);
        }

        /// <summary>
        /// Collapses the filter on every reset, so a view that needs search has to make it visible
        /// again.
        /// </summary>
        private void Reset()
        {
            listing = false;
            generation++;
            body.IsEnabled = true;
            commands.IsEnabled = true;
            commands.Children.Clear();
            body.Children.Clear();
            status.Text = "";
            scroll.ScrollToTop();
            filter.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Highlights "项目" when projectList is set, otherwise "全部资料"; all other labels get the
        /// plain style.
        /// </summary>
        private void Command(string label, Action action)
        {
            var button = ActionButton(label, action);
            // A quiet tint and weight mark the current scope.
            if (label == (projectList ? "项目" : "全部资料"))
            {
                button.SetResourceReference(System.Windows.Controls.Control.BackgroundProperty, "SubtleBrush");
                button.FontWeight = FontWeights.SemiBold;
            }
            commands.Children.Add(button);
        }

        private void Row(string name, string subtitle, Action action)
        {
            body.Children.Add(DeskRow(name, subtitle, action));
        }

        private void Group(string title)
        {
            var heading = DeskLabel(title, 17, true);
            heading.Margin = new Thickness(0, 14, 0, 5);
            body.Children.Add(heading);
        }

        /// <summary>
        /// The parameterless overload used elsewhere passes true, while Show's first read passes
        /// false.
        /// </summary>
        private void Load() { Load(true); }

        /// <summary>
        /// When data is null, receivedList is false and the arrays are empty, so views can tell a
        /// failed read from a real empty list. A pending reopen id is used once, and only on a
        /// successful read, as a project stub that holds just its id.
        /// </summary>
        private void PaintList(JObject? data)
        {
            receivedList = data != null;
            if (page == "资料与项目")
            {
                files = data == null ? new JArray() : (JArray)data["files"];
                projects = data == null ? new JArray() : (JArray)data["projects"];
                if (data != null && reopen != null) { project = new JObject { { "id", reopen } }; reopen = null; }
                Browse(); return;
            }
            reminders = data == null ? new JArray() : (JArray)data["reminders"];
            messages = data == null ? new JArray() : (JArray)data["assistantMessages"];
            Schedule();
        }

        /// <summary>
        /// The query is trimmed, and an empty query matches everything because IndexOf of "" is 0.
        /// For example, the value "Report.md" with the query " rep " matches.
        /// </summary>
        private bool Matches(string value)
        {
            // Compare against the same query the user sees.
            return (value ?? "").IndexOf(search.Text.Trim(), StringComparison.CurrentCultureIgnoreCase) >= 0;
        }

        /// <summary>
        /// A project with no fileIds array counts as having no attached files.
        /// </summary>
        private bool Attached(JObject p, JObject f)
        {
            return ((p["fileIds"] as JArray ?? new JArray()).Values<string>()).Contains((string)f["id"]);
        }
    }
}

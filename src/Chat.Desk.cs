using System;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using Newtonsoft.Json.Linq;

namespace PelnoFen {
    internal sealed partial class Chat {
        bool DeskVisible => Get<ContentControl>("DeskPane").Visibility == Visibility.Visible;

        /// <summary>Shows a desk page in place of the chat; the library and reminders need an account first.</summary>
        void OpenDesk(string page) {
            if (api.Owner == "" && page != "设置") { SignInOrRegister(() => OpenDesk(page)); return; }
            new DesktopPage(this, page).Show();
        }

        /// <summary>Reverses DesktopPage.Show; the new revision retires the page's pending reads.</summary>
        void CloseDesk() {
            var area = Get<ContentControl>("DeskPane");
            area.Visibility = Visibility.Collapsed; area.Content = null;
            Get<Grid>("ChatPane").Visibility = Visibility.Visible;
            foreach (var nav in new[] { "LibraryNav", "ScheduleNav", "SettingsNav" }) Get<Button>(nav).ClearValue(System.Windows.Controls.Control.BackgroundProperty);
            ++deskRevision;
        }

        static TextBlock DeskLabel(string text, double size, bool bold) {
            var label = new TextBlock { Text = text, FontSize = size, TextWrapping = TextWrapping.Wrap, FontWeight = bold ? FontWeights.SemiBold : FontWeights.Normal };
            label.SetResourceReference(TextBlock.ForegroundProperty, "InkBrush");
            return label;
        }

        /// <summary>A full-width row; Tag is its StackPanel, whose second child is the subtitle.</summary>
        static Button DeskRow(string title, string subtitle, Action action) {
            var lines = new StackPanel();
            lines.Children.Add(DeskLabel(title, 15, true));
            var detail = DeskLabel(subtitle, 13, false);
            detail.SetResourceReference(TextBlock.ForegroundProperty, "MutedBrush");
            lines.Children.Add(detail);
            var row = ActionButton(title, action);
            row.Content = lines; row.Tag = lines;
            row.HorizontalContentAlignment = HorizontalAlignment.Stretch;
            AutomationProperties.SetName(row, title);
            return row;
        }

        sealed partial class DesktopPage {
            /// <summary>The project a save names; the next received list opens it.</summary>
            string reopen;
        }
    }
}

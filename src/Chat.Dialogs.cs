/*
 * Builds the modal dialogs and the account menu of the chat window: renaming the active
 * conversation, a recycle bin for deleted threads, a model picker with search, a provider filter
 * and favourites, and a notice shown when member models are paused. Dialog creates each window
 * owned by win and sharing its resources and theme brushes, and ActionButton turns a label and a
 * callback into a button. Most flows call ShowDialog and then act on DialogResult or Tag. The
 * dialogs read and write shared state such as active, remote, Stars and catalog, then call Save,
 * Render or Refresh. The last members find an installed Chinese speech recognizer and turn
 * dictation failures into a message plus an optional settings target.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Speech.Recognition;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace PelnoFen
{
    sealed partial class Chat
    {
        /// <summary>
        /// Wraps the panel in a vertically scrolling viewer and builds a window centred on win, 440
        /// wide at the given height, with its height capped at the work area.
        /// </summary>
        private Window Dialog(string title, StackPanel panel, int height)
        {
            var scroll = new ScrollViewer { Content = panel,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled };
            var dialog = new Window { Title = title, Owner = win, Width = 440, Height = height,
                MaxHeight = SystemParameters.WorkArea.Height, MinWidth = 320, MinHeight = 250,
                WindowStartupLocation = WindowStartupLocation.CenterOwner, Content = scroll,
                FontFamily = win.FontFamily, FontSize = 14, Background = win.Background,
                Foreground = win.Foreground };
            // These resource references replace the brushes copied from win just above, so the
            // dialog follows later changes to CanvasBrush and InkBrush.
            dialog.SetResourceReference(System.Windows.Controls.Control.BackgroundProperty, "CanvasBrush");
            dialog.SetResourceReference(System.Windows.Controls.Control.ForegroundProperty, "InkBrush");
            dialog.SourceInitialized += (_, __) => Caption(dialog);
            // The dialog is a separate window, so merging win.Resources is what lets keys and
            // implicit styles defined on the main window resolve inside it.
            dialog.Resources.MergedDictionaries.Add(win.Resources);
            dialog.Loaded += (_, __) => Reveal(panel, 0, 8);
            return dialog;
        }

        /// <summary>
        /// Static helper. The right and top margin keeps buttons apart when several sit in one
        /// WrapPanel.
        /// </summary>
        private static Button ActionButton(string text, Action action)
        {
            var button = new Button { Content = text, Margin = new Thickness(0, 5, 6, 0),
                Padding = new Thickness(10, 6, 10, 6) };
            button.Click += (_, __) => action();
            return button;
        }

        /// <summary>
        /// Does nothing while Busy. The field starts with the active thread's title and is capped
        /// at 80 characters. Rename runs only when ShowDialog returns true, which only the save
        /// button sets, so closing the window discards the edit.
        /// </summary>
        private void RenameDialog()
        {
            if (Busy) return;
            var panel = new StackPanel { Margin = new Thickness(20) };
            var dialog = Dialog("重命名对话", panel, 250);
            var field = new TextBox { Text = (string)active["title"], MaxLength = 80,
                MinHeight = 30 };
            var save = ActionButton("保存", () =>
            {
                // A blank or whitespace title keeps the dialog open, so Rename never receives an
                // empty title.
                if (!string.IsNullOrWhiteSpace(field.Text)) dialog.DialogResult = true;
            }); save.IsDefault = true;
            panel.Children.Add(field); panel.Children.Add(save);
            // Focus and select-all wait for Loaded, when the field is in a live visual tree, so
            // the first keystroke replaces the old title.
            dialog.Loaded += (_, __) => { field.Focus(); field.SelectAll(); };
            if (dialog.ShowDialog() == true) Rename(field.Text);
        }

        /// <summary>
        /// Gathers candidates from every object value in remote, plus each object in Sessions whose
        /// id has no remote entry, so no thread is counted twice. A thread passes only when
        /// deletedAt is above zero and purgedAt is missing or zero, and the newest deletion comes
        /// first. A missing deletedAt gives null &gt; 0, which is false, so that thread is dropped.
        /// </summary>
        private IEnumerable<JObject> DeletedThreads()
        {
            IEnumerable<JObject> remoteThreads = remote.Properties()
                .Select(p => p.Value).OfType<JObject>();
            IEnumerable<JObject> unassigned = Sessions.OfType<JObject>()
                .Where(t => remote[(string)t["id"]] == null);
            return remoteThreads.Concat(unassigned)
                .Where(t => t.Value<long?>("deletedAt") > 0 &&
                    (t.Value<long?>("purgedAt") ?? 0) == 0)
                .OrderByDescending(t => t.Value<long>("deletedAt"));
        }

        /// <summary>
        /// Runs in two steps: a list dialog picks one deleted thread, then a second dialog chooses
        /// between restoring it and deleting it for good.
        /// </summary>
        private async void RecycleBin()
        {
            if (Busy) return;
            var deleted = DeletedThreads().ToList();
            // An empty bin shows a message box instead of an empty dialog.
            if (deleted.Count == 0)
            { MessageBox.Show("回收站是空的。", "回收站"); return; }
            var confirm = new Func<string, string, bool>((title, text) =>
                MessageBox.Show(text, title, MessageBoxButton.OKCancel) == MessageBoxResult.OK);
            var body = new StackPanel { Margin = new Thickness(20) };
            var dialog = Dialog("回收站", body, 420);
            foreach (var entry in deleted)
            {
                // Each label holds the title and, when purgeAfter is positive, the purge time
                // formatted by StatementTime. Otherwise it notes that the retention period is
                // unknown.
                string label = (string)entry["title"] + "\n" +
                    (entry.Value<long?>("purgeAfter") > 0
                        ? "永久删除：" + StatementTime(entry.Value<long>("purgeAfter"))
                        : "旧版本占位保留期未知");
                var item = ActionButton(label, () =>
                {
                    // The chosen thread travels back to the caller through dialog.Tag.
                    dialog.DialogResult = true;
                    dialog.Tag = entry;
                });
                item.HorizontalAlignment = HorizontalAlignment.Stretch;
                item.HorizontalContentAlignment = HorizontalAlignment.Left;
                body.Children.Add(item);
            }
            // Closing the list without picking leaves Tag null, so the pattern match ends the
            // flow.
            if (dialog.ShowDialog() != true || !(dialog.Tag is JObject thread)) return;
            string threadId = (string)thread["id"];
            // restoring stays true unless the purge confirmation is accepted. Cancelling that
            // confirmation leaves the choice dialog open.
            bool restoring = true;
            var choices = new StackPanel { Margin = new Thickness(20) };
            var choice = Dialog("回收站", choices, 250);
            var restore = ActionButton("恢复此对话", () => choice.DialogResult = true);
            var purge = ActionButton("永久删除…", () =>
            {
                if (confirm("永久删除此对话？",
                    "永久删除后，消息和媒体引用将不可恢复。你的头像不会因此关闭。"))
                { restoring = false; choice.DialogResult = true; }
            });
            purge.Tag = "danger";
            choices.Children.Add(restore); choices.Children.Add(purge);
            if (choice.ShowDialog() != true) return;
            try
            {
                // Threads without a remote entry take the legacy path. The others are purged
                // through TrashHistory, or restored by writing the copy without its deletion fields
                // over the server copy it was read from. A conflict then reports a change made on another
                // device.
                if (remote[threadId] == null) await SelectLegacyDeletion(thread, restoring);
                else if (!restoring) await TrashHistory(new HashSet<string> { threadId });
                else { var copy = (JObject)thread.DeepClone(); copy.Remove("deletedAt"); copy.Remove("purgeAfter"); copy.Remove("purgedAt"); copy["updatedAt"] = Now(); await api.Sync(copy, thread); }
            }
            catch (Exception error) when (Conflict(error))
            { MessageBox.Show("该线已在其他设备更改。请刷新后重试。", "回收站"); return; }
            catch (Exception error) { MessageBox.Show(Error(error), "回收站"); return; }
            // Refresh runs only after a successful restore or purge, because both catch branches
            // return first.
            await Refresh();
        }

        /// <summary>
        /// When restoring is given, the answer is fixed: true means Yes (restore) and false means
        /// No (purge). When it is null, a Yes/No/Cancel box asks, and Cancel leaves the thread
        /// untouched.
        /// </summary>
        private async Task SelectLegacyDeletion(JObject thread, bool? restoring = null)
        {
            var answer = restoring != null ? (restoring == true ? MessageBoxResult.Yes : MessageBoxResult.No) : MessageBox.Show("选择“是”恢复此对话；选择“否”永久删除。",
                "回收站", MessageBoxButton.YesNoCancel);
            if (answer == MessageBoxResult.Cancel) return;
            if (answer == MessageBoxResult.Yes)
            {
                // Removing all three deletion fields makes DeletedThreads skip the thread, because
                // a missing deletedAt fails its filter.
                thread.Remove("deletedAt");
                thread.Remove("purgeAfter");
                thread.Remove("purgedAt");
            }
            else
            {
                // Purge marks the thread in place. A non-zero purgedAt keeps it out of
                // DeletedThreads from then on.
                thread["deletedAt"] = 1;
                thread["purgeAfter"] = 1;
                thread["purgedAt"] = Now();
            }
            // The thread object itself was edited, so Save follows either branch to persist the
            // change.
            Save();
        }

        private void ShowPausedMemberModels()
        {
            var body = new StackPanel { Margin = new Thickness(20) };
            var dialog = Dialog("会员模型暂不可用", body, 260);
            body.Children.Add(new TextBlock {
                Text = "当前没有可用的会员模型。提问已保留，你可以稍后刷新。",
                TextWrapping = TextWrapping.Wrap
            });
            // The button starts with an empty action; the async Click handler added next does the
            // real work.
            var models = ActionButton("刷新模型", () => { });
            models.Click += async (_, __) =>
            {
                try {
                    // One HttpRequestException triggers one retry. A
                    // second failure reaches the outer catch, shows a toast and keeps this dialog
                    // open.
                    JArray entries; try {
                        entries = await api.Models();
                    } catch (HttpRequestException) {
                        entries = await api.Models();
                    }
                    // On success the fetched array replaces catalog and the main window is redrawn
                    // before this dialog closes.
                    catalog = entries; Render(); Note("会员模型信息已更新");
                } catch (Exception error) { Note(Error(error)); return; }
                // This dialog closes before Choose runs so the picker does not stack on it. If
                // models are still unavailable, Choose reopens this dialog. A dialog closed during
                // the read is left as it is.
                if (!dialog.IsVisible) return;
                dialog.DialogResult = true;
                // Any exception from Choose becomes a toast, so it does not escape this async void
                // handler.
                try { Choose(); } catch { Note("会员模型仍不可用"); }
            };
            var bar = new WrapPanel { Margin = new Thickness(0, 16, 0, 0) };
            bar.Children.Add(models);
            // Closes the dialog without reading models again.
            bar.Children.Add(ActionButton("返回对话", () => dialog.DialogResult = true));
            body.Children.Add(bar);
            dialog.ShowDialog();
        }

        /// <summary>
        /// Guards run first: Busy exits, paused member models divert to the notice, and an empty
        /// Ready() opens account or model setup instead of the picker.
        /// </summary>
        private void Choose()
        {
            if (Busy) return;
            if (MemberModelsUnavailable()) { ShowPausedMemberModels(); return; }
            if (!Ready().Any())
            {
                // Signed-in users need a model connection, not a second sign-in
                // prompt. Guest users still go through account selection.
                if (api.Owner == "") Account();
                else ConfigureModel();
                return;
            }

            var body = new StackPanel { Margin = new Thickness(20) };
            var dialog = Dialog("选择模型", body, 496);
            dialog.MinHeight = 310;
            // SizeToContent lets the window fit its rows, while MinHeight 310 keeps a floor.
            dialog.SizeToContent = SizeToContent.Height;
            var search = new TextBox { Name = "FilterModels",
                Style = (Style)win.FindResource("DialogField"),
                ToolTip = "名称或厂商", MinHeight = 38 };
            var providers = new ComboBox { Margin = new Thickness(0, 8, 0, 0),
                MinHeight = 32 };
            // Index 0 is the all-providers entry, which is why fill treats any SelectedIndex below
            // 1 as no filter.
            providers.Items.Add("全部厂商");
            foreach (var p in Ready().Select(m => (string)m["providerId"]).Distinct())
                providers.Items.Add(p);
            providers.SelectedIndex = 0;
            var list = new ListBox { Name = "ModelResults", MaxHeight = 210,
                Margin = new Thickness(0, 12, 0, 8), BorderThickness = new Thickness(0),
                Background = Brushes.Transparent,
                ItemTemplate = (DataTemplate)win.FindResource("ModelItem"),
                ItemContainerStyle = (Style)win.FindResource("ModelRow") };
            var desc = new TextBlock { TextWrapping = TextWrapping.Wrap, MinHeight = 26 };
            AutomationProperties.SetName(search, "搜索模型或厂商");
            body.Children.Add(new TextBlock { Text = "搜索模型或厂商", Margin = new Thickness(0, 0, 0, 5) });
            body.Children.Add(search);
            // Items also holds the all-providers entry, so a count above two means at least two
            // distinct providers, and only then is the filter shown.
            if (providers.Items.Count > 2) body.Children.Add(providers);
            body.Children.Add(list);
            body.Children.Add(desc);
            var actions = new WrapPanel();
            var star = ActionButton("收藏", () => { });
            var select = ActionButton("使用模型", () =>
            {
                // A Choice with no Model is the automatic row. Its policy comes from the funding
                // of Selected(), or from the thread's stored modelPolicy when Selected() is null,
                // and it is kept only if AutomaticFunding accepts it. A concrete model is stored
                // by id with the policy "manual".
                var choice = list.SelectedItem as Choice; if (choice == null) return;
                if (choice.Model == null)
                {
                    var model = Selected();
                    string policy = model == null ? (string)active["modelPolicy"] : (string)model["funding"];
                    active["modelId"] = "";
                    if (AutomaticFunding(policy)) active["modelPolicy"] = policy;
                    else active.Remove("modelPolicy");
                }
                else { active["modelId"] = (string)choice.Model["id"]; active["modelPolicy"] = "manual"; }
                // The changes to active are saved, then the picker closes and the main view
                // redraws with focus back on the input.
                Save(); dialog.Close(); Render(); Input.Focus();
            });
            // Rebuilds the rows from Ready() on every search, provider or favourite change, trying
            // to keep the same row selected.
            Action fill = () =>
            {
                var chosen = list.SelectedItem as Choice;
                // The id to reselect is the current row's id. With nothing selected it is the
                // thread's modelId, or an empty string when AutomaticModel() holds.
                string id = chosen == null ? (AutomaticModel() ? "" : (string)active["modelId"]) : chosen.Id;
                string q = search.Text.Trim();
                // A model matches when the provider filter is off or equal and the trimmed query
                // occurs, ignoring case, in its name, id and provider joined by spaces; an empty
                // query matches all. For example, query "mini" with the all-providers entry keeps
                // any model whose name, id or provider contains "mini". Starred models sort first,
                // and OrderByDescending is stable, so the order from Ready() holds within each
                // group.
                var rows = Ready().Where(m => (providers.SelectedIndex < 1 ||
                        (string)m["providerId"] == (string)providers.SelectedItem) &&
                        ((string)m["name"] + " " + m["id"] + " " + m["providerId"])
                        .IndexOf(q, StringComparison.CurrentCultureIgnoreCase) >= 0)
                    .OrderByDescending(m => Stars.Values<string>().Contains((string)m["id"]))
                    .Select(m => new Choice { Model = m,
                        Label = (string)m["name"] +
                            (NeedsVision() ? (SupportsVision(m) ? " · 支持识图" : " · 仅文本") : ""),
                        Favorite = Stars.Values<string>().Contains((string)m["id"]) }).ToList();
                // The automatic row is added at the top only with an empty query and the
                // all-providers entry selected.
                if (q == "" && providers.SelectedIndex == 0 && Ready().Any())
                    rows.Insert(0, new Choice { Label = "自动选择模型" });
                list.ItemsSource = rows;
                // If the previous id is gone the first row is selected. With no rows nothing is
                // selected, so the handler below leaves desc alone and the next line sets it.
                list.SelectedItem = rows.FirstOrDefault(o => o.Id == id) ?? rows.FirstOrDefault();
                if (rows.Count == 0)
                    desc.Text = Ready().Any() ? "没有匹配的模型" : "当前账号还没有可用的模型连接。";
            };
            // Keeps the buttons and the description in step with the selection: using needs any
            // row, starring needs a row with a real model.
            list.SelectionChanged += (_, __) =>
            {
                var chosen = list.SelectedItem as Choice;
                select.IsEnabled = chosen != null; star.IsEnabled = chosen != null && chosen.Model != null;
                if (chosen != null)
                {
                    star.Content = Stars.Values<string>().Contains(chosen.Id) ? "取消收藏" : "收藏";
                    // Funding "platform" reads as platform credit, "mock" as a free demo, and any
                    // other value as a personal model connection.
                    desc.Text = chosen.Model == null ? "优先使用已收藏的可用模型。" :
                        "费用来源：" + ((string)chosen.Model["funding"] == "platform" ? "平台额度" :
                            (string)chosen.Model["funding"] == "mock" ? "免费演示" : "个人模型连接");
                }
            };
            star.Click += (_, __) =>
            {
                var chosen = list.SelectedItem as Choice; if (chosen == null || chosen.Model == null) return;
                // The favourite is toggled on its JToken: a token already present removes itself
                // from Stars, otherwise the id is appended. fill then re-sorts the rows.
                var existing = Stars.FirstOrDefault(t => (string)t == chosen.Id);
                if (existing == null) Stars.Add(chosen.Id); else existing.Remove();
                Save(); fill();
            };
            select.IsDefault = true;
            AutomationProperties.SetName(list, "可选模型");
            // The Down arrow moves focus from the search box into the list at the selected row.
            // The row's container exists only after ScrollIntoView and UpdateLayout create it, and
            // the key is marked handled only if focus actually moved.
            search.PreviewKeyDown += (_, e) =>
            {
                if (e.Key != Key.Down || list.SelectedIndex < 0) return;
                list.ScrollIntoView(list.SelectedItem);
                list.UpdateLayout();
                if (list.ItemContainerGenerator.ContainerFromIndex(list.SelectedIndex) is ListBoxItem item)
                    e.Handled = item.Focus();
            };
            dialog.PreviewKeyDown += (_, e) =>
            {
                if (e.Key == Key.Escape) { e.Handled = true; dialog.Close(); }
            };
            select.SetResourceReference(System.Windows.Controls.Control.BackgroundProperty, "PrimaryBrush");
            select.SetResourceReference(System.Windows.Controls.Control.ForegroundProperty, "OnPrimaryBrush");
            actions.Children.Add(select); actions.Children.Add(star);
            // A double-click raises the use button's Click, so it runs the same code and only when
            // that button is enabled.
            list.MouseDoubleClick += (_, __) =>
            { if (select.IsEnabled) select.RaiseEvent(new RoutedEventArgs(Button.ClickEvent)); };
            body.Children.Add(actions);
            providers.SelectionChanged += (_, __) => fill();
            search.TextChanged += (_, __) => fill();
            // The first fill runs after every handler is attached, so the initial selection also
            // updates the buttons and the description.
            fill();
            dialog.Loaded += (_, __) => search.Focus();
            dialog.ShowDialog();
        }

        /// <summary>
        /// Appends path to a fixed base address and hands the result to the shell to open.
        /// </summary>
        private static void Launch(string path) => System.Diagnostics.Process.Start("https://works.pelnofen.example" + path);

        /// <summary>
        /// A signed-in owner gets a context menu on the Account button; an empty Owner goes
        /// straight to SignInOrRegister.
        /// </summary>
        private void Account()
        {
            if (Busy) return;
            if (api.Owner != "")
            {
                var account = new ContextMenu();
                // Owner and OwnerVersion are captured once when the menu is built, so each Opened
                // event passes those values rather than whatever api holds later.
                string menuOwner = api.Owner;
                long menuVersion = api.OwnerVersion;
                // The identity row only displays the address: it is disabled, cannot take focus
                // and ignores the mouse.
                var identity = new MenuItem
                {
                    Header = address, IsEnabled = false, Focusable = false,
                    IsHitTestVisible = false, FontWeight = FontWeights.SemiBold
                };
                account.Resources.MergedDictionaries.Add(win.Resources);
                account.Style = (Style)win.FindResource("AccountMenu");
                // Keyed by typeof(MenuItem), this style becomes the implicit style for the menu
                // rows added after it.
                account.Resources[typeof(MenuItem)] = (Style)win.FindResource("AccountMenuRow");
                identity.HeaderTemplate = (DataTemplate)win.FindResource("AccountIdentity");
                account.Items.Add(identity);
                var membership = AccountDestination(account, "会员与订阅订单", OpenMembership);
                var wallet = AccountDestination(account, "余额与账单", OpenWallet);
                wallet.InputGestureText = "Ctrl+B";
                account.Opened += (_, __) =>
                {
                    ShowAccountSummary(account, membership, menuOwner, menuVersion, true);
                    ShowAccountSummary(account, wallet, menuOwner, menuVersion, false);
                };
                account.Items.Add(new Separator());
                Item(account, "模型连接", ConfigureModel);
                Item(account, "登录与设备", OpenLoginSessions);
                Item(account, "导出账户数据", OpenAccountExport);
                account.Items.Add(new Separator());
                Item(account, "外观", ChooseAppearance);
                account.Items.Add(new Separator());
                Item(account, "退出当前账号", async () =>
                {
                    // If Logout throws, the error is shown as a toast and the local login stays as
                    // it was.
                    try { await api.Logout(); } catch (Exception error) { Note(Error(error)); return; }
                    // Sign-out ends the local login and loads the guest profile before
                    // the UI is redrawn.
                    EndLocalLogin();
                    _ = Refresh(); // reads the guest's model list
                    win.Title = "极光Ⅱ · 远行集"; History();
                    Render();
                    Note("已退出当前账号");
                    SignInOrRegister();
                });
                var accountButton = Get<Button>("Account");
                accountButton.ContextMenu = account;
                // The menu detaches itself from the button when it closes, unless another menu has
                // replaced it there in the meantime.
                account.Closed += (_, __) =>
                {
                    if (accountButton.ContextMenu == account)
                        accountButton.ContextMenu = null;
                };
                account.PlacementTarget = accountButton;
                // The menu is opened from code, placed against the Account button.
                account.IsOpen = true;
            }
            else SignInOrRegister();
        }

        /// <summary>
        /// Prefers a recognizer for exactly zh-CN, then any Chinese culture. It returns null when
        /// none is installed or when the enumeration throws a SystemException.
        /// </summary>
        private RecognizerInfo FindChineseRecognizer()
        {
            try
            {
                var all = SpeechRecognitionEngine.InstalledRecognizers();
                return all.FirstOrDefault(r => r.Culture.Name == "zh-CN")
                    ?? all.FirstOrDefault(r => r.Culture.TwoLetterISOLanguageName == "zh");
            }
            catch (SystemException) { return null; }
        }

        private void ConnectDictationInput(SpeechRecognitionEngine engine)
        {
            // Exceptions from this call pass to the caller unchanged.
            engine.SetInputToDefaultAudioDevice();
        }

        private static string DictationError(Exception failure,
            out string settings, out string button)
        {
            // GetBaseException unwraps to the innermost exception, so a failure wrapped by other
            // layers still matches the checks below.
            var root = failure.GetBaseException();
            // Both out values stay null for the generic case, so a caller can tell when there is
            // no settings page to offer.
            settings = null; button = null;
            // Denied access is recognised by exception type or by the listed HResult, and points
            // to the microphone privacy settings.
            if (root is UnauthorizedAccessException ||
                root.HResult == unchecked((int)0x80070005))
            {
                settings = "ms-settings:privacy-microphone";
                button = "打开麦克风权限设置";
                return "麦克风权限未开启。请在 Windows 设置中允许桌面应用使用麦克风，回来后再次点击语音输入。";
            }
            // An IO failure or the second listed HResult points to the sound settings, where the
            // default input device is chosen.
            if (root is System.IO.IOException ||
                root.HResult == unchecked((int)0x8004503A))
            {
                settings = "ms-settings:sound";
                button = "打开声音设置";
                return "麦克风不可用。请在 Windows 设置中检查默认输入设备，回来后再次点击语音输入。";
            }
            // Any other failure gets a general hint with no settings target.
            return "听写未能开始或完成。请检查默认麦克风和 Windows 中文语音包后重试。";
        }
    }
}

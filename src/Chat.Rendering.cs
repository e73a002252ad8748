/*
 * Builds the chat window's view from the active thread: message bubbles, the composer's send,
 * dictate and attach controls, provider marks, and small dialogs for sources and reply details.
 * Render is the main path: it syncs the input box with the saved draft, refreshes labels and the
 * attachment preview, rebuilds every bubble from Messages, then calls History and Controls, and
 * Controls ends in UpdateSend. During that rebuild, research from the latest live user message is
 * handed to the replies that follow it. A shared ChatSourceLines gathers user attachments in order
 * so each reply can resolve its references. State is shared through active, Busy, streaming,
 * liveBody and the replyMarks image cache.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Xml.Linq;
using Newtonsoft.Json.Linq;

namespace PelnoFen
{
    sealed partial class Chat
    {
        /// <summary>
        /// Returns a 20x20 provider icon, or null when the provider is empty or no embedded image
        /// matches. The PNG is used as an opacity mask, so its alpha sets the shape and the fill
        /// supplies the colour: deepseek gets a fixed blue, every other provider follows the
        /// theme's InkBrush.
        /// </summary>
        private FrameworkElement ReplyMark(string provider)
        {
            if (string.IsNullOrEmpty(provider)) return null;
            // Some provider ids are renamed to their resource key. For example, "xai" loads
            // "model_grok.png", while an unlisted id such as "openai" loads "model_openai.png"
            // unchanged.
            string key = provider == "anthropic" ? "claude" : provider == "xai" ? "grok" : provider == "mimo" ? "xiaomimimo" : provider;
            BitmapImage image;
            // Only images that load are cached. A missing resource returns null on every call and
            // the assembly is queried again each time.
            if (!replyMarks.TryGetValue(key, out image))
            {
                using (Stream stream = typeof(Chat).Assembly.GetManifestResourceStream("model_" + key + ".png"))
                {
                    if (stream == null) return null;
                    image = new BitmapImage();
                    image.BeginInit();
                    // OnLoad decodes the whole stream during EndInit, so the image stays usable
                    // after the using block disposes the stream. Freeze makes it immutable, so one
                    // cached instance can back many marks.
                    image.CacheOption = BitmapCacheOption.OnLoad;
                    image.StreamSource = stream;
                    image.EndInit();
                    image.Freeze();
                    replyMarks[key] = image;
                }
            }
            Rectangle mark = new Rectangle
            {
                Width = 20,
                Height = 20,
                Margin = new Thickness(0, 0, 8, 0),
                OpacityMask = new ImageBrush(image) { Stretch = Stretch.Uniform }
            };
            if (provider == "deepseek") mark.Fill = new SolidColorBrush(Color.FromRgb(66, 120, 236));
            else mark.SetResourceReference(Shape.FillProperty, "InkBrush");
            return mark;
        }

        /// <summary>
        /// Looks the id up in the catalog and returns its "name". If the id is unknown, the id
        /// itself is shown, and only a null or empty id gives the unknown-model text.
        /// </summary>
        private string NameOf(string id)
        {
            JObject item = Service.Find(catalog, id);
            return item != null ? (string)item["name"] : !string.IsNullOrEmpty(id) ? id : "模型未知";
        }

        /// <summary>
        /// Disables the navigation and composer buttons and the History list while Busy, then
        /// refreshes the send area.
        /// </summary>
        private void Controls()
        {
            foreach (string name in new[]
            {
                "Picker", "NewChat", "WorkRecords", "LibraryNav", "ScheduleNav", "SettingsNav",
                "Attach", "RemoveAttachment", "Account", "More"
            }) Get<Button>(name).IsEnabled = !Busy;
            Get<ListBox>("History").IsEnabled = !Busy;
            // RetrySave shows only when idle, an owner is signed in, and state["pending"] holds an
            // entry keyed by the active thread's id.
            Get<Button>("RetrySave").Visibility =
                !Busy && api.Owner != "" && ((JObject)state["pending"]).Property((string)active["id"]) != null
                    ? Visibility.Visible
                    : Visibility.Collapsed;
            UpdateSend();
            // A pending launch with a session is queued through BeginInvoke, so DispatchLaunch
            // runs after the current call returns instead of re-entering the render.
            if (!Busy && pendingLaunch != null && pendingLaunch.Session != null)
                win.Dispatcher.BeginInvoke(new Action(DispatchLaunch));
        }

        /// <summary>
        /// Reads the embedded XML and collects the text of every "item" element, at any depth, into
        /// an ordinal set. Lookups are therefore case-sensitive exact matches on model ids.
        /// </summary>
        private static HashSet<string> LoadLegacyVision()
        {
            using (Stream stream = typeof(Chat).Assembly.GetManifestResourceStream("LegacyChatVision.xml"))
            {
                return new HashSet<string>(XDocument.Load(stream).Descendants("item").Select(item => item.Value), StringComparer.Ordinal);
            }
        }

        /// <summary>
        /// An explicit "vision" field decides alone, and only a JSON boolean true counts. For
        /// example, "vision": "true" as a string gives false, and the legacy list is not consulted.
        /// Only when the field is absent does membership of the model id in LegacyVision decide.
        /// </summary>
        private static bool SupportsVision(JObject model)
        {
            if (model == null)
                return false;
            JToken vision = model["vision"];
            return vision != null ? vision.Type == JTokenType.Boolean && (bool)vision : LegacyVision.Contains((string)model["id"]);
        }

        /// <summary>
        /// True when any draft file carries a "media" object, or any live message has image
        /// attachments. A message is live when its deletedAt is missing or 0.
        /// </summary>
        private bool NeedsVision()
        {
            if (DraftFiles(active).Any(file => file["media"] is JObject))
                return true;
            return Messages.OfType<JObject>().Any(m =>
                (m.Value<long?>("deletedAt") ?? 0) == 0 && ChatImages.HasImages(m["attachments"] as JArray));
        }

        /// <summary>
        /// True only when images are involved and the selected model cannot read them. A null
        /// selection counts as unable.
        /// </summary>
        private bool VisionUnavailable()
        {
            if (!NeedsVision())
                return false;
            JObject model = Selected();
            return !SupportsVision(model);
        }

        /// <summary>
        /// Swaps dictate and send, and sets the send button's icon and name for sending or
        /// stopping. While streaming, send stays visible and enabled unless loading, so it acts as
        /// the stop control.
        /// </summary>
        private void UpdateSend()
        {
            Button send = Get<Button>("Send");
            // True only when the input is empty and no file is attached.
            // In that state dictate shows in place of send, and the attach button keeps its plain
            // tooltip.
            bool emptyDraft = Input.Text.Length == 0 && active["file"] == null;
            bool show = streaming == null && emptyDraft;
            Button attach = Get<Button>("Attach");
            // With content present the dictate button is hidden, and Attachment then offers voice
            // input in its menu, which is why the tooltip mentions it.
            bool hasContent = !emptyDraft;
            attach.Content = hasContent ? "\uE710" : "\uE723";
            attach.ToolTip = hasContent ? "添加附件或语音输入" : "添加附件";
            AutomationProperties.SetName(attach, (string)attach.ToolTip);
            Button dictate = Get<Button>("Dictate");
            dictate.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
            dictate.IsEnabled = !Busy;
            send.Visibility = show ? Visibility.Collapsed : Visibility.Visible;
            // Outside streaming, sending needs vision to be available and either non-whitespace
            // text or a file. Input holding only spaces hides dictate but still leaves send
            // disabled.
            send.IsEnabled = !loading && (streaming != null || (!VisionUnavailable() && (!string.IsNullOrWhiteSpace(Input.Text) || active["file"] != null)));
            // Compares the previous tooltip with the current streaming state to detect a switch
            // between send and stop. The first call, while Content is still null, never animates.
            bool modeChanged = send.Content != null && ((string)send.ToolTip == "停止生成") != (streaming != null);
            if (modeChanged) Reveal(send, 0, 3);
            send.Content = streaming != null ? "\uE71A" : "\uE74A";
            send.ToolTip = streaming != null ? "停止生成" : "发送消息";
            AutomationProperties.SetName(send, (string)send.ToolTip);
        }

        /// <summary>
        /// Rebuilds the whole view from the active thread. The scroll position is kept unless the
        /// thread changed or the view was already near the bottom.
        /// </summary>
        private void Render()
        {
            ScrollViewer scroll = Get<ScrollViewer>("Scroll");
            double beforeOffset = scroll.VerticalOffset;
            // Following means the view is within 48 of the end. For example, with ScrollableHeight
            // 1000, offset 960 leaves 40 and follows new text, while offset 900 leaves 100 and
            // keeps its place.
            bool followLiveText = renderedThread != (string)active["id"] || scroll.ScrollableHeight - beforeOffset < 48;
            renderedThread = (string)active["id"];
            string draft = (string)active["draft"] ?? "";
            string thread = (string)active["id"];
            // Input is rewritten only when the profile, thread or text differs, so typing isn't
            // interrupted by a caret reset on every render. selecting is true only while this
            // assignment runs.
            if (inputProfile != profile || inputThread != thread || Input.Text != draft)
            {
                selecting = true;
                Input.Text = draft;
                Input.CaretIndex = Input.Text.Length;
                inputProfile = profile;
                inputThread = thread;
                selecting = false;
            }
            Get<TextBlock>("AccountLabel").Text = address == "" ? "登录账号" : address;
            JObject selected = Selected();
            // In automatic mode the label shows the auto prefix plus the chosen model's name, or a
            // plain auto label when nothing is selected.
            string picker = AutomaticModel()
                ? (selected == null ? "自动选择模型" : "自动 · " + (string)selected["name"])
                : NameOf((string)active["modelId"]);
            Get<TextBlock>("PickerLabel").Text = picker;
            AutomationProperties.SetHelpText(Input, "当前模型：" + picker + "。" + Input.ToolTip);
            List<JObject> attachments = DraftFiles(active);
            RenderFileList(attachments);
            // The preview, remove button and detailed label apply only to exactly one attachment.
            // With two or more, image is null and they are cleared.
            JObject image = attachments.Count == 1 ? attachments[0] : null;
            string imageName = image == null ? "" : (string)image["name"];
            Image preview = Get<Image>("DraftImage");
            // The Tag holds the last attachment object, so the preview is decoded again only when
            // a different JObject arrives, even one with equal content.
            if (!ReferenceEquals(preview.Tag, image))
            {
                preview.Tag = image;
                preview.Source = ChatImages.Preview(image);
                preview.Visibility = preview.Source == null ? Visibility.Collapsed : Visibility.Visible;
                AutomationProperties.SetName(preview, imageName);
            }
            Get<Button>("RemoveAttachment").Visibility = image == null ? Visibility.Collapsed : Visibility.Visible;
            Get<Button>("Attach").ToolTip = "添加附件";
            AutomationProperties.SetName(Get<Button>("Attach"), "添加附件");
            if (image != null)
            {
                string selectedFrom = (string)image["selectedFrom"];
                if (selectedFrom == "project") imageName += " · 项目资料";
                else if (selectedFrom == "library") imageName += " · 账号资料库";
                else if (selectedFrom == "device" || image["text"] != null) imageName += " · 本机文件";
                imageName += image["text"] != null ? " · 正文内联" : " · 随消息发送";
            }
            string vision = VisionUnavailable() ? "请选择支持识图的模型" : "";
            Get<TextBlock>("FileLabel").Text = string.Join(" · ", new[] { imageName, vision }.Where(v => !string.IsNullOrEmpty(v)));
            bool empty = Messages.Count == 0;
            Get<StackPanel>("Welcome").Visibility = empty ? Visibility.Visible : Visibility.Collapsed;
            // The spacer row takes star height only for an empty thread, pushing the welcome
            // content down. Otherwise it takes no space.
            Get<RowDefinition>("HomeSpace").Height =
                empty ? new GridLength(0.85, GridUnitType.Star) : new GridLength(0);
            Get<TextBlock>("FileLabel").Visibility = string.IsNullOrEmpty(Get<TextBlock>("FileLabel").Text) ? Visibility.Collapsed : Visibility.Visible;
            StackPanel panel = Get<StackPanel>("Turns");
            panel.Children.Clear();
            // research follows the latest user message. A deleted prompt resets it to null, so the
            // replies after it show no source buttons.
            JObject research = null;
            var sources = new ChatSourceLines();
            foreach (JObject item in Messages)
            {
                bool live = (item.Value<long?>("deletedAt") ?? 0) == 0;
                if ((string)item["role"] == "user")
                    research = live ? item["research"] as JObject : null;
                if (!live)
                    continue;
                // Attachments accumulate in message order, so a reply can resolve only files
                // attached at or before its own prompt.
                if ((string)item["role"] == "user")
                    sources.Include(item["attachments"] as JArray);
                Bubble(panel, item, research, sources);
            }
            History();
            Controls();
            if (followLiveText) scroll.ScrollToEnd();
            else scroll.ScrollToVerticalOffset(beforeOffset);
        }

        /// <summary>
        /// Builds one message's visual. A user message gets a right-aligned bubble fitted to its
        /// text. A reply gets a header with the provider mark and model name and uses the full
        /// width.
        /// </summary>
        private void Bubble(StackPanel panel, JObject msg, JObject research, ChatSourceLines sources)
        {
            bool user = (string)msg["role"] == "user";
            BubbleContext context = new BubbleContext { chat = this, msg = msg };
            StackPanel box = new StackPanel { Margin = new Thickness(user ? 42 : 0, 8, user ? 0 : 14, 12) };
            if (!user)
            {
                StackPanel head = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 7) };
                // resolvedModelId takes precedence over modelId, so a reply produced under
                // automatic selection is labelled with the model that actually answered.
                string resolved = (string)msg["resolvedModelId"] ?? (string)msg["modelId"];
                JObject resolvedModel = ReplyDefinition(resolved, (string)msg["modelId"]);
                FrameworkElement spark = ReplyMark(resolvedModel == null ? null : (string)resolvedModel["providerId"]);
                if (spark != null)
                    head.Children.Add(spark);
                TextBlock info = new TextBlock
                {
                    Text = resolvedModel == null ? NameOf(resolved) : (string)resolvedModel["name"],
                    FontSize = 13,
                    FontWeight = FontWeights.SemiBold,
                    VerticalAlignment = VerticalAlignment.Center
                };
                info.SetResourceReference(TextBlock.ForegroundProperty, "MutedBrush");
                head.Children.Add(info);
                box.Children.Add(head);
            }
            // Tag carries the message id. For user text both resolver delegates are null, so only
            // replies have links and table rows resolved against the gathered sources, opening
            // ShowSourceLine.
            RichTextBox body = new RichTextBox
            {
                Tag = (string)msg["id"],
                IsReadOnly = true,
                BorderThickness = new Thickness(0),
                Background = Brushes.Transparent,
                Padding = new Thickness(user ? 12 : 0, 4, user ? 12 : 0, 4),
                VerticalScrollBarVisibility = ScrollBarVisibility.Disabled,
                IsDocumentEnabled = true,
                Document = Reading.Document((string)msg["text"] ?? "", user ? null : (Func<string, Inline>)(href => sources.Resolve(href, ShowSourceLine)), user ? null : (Func<string, string, Inline>)((name, label) => sources.ResolveTableRow(name, label, ShowSourceLine)))
            };
            if (user)
            {
                box.HorizontalAlignment = HorizontalAlignment.Right;
                TextBlock probe = new TextBlock
                {
                    Text = (string)msg["text"] ?? "",
                    FontFamily = body.Document.FontFamily,
                    FontSize = body.Document.FontSize,
                    TextWrapping = TextWrapping.Wrap
                };
                // The bubble width is fitted to the text. The probe wraps at 48% of the window
                // width, at least 150, so a 1000-wide window wraps at 480. The box is capped at
                // the measured width, rounded up, plus 48 for the surrounding padding.
                probe.Measure(new Size(Math.Max(150, win.ActualWidth * 0.48), double.PositiveInfinity));
                box.MaxWidth = Math.Ceiling(probe.DesiredSize.Width) + 48;
                Border bubble = new Border
                {
                    CornerRadius = new CornerRadius(15, 15, 4, 15),
                    Padding = new Thickness(7, 2, 7, 2),
                    Child = body
                };
                bubble.SetResourceReference(Border.BackgroundProperty, "BubbleBrush");
                box.Children.Add(bubble);
            }
            else
            {
                box.Children.Add(body);
            }
            Reading.LayoutTables(body);
            if (!string.IsNullOrEmpty((string)msg["error"]))
            {
                TextBlock error = new TextBlock { Text = (string)msg["error"], TextWrapping = TextWrapping.Wrap };
                error.SetResourceReference(TextBlock.ForegroundProperty, "NoticeBrush");
                box.Children.Add(error);
                // The charges button appears only on platform-funded replies whose
                // billingRequestId parses as a hyphenated "D"-format GUID.
                if (!user && (string)msg["funding"] == "platform" && Guid.TryParseExact((string)msg["billingRequestId"], "D", out Guid request))
                {
                    Button charges = ActionButton("查看这笔消费", () => OpenRecentModelCharges(request.ToString()));
                    charges.HorizontalAlignment = HorizontalAlignment.Left;
                    box.Children.Add(charges);
                }
            }
            if (user && msg["attachments"] is JArray)
            {
                // Each attachment shows its image preview when one exists. A file with "content"
                // becomes a button that opens that text, and any other file is a plain label.
                foreach (JObject file in (JArray)msg["attachments"])
                {
                    ImageSource preview = ChatImages.Preview(file);
                    if (preview != null)
                    {
                        Image image = new Image
                        {
                            Source = preview,
                            MaxHeight = 120,
                            MaxWidth = 200,
                            HorizontalAlignment = HorizontalAlignment.Right,
                            Stretch = Stretch.Uniform
                        };
                        AutomationProperties.SetName(image, (string)file["name"]);
                        box.Children.Add(image);
                    }
                    string name = (string)file["name"] ?? "附件";
                    string summary = name;
                    switch ((string)file["selectedFrom"])
                    {
                        case "device": summary += " · 本机文件"; break;
                        case "project": summary += " · 项目资料"; break;
                        case "library": summary += " · 账号资料库"; break;
                    }
                    string text = (string)file["content"];
                    if (string.IsNullOrEmpty(text))
                        box.Children.Add(new TextBlock
                        {
                            Text = summary,
                            TextWrapping = TextWrapping.Wrap,
                            Margin = new Thickness(6, 3, 4, 0)
                        });
                    else
                    {
                        Button attachment = ActionButton(summary, new AttachmentContext { Host = context, name = name, text = text }.ShowTextDialog);
                        AutomationProperties.SetName(attachment, "查看附件：" + summary);
                        box.Children.Add(attachment);
                    }
                }
            }
            // Only absolute https URLs become source buttons, and anything else is skipped. A
            // missing title falls back to the URL's host.
            if (!user && research != null && research["sources"] is JArray)
            {
                foreach (JObject source in (JArray)research["sources"])
                {
                    Uri url;
                    if (!Uri.TryCreate((string)source["url"], UriKind.Absolute, out url) || url.Scheme != Uri.UriSchemeHttps)
                        continue;
                    string title = (string)source["title"] ?? url.Host;
                    string excerpt = (string)source["text"];
                    Button link = ActionButton(title, () => ShowSource(title, url, excerpt));
                    link.HorizontalAlignment = HorizontalAlignment.Left;
                    link.ToolTip = "查看来源";
                    box.Children.Add(link);
                }
            }
            AddRecovery(box, msg);
            ContextMenu menu = new ContextMenu();
            Item(menu, "复制", () => Copy((string)msg["text"]));
            // Forking is offered for every user message, but for a reply only when it isn't the
            // first message. The second Fork argument is true for regenerating a reply.
            if (user || Messages.IndexOf(msg) > 0)
                Item(menu, user ? "编辑并另开对话" : "重新生成到新对话", () => Fork(msg, !user));
            // A work item can be created only from a prompt with visible text while an owner is
            // signed in.
            if (user && !string.IsNullOrWhiteSpace((string)msg["text"]) && api.Owner != "")
            {
                Item(menu, "用这条提问新建工作", new ChatWorkContext { Host = context, owner = api.Owner }.RunChatWork);
            }
            if (!user) Item(menu, "模型与用量", () => ShowReplyDetails(msg));
            body.ContextMenu = menu;
            Button actions = new Button
            {
                Content = "\uE712",
                FontFamily = new FontFamily("Segoe MDL2 Assets"),
                FontSize = 13,
                ToolTip = "消息操作",
                HorizontalAlignment = user ? HorizontalAlignment.Right : HorizontalAlignment.Left,
                MinHeight = 23,
                Padding = new Thickness(8, 0, 8, 0)
            };
            // The button opens the same menu as a right-click on the body, placed at the button.
            // Handled stops the click travelling further.
            actions.Click += (s, e) =>
            {
                e.Handled = true;
                menu.PlacementTarget = actions;
                menu.IsOpen = true;
            };
            AutomationProperties.SetName(actions, "消息操作");
            // The actions button stays invisible until hover or keyboard focus. MouseLeave keeps
            // it shown while focus is inside the box, so keyboard users can still reach it.
            actions.Opacity = 0;
            box.MouseEnter += (s, e) => FadeTo(actions, 1);
            box.MouseLeave += (s, e) => { if ((e.Source as DependencyObject) != null && !box.IsKeyboardFocusWithin) FadeTo(actions, 0); };
            box.IsKeyboardFocusWithinChanged += (s, e) => FadeTo(actions, box.IsKeyboardFocusWithin || box.IsMouseOver ? 1 : 0, 35);
            box.Children.Add(actions);
            panel.Children.Add(box);
            // Because Render rebuilds every bubble, liveBody ends up pointing at the last message
            // marked as streaming.
            if (msg["status"] != null && (string)msg["status"] == "streaming") liveBody = body;
        }

        /// <summary>
        /// Adds a menu entry that runs handler when clicked.
        /// </summary>
        private static void Item(ContextMenu menu, string label, Action handler)
        {
            MenuItem item = new MenuItem { Header = label };
            item.Click += (s, e) => handler();
            menu.Items.Add(item);
        }

        /// <summary>
        /// When signed out with an empty draft, the file picker opens directly with no menu.
        /// Otherwise a fresh menu is built on each click.
        /// </summary>
        private void Attachment()
        {
            bool hasContent = Input.Text.Length > 0 || active["file"] != null;
            if (api.Owner == "" && !hasContent)
            {
                PickLocalFile();
                return;
            }
            Button target = Get<Button>("Attach");
            ContextMenu menu = new ContextMenu { PlacementTarget = target };
            target.ContextMenu = menu;
            // The menu detaches itself on close only if it is still the button's menu, so an older
            // menu closing cannot clear a newer one.
            menu.Closed += (s, e) => { if (target.ContextMenu == menu) target.ContextMenu = null; };
            Item(menu, "本机文件", PickLocalFile);
            if (api.Owner != "") Item(menu, "账号资料库", ChooseAccountFile);
            if (hasContent) Item(menu, "语音输入", Dictate);
            menu.IsOpen = true;
        }

        /// <summary>
        /// Allows several image or text files to be chosen. Cancelling returns without changes, and
        /// the chosen paths go to AttachPaths.
        /// </summary>
        private void PickLocalFile()
        {
            Microsoft.Win32.OpenFileDialog dialog = new Microsoft.Win32.OpenFileDialog
            {
                Multiselect = true,
                Filter = "图片或文本|*.png;*.jpg;*.jpeg;*.txt;*.md;*.csv;*.json;*.cs;*.py;*.js;*.ts|图片|*.png;*.jpg;*.jpeg|文本|*.txt;*.md;*.csv;*.json;*.cs;*.py;*.js;*.ts",
                Title = "添加附件"
            };
            if (dialog.ShowDialog(win) != true) return;
            AttachPaths(dialog.FileNames);
        }

        private void AttachPath(string path)
        {
            // Wraps a single path so it takes the same route as a multi-file selection.
            AttachPaths(new[] { path });
        }

        /// <summary>
        /// Shows a modal dialog with the source's title, host and excerpt. Bubble passes only
        /// absolute https URLs here.
        /// </summary>
        private void ShowSource(string title, Uri url, string excerpt)
        {
            StackPanel stack = new StackPanel { Margin = new Thickness(20) };
            Window dialog = Dialog("查看来源", stack, 360);
            stack.Children.Add(new TextBlock { Text = title, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap });
            // url must not be null here, because the host is read without a check.
            stack.Children.Add(new TextBlock { Text = url.Host, Margin = new Thickness(0, 4, 0, 12) });
            stack.Children.Add(new TextBox { Text = excerpt ?? "", IsReadOnly = true, TextWrapping = TextWrapping.Wrap, BorderThickness = new Thickness(0), Background = Brushes.Transparent });
            stack.Children.Add(ActionButton("打开原文", () =>
            {
                // The URL is handed to the shell to open. If the shell has no handler, the
                // resulting Win32Exception is turned into a message box on the dialog.
                try { Process.Start(url.AbsoluteUri); }
                catch (System.ComponentModel.Win32Exception) { MessageBox.Show(dialog, "系统未能打开浏览器。"); }
            }));
            stack.Children.Add(ActionButton("返回回答", () => dialog.Close()));
            dialog.ShowDialog();
        }

        /// <summary>
        /// Shows a modal summary of the reply's model, funding and tokens. It adds the charges link
        /// under the same platform and GUID test that Bubble uses.
        /// </summary>
        private void ShowReplyDetails(JObject msg)
        {
            StackPanel stack = new StackPanel { Margin = new Thickness(20) };
            Window dialog = Dialog("模型与用量", stack, 260);
            stack.Children.Add(new TextBlock { Text = ReplyDetails(msg), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 16) });
            Guid billingId;
            if ((string)msg["funding"] == "platform" && Guid.TryParseExact((string)msg["billingRequestId"], "D", out billingId))
                stack.Children.Add(ActionButton("查看这笔消费", () => OpenRecentModelCharges(billingId.ToString())));
            stack.Children.Add(ActionButton("完成", () => dialog.Close()));
            dialog.ShowDialog();
        }

        /// <summary>
        /// Returns three lines: the model name, the funding source, and the token usage.
        /// </summary>
        private string ReplyDetails(JObject msg)
        {
            // A message counts as a demo when funding is "mock" or its boolean "mock" flag is
            // true. Messages with no recognised funding get the not-recorded note.
            String funding =
                (string)msg["funding"] == "byok" ? "个人模型连接 · 由供应商结算，本次聊天未扣钱包余额" :
                (string)msg["funding"] == "platform" ? "套餐额度 · 本次聊天未扣钱包余额" :
                ((string)msg["funding"] == "mock" || msg.Value<bool?>("mock") == true) ? "免费演示" : "这条历史回复未保存费用来源。";
            JObject usage = msg["usage"] as JObject;
            // Counts are shown only when both are JSON integers. For example, 120 and 45 give "输入
            // 120 / 输出 45 token", but "120" stored as a string gives the unreported text.
            string tokens = usage == null ||
                usage["inputTokens"] == null || usage["outputTokens"] == null ||
                usage["inputTokens"].Type != JTokenType.Integer ||
                usage["outputTokens"].Type != JTokenType.Integer
                ? "用量未报告"
                : string.Format("输入 {0} / 输出 {1} token",
                    usage["inputTokens"], usage["outputTokens"]);
            return NameOf((string)msg["resolvedModelId"] ?? (string)msg["modelId"]) + "\n" + funding + "\n" + tokens;
        }

        /// <summary>
        /// Deep-clones each message, so edits in the new branch leave the originals untouched.
        /// Every token must be a JObject, or the foreach cast throws InvalidCastException.
        /// </summary>
        private static JArray CopyBranchHistory(IEnumerable<JToken> history)
        {
            JArray copy = new JArray();
            foreach (JObject item in history)
            {
                JObject clone = (JObject)item.DeepClone();
                // The clone's id is overwritten with the value from Id(). A non-empty canvasId is
                // then pointed at that same value, so the clone no longer refers to the original's
                // id.
                clone["id"] = Id();
                if (!string.IsNullOrEmpty((string)clone["canvasId"]))
                    clone["canvasId"] = (string)clone["id"];
                copy.Add(clone);
            }
            return copy;
        }
    }
}

/*
 * Small context classes carry a chat together with a message, or a menu and its account, into
 * click handlers, and each handler forwards to one Chat method. Fork copies the history before a
 * chosen turn into a new conversation, and holds that turn's text and files as a draft. When
 * resending, it asks for confirmation and rechecks the conversation, the account version and the
 * model before it sends. SaveRemote pushes the active conversation against its pending baseline.
 * It updates local bookkeeping only if neither the state object nor the owner changed while the
 * call was awaited.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Newtonsoft.Json.Linq;

namespace PelnoFen
{
    internal sealed partial class Chat
    {
        /// <summary>
        /// Shared by the bubble-level contexts below, so each handler reaches the owning chat and
        /// the message that its bubble shows.
        /// </summary>
        private sealed class BubbleContext
        {
            public Chat chat;
            public JObject msg;
        }

        private sealed class BillingErrorActions
        {
            public BubbleContext Host;
            public Guid request;

            public void OpenRecentCharges()
            {
                Host.chat.OpenRecentModelCharges(request.ToString());
            }
        }

        private sealed class AttachmentContext
        {
            public BubbleContext Host;
            public string name;
            public string text;

            public void ShowTextDialog()
            {
                Host.chat.WorkTextDialog(Host.chat.win, name, text, "返回对话");
            }
        }

        private sealed class SourceContext
        {
            public BubbleContext Host;
            public Uri url;
            public string title;
            public string excerpt;

            public void ShowSourceDialog()
            {
                Host.chat.ShowSource(title, url, excerpt);
            }
        }

        private sealed class ChatWorkContext
        {
            public BubbleContext Host;
            public string owner;

            /// <summary>
            /// The message text and attachments are read when the handler runs, not when the
            /// context is built.
            /// </summary>
            public async void RunChatWork()
            {
                await Host.chat.OpenNewWork(owner, (string)Host.msg["text"], Host.msg["attachments"] as JArray);
            }
        }

        /// <summary>
        /// When send is true, index walks back to the nearest user turn at or before msg. For
        /// example, for an assistant reply at 5 with a user turn at 4, the branch gets messages 0–3
        /// and the draft comes from message 4. If msg is absent, or no user turn precedes it, index
        /// ends at -1 and nothing happens.
        /// </summary>
        async Task Fork(JObject msg, bool send)
        {
            if (Busy) return;
            var index = Messages.IndexOf(msg);
            if (send) while (index >= 0 && (string)Messages[index]["role"] != "user") index--;
            if (index < 0) return;
            var thread = active;
            // A model is only needed when resending, so a plain fork skips the whole confirmation
            // block.
            var model = send ? Selected() : null;
            if (model != null)
            {
                var funding = (string)model["funding"];
                // Any funding value other than the three known ones yields null, which stops
                // before a dialog is shown.
                var explanation = funding == "platform" ? "本次调用按用量消耗会员额度。" : funding == "byok" ? "本次调用由你的模型供应商计费。" : funding == "mock" ? "本次为免费演示。" : null;
                if (explanation == null) { Note("费用来源尚未确认，请刷新后重试。"); return; }
                // Captured so that the check after the modal dialog can detect an account change
                // made while the dialog was open.
                var version = api.OwnerVersion;
                var panel = new StackPanel { Margin = new Thickness(20) };
                var confirm = Dialog("在新分支重新生成？", panel, 220);
                panel.Children.Add(new TextBlock { Text = "将使用 " + (string)model["name"] + " 重新回答原问题。" + explanation + "原回答保留在原对话。", TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 14) });
                var actions = new WrapPanel();
                actions.Children.Add(ActionButton("取消", () => confirm.DialogResult = false));
                actions.Children.Add(ActionButton("确认重新生成", () => confirm.DialogResult = true));
                panel.Children.Add(actions);
                if (confirm.ShowDialog() != true) return;
                if (Busy || active != thread || api.OwnerVersion != version || !Messages.Contains(msg)) { Note("原对话或账户已变化，请重新选择消息。"); return; }
            }
            // Fork onto a new branch that shares the history up to this turn.
            var conversation = Blank();
            // The forked turn's attachments become the branch's draft files, matching the draft
            // text set below.
            if (Messages[index]["attachments"] is JArray draftFiles) StoreDraftFiles(conversation, draftFiles.OfType<JObject>().ToList());
            conversation["modelId"] = active["modelId"];
            // Deep-cloned so the branch does not share the policy token with the original
            // conversation.
            if (active["modelPolicy"] != null) conversation["modelPolicy"] = active["modelPolicy"].DeepClone();
            conversation["messages"] = CopyBranchHistory(Messages.Take(index));
            conversation["draft"] = Messages[index]["text"];
            conversation["title"] = (string)active["title"] + " · 分支";
            Open(conversation);
            // A plain fork opens the branch with the question left as an editable draft.
            if (!send) { Input.Focus(); return; }
            var current = Selected();
            // Sends only if the selection after Open has the same id and funding as the one
            // confirmed. Otherwise the question stays as an unsent draft.
            if (model == null || current == null || (string)model["id"] != (string)current["id"] || (string)model["funding"] != (string)current["funding"]) { Note("请核对可用型号和费用来源后发送，问题已保留为草稿。"); return; }
            await Send(null);
        }

        private sealed class ChatMenuScope
        {
            public ContextMenu menu;
            public Button more;
            public Chat chat;

            /// <summary>
            /// Clears the button's menu only if it is still this menu, so a newer menu attached
            /// meanwhile is kept.
            /// </summary>
            public void OnMenuClosed(object sender, RoutedEventArgs e)
            {
                if (more.ContextMenu == menu) more.ContextMenu = null;
            }
        }

        private sealed class SendDraftContext
        {
            public ChatMenuScope scope;
            public string owner;

            public async void SendDraft()
            {
                // Uses the input text and draft files of whichever conversation is active at click
                // time.
                await scope.chat.OpenNewWork(owner, scope.chat.Input.Text, new JArray(DraftFiles(scope.chat.active)));
            }
        }

        private sealed class ShareLinkContext
        {
            public ChatMenuScope scope;
            public string sessionId;
            public string owner;

            public void CopyShareLink()
            {
                // Does nothing if the API owner or the loaded profile differs from the account
                // captured for this menu.
                if (scope.chat.api.Owner != owner || scope.chat.profile != owner) return;
                try
                {
                    // Both values are escaped so that characters such as & or = cannot break the
                    // query string.
                    Clipboard.SetText("https://chat-links.example/?mode=chat&session=" + Uri.EscapeDataString(sessionId) + "&account=" + Uri.EscapeDataString(owner));
                    scope.chat.Note("对话链接已复制，仅保存它的账号可以打开。");
                }
                catch (ExternalException) { scope.chat.Note("无法复制，请再试一次。"); }
            }
        }

        async void RefreshCommand()
        {
            await Refresh();
        }

        async void Delete()
        {
            // No is the default result, so dismissing the box without choosing Yes never deletes.
            if (MessageBox.Show(win, "永久删除「" + (string)active["title"] + "」？此操作无法撤销。", "删除对话", MessageBoxButton.YesNo, MessageBoxImage.Exclamation, MessageBoxResult.No) != MessageBoxResult.Yes) return;
            await ChangeMetadata(null);
        }

        async void RetrySyncCommand()
        {
            await Sync();
        }

        async void SaveConflictCommand()
        {
            await SaveConflictCopy();
        }

        async Task SaveRemote()
        {
            var id = (string)active["id"];
            // Compared by reference after the await to tell whether the state was replaced during
            // the sync.
            var snapshot = state;
            var pending = (JObject)snapshot["pending"];
            var local = CloudThread(active);
            var proposed = (JObject)local.DeepClone();
            var baseVersion = pending[id] as JObject;
            // If the baseline has a draft, proposed carries that draft instead of the local one.
            if (baseVersion != null && baseVersion["draft"] != null) proposed["draft"] = baseVersion["draft"].DeepClone();
            await api.Sync(proposed, baseVersion);
            // A replaced state or a switched account means the result belongs elsewhere, so
            // nothing is recorded.
            if (snapshot != state || profile != api.Owner) return;
            remote[id] = proposed;
            // The pending entry is cleared only if the conversation was not edited during the
            // sync; otherwise it stays, with what was just written as its baseline, so the newer
            // edits are pushed later.
            if (JToken.DeepEquals(local, CloudThread(active))) pending.Remove(id);
            else pending[id] = proposed.DeepClone();
            Save();
        }
    }
}

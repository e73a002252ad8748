/*
 * Builds short account summaries (wallet balance or membership status) and runs two account
 * dialogs, one for changing the password and one for choosing a theme. Reads go through api.Json
 * with an expectedAccountId, and each response's accountId is checked against the requested owner.
 * UI state is written only while api.Owner and api.OwnerVersion still match the values captured
 * before the await. Summaries feed the rail wallet button and context-menu items, and are cached
 * through RememberCaption. Each dialog class holds its controls and a Host reference, and a
 * pending or writing flag stops the window from closing while a request runs.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using Newtonsoft.Json.Linq;

namespace PelnoFen
{
    internal sealed partial class Chat
    {
        private async void UpdateRailBalance()
        {
            // Each update takes a new generation number, so only the latest update may write the
            // caption. An older request finishing late is dropped.
            long generation = ++balanceGeneration;
            var button = Get<Button>("RailWallet");
            string actor = api.Owner;
            long epoch = api.OwnerVersion;
            button.Visibility = actor == "" ? Visibility.Collapsed : Visibility.Visible;
            if (actor == "") return;
            // When the owner version changed since the last shown caption, the button falls back
            // to a neutral label, so the previous account's balance is not left showing while the
            // new request runs.
            if (railVersion != epoch) { button.Content = "余额与账单"; railVersion = epoch; }
            string text = await AccountSummary(actor, false);
            // Writes the result only if no newer update started and the owner and owner version are
            // unchanged since the request began.
            if (generation == balanceGeneration && api.Owner == actor && api.OwnerVersion == epoch) button.Content = "钱包 · " + text;
        }
        /// <summary>
        /// Never throws: a network failure, an account mismatch or a malformed payload all end in
        /// the catch and become a fallback string. subscription picks the membership endpoint;
        /// otherwise the commerce wallet endpoint is read.
        /// </summary>
        private async Task<string> AccountSummary(string owner, bool subscription)
        {
            // Captured before the await so the caption is cached only if the owner version is
            // unchanged when the response arrives.
            long epoch = api.OwnerVersion;
            try
            {
                string query = "expectedAccountId=" + Uri.EscapeDataString(owner);
                JObject payload = await api.Json("GET", subscription ? "/api/membership?view=service&" + query : "/api/account/commerce?" + query, null);
                if ((string)payload["accountId"] != owner) throw new InvalidDataException();
                string text;
                if (subscription)
                {
                    JToken membership = payload["membership"];
                    string name = (string)membership.SelectToken("plan.name");
                    if (String.IsNullOrWhiteSpace(name)) throw new InvalidDataException();
                    bool paused = (bool)membership["servicePaused"], active = (bool)membership["active"];
                    // Paused wins first, then plan id "free", then the plan name with an expiry
                    // suffix when inactive. Example: name "高级", paused false, active false gives
                    // "高级 · 已到期".
                    text = paused ? name + " · 服务已暂停" : (string)membership.SelectToken("plan.id") == "free" ? "基础账户" : name + (active ? "" : " · 已到期");
                    // The date is appended only for an unpaused, active plan whose expiresAt is an
                    // integer millisecond timestamp, shown as a local date.
                    if (!paused && active && membership["expiresAt"] != null && membership["expiresAt"].Type == JTokenType.Integer) text += " · " + DateTimeOffset.FromUnixTimeMilliseconds((long)membership["expiresAt"]).LocalDateTime.ToString("yyyy-MM-dd") + " 到期";
                }
                else
                {
                    JToken wallet = payload["wallet"];
                    long available = WalletNumber(wallet["availableMicros"]);
                    // The wallet must be in CNY and available plus held must equal balance, in
                    // micros; the sum is done in decimal so it cannot overflow long. Example:
                    // 1,500,000 + 500,000 = 2,000,000 passes.
                    if ((string)wallet["currency"] != "CNY" || available + (decimal)WalletNumber(wallet["heldMicros"]) != (decimal)WalletNumber(wallet["balanceMicros"]))
                        throw new InvalidDataException();
                    // Micros to yuan: 2,500,000 / 1,000,000 gives 2.5.
                    text = "可用 " + Yuan(available / 1000000m);
                }
                if (owner == api.Owner && epoch == api.OwnerVersion) RememberCaption(subscription ? "member" : "wallet", text);
                return text;
            }
            catch (Exception) { return subscription ? "会员状态暂未读到" : "余额暂未读到"; }
        }
        /// <summary>
        /// Puts the loaded summary on the menu item's Tag and help text; the result is dropped if
        /// the menu closed or the account changed while loading.
        /// </summary>
        private async void ShowAccountSummary(ContextMenu menu, MenuItem item, string owner, long version, bool subscription)
        {
            string summary = await AccountSummary(owner, subscription);
            if (!menu.IsOpen || api.Owner != owner || api.OwnerVersion != version) return;
            item.Tag = summary;
            AutomationProperties.SetHelpText(item, summary);
        }
        /// <summary>
        /// owner and epoch pin the account the dialog was opened for; pending guards both re-entry
        /// and closing.
        /// </summary>
        private sealed class PasswordChangeDialog
        {
            public StackPanel panel;
            public Window dialog;
            public PasswordBox current;
            public PasswordBox replacement;
            public PasswordBox confirm;
            public TextBlock status;
            public bool pending;
            public Chat Host;
            public Window devices;
            public string owner;
            public long epoch;

            public void CloseDialog() { dialog.Close(); }
            public void OnDialogClosing(object sender, CancelEventArgs e) { if (pending) e.Cancel = true; }
            public void ClearPasswordFields(object sender, EventArgs e) { current.Clear(); replacement.Clear(); confirm.Clear(); }
            public async void OnChangePasswordClick(object sender, RoutedEventArgs e)
            {
                // Ignores clicks while a request runs or after the signed-in account changed.
                if (pending || Host.api.Owner != owner || Host.api.OwnerVersion != epoch) return;
                if (current.Password.Length == 0) { status.Text = "请输入当前密码。"; current.Focus(); return; }
                if (replacement.Password.Length < 12) { status.Text = "新密码需要 12–256 个字符。"; replacement.Focus(); return; }
                if (replacement.Password != confirm.Password) { status.Text = "两次输入的新密码不同。"; confirm.Focus(); return; }
                pending = true; panel.IsEnabled = false; status.Text = "正在修改密码…";
                try
                {
                    JObject payload = await Host.api.Json("POST", "/api/account/access", new JObject { { "action", "password" }, { "currentPassword", current.Password }, { "password", replacement.Password } });
                    // The account changed during the request, so the dialog closes without
                    // reporting an outcome; pending is cleared first so OnDialogClosing does not
                    // cancel the close.
                    if (Host.api.Owner != owner || Host.api.OwnerVersion != epoch) { pending = false; dialog.Close(); return; }
                    if ((bool?)payload["ok"] != true) throw new InvalidDataException();
                    // On success the devices window closes too, and the local login ends, so the
                    // user must sign in again with the new password.
                    pending = false; dialog.Close(); devices.Close(); Host.EndLocalLogin(); Host.Render(); Host.Note("密码已更新，请用新密码重新登录。");
                }
                catch (Service.ResponseError failure) { status.Text = failure.Status >= 500 ? "尚未确认修改结果，请用新密码尝试登录。" : Error(failure); }
                catch (Exception) { status.Text = "尚未确认修改结果，请用新密码尝试登录。"; }
                finally { pending = false; panel.IsEnabled = true; }
            }
            public void FocusCurrentPassword(object sender, RoutedEventArgs e) { current.Focus(); }
        }
        /// <summary>
        /// Throws on an account switch, an accountId mismatch or a missing appearance object; the
        /// message is shown by the dialog's catch.
        /// </summary>
        private async Task<JObject> ReadAppearance(string owner)
        {
            JObject payload = await api.Json("GET", "/api/account/appearance?expectedAccountId=" + Uri.EscapeDataString(owner), null);
            if (api.Owner != owner || (string)payload["accountId"] != owner || !(payload["appearance"] is JObject)) throw new InvalidDataException("账号已变化，请重新打开外观设置。");
            return (JObject)payload["appearance"];
        }
        private sealed partial class AppearanceDialog
        {
            public string owner;
            public Window dialog;
            public StackPanel choices;
            public TextBlock status;
            public Button save;
            public Button again;
            public Button back;
            public string selected;
            /// <summary>
            /// Revision from the last successful read, sent back with each save.
            /// </summary>
            public long revision;
            public bool writing;
            public bool focusSelection;
            public Func<Task> read;
            public Chat Host;

            public void CloseDialog() { dialog.Close(); }
            public void OnChoiceKeyDown(object sender, KeyEventArgs e) { focusSelection = false; }
            public void OnChoiceMouseDown(object sender, MouseButtonEventArgs e) { focusSelection = false; }
            /// <summary>
            /// Disables choices and save and hides retry while loading. On success it stores and
            /// saves the appearance, records the revision and checks the row whose Tag equals
            /// ThemeChoice; on failure it shows the error and offers retry.
            /// </summary>
            public async Task RefreshChoicesAsync()
            {
                choices.IsEnabled = save.IsEnabled = false; again.Visibility = Visibility.Collapsed;
                // If the dialog closed during the read, it returns with the controls still
                // disabled.
                try { JObject appearance = await Host.ReadAppearance(owner); if (!dialog.IsVisible) return; Host.KeepAppearance(appearance); Host.Save(); revision = appearance.Value<long>("revision");
                    foreach (RadioButton row in choices.Children) row.IsChecked = (string)row.Tag == Host.ThemeChoice;
                    choices.IsEnabled = save.IsEnabled = true;
                    // Focus moves to the checked row only after a retry asked for it and the
                    // dialog is active; a key press or mouse press on a choice clears the request.
                    if (focusSelection && dialog.IsActive) foreach (RadioButton row in choices.Children) if (row.IsChecked == true) row.Focus();
                    focusSelection = false;
                }
                catch (Exception failure) { status.Text = Error(failure); again.Visibility = Visibility.Visible; }
            }
            public async void OnRetryClick(object sender, RoutedEventArgs e) { status.Text = ""; focusSelection = true; await read(); }
            public async void OnSaveClick(object sender, RoutedEventArgs e)
            {
                // Back is disabled as well, and writing blocks closing until the request ends.
                writing = true; choices.IsEnabled = save.IsEnabled = back.IsEnabled = false;
                try { JObject payload = await Host.api.Json("PUT", "/api/account/appearance", new JObject { { "theme", selected }, { "revision", revision }, { "expectedAccountId", owner } });
                    if (Host.api.Owner != owner || (string)payload["accountId"] != owner) throw new InvalidDataException("账号已变化。");
                    // writing is cleared before Close, otherwise OnDialogClosing would cancel it.
                    Host.KeepAppearance((JObject)payload["appearance"]); Host.Save(); writing = false; dialog.Close();
                }
                catch (Exception failure) { status.Text = Error(failure); }
                finally { writing = false; back.IsEnabled = true; }
                // After a failed save the dialog is still open, so the choices and revision are
                // read again; after a successful save it is closed and nothing is read.
                if (dialog.IsVisible) await read();
            }
            public void OnDialogClosing(object sender, CancelEventArgs e) { if (writing) e.Cancel = true; }
        }
    }
}

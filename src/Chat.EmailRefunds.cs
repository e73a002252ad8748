/*
 * Builds part of Chat's modal WPF dialogs for account money matters: verifying the account email,
 * requesting a refund for a paid order, withdrawing a refund request, and browsing the ledger and
 * refund history. It also holds helpers that turn server rows into statement entries, ask the
 * server for refund progress, page through history, and build hashed work-request payloads. Each
 * dialog records api.OwnerVersion when it opens and defines a `current` check that is re-tested
 * after every await, so a reply that arrives after the window closed or the account changed is
 * dropped. Server calls go through api.PostAsync or api.GetAsync, then api.TakeReplyAsync with the
 * status; statuses below 300 count as success, and the refund paths treat status 0 as a network
 * break with an unknown outcome. WalletStatement opens WithdrawRefund and CheckBank from its
 * refund tab, and CheckBank can queue VerifyAccountEmail when the server answers 401.
 */
using System;
using System.IO;
using System.Linq;

namespace PelnoFen
{
    internal sealed partial class Chat
    {
        /// <summary>
        /// Returns true only when the dialog closed with DialogResult true and the same owner and
        /// owner version still apply after the modal loop. On load it reads the account email. The
        /// user can send a verification mail, with a 60-second resend cooldown, and then submit the
        /// one-time credential from that mail. When the email is already verified, the Settings
        /// origin shows it as verified and hides the inputs. Any other origin closes at once with
        /// success.
        /// </summary>
        bool VerifyAccountEmail(System.Windows.Window origin, string owner, EmailOrigin source)
        {
            // Shows nothing and reports failure when a different account is signed in.
            if (api.Owner != owner) return false;
            // Snapshot of the owner version. If it changes, for example through a sign-out and
            // sign-in, every later check fails even if the owner id is the same.
            var visit = api.OwnerVersion;
            bool fromSettings = source == EmailOrigin.Settings;
            var body = new System.Windows.Controls.StackPanel { Margin = new System.Windows.Thickness(20) };
            var dialog = Dialog(fromSettings ? "账户邮箱" : "验证账户邮箱", body, 350);
            dialog.Owner = origin;
            var recipient = new System.Windows.Controls.TextBlock { Text = "正在读取账户邮箱…", TextWrapping = System.Windows.TextWrapping.Wrap };
            var send = new System.Windows.Controls.Button { Content = "发送验证邮件", HorizontalAlignment = System.Windows.HorizontalAlignment.Left };
            var token = new System.Windows.Controls.PasswordBox { MaxLength = 128, MinHeight = 34 };
            var label = new System.Windows.Controls.Label { Content = "邮件中的一次性验证凭据", Target = token };
            System.Windows.Automation.AutomationProperties.SetName(token, "邮件中的一次性验证凭据");
            var message = new System.Windows.Controls.TextBlock { TextWrapping = System.Windows.TextWrapping.Wrap, Margin = new System.Windows.Thickness(0, 8, 0, 8) };
            System.Windows.Automation.AutomationProperties.SetLiveSetting(message, System.Windows.Automation.AutomationLiveSetting.Polite);
            var submit = new System.Windows.Controls.Button { Content = fromSettings ? "验证邮箱" : source == EmailOrigin.Subscription ? "验证并返回订阅" : "验证并返回充值", IsDefault = true };
            var cancel = ActionButton(fromSettings ? "返回登录与设备" : source == EmailOrigin.Subscription ? "返回订阅" : "返回钱包", () => dialog.Close());
            cancel.IsCancel = true;
            var actions = new System.Windows.Controls.WrapPanel(); actions.Children.Add(submit); actions.Children.Add(cancel);
            body.Children.Add(recipient); body.Children.Add(send); body.Children.Add(label); body.Children.Add(token);
            body.Children.Add(message); body.Children.Add(actions);
            // Both sending and submitting post to this one endpoint, which is bound to the
            // expected account id. The body key, "email" or "ticket", tells the two requests
            // apart.
            var endpoint = "/api/account/email?expectedAccountId=" + Uri.EscapeDataString(owner);
            var timer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            DateTime resendAt = DateTime.MinValue;
            // ready turns true only after a successful account read. delivery covers a send in
            // flight plus the following cooldown. pending covers a credential submission in
            // flight. sent switches the button caption to the resend wording.
            bool ready = false, delivery = false, pending = false, sent = false;
            string mailbox = "";
            // Re-tested after every await so that late replies cannot touch a closed dialog or
            // another account's session.
            Func<bool> current = () => dialog.IsVisible && api.Owner == owner && api.OwnerVersion == visit;
            // Recomputes every enabled state from the shared flags. The handlers below call it
            // after each flag change instead of setting IsEnabled themselves.
            Action controls = () =>
            {
                // Leaves the caption alone while delivery is true, so the sending text and the
                // countdown set elsewhere are not overwritten.
                send.IsEnabled = ready && !delivery && DateTime.UtcNow >= resendAt;
                if (!delivery) send.Content = sent ? "重新发送" : "发送验证邮件";
                token.IsEnabled = ready && !pending;
                // An empty credential keeps submit disabled. PasswordChanged calls this again as
                // the user types.
                submit.IsEnabled = ready && !pending && token.SecurePassword.Length != 0;
            };
            Action complete = () => { dialog.DialogResult = true; dialog.Close(); };
            // Runs once a second during the cooldown. Math.Ceiling rounds partial seconds up, so
            // 59.2 s left shows 60 and 0.3 s shows 1. The cooldown ends only when the value
            // reaches 0 or below.
            timer.Tick += (_, _) =>
            {
                if (!current()) { timer.Stop(); return; }
                long seconds = (long)Math.Ceiling((resendAt - DateTime.UtcNow).TotalSeconds);
                send.Content = seconds > 0 ? "重新发送（" + seconds + " 秒）" : "发送验证邮件";
                // Clearing delivery here is the only thing that ends the post-send cooldown and
                // re-enables the send button.
                if (seconds <= 0) { timer.Stop(); delivery = false; controls(); }
            };
            token.PasswordChanged += (_, _) => controls();
            // A null ticket means send the verification mail to the address that was read. A
            // non-null ticket means submit the credential. Exceptions are not caught here; the
            // click handlers catch them.
            Func<string, System.Threading.Tasks.Task> act = async ticket =>
            {
                Newtonsoft.Json.Linq.JObject response;
                if (ticket != null)
                {
                    long status = await api.PostAsync(endpoint, new Newtonsoft.Json.Linq.JObject { ["ticket"] = ticket }, origin);
                    var result = await api.TakeReplyAsync(status);
                    if (!current()) return;
                    // Success needs both a 2xx-range status and an empty error field, since a
                    // reply with an error counts as a failure even below 300.
                    if (status < 300 && Text(result["error"], "") == "") { complete(); return; }
                    pending = false; controls();
                    // The message falls back in order: RefusalText first, then the server's error
                    // text, then a fixed retry message.
                    message.Text = RefusalText(status, result) ?? Text(result["error"], "验证失败，请重新取得邮件凭据。");
                    return;
                }
                long sendStatus = await api.PostAsync(endpoint, new Newtonsoft.Json.Linq.JObject { ["email"] = mailbox }, origin);
                response = await api.TakeReplyAsync(sendStatus);
                if (!current()) return;
                // A failed send clears delivery right away with no cooldown, so the user can try
                // again immediately.
                if (sendStatus >= 300) { delivery = false; controls(); message.Text = Text(response["error"], "验证邮件发送失败，请稍后重试。"); return; }
                // A successful send starts the 60-second cooldown. delivery stays true until the
                // timer tick clears it.
                resendAt = DateTime.UtcNow.AddSeconds(60);
                sent = true; token.IsEnabled = true; send.Content = "重新发送"; controls(); token.Focus();
                message.Text = "如果这个账户能够接收邮件，验证邮件已经发出；如果没有收到，可以稍后重发。";
                timer.Start();
            };
            // Re-checks the same conditions that controls() uses, since a click can arrive before
            // the state is refreshed. For non-Settings origins ConfirmCurrentChoice must agree
            // first; if it declines, no flag changes.
            send.Click += async (_, _) => { if (!ready || delivery || DateTime.UtcNow < resendAt) return; if (!fromSettings && !await ConfirmCurrentChoice(dialog, "发送验证邮件")) return; delivery = true;
                send.Content = "正在发送…"; controls(); message.Text = "";
                try { await act(null); }
                catch (Exception failure) { if (current()) { message.Text = Failure(failure); delivery = false; controls(); } }
            };
            // pending is set before the secure text is read, so a second click during the await is
            // ignored.
            submit.Click += async (_, _) => { if (!ready || pending || token.SecurePassword.Length == 0) return; if (!fromSettings && !await ConfirmCurrentChoice(dialog, "提交邮箱验证凭据")) return; pending = true; controls();
                // The SecureString is copied into an unmanaged BSTR. The box is cleared before the
                // request, and the finally block zeroes and frees that BSTR on every path,
                // including failures.
                var secret = System.Runtime.InteropServices.Marshal.SecureStringToBSTR(token.SecurePassword);
                try { token.Clear(); await act(System.Runtime.InteropServices.Marshal.PtrToStringBSTR(secret)); }
                catch (Exception failure) { if (current()) { message.Text = Failure(failure); pending = false; controls(); token.Focus(); } }
                finally { System.Runtime.InteropServices.Marshal.ZeroFreeBSTR(secret); token.Clear(); }
            };
            // Stopping the timer here ends the countdown. The timer would also stop itself on its
            // next tick, because current() requires a visible dialog.
            dialog.Closed += (_, _) => { timer.Stop(); token.Clear(); };
            // The retry button starts hidden at the front of the action row. Only a failed account
            // read shows it.
            var retry = ActionButton("重新读取", () => { });
            retry.Visibility = System.Windows.Visibility.Collapsed;
            actions.Children.Insert(0, retry);
            // Reads the account and sorts it into four cases: no address, an unverified address,
            // verified with the Settings origin, and verified with any other origin. Only the
            // first two fall through to enable sending.
            Func<System.Threading.Tasks.Task> read = async () =>
            {
                long status = await api.GetAsync("/api/account");
                var result = await api.TakeReplyAsync(status);
                if (!current()) return;
                if (status >= 300) { recipient.Text = Text(result["error"], "无法读取账户邮箱。"); return; }
                // Accepts the account either nested under "account" or as the top-level reply.
                result = result["account"] as Newtonsoft.Json.Linq.JObject ?? result;
                string address = mailbox = Text(result["email"], "");
                // emailVerifiedAt counts as not verified when it is missing or an explicit JSON
                // null.
                if (address == "") recipient.Text = "尚未设置账户邮箱。";
                else if (result["emailVerifiedAt"] == null || result["emailVerifiedAt"].Type == Newtonsoft.Json.Linq.JTokenType.Null) recipient.Text = "验证邮件将发送至 " + address + "。";
                else if (fromSettings) { recipient.Text = "账户邮箱 " + address + " 已验证。"; send.Visibility = label.Visibility = token.Visibility = submit.Visibility = retry.Visibility = System.Windows.Visibility.Collapsed; cancel.Focus(); return; }
                else { timer.Stop(); dialog.DialogResult = true; dialog.Close(); return; }
                // Resets the cooldown and caption so a retried read starts from a fresh send
                // state.
                ready = true; resendAt = DateTime.MinValue; send.Content = "发送验证邮件"; send.Visibility = System.Windows.Visibility.Visible; retry.Visibility = System.Windows.Visibility.Collapsed; controls();
            };
            // The retry button is disabled during the read. It is re-enabled only in the failure
            // branch; after a successful read it is hidden instead.
            retry.Click += async (_, _) => { retry.IsEnabled = false; send.Content = "发送验证邮件"; send.Visibility = System.Windows.Visibility.Visible;
                try { await read(); } catch (Exception failure) { if (current()) { recipient.Text = Failure(failure); send.Visibility = System.Windows.Visibility.Collapsed; retry.Visibility = System.Windows.Visibility.Visible; retry.IsEnabled = true; } }
            };
            // The first read waits for Loaded so that current() sees a visible dialog when the
            // reply arrives.
            dialog.Loaded += async (_, _) => { try { await read(); } catch (Exception failure) { if (current()) { recipient.Text = Failure(failure); send.Visibility = System.Windows.Visibility.Collapsed; retry.Visibility = System.Windows.Visibility.Visible; retry.IsEnabled = true; } } };
            // The owner is checked again after ShowDialog returns because the account can change
            // while the modal loop runs.
            return dialog.ShowDialog() == true && api.Owner == owner && api.OwnerVersion == visit;
        }
        /// <summary>
        /// Returns a receipt text only after the server accepts the request, and null otherwise.
        /// Preconditions: api.Owner and profile both equal owner, the order's status is "paid", and
        /// either a stored refund intent exists or RefundAvailable is non-zero.
        /// </summary>
        private string RequestOrderRefund(System.Windows.Window wallet, string owner, WalletOrder order)
        {
            if (api.Owner != owner || profile != owner || order.Status != "paid") return null;
            var visit = api.OwnerVersion;
            // One intent slot per order. A second request for the same order reuses and overwrites
            // this slot.
            var key = "refund-" + order.Id;
            var intent = CashIntents[key] as Newtonsoft.Json.Linq.JObject;
            // A stored intent lets the dialog reopen even when RefundAvailable is already 0,
            // because a pending request may have reserved the amount.
            if (intent == null && order.RefundAvailable == 0) return null;
            var body = new System.Windows.Controls.StackPanel { Margin = new System.Windows.Thickness(20) };
            var window = Dialog("申请原路退款", body, 405);
            window.Owner = wallet;
            body.Children.Add(new System.Windows.Controls.TextBlock { Text = order.Detail, TextWrapping = System.Windows.TextWrapping.Wrap });
            var amount = new System.Windows.Controls.TextBox { MaxLength = 24 };
            var reason = new System.Windows.Controls.TextBox { MaxLength = 200 };
            // A stored intent fills in the earlier amount and reason. Amounts are fen, so 1250
            // shows as "12.50", in the current culture that submit parses with.
            if (intent != null) { amount.Text = ((decimal)(long)intent["amountFen"] / 100m).ToString("0.00", System.Globalization.CultureInfo.CurrentCulture); reason.Text = (string)intent["reason"]; }
            body.Children.Add(new System.Windows.Controls.Label { Content = "申请金额（元）", Target = amount }); body.Children.Add(amount);
            body.Children.Add(new System.Windows.Controls.Label { Content = "退款原因", Target = reason }); body.Children.Add(reason);
            System.Windows.Automation.AutomationProperties.SetName(amount, "申请金额（元）"); System.Windows.Automation.AutomationProperties.SetName(reason, "退款原因");
            // The note tells the user whether this is a new request or a re-confirmation under the
            // earlier request id.
            var note = new System.Windows.Controls.TextBlock { TextWrapping = System.Windows.TextWrapping.Wrap, Margin = new System.Windows.Thickness(0, 8, 0, 8), Text = intent == null ? "提交后预留申请金额，等待审核。" : "上次结果待核对，将使用原申请编号再次确认。" };
            System.Windows.Automation.AutomationProperties.SetLiveSetting(note, System.Windows.Automation.AutomationLiveSetting.Polite);
            body.Children.Add(note);
            var send = ActionButton("提交退款申请", () => { }); var back = ActionButton("返回账单", () => window.Close()); back.IsCancel = true;
            var actions = new System.Windows.Controls.WrapPanel(); actions.Children.Add(send); actions.Children.Add(back); body.Children.Add(actions);
            // receipt is set only in the success branch. busy blocks repeated submits and closing
            // while a request is in flight.
            string receipt = null; bool busy = false;
            Func<bool> current = () => window.IsVisible && api.Owner == owner && api.OwnerVersion == visit && profile == owner;
            // Submit is allowed only when the amount parses as a number in the current culture and
            // the trimmed reason has at least two characters. The parsed value itself is not used
            // here.
            Action validate = () => send.IsEnabled = !busy && decimal.TryParse(amount.Text.Trim(), System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.CurrentCulture, out decimal yuan) && 1 < reason.Text.Trim().Length;
            amount.TextChanged += (_, _) => validate(); reason.TextChanged += (_, _) => validate();
            // While a request is in flight the dialog cannot be closed, so the result handling
            // always runs against a visible window; once the account session changed, its result
            // is dropped and the dialog may close.
            window.Closing += (_, args) => { if (busy && current()) args.Cancel = true; };
            send.Click += async (_, _) =>
            {
                if (busy || !decimal.TryParse(amount.Text.Trim(), System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.CurrentCulture, out decimal yuan)) return;
                // Yuan become whole fen with midpoints rounded away from zero. For example, 12.345
                // becomes 1234.5, which rounds to 1235.
                long fen = (long)decimal.Round(yuan * 100m, 0, MidpointRounding.AwayFromZero);
                string submittedReason = reason.Text.Trim();
                var entropy = new byte[16]; using (var random = System.Security.Cryptography.RandomNumberGenerator.Create()) random.GetBytes(entropy);
                // A stored allocationId is reused, so a retry carries the same request id.
                // Otherwise 16 random bytes become 24 Base64 characters, are made URL-safe, and
                // lose their two "=" pads, giving 22 characters after the fixed "YDR1" prefix.
                var allocation = (string)(CashIntents[key] as Newtonsoft.Json.Linq.JObject)?["allocationId"] ?? "YDR1" + Convert.ToBase64String(entropy).Replace('+', '-').Replace('/', '_').TrimEnd('=');
                var body = new Newtonsoft.Json.Linq.JObject { ["amountFen"] = fen, ["reason"] = submittedReason, ["allocationId"] = allocation, ["approvedAccountId"] = owner };
                // The local intent mirrors the request body and adds the order id and a round-trip
                // UTC timestamp, so a later reopen can prefill the dialog and reuse the
                // allocationId.
                var intent = new Newtonsoft.Json.Linq.JObject { ["orderId"] = order.Id, ["allocationId"] = allocation, ["amountFen"] = fen, ["reason"] = submittedReason, ["createdAt"] = DateTimeOffset.UtcNow.ToString("O", System.Globalization.CultureInfo.InvariantCulture) };
                // The intent is stored before anything is sent. If RememberIntent returns false,
                // the request is never posted.
                if (!await RememberIntent(key, intent, owner, current)) return;
                // The confirmation is built from the intent before the post. It is later handed to
                // SaveConfirmedActionIfCurrent on success.
                var confirmation = RefundConfirmation(intent); busy = true; back.IsEnabled = false; validate(); note.Text = "正在提交申请…";
                try
                {
                    long status = await api.PostAsync("/api/account/refunds", body, window); var response = await api.TakeReplyAsync(status);
                    if (!current()) return;
                    if (status < 300)
                    {
                        var revision = (long)response["revision"]; var record = response["refund"];
                        receipt = "退款申请已提交：" + Text(record?["description"], "退款申请") + "，金额已预留。";
                        // A non-null return means the confirmed result could not be saved locally.
                        // In that case a warning with that reference replaces the snapshot
                        // refresh.
                        var unsavedReference = await SaveConfirmedActionIfCurrent("refund", "create", confirmation, revision, null, owner, current);
                        if (unsavedReference != null) MessageDialog("已保存此前已提交的结果", unsavedReference + "\n最新应用内快照暂时读取失败。请返回应用后再次查看退款状态；如果状态仍未显示，请联系客服核对。", System.Windows.MessageBoxImage.Warning);
                        else if (current()) { await Refresh(revision); await RefreshAccountActions(); }
                        // busy must be cleared before Close, or the Closing handler would cancel
                        // the close.
                        busy = false;
                        if (current()) window.Close(); return;
                    }
                    // Status 0 is thrown rather than treated as a refusal, so the stored intent is
                    // kept and the catch block reports the result as unconfirmed.
                    if (status == 0) throw new InvalidOperationException("网络中断，尚未确定申请是否已到达；请重新打开钱包核对。");
                    string message = RefusalText(status, response) ?? Text(response["error"], "申请未提交。请重新确认原订单、金额和退款原因。");
                    // A definite refusal replaces the stored intent with its declined form,
                    // written with force: true.
                    await RememberIntent(key, DeclineConfirmation(intent), owner, current, force: true);
                    if (current()) MessageDialog("退款申请未提交", message);
                    busy = false; back.IsEnabled = true; validate();
                }
                catch (Exception failure) { if (current()) { busy = false; back.IsEnabled = true; validate(); MessageDialog("退款申请结果待核对", "退款申请尚未确认完成。\n" + Failure(failure) + "\n请重新打开钱包核对；如果明细中没有这笔申请，可以使用原申请编号再次确认。", System.Windows.MessageBoxImage.Warning); } }
            };
            // Sets the initial button state after any prefill, so a restored intent can be
            // submitted at once.
            validate();
            window.Loaded += async (_, _) => { try { await Refresh(null); } catch (Exception failure) { if (current()) MessageDialog("无法读取订单退款状态", Failure(failure), System.Windows.MessageBoxImage.Warning); } };
            window.ShowDialog(); return receipt;
        }
        /// <summary>
        /// The out value attempted becomes true as soon as the confirm button starts a request,
        /// even if the outcome is unknown. The return value is non-null only when the server
        /// confirmed the withdrawal. The statement tab picks its message from these two values.
        /// </summary>
        private string WithdrawRefund(System.Windows.Window statement, string owner, WalletRefund refund, out bool attempted)
        {
            var visit = api.OwnerVersion;
            var body = new System.Windows.Controls.StackPanel { Margin = new System.Windows.Thickness(20) };
            var window = Dialog("撤回退款申请", body, 325);
            window.Owner = statement;
            body.Children.Add(new System.Windows.Controls.TextBlock { Text = refund.Amount + " · " + refund.Description + "\n" + refund.Detail, TextWrapping = System.Windows.TextWrapping.Wrap });
            var note = new System.Windows.Controls.TextBlock { Text = "撤回后，申请金额将解除预留。", Margin = new System.Windows.Thickness(0, 8, 0, 8), TextWrapping = System.Windows.TextWrapping.Wrap };
            System.Windows.Automation.AutomationProperties.SetLiveSetting(note, System.Windows.Automation.AutomationLiveSetting.Polite);
            body.Children.Add(note);
            var confirm = ActionButton("确认撤回", () => { }); var back = ActionButton("返回明细", () => window.Close()); back.IsCancel = true;
            // The back button comes first here, unlike the refund dialog, so the destructive
            // action sits second in the row.
            var actions = new System.Windows.Controls.WrapPanel(); actions.Children.Add(back); actions.Children.Add(confirm); body.Children.Add(actions);
            bool busy = false, submitted = false; string receipt = null;
            Func<bool> current = () => window.IsVisible && api.Owner == owner && api.OwnerVersion == visit;
            window.Closing += (_, args) => { if (busy && current()) args.Cancel = true; };
            confirm.Click += async (_, _) =>
            {
                // submitted is set before the request, so a network failure still reports the
                // withdrawal as attempted.
                if (busy) return; busy = true; back.IsEnabled = false; confirm.IsEnabled = false; submitted = true; note.Text = "正在撤回退款申请…";
                try
                {
                    // The body repeats the expected account id and the action name next to the
                    // refund id in the path.
                    long status = await api.PostAsync("/api/account/refunds/" + Uri.EscapeDataString(refund.Id) + "/withdraw", new Newtonsoft.Json.Linq.JObject { ["expectedAccountId"] = owner, ["action"] = "withdraw" }); var result = await api.TakeReplyAsync(status);
                    if (!current()) return;
                    // On success the snapshot is refreshed at the revision the server returned
                    // before the dialog closes.
                    if (status < 300) { var revision = (long)result["revision"]; receipt = "退款申请已撤回，预留金额已经释放。"; await Refresh(revision); busy = false; window.Close(); return; }
                    if (status == 0) throw new InvalidOperationException("网络中断，退款申请未确定是否已撤回。");
                    // The message falls back in order: RefusalText, then the server's error text,
                    // then a fixed text saying the state has changed.
                    string message = RefusalText(status, result) ?? result["error"]?.ToString() ?? "退款申请状态已经变化。";
                    if (current()) MessageDialog("退款申请未撤回", message, System.Windows.MessageBoxImage.Warning);
                    // After a refusal the dialog still refreshes and closes, without a receipt, so
                    // the caller sees only attempted.
                    await Refresh(null); busy = false; window.Close();
                }
                catch (Exception failure) { if (current()) { busy = false; back.IsEnabled = true; confirm.IsEnabled = true; MessageDialog("退款申请结果待核对", "退款申请尚未确认完成。\n" + Failure(failure) + "\n返回明细后将重新读取当前状态。", System.Windows.MessageBoxImage.Warning); } }
            };
            window.Loaded += async (_, _) => { try { await Refresh(null); } catch (Exception failure) { if (current()) MessageDialog("无法读取订单退款状态", Failure(failure), System.Windows.MessageBoxImage.Warning); } };
            window.ShowDialog(); attempted = submitted; return receipt;
        }
        /// <summary>
        /// Reads the token through WalletNumber as Unix milliseconds and formats it in local time
        /// as "yyyy-MM-dd HH:mm". For example, 0 is the Unix epoch shown in the local zone.
        /// </summary>
        private static string StatementTime(Newtonsoft.Json.Linq.JToken token) =>
            DateTimeOffset.FromUnixTimeMilliseconds(WalletNumber(token)).LocalDateTime.ToString("yyyy-MM-dd HH:mm");
        /// <summary>
        /// Turns one ledger row into a StatementEntry. It throws InvalidDataException when the
        /// currency, amount or kind cannot be trusted as shown, and WalletStatement's read turns
        /// that into a failure message for the whole list.
        /// </summary>
        private static StatementEntry CashMovement(Newtonsoft.Json.Linq.JToken row)
        {
            // The row must be in CNY with amountMicros present as a JSON integer. Floats and
            // strings are rejected.
            if ((string)row["currency"] != "CNY" || row["amountMicros"] == null || row["amountMicros"].Type != Newtonsoft.Json.Linq.JTokenType.Integer)
                throw new System.IO.InvalidDataException("收支金额尚未确认。");
            long micros = (long)row["amountMicros"]; string type = (string)row["kind"];
            // Because && binds tighter than ||, the rule is this: a topup must be positive; a
            // charge or refund must be zero or negative; any other kind is rejected.
            if (type == "topup" ? micros <= 0 : type != "charge" && type != "refund" || micros > 0)
                throw new System.IO.InvalidDataException("收支类型或金额尚未确认。");
            string title = type == "topup" ? "现金充值" : type == "charge" ? "API 调用消费" : "原路退款";
            string gateway = (string)row["gateway"];
            var details = new System.Collections.Generic.List<string>();
            // The array order fixes the order of the detail lines.
            string[] fields = { "modelId", "requestId", "gateway", "orderId", "refundId" };
            foreach (var key in fields)
            {
                var value = (string)row[key];
                if (string.IsNullOrWhiteSpace(value)) continue;
                // Only the "gateway" key reaches the `_ when` arm. It names the payment method for
                // wechat or alipay, and other gateways produce an empty line that is skipped.
                string line = key switch { "modelId" => "模型  " + value, "requestId" => "调用编号  " + value, "orderId" => "原订单编号  " + value, "refundId" => "退款编号  " + value,
                    _ when gateway == "wechat" || gateway == "alipay" => "原付款方式  " + (gateway == "alipay" ? "支付宝" : "微信支付"),
                    _ => ""
                };
                if (line.Length != 0) details.Add(line);
            }
            if (type == "charge")
            {
                // A charge without a requestId says it has no linked id and still gets the
                // settlement and usage lines.
                if (string.IsNullOrWhiteSpace((string)row["requestId"])) details.Add("这条历史记录没有关联编号。");
                details.Add("钱包余额结算");
                // Usage appears only when both token counts are JSON integers. Otherwise it is
                // shown as not reported.
                string usage = row["inputTokens"] != null && row["outputTokens"] != null && row["inputTokens"].Type == Newtonsoft.Json.Linq.JTokenType.Integer &&
                               row["outputTokens"].Type == Newtonsoft.Json.Linq.JTokenType.Integer
                    ? $"输入 {WalletNumber(row["inputTokens"])} / 输出 {WalletNumber(row["outputTokens"])} token" : "未报告";
                details.Add("本次用量  " + usage);
            }
            // The record id comes from requestId for charges, refundId for refunds and orderId for
            // topups. The Key "kind:id" is later split at the first ':' by the statement's
            // progress check.
            string recordId = (string)row[type == "charge" ? "requestId" : type == "refund" ? "refundId" : "orderId"];
            return new StatementEntry { Description = title,
                Amount = (micros == 0 ? "" : type == "topup" ? "+" : "−") + Yuan(Math.Abs((decimal)micros) / 1000000m),
                When = StatementTime(row["createdAt"]), Key = string.IsNullOrEmpty(recordId) ? null : type + ":" + recordId,
                Detail = details.Count == 0 ? "这条历史记录没有关联编号。" : string.Join(Environment.NewLine + Environment.NewLine, details) };
        }
        /// <summary>
        /// Asks the server to check refund or payment progress for one statement entry. It returns
        /// null when the account changed during the call, a notice on 401, the error text on other
        /// failures, and otherwise a progress summary with the check time.
        /// </summary>
        async System.Threading.Tasks.Task<string> CheckBank(string owner, string order, string id, string kind, EmailOrigin origin = EmailOrigin.Wallet)
        {
            var body = new Newtonsoft.Json.Linq.JObject { ["kind"] = kind, ["orderId"] = order, ["detailId"] = id };
            long status = await api.PostAsync("/api/account/refund-actions/check", body);
            var result = await api.TakeReplyAsync(status);
            if (api.Owner != owner) return null;
            // 401 returns a notice instead of an error; the email verification opens right after.
            if (status == 401) { win.Dispatcher.BeginInvoke(new Action(() => VerifyAccountEmail(Front, owner, origin))); return "需要重新确认账户邮箱；邮件验证窗口将随后打开。"; }
            // When there is no error field, the text of a bare Exception passed through Failure is
            // used.
            if (status >= 300) return result["error"] == null ? Failure(new Exception()) : result["error"].ToString();
            // A missing revision counts as 0, and a missing changed flag counts as changed.
            long revision = result["revision"] == null ? 0 : (long)result["revision"]; bool changed = result["changed"] == null || (bool)result["changed"];
            // An action in the reply wins over everything. Otherwise a non-zero revision means the
            // refund is in progress. Otherwise RefundEvidence, or a fixed fallback, describes the
            // order.
            string review = result["action"] != null ? "退款申请已经生成，仍需等待人工审核，审核结果会发送至账户邮箱。"
                : revision != 0 ? "退款已经进入原路退回流程；渠道退回时间以微信支付或支付宝的处理结果为准。" : null;
            return (changed ? "到账进度已经更新。" : "到账进度未产生新变化。") + "\n" + (review ?? RefundEvidence(result["order"], id, "paid", kind) ?? "当前支付宝尚未返回可展示的退款进度。") + "\n核对时间：" + StatementTime(result["checkedAt"]);
        }
        /// <summary>
        /// Collects every page of a history endpoint by following nextBefore cursors until the
        /// server returns null. It fails if the account changes, a page is malformed, or the rows
        /// taken together exceed limit.
        /// </summary>
        async System.Threading.Tasks.Task<Newtonsoft.Json.Linq.JArray> StatementRows(string path, string key, string owner, int limit)
        {
            var rows = new Newtonsoft.Json.Linq.JArray(); string before = null;
            while (true)
            {
                // path already carries a query string, so limit and the cursor are appended with
                // '&'.
                string address = path + "&limit=" + limit + (before == null ? "" : "&before=" + Uri.EscapeDataString(before));
                long status = await api.GetAsync(address); var page = await api.TakeReplyAsync(status);
                if (api.Owner != owner) throw new InvalidOperationException("账户已经变化，请在刷新后重新查看。");
                // A page is accepted only with status 200, an array under the given key, and
                // nextBefore present as either null or a string.
                if (status != 200 || page[key] is not Newtonsoft.Json.Linq.JArray values || page["nextBefore"] == null || page["nextBefore"].Type != Newtonsoft.Json.Linq.JTokenType.Null && page["nextBefore"].Type != Newtonsoft.Json.Linq.JTokenType.String)
                    throw new InvalidOperationException(RecordMessage(page, status));
                foreach (var row in values) rows.Add(row);
                // The cap covers all pages together. For example, with limit 100, pages of 60 and
                // then 50 rows fail on the second page.
                if (rows.Count > limit) throw new InvalidDataException("本次读取返回的记录超过约定数量。");
                var next = page["nextBefore"]; before = next.Type == Newtonsoft.Json.Linq.JTokenType.Null ? null : (string)next;
                // A null cursor ends paging. An empty cursor or one longer than 200 characters is
                // rejected instead of being requested.
                if (before == null) return rows; if (before.Length == 0 || before.Length > 200) throw new InvalidDataException("记录分页游标无效。");
            }
        }
        /// <summary>
        /// Shows a two-tab modal with the balance ledger and refund history. Each tab has its own
        /// list, detail pane, refresh button and loader, built in the loop below. Entries on the
        /// refund tab can be checked for progress or, while still requested, withdrawn.
        /// </summary>
        void WalletStatement(System.Windows.Window parent, string owner)
        {
            var body = new System.Windows.Controls.StackPanel { Margin = new System.Windows.Thickness(20) };
            var dialog = Dialog("收支与退款明细", body, 455);
            dialog.Owner = parent; dialog.Width = Math.Min(790, System.Windows.SystemParameters.WorkArea.Width);
            // One shared epoch and current check serve both tabs, so a reply for either tab is
            // dropped after the dialog closes or the account changes.
            var epoch = api.OwnerVersion; Func<bool> current = () => dialog.IsVisible && api.Owner == owner && api.OwnerVersion == epoch;
            var tabs = new System.Windows.Controls.TabControl { Style = (System.Windows.Style)win.FindResource("StatementTabs"), ItemContainerStyle = (System.Windows.Style)win.FindResource("StatementTab") };
            body.Children.Add(tabs);
            // The false and true passes build the ledger and refund tabs. Every local below is
            // captured separately for each tab.
            foreach (bool refunds in new[] { false, true })
            {
                var tab = new System.Windows.Controls.TabItem { Header = refunds ? "退款记录" : "余额明细" }; var panel = new System.Windows.Controls.StackPanel { Margin = new System.Windows.Thickness(0, 2, 0, 4) }; tab.Content = panel; tabs.Items.Add(tab);
                var label = new System.Windows.Controls.TextBlock { TextWrapping = System.Windows.TextWrapping.Wrap, Margin = new System.Windows.Thickness(0, 6, 0, 6) };
                System.Windows.Automation.AutomationProperties.SetLiveSetting(label, System.Windows.Automation.AutomationLiveSetting.Polite);
                var list = new System.Windows.Controls.ListBox { MaxHeight = 215, BorderThickness = new System.Windows.Thickness(0), Background = System.Windows.Media.Brushes.Transparent, ItemTemplate = (System.Windows.DataTemplate)win.FindResource("StatementEntry"), ItemContainerStyle = (System.Windows.Style)win.FindResource("ModelRow") };
                System.Windows.Automation.AutomationProperties.SetName(list, refunds ? "退款列表" : "收支列表");
                var grid = new System.Windows.Controls.Grid(); var first = new System.Windows.Controls.ColumnDefinition(); var second = new System.Windows.Controls.ColumnDefinition();
                grid.ColumnDefinitions.Add(first); grid.ColumnDefinitions.Add(second);
                grid.RowDefinitions.Add(new System.Windows.Controls.RowDefinition { Height = System.Windows.GridLength.Auto }); grid.RowDefinitions.Add(new System.Windows.Controls.RowDefinition { Height = System.Windows.GridLength.Auto });
                var reader = new System.Windows.Controls.StackPanel { Margin = new System.Windows.Thickness(14, 6, 0, 0) };
                var title = new System.Windows.Controls.TextBlock { TextWrapping = System.Windows.TextWrapping.Wrap, FontSize = 18, FontWeight = System.Windows.FontWeights.SemiBold };
                var amount = new System.Windows.Controls.TextBlock { TextWrapping = System.Windows.TextWrapping.Wrap, FontSize = 26, FontWeight = System.Windows.FontWeights.SemiBold };
                var when = new System.Windows.Controls.TextBlock { TextWrapping = System.Windows.TextWrapping.Wrap, Margin = new System.Windows.Thickness(0, 2, 0, 10) };
                var detail = new System.Windows.Controls.TextBox { IsReadOnly = true, TextWrapping = System.Windows.TextWrapping.Wrap, BorderThickness = new System.Windows.Thickness(0), Background = System.Windows.Media.Brushes.Transparent, Visibility = System.Windows.Visibility.Collapsed };
                var cancel = ActionButton("撤回这笔申请", () => { }); cancel.Visibility = System.Windows.Visibility.Collapsed;
                var bank = ActionButton("向支付宝核对到账进度", () => { });
                // loadingRows blocks selection handling while the list is rebuilt. wanted holds
                // the Key to select again after a reload.
                bool loadingRows = false;
                string wanted = null;
                // Ignores its argument and works only from list.SelectedItem. During a load it
                // does nothing unless an entry has become selected, and that selection ends the
                // loading state early.
                Action<StatementEntry> display = _ =>
                {
                    if (loadingRows)
                    {
                        if (list.SelectedItem is StatementEntry) loadingRows = false;
                        else return;
                    }
                    // With nothing selected the detail pane hides and the two columns split the
                    // width evenly.
                    if (list.SelectedItem is not StatementEntry choice)
                    {
                        reader.Visibility = System.Windows.Visibility.Collapsed;
                        first.Width = new System.Windows.GridLength(1, System.Windows.GridUnitType.Star);
                        second.Width = new System.Windows.GridLength(1, System.Windows.GridUnitType.Star);
                    }
                    else
                    {
                        reader.Visibility = System.Windows.Visibility.Visible;
                        title.Text = choice.Description; amount.Text = choice.Amount; when.Text = choice.When;
                        detail.Text = choice.Detail; detail.Visibility = System.Windows.Visibility.Visible;
                        // The progress-check button appears only on the refund tab and only for
                        // entries that have a Key.
                        bank.Visibility = refunds && !string.IsNullOrWhiteSpace(choice.Key) ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
                        bank.Content = choice is WalletRefund ? "向支付宝核对退款进度" : "向支付宝核对到账进度";
                        // Withdraw appears only for refund entries in the "requested" state.
                        cancel.Visibility = refunds && (choice as WalletRefund)?.State == "requested" ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
                        // The refund tab always uses equal columns. On the ledger tab the list
                        // gets 390 px when the dialog is at least 760 wide, or otherwise 186 px or
                        // 130 px depending on whether the height exceeds 570.
                        if (tabs.SelectedIndex != 0) first.Width = second.Width = new System.Windows.GridLength(1, System.Windows.GridUnitType.Star);
                        else if (dialog.ActualWidth >= 760) { first.Width = new System.Windows.GridLength(390); second.Width = new System.Windows.GridLength(1, System.Windows.GridUnitType.Star); }
                        else { first.Width = new System.Windows.GridLength(dialog.ActualHeight > 570 ? 186 : 130); second.Width = new System.Windows.GridLength(1, System.Windows.GridUnitType.Star); }
                    }
                };
                // Resizing re-lays out only when a selection or a load could make the detail pane
                // visible.
                Action arrange = () => { if (loadingRows || list.SelectedItem != null) display(null); };
                // A user selection records its Key, so the next reload can select the same entry
                // again.
                list.SelectionChanged += (_, _) => { if (loadingRows) return; wanted = (list.SelectedItem as StatementEntry)?.Key; display(null); };
                foreach (System.Windows.UIElement element in new System.Windows.UIElement[] { title, amount, when, detail }) reader.Children.Add(element);
                if (refunds) { reader.Children.Add(bank); reader.Children.Add(cancel); }
                grid.Children.Add(list); grid.Children.Add(reader); display(null);
                System.Windows.Controls.Grid.SetColumn(reader, 1);
                dialog.SizeChanged += (_, _) => arrange();
                // On load, the first ledger entry is selected automatically when the dialog is at
                // least 520 high, or as high as its owner and at least 1050 wide.
                dialog.Loaded += (_, _) => { if ((dialog.Height >= 520 || dialog.Height >= dialog.Owner.ActualHeight && dialog.Width >= 1050) && tabs.SelectedIndex == 0 && list.SelectedItem == null && list.Items.Count != 0) { list.SelectedIndex = 0; display(list.Items[0] as StatementEntry); } arrange(); };
                var refresh = ActionButton(refunds ? "刷新退款记录" : "刷新收支记录", () => { });
                refresh.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
                panel.Children.Add(label); panel.Children.Add(grid); panel.Children.Add(refresh);
                bool loaded = false;
                // Reloads this tab's list. It returns at once if a load is already running. It
                // fetches up to 200 refund rows or 100 ledger rows, converts each one, and selects
                // the entry matching wanted again.
                Func<System.Threading.Tasks.Task> read = async () =>
                {
                    if (loadingRows) return;
                    loadingRows = true; list.IsEnabled = false; label.Text = "正在读取"; wanted = (list.SelectedItem as StatementEntry)?.Key;
                    list.Items.Clear(); refresh.IsEnabled = false; bank.IsEnabled = cancel.IsEnabled = false; display(null);
                    try
                    {
                        var rows = refunds
                            ? await StatementRows("/api/account/refunds/history?expectedAccountId=" + Uri.EscapeDataString(owner), "refunds", owner, 200)
                            : await StatementRows("/api/account/ledger?expectedAccountId=" + Uri.EscapeDataString(owner), "entries", owner, 100);
                        wanted ??= (list.SelectedItem as StatementEntry)?.Key;
                        foreach (var row in rows)
                            list.Items.Add(refunds ? RefundStatement(row, owner) : CashMovement(row));
                        if (!current()) return;
                        label.Text = list.Items.Count == 0 ? (refunds ? "暂无退款记录。" : "暂无收支记录。") : "";
                        // When more than one entry has the wanted Key, the last one stays
                        // selected.
                        for (int index = 0; index < list.Items.Count; index++) if (wanted != null && list.Items[index] is StatementEntry candidate && candidate.Key == wanted) list.SelectedIndex = index;
                        if (list.SelectedIndex < 0 && tabs.SelectedIndex == 0 && list.Items.Count != 0 && dialog.Height >= 520) list.SelectedIndex = 0;
                        display(null);
                    }
                    catch (Exception failure) { if (current()) label.Text = Failure(failure); }
                    finally { loadingRows = false; loaded = true; if (current()) { list.IsEnabled = refresh.IsEnabled = true; bank.IsEnabled = cancel.IsEnabled = true; wanted = null; display(null); } }
                };
                refresh.Click += async (_, _) => { try { await read(); } catch (Exception failure) { if (current()) label.Text = Failure(failure); } };
                bank.Click += async (_, _) =>
                {
                    if (!(list.SelectedItem is StatementEntry choice) || string.IsNullOrWhiteSpace(choice.Key)) return;
                    // The Key is split at its first ':'. For example, "refund:abc" gives kind
                    // "refund" and id "abc". The order id comes only from refund entries and is
                    // empty otherwise.
                    int split = choice.Key.IndexOf(':'); string kind = choice.Key.Substring(0, split), order = (choice as WalletRefund)?.OrderId ?? "", id = choice.Key.Substring(split + 1);
                    bank.IsEnabled = false; label.Text = "正在向支付宝核对…";
                    // A null result means the account changed, so the label keeps its progress
                    // text.
                    try { string result = await CheckBank(owner, order, id, kind); if (current() && result != null) label.Text = result; }
                    catch (Exception failure) { if (current()) label.Text = Failure(failure); }
                    finally { if (current()) { bank.IsEnabled = true; display(null); } }
                };
                cancel.Click += async (_, _) =>
                {
                    if (!(list.SelectedItem is StatementEntry choice) || string.IsNullOrWhiteSpace(choice.Key)) return;
                    if (!(choice is WalletRefund refund)) return;
                    // The message is shown after the reload, so the read's own label does not replace it.
                    if (WithdrawRefund(dialog, owner, refund, out bool attempted) != null) { await read(); if (current()) label.Text = "退款申请已撤回。"; }
                    else if (attempted) label.Text = "上次撤回申请结果待核对，请刷新退款记录。";
                };
                // The inner ListBoxes also raise this routed event, and the OriginalSource check
                // ignores them. Each tab registers its own handler, so switching tabs reloads both
                // lists.
                tabs.SelectionChanged += (sender, args) => { if (args.OriginalSource != tabs) return; loaded = false; _ = read(); };
                // Loads once when the dialog opens unless a tab switch already did, then applies
                // the same tall-dialog auto-selection as the refresh path.
                dialog.Loaded += async (_, _) => { if (!loaded) await read(); if (tabs.SelectedItem == tab && list.Items.Count != 0 && list.SelectedIndex < 0 && dialog.Height >= 520) { list.SelectedIndex = 0; } };
            }
            // Selects the ledger tab after both tabs are built. That change reaches the tab
            // handlers registered in the loop.
            tabs.SelectedIndex = 0; var close = ActionButton("返回账单", () => dialog.Close()); close.IsCancel = true; close.HorizontalAlignment = System.Windows.HorizontalAlignment.Right;
            body.Children.Add(close); dialog.ShowDialog();
        }
        /// <summary>
        /// Writes a token as compact JSON, keeping property order as stored, for hashing by
        /// SealWork. Strings are escaped by JsonConvert.ToString, except that U+0085, U+2028 and
        /// U+2029 are written as raw characters rather than as whatever escape that call produces.
        /// </summary>
        static string WorkCanonical(Newtonsoft.Json.Linq.JToken value)
        {
            if (value is Newtonsoft.Json.Linq.JObject source)
                return "{" + string.Join(",", source.Properties().Select(p => Newtonsoft.Json.JsonConvert.ToString(p.Name) + ":" + WorkCanonical(p.Value))) + "}";
            if (value is Newtonsoft.Json.Linq.JArray array) return "[" + string.Join(",", array.Children().Select(WorkCanonical)) + "]";
            // Numbers, booleans and null take Json.NET's own compact text.
            if (value.Type != Newtonsoft.Json.Linq.JTokenType.String) return value.ToString(Newtonsoft.Json.Formatting.None);
            var text = (string)value; var literal = new System.Text.StringBuilder("\""); var run = new System.Text.StringBuilder();
            foreach (var ch in text)
            {
                if (ch is '\u0085' or '\u2028' or '\u2029')
                {
                    // encoded includes surrounding quotes, and the Append overload copies only the
                    // inner characters. For example, "a" then U+2028 then "b" yields a, the raw
                    // separator, then b inside one pair of quotes.
                    string encoded = Newtonsoft.Json.JsonConvert.ToString(run.ToString()); literal.Append(encoded, 1, encoded.Length - 2); run.Clear();
                    literal.Append(ch); continue;
                }
                run.Append(ch);
            }
            string rest = Newtonsoft.Json.JsonConvert.ToString(run.ToString()); return literal.Append(rest, 1, rest.Length - 2).Append('"').ToString();
        }
        /// <summary>
        /// Hashes the canonical form of body as it stands before intentHash is written. It stores
        /// the SHA-256 as 64 lowercase hex characters and returns the same, now changed, object.
        /// The strict UTF-8 encoder throws on unpaired surrogates instead of replacing them.
        /// </summary>
        static Newtonsoft.Json.Linq.JObject SealWork(Newtonsoft.Json.Linq.JObject body)
        {
            using var hash = System.Security.Cryptography.SHA256.Create();
            body["intentHash"] = System.BitConverter.ToString(hash.ComputeHash(new System.Text.UTF8Encoding(false, true).GetBytes(WorkCanonical(body)))).Replace("-", "").ToLowerInvariant();
            return body;
        }
        /// <summary>
        /// Builds two sealed objects: a draft thread at revision 0 holding the goal and model, and
        /// a create request that names the same thread and record ids at revision 1. Files are
        /// sorted by id with ordinal comparison, so the same file set always hashes the same. The
        /// budget allows 2 model calls with web research and 1 without. Without web, tool steps are
        /// capped at 6, so a limit of 10 gives 6.
        /// </summary>
        static Newtonsoft.Json.Linq.JObject FreezeWork(string owner, string goal, Newtonsoft.Json.Linq.JObject project, Newtonsoft.Json.Linq.JObject model, Newtonsoft.Json.Linq.JObject limits, Newtonsoft.Json.Linq.JObject[] files, bool web)
        {
            string thread = Id(), work = Id(), modelId = (string)model["id"];
            var draft = SealWork(new Newtonsoft.Json.Linq.JObject { { "version", 1 }, { "expectedAccountId", owner }, { "id", thread }, { "revision", 0L }, { "record", new Newtonsoft.Json.Linq.JObject { { "id", work }, { "revision", 0L }, { "draft", goal }, { "modelId", modelId } } } });
            // Only five fields of each file are copied into the references, so other file
            // properties do not affect the hash.
            var refs = new Newtonsoft.Json.Linq.JArray(files.OrderBy(f => (string)f["id"], System.StringComparer.Ordinal).Select(f => new Newtonsoft.Json.Linq.JObject { { "id", f["id"] }, { "name", f["name"] }, { "size", f["size"] }, { "sha256", f["sha256"] }, { "createdAt", f["createdAt"] } }));
            var create = new Newtonsoft.Json.Linq.JObject { { "expectedAccountId", owner }, { "action", "create" }, { "mode", "model" }, { "projectId", project["id"] }, { "projectRevision", project["revision"] }, { "goal", goal }, { "modelId", modelId }, { "requestId", Id() }, { "allowModel", true } };
            if (web) create["webResearch"] = "auto";
            create["budget"] = new Newtonsoft.Json.Linq.JObject { { "modelCalls", web ? 2 : 1 }, { "toolSteps", web ? (int)limits["toolSteps"] : Math.Min(6, (int)limits["toolSteps"]) }, { "resultBytes", limits["resultBytes"] }, { "minutes", limits["minutes"] } };
            // fileIds lists the ids in the same sorted order as fileRefs.
            create["adaptive"] = false; create["fileIds"] = new Newtonsoft.Json.Linq.JArray(refs.Select(f => (string)f["id"]));
            create["fileRefs"] = refs; create["workRecord"] = new Newtonsoft.Json.Linq.JObject { { "id", work }, { "revision", 1L } }; create["workThread"] = new Newtonsoft.Json.Linq.JObject { { "id", thread }, { "revision", 1L } };
            return new Newtonsoft.Json.Linq.JObject { { "draft", draft }, { "append", SealWork(create) } };
        }
        /// <summary>
        /// Adds a label whose Target points at field, followed by the field itself, and sets the
        /// same text as the field's automation name.
        /// </summary>
        static void WorkField(System.Windows.Controls.StackPanel panel, string name, System.Windows.FrameworkElement field)
        {
            var label = new System.Windows.Controls.Label { Content = name, Padding = new System.Windows.Thickness(0, 8, 0, 3), Target = field }; panel.Children.Add(label);
            System.Windows.Automation.AutomationProperties.SetName(field, name); panel.Children.Add(field);
        }
    }
}

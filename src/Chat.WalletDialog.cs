/*
 * Places subscription orders and loads the wallet view. For a subscription, the order intent is
 * saved in Host.state before the create request is sent. The order is then accepted only after the
 * billing list is read back and the matching row agrees with the intent. The wallet dialog fetches
 * balance and orders, checks that the account and the totals agree, and then sets the visible
 * controls. The button handlers call back into Host, and most of them reload through the read
 * delegate.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using Newtonsoft.Json.Linq;

namespace PelnoFen {
    internal sealed partial class Chat {
        sealed partial class SubscriptionDialog {
            public async void ConfirmOrder() {
                if (!current() || busy) return;
                // When an intent is already saved, this call is a retry. It resends the stored
                // priceId, revision and key, ignoring the current list selection, so the server
                // sees the same idempotency key.
                var initial = intent == null;
                var intentChecked = false;
                var offer = list.SelectedItem as SubscriptionOffer;
                if (initial && (revision == null || offer == null || !payments || !offer.Ready)) return;
                busy = true; show();
                try {
                    JObject order;
                    try {
                        if (initial) {
                            // The intent is stored in Host.state and saved before the POST. If the
                            // request outcome is lost, the next attempt reuses the same key
                            // instead of creating a second order.
                            intent = new JObject { ["priceId"] = offer.PriceId, ["revision"] = revision, ["key"] = Id(), ["fen"] = offer.Fen };
                            Host.state["subscriptionCreate"] = intent;
                        }
                        Host.Save();
                        order = await Host.api.Json("POST", "/api/billing", new JObject {
                            ["action"] = "create", ["priceId"] = intent["priceId"],
                            ["expectedRevision"] = intent["revision"], ["idempotencyKey"] = intent["key"],
                            ["expectedAccountId"] = owner });
                        // Once the create call has returned, later failures keep the intent. This
                        // holds even for 400 or 409 errors, because the order may already exist.
                        intentChecked = true;
                        if (!current()) return;
                        // The id must be a hyphenated GUID in "D" format, for example 8-4-4-4-12
                        // hex digits.
                        if ((bool?)order["ok"] != true || !Guid.TryParseExact((string)order["id"], "D", out var id)) throw new InvalidDataException("订单编号尚未确认。");
                        var page = await Host.api.Json("GET", "/api/billing?expectedAccountId=" + Uri.EscapeDataString(owner));
                        if (!current()) return;
                        // SingleOrDefault throws if two rows share the id, and that exception is
                        // reported through the catch like any other failure.
                        var row = ((JArray)page["orders"]).SingleOrDefault(entry => (string)entry["id"] == id.ToString());
                        // The order row must match the owner, the price id and the CNY currency.
                        // Its amount must equal the fen value saved in the intent, so a 1990-fen
                        // offer needs price.amount 1990.
                        if ((string)page["accountId"] != owner || row == null || (string)row["accountId"] != owner ||
                            (string)row.SelectToken("price.id") != (string)intent["priceId"] || (string)row.SelectToken("price.currency") != "CNY" ||
                            WalletNumber(row.SelectToken("price.amount")) != (long)intent["fen"]) throw new InvalidDataException("尚未查回原订单。");
                        // The intent is removed only after the read-back succeeds. Until then, it
                        // stays saved for the next attempt.
                        Host.state.Remove("subscriptionCreate"); Host.Save(); resultId = id.ToString(); busy = false; dialog.Close();
                    } catch (Exception error) {
                        if (!current()) return;
                        // A 400 or 409 error on a first attempt, before the create call returned,
                        // discards the intent and the revision, so the next attempt starts from a
                        // fresh offer check.
                        if (initial && !intentChecked && error is Service.ResponseError server && (server.Status == 409 || server.Status == 400)) {
                            Host.state.Remove("subscriptionCreate"); intent = null; revision = null; Host.Save();
                        }
                        // The hint depends on whether an intent is still kept for a retry.
                        details.Text = Error(error) + (intent == null ? " 请重新核对套餐。" : " 请核对上次建单。");
                    }
                } finally {
                    // This also runs after the early returns taken when current() fails, so busy
                    // never stays set.
                    busy = false; show();
                }
            }
        }

        sealed partial class WalletDialog {
            public string owner;
            public Window dialog;
            public string[] methods;
            public bool verified;
            public bool refundsEnabled;
            public JObject limits;
            public Button collect;
            public Button verifyEmail;
            public TextBlock channelNote;
            public TextBlock balance;
            public TextBlock message;
            public ListBox orders;
            public TextBox detail;
            public Button original;
            public Button refund;
            public Button refresh;
            public Func<Task> read;
            public Button close;
            public Chat Host;

            public async Task LoadWalletAsync() {
        // The selected order id is captured before ItemsSource is cleared, so the same order can
        // be reselected after the reload.
        var selected = orders.SelectedItem == null ? null : ((WalletOrder)orders.SelectedItem).Id;
        refresh.IsEnabled = false; verifyEmail.Visibility = collect.Visibility = Visibility.Collapsed;
        channelNote.Text = ""; balance.Text = Host.PreviousCaption("wallet"); message.Text = ""; orders.ItemsSource = null; orders.Visibility = detail.Visibility = Visibility.Collapsed;
        try {
            var payload = await Host.api.Json("GET", "/api/payments/cash?expectedAccountId=" + Uri.EscapeDataString(owner));
            // If the dialog closed during the request, the UI is left untouched.
            if (!dialog.IsVisible) return;
            if (Host.api.Owner != owner || (string)payload["accountId"] != owner) throw new InvalidDataException("账号已变化，请重新打开账单。");
            var wallet = payload["wallet"] as JObject;
            var rows = payload["orders"] as JArray;
            // A response with more than 100 order rows is rejected as unconfirmed.
            if (wallet == null || (string)wallet["currency"] != "CNY" || rows == null || rows.Count > 100) throw new InvalidDataException("账单信息尚未确认。");
            var available = WalletNumber(wallet["availableMicros"]);
            // Available plus held must equal the balance. For example, 1,500,000 plus 500,000 must
            // give 2,000,000 micros. Converting to decimal avoids long overflow in the sum.
            if ((decimal)available + WalletNumber(wallet["heldMicros"]) != WalletNumber(wallet["balanceMicros"])) throw new InvalidDataException("账户余额尚未确认。");
            var data = rows.Select(row => new WalletOrder(row, owner)).ToList();
            // Every row is passed to ForgetClosedIntent, and the state is saved once if any intent
            // was dropped.
            bool forgotIntent = false; foreach (var row in data) if (Host.ForgetClosedIntent(row)) forgotIntent = true;
            if (forgotIntent) Host.Save();
            methods = DesktopChannels(payload); verified = payload.Value<bool>("emailVerified"); limits = payload["amountRange"] as JObject;
            refundsEnabled = payload.Value<bool?>("refundsEnabled") == true;
            // There are three states. With no channels, a note is shown. With channels but no
            // verified email, the verify button appears. When verified, the top-up button appears.
            channelNote.Text = methods.Length == 0 ? "此设备暂无可用的充值方式" : verified ? "" : "充值前请先验证账户邮箱。";
            verifyEmail.Visibility = methods.Length > 0 && !verified ? Visibility.Visible : Visibility.Collapsed;
            collect.Visibility = methods.Length > 0 && verified ? Visibility.Visible : Visibility.Collapsed;
            // Micros are divided by one million, so 2,500,000 becomes 2.5 yuan. The caption is
            // remembered to be shown while the next load runs.
            balance.Text = "可用余额 " + Yuan(available / 1000000m); Host.RememberCaption("wallet", balance.Text);
            message.Text = data.Count == 0 ? "暂无充值订单" : "最近充值订单";
            orders.ItemsSource = data;
            // The previously selected id is reselected if present, otherwise the first row.
            if (data.Count > 0) { orders.Visibility = Visibility.Visible; orders.SelectedItem = data.FirstOrDefault(row => row.Id == selected) ?? data[0]; }
        } catch (Exception error) {
            if (!dialog.IsVisible) return;
            balance.Text = "账单读取失败"; message.Text = Error(error);
        }
        finally { refresh.IsEnabled = true; }
            }

            public async void OnReloadClicked(object s, RoutedEventArgs e) {
        await read();
            }

            public async void OnVerifyEmailClicked(object s, RoutedEventArgs e) {
        if (!Host.VerifyAccountEmail(dialog, owner, EmailOrigin.Wallet)) return;
        // Focus moves to top-up only if the reload left the dialog open, the account verified and
        // the button shown.
        await read(); if (dialog.IsVisible && verified && collect.IsVisible) collect.Focus();
            }
            public void OnCloseClicked() {
        dialog.Close();
            }
            public void OnStatementClicked() {
        Host.WalletStatement(dialog, owner);
            }
            public void OnChooseTopUp() {
        Host.ChooseTopUp(dialog, owner, methods, limits);
            }

            public async void OnRefundClicked(object s, RoutedEventArgs e) {
        var row = orders.SelectedItem as WalletOrder; if (row == null || Host.api.Owner != owner) return;
        var result = Host.RequestOrderRefund(dialog, owner, row);
        // The refund result is shown only if the account did not change during the reload.
        await read(); if (result != null && dialog.IsVisible && Host.api.Owner == owner) message.Text = result;
            }
            public void OnReviewOrder() {
        var row = orders.SelectedItem as WalletOrder; if (row != null) Host.ReviewCashOrder(dialog, owner, row);
            }
            public void OnOrderSelectionChanged(object s, SelectionChangedEventArgs e) {
        var row = orders.SelectedItem as WalletOrder;
        // A saved intent under "refund-" plus the order id marks a refund request awaiting a
        // check.
        var pending = row != null && Host.CashIntents["refund-" + row.Id] is JObject;
        // The refund button applies only to paid orders. It is shown when a pending refund intent
        // exists, or when refunds are enabled and some amount remains refundable.
        refund.Visibility = row != null && row.Status == "paid" && (pending || refundsEnabled && row.RefundAvailable > 0) ? Visibility.Visible : Visibility.Collapsed;
        refund.Content = pending ? "核对原退款申请" : "申请原路退款";
        // The original-order button shows for orders that are not paid or closed, and for orders
        // where checkout started but that are not paid.
        original.Visibility = row != null && (!row.PaidOrClosed || row.CheckoutStarted && row.Status != "paid") ? Visibility.Visible : Visibility.Collapsed;
        detail.Text = row == null ? "" : row.Detail; AutomationProperties.SetHelpText(detail, row == null ? "" : "订单编号 " + row.Id); detail.Visibility = row == null ? Visibility.Collapsed : Visibility.Visible;
            }
        }
    }
}

/*
 * Event handlers for a subscription order dialog and an API key dialog. The order handlers read
 * the selected SubscriptionRow, post actions to /api/billing through Host.api.Json, and refresh
 * through load or queryOrder. After every await they check current(), so a dialog that has moved
 * on ignores late results. panel.IsEnabled doubles as a busy flag. ManageSubscription records the
 * order being paid in Host.state["subscriptionCheckout"], and ContinueSubscriptionCheckout later
 * queries that order. ApiKeyDialog clears the entered key when the vendor changes or the window
 * closes, and refuses to close while writing is set.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace PelnoFen
{
    sealed partial class Chat
    {
        private sealed partial class MembershipDialogState
        {
            async void QuerySelectedOrder()
            {
                // The as-cast gives null when nothing is selected, and the handler then does
                // nothing.
                var order = orders.SelectedItem as SubscriptionRow;
                if (order == null) return;
                await queryOrder(order.Id);
            }

            async void ContinueSubscriptionCheckout()
            {
                // Both flags must be set. Clearing them before the await stops a second trigger
                // from querying the same checkout again.
                if (!awaitingReturn || !leftForPayment || !current()) return;
                awaitingReturn = false;
                leftForPayment = false;
                await queryOrder((string)Host.state["subscriptionCheckout"]);
            }

            async void ApplySubscriptionOffer()
            {
                if (!current() || offers == null || !purchase.IsEnabled) return;
                // The purchase result is passed to load only if this dialog is still current after
                // the purchase flow.
                var result = Host.SubscriptionPurchase(dialog, owner, offers, payments);
                if (current()) await load(result);
            }

            async void ManageSubscription()
            {
                var order = orders.SelectedItem as SubscriptionRow;
                // Only a pending order that supports desktop checkout qualifies, and only while
                // payments are allowed and the panel is idle. An order already recorded as the
                // active checkout is refused.
                if (!current() || order == null || order.State != "pending" || !order.SupportsDesktopCheckout || !payments ||
                    !panel.IsEnabled || string.Equals((string)Host.state["subscriptionCheckout"], order.Id, StringComparison.Ordinal)) return;
                if (!string.IsNullOrEmpty(order.CheckoutChannel) && resumableOrder != order.Id) return;
                if (!emailVerified)
                {
                    // Without a verified email, the handler only runs verification and reloads the
                    // order. The user must start checkout again afterwards.
                    if (Host.VerifyAccountEmail(dialog, owner, EmailOrigin.Subscription) && current()) await load(order.Id);
                    return;
                }
                var blockedByChannel = false;
                var noPayment = false;
                resumableOrder = null;
                panel.IsEnabled = false;
                JObject pay = null;
                try
                {
                    Host.state["subscriptionCheckout"] = order.Id;
                    Host.Save();
                    var resumed = await Host.api.Json("POST", "/api/billing", new JObject { { "action", "checkout" }, { "id", order.Id }, { "expectedAccountId", owner } });
                    pay = resumed;
                    if (!current()) return;
                    var url = (string)pay["url"] ?? "";
                    var target = AlipayOrderTarget(url, order.Id, order.Fen, "page");
                    var account = await Host.api.Json("GET", "/api/account", null);
                    // The account is re-read after checkout. A changed login throws into the catch
                    // below, so no payment page opens for the wrong account.
                    if (!current() || (string)account.SelectToken("account.id") != owner) throw new IOException("登录账号已变化。");
                    awaitingReturn = true;
                    leftForPayment = false;
                    Host.openSubscriptionPayment(target);
                    status.Text = "已打开支付宝，回来后可核对这笔订单。";
                }
                catch (Exception e)
                {
                    var service = e as Service.ResponseError;
                    // A 409 checkout_channel_bound, or a 409/503 checkout_not_started, is handled
                    // by reloading the order instead of showing the raw error. For
                    // checkout_not_started, the saved checkout id is also dropped if it still
                    // names this order.
                    blockedByChannel = service != null && service.Status == 409 && service.Code == "checkout_channel_bound";
                    noPayment = service != null && (service.Status == 409 || service.Status == 503) && service.Code == "checkout_not_started";
                    if (current() && noPayment && string.Equals((string)Host.state["subscriptionCheckout"], order.Id, StringComparison.Ordinal))
                    {
                        Host.state.Remove("subscriptionCheckout");
                        Host.Save();
                    }
                    if (current() && !blockedByChannel && !noPayment) status.Text = Error(e) + " 请核对原订单的支付结果。";
                }
                finally
                {
                    if (current())
                    {
                        // Re-enabling happens in finally so the panel is not left disabled after
                        // an error. It runs only while the dialog is current.
                        panel.IsEnabled = true;
                        selection();
                    }
                }
                // The reload runs after finally, so load sees the panel enabled again.
                if (current() && (blockedByChannel || noPayment))
                {
                    await load(order.Id);
                    if (current() && noPayment) status.Text = "本次付款未发起。请在服务恢复后从原订单继续。";
                }
            }

            async void ReloadSelectedOrder()
            {
                var order = orders.SelectedItem as SubscriptionRow;
                // With no selection, the handler reloads the order the dialog was asked for.
                await load(order == null ? wanted : order.Id);
            }

            async void CancelOrRefundOrder()
            {
                var order = orders.SelectedItem as SubscriptionRow;
                if (order == null || !current() || !panel.IsEnabled) return;
                var pending = order.State == "pending";
                // Only two actions are allowed. A pending order can be cancelled. A paid order
                // with no existing request can get a refund request.
                if (!pending && (order.State != "paid" || order.HasRequest)) return;
                var text = reason.Text.Trim();
                if (!pending && text.Length == 0)
                {
                    status.Text = "请填写售后说明。";
                    reason.Focus();
                    return;
                }
                if (pending && MessageBox.Show(dialog, "确定取消尾号 " + order.Id.Substring(order.Id.Length - 6) + " 的未付款订阅订单？", "取消订单", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) != MessageBoxResult.Yes) return;
                panel.IsEnabled = false;
                string failure = null;
                try
                {
                    var body = new JObject { { "action", pending ? "cancel" : "refund-request" }, { "id", order.Id }, { "expectedAccountId", owner } };
                    if (!pending) body["reason"] = text;
                    await Host.api.Json("POST", "/api/billing", body);
                }
                catch (Exception e)
                {
                    // The error is kept rather than shown at once. The order is reloaded first,
                    // and the message depends on whether the action took effect anyway.
                    failure = Error(e);
                }
                if (!current()) return;
                await load(order.Id);
                if (current() && failure != null)
                {
                    var shown = orders.SelectedItem as SubscriptionRow;
                    // For example, if a cancel request times out but the reloaded row shows
                    // "cancelled", the success note is appended instead of the error.
                    if (shown != null && shown.Id == order.Id && (pending ? shown.State == "cancelled" : shown.HasRequest))
                        status.Text = status.Text + Environment.NewLine + (pending ? "已查回原单，订单已取消。" : "已查回原单，售后申请已登记。");
                    else
                        status.Text = status.Text + Environment.NewLine + failure + " 请刷新原订单后核对。";
                }
            }

            async void ApplyQueuedOrder()
            {
                if (queuedOrder == null || !current() || !panel.IsEnabled) return;
                // The paging state is reset so the queued order is looked up from the first page.
                // queuedOrder is cleared so it is applied only once.
                wanted = queuedOrder;
                before = "";
                nextBefore = null;
                returnRow = null;
                pagesBack.Clear();
                queuedOrder = null;
                await load(wanted);
            }

            async void LoadInitialOrder()
            {
                await load(initialOrder);
            }
        }

        private sealed partial class ApiKeyDialog
        {
            public string owner;
            public Window dialog;
            public ComboBox model;
            public PasswordBox key;
            public TextBlock status;
            public Button retry;
            public Button save;
            public Button cancel;
            public StackPanel fields;
            /// <summary>
            /// While true, OnClosing cancels any attempt to close the window.
            /// </summary>
            public bool writing;
            public string selectedVendor;
            public Func<Task> load;
            public Chat Host;

            public void CloseDialog()
            {
                dialog.Close();
            }

            public void OnModelChanged(object s, SelectionChangedEventArgs e)
            {
                var choice = model.SelectedItem as Choice;
                // The vendor comes from the selected Choice's model data. It is null when no
                // Choice is selected.
                string vendor = choice == null ? null : (string)choice.Model["vendor"];
                // The key is cleared only on a real vendor change. The first selection, when
                // selectedVendor is still null, keeps whatever was typed.
                if (selectedVendor != null && selectedVendor != vendor) key.Clear();
                selectedVendor = vendor;
            }

            public void OnWindowClosed(object s, EventArgs e)
            {
                // The password box is emptied on close so the entered key does not stay in the
                // control.
                key.Clear();
            }

            public void OnClosing(object s, CancelEventArgs e)
            {
                if (writing) e.Cancel = true;
            }
        }
    }
}

/*
 * Runs a cash top-up in two steps: an amount dialog checks the entered amount and creates a
 * server-side cash order, then a review window opens checkout, queries status and shows the
 * result. The create call reuses an idempotency key stored in Chat.CashIntents under a
 * gateway-and-amount key, so a retry returns the same order instead of a second one. While a
 * review window is shown, its order id is saved in state["openCashOrder"], and the window is
 * registered on Chat so CheckOpenCashOrder can reopen it later. Every reply is checked against the
 * current account and the expected order fields, and replies that arrive after a newer request or
 * an account switch are dropped.
 */
namespace PelnoFen;

using System;
using System.Linq;
using System.Threading.Tasks;

sealed partial class Chat
{
    private sealed partial class AppearanceDialog
    {
        /// <summary>
        /// Being async void, callers cannot await this, and any exception from read surfaces on the
        /// synchronization context rather than to the caller.
        /// </summary>
        internal async void ReadGate()
        {
            await read();
        }
    }
    private sealed class AppearanceOptionState
    {
        public AppearanceDialog Host;
        public System.Windows.Controls.RadioButton option;
        public void OnOptionChecked(object s, System.Windows.RoutedEventArgs e)
        {
            // Tag must hold a string, or the cast throws inside the Checked handler.
            Host.selected = (string)option.Tag;
        }
    }
    private sealed class AmountDialog
    {
        public System.Windows.Window window;
        public System.Windows.Controls.TextBox amount;
        /// <summary>
        /// minimum and maximum use the same unit that CashFen returns; they are divided by 100 only
        /// to show them in yuan.
        /// </summary>
        public long minimum;
        public long maximum;
        public bool custom;
        public long[] presets;
        public System.Windows.Controls.TextBlock hint;
        public System.Windows.Controls.WrapPanel choices;
        public string method;
        public System.Windows.Controls.TextBlock feedback;
        public System.Windows.Controls.Button next;
        public bool busy;
        public Action validate;
        public Chat OwnerChat;
        public System.Windows.Window parent;
        public string owner;
        /// <summary>
        /// Example: with minimum 100, maximum 50000, custom false and presets {1000, 5000}, text
        /// converting to 1000 enables next, while 2000 is in range but is refused because it is not
        /// a preset. While busy, next stays disabled even when the amount is valid.
        /// </summary>
        public void RefreshValidity()
        {
            long amountFen = Chat.CashFen(amount.Text);
            bool ok = amountFen >= minimum && amountFen <= maximum && (custom || presets.Contains(amountFen));
            next.IsEnabled = (busy ? false : ok);
            hint.Text = ok ? "" : (custom ? "请输入 " + Chat.Yuan(minimum / 100m) + " 至 " + Chat.Yuan(maximum / 100m) + " 之间的金额。" : "请选择快捷金额。");
        }
        public async void OnPayClicked(object s, System.Windows.RoutedEventArgs e)
        {
            long amountFen = Chat.CashFen(amount.Text);
            // Stops a second click while a request is running, ignores a zero amount, and ignores
            // clicks after the account has changed since the dialog opened.
            if (busy || amountFen == 0 || owner != OwnerChat.api.Owner)
            {
                return;
            }
            busy = true;
            next.IsEnabled = amount.IsEnabled = choices.IsEnabled = false;
            // For example, "alipay-1000". The same gateway and amount reuse the stored intent and
            // its idempotency key, so retrying after a failure cannot create a second order.
            string requestKey = method + "-" + amountFen.ToString(System.Globalization.CultureInfo.InvariantCulture);
            try
            {
                var intent = OwnerChat.CashIntents[requestKey] as Newtonsoft.Json.Linq.JObject;
                if (intent == null)
                {
                    intent = new Newtonsoft.Json.Linq.JObject { ["key"] = Chat.Id() };
                    OwnerChat.CashIntents[requestKey] = intent;
                }
                // The new key is saved before the POST, so it is still there if the request fails
                // or the process stops mid-call.
                OwnerChat.Save();
                var reply = await OwnerChat.api.Json("POST", "/api/payments/cash", new Newtonsoft.Json.Linq.JObject { ["action"] = "create", ["gateway"] = method, ["product"] = method == "alipay" ? "page" : "native", ["amountFen"] = amountFen, ["expectedAccountId"] = owner, ["idempotencyKey"] = (string)intent["key"] });
                var created = new WalletOrder(reply["order"], owner);
                // Rejects a reply for another account, amount, gateway or product, and a reply
                // whose order id differs from the one already recorded for this intent.
                if (owner != OwnerChat.api.Owner || created.Fen != amountFen || created.Gateway != method || created.Product != (method == "alipay" ? "page" : "native") || intent["order"] != null && (string)intent["order"] != created.Id)
                {
                    throw new System.IO.IOException("未能核对原订单，请刷新账单。");
                }
                intent["order"] = created.Id;
                // A finished order releases its intent, so the next request for the same amount
                // gets a fresh key.
                if (created.PaidOrClosed)
                {
                    OwnerChat.CashIntents.Remove(requestKey);
                }
                OwnerChat.Save();
                // busy is cleared before Close because OnClosing cancels the close while busy is
                // true.
                busy = false;
                window.Close();
                OwnerChat.ReviewCashOrder(parent, owner, created);
            }
            catch (System.Exception x)
            {
                // The intent stays stored, so pressing pay again resends the same idempotency key.
                feedback.Text = Chat.Error(x);
            }
            finally
            {
                busy = false;
                amount.IsEnabled = choices.IsEnabled = true;
                // Runs the validate delegate to re-enable next according to the current text.
                validate();
            }
        }
        public void OnLoaded(object s, System.Windows.RoutedEventArgs e)
        {
            amount.Focus();
            amount.SelectAll();
            validate();
        }
        public void OnClosing(object s, System.ComponentModel.CancelEventArgs e)
        {
            if (busy)
            {
                e.Cancel = true;
            }
        }
        public void OnAmountChanged(object s, System.Windows.Controls.TextChangedEventArgs e)
        {
            feedback.Text = "";
            validate();
        }
    }
    private sealed class PresetAmountHandler
    {
        public AmountDialog Dialog;
        public string display;
        public void ApplyDisplay()
        {
            // Setting Text raises TextChanged, so OnAmountChanged clears feedback and revalidates.
            Dialog.amount.Text = display;
        }
    }
    private sealed class GatewaySelector
    {
        public AmountDialog Dialog;
        public string GatewayId;
        public void OnGatewayClicked(object s, System.Windows.RoutedEventArgs e)
        {
            // Only records the gateway; it takes part in requestKey and the create request when
            // pay is pressed.
            Dialog.method = GatewayId;
        }
    }
    async Task<WalletOrder> ReadCashOrder(string owner, string id)
    {
        // OwnerVersion is captured before the await, so an account change during the request makes
        // the result invalid even if the owner string is unchanged.
        var version = api.OwnerVersion;
        var rep = await api.Json("GET", "/api/payments/cash?expectedAccountId=" + Uri.EscapeDataString(owner) + "&orderId=" + Uri.EscapeDataString(id), null);
        var order = new WalletOrder(rep["order"], owner);
        if (api.OwnerVersion != version || api.Owner != owner || (string)rep["accountId"] != owner || order.Id != id)
        {
            throw new System.IO.IOException("订单身份不符。");
        }
        return order;
    }
    internal async Task CheckOpenCashOrder(System.Windows.Window parent, System.Action<string> feedback)
    {
        var owner = api.Owner;
        var id = (string)state["openCashOrder"];
        // Only an order saved for the current profile, whose id passes WorkId, is re-read.
        if (string.IsNullOrEmpty(owner) || profile != owner || !WorkId(id))
        {
            return;
        }
        try
        {
            var order = await ReadCashOrder(owner, id);
            // These checks are repeated after the await because the account, the saved id or the
            // parent window may have changed meanwhile.
            if (owner != api.Owner || profile != owner || (string)state["openCashOrder"] != id || !parent.IsVisible)
            {
                return;
            }
            if (parent.IsEnabled)
            {
                ReviewCashOrder(parent, owner, order);
            }
        }
        catch (System.Exception)
        {
            // A failure is reported only if the context is still the same one the read started in.
            if (owner == api.Owner && profile == owner && (string)state["openCashOrder"] == id)
            {
                feedback("未能读取上次核对的充值订单，可在余额与账单中重试。");
            }
        }
    }
    private sealed partial class CashOrderReviewState
    {
        public System.Windows.Window window;
        public System.Windows.Controls.TextBlock info;
        public System.Windows.Controls.Image QrImage;
        public System.Windows.Controls.TextBlock message;
        public System.Windows.Controls.WrapPanel actions;
        public System.Windows.Controls.Button pay;
        public System.Windows.Controls.Button query;
        public bool busy;
        public bool leftOrderWindow;
        public bool attempted;
        public bool resumable;
        /// <summary>
        /// Each read and each run increments this; a reply whose captured revision no longer
        /// matches is discarded.
        /// </summary>
        public int stateRevision;
        public Action refresh;
        public Action<WalletOrder> accept;
        public bool reading;
        public Func<Task> readFresh;
        public Func<bool, Task> run;
        public System.Windows.Threading.DispatcherTimer expiry;
        public Chat Host;
        public string owner;
        public WalletOrder order;
        public void CloseWindow()
        {
            window.Close();
        }
        /// <summary>
        /// Pay shows only for a pending, unexpired, non-"app" order with no QR image, and only if
        /// checkout has not been attempted or is resumable; query hides once the status is paid or
        /// review.
        /// </summary>
        public void RefreshView()
        {
            var active = order.Status == "pending" && order.Expires > Chat.Now();
            pay.Visibility = active && (!attempted || resumable) && order.Product != "app" && QrImage.Source == null ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
            query.Visibility = order.Status == "paid" || order.Status == "review" ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;
            if (!active)
            {
                QrImage.Source = null;
                QrImage.Visibility = System.Windows.Visibility.Collapsed;
            }
            info.Text = order.Detail;
        }
        public void ApplyFreshOrder(WalletOrder fresh)
        {
            // Only the status may change; any change to the identity, amount, product, gateway or
            // expiry is refused.
            if (Host.api.Owner != owner || fresh.Id != order.Id || fresh.Fen != order.Fen || fresh.Product != order.Product || fresh.Gateway != order.Gateway || fresh.Expires != order.Expires)
            {
                throw new System.IO.IOException("订单信息已变化，请返回账单重新核对。");
            }
            order = fresh;
            // |= keeps attempted true once set, even if a later reply reports no checkout.
            attempted |= fresh.CheckoutStarted;
            if (Host.ForgetClosedIntent(order))
            {
                Host.Save();
            }
        }
        public void OnWindowLeft(object s, EventArgs e)
        {
            // Marks that the user left, so the next activation re-reads the order, for example
            // after paying in the browser.
            leftOrderWindow = true;
        }
        public async Task RefreshOrderAsync()
        {
            // Skips while a read or a checkout/query is running; incrementing the revision also
            // invalidates any reply still pending from an earlier call.
            if (reading || busy || Host.api.Owner != owner)
            {
                return;
            }
            reading = true;
            var readRevision = ++stateRevision;
            try
            {
                var fresh = await Host.ReadCashOrder(owner, order.Id);
                if (readRevision != stateRevision || !window.IsVisible || Host.api.Owner != owner)
                {
                    return;
                }
                accept(fresh);
                refresh();
                message.Text = order.Status == "paid" ? "充值已到账。" : order.PaidOrClosed ? "订单已结束。" : "账单已刷新。";
            }
            catch (System.Exception)
            {
                if (readRevision == stateRevision && window.IsVisible && Host.api.Owner == owner)
                {
                    message.Text = "未能刷新原订单，请核对到账状态。";
                }
            }
            finally
            {
                reading = false;
            }
        }
        public async void OnActivated(object s, EventArgs e)
        {
            if (!leftOrderWindow)
            {
                return;
            }
            leftOrderWindow = false;
            if (!order.PaidOrClosed)
            {
                // Only unfinished orders are re-read on return, since a finished order will not
                // change.
                await readFresh();
            }
        }
        public async Task RunAsync(bool open)
        {
            if (busy || Host.api.Owner != owner)
            {
                return;
            }
            busy = true;
            var requestRevision = ++stateRevision;
            try
            {
                // open selects "checkout", which starts payment and may return a url; false
                // selects "query", which only reads the current state.
                var reply = await Host.api.Json("POST", "/api/payments/sessions", new Newtonsoft.Json.Linq.JObject { ["action"] = open ? "checkout" : "query", ["accountId"] = owner, ["orderId"] = order.Id });
                var fresh = new WalletOrder(reply["order"], owner);
                if (requestRevision != stateRevision || !window.IsVisible || Host.api.Owner != owner || (string)reply["accountId"] != owner || fresh.Id != order.Id || fresh.Fen != order.Fen || fresh.Product != order.Product || fresh.Gateway != order.Gateway || fresh.Expires != order.Expires)
                {
                    message.Text = "支付状态已变化，请核对账单。";
                    return;
                }
                // Opening counts as attempted even when the reply does not mark checkout as
                // started, which hides the pay button unless the order is resumable.
                attempted |= fresh.CheckoutStarted || open;
                if (open)
                {
                    try
                    {
                        // A string from ShowCashTarget replaces the default message; an exception
                        // here only changes the message and does not stop the order from being
                        // accepted.
                        if (Host.ShowCashTarget(this, fresh, (string)reply["url"]) is string shown) message.Text = shown; else
                        message.Text = "支付页面已打开。返回后点“刷新状态”或等待自动确认。";
                    }
                    catch (System.Exception)
                    {
                        message.Text = "无法打开支付页面，请检查默认浏览器。";
                    }
                }
                accept(fresh);
                // Once the order is paid or closed, its stored create intent is removed and saved,
                // so the amount dialog will not reuse its key.
                if (Host.ForgetClosedIntent(order))
                {
                    Host.Save();
                }
                refresh();
                if (!open)
                {
                    // The message for an opened checkout was already set above, so only a query
                    // writes a status message here.
                    message.Text = order.Status == "paid" ? "充值已到账。" : order.PaidOrClosed ? "订单已结束。" : "账单已刷新。";
                }
            }
            catch (System.Exception)
            {
                if (requestRevision == stateRevision && window.IsVisible && Host.api.Owner == owner)
                {
                    message.Text = open ? "未能完成核对；如浏览器已打开，请完成付款后刷新状态。" : "未能读取原订单，请稍后重试。";
                }
            }
            finally
            {
                busy = false;
            }
        }
        public async void OnPayClicked(object s, System.Windows.RoutedEventArgs e)
        {
            await run(true);
        }
        public async void OnQueryClicked(object s, System.Windows.RoutedEventArgs e)
        {
            await run(false);
        }
        public void OnExpiryTick(object s, EventArgs e)
        {
            // The timer acts once: it stops itself, and refresh hides pay and the QR image because
            // the order has now expired.
            expiry.Stop();
            refresh();
            if (order.Status == "pending")
            {
                message.Text = "付款时限已过，请核对原订单状态。";
            }
        }
        public void OnPaymentWindowShown(object s, System.Windows.RoutedEventArgs e)
        {
            if (Host.profile != owner || Host.api.Owner != owner)
            {
                return;
            }
            // Registers this window on Chat and saves the order id, so CheckOpenCashOrder can
            // reopen this order after a restart.
            Host.activeCashWindow = window;
            Host.activeCashId = order.Id;
            Host.refreshOpenCash = readFresh;
            Host.state["openCashOrder"] = order.Id;
            Host.Save();
        }
        public void OnPaymentWindowClosed(object s, EventArgs e)
        {
            expiry.Stop();
            // Clears the registration only if it still points to this window, so a newer review
            // window keeps its entry.
            if (Host.activeCashWindow == window)
            {
                Host.activeCashWindow = null;
                Host.activeCashId = null;
                Host.refreshOpenCash = null;
            }
            if (Host.profile == owner && Host.api.Owner == owner && (string)Host.state["openCashOrder"] == order.Id)
            {
                Host.state.Remove("openCashOrder");
                Host.Save();
            }
        }
        public void OnClosing(object s, System.ComponentModel.CancelEventArgs e)
        {
            // Blocks closing while a checkout or query request is in flight; reads by
            // RefreshOrderAsync do not set busy.
            if (busy)
            {
                e.Cancel = true;
            }
        }
    }
}

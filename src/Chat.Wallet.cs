using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using Newtonsoft.Json.Linq;

namespace PelnoFen;

internal sealed partial class Chat
{
    long balanceGeneration;
    /// <summary>The open cash review (see HandleLaunch): its window, order id and re-read; null while none is open.</summary>
    Window activeCashWindow;
    string activeCashId;
    Func<Task> refreshOpenCash;
    readonly Dictionary<string, string> captions = new Dictionary<string, string>();

    /// <summary>The last caption of this kind ("member", "wallet") read for the signed-in account, shown while it reloads.</summary>
    void RememberCaption(string kind, string text) => captions[api.Owner + "/" + kind] = text;
    string PreviousCaption(string kind) => captions.TryGetValue(api.Owner + "/" + kind, out var text) ? text : "";

    /// <summary>Opens the checkout link of a pending order by CashTarget's rules: WeChat's code in the review, or (null) Alipay's page for the order this device's saved intent names. Otherwise the text to show.</summary>
    string ShowCashTarget(CashOrderReviewState review, WalletOrder order, string url)
    {
        if (order.Status != "pending") return order.Status == "paid" ? "充值已到账。" : order.PaidOrClosed ? "订单已结束。" : "账单已刷新。";
        bool wechat = order.Gateway == "wechat"; string target;
        try { target = CashTarget(order, new JObject { ["kind"] = wechat ? "qr" : "redirect", ["codeUrl"] = url, ["url"] = url, ["expiresAt"] = order.Expires }); if (!wechat && (string)(CashIntents["alipay-" + order.Fen.ToString(CultureInfo.InvariantCulture)] as JObject)?["order"] != order.Id) throw new IOException("订单状态已变化，请重新核对。"); }
        catch (IOException e) { return e.Message; }
        if (!wechat) { Process.Start(target); return null; }
        review.QrImage.Source = WorkQr(target); review.QrImage.Visibility = Visibility.Visible; return "请使用手机微信扫码付款；扫码并输入密码后，Yonder Works 会自动刷新到账结果。";
    }

    Task Refresh(long? revision) => Refresh();
    Task RefreshAccountActions() { UpdateRailBalance(); return Task.CompletedTask; }
    void MessageDialog(string title, string text, MessageBoxImage icon = MessageBoxImage.Information) => MessageBox.Show(Front, text, title, MessageBoxButton.OK, icon);
    /// <summary>Stores an intent under key and saves, while owner and current() hold; an intent of another allocation is replaced only with force. False: nothing stored.</summary>
    Task<bool> RememberIntent(string key, JObject intent, string owner, Func<bool> current, bool force = false)
    {
        if (!current() || profile != owner || !force && CashIntents[key] is JObject saved && (string)saved["allocationId"] != (string)intent["allocationId"]) return Task.FromResult(false);
        try { CashIntents[key] = intent; Save(); return Task.FromResult(true); }
        catch (Exception) { CashIntents.Remove(key); return Task.FromResult(false); }
    }
    /// <summary>The confirmed part of a refund intent, what SaveConfirmedActionIfCurrent records.</summary>
    static JObject RefundConfirmation(JObject intent) => new JObject { ["orderId"] = intent["orderId"], ["allocationId"] = intent["allocationId"], ["amountFen"] = intent["amountFen"], ["reason"] = intent["reason"] };
    /// <summary>The text of a refusal whose status says more than the server's error; null: use the error.</summary>
    static string RefusalText(long status, JObject response) => status == 401 || status == 403 ? "登录状态已变化，请重新登录后核对。" : status == 409 ? "状态已经变化，请刷新后核对。" : status == 429 ? "操作过于频繁，请稍后再试。" : null;
    /// <summary>The intent as refused by the server; kept with its allocation id, so a resubmission stays one request.</summary>
    static JObject DeclineConfirmation(JObject intent) => new JObject(intent) { ["declinedAt"] = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() };
    /// <summary>Drops the pending intent of a confirmed action (key kind-orderId) and saves while the dialog is current: null. Otherwise nothing is changed and the action's id is returned for the caller to report.</summary>
    Task<string> SaveConfirmedActionIfCurrent(string kind, string action, JObject seed, long revision, JObject extra, string owner, Func<bool> current)
    {
        if (!current() || profile != owner) return Task.FromResult("退款申请编号 " + (string)seed["allocationId"]);
        CashIntents.Remove(kind + "-" + (string)seed["orderId"]); Save();
        return Task.FromResult<string>(null);
    }
    static string RecordMessage(JObject page, long status) => Text(page["error"], "记录读取失败（" + status + "），请稍后刷新。");
    static StatementEntry RefundStatement(JToken row, string owner) => new WalletRefund(row, owner);
    /// <summary>The progress of refund (or payment review) id in a checked order, or null when the order is not in status or lists no such entry.</summary>
    static string RefundEvidence(JToken order, string id, string status, string kind)
    {
        JToken entry = (order?[kind == "payment-review" ? "reviews" : "refunds"] as JArray)?.FirstOrDefault(x => (string)x["id"] == id);
        return entry == null || (string)order["status"] != status ? null : "退款进度：" + SubscriptionProgress((string)entry["status"]) + (string.IsNullOrEmpty((string)entry["channelNotice"]) ? "" : "\n" + (string)entry["channelNotice"]);
    }

    private sealed partial class MembershipDialogState
    {
        sealed class OrderSelection
        {
            public MembershipDialogState Owner8; public SubscriptionRow row;
            /// <summary>True for a ready offer of the selected order's price.</summary>
            public bool IsReadyForPrice(JToken offer) => row != null && (string)offer.SelectToken("price.id") == row.PriceId && (bool?)offer.SelectToken("readiness.ready") == true;
        }
        sealed class BankCheckHandler
        {
            public OrderSelection Matcher; public MembershipDialogState Owner9; public string id, kind, order;
            public async void OnBankCheckClick(object s, RoutedEventArgs e) => await Owner9.checkBank(order, id, kind);
        }
    }

    /// <summary>The state of one statement tab (the locals of WalletStatement's loop); nothing creates it.</summary>
    private sealed partial class LedgerView
    {
        public sealed class StatementFlags { public bool refunds; }
        public sealed class StatementDialog { public Chat Host; public string owner; public Func<bool> current; public Window dialog; public TabControl tabs; }
        public StatementFlags Flags; public StatementDialog Statement;
        public ListBox list; public bool loadingRows, loaded; public Button refresh, cancel; public TextBlock label; public string wanted;
        public Action<StatementEntry> display; public Func<Task> read; public UIElement body; public TabItem tab;
        StatementEntry ToRefund(JToken row) => new WalletRefund(row, Statement.owner);
        bool MatchesWanted(StatementEntry entry) => entry.Key == wanted;
    }
}

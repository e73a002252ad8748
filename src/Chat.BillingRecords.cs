/*
 * Turns JSON rows from the server into display objects for subscriptions, plan offers, wallet
 * orders and refunds. The offer, order and refund constructors check their fields: CNY currency,
 * matching owner account, GUID ids, known gateways and statuses, and amount bounds. On any
 * mismatch they throw InvalidDataException with a message the user can read, so a caller gets
 * either a fully checked object or an exception. Amounts are kept as whole fen and shown as yuan
 * by dividing by 100m before Chat.Yuan formats them. WalletRefund extends StatementEntry and fills
 * in its list texts.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace PelnoFen {
    internal sealed partial class Chat {

        /// <summary>
        /// Plain holder with no validation of its own; whatever code fills it sets every field.
        /// </summary>
        private sealed class SubscriptionRow {
            internal string Id;
            internal string State;
            internal string Title;
            internal string Progress;
            internal string PriceId;
            internal string CheckoutChannel;
            internal long Fen;
            internal bool HasRequest;
            internal List<Tuple<string, string>> BankChecks = new List<Tuple<string, string>>();
            internal bool SupportsDesktopCheckout {
                // An empty or null channel counts as desktop-capable, and otherwise only "alipay"
                // does. For example, "wechat" returns false.
                get { return string.IsNullOrEmpty(CheckoutChannel) || CheckoutChannel == "alipay"; }
            }
            public string PlanLabel { get; set; }
            public string OrderLabel { get; set; }
            public override string ToString() { return Title; }
        }

        private sealed class SubscriptionOffer {
            internal string PriceId;
            internal string Name;
            internal string Reason;
            internal long Fen;
            internal long Days;
            internal bool Ready;
            /// <summary>
            /// The offer is rejected unless it has an id, a non-blank name, CNY currency, nonzero
            /// days and amount, and a JSON boolean at readiness.ready.
            /// </summary>
            internal SubscriptionOffer(JToken offer) {
                var price = offer["price"];
                PriceId = (string)price["id"];
                Name = (string)price["name"];
                Days = WalletNumber(price["days"]);
                Fen = WalletNumber(price["amount"]);
                if (string.IsNullOrEmpty(PriceId) || string.IsNullOrWhiteSpace(Name) ||
                    (string)price["currency"] != "CNY" || Days == 0 || Fen == 0 ||
                    offer.SelectToken("readiness.ready").Type != JTokenType.Boolean) {
                    throw new InvalidDataException("套餐价格或可用状态尚未确认。");
                }
                Ready = (bool)offer.SelectToken("readiness.ready");
                Reason = (string)offer.SelectToken("readiness.reason");
            }
            /// <summary>
            /// With Fen 1990 and Days 30, this shows the name, then Yuan(19.90m), then "/ 30 天".
            /// </summary>
            public override string ToString() { return Name + " · " + PelnoFen.Chat.Yuan(Fen / 100m) + " / " + Days + " 天"; }
        }

        private sealed class WalletOrder {
            internal readonly string Gateway, Product, Status;
            internal readonly bool CheckoutStarted, HasCheckoutState;
            internal readonly long Fen, Expires, RefundAvailable;
            public string Summary { get; private set; }
            public string Detail { get; private set; }
            public string Id { get; private set; }
            /// <summary>
            /// True for paid, expired and cancelled. The pending and review statuses return false.
            /// </summary>
            internal bool PaidOrClosed {
                get { return Status == "paid" || Status == "expired" || Status == "cancelled"; }
            }
            internal WalletOrder(JToken order, string owner) {
                Guid orderGuid;
                if ((string)order["accountId"] != owner || (string)order["currency"] != "CNY" ||
                    !Guid.TryParse((string)order["id"], out orderGuid)) { throw new InvalidDataException("订单信息尚未确认。"); }
                Id = orderGuid.ToString();
                Gateway = (string)order["gateway"];
                Product = (string)order["product"];
                Status = (string)order["status"];
                // A missing checkoutState leaves both flags false. A present value other than
                // "not_started" marks checkout as started, and HasCheckoutState tells "absent"
                // apart from "not_started".
                CheckoutStarted = order["checkoutState"] != null && (string)order["checkoutState"] != "not_started";
                HasCheckoutState = order["checkoutState"] != null;
                // Only these pairs pass: alipay with page, wap or app, and wechat with native or
                // app. Wechat with wap, for example, throws.
                if ((Gateway != "alipay" || (Product != "page" && Product != "wap" && Product != "app")) &&
                    (Gateway != "wechat" || (Product != "native" && Product != "app"))) {
                    throw new InvalidDataException("订单支付方式尚未确认。");
                }
                Expires = WalletNumber(order["expiresAt"]);
                string status;
                switch ((string)order["status"]) {
                    case "pending": status = "待付款"; break;
                    case "paid": status = "已到账"; break;
                    case "review": status = "待核对"; break;
                    case "cancelled": status = "已取消"; break;
                    case "expired": status = "已过期"; break;
                    default: throw new InvalidDataException("订单状态尚未确认。");
                }
                string gateway;
                switch ((string)order["gateway"]) {
                    case "alipay": gateway = "支付宝"; break;
                    case "wechat": gateway = "微信支付"; break;
                    default: throw new InvalidDataException("付款渠道尚未确认。");
                }
                // Fen is assigned before the range check. Valid amounts run from 1 to 100000000
                // fen, which is up to 1,000,000 yuan.
                var amount = Fen = WalletNumber(order["amountFen"]);
                if (amount < 1 || amount > 100000000) { throw new InvalidDataException("订单金额尚未确认。"); }
                DateTime created = DateTimeOffset.FromUnixTimeMilliseconds(WalletNumber(order["createdAt"])).LocalDateTime;
                // Id comes from Guid.ToString, which gives 36 characters, so the tail is the last
                // six hex digits.
                string tail = Id.Substring(Id.Length - 6);
                Summary = PelnoFen.Chat.Yuan(amount / 100m) + "  " + status + "  " + created.ToString("yyyy-MM-dd HH:mm") + "  尾号 " + tail;
                Detail = gateway + " · " + status + Environment.NewLine + "订单编号 " + Id;
                var refund = order["refund"] as Newtonsoft.Json.Linq.JObject;
                if (refund != null) {
                    long completed = WalletNumber(refund["completedFen"]), held = WalletNumber(refund["heldFen"]),
                        available = WalletNumber(refund["availableFen"]);
                    // The sum is taken in decimal so that three longs cannot overflow. For amount
                    // 5000, completed 2000 plus held 1000 plus available 2000 passes, but
                    // available 2001 throws.
                    if ((decimal)completed + held + available > amount) { throw new InvalidDataException("退款金额尚未确认。"); }
                    // RefundAvailable stays 0 for any status other than paid, even when the refund
                    // block is present.
                    if (Status == "paid") { RefundAvailable = available; }
                    if (Status == "paid") { Detail += Environment.NewLine + "已退 " + PelnoFen.Chat.Yuan(completed / 100m)
                        + " · 当前可退 " + PelnoFen.Chat.Yuan(available / 100m); }
                    // Held money is shown for any status, not only for paid orders.
                    if (held > 0) { Detail += Environment.NewLine + "退款处理中 " + PelnoFen.Chat.Yuan(held / 100m); }
                }
            }
            public override string ToString() { return Summary; }
        }

        /// <summary>
        /// Base list entry whose Key holds a prefixed id, such as "refund:&lt;guid&gt;", used for
        /// the short tail in the subtitle.
        /// </summary>
        private class StatementEntry {
            public string Description { get; set; }
            public string Amount { get; set; }
            public string When { get; set; }
            internal string Detail;
            internal string Key;
            public string ListSubtitle {
                get {
                    // Math.Max picks the later of two starts: just after the colon, or six
                    // characters from the end. For "refund:" plus a 36-character GUID, the starts
                    // are 7 and 37, so the last six characters are shown. With no colon the first
                    // start becomes 0.
                    return string.IsNullOrEmpty(Key) ? When
                        : When + "  ·  尾号 " + Key.Substring(Math.Max(Key.IndexOf(':') + 1, Key.Length - 6));
                }
            }
            public override string ToString() { return Description + "  " + Amount + "  " + When; }
        }

        private sealed class WalletRefund : StatementEntry {
            internal readonly bool CanCheckBank;
            internal readonly string Id, OrderId, State, Gateway, Reason;
            internal readonly long Fen;
            /// <summary>
            /// Rejects rows for another account, non-CNY currency, or a refund or order id that is
            /// not a GUID. After that, amount and gateway face the same bounds as orders.
            /// </summary>
            internal WalletRefund(JToken row, string owner) {
                Guid refundGuid, orderGuid;
                if ((string)row["accountId"] != owner || (string)row["currency"] != "CNY" ||
                    !Guid.TryParse((string)row["id"], out refundGuid) ||
                    !Guid.TryParse((string)row["orderId"], out orderGuid)) { throw new InvalidDataException("退款原单尚未确认。"); }
                long amount = WalletNumber(row["amountFen"]);
                string gateway = (string)row["gateway"];
                if (amount < 1 || amount > 100000000 || (gateway != "alipay" && gateway != "wechat")) {
                    throw new InvalidDataException("退款方式或金额尚未确认。");
                }
                string description;
                switch ((string)row["status"]) {
                    case "requested": description = "等待审核"; break;
                    case "unknown": description = "原渠道处理中"; break;
                    // bankPending is read as nullable, so an absent or false value shows
                    // "渠道已确认退款".
                    case "complete": description = ((bool?)row["bankPending"]) == true ? "银行卡处理中" : "渠道已确认退款"; break;
                    case "cancelled": description = (string)row["releaseReason"] == "channel-closed"
                            ? "渠道已关闭，预留余额已恢复" : "已撤回"; break;
                    default: throw new InvalidDataException("退款状态尚未确认。");
                }
                Description = description;
                Amount = PelnoFen.Chat.Yuan(amount / 100m);
                When = StatementTime(row["createdAt"]);
                Id = refundGuid.ToString();
                Key = "refund:" + Id;
                OrderId = orderGuid.ToString();
                State = (string)row["status"];
                Gateway = gateway;
                Fen = amount;
                Reason = (string)row["reason"];
                // Bank checking is offered only for completed Alipay refunds whose row sets
                // canCheckBank to true.
                CanCheckBank = State == "complete" && gateway == "alipay" && ((bool?)row["canCheckBank"]) == true;
                Detail = "原付款方式 · " + (gateway == "alipay" ? "支付宝" : "微信支付") + "\n原订单编号 " + orderGuid +
                    "\n退款编号 " + refundGuid + "\n" + (string)row["reason"];
                string notice = (string)row["channelNotice"];
                if (State == "complete" && gateway == "alipay" && !string.IsNullOrEmpty(notice)) {
                    // The channel notice is split onto separate lines at Chinese full stops and
                    // semicolons, then placed before the standard detail.
                    Detail = notice.Replace("。", "\n").Replace("；", "\n") + "\n\n" + Detail;
                }
            }
        }
    }
}

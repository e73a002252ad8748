/*
 * Turns subscription order JSON into display rows and maps server status codes to Chinese labels.
 * ReadSubscriptionRows checks that each order belongs to the expected account, has a GUID id and
 * is priced in CNY. It then links refund requests, refund operations and payment reviews to each
 * order by order id. These build the row's labels, bank-check list and progress text.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Speech.Synthesis;
using System.Timers;
using System.Web;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Automation.Provider;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input.StylusPlugIns;
using System.Windows.Markup;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Media.Media3D;
using System.Windows.Media.TextFormatting;
using System.Windows.Shell;
using System.Windows.Threading;
using PelnoFen;
using MarkdigTable = Markdig.Extensions.Tables.Table;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace PelnoFen;

sealed partial class Chat
{
    /// <summary>
    /// Case order matters. The two specific review outcomes are tested first, then any other
    /// outcome except "pending", including null, gets the general review label. Only "pending"
    /// reaches the last review case.
    /// </summary>
    static string SubscriptionStatus(string status, string reviewOutcome)
    {
        switch (status)
        {
            case "pending":
                return "待付款";
            case "paid":
                return "付款已确认";
            case "review" when reviewOutcome == "refund-confirmed":
                return "异常来款已确认退款";
            case "review" when reviewOutcome == "closed-no-funds":
                return "零金额来款已结案";
            case "review" when reviewOutcome != "pending":
                return "付款复核";
            case "review":
                return "付款待核对";
            case "cancelled":
                return "已取消";
            case "expired":
                return "已过期";
            default:
                return "状态待核对";
        }
    }

    /// <summary>
    /// Used for refund requests, refund operations and payment reviews. Any state not listed gets
    /// the same fallback label as an unknown order status.
    /// </summary>
    static string SubscriptionProgress(string state)
    {
        switch (state)
        {
            case "requested": case "proposed": return "等待审核";
            case "open": case "investigating": return "付款待核对";
            case "refund-approved": return "已批准退回，等待提交";
            case "closed-no-funds": return "已核实无款项";
            case "approved": return "已批准，等待退款处理";
            case "rejected": return "未通过审核";
            case "submitted": return "已提交渠道，等待回执";
            case "unknown": return "渠道结果待核对";
            case "complete": return "渠道已确认退款";
            case "failed": return "退款失败";
            case "cancelled": return "已取消";
            default: return "状态待核对";
        }
    }

    static SubscriptionRow[] ReadSubscriptionRows(string owner,
        JArray rows, JArray refunds, JArray operations, JArray reviews)
        => rows.Select(row =>
        {
            Guid id;
            // One invalid order makes the whole call throw, because the exception surfaces when
            // ToArray runs the Select. No partial array is returned.
            if ((string)row["accountId"] != owner ||
                !Guid.TryParseExact((string)row["id"], "D", out id) ||
                (string)row.SelectToken("price.currency") != "CNY")
                throw new InvalidDataException("订阅订单尚未确认。");
            var item = new SubscriptionRow
            {
                Id = id.ToString(),
                State = (string)row["status"],
                CheckoutChannel = (string)row["checkoutChannel"],
                PriceId = (string)row.SelectToken("price.id"),
                Fen = WalletNumber(row.SelectToken("price.amount"))
            };
            var requestsForOrder = refunds.Where(x =>
                (string)x["orderId"] == item.Id).ToArray();
            item.HasRequest = requestsForOrder.Length > 0;
            // Only operations and reviews with canCheckBank equal to 1 get a bank-check entry,
            // tagged "refund" or "payment-review". Their ids are parsed as GUIDs, so a malformed
            // id throws.
            foreach (var bank in operations.Where(x =>
                (string)x["orderId"] == item.Id &&
                (int?)x["canCheckBank"] == 1))
                item.BankChecks.Add(Tuple.Create(new Guid((string)bank["id"])
                    .ToString(), "refund"));
            foreach (var bank in reviews.Where(x =>
                (string)x["orderId"] == item.Id &&
                (int?)x["canCheckBank"] == 1))
                item.BankChecks.Add(Tuple.Create(new Guid((string)bank["id"])
                    .ToString(), "payment-review"));
            item.PlanLabel = (string)row.SelectToken("price.name");
            // The price is in fen and divided by 100 for the yuan text, so 2990 becomes 29.90. The
            // label ends with the id's last six characters.
            item.OrderLabel = Yuan(WalletNumber(row.SelectToken("price.amount"))
                / 100m) + " · " + SubscriptionStatus(item.State,
                (string)row["reviewOutcome"]) + " · " +
                StatementTime(row["createdAt"]) + " · 尾号 " +
                item.Id.Substring(item.Id.Length - 6);
            item.Title = item.PlanLabel + " · " + item.OrderLabel;
            // Progress lists one line per refund request, then per refund operation, then per
            // payment review, joined by newlines. It is empty when nothing is linked. Requests
            // show "approved" as passed rather than with the general label. Operations and reviews
            // prefer the channel's own notice over the mapped status.
            item.Progress = string.Join(Environment.NewLine, requestsForOrder.Select(x =>
                "售后审核：" +
                (((string)x["status"]) == "approved" ? "已通过" :
                    SubscriptionProgress((string)x["status"])) +
                (string.IsNullOrWhiteSpace((string)x["reviewReason"]) ? "" :
                    " · " + (string)x["reviewReason"]))
                .Concat(operations.Where(x =>
                    (string)x["orderId"] == item.Id).Select(x =>
                    "退款：" + ((string)x["channelNotice"] ??
                    SubscriptionProgress((string)x["status"]))))
                .Concat(reviews.Where(x => (string)x["orderId"] == item.Id)
                    .Select(x => "付款复核：" +
                    ((string)x["channelNotice"] ??
                        SubscriptionProgress((string)x["status"]))))
                .ToArray());
            return item;
        }).ToArray();

    void OpenMembership() => OpenMembershipPage(null);
}

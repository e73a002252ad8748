/*
 * Renders membership-credit charges for the charges dialog. MemberChargeLine turns one charge into
 * its amount text. AddMemberCharges adds two lines for each platform-funded charge and returns how
 * many charges it listed.
 */
using System;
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
    /// Amounts are in millionths of a yuan, so chargedMicros of 1500000 reaches Yuan as 1.5.
    /// </summary>
    static string MemberChargeLine(JToken row)
    {
        var status = (string)row["status"];
        if (status == "settled")
            return "已结算  " + Yuan(WalletNumber(row["chargedMicros"]) / 1000000m);
        // A reserved or unknown charge shows its reserved amount only when chargedMicros is
        // present and explicitly JSON null. If the key is missing or holds a number, the line
        // falls through to the amount-pending text.
        if ((status == "reserved" || status == "unknown") &&
            row["chargedMicros"] != null &&
            row["chargedMicros"].Type == JTokenType.Null)
        {
            return (status == "reserved" ? "结算中" : "待核对") +
                " · 暂占 " + Yuan(WalletNumber(row["reservedMicros"]) /
                    1000000m);
        }
        return "金额待核对";
    }

    /// <summary>
    /// Rows whose funding is not "platform" are skipped, and the caller subtracts the returned
    /// count from the total to report them. When nothing is added, a placeholder line appears but
    /// the return value stays 0.
    /// </summary>
    int AddMemberCharges(StackPanel entries, JArray charges)
    {
        int added = 0;
        foreach (var row in charges.Where(c =>
            (string)c["funding"] == "platform"))
        {
            entries.Children.Add(new TextBlock
            {
                Text = (string)row["modelId"] + " · " + MemberChargeLine(row),
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(8, 6, 8, 0)
            });
            var detail = new TextBlock
            {
                Text = StatementTime(row["createdAt"]) + " · 调用编号 " +
                    (string)row["requestId"],
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(8, 2, 8, 6)
            };
            // A resource reference lets the muted colour follow theme changes.
            detail.SetResourceReference(TextBlock.ForegroundProperty,
                "MutedBrush");
            entries.Children.Add(detail);
            ++added;
        }
        if (added == 0)
        {
            entries.Children.Add(new TextBlock
            {
                Text = "最近的模型调用中暂无会员额度消费。",
                TextWrapping = TextWrapping.Wrap
            });
        }
        return added;
    }
}

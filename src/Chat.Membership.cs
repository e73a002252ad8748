/*
 * Shows a dialog of recent charges paid from membership credit, either for the account in general
 * or for one answer when a request id is given. load fetches up to 30 charges and passes them to
 * AddMemberCharges, which lists only platform-funded rows; the status then reports how many other
 * rows came back. Results are dropped if the owner or its version changes, or this chat stops
 * being active, before a response arrives.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Speech.Synthesis;
using System.Threading.Tasks;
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
    /// Passing null turns off the request-id filter and uses the general title.
    /// </summary>
    void OpenRecentModelCharges() => OpenRecentModelCharges(null);

    void OpenRecentModelCharges(string requestId)
    {
        var owner = api.Owner;
        if (string.IsNullOrEmpty(owner))
            return;
        var epoch = api.OwnerVersion;
        var panel = new StackPanel { Margin = new Thickness(20) };
        var dialog = Dialog(requestId == null ? "近期会员额度消耗" :
            "这笔回答的消费", panel, 450);
        var entries = new StackPanel();
        var status = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 6, 0, 6)
        };
        var refresh = ActionButton("刷新", () => { });
        var close = ActionButton("返回聊天", dialog.Close);
        // IsCancel lets Escape close the dialog through this button.
        close.IsCancel = true;
        var actions = new WrapPanel();
        actions.Children.Add(close);
        actions.Children.Add(refresh);
        panel.Children.Add(actions);
        panel.Children.Add(status);
        panel.Children.Add(entries);
        Func<bool> current = () => object.ReferenceEquals(Active, this)
            && api.Owner == owner && api.OwnerVersion == epoch;
        Func<Task> load = null;
        load = async () =>
        {
            // Refresh stays disabled until finally re-enables it, which stops two loads from
            // running at once. If the account changed in the meantime, it stays disabled.
            refresh.IsEnabled = false;
            Chat.SetBusy(dialog, "正在读取");
            Announce("已开始读取");
            status.Text = "读取中";
            entries.Children.Clear();
            try
            {
                var endpoint = "/api/account/charges?expectedAccountId=" +
                    Uri.EscapeDataString(owner) + "&limit=30";
                if (requestId != null)
                {
                    // The request id is escaped so characters such as "&" cannot add query
                    // parameters.
                    endpoint += "&requestId=" +
                        Uri.EscapeDataString(requestId);
                }
                var document = await api.ChargesJsonAsync(endpoint);
                if (!current())
                    return;
                var charges = (JArray)(document["charges"] ?? new JArray());
                var platform = AddMemberCharges(entries, charges);
                // Rows not funded by the platform are counted but not listed. For example, 12
                // charges with 9 platform rows give deviceCount 3.
                var deviceCount = charges.Count - platform;
                status.Text = platform == 0 ? "最近暂无会员额度消费"
                    : "最近 " + platform + " 笔会员额度消费";
                // The announcement runs before the note about other records is appended, so screen
                // readers hear only the platform count.
                if (current())
                    Announce(status.Text);
                // The note is added whenever receivedCursor is set, even when deviceCount is zero,
                // and the flag is reset here.
                if (receivedCursor || deviceCount > 0)
                {
                    receivedCursor = false;
                    status.Text += "，另有 " + deviceCount +
                        " 笔这部设备可信的记录";
                }
            }
            catch (Exception error)
            {
                if (current())
                {
                    entries.Children.Clear();
                    status.Text = Failure(error);
                    Announce(status.Text);
                }
            }
            finally
            {
                if (current())
                {
                    refresh.IsEnabled = true;
                    Chat.ClearBusy(dialog);
                }
            }
        };
        refresh.Click += async (_, _) => await load();
        // The first load waits for ContentRendered so the busy state is drawn on a visible window.
        dialog.ContentRendered += async (_, _) => await load();
        dialog.ShowDialog();
    }
}

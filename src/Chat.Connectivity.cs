/*
 * Shows a modal dialog of the signed-in account's login sessions. This computer's session is
 * summarized at the top, the other sessions fill a list that can be paged, and a selected session
 * can be disconnected after a warning prompt. The local closures share state: busy gates the
 * buttons, cursor holds the next page position, and current is the session marked as this
 * computer's. After every await, each handler checks live(). If the account changed or this chat
 * is no longer active, the response is dropped and the busy overlay is left alone.
 */
using System;
using System.Linq;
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
using QRCoder;

namespace PelnoFen;

sealed partial class Chat
{
    void OpenLoginSessions()
    {
        // Owner and version are captured once. live() compares against them later, so after a
        // sign-out or account switch all later responses are ignored.
        var owner = api.Owner;
        var epoch = api.OwnerVersion;
        if (string.IsNullOrEmpty(owner))
            return;
        // Every request below appends more parameters with "&", so this string must keep its query
        // already open.
        var endpoint = "/api/account/sessions?expectedAccountId=" +
            Uri.EscapeDataString(owner);
        var panel = new StackPanel { Margin = new Thickness(20) };
        var dialog = Dialog("登录与设备", panel, 510);
        dialog.Width = Math.Min(600d, SystemParameters.WorkArea.Width);
        var currentInfo = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 4, 0, 20)
        };
        var rows = new ListBox
        {
            MaxHeight = 175
        };
        AutomationProperties.SetName(rows, "登录连接");
        var status = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 6, 0, 4)
        };
        AutomationProperties.SetLiveSetting(status, AutomationLiveSetting.Polite);
        var actions = new WrapPanel();
        // These buttons start with empty actions because their real handlers need closures defined
        // further down; they are attached with Click later.
        var refresh = ActionButton("刷新", () => { });
        var next = ActionButton("显示更多连接", () => { });
        var disconnect = ActionButton("断开所选连接", () => { });
        var back = ActionButton("返回", dialog.Close);
        foreach (var button in new[] { refresh, next, disconnect, back })
            actions.Children.Add(button);
        var accountActions = new WrapPanel();
        accountActions.Children.Add(ActionButton("账户邮箱",
            () => VerifyAccountEmail(dialog, owner, EmailOrigin.Settings)));
        accountActions.Children.Add(ActionButton("修改密码",
            () => ChangePassword(dialog, owner, epoch)));
        panel.Children.Add(new TextBlock
        {
            Text = "此电脑的登录",
            FontSize = 21,
            FontWeight = FontWeights.SemiBold
        });
        panel.Children.Add(currentInfo);
        panel.Children.Add(new TextBlock
        {
            Text = "其他登录",
            FontSize = 16,
            FontWeight = FontWeights.SemiBold,
            Margin = new Thickness(0, 0, 0, 6)
        });
        panel.Children.Add(rows);
        panel.Children.Add(status);
        panel.Children.Add(actions);
        panel.Children.Add(new TextBlock
        {
            Text = "账户安全",
            FontSize = 16,
            FontWeight = FontWeights.SemiBold,
            Margin = new Thickness(0, 16, 0, 6)
        });
        panel.Children.Add(accountActions);
        // busy is set before each request and cleared in finally. While it is true, refresh and
        // disconnect are disabled and next is hidden, so repeated clicks cannot start overlapping
        // requests.
        var busy = false;
        long? cursor = null;
        Func<bool> live = () => object.ReferenceEquals(Active, this)
            && api.Owner == owner && api.OwnerVersion == epoch;
        Action buttons = () =>
        {
            refresh.IsEnabled = !busy;
            next.Visibility = busy || !cursor.HasValue
                ? Visibility.Collapsed : Visibility.Visible;
            disconnect.IsEnabled = !busy && rows.SelectedIndex >= 0;
        };
        JObject current = null;
        Func<long, Task> read = null;
        // read reloads from scratch: it clears current, the list and the cursor, then asks for the
        // first limit sessions. It is declared null first so the disconnect handler can call it.
        read = async limit =>
        {
            current = null;
            currentInfo.Text = string.Empty;
            rows.Items.Clear();
            cursor = null;
            busy = true;
            buttons();
            Chat.SetBusy(dialog, "正在读取");
            Announce("已开始读取");
            try
            {
                var document = await api
                    .ActivityJsonAsync(endpoint + "&limit=" + limit);
                if (!live())
                    return;
                // A missing "sessions" value counts as empty. A value that is present but not an
                // array makes the cast throw, which lands in the catch.
                var sessions = (JArray)(document["sessions"] ?? new JArray());
                current = sessions.OfType<JObject>()
                    .FirstOrDefault(x => (string)x["is_current"] == "true");
                // Only a current session whose status is "active" is summarized. Otherwise,
                // including when no session is marked current, the text asks the user to sign in
                // again.
                if ((string)current?["status"] == "active")
                {
                    currentInfo.Text = LoginLocation(current)
                        + Environment.NewLine
                        + "设备名：" + CurrentDeviceName()
                        + Environment.NewLine
                        + "本机签名 · 可读取更新 · 30 天不常用连接到期";
                }
                else
                {
                    currentInfo.Text = "当前应用身份已不在有效登录记录中。"
                        + "请重新登录；服务端将拒绝依赖此身份的操作。";
                }
                // returned counts every non-current session, even past limit, because the
                // increment runs before the comparison, but only the first limit rows are added.
                // With limit 5 and 7 other sessions, 5 rows appear, returned ends at 7, and the
                // status reads "已显示前 5 条连接".
                var returned = 0;
                foreach (var item in sessions)
                {
                    if (!object.ReferenceEquals(item, current)
                        && returned++ < limit)
                    {
                        rows.Items.Add(LoginSummary((JObject)item));
                    }
                }
                var newCursor = ParseCursor(document["nextCursor"]);
                // A new cursor is kept only if it moves strictly lower or either value is missing,
                // and only while receivedCursor is set; that flag is cleared after each page.
                // Because read reset cursor to null above, the comparison only takes effect in the
                // next-page handler.
                var advanced = !cursor.HasValue || !newCursor.HasValue
                    || newCursor.Value < cursor.Value;
                cursor = receivedCursor && advanced ? newCursor : null;
                // Selecting the first row lets disconnect be used without an extra click. -1
                // leaves it disabled.
                rows.SelectedIndex = rows.Items.Count == 0 ? -1 : 0;
                status.Text = (string)current?["status"] == "active"
                    ? (rows.Items.Count == 0 ? "未发现其他登录"
                        : (returned >= limit || receivedCursor
                            ? "已显示前 " + rows.Items.Count + " 条连接"
                            : "已显示全部 " + rows.Items.Count + " 条连接"))
                    : "请重新登录。";
                Announce(status.Text);
                receivedCursor = false;
            }
            catch (Exception failure)
            {
                if (live())
                {
                    // On failure the cursor is dropped, which hides the next-page button, and the
                    // error text is both shown and announced.
                    currentInfo.Text = "请重新登录详情读取失败。";
                    cursor = null;
                    status.Text = Chat.Failure(failure);
                    Announce(status.Text);
                }
            }
            finally
            {
                if (live())
                {
                    busy = false;
                    Chat.ClearBusy(dialog);
                    buttons();
                }
            }
        };
        refresh.Click += async (_, _) => { if (!busy) await read(5); };
        next.Click += async (_, _) =>
        {
            if (busy || !cursor.HasValue)
                return;
            // The cursor is written as decimal digits. Later pages ask for up to 30 rows and
            // append them to the list instead of clearing it.
            var pageEndpoint = endpoint + "&cursor=" + cursor.Value.ToString("D")
                + "&limit=30";
            busy = true;
            buttons();
            Chat.SetBusy(dialog, "正在读取");
            Announce("已开始读取");
            try
            {
                var document = await api.ActivityJsonAsync(pageEndpoint);
                if (!live())
                    return;
                var sessions = (JArray)(document["sessions"] ?? new JArray());
                var returned = 0;
                foreach (var item in sessions)
                    if (!object.ReferenceEquals(item, current)
                        && returned++ < 30)
                    {
                        rows.Items.Add(LoginSummary((JObject)item));
                    }
                var newCursor = ParseCursor(document["nextCursor"]);
                var advanced = !cursor.HasValue || !newCursor.HasValue
                    || newCursor.Value < cursor.Value;
                cursor = receivedCursor && advanced ? newCursor : null;
                rows.SelectedIndex = 0;
                status.Text = "已显示前 " + rows.Items.Count + " 条连接";
                Announce(status.Text);
                receivedCursor = false;
            }
            catch (Exception failure)
            {
                if (!live())
                    return;
                cursor = null;
                status.Text = Chat.Failure(failure);
                Announce(status.Text);
            }
            finally
            {
                if (live())
                {
                    busy = false;
                    Chat.ClearBusy(dialog);
                    buttons();
                }
            }
        };
        disconnect.Click += async (_, _) =>
        {
            if (rows.SelectedItem is not JObject session)
                return;
            var message = DisconnectSummary(session);
            // Cancelling the warning returns focus to the list and sends nothing.
            if (!WarningPrompt.Self.Ask(this, "断开这条登录连接",
                message))
            {
                rows.Focus();
                return;
            }
            busy = true;
            buttons();
            Chat.SetBusy(dialog, "正在断开");
            Announce("已开始断开");
            try
            {
                // The id is parsed as a GUID and rewritten in canonical form before it is
                // concatenated into the JSON body, so only hex digits and hyphens reach the
                // string. An id that fails to parse throws and is reported by the catch.
                var id = new Guid(Text(session["id"], "无效")).ToString();
                await api.AccountPostAsync("/api/account/sessions/disconnect",
                    "{\"sessionId\":\"" + id + "\"}");
                if (!live())
                    return;
                // Once the disconnect succeeds, the list reloads from the first page so the
                // removed session disappears. read sets and clears busy itself, and this handler's
                // finally clears it again.
                receivedCursor = false;
                await read(5);
                if (!live())
                    return;
                status.Text = "已断开这条登录连接";
                Announce(status.Text);
                // Focus goes to the list if it is still shown, otherwise to the disconnect button,
                // so keyboard focus is not lost.
                if (rows.IsVisible)
                    rows.Focus();
                else
                    disconnect.Focus();
            }
            catch (Exception failure)
            {
                if (live())
                {
                    status.Text = Chat.Failure(failure);
                    Announce(status.Text);
                }
            }
            finally
            {
                if (live())
                {
                    busy = false;
                    Chat.ClearBusy(dialog);
                    buttons();
                }
            }
        };
        rows.SelectionChanged += (_, _) => buttons();
        buttons();
        // The first read waits until the dialog has loaded, so the busy state and focus apply to a
        // shown window.
        dialog.Loaded += async (_, _) =>
        {
            refresh.Focus();
            await read(5);
        };
        dialog.ShowDialog();
    }
}

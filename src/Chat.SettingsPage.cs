/*
 * Holds the view-model types for settings lists: device logins, model choices, conversation rows
 * and work items. It also holds the DesktopPage methods for the account hub. DesktopAccount builds
 * its grouped rows at once, then fills the membership and wallet subtitles from two AccountSummary
 * calls that run together. SaveAccount posts changes to /api/account/hub tagged with the page's
 * owner and reloads on success. Both async methods check Current, and SaveAccount also checks
 * generation after awaiting, so results are not applied to a page the user has left.
 */
using Newtonsoft.Json.Linq;
using System;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;

namespace PelnoFen {
    internal sealed partial class Chat {

        private sealed class DeviceLogin {
            internal readonly string Id;
            internal readonly long Index;
            internal readonly bool Current;
            private readonly DateTime expires;
            /// <summary>
            /// Id is checked to be exactly 64 characters, so the first eight always exist for the
            /// label.
            /// </summary>
            internal string Label { get { return Id.Substring(0, 8).ToUpperInvariant(); } }
            internal string Expiry { get { return expires.ToString("g"); } }
            internal DeviceLogin(JToken row) {
                Id = (string)row["id"];
                Index = (long)row["index"];
                Current = (bool)row["current"];
                expires = DateTimeOffset.FromUnixTimeMilliseconds((long)row["expiresAt"]).LocalDateTime;
                // A login is rejected unless its id is exactly 64 characters and its index is
                // positive.
                if (Id == null || Id.Length != 64 || Index <= 0) { throw new InvalidDataException("登录记录无效，请刷新。"); }
            }
            public override string ToString() { return "连接 " + Label + "  ·  " + Expiry + " 到期"; }
        }

        private class Choice {
            public JObject Model;
            public bool Favorite { get; set; }
            public string Label { get; set; }
            /// <summary>
            /// Returns an empty string rather than null when no model is attached.
            /// </summary>
            public string Id { get { return Model == null ? "" : (string)Model["id"]; } }
            public override string ToString() { return Label; }
        }
        private class Row {
            public string Title { get; set; }
            public string Snippet { get; set; }
            public string Period { get; set; }
            public string Message;
            public JObject Thread;
            public override string ToString() { return Title; }
        }

        private sealed partial class DesktopPage {
            internal async void DesktopAccount() {
                Reset();
                // An empty owner means no one is signed in, so only the sign-in row is shown.
                if (owner == "") {
                    Row("登录账号", "登录后管理模型连接、会员和账单。", delegate { OpenAfterSignIn(); });
                    return;
                }
                Group("使用偏好");
                Row("外观", "主题随账户同步", delegate { chat.ChooseAppearance(); });
                Row("模型连接", "添加或核对个人模型服务", delegate { chat.ConfigureModel(); });
                Group("会员与用量");
                var membershipButton = PelnoFen.Chat.DeskRow("会员与订阅订单", "查看会员权益和订单", delegate { chat.OpenMembership(); });
                body.Children.Add(membershipButton);
                var walletButton = PelnoFen.Chat.DeskRow("余额与账单", "查看余额和收支明细", delegate { chat.OpenWallet(); });
                body.Children.Add(walletButton);
                Group("账户与数据");
                Row("资料来源", "管理本机常用目录和文件导入", delegate { Sources(); });
                Row("登录与设备", "查看登录会话及设备", delegate { chat.OpenLoginSessions(); });
                Row("导出账户数据", "保存账户资料副本", delegate { chat.OpenAccountExport(); });
                // Both summaries run at once. The first result, with true, goes to membership and
                // the second, with false, goes to wallet.
                var snapshot = await Task.WhenAll(
                    chat.AccountSummary(owner, true),
                    chat.AccountSummary(owner, false));
                if (!Current) { return; }
                foreach (var entry in new[] {
                    new { button = membershipButton, detail = snapshot[0] },
                    new { button = walletButton, detail = snapshot[1] }
                }) {
                    ((TextBlock)((StackPanel)entry.button.Tag).Children[1]).Text = entry.detail;
                    AutomationProperties.SetHelpText(entry.button, entry.detail);
                }
            }

            internal async void SaveAccount(JObject request) {
                // A disabled body means a save is already running, so a second save is ignored.
                if (!Current || !body.IsEnabled) { return; }
                int expected = generation;
                // Tags the request with the account this page was built for.
                request["expectedAccountId"] = owner;
                body.IsEnabled = commands.IsEnabled = false;
                status.Text = "正在保存…";
                try {
                    await chat.api.Json("POST", "/api/account/hub", request);
                    if (Current && expected == generation) { Load(); }
                } catch (Exception ex) {
                    if (Current && expected == generation) {
                        status.Text = Chat.Error(ex);
                        Command("核对服务端记录", delegate { Load(); });
                    }
                } finally {
                    commands.IsEnabled = true;
                    // When the generation is unchanged, the body stays disabled. On success, Load
                    // rebuilds it. On failure, only the commands stay usable, including the reload
                    // command added in the catch.
                    if (expected != generation) { body.IsEnabled = true; }
                }
            }
        }

        private sealed class WorkItem {
            public string Label { get; set; }
            public string Title { get; set; }
            public string Detail { get; set; }
            public int? Ordinal { get; set; }
            public JObject Value { get; set; }
            public override string ToString() { return Label; }
        }
    }
}

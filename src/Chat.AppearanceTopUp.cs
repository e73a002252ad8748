/*
 * Provides part of the chat window's logic: the account's theme dialog, the top-up flow, checks on
 * payment links, small state helpers and the process entry points. The theme dialog reads the
 * saved theme through ReadAppearance and writes it with a PUT. Each write carries the server
 * revision and the account id, and a newer save makes older reads drop their results. Top-up first
 * filters the account's channels with DesktopChannels and builds an amount dialog whose logic
 * lives in AmountDialog. ReviewCashOrder then hands its buttons, timer and window events to a
 * CashOrderReviewState. CashTarget and AlipayOrderTarget turn a payment result into a link only
 * when it matches the order exactly.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Speech.Recognition;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using Markdig;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using QRCoder;
using Forms = System.Windows.Forms;

namespace PelnoFen {
    internal sealed partial class Chat {
        /// <summary>
        /// Static, so Main can theme the share window before any Chat exists. Each call gives
        /// SetThemeBrush a resource key, two hex colours and the dark flag, and SetThemeBrush picks
        /// the colour.
        /// </summary>
        internal static void ApplyPalette(bool dark) {
            SetThemeBrush("CanvasBrush", "#FFFEFC", "#171513", dark); SetThemeBrush("InkBrush", "#27231F", "#F4EFE9", dark);
            SetThemeBrush("ControlInkBrush", "#332E29", "#EBE5DC", dark); SetThemeBrush("PanelBrush", "#FFFFFF", "#24211F", dark);
            SetThemeBrush("SubtleBrush", "#F3EFE9", "#302C29", dark); SetThemeBrush("HoverBrush", "#F4F0EB", "#37332F", dark);
            SetThemeBrush("SelectionBrush", "#EFE8DE", "#493B30", dark); SetThemeBrush("LineBrush", "#EAE5DF", "#3A3531", dark);
            SetThemeBrush("FieldLineBrush", "#C8C7C4", "#68615B", dark); SetThemeBrush("MutedBrush", "#665D53", "#C3BAB0", dark);
            SetThemeBrush("HintBrush", "#77716A", "#B6ADA4", dark); SetThemeBrush("AccentBrush", "#995632", "#EDA982", dark);
            SetThemeBrush("NoticeBrush", "#8B4B24", "#F0B58F", dark); SetThemeBrush("PrimaryBrush", "#272728", "#E9E0D5", dark);
            SetThemeBrush("OnPrimaryBrush", "#FFFFFF", "#25211D", dark); SetThemeBrush("BubbleBrush", "#F1EBE3", "#342F2A", dark);
            SetThemeBrush("CodeBrush", "#F6F2EC", "#2B2724", dark);
        }
        /// <summary>
        /// Stores a theme that came from the server and applies it. A null appearance counts as
        /// "light". Any value other than system, light or dark throws before state changes, so
        /// state["appearanceTheme"] only ever holds one of those three.
        /// </summary>
        private void KeepAppearance(JObject appearance) {
            string theme = appearance == null ? "light" : (string)appearance["theme"];
            if (theme != "system" && theme != "light" && theme != "dark") throw new InvalidDataException("账户外观数据无效。");
            state["appearanceTheme"] = theme; ApplyAppearance();
        }
        /// <summary>
        /// Opens a modal dialog to choose the account theme. A read fills the choice when the
        /// dialog loads or when "重新读取" is clicked, and Save PUTs it. The closures below share
        /// revision, stored, writing and selected as the dialog's state.
        /// </summary>
        private void ChooseAppearance() {
            string owner = api.Owner;
            // An empty owner means no account is signed in, so no dialog is shown.
            if (owner == "") return;
            var panel = new StackPanel { Margin = new Thickness(22) };
            var dialog = Dialog("账户外观", panel, 365);
            var choices = new StackPanel { Margin = new Thickness(0, 12, 0, 10) };
            panel.Children.Add(new TextBlock { Text = "聊天外观", FontSize = 20, FontWeight = FontWeights.SemiBold });
            var note = new TextBlock { Text = "主题随账号同步。", Margin = new Thickness(0, 4, 0, 0) }; note.SetResourceReference(TextBlock.ForegroundProperty, "MutedBrush"); panel.Children.Add(note);
            panel.Children.Add(choices);
            var status = new TextBlock { TextWrapping = TextWrapping.Wrap }; panel.Children.Add(status);
            var save = ActionButton("保存", () => { }); var again = ActionButton("重新读取", () => { }); var back = ActionButton("返回", () => dialog.Close()); back.IsCancel = true; WorkPrimary(save);
            var actions = new WrapPanel { HorizontalAlignment = System.Windows.HorizontalAlignment.Right }; actions.Children.Add(again); actions.Children.Add(back); actions.Children.Add(save); panel.Children.Add(actions);
            // revision is bumped by each save, and a read that finds it changed drops its result;
            // reads reset it to 0. stored is the server revision echoed in the PUT. focusSelection
            // lets only the first check, or the first after a failed save, move focus.
            RadioButton selected = null; long revision = 0; bool writing = false, focusSelection = true;
            long stored = 0; Task<JObject> putting = null;
            // The order system, light, dark is relied on: the save error path maps a choice back
            // to child index 0, 1 or 2.
            foreach (var value in new[] { new[] { "system", "跟随系统" }, new[] { "light", "浅色" }, new[] { "dark", "深色" } }) {
                var option = new RadioButton { Content = value[1], Tag = value[0], MinHeight = 38, VerticalContentAlignment = System.Windows.VerticalAlignment.Center, Margin = new Thickness(0, 1, 0, 1) };
                // In high contrast the custom ThemeOption style is not applied, so the radios keep
                // their default look.
                if (!SystemParameters.HighContrast) option.Style = (Style)win.FindResource("ThemeOption");
                // Focus is posted at Input priority rather than set directly. Checking an option
                // hides any old status and enables Save unless a PUT is still running.
                choices.Children.Add(option); option.Checked += (_, __) => { selected = option; if (focusSelection) dialog.Dispatcher.BeginInvoke(DispatcherPriority.Input, new Action(() => option.Focus())); focusSelection = false; status.Visibility = Visibility.Collapsed; save.IsEnabled = !writing; };
            }
            Func<Task> read = null;
            // The read locks the buttons and radios while it runs. After the await, a result is
            // dropped when the dialog has closed, the account changed, or a save began, because
            // revision no longer equals expected. On success the matching option is checked and
            // focused. The finally block re-enables the controls only when no save is in flight.
            read = async () => { long expected = revision; again.IsEnabled = false; save.IsEnabled = false; status.Visibility = Visibility.Collapsed; foreach (RadioButton option in choices.Children) option.IsEnabled = false; try { var appearance = await ReadAppearance(owner); if (!dialog.IsVisible || api.Owner != owner || revision != expected) return; stored = appearance.Value<long>("revision"); string target = appearance == null ? "light" : (string)appearance["theme"]; foreach (RadioButton option in choices.Children) { option.IsChecked = (string)option.Tag == target; if ((string)option.Tag == target) option.Focus(); } status.Visibility = Visibility.Collapsed; save.IsEnabled = true; revision = 0; } catch (Exception error) { if (!dialog.IsVisible || api.Owner != owner || revision != expected) return; status.Text = "读取失败：" + error.GetBaseException().Message; status.Foreground = (System.Windows.Media.Brush)win.Resources["StatusBrush"]; status.Visibility = Visibility.Visible; revision = 0; } finally { if (dialog.IsVisible) foreach (RadioButton option in choices.Children) option.IsEnabled = !writing; again.IsEnabled = !writing; if (!writing) save.IsEnabled = selected != null; } };
            again.Click += async (_, __) => await read();
            // On save, every control is locked and token records this save's revision. Outcomes:
            // OperationCanceledException is ignored. A 403 for the same owner asks the user to
            // sign in again and closes. Any other error shows its message, unless the dialog
            // closed, the owner changed or a newer save started. Save is then re-enabled only for
            // a selection other than the one that failed, e.g. after "dark" failed, index 2 stays
            // disabled until another option is checked.
            save.Click += async (_, __) => {
                if (selected == null) return; string choice = (string)selected.Tag, expected = (string)state["appearanceTheme"]; long token = ++revision; writing = true; again.IsEnabled = false; save.IsEnabled = false; status.Visibility = Visibility.Collapsed; foreach (RadioButton option in choices.Children) option.IsEnabled = false;
                // The task is kept in putting so the Closing handler can wait on it. The reply
                // must name the same account, checked both before and after the await against
                // api.Owner. Only then is it applied and saved locally, and the dialog closed.
                try { var payload = await (putting = api.Json("PUT", "/api/account/appearance", new JObject { { "theme", choice }, { "revision", stored }, { "expectedAccountId", owner } })); if (api.Owner != owner || (string)payload["accountId"] != owner) throw new InvalidDataException("账号已变化。"); KeepAppearance((JObject)payload["appearance"]); Save(); writing = false; if (dialog.IsVisible) dialog.Close(); }
                catch (OperationCanceledException) {}
                catch (Service.ResponseError e) when (e.Status == 403) { if (api.Owner != owner) return; MessageBox.Show("服务刷新后权限已变化。请重新登录。", "Yonder Works"); writing = false; dialog.Close(); }
                catch (Exception error) { if (!dialog.IsVisible || api.Owner != owner || revision != token) return; status.Text = error.GetBaseException().Message; status.Foreground = (System.Windows.Media.Brush)win.Resources["StatusBrush"]; status.Visibility = Visibility.Visible; foreach (RadioButton option in choices.Children) option.IsEnabled = (string)option.Tag == expected; again.IsEnabled = true; save.IsEnabled = selected != null && selected != choices.Children[choice == "system" ? 0 : choice == "light" ? 1 : 2]; focusSelection = true; }
                finally { writing = false; }
            };
            // Tab is always handled here. Focus moves between one entry for the radio group (from
            // RadioToFocus), Back, "重新读取" and Save, and Save is skipped while it is disabled. When
            // RadioToFocus returns null, Back takes the radio slot. Arrow keys move through the
            // radios with BoundedRadio and check the new one at once. A null result leaves the key
            // to WPF.
            dialog.PreviewKeyDown += (_, data) => { if (data.Key == Key.Tab) { data.Handled = true; var shift = (Keyboard.Modifiers & ModifierKeys.Shift) != 0; var current = Keyboard.FocusedElement as DependencyObject; if (shift && (again.IsKeyboardFocusWithin || back.IsKeyboardFocusWithin || current == choices || current == save)) { RadioButton focus = RadioToFocus(choices, selected); (focus == null ? (UIElement)back : focus).Focus(); } else if (save.IsKeyboardFocusWithin) { if (save.IsEnabled) save.Focus(); else { RadioButton focus = RadioToFocus(choices, selected); (shift ? (focus == null ? (UIElement)back : focus) : (UIElement)back).Focus(); } } else if (current == back) (shift ? save.IsEnabled ? (UIElement)save : RadioToFocus(choices, selected) : again).Focus(); else if (again.IsKeyboardFocusWithin) (shift ? back : save.IsEnabled ? (UIElement)save : RadioToFocus(choices, selected)).Focus(); else { RadioButton focus = RadioToFocus(choices, selected); (focus == null ? (UIElement)back : focus).Focus(); } return; } if (data.Key != Key.Left && data.Key != Key.Right && data.Key != Key.Up && data.Key != Key.Down) return; RadioButton focused = Keyboard.FocusedElement as RadioButton, next = BoundedRadio(choices, focused, data.Key == Key.Down || data.Key == Key.Right ? 1 : -1); if (focused == null || next == null) return; data.Handled = true; next.Focus(); next.IsChecked = true; };
            // A mouse press clears focusSelection, so a check made by clicking does not trigger
            // the posted focus call.
            dialog.PreviewMouseDown += (_, __) => focusSelection = false;
            CancelEventHandler closing = null;
            // While a save is running, closing is cancelled and retried after waiting up to 3 s
            // for the PUT. The handler is removed first so that the dialog.Close() call here does
            // not re-enter it. It is re-added when the PUT finished first.
            closing = async (_, data) => { if (!writing) return; data.Cancel = true; dialog.Closing -= closing; if (await Task.WhenAny(putting, Task.Delay(TimeSpan.FromSeconds(3))) != putting) dialog.Close(); else dialog.Closing += closing; };
            dialog.Closing += closing;
            // The first read runs on Loaded, so the dialog is already visible when the IsVisible
            // checks in read run.
            dialog.Loaded += async (_, __) => await read();
            // ShowDialog blocks until the dialog closes; focus then goes back to the Account
            // button.
            dialog.ShowDialog(); Get<Button>("Account").Focus();
        }
        /// <summary>
        /// Returns the channel ids ("alipay", "wechat") usable on desktop, in the server's order.
        /// The payload must list exactly two distinct channels and carry a boolean emailVerified,
        /// or it throws. An enabled channel must list only known products (alipay: page or wap;
        /// wechat: native). It is returned only if it offers its desktop product. Example: alipay
        /// enabled with ["wap"] passes validation but is left out. Disabled channels are never
        /// returned.
        /// </summary>
        private static string[] DesktopChannels(JObject account) {
            JArray all = account["channels"] as JArray; if (all == null || all.Count != 2 || account["emailVerified"] == null || account["emailVerified"].Type != JTokenType.Boolean) throw new InvalidDataException("充值渠道尚未确认。");
            var result = new List<string>(); var seen = new HashSet<string>();
            foreach (var item in all) { string id = (string)item["id"]; if (id != "alipay" && id != "wechat" || !seen.Add(id) || item["enabled"] == null || item["enabled"].Type != JTokenType.Boolean) throw new InvalidDataException("充值渠道尚未确认。"); if ((bool)item["enabled"]) { JArray methods = item["products"] as JArray; string required = id == "alipay" ? "page" : "native"; if (methods == null || methods.Count == 0 || methods.Values<string>().Any(m => id == "alipay" ? m != "page" && m != "wap" : m != "native")) throw new InvalidDataException("充值方式尚未确认。"); if (methods.Values<string>().Contains(required)) result.Add(id); } }
            return result.ToArray();
        }
        /// <summary>
        /// Parses a yuan amount into fen, or returns 0 when invalid. The regex allows up to seven
        /// integer digits with no leading zero and at most two decimals, and the range is then 0.01
        /// to 1,000,000. "12.5" gives 1250. "0", "01", "1.234" and "2000000" all give 0. Since two
        /// decimals at most are allowed, the ×100 cast is exact.
        /// </summary>
        private static long CashFen(string text) { decimal value; return Regex.IsMatch(text, "\\A(?:0|[1-9][0-9]{0,6})(?:\\.[0-9]{1,2})?\\z") && decimal.TryParse(text, NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out value) && value >= 0.01m && value <= 1000000m ? (long)(value * 100m) : 0; }
        /// <summary>
        /// Created lazily; a missing or non-object value is replaced by an empty object stored in
        /// state.
        /// </summary>
        private JObject CashIntents {
            get { if (!(state["cashIntents"] is JObject)) state["cashIntents"] = new JObject(); return (JObject)state["cashIntents"]; }
        }
        /// <summary>
        /// Removes the saved intent for a paid or closed order. The intent is keyed by gateway and
        /// fen, e.g. "wechat-1250", and removed only when it still points at this order's id.
        /// Returns true only if something was removed.
        /// </summary>
        private bool ForgetClosedIntent(WalletOrder order) {
            if (!order.PaidOrClosed) return false;
            string key = order.Gateway + "-" + order.Fen.ToString(CultureInfo.InvariantCulture); JObject saved = CashIntents[key] as JObject;
            return saved != null && (string)saved["order"] == order.Id && CashIntents.Remove(key);
        }
        /// <summary>
        /// Builds the top-up amount dialog. Ongoing validation, gateway changes, closing, loading
        /// and the pay click are handled by an AmountDialog and by one GatewaySelector per channel.
        /// Nothing opens if the account changed or no channel is usable.
        /// </summary>
        private void ChooseTopUp(Window parent, string owner, string[] methods, JObject limits = null) {
            if (api.Owner != owner || methods.Length == 0) return;
            var panel = new StackPanel { Margin = new Thickness(20) }; var window = Dialog("充值", panel, 370); window.Owner = parent;
            var amount = new TextBox { Text = "100", MaxLength = 24 }; AutomationProperties.SetName(amount, "充值金额（元）");
            panel.Children.Add(new TextBlock { Text = "充值金额（元）" }); panel.Children.Add(amount);
            // Without limits the range defaults to 1 fen up to 100,000,000 fen (¥1,000,000), which
            // matches CashFen's cap.
            long min = limits == null ? 1 : (long)limits["minimumFen"], max = limits == null ? 100000000 : (long)limits["maximumFen"];
            bool custom = limits == null || ((bool?)limits["custom"] ?? true); long[] presets = limits == null || !(limits["presets"] is JArray) ? new long[0] : limits["presets"].Values<long>().ToArray();
            amount.IsReadOnly = !custom;
            // Each preset becomes a button that fills the box, e.g. 5000 fen shows "¥50". When the
            // ¥100 default (10000 fen) is not among the presets, the box starts at the first
            // preset instead.
            if (presets.Length > 0) {
                var row = new WrapPanel(); panel.Children.Add(row);
                foreach (long fen in presets) { string display = ((decimal)fen / 100m).ToString("0.##", CultureInfo.InvariantCulture); row.Children.Add(ActionButton("¥" + display, () => amount.Text = display)); }
                if (!presets.Contains(10000)) amount.Text = ((decimal)presets[0] / 100m).ToString(CultureInfo.InvariantCulture);
            }
            var hint = new TextBlock { TextWrapping = TextWrapping.Wrap }; AutomationProperties.SetLiveSetting(hint, AutomationLiveSetting.Polite); panel.Children.Add(hint);
            var choices = new WrapPanel { Margin = new Thickness(0, 12, 0, 6) }; panel.Children.Add(choices);
            string method = methods[0];
            // The first method starts checked. Each radio's Checked handler keeps the local method
            // in step with the choice.
            foreach (var id in methods) { var radio = new RadioButton { Content = id == "alipay" ? "支付宝" : "微信扫码", IsChecked = id == method, Margin = new Thickness(0, 0, 16, 0) }; radio.Checked += (_, __) => method = id; choices.Children.Add(radio); }
            var feedback = new TextBlock { TextWrapping = TextWrapping.Wrap }; panel.Children.Add(feedback);
            var next = ActionButton("核对订单", () => { }); next.IsDefault = true; next.SetResourceReference(Button.BackgroundProperty, "PrimaryBrush"); next.SetResourceReference(Button.ForegroundProperty, "OnPrimaryBrush"); next.HorizontalAlignment = System.Windows.HorizontalAlignment.Left; panel.Children.Add(next);
            bool busy = false; Action validate = () => next.IsEnabled = CashFen(amount.Text) != 0 && !busy;
            // AmountDialog takes the controls and limits as a copy of the current values. Its
            // validate is pointed at its own RefreshValidity.
            var top = new AmountDialog { OwnerChat = this, parent = parent, owner = owner, window = window, amount = amount, minimum = min, maximum = max, custom = custom, presets = presets, hint = hint, choices = choices, method = method, feedback = feedback, next = next }; top.validate = top.RefreshValidity;
            // Radios were added in the same order as methods, so index i pairs with methods[i].
            for (int index = 0; index < methods.Length; index++) ((RadioButton)choices.Children[index]).Checked += new GatewaySelector { Dialog = top, GatewayId = methods[index] }.OnGatewayClicked;
            amount.TextChanged += top.OnAmountChanged;
            window.Closing += (_, e) => { if (busy) e.Cancel = true; };
            window.Closing += top.OnClosing; next.Click += top.OnPayClicked;
            // This Loaded handler is attached before top.OnLoaded, so the hint, first validation
            // and focus come before AmountDialog's own load work. With min 100 and max 500000 the
            // hint reads "单笔充值1.00–5000.00元。".
            window.Loaded += (_, __) => { hint.Text = limits == null ? "正在确认充值上限…" : "单笔充值" + ((decimal)min / 100m).ToString("0.00", CultureInfo.InvariantCulture) + "–" + ((decimal)max / 100m).ToString("0.00", CultureInfo.InvariantCulture) + "元。"; validate(); amount.Focus(); amount.SelectAll(); };
            window.Loaded += top.OnLoaded;
            window.ShowDialog();
        }
        /// <summary>
        /// Returns the link to open or show for a pending order, and throws IOException otherwise.
        /// The result's expiresAt must equal the order's expiry, and that expiry must still be in
        /// the future. WeChat needs a "qr" result, Alipay a "redirect".
        /// </summary>
        private static string CashTarget(WalletOrder order, JToken result) {
            if (result == null || order.Status != "pending" || order.Expires != WalletNumber(result["expiresAt"]) || order.Expires <= Now()) throw new IOException("订单已变化，请重新核对。");
            if (order.Gateway == "wechat" && (string)result["kind"] == "qr") {
                string code = (string)result["codeUrl"] ?? ""; if (code.Length <= 512 && Regex.IsMatch(code, "\\Aweixin://(?:wxpay|pay\\.weixin\\.qq\\.com)/bizpayurl(?:/up)?\\?[A-Za-z0-9_%&=.\\-]+\\z")) { string[] references = HttpUtility.ParseQueryString(new Uri(code).Query).GetValues("pr"); if (references != null && references.Length == 1 && Regex.IsMatch(references[0], "\\A[A-Za-z0-9_-]{1,256}\\z")) return code; }
            }
            if (order.Gateway == "alipay" && (string)result["kind"] == "redirect") return AlipayOrderTarget((string)result["url"] ?? "", order.Id, order.Fen, order.Product);
            throw new IOException("付款链接与原订单不符。");
        }
        /// <summary>
        /// Accepts only an https link to openapi.alipay.com/gateway.do on the default port, with no
        /// user info or fragment. The query must hold exactly one method and one biz_content. The
        /// method must be "alipay.trade.&lt;product&gt;.pay", e.g. alipay.trade.page.pay. The JSON
        /// must have out_trade_no equal to the order id without hyphens, and total_amount as a
        /// string such as "12.50" for 1250 fen. Malformed biz_content makes JObject.Parse throw.
        /// </summary>
        private static string AlipayOrderTarget(string raw, string orderId, long fen, string product) {
            Uri uri; if (raw.Length <= 16384 && Uri.TryCreate(raw, UriKind.Absolute, out uri) && uri.Scheme == "https" && uri.Host == "openapi.alipay.com" && uri.IsDefaultPort && uri.AbsolutePath == "/gateway.do" && uri.UserInfo == "" && uri.Fragment == "") {
                NameValueCollection query = HttpUtility.ParseQueryString(uri.Query); string[] methods = query.GetValues("method"), content = query.GetValues("biz_content");
                if (methods != null && methods.Length == 1 && methods[0] == "alipay.trade." + product + ".pay" && content != null && content.Length == 1) { JObject fields = JObject.Parse(content[0]); if ((string)fields["out_trade_no"] == orderId.Replace("-", "") && fields["total_amount"] != null && fields["total_amount"].Type == JTokenType.String && (string)fields["total_amount"] == ((decimal)fen / 100m).ToString("0.00", CultureInfo.InvariantCulture)) return uri.AbsoluteUri; }
            }
            throw new IOException("付款链接与原订单不符。");
        }
        /// <summary>
        /// Just delegates to CheckOpenCashOrder.
        /// </summary>
        private Task RestoreCashWindow(Window parent, Action<string> feedback) => CheckOpenCashOrder(parent, feedback);
        /// <summary>
        /// Shows one order with its payee, amount, details and a hidden QR image. A
        /// CashOrderReviewState owns the logic for paying, querying, refreshing and expiry. Several
        /// locals declared here stay unused; the closures read the fields of review instead.
        /// </summary>
        private void ReviewCashOrder(Window parent, string owner, WalletOrder order) {
            var panel = new StackPanel { Margin = new Thickness(20) }; var window = Dialog("核对充值订单", panel, 485); window.Owner = parent;
            panel.Children.Add(new TextBlock { Text = "收款方 · 示例收款单位", TextWrapping = TextWrapping.Wrap });
            panel.Children.Add(new TextBlock { Text = Yuan((decimal)order.Fen / 100m), FontSize = 26, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 8, 0, 8) });
            var info = new TextBlock { Text = order.Detail, TextWrapping = TextWrapping.Wrap }; panel.Children.Add(info);
            var qr = new Image { Width = 200, Height = 200, Visibility = Visibility.Collapsed }; AutomationProperties.SetName(qr, "使用手机微信扫描付款"); panel.Children.Add(qr);
            var message = new TextBlock { TextWrapping = TextWrapping.Wrap }; panel.Children.Add(message);
            var actions = new WrapPanel(); panel.Children.Add(actions);
            var pay = ActionButton(order.Gateway == "wechat" ? "显示微信付款码" : "前往支付宝", () => { }); var query = ActionButton("核对到账状态", () => { }); var back = ActionButton(parent == win ? "返回聊天" : "返回账单", () => window.Close()); back.IsCancel = true;
            pay.SetResourceReference(Button.BackgroundProperty, "PrimaryBrush"); pay.SetResourceReference(Button.ForegroundProperty, "OnPrimaryBrush");
            actions.Children.Add(pay); actions.Children.Add(query); actions.Children.Add(back);
            bool busy = false, leftOrderWindow = false, attempted = order.CheckoutStarted, resumable = false;
            int stateRevision = 0;
            Action refresh = null; Action<WalletOrder> accept = null;
            // Payment may be resumed on open only while at least 10 s remain, so no checkout restarts for an order about to lapse.
            var review = new CashOrderReviewState { Host = this, owner = owner, order = order, window = window, info = info, QrImage = qr, message = message, actions = actions, pay = pay, query = query, attempted = order.CheckoutStarted, resumable = order.CheckoutStarted && order.Expires - Now() >= 10000 };
            // After checkout has started, leaving the window explains how to confirm payment.
            // Query is disabled while busy or after the user left for the payment page. It is
            // enabled otherwise, so they can check arrival on return.
            window.Deactivated += (_, __) => { if (review.attempted && review.order.Status == "pending") { query.IsEnabled = review.busy ? false : !review.leftOrderWindow; message.Text = review.leftOrderWindow ? "正在等待跳转或完成支付；到账是权威结果。" : "已离开当前付款页。返回后可核对是否到账。"; message.Foreground = review.leftOrderWindow ? (System.Windows.Media.Brush)win.Resources["MutedBrush"] : (System.Windows.Media.Brush)win.Resources["StatusBrush"]; message.Visibility = Visibility.Visible; } };
            bool reading = false;
            Func<Task> readFresh = null;
            // Coming back to a pending, started order re-reads it, unless a run or a read is
            // already active.
            window.Activated += async (_, __) => { if (review.attempted && review.order.Status == "pending" && !review.busy && !review.reading) await readFresh(); };
            Func<bool, Task> run = null;
            // The same delegates are kept both in the locals and on review, so each path calls the
            // same methods.
            refresh = review.refresh = review.RefreshView;
            accept = review.accept = review.ApplyFreshOrder;
            // The fresh copy is applied only if no newer read or run started and the order's
            // amount, product, gateway and expiry did not change.
            readFresh = review.readFresh = review.RefreshOrderAsync;
            review.run = review.RunAsync; pay.Click += review.OnPayClicked; query.Click += review.OnQueryClicked;
            window.Deactivated += review.OnWindowLeft; window.Activated += review.OnActivated;
            // left is in milliseconds and can be zero or negative; the timer is then not started.
            DispatcherTimer expiry = new DispatcherTimer(); long left = order.Expires - Now();
            // The one-shot timer fires 1 ms after expiry, so refresh sees the order as expired.
            review.expiry = expiry; if (order.Status == "pending" && left > 0) { expiry.Interval = TimeSpan.FromMilliseconds(Math.Min(left, int.MaxValue - 1L) + 1); expiry.Tick += review.OnExpiryTick; expiry.Start(); }
            window.Loaded += review.OnPaymentWindowShown; window.Closed += review.OnPaymentWindowClosed; window.Closing += review.OnClosing;
            window.Closed += (_, __) => expiry.Stop();
            // A started, still-pending order may always close, taking its owned windows along.
            // Otherwise closing is blocked only while busy.
            window.Closing += (_, e) => { if (review.attempted && review.order.Status == "pending") { foreach (Window owned in window.OwnedWindows) owned.Close(); return; } if (!review.busy) return; e.Cancel = true; };
            // refresh runs before ShowDialog so the first frame already shows the order's state.
            refresh(); window.ShowDialog();
        }
        /// <summary>
        /// Returns null when no element has that name, and the cast throws when the element is of
        /// another type.
        /// </summary>
        private T Get<T>(string name) where T : class { return (T)win.FindName(name); }
        private TextBox Input { get { return Get<TextBox>("Input"); } }
        private JArray Sessions { get { return (JArray)state["sessions"]; } }
        /// <summary>
        /// Reads the messages of the session currently held in active.
        /// </summary>
        private JArray Messages { get { return (JArray)active["messages"]; } }
        private JArray Stars { get { return (JArray)state["stars"]; } }
        /// <summary>
        /// Unix time in milliseconds, UTC; every timestamp and expiry comparison in this code uses
        /// this unit.
        /// </summary>
        private static long Now() { return DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(); }
        private static string Id() { return Guid.NewGuid().ToString(); }
        /// <summary>
        /// A new, empty, unpinned session. createdAt and updatedAt come from two separate Now()
        /// calls, so they can differ by a millisecond.
        /// </summary>
        private static JObject Blank() { return new JObject { { "id", Id() }, { "title", "新对话" }, { "createdAt", Now() }, { "updatedAt", Now() }, { "draft", "" }, { "modelId", "" }, { "messages", new JArray() }, { "pinned", false }, { "deletedAt", 0L } }; }
        /// <summary>
        /// WPF requires the entry thread to be STA.
        /// </summary>
        [STAThread]
        public static void Main(string[] args) {
            try {
                // A single share argument opens only the shared-result window, themed from the
                // Windows dark setting. Any other launch goes through DesktopLaunch. Any exception
                // that escapes is shown as its base message.
                if (args.Length == 1 && SharedResultWindow.IsShare(args[0])) {
                    Application application = new Application(); ApplyPalette(WindowsDark()); application.Run(new SharedResultWindow(args[0])); return;
                }
                new DesktopLaunch().Run(args);
            } catch (Exception error) { MessageBox.Show(error.GetBaseException().Message, "Yonder Works"); }
        }
        internal static void RunWindow(DesktopLaunch launcher) {
            bool createdNew;
            // The Local\ prefix makes the mutex per session. The using block holds it for the
            // whole application.Run, so a second launch in that session sees createdNew false and
            // only shows a notice.
            using (new Mutex(true, @"Local\YonderNativeChat", out createdNew)) {
                if (!createdNew) { MessageBox.Show("Yonder Works 已在运行。"); return; }
                // The launcher is attached before Run, so it can reach the Chat before the window
                // shows.
                try { Application application = new Application(); Chat chat = new Chat(); if (launcher != null) launcher.Attach(chat); application.Run(chat.win); }
                catch (Exception error) { MessageBox.Show(error.GetBaseException().Message, "Yonder Works"); }
            }
        }
    }
}

/*
 * Holds the state and event handlers behind three account dialogs of the chat window: confirming
 * and sending a device disconnect, loading recent model charge records, and showing one
 * subscription order's page. After each await the code checks live() or current() before touching
 * the UI, so a reply that arrives after the dialog closed or the account changed is dropped.
 * Server replies must match the requested account and request ids. A mismatch is thrown as
 * InvalidDataException and turned into a status message instead of being shown.
 */
namespace PelnoFen;
#nullable enable
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Newtonsoft.Json.Linq;

internal sealed partial class Chat {
	private sealed partial class DeviceActions {
		/// <summary>
		/// Opens a modal confirmation for the selected login, then posts its id and index to
		/// endpoint. The disconnect counts as done only when the reply confirms it.
		/// </summary>
		async void Unbind(object sender, RoutedEventArgs arguments) {
			ConfirmDialogHandlers handlers = new ConfirmDialogHandlers { actions = this };
			var login = rows.SelectedItem as DeviceLogin;
			// Returns quietly while another request runs, when the dialog is stale, when nothing
			// is selected, or when the selection is the current login, which this path never
			// disconnects.
			if (busy || !live() || login == null || login.Current) return;
			// The first eight characters of the id, upper-cased, label the device in messages, so
			// the id must be at least eight characters long.
			string device = login.Id.Substring(0, 8).ToUpperInvariant();
			StackPanel body = new StackPanel { Margin = new Thickness(20) };
			handlers.confirm = chat.Dialog("断开设备连接", body, 250);
			handlers.confirm.Owner = window;
			body.Children.Add(new TextBlock { Text = "断开连接 " + device + " 后，该设备需要重新登录或配对。", TextWrapping = TextWrapping.Wrap });
			var choices = new WrapPanel();
			handlers.cancel = ActionButton("取消", handlers.CloseConfirm);
			handlers.cancel.IsCancel = true;
			choices.Children.Add(handlers.cancel);
			choices.Children.Add(ActionButton("确认断开", handlers.ConfirmAction));
			body.Children.Add(choices);
			handlers.confirm.Loaded += handlers.FocusCancel;
			// Anything other than an explicit true from ShowDialog, such as closing the window,
			// cancels. live() is checked again because the account can change while the modal is
			// open.
			if (handlers.confirm.ShowDialog() != true || !live()) return;
			// busy blocks re-entry, and buttons() refreshes the button state before the request
			// starts.
			busy = true;
			buttons();
			try {
				JObject response = await chat.api.Json("POST", endpoint, new JObject {
					{ "id", login.Id }, { "index", login.Index }
				});
				if (!live()) return;
				// A reply for another account, or one whose inactive is not exactly true, is
				// treated as an unknown state, not as success.
				if ((string)response["accountId"] != owner || (bool?)response["inactive"] != true)
					throw new InvalidDataException("连接状态待核对，请刷新。");
				// Reloads from the first page, then puts the success text in front of whatever
				// status read left.
				await read(0);
				if (live()) status.Text = "已断开连接 " + device + "。" + status.Text;
			} catch (Exception error) {
				if (live()) status.Text = Error(error) + " 请刷新核对所选连接。";
			} finally { busy = false; if (live()) buttons(); }
		}
		async void RefreshList(object sender, RoutedEventArgs arguments) {
			await read(0);
		}
	}
	/// <summary>
	/// One charge-records window, bound to the owner and owner version captured when it opened. A
	/// non-null requestId narrows the view to a single request.
	/// </summary>
	private sealed class ChargeRecordsDialog {
		public string owner;
		public long epoch;
		public Window dialog;
		public StackPanel entries;
		public TextBlock status;
		public Button refresh;
		public Func<bool> current;
		public Func<Task> load;
		public Chat Host;
		public string requestId;
		public void CloseDialog() {
			dialog.Close();
		}
		/// <summary>
		/// Needs the window to be visible and the API to still report the same owner and the same
		/// owner version, so signing in again as the same account still counts as stale.
		/// </summary>
		public bool IsOpenForCurrentOwner() => dialog.IsVisible && Host.api.Owner == owner && Host.api.OwnerVersion == epoch;
		public async Task RunLoadAsync() {
			entries.Children.Clear();
			status.Text = "正在读取近期消耗记录…";
			refresh.IsEnabled = false;
			try {
				JObject response = await Host.api.Json("GET",
					"/api/billing?view=modelCharges&expectedAccountId=" + Uri.EscapeDataString(owner) + (requestId == null ? "" : "&requestId=" + Uri.EscapeDataString(requestId)), null);
				if (!current()) return;
				JArray charges = response["modelCharges"] as JArray;
				// Accepts at most 50 rows. A missing array or a different account id fails the
				// whole load.
				if ((string)response["accountId"] != owner || charges == null || charges.Count > 50) throw new InvalidDataException();
				// In single-request mode the reply must echo requestId and hold at most one row,
				// and that row's requestId must match.
				if (requestId != null && ((string)response["requestId"] != requestId || charges.Count > 1 || charges.Any(DiffersFromRequest)))
					throw new InvalidDataException();
				// A receipt or planning charge is accepted only when all of these hold: exactly
				// one row, a planning id that parses as a GUID and differs from requestId,
				// platform funding, and a non-empty receipt of at most 600 characters containing
				// both ids.
				if (requestId != null && (response["turnReceipt"] != null || response["planningCharge"] != null)) {
					string planning = (string)response.SelectToken("planningCharge.requestId");
					string receipt = (string)response.SelectToken("turnReceipt.text");
					if (charges.Count != 1 || !Guid.TryParse(planning, out _) || planning == requestId
						|| (string)response.SelectToken("planningCharge.funding") != "platform"
						|| string.IsNullOrEmpty(receipt) || receipt.Length > 600 || !receipt.Contains(requestId) || !receipt.Contains(planning))
						throw new InvalidDataException();
					status.Text = receipt;
				} else if (requestId != null && charges.Count == 0) {
					// An empty single-request result means the charge was not found under this
					// account.
					status.Text = "当前账户未查到这笔消费。";
				} else {
					Host.AddMemberCharges(entries, charges);
					status.Text = "";
				}
			} catch (Exception) {
				// Errors that arrive after the dialog went stale leave it untouched.
				if (current()) {
					entries.Children.Clear();
					status.Text = "无法核对消耗记录，请刷新重试。";
				}
			} finally {
				if (current()) refresh.IsEnabled = true;
			}
		}
		public async void OnRefreshClick(object s, RoutedEventArgs e) {
			await load();
		}
		public async void OnDialogClosed(object s, EventArgs e) {
			await load();
		}
		/// <summary>
		/// Used with Any above. A row without requestId reads as null, so it counts as differing.
		/// </summary>
		public bool DiffersFromRequest(JToken row) => (string)row["requestId"] != requestId;
	}
	private sealed partial class MembershipDialogState {
		public string owner;
		public long epoch;
		public StackPanel panel;
		public Window dialog;
		public StackPanel home;
		public StackPanel orderPage;
		public TextBlock planName;
		public TextBlock planInfo;
		public TextBlock entitlement;
		public TextBlock orderName;
		public TextBlock hint;
		public Button backToList;
		/// <summary>
		/// Typed after-sale reasons keyed by order id, so switching between orders keeps each
		/// order's text.
		/// </summary>
		public Dictionary<string, string> drafts;
		public string editing;
		public string wanted;
		public TextBlock status;
		public ListBox orders;
		public TextBlock detail;
		public TextBox reason;
		public Label label;
		public Button action;
		public Button purchase;
		public Button verifyPayment;
		public Button checkout;
		public bool payments;
		public bool appPayments;
		public bool emailVerified;
		public bool awaitingReturn;
		public bool leftForPayment;
		public string resumableOrder;
		public JArray offers;
		public Border summary;
		public TextBlock creditHeading;
		public StackPanel chargeRows;
		public Expander chargeHistory;
		public Button earlier;
		public Button newer;
		public StackPanel bankChecks;
		public Func<string, string, string, Task> checkBank;
		public Func<bool> current;
		public Action selection;
		public Func<string, Task> load;
		public bool scopedPage;
		public string before;
		public string nextBefore;
		/// <summary>
		/// Cursors of earlier pages, used to step back to newer ones. Its count decides whether the
		/// newer button shows.
		/// </summary>
		public Stack<string> pagesBack;
		public string returnRow;
		public Action<JObject> pageControls;
		public Func<Task> toList;
		public Func<string, Task> queryOrder;
		public string queuedOrder;
		public Action openQueued;
		public Chat Host;
		public string initialOrder;
		private static Action sharedSelection;
		private static Func<SubscriptionRow, bool> sharedFilterRow;
		private static Func<string, bool> sharedIsKnownOrder;
		private static Func<SubscriptionRow, bool> sharedMatchRow;
		private static Func<SubscriptionRow, bool> sharedVisibleRow;
		public bool IsOpenForCurrentOwner() => dialog.IsVisible && Host.api.Owner == owner && Host.api.OwnerVersion == epoch;
		/// <summary>
		/// Rebuilds the order page for the selected row, or shows home when no row is selected.
		/// </summary>
		public void ShowOrder() {
			OrderSelection chosen = new OrderSelection { Owner8 = this, row = orders.SelectedItem as SubscriptionRow };
			SubscriptionRow row = chosen.row;
			// Only a paid order with no existing request may register a reason.
			bool submit = row != null && row.State == "paid" && !row.HasRequest;
			// Saves the previous order's text before editing switches. This must run before
			// reason.Text is overwritten, or that text is lost.
			if (editing != null) drafts[editing] = reason.Text;
			editing = submit ? row.Id : null;
			reason.Text = editing != null && drafts.TryGetValue(editing, out string draft) ? draft : "";
			// Once a request exists, its draft is no longer needed.
			if (row != null && row.HasRequest) drafts.Remove(row.Id);
			home.Visibility = row == null ? Visibility.Visible : Visibility.Collapsed;
			orderPage.Visibility = row == null ? Visibility.Collapsed : Visibility.Visible;
			orderName.Text = row == null ? "" : row.PlanLabel;
			bankChecks.Children.Clear();
			if (row != null) foreach (var check in row.BankChecks) {
				BankCheckHandler handler = new BankCheckHandler { Matcher = chosen, Owner9 = this, id = check.Item1, kind = check.Item2, order = row.Id };
				// Labelled with the last six characters of the check id. The click goes to the
				// handler, not to the empty lambda.
				Button bankCheck = ActionButton("核对支付宝到账 · " + handler.id.Substring(handler.id.Length - 6), () => { });
				bankCheck.Click += handler.OnBankCheckClick;
				bankChecks.Children.Add(bankCheck);
			}
			// Deselecting does not clear wanted, so it keeps the last order shown.
			if (row != null) wanted = row.Id;
			reason.Visibility = label.Visibility = submit ? Visibility.Visible : Visibility.Collapsed;
			action.Visibility = submit || (row != null && row.State == "pending") ? Visibility.Visible : Visibility.Collapsed;
			action.Content = submit ? "登记售后申请" : "取消未付款订单";
			detail.Text = row == null ? "" : row.OrderLabel + Environment.NewLine + "订单编号 " + row.Id + Environment.NewLine + row.Progress;
			bool waitingForPayment = row != null && (row.State == "pending" || row.State == "expired" || row.State == "cancelled")
				&& (row.CheckoutChannel == "alipay" || row.CheckoutChannel == "wechat");
			// While checkout is being activated for this row, verify-payment shows and checkout
			// stays hidden.
			bool activatingCheckout = row != null && (string)Host.state["subscriptionCheckout"] == row.Id;
			verifyPayment.Visibility = waitingForPayment || activatingCheckout ? Visibility.Visible : Visibility.Collapsed;
			bool payable = row != null && offers != null && offers.Any(chosen.IsReadyForPrice);
			// Checkout needs a pending, desktop-capable order with a ready price offer and
			// payments enabled. The order must also have no chosen channel yet or be the resumable
			// order.
			checkout.Visibility = !activatingCheckout && payable && row.State == "pending"
				&& row.SupportsDesktopCheckout && payments
				&& (string.IsNullOrEmpty(row.CheckoutChannel) || resumableOrder == row.Id) ? Visibility.Visible : Visibility.Collapsed;
			checkout.Content = emailVerified ? "前往支付宝" : "验证邮箱后付款";
			// For a pending order, only the first matching note is appended: no payable price,
			// then the WeChat channel, then no desktop payments.
			if (row != null && row.State == "pending") {
				if (!payable) detail.Text += "\n本单方案暂不可付款。可稍后刷新原订单。";
				else if (row.CheckoutChannel == "wechat") detail.Text += "\n本单已选择微信支付。请在安卓客户端的“会员与订阅订单”打开这笔订单。";
				else if (!payments) detail.Text += appPayments
					? "\n请在安卓客户端的“会员与订阅订单”打开这笔订单，查看可用付款方式。"
					: "\n当前电脑暂无可用付款方式，可稍后刷新原订单。";
			}
		}
		/// <summary>
		/// The next cursor must be null, or a hyphenated GUID that differs from before. For
		/// example, if before is X and nextOrderBefore is also X, this throws instead of paging in
		/// place.
		/// </summary>
		public void ApplyPaging(JObject data) {
			nextBefore = (string)data["nextOrderBefore"];
			if (nextBefore != null && (!Guid.TryParseExact(nextBefore, "D", out _) || nextBefore == before))
				throw new InvalidDataException("订阅订单翻页位置无效。");
			earlier.Visibility = nextBefore == null ? Visibility.Collapsed : Visibility.Visible;
			newer.Visibility = pagesBack.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
		}
	}
}

using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace PelnoFen;

sealed partial class Chat
{
    /// <summary>The open membership window and its link navigator (see HandleLaunch); null while none is open.</summary>
    Window activeMembershipWindow;
    Action<string> navigateMembership;

    /// <summary>
    /// The handlers OpenMembershipPage attaches; each forwards to the body for its event or button.
    /// </summary>
    private sealed partial class MembershipDialogState
    {
        internal Task LoadOrdersAsync(string order) => loadOrders(order);
        internal Task CheckBankAsync(string order, string id, string kind) => resume(order, id, kind);
        internal Task ConfirmPaymentAsync(string id) => confirmPayment(id);
        internal void OnDialogLoaded(object s, RoutedEventArgs e) => LoadInitialOrder();
        internal void OnVerifyPaymentClick(object s, RoutedEventArgs e) => QuerySelectedOrder();
        internal void OnDialogActivated(object s, EventArgs e) => ContinueSubscriptionCheckout();
        /// <summary>
        /// A deactivation counts as leaving for payment only while a return is awaited.
        /// </summary>
        internal void MarkLeftForPayment(object s, EventArgs e) { if (awaitingReturn) leftForPayment = true; }
        internal void OnPurchaseClick(object s, RoutedEventArgs e) => ApplySubscriptionOffer();
        internal void OnCheckoutClick(object s, RoutedEventArgs e) => ManageSubscription();
        internal void OnRefreshClick(object s, RoutedEventArgs e) => ReloadSelectedOrder();
        internal void OnCancelOrRefundClick(object s, RoutedEventArgs e) => CancelOrRefundOrder();
        internal void OnOrderSelectionChanged(object s, SelectionChangedEventArgs e) => selection();
        internal void OpenQueuedOrder() => ApplyQueuedOrder();
        /// <summary>
        /// A null order is stored as an empty string.
        /// </summary>
        internal void QueueOrder(string order) { queuedOrder = order ?? ""; openQueued(); }
        /// <summary>
        /// A queued order opens once the panel is enabled again, not while it is busy.
        /// </summary>
        internal void OnIsEnabledChanged(object s, DependencyPropertyChangedEventArgs e) { if ((bool)e.NewValue) openQueued(); }
        internal async void OnBackToListClick(object s, RoutedEventArgs e) => await toList();

        internal async void OnEarlierClick(object s, RoutedEventArgs e)
        {
            // A null nextBefore means there is no earlier page.
            if (!current() || !panel.IsEnabled || nextBefore == null) return;
            // The current cursor is pushed so that Newer can return to it.
            pagesBack.Push(before); before = nextBefore;
            await load("");
        }

        internal async void OnNewerClick(object s, RoutedEventArgs e)
        {
            if (!current() || !panel.IsEnabled) return;
            // Stack.Pop throws on an empty stack, so an empty stack resets before instead.
            before = pagesBack.Count > 0 ? pagesBack.Pop() : "";
            await load("");
        }

        /// <summary>Leaves the order page for the list (reloading it if it was scoped to one order) and focuses the order left.</summary>
        internal async Task ReturnToListAsync()
        {
            // The order's id is taken before the selection is cleared below.
            returnRow = (orders.SelectedItem as SubscriptionRow)?.Id ?? wanted;
            wanted = ""; orders.SelectedItem = null;
            // The list is reloaded only when the page was scoped to one order.
            if (scopedPage) await load("");
            // The dialog may have gone stale during the reload.
            if (!current()) return;
            var row = orders.Items.OfType<SubscriptionRow>().FirstOrDefault(x => x.Id == returnRow);
            if (row == null) { orders.Focus(); return; }
            // UpdateLayout creates the row's container, which ContainerFromItem needs under
            // virtualization.
            orders.ScrollIntoView(row); orders.UpdateLayout();
            (orders.ItemContainerGenerator.ContainerFromItem(row) as ListBoxItem)?.Focus();
        }

        internal async void OnOrdersKeyDown(object s, KeyEventArgs e)
        {
            if (e.Key != Key.Escape) return;
            e.Handled = true;
            // On the list, Escape closes the dialog. On an order page, it goes back to the list
            // unless the panel is busy.
            if (orderPage.Visibility != Visibility.Visible) dialog.Close();
            else if (panel.IsEnabled) await toList();
        }
    }

    sealed partial class SubscriptionDialog
    {
        public void OnConfirm(object s, RoutedEventArgs e) => ConfirmOrder();
    }

    /// <summary>The wallet's "继续核对上次订单": reviews the cash order saved as open, then reloads the wallet.</summary>
    private sealed class RestoreCashDialog
    {
        public WalletDialog Steps;
        public Button resume;

        public async void ResumeClick(object s, RoutedEventArgs e)
        {
            string failure = null;
            // The button stays disabled while the check runs, so it cannot start twice.
            resume.IsEnabled = false;
            await Steps.Host.CheckOpenCashOrder(Steps.dialog, t => failure = t);
            resume.IsEnabled = true;
            // Visibility is recomputed from the saved openCashOrder after the check.
            resume.Visibility = WorkId((string)Steps.Host.state["openCashOrder"]) ? Visibility.Visible : Visibility.Collapsed;
            // Stops here if the dialog was closed during the check.
            if (!Steps.dialog.IsVisible) return;
            await Steps.read();
            // The failure is set after the wallet is read again, and only while the dialog is
            // still open.
            if (failure != null && Steps.dialog.IsVisible) Steps.message.Text = failure;
        }
    }
}

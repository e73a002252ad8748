/*
 * Builds the modal WPF dialogs for membership and subscription orders, connecting a personal model
 * key, buying a subscription, and the wallet and billing view, plus a retry control under a
 * stopped or failed assistant reply. Each opener follows the same pattern: create a state object,
 * fill its control fields, attach that object's own methods as event handlers, then block in
 * ShowDialog. The per-dialog behaviour lives in those state objects, which reach back to Chat
 * through their Host field. While the membership sheet is open, its window and its QueueOrder
 * method are published through activeMembershipWindow and navigateMembership, and both are cleared
 * when it closes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using Newtonsoft.Json.Linq;

namespace PelnoFen;

internal sealed partial class Chat
{
    /// <summary>
    /// The owner and OwnerVersion are read once, at open, and kept on the sheet. If there is no
    /// owner, the method returns before building any UI. initialOrder is also copied into wanted.
    /// </summary>
    private void OpenMembershipPage(string initialOrder)
    {
        var sheet = new MembershipDialogState();
        sheet.initialOrder = initialOrder;
        sheet.Host = this;
        sheet.owner = api.Owner;
        sheet.epoch = api.OwnerVersion;
        if (string.IsNullOrEmpty(sheet.owner)) return;
        sheet.panel = new StackPanel { Margin = new Thickness(20) };
        sheet.dialog = Dialog("会员与订阅订单", sheet.panel, 570);
        // Caps the width at the screen's work area. On a 1366-wide work area it stays 590; on a
        // 500-wide one it becomes 500.
        sheet.dialog.Width = Math.Min(590, SystemParameters.WorkArea.Width);
        sheet.home = new StackPanel();
        sheet.orderPage = new StackPanel();
        sheet.planName = new TextBlock { FontSize = 26, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap };
        sheet.planInfo = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 12) };
        sheet.entitlement = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 8) };
        sheet.orderName = new TextBlock { FontSize = 22, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap };
        sheet.hint = new TextBlock { TextWrapping = TextWrapping.Wrap };
        // The empty callback leaves this button's behaviour to the Click handler attached further
        // down, on OnBackToListClick.
        sheet.backToList = ActionButton("返回订阅订单", () => { });
        sheet.drafts = new Dictionary<string, string>();
        sheet.editing = null;
        sheet.wanted = sheet.initialOrder;
        sheet.status = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 12) };
        // A polite live region lets screen readers announce status changes without interrupting
        // current speech.
        AutomationProperties.SetLiveSetting(sheet.status, AutomationLiveSetting.Polite);
        sheet.orders = new ListBox
        {
            MaxHeight = 248,
            BorderThickness = new Thickness(0),
            Padding = new Thickness(0)
        };
        // A resource reference, unlike a fixed brush, follows later changes to the CanvasBrush
        // resource.
        sheet.orders.SetResourceReference(System.Windows.Controls.Control.BackgroundProperty, "CanvasBrush");
        AutomationProperties.SetName(sheet.orders, "订阅订单");
        // Builds the row template in code. Each row is a StackPanel with two TextBlocks bound by
        // name to PlanLabel and OrderLabel on whatever item objects the list holds. The plan line
        // is 15pt semibold; the order line is 13pt with a 3px top gap.
        var item = new FrameworkElementFactory(typeof(StackPanel));
        item.SetValue(FrameworkElement.MarginProperty, new Thickness(8, 7, 8, 7));
        foreach (var binding in new[] { "PlanLabel", "OrderLabel" })
        {
            var text = new FrameworkElementFactory(typeof(TextBlock));
            text.SetBinding(TextBlock.TextProperty, new System.Windows.Data.Binding(binding));
            text.SetValue(TextBlock.TextWrappingProperty, TextWrapping.Wrap);
            text.SetValue(TextBlock.FontSizeProperty, binding == "PlanLabel" ? 15.0 : 13.0);
            if (binding == "PlanLabel") text.SetValue(TextBlock.FontWeightProperty, FontWeights.SemiBold);
            else text.SetValue(FrameworkElement.MarginProperty, new Thickness(0, 3, 0, 0));
            item.AppendChild(text);
        }
        sheet.orders.ItemTemplate = new DataTemplate { VisualTree = item };
        sheet.detail = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 6) };
        sheet.reason = new TextBox { MaxLength = 500, AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, MinHeight = 34 };
        // Target links the label to the note box so assistive tools and label focus resolve to the
        // TextBox.
        sheet.label = new Label { Content = "售后说明", Target = sheet.reason };
        AutomationProperties.SetName(sheet.reason, "售后说明");
        sheet.action = ActionButton("登记售后申请", () => { });
        var refresh = ActionButton("刷新订单", () => { });
        sheet.purchase = ActionButton("购买或续期", () => { });
        sheet.verifyPayment = ActionButton("核对付款结果", () => { });
        sheet.checkout = ActionButton("前往支付宝", () => { });
        sheet.payments = false;
        sheet.appPayments = false;
        sheet.emailVerified = false;
        sheet.awaitingReturn = false;
        sheet.leftForPayment = false;
        sheet.resumableOrder = null;
        sheet.offers = null;
        var summaryStack = new StackPanel();
        sheet.summary = new Border
        {
            Child = summaryStack,
            CornerRadius = new CornerRadius(12),
            BorderThickness = new Thickness(1),
            Padding = new Thickness(16)
        };
        sheet.summary.SetResourceReference(Border.BackgroundProperty, "PanelBrush");
        sheet.summary.SetResourceReference(Border.BorderBrushProperty, "LineBrush");
        sheet.planInfo.SetResourceReference(TextBlock.ForegroundProperty, "MutedBrush");
        summaryStack.Children.Add(sheet.planName);
        summaryStack.Children.Add(sheet.planInfo);
        sheet.home.Children.Add(sheet.summary);
        // Inserted at index 0, so this caption sits above planName even though it is added after
        // it.
        summaryStack.Children.Insert(0, new TextBlock { Text = "当前会员", FontSize = 13, Margin = new Thickness(0, 0, 0, 4) });
        sheet.creditHeading = new TextBlock
        {
            Text = "会员模型额度",
            FontSize = 17,
            FontWeight = FontWeights.SemiBold,
            Margin = new Thickness(0, 18, 0, 4)
        };
        sheet.home.Children.Add(sheet.creditHeading);
        sheet.home.Children.Add(sheet.entitlement);
        sheet.purchase.HorizontalAlignment = HorizontalAlignment.Left;
        sheet.chargeRows = new StackPanel();
        // Stays collapsed until the sheet's own code decides there is charge history to show.
        sheet.chargeHistory = new Expander
        {
            Header = "模型消费明细",
            Content = sheet.chargeRows,
            Margin = new Thickness(0, 4, 0, 8),
            Visibility = Visibility.Collapsed
        };
        sheet.home.Children.Add(sheet.chargeHistory);
        // The purchase button goes inside the summary card, under planInfo, not directly on the
        // home page.
        summaryStack.Children.Add(sheet.purchase);
        sheet.home.Children.Add(new TextBlock { Text = "订阅订单", FontSize = 17, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 20, 0, 7) });
        sheet.earlier = ActionButton("更早订单", () => { });
        sheet.newer = ActionButton("较新订单", () => { });
        // Both paging buttons start hidden. ApplyPaging, installed as pageControls below, is the
        // sheet member responsible for them.
        sheet.earlier.Visibility = sheet.newer.Visibility = Visibility.Collapsed;
        var pager = new WrapPanel();
        pager.Children.Add(sheet.newer);
        pager.Children.Add(sheet.earlier);
        sheet.home.Children.Add(sheet.hint);
        sheet.home.Children.Add(pager);
        sheet.home.Children.Add(sheet.orders);
        sheet.backToList.HorizontalAlignment = HorizontalAlignment.Left;
        sheet.orderPage.Children.Add(sheet.backToList);
        sheet.orderPage.Children.Add(sheet.orderName);
        sheet.orderPage.Children.Add(sheet.detail);
        sheet.orderPage.Children.Add(sheet.label);
        sheet.orderPage.Children.Add(sheet.reason);
        sheet.bankChecks = new StackPanel();
        sheet.orderPage.Children.Add(sheet.bankChecks);
        sheet.checkBank = null;
        var buttons = new WrapPanel();
        buttons.Children.Add(sheet.verifyPayment);
        buttons.Children.Add(sheet.checkout);
        buttons.Children.Add(sheet.action);
        sheet.orderPage.Children.Add(buttons);
        // home and orderPage share the panel, and orderPage is collapsed below, so only the list
        // page shows at first. The status line and refresh button come after both pages and stay
        // visible on either.
        sheet.panel.Children.Add(sheet.home);
        sheet.panel.Children.Add(sheet.orderPage);
        sheet.panel.Children.Add(sheet.status);
        refresh.HorizontalAlignment = HorizontalAlignment.Left;
        sheet.panel.Children.Add(refresh);
        sheet.orderPage.Visibility = Visibility.Collapsed;
        sheet.current = sheet.IsOpenForCurrentOwner;
        sheet.selection = sheet.ShowOrder;
        sheet.load = null;
        sheet.scopedPage = false;
        // Paging state starts on the first page: an empty before value, no nextBefore, and an
        // empty pagesBack stack.
        sheet.before = "";
        sheet.nextBefore = null;
        sheet.pagesBack = new Stack<string>();
        sheet.returnRow = null;
        sheet.pageControls = sheet.ApplyPaging;
        sheet.earlier.Click += sheet.OnEarlierClick;
        sheet.newer.Click += sheet.OnNewerClick;
        sheet.orders.SelectionChanged += sheet.OnOrderSelectionChanged;
        sheet.toList = sheet.ReturnToListAsync;
        sheet.backToList.Click += sheet.OnBackToListClick;
        // PreviewKeyDown on the window sees key presses before the focused child control handles
        // them.
        sheet.dialog.PreviewKeyDown += sheet.OnOrdersKeyDown;
        sheet.load = sheet.LoadOrdersAsync;
        sheet.checkBank = sheet.CheckBankAsync;
        sheet.queryOrder = sheet.ConfirmPaymentAsync;
        sheet.verifyPayment.Click += sheet.OnVerifyPaymentClick;
        // These two handlers fire when the dialog window loses focus and when it gets focus back.
        sheet.dialog.Deactivated += sheet.MarkLeftForPayment;
        sheet.dialog.Activated += sheet.OnDialogActivated;
        sheet.purchase.Click += sheet.OnPurchaseClick;
        sheet.checkout.Click += sheet.OnCheckoutClick;
        refresh.Click += sheet.OnRefreshClick;
        sheet.action.Click += sheet.OnCancelOrRefundClick;
        sheet.queuedOrder = null;
        sheet.openQueued = sheet.OpenQueuedOrder;
        // Other Chat code can reach the open sheet only through these two fields. The finally
        // block clears them whether ShowDialog returns normally or throws.
        activeMembershipWindow = sheet.dialog;
        navigateMembership = sheet.QueueOrder;
        sheet.panel.IsEnabledChanged += sheet.OnIsEnabledChanged;
        sheet.dialog.Loaded += sheet.OnDialogLoaded;
        try
        {
            sheet.dialog.ShowDialog();
        }
        finally
        {
            navigateMembership = null;
            activeMembershipWindow = null;
        }
    }

    /// <summary>
    /// Returns without showing anything while Busy or when the owner is the empty string. Otherwise
    /// it builds the form and blocks until the window closes.
    /// </summary>
    private void ConfigureModel()
    {
        var connect = new ApiKeyDialog();
        connect.Host = this;
        if (Busy || api.Owner == "") return;
        connect.owner = api.Owner;
        var panel = new StackPanel { Margin = new Thickness(24) };
        connect.dialog = Dialog("连接自己的模型", panel, 410);
        connect.dialog.SizeToContent = SizeToContent.Height;
        connect.dialog.MinHeight = 180;
        // The extra "no available model" sentence is prepended only when Ready() yields nothing.
        var intro = new TextBlock
        {
            Text = (Ready().Any() ? "" : "当前账号没有可用模型。") + "使用个人连接时，由模型供应商向你的账号计费。草稿保留，保存后回到原对话。",
            TextWrapping = TextWrapping.Wrap
        };
        connect.model = new ComboBox { MinHeight = 34, DisplayMemberPath = "Label", Margin = new Thickness(0, 4, 0, 12) };
        connect.key = new PasswordBox { MinHeight = 34, MaxLength = 2048, Margin = new Thickness(0, 4, 0, 8) };
        AutomationProperties.SetName(connect.model, "可连接的聊天模型");
        AutomationProperties.SetName(connect.key, "API Key");
        connect.status = new TextBlock { Text = "正在读取可连接的型号…", TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 10, 0, 6) };
        connect.retry = ActionButton("重新加载型号", () => { });
        WorkPrimary(connect.retry);
        // Retry starts hidden and Save starts disabled. Only handlers on the ApiKeyDialog change
        // either state.
        connect.retry.Visibility = Visibility.Collapsed;
        AutomationProperties.SetLiveSetting(connect.status, AutomationLiveSetting.Polite);
        connect.save = ActionButton("保存连接", () => { });
        WorkPrimary(connect.save);
        connect.cancel = ActionButton("返回对话", connect.CloseDialog);
        connect.save.IsEnabled = false;
        // IsCancel makes the Escape key press the return button.
        connect.cancel.IsCancel = true;
        var buttons = new WrapPanel();
        buttons.Children.Add(connect.retry);
        buttons.Children.Add(connect.save);
        buttons.Children.Add(connect.cancel);
        panel.Children.Add(intro);
        connect.fields = new StackPanel();
        panel.Children.Add(connect.fields);
        connect.fields.Children.Add(new TextBlock { Text = "型号", Margin = new Thickness(0, 14, 0, 0) });
        connect.fields.Children.Add(connect.model);
        connect.fields.Children.Add(new TextBlock { Text = "供应商 API Key" });
        connect.fields.Children.Add(connect.key);
        panel.Children.Add(connect.status);
        panel.Children.Add(buttons);
        connect.writing = false;
        connect.selectedVendor = null;
        connect.model.SelectionChanged += connect.OnModelChanged;
        connect.load = connect.Refresh;
        // Open runs on Loaded, so reading the model list begins only after the window exists. Both
        // Closing and Closed are routed to the dialog object.
        connect.dialog.Loaded += (_, __) => connect.Open();
        connect.retry.Click += (_, __) => connect.Retry();
        connect.dialog.Closed += connect.OnWindowClosed;
        connect.dialog.Closing += connect.OnClosing;
        connect.save.Click += (_, __) => connect.Save();
        connect.dialog.ShowDialog();
    }

    /// <summary>
    /// Returns the last user message only when every check passes. There must be an owner, and the
    /// reply must be an assistant message whose status is stopped or error. The reply must be the
    /// same object as the last non-deleted message, and the selected model's id must match the
    /// reply's resolvedModelId, falling back to modelId. No message may carry a review object or a
    /// canvasId, and that user message must be undeleted with non-blank text. Otherwise it returns
    /// null.
    /// </summary>
    private JObject? RecoveryQuestion(JObject? reply)
    {
        // Because && binds tighter than ||, the trailing pair reads as "status is neither stopped
        // nor error".
        if (api.Owner == "" || reply is null || (string?)reply["role"] != "assistant" ||
            (string?)reply["status"] != "stopped" && (string?)reply["status"] != "error")
            return null;
        // A missing deletedAt or a value of 0 counts as not deleted.
        var last = Messages.OfType<JObject>().LastOrDefault(m => (m.Value<long?>("deletedAt") ?? 0) == 0);
        // A reference check, so an equal-looking copy of the reply does not count as the last
        // message.
        if (!ReferenceEquals(last, reply)) return null;
        var model = Selected();
        var modelId = (string?)reply["resolvedModelId"] ?? (string?)reply["modelId"];
        // Example: a stopped reply from model "a" while "b" is selected returns null, so no retry
        // is offered.
        if (model is null || (string?)model["id"] != modelId) return null;
        if (Messages.OfType<JObject>().Any(m => m["review"] is JObject || !string.IsNullOrEmpty((string?)m["canvasId"])))
            return null;
        // This takes the last user message even if it is deleted, then rejects it below; it does
        // not fall back to an earlier user message.
        var question = Messages.OfType<JObject>().LastOrDefault(m => (string?)m["role"] == "user");
        if (question is null ||
            (question.Value<long?>("deletedAt") ?? 0) != 0 ||
            string.IsNullOrWhiteSpace((string?)question["text"]))
            return null;
        return question;
    }

    private void AddRecovery(StackPanel box, JObject reply)
    {
        var recovery = new RecoveryState();
        recovery.reply = reply;
        recovery.Host = this;
        // Adds nothing unless RecoveryQuestion finds a question to resend.
        if (RecoveryQuestion(recovery.reply) is null) return;
        var model = Selected();
        var funding = (string?)model["funding"];
        // The label depends on whether the reply has text: a blank reply offers to retry the
        // question, a partial one offers to continue.
        var retry = ActionButton(string.IsNullOrWhiteSpace((string?)recovery.reply["text"]) ? "重试原问题" : "继续回答", recovery.SendReply);
        retry.HorizontalAlignment = HorizontalAlignment.Left;
        // Funding "platform" maps to platform credit and "mock" to the free demo. Any other value,
        // including null, is shown as a personal model connection.
        var source = funding == "platform" ? "平台额度" : funding == "mock" ? "免费演示" : "个人模型连接";
        var note = new TextBlock
        {
            Text = "使用" + NameOf((string?)model["id"]) + "发起新请求 · " + source,
            FontSize = 12,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 3, 0, 0)
        };
        note.SetResourceReference(TextBlock.ForegroundProperty, "MutedBrush");
        box.Children.Add(retry);
        box.Children.Add(note);
        // Shows the charges button for a platform-funded selected model unless the reply is a
        // platform reply with a "D"-format GUID billingRequestId and a non-empty error. Example: a
        // platform reply with a valid id and an error message gets no charges button.
        if (funding == "platform" &&
            ((string?)recovery.reply["funding"] != "platform" ||
             !Guid.TryParseExact((string?)recovery.reply["billingRequestId"], "D", out _) ||
             string.IsNullOrEmpty((string?)recovery.reply["error"])))
        {
            var charges = ActionButton("查看近期消耗记录", OpenRecentModelCharges);
            charges.HorizontalAlignment = HorizontalAlignment.Left;
            box.Children.Add(charges);
        }
    }

    /// <summary>
    /// Blocks until the dialog closes and returns resultId, which stays null unless the dialog's
    /// handlers set it.
    /// </summary>
    private string? SubscriptionPurchase(Window parent, string owner, JArray offers, bool payments)
    {
        var purchase = new SubscriptionDialog();
        purchase.owner = owner;
        purchase.payments = payments;
        purchase.Host = this;
        purchase.epoch = api.OwnerVersion;
        var panel = new StackPanel { Margin = new Thickness(20) };
        purchase.dialog = Dialog("购买或续期", panel, 430);
        purchase.dialog.Owner = parent;
        purchase.list = new ListBox { MaxHeight = 155 };
        AutomationProperties.SetName(purchase.list, "订阅套餐");
        purchase.details = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 12, 0, 12) };
        AutomationProperties.SetLiveSetting(purchase.details, AutomationLiveSetting.Polite);
        purchase.preview = ActionButton("预览服务期", () => { });
        purchase.confirm = ActionButton("确认并创建订单", () => { });
        purchase.back = ActionButton("返回订单", purchase.Dismiss);
        var buttons = new WrapPanel();
        buttons.Children.Add(purchase.preview);
        buttons.Children.Add(purchase.confirm);
        buttons.Children.Add(purchase.back);
        panel.Children.Add(purchase.list);
        panel.Children.Add(purchase.details);
        panel.Children.Add(buttons);
        // A pending create intent from shared state is kept on the dialog. When one exists, its
        // notice replaces whatever offer text was set below.
        purchase.intent = state["subscriptionCreate"] as JObject;
        purchase.revision = null;
        purchase.resultId = null;
        purchase.busy = false;
        purchase.current = purchase.IsCurrent;
        purchase.show = purchase.RefreshControls;
        // This handler is attached before SelectedIndex is set, so selecting the first offer
        // already runs OnSelectionChanged.
        purchase.list.SelectionChanged += purchase.OnSelectionChanged;
        try
        {
            // If any SubscriptionOffer constructor throws, the whole list is cleared and the error
            // is shown instead, so a partial list never appears.
            foreach (var offer in offers)
                purchase.list.Items.Add(new SubscriptionOffer(offer));
            purchase.list.SelectedIndex = purchase.list.Items.Count == 0 ? -1 : 0;
            if (purchase.list.Items.Count == 0)
                purchase.details.Text = "暂无已公布的会员套餐。";
        }
        catch (Exception error)
        {
            purchase.list.Items.Clear();
            purchase.details.Text = Error(error);
        }
        if (purchase.intent is not null)
            purchase.details.Text = "上次建单回执尚未确认。核对将沿用同一次提交编号。";
        // Runs the dialog's control refresh once, before the preview and confirm handlers are
        // attached and the window is shown.
        purchase.show();
        purchase.dialog.Closing += purchase.OnClosing;
        purchase.preview.Click += purchase.OnPreview;
        purchase.confirm.Click += purchase.OnConfirm;
        purchase.dialog.ShowDialog();
        return purchase.resultId;
    }

    /// <summary>
    /// Accepts only a JSON integer token of zero or more. Null, 1.5, the string "100" and -1 all
    /// throw InvalidDataException.
    /// </summary>
    private static long WalletNumber(JToken? value)
    {
        if (value is null || value.Type != JTokenType.Integer || (long)value < 0)
            throw new InvalidDataException("账单金额尚未确认。");
        return (long)value;
    }

    /// <summary>
    /// Always shows at least two and at most six decimals, with '.' as the separator in any
    /// culture. For example, 12 becomes "¥12.00" and 0.1234567 becomes "¥0.123457".
    /// </summary>
    private static string Yuan(decimal amount) =>
        "¥" + amount.ToString("0.00####", CultureInfo.InvariantCulture);

    /// <summary>
    /// Opens the wallet modal. Once it closes, the rail balance is refreshed and focus moves to the
    /// Account button.
    /// </summary>
    private void OpenWallet()
    {
        var wallet = new WalletDialog();
        wallet.Host = this;
        wallet.owner = api.Owner;
        if (string.IsNullOrEmpty(wallet.owner)) return;
        var panel = new StackPanel { Margin = new Thickness(20) };
        wallet.dialog = Dialog("余额与账单", panel, 520);
        // Starts with no payment methods, an unverified state, refunds off and no limits, until
        // the wallet's own load fills them in.
        wallet.methods = new string[0];
        wallet.verified = false;
        wallet.refundsEnabled = false;
        wallet.limits = null;
        wallet.collect = ActionButton("充值", wallet.OnChooseTopUp);
        wallet.verifyEmail = new Button
        {
            Content = "验证账户邮箱",
            Padding = new Thickness(10, 6, 10, 6),
            Margin = new Thickness(0, 5, 6, 0),
            Visibility = Visibility.Collapsed
        };
        wallet.channelNote = new TextBlock { TextWrapping = TextWrapping.Wrap };
        wallet.balance = new TextBlock { FontSize = 22, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap };
        wallet.message = new TextBlock { Margin = new Thickness(0, 12, 0, 6), TextWrapping = TextWrapping.Wrap };
        wallet.orders = new ListBox { MaxHeight = 180, MinHeight = 38 };
        // A borderless, transparent, read-only TextBox that takes the window's foreground looks
        // like plain text but still allows selecting and copying.
        wallet.detail = new TextBox
        {
            IsReadOnly = true,
            TextWrapping = TextWrapping.Wrap,
            BorderThickness = new Thickness(0),
            Background = Brushes.Transparent,
            Foreground = win.Foreground,
            Margin = new Thickness(0, 10, 0, 6)
        };
        AutomationProperties.SetName(wallet.orders, "充值订单");
        AutomationProperties.SetName(wallet.detail, "订单明细");
        wallet.original = ActionButton("核对原订单", wallet.OnReviewOrder);
        wallet.original.Visibility = Visibility.Collapsed;
        wallet.refund = ActionButton("申请原路退款", () => { });
        wallet.refund.Visibility = Visibility.Collapsed;
        wallet.orders.SelectionChanged += wallet.OnOrderSelectionChanged;
        wallet.refresh = new Button
        {
            Content = "刷新账单",
            Padding = new Thickness(10, 6, 10, 6),
            Margin = new Thickness(0, 5, 6, 0)
        };
        // LoadWalletAsync is stored as read, so the wallet's handlers can run a reload through
        // that field.
        wallet.read = wallet.LoadWalletAsync;
        wallet.refresh.Click += wallet.OnReloadClicked;
        wallet.verifyEmail.Click += wallet.OnVerifyEmailClicked;
        wallet.close = ActionButton("返回聊天", wallet.OnCloseClicked);
        wallet.close.IsCancel = true;
        var buttons = new WrapPanel();
        var statement = ActionButton("收支与退款明细", wallet.OnStatementClicked);
        buttons.Children.Add(statement);
        // OnReloadClicked is attached to the statement, top-up, original-order, refresh and Loaded
        // events. Each of those actions therefore also runs the reload handler, in addition to any
        // callback given to ActionButton.
        statement.Click += wallet.OnReloadClicked;
        // The resume button appears only when the saved openCashOrder value passes WorkId. Its
        // RestoreCashDialog drives the wallet through Steps.
        if (WorkId((string?)state["openCashOrder"]))
        {
            var restore = new RestoreCashDialog();
            restore.Steps = wallet;
            restore.resume = ActionButton("继续核对上次订单", () => { });
            restore.resume.Click += restore.ResumeClick;
            buttons.Children.Add(restore.resume);
        }
        buttons.Children.Add(wallet.refresh);
        buttons.Children.Add(wallet.close);
        panel.Children.Add(wallet.balance);
        panel.Children.Add(wallet.channelNote);
        panel.Children.Add(wallet.collect);
        panel.Children.Add(wallet.verifyEmail);
        panel.Children.Add(wallet.message);
        panel.Children.Add(wallet.orders);
        panel.Children.Add(wallet.detail);
        panel.Children.Add(wallet.original);
        panel.Children.Add(wallet.refund);
        panel.Children.Add(buttons);
        wallet.refund.Click += wallet.OnRefundClicked;
        wallet.collect.Click += wallet.OnReloadClicked;
        wallet.original.Click += wallet.OnReloadClicked;
        wallet.dialog.Loaded += wallet.OnReloadClicked;
        wallet.dialog.ShowDialog();
        UpdateRailBalance();
        // Runs only after ShowDialog returns, so the rail balance reflects whatever changed while
        // the wallet was open.
        this.Get<Button>("Account").Focus();
    }
}

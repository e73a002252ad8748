using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Input;
using Newtonsoft.Json.Linq;

namespace PelnoFen;

internal sealed partial class Chat
{
    /// <summary>The live Chat; late replies of account dialogs are dropped once it changes.</summary>
    static Chat Active;
    long emailVisit;
    Window form;
    StackPanel formPanel;

    /// <summary>The sign-in and sign-up dialog of AccountAccess; afterSignIn runs once signed in.</summary>
    void SignInOrRegister(Action afterSignIn = null)
    {
        // All of the dialog's controls live on one AccountAccess so its handlers share them. The
        // panel is created first because Dialog wraps it.
        var s = new AccountAccess { Host = this, afterSignIn = afterSignIn, panel = new StackPanel { Margin = new Thickness(22) } };
        s.dialog = Dialog("登录 Yonder Works", s.panel, 410);
        // 254 is the longest address SMTP allows. Passwords are capped at 256, the same bound the
        // ChangePassword fields use.
        s.email = new TextBox { MaxLength = 254, MinHeight = 34 }; s.password = new PasswordBox { MaxLength = 256, MinHeight = 34 };
        // The password caption is a TextBlock rather than a Label with Target, so SetLabeledBy is
        // what ties it to the box for screen readers.
        s.passwordLabel = new TextBlock { Margin = new Thickness(0, 10, 0, 3) }; AutomationProperties.SetLabeledBy(s.password, s.passwordLabel);
        s.code = new TextBox { MaxLength = 8, MinHeight = 34 }; s.request = ActionButton("获取邮箱验证码", s.SendCode);
        s.verify = new StackPanel(); s.verify.Children.Add(new Label { Content = "邮箱验证码", Target = s.code, Padding = new Thickness(0, 10, 0, 3) }); s.verify.Children.Add(s.code); s.verify.Children.Add(s.request);
        // A polite live region lets status changes be read out without interrupting the user.
        s.status = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 8) }; AutomationProperties.SetLiveSetting(s.status, AutomationLiveSetting.Polite);
        // WorkPrimary makes submit the default button, so Enter in any field submits.
        s.submit = ActionButton("登录", s.Submit); WorkPrimary(s.submit); s.toggle = ActionButton("注册账号", () => { }); s.toggle.Click += s.OnToggleClick;
        var actions = new WrapPanel(); actions.Children.Add(s.submit); actions.Children.Add(s.toggle);
        s.panel.Children.Add(new Label { Content = "邮箱", Target = s.email, Padding = new Thickness(0, 0, 0, 3) });
        foreach (var part in new UIElement[] { s.email, s.passwordLabel, s.password, s.verify, s.status, actions }) s.panel.Children.Add(part);
        // Both delegates are wired before the first ApplyMode call, which sets the starting layout
        // before the dialog shows.
        s.mode = s.ApplyMode; s.working = s.SetBusy; s.ApplyMode(false);
        // Handlers must be attached before ShowDialog, because ShowDialog blocks until the dialog
        // closes.
        s.dialog.Closing += s.OnClosing; s.dialog.KeyDown += s.OnKeyDown; s.dialog.Loaded += s.FocusEmail;
        s.dialog.ShowDialog();
    }
    /// <summary>
    /// Remember completes before Refresh is awaited, so the login is stored even if the refresh
    /// then fails.
    /// </summary>
    async void SignedIn(JObject result) { api.Remember(); await Refresh(); }

    /// <summary>Ends the login on this computer only, with no server call; callers redraw.</summary>
    void EndLocalLogin()
    {
        // A pending save is flushed while the old owner is still set.
        if (saveTimer.IsEnabled) Save();
        // An empty owner means signed out, which is what OpenAccountExport tests.
        api.ForgetLogin(); api.SetOwner(""); LocalState.Write("last-owner", new JObject { { "id", "" } });
        // Cached server data is dropped so nothing from the old account is drawn under the guest
        // profile.
        LoadProfile("guest"); catalog = new JArray(); remote = new JObject(); address = "";
    }

    void OpenAccountExport()
    {
        if (api.Owner == "") return;
        var panel = new StackPanel { Margin = new Thickness(20) };
        // Owner and epoch are captured when the dialog opens; IsCurrent compares against them to
        // spot an account change while it is open.
        var e = new AccountExportDialog { Host = this, owner = api.Owner, epoch = api.OwnerVersion, window = Dialog("导出账户数据", panel, 260) };
        e.current = e.IsCurrent;
        panel.Children.Add(new TextBlock { Text = "保存账户资料副本（JSON 文件）。", TextWrapping = TextWrapping.Wrap });
        e.status = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 8) }; AutomationProperties.SetLiveSetting(e.status, AutomationLiveSetting.Polite); panel.Children.Add(e.status);
        e.save = ActionButton("选择位置并导出", () => { }); e.save.Click += e.OnExportClick; WorkPrimary(e.save);
        var back = ActionButton("返回", e.Close); back.IsCancel = true;
        var actions = new WrapPanel(); actions.Children.Add(e.save); actions.Children.Add(back); panel.Children.Add(actions);
        // Closing the window by any route runs CancelExport.
        e.window.Closed += e.CancelExport;
        e.window.ShowDialog();
    }

    void ChangePassword(Window devices, string owner, long epoch)
    {
        var d = new PasswordChangeDialog { Host = this, devices = devices, owner = owner, epoch = epoch, panel = new StackPanel { Margin = new Thickness(20) } };
        // Owning the dialog from the devices window keeps it above that window.
        d.dialog = Dialog("修改密码", d.panel, 430); d.dialog.Owner = devices;
        // MaxLength enforces only the upper 256 bound; the 12-character minimum is not set on the
        // box.
        d.current = Secret(d.panel, "当前密码"); d.replacement = Secret(d.panel, "新密码（12–256 个字符）"); d.confirm = Secret(d.panel, "再次输入新密码");
        d.status = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 8) }; AutomationProperties.SetLiveSetting(d.status, AutomationLiveSetting.Polite); d.panel.Children.Add(d.status);
        var save = ActionButton("修改密码", () => { }); save.Click += d.OnChangePasswordClick; WorkPrimary(save);
        var back = ActionButton("返回", d.CloseDialog); back.IsCancel = true;
        var actions = new WrapPanel(); actions.Children.Add(save); actions.Children.Add(back); d.panel.Children.Add(actions);
        // Password fields are cleared on Closed, so they are wiped however the dialog ends.
        d.dialog.Closing += d.OnDialogClosing; d.dialog.Closed += d.ClearPasswordFields; d.dialog.Loaded += d.FocusCurrentPassword;
        d.dialog.ShowDialog();
    }
    static PasswordBox Secret(StackPanel panel, string label)
    {
        var box = new PasswordBox { MaxLength = 256, MinHeight = 34 };
        panel.Children.Add(new Label { Content = label, Target = box, Padding = new Thickness(0, 8, 0, 3) }); panel.Children.Add(box);
        return box;
    }

    /// <summary>The window in front (a dialog, else the main window).</summary>
    Window Front => Application.Current.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive) ?? win;
    static void SetBusy(Window window, string text) { window.Cursor = Cursors.Wait; AutomationProperties.SetItemStatus(window, text); }
    static void ClearBusy(Window window) { window.Cursor = null; AutomationProperties.SetItemStatus(window, ""); }
    /// <summary>Speaks text through the front window as a live region (net48 has no notification event).</summary>
    void Announce(string text)
    {
        // The live setting is applied on every call because the front window can differ from one
        // call to the next.
        var window = Front; AutomationProperties.SetLiveSetting(window, AutomationLiveSetting.Polite); AutomationProperties.SetItemStatus(window, text);
        UIElementAutomationPeer.CreatePeerForElement(window)?.RaiseAutomationEvent(AutomationEvents.LiveRegionChanged);
    }
    /// <summary>
    /// Only a plain Exception gets the generic retry text; any subclass is described by Error.
    /// </summary>
    static string Failure(Exception e) => e.GetType() == typeof(Exception) ? "操作未完成，请稍后重试。" : Error(e);
    /// <summary>
    /// The message box is synchronous, so the returned task is already complete.
    /// </summary>
    static Task<bool> ConfirmCurrentChoice(Window owner, string action) =>
        Task.FromResult(MessageBox.Show(owner, "确定要" + action + "吗？", action, MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes);
    static string CurrentDeviceName() => Environment.MachineName;
    static string LoginLocation(JObject s) => "登录位置：" + Text(s["location"], Text(s["ip"], "未知"));
    /// <summary>
    /// The last-used time is appended only when last_seen_at is an integer.
    /// </summary>
    static string LoginText(JObject s) => Text(s["device"], "未知设备") + " · " + LoginLocation(s) + (s["last_seen_at"]?.Type == JTokenType.Integer ? " · 最近使用 " + StatementTime(s["last_seen_at"]) : "");
    /// <summary>The session itself, shown in the list by its summary.</summary>
    static JObject LoginSummary(JObject s) => new LoginRow(s);
    static string DisconnectSummary(JObject s) => LoginText(s) + Environment.NewLine + "断开后，这个登录需要重新输入密码。";
    /// <summary>
    /// Copies the session through JObject's copy constructor and overrides ToString so a list shows
    /// LoginText.
    /// </summary>
    sealed class LoginRow : JObject { internal LoginRow(JObject s) : base(s) { } public override string ToString() => LoginText(this); }
    sealed class WarningPrompt
    {
        internal static readonly WarningPrompt Self = new WarningPrompt();
        internal bool Ask(Chat chat, string title, string message) => MessageBox.Show(chat.Front, message, title, MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes;
    }
    sealed class ConfirmDialogHandlers
    {
        public DeviceActions actions; public Window confirm; public Button cancel;
        public void CloseConfirm() => confirm.Close();
        public void ConfirmAction() => confirm.DialogResult = true;
        public void FocusCancel(object sender, RoutedEventArgs e) => cancel.Focus();
    }

    string ThemeChoice => (string)state["appearanceTheme"] ?? "light";
    static void WorkPrimary(Button button) { button.IsDefault = true; button.SetResourceReference(Button.BackgroundProperty, "PrimaryBrush"); button.SetResourceReference(Button.ForegroundProperty, "OnPrimaryBrush"); }
    static RadioButton RadioToFocus(Panel choices, RadioButton selected) => selected != null && selected.IsEnabled ? selected : null;
    /// <summary>The neighbour step places away, without wrapping; null at the ends or when current is not an option.</summary>
    static RadioButton BoundedRadio(Panel choices, RadioButton current, int step)
    {
        int at = current == null ? -1 : choices.Children.IndexOf(current);
        // A non-RadioButton neighbour also yields null. Example: with 3 children and current at
        // index 2, step +1 gives 3, which is not below 3, so the result is null.
        return at < 0 || at + step < 0 || at + step >= choices.Children.Count ? null : choices.Children[at + step] as RadioButton;
    }

    static readonly Dictionary<string, string> FormCaptions = new Dictionary<string, string> { { "label", "邮件中的一次性验证凭据" }, { "submit", "验证" }, { "cancel", "返回" }, { "retry", "重新读取" }, { "resume", "继续核对" } };
    /// <summary>A named part of the form being built: "window" starts a new form, other parts are added to it on first use.</summary>
    T FormPart<T>(string name) where T : FrameworkElement, new()
    {
        // Any other name needs a prior "window" call; until then formPanel is null.
        if (name == "window") { formPanel = new StackPanel { Margin = new Thickness(20) }; form = Dialog("", formPanel, 350); return (T)(object)form; }
        // The lookup is by type and Name, so a repeated call returns the same element instead of
        // adding another.
        var part = formPanel.Children.OfType<T>().FirstOrDefault(x => x.Name == name);
        if (part != null) return part;
        part = new T { Name = name };
        if (part is ContentControl caption && FormCaptions.ContainsKey(name)) caption.Content = FormCaptions[name];
        // Only the part named "cancel" answers Escape.
        if (part is Button button) button.IsCancel = name == "cancel";
        formPanel.Children.Add(part);
        return part;
    }
    /// <summary>
    /// A dialog closed without a result has a null DialogResult, which counts as false.
    /// </summary>
    static void Done(Window dialog, Action<bool> done) { done?.Invoke(dialog.DialogResult == true); }
}

/*
 * Runs a sign-in and registration dialog. ApplyMode switches the shared controls between the login
 * and signup layouts. OnRequestCodeClick gets a challenge for the normalized email, and
 * OnSubmitClick posts either a login or a registration and passes the JSON result to
 * Host.SignedIn. The pending flag, set only through SetBusy, stops a second request from starting,
 * disables the panel, and blocks both Escape and window closing while a request runs. Registration
 * goes ahead only when the challenge was issued for the same normalized address that is in the
 * email box now.
 */
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;

namespace PelnoFen {
    internal sealed partial class Chat {

        private sealed partial class AccountAccess {
            public StackPanel panel;
            public Window dialog;
            public TextBox email;
            public PasswordBox password;
            public TextBlock passwordLabel;
            public StackPanel verify;
            public TextBox code;
            public Button request;
            public TextBlock status;
            public Button submit;
            public Button toggle;
            public bool signup;
            public bool pending;
            public string issuedFor;
            public string challenge;
            public Action<bool> mode;
            public Action<bool> working;
            public Chat Host;
            public Action afterSignIn;
            /// <summary>
            /// ApplyMode clears the challenge and issuedFor on every switch, so after toggling
            /// modes a signup submit stops at "请先获取验证码" until a new code is requested.
            /// </summary>
            public void ApplyMode(bool register) {
                signup = register;
                dialog.Title = register ? "创建账号" : "登录 Yonder Works";
                passwordLabel.Text = register ? "密码（12–256 个字符）" : "密码";
                verify.Visibility = register ? Visibility.Visible : Visibility.Collapsed;
                submit.Content = register ? "验证并创建账号" : "登录";
                toggle.Content = register ? "已有账号" : "注册账号";
                dialog.Height = register ? 480 : 410;
                code.Clear(); challenge = ""; issuedFor = ""; request.Content = "获取邮箱验证码";
            }
            public void SetBusy(bool value) { pending = value; panel.IsEnabled = !value; }
            public void OnClosing(object s, System.ComponentModel.CancelEventArgs e) { if (pending) { e.Cancel = true; } }
            /// <summary>
            /// Passes the opposite of the current signup flag to the mode delegate, then clears any
            /// old status message.
            /// </summary>
            public void OnToggleClick(object s, RoutedEventArgs e) { mode(!signup); status.Text = ""; email.Focus(); }
            public async void OnSubmitClick(object s, RoutedEventArgs e) {
                if (pending) { return; }
                SetBusy(true);
                status.Text = "正在验证…";
                try {
                    string address = Host.NormalizedEmail(email.Text);
                    string secret = password.Password;
                    // Both addresses are normalized before they are compared. If the user edits
                    // the email after requesting a code, issuedFor no longer matches and the
                    // submit is refused before any network call.
                    if (signup && (issuedFor != address || string.IsNullOrEmpty(challenge))) {
                        status.Text = "请先获取验证码"; SetBusy(false); email.Focus(); return;
                    }
                    JObject result = signup
                        ? await Host.api.Json("POST", "/api/auth/register", new JObject { ["email"] = address, ["password"] = secret,
                            ["challenge"] = challenge, ["code"] = code.Text.Trim() }, default(System.Threading.CancellationToken))
                        : await Host.api.Json("POST", "/api/auth/login", new JObject { ["email"] = address, ["password"] = secret },
                            default(System.Threading.CancellationToken));
                    Host.SignedIn(result);
                    // Busy must be cleared before Close, because OnClosing cancels the close while
                    // pending is true.
                    SetBusy(false);
                    dialog.Close();
                    afterSignIn();
                } catch (Exception ex) {
                    SetBusy(false);
                    // A failed registration throws the challenge away, so the next attempt needs a
                    // fresh code.
                    if (signup) { challenge = ""; }
                    status.Text = PelnoFen.Chat.Error(ex);
                }
            }
            public async void OnRequestCodeClick(object s, RoutedEventArgs e) {
                if (pending) { return; }
                SetBusy(true);
                status.Text = "正在发送…";
                try {
                    string address = Host.NormalizedEmail(email.Text);
                    JObject result = await Host.api.Json("POST", "/api/auth/signup-code", new JObject { ["email"] = address },
                        default(System.Threading.CancellationToken));
                    // The challenge and its address are stored only after a successful response.
                    // On failure the previous pair stays, and finally still clears the busy state.
                    challenge = (string)result["challenge"]; issuedFor = address;
                    status.Text = "已发送。请在此窗口输入验证码。";
                    code.Focus();
                } catch (Exception ex) { status.Text = PelnoFen.Chat.Error(ex); }
                finally { SetBusy(false); }
            }
            public void OnKeyDown(object s, System.Windows.Input.KeyEventArgs e) {
                // Escape is ignored while a request is pending, which matches OnClosing.
                if (e.Key == System.Windows.Input.Key.Escape && !pending) { e.Handled = true; dialog.Close(); }
            }
            public void FocusEmail(object s, RoutedEventArgs e) { email.Focus(); }
        }
    }
}

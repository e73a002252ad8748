/*
 * Account dialogs for the chat window: signing in or signing up with an emailed code, exporting
 * account data to a file the user picks, and choosing a saved text file to attach to the draft.
 * The export and file-picker dialogs keep the account owner and owner version they were opened
 * for, and after each await they call their current predicate so that results arriving for a
 * closed dialog or a switched account are dropped. Network calls go through Host.api.Json, and
 * controls disabled while work runs are re-enabled in finally blocks.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Security;
using System.Runtime.InteropServices;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Markdig;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Color = System.Windows.Media.Color;
using Colors = System.Windows.Media.Colors;
using UserControl = System.Windows.Controls.UserControl;

namespace PelnoFen;

internal sealed partial class Chat
{
    private sealed partial class AccountAccess
    {
        /// <summary>
        /// Asks the server for a signup code and stores the returned challenge with the address it
        /// was issued for. Being async void, it catches every exception itself and shows it in
        /// status.
        /// </summary>
        public async void SendCode()
        {
            var address = email.Text.Trim();
            if (string.IsNullOrWhiteSpace(address)) { status.Text = "请输入邮箱。"; email.Focus(); return; }
            working(true);
            try
            {
                var response = await Host.api.Json("POST", "/api/account/access", new JObject { ["action"] = "signup-code", ["email"] = address });
                // Keeping issuedFor lets Submit refuse a code once the email field has been edited
                // to another address.
                challenge = (string)response["challenge"]; issuedFor = address; code.Clear(); request.Content = "重新获取验证码"; status.Text = "请填写邮件中的验证码。";
            }
            catch (Exception exception) { status.Text = Error(exception); }
            finally { working(false); code.Focus(); }
        }

        /// <summary>
        /// In signup mode the account is created first, then control falls through to the same
        /// sign-in request a plain login uses.
        /// </summary>
        public async void Submit()
        {
            var address = email.Text.Trim();
            // Only the lower bound is checked here; a 12-character password passes.
            if (signup && password.Password.Length < 12) { status.Text = "密码需要 12–256 个字符。"; password.Focus(); return; }
            // The code must be exactly 8 characters and belong to a challenge issued for this same
            // trimmed address.
            if (signup && (issuedFor != address || string.IsNullOrEmpty(challenge) || code.Text.Length != 8)) { status.Text = "请先获取并填写此邮箱的 8 位验证码。"; code.Focus(); return; }
            working(true);
            status.Text = signup ? "正在验证邮箱…" : "正在登录…";
            try
            {
                if (signup)
                {
                    await Host.api.Json("POST", "/api/account/access", new JObject { ["action"] = "signup", ["email"] = address, ["password"] = password.Password, ["challenge"] = challenge, ["code"] = code.Text });
                    // Switching to sign-in mode right after creation means a failing login step
                    // leaves the dialog in login mode, not repeating signup.
                    mode(false);
                    status.Text = "账号已创建，正在登录…";
                }
                await Host.api.Json("POST", "/api/account", new JObject { ["email"] = address, ["password"] = password.Password });
                Host.api.Remember();
                password.Clear();
                // Controls are re-enabled before closing; finally calls working(false) again,
                // which covers the error path.
                working(false);
                dialog.Close();
                await Host.Refresh();
                Host.Input.Focus();
                // The optional callback runs only after the refresh has finished.
                if (afterSignIn != null) afterSignIn();
            }
            catch (Exception exception) { status.Text = Error(exception); }
            finally { working(false); }
        }
    }

    /// <summary>
    /// activeExport holds the token source of the running export and doubles as the busy flag;
    /// owner and epoch pin the account the dialog belongs to.
    /// </summary>
    private sealed class AccountExportDialog
    {
        public string owner;
        public long epoch;
        public Window window;
        public TextBlock status;
        public Button save;
        public CancellationTokenSource activeExport;
        public Func<bool> current;
        public Chat Host;

        public void Close()
        {
            window.Close();
        }

        public void CancelExport(object sender, EventArgs e)
        {
            if (activeExport != null) activeExport.Cancel();
        }

        public bool IsCurrent()
        {
            // Goes false once the window is hidden or the api's owner or owner version differs
            // from the captured values.
            return window.IsVisible && Host.api.Owner == owner && Host.api.OwnerVersion == epoch;
        }

        public async void OnExportClick(object sender, RoutedEventArgs e)
        {
            // A non-null activeExport means an export is already running, so a second click is
            // ignored.
            if (!current() || activeExport != null) return;
            var dialog = new SaveFileDialog
            {
                Title = "保存账户数据",
                Filter = "JSON 文件 (*.json)|*.json",
                DefaultExt = ".json",
                FileName = "Yonder-Works-账户数据-" + DateTime.Now.ToString("yyyy-MM-dd") + ".json"
            };
            // Rechecked because the account may change while the modal save dialog is open.
            if (dialog.ShowDialog(window) != true || !current()) return;
            string candidate = null;
            // The source cancels itself after three minutes, which aborts both the download and
            // the verification step.
            using (var cancellation = new CancellationTokenSource(TimeSpan.FromMinutes(3)))
            {
                try
                {
                    activeExport = cancellation;
                    save.IsEnabled = false;
                    var target = new FileInfo(dialog.FileName);
                    // The existence and timestamp are recorded so a change to the chosen file
                    // during the export can be detected before it is overwritten.
                    var targetExisted = target.Exists;
                    var targetStamp = targetExisted ? target.LastWriteTimeUtc : DateTime.MinValue;
                    // The temporary file sits in the target's directory so the final move or
                    // replace stays within one folder.
                    var temporary = Path.Combine(target.DirectoryName, ".yonder-" + Guid.NewGuid().ToString("N") + ".tmp");
                    status.Text = "正在导出…";
                    using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None, 65536, true))
                    {
                        // Set only after CreateNew succeeds, so finally deletes only a file this
                        // method created.
                        candidate = temporary;
                        await Host.api.DownloadAccountExport(owner, stream, cancellation.Token);
                    }
                    await Task.Run(() => VerifyAccountExport(temporary, owner), cancellation.Token);
                    cancellation.Token.ThrowIfCancellationRequested();
                    // Returning here leaves candidate set, so finally removes the temporary file.
                    if (!current()) return;
                    target.Refresh();
                    if (targetExisted)
                    {
                        // For example, if another program rewrote the file meanwhile, its write
                        // time no longer matches and the export stops rather than replace it.
                        if (!target.Exists || target.LastWriteTimeUtc != targetStamp)
                            throw new IOException("所选文件已变化，请重新选择保存位置。");
                        File.Replace(candidate, target.FullName, null);
                    }
                    else
                        File.Move(candidate, target.FullName);
                    // Cleared so finally does not delete the file that now sits at the target
                    // path.
                    candidate = null;
                    status.Text = "已保存 " + target.Name;
                }
                catch (Exception exception)
                {
                    if (current()) status.Text = "导出未完成。" + Error(exception);
                }
                finally
                {
                    if (candidate != null)
                        try { File.Delete(candidate); }
                        catch (IOException) { if (current()) status.Text = "临时文件未清理：" + candidate; }
                        catch (UnauthorizedAccessException) { if (current()) status.Text = "临时文件未清理：" + candidate; }
                    activeExport = null;
                    if (current()) save.IsEnabled = true;
                }
            }
        }
    }

    private sealed class AccountFilePickerState
    {
        public string owner;
        public string thread;
        public long version;
        public Window dialog;
        public TextBox search;
        public StackPanel files;
        public TextBlock notice;
        public Func<bool> current;
        public string query;
        public JArray projectFiles;
        public JArray rows;
        public Action show;
        public Chat Host;

        public void CloseDialog()
        {
            dialog.Close();
        }

        public bool IsCurrent()
        {
            // Also requires that the chat's active thread is still the one the picker was opened
            // for.
            return dialog.IsVisible && owner == Host.api.Owner && version == Host.api.OwnerVersion && thread == (string)Host.active["id"];
        }

        /// <summary>
        /// Rebuilds one button per row whose name contains the search text, ignoring case; an empty
        /// search matches every row because IndexOf returns 0.
        /// </summary>
        public void RenderFiles()
        {
            files.Children.Clear();
            foreach (var file in rows.OfType<JObject>().Where(f => ((string)f["name"] ?? "").IndexOf(search.Text, StringComparison.OrdinalIgnoreCase) >= 0))
            {
                var id = (string)file["id"];
                var name = (string)file["name"];
                var inProject = projectFiles.Values<string>().Contains(id);
                var label = name + " · " + (inProject ? "项目资料" : "账号资料库");
                // The button is created with an empty handler; the real click handler is attached
                // below.
                var button = ActionButton(label, delegate { });
                button.HorizontalAlignment = HorizontalAlignment.Stretch;
                files.Children.Add(button);
                button.Click += async delegate
                {
                    if (!current()) return;
                    // The size from the listing is checked before any download: 16001 bytes is
                    // refused, 16000 is allowed.
                    if (file.Value<long>("size") > 16000L) { notice.Text = name + " · 请选择 16 KB 以内的文本文件。"; return; }
                    files.IsEnabled = false;
                    search.IsEnabled = false;
                    notice.Text = "正在读取 " + name;
                    try
                    {
                        // query already carries its parameters, so the id is appended with an
                        // ampersand.
                        var exact = await Host.api.Json("GET", query + "&action=visible&id=" + Uri.EscapeDataString(id));
                        if (!current()) return;
                        var f = exact["file"] as JObject;
                        // The fetched file must match the listed id and sha256; any difference
                        // means it changed after the listing was loaded.
                        if (f == null || (string)f["id"] != id || (string)f["sha256"] != (string)file["sha256"] || f["content"] == null || f["content"].Type != JTokenType.String) throw new IOException("文件已变化，请重新打开资料库。");
                        var text = (string)f["content"];
                        // Rechecked on the actual UTF-8 byte count: 6000 Chinese characters take
                        // 18000 bytes and are refused.
                        if (Encoding.UTF8.GetByteCount(text) > 16000) throw new IOException("请选择 16 KB 以内的文本文件。");
                        Host.AppendDraftFiles(new[] { new JObject { ["id"] = id, ["name"] = name, ["content"] = text, ["selectedFrom"] = inProject ? "project" : "library" } });
                        Host.Save(); Host.Note(""); Host.Render(); dialog.Close();
                    }
                    catch (Exception exception) { if (current()) notice.Text = name + " · " + Error(exception); }
                    finally { if (current()) { files.IsEnabled = true; search.IsEnabled = true; } }
                };
            }
            // An empty panel means no files at all when rows is empty, otherwise that the search
            // filtered everything out.
            notice.Text = files.Children.Count == 0 ? rows.Count == 0 ? "还没有已保存的文件。" : "没有匹配的文件。" : "";
        }

        public void OnSearchChanged(object sender, TextChangedEventArgs e)
        {
            show();
        }

        public async void OnDialogLoaded(object sender, RoutedEventArgs e)
        {
            try
            {
                // The list is fetched once per dialog; later searches only filter the stored rows.
                var list = await Host.api.Json("GET", query);
                if (!current()) return;
                rows = (JArray)list["files"];
                show();
                search.Focus();
            }
            catch (Exception exception) { if (current()) notice.Text = Error(exception); }
        }
    }
}

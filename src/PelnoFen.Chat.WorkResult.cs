namespace PelnoFen;

using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using Markdig;
using Newtonsoft.Json.Linq;

internal sealed partial class Chat
{
    private static readonly Dictionary<string, BitmapImage> replyMarks = new Dictionary<string, BitmapImage>();
    private static readonly HashSet<string> LegacyVision = LoadLegacyVision();

    /// <summary>
    /// Falls back to a fixed name when the suggested name is empty, holds a character invalid in
    /// file names, or is not .md, .txt or .json (any case).
    /// </summary>
    private static string ResultName(JObject preview)
    {
        string name = (string)preview.SelectToken("delivery.file.name")
            ?? (string)preview["suggestedName"] ?? "";
        if (name.Length == 0 || name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0
            || !new[] { ".md", ".txt", ".json" }.Contains(Path.GetExtension(name), StringComparer.OrdinalIgnoreCase))
            return "工作成果.txt";
        return name;
    }

    /// <summary>
    /// Asks the server for a share link for this task generation, allowing 90000 ms, then shows it
    /// as a QR code at error-correction level Q.
    /// </summary>
    private async Task WorkShare(Window parent, string owner, JObject snapshot, string path)
    {
        string generation = Str(snapshot["generation"]);
        JObject link = await api.Post(path, new JObject
        {
            ["taskId"] = Str(snapshot["id"]), ["generation"] = generation
        }, 90000);
        byte[] png = new QRCoder.PngByteQRCode(new QRCoder.QRCodeGenerator().CreateQrCode(
            Str(link["url"]), QRCoder.QRCodeGenerator.ECCLevel.Q)).GetGraphic(6);
        var image = new BitmapImage();
        image.BeginInit();
        // OnLoad decodes the PNG during EndInit, so the image does not depend on the memory stream
        // afterwards.
        image.CacheOption = BitmapCacheOption.OnLoad;
        image.StreamSource = new MemoryStream(png);
        image.EndInit();
        await Share(image,
            "若仍无法扫码，请使用「复制链接」，在电脑浏览器订阅 Yonder Works。",
            parent, "分享工作成果", null, false, false, Str(snapshot["status"]));
    }

    /// <summary>
    /// Detail dialog for one task. Succeeded tasks load their result on open; other tasks are bound
    /// to live execution updates instead.
    /// </summary>
    private void ShowWorkResult(Window parent, string owner, JObject task, JObject project, int? ordinal)
    {
        const double mark = 28;
        const double open = 8;
        const double horizontalPadding = 22;
        var body = new StackPanel { Margin = new Thickness(horizontalPadding, 16, horizontalPadding, 12) };
        var dialog = Dialog("工作详情", body, 570);
        dialog.Owner = parent;
        dialog.Width = Math.Min(680, SystemParameters.WorkArea.Width);
        // The dialog's scroll viewer is lifted out and re-hosted in a dock panel so the footer
        // stays pinned below the scrolling body.
        var viewport = (ScrollViewer)dialog.Content;
        dialog.Content = null;
        var shell = new DockPanel();
        dialog.Content = shell;
        var footer = new StackPanel { Margin = new Thickness(22, 8, 22, 16) };
        DockPanel.SetDock(footer, Dock.Bottom);
        shell.Children.Add(footer);
        shell.Children.Add(viewport);
        var status = new TextBlock
        {
            Text = WorkStatus(task, ordinal),
            Margin = new Thickness(0, 0, 0, 6)
        };
        status.SetResourceReference(TextBlock.ForegroundProperty, "MutedBrush");
        body.Children.Add(status);
        body.Children.Add(new TextBlock
        {
            Text = (string)task["goal"],
            FontSize = 21,
            FontWeight = FontWeights.SemiBold,
            TextWrapping = TextWrapping.Wrap
        });
        var reportArea = new ContentControl();
        body.Children.Add(reportArea);
        string displayed = null;
        bool formatted = false;
        Action<string, bool> showContent = (value, renderMarkdown) =>
        {
            // Markdown is rendered only when this result is marked as formatted and the caller
            // asks for it; otherwise the text is shown plainly.
            reportArea.Content = BoundMarkdown(value, formatted && renderMarkdown,
                dialog, mark, open);
            displayed = value;
        };

        var info = new TextBlock { TextWrapping = TextWrapping.Wrap };
        AutomationProperties.SetLiveSetting(info, AutomationLiveSetting.Polite);
        footer.Children.Add(info);
        string basePath = "/api/agent/tasks?expectedAccountId=" + Uri.EscapeDataString(owner)
            + "&id=" + WorkParam(task, "id");
        var links = new WrapPanel();
        footer.Children.Add(links);
        links.Children.Add(ActionButton("原项目与资料", () =>
            new ProjectFiles(api, win, owner, (string)project["id"],
                "任务：" + (string)task["goal"], ExecutorName(WorkActor(task)),
                get: id => api.Get(basePath + "&taskId=" + Uri.EscapeDataString((string)task["id"])
                    + "&fileId=" + Uri.EscapeDataString(id)),
                displayPath: path => path.StartsWith("/external/") ? "3D 打印项目资料"
                    : path.StartsWith("/inputs/") ? "随此请求发送的参考附件" : null).Show(dialog)));
        var read = ActionButton("重新读取成果", () => { });
        var download = ActionButton("下载成果", () => { });
        var deliver = ActionButton("确认保存到项目", () => { });
        // Saving is the durable result action. Reading remains a refresh.
        WorkPrimary(deliver);
        links.Children.Add(deliver);
        links.Children.Add(download);
        links.Children.Add(read);
        var share = ActionButton("分享已保存的成果", () => { });
        links.Children.Add(share);
        share.Visibility = Visibility.Collapsed;
        var back = ActionButton(WorkBackLabel(parent), () => dialog.DialogResult = false);
        back.IsCancel = true;
        links.Children.Add(back);
        var resultTools = new[] { read, download, deliver };
        foreach (var child in resultTools) child.Visibility = Visibility.Collapsed;
        JObject preview = null;
        Func<Task> refresh = null;
        share.Click += async (_, _) =>
        {
            try { await WorkShare(parent, owner, task, basePath + "&action=share-link"); }
            catch (ApiError apiError) { info.Text = apiError.Message; }
        };
        read.Click += async (_, _) =>
        {
            read.IsEnabled = false;
            try
            {
                preview = await api.Get(basePath + "&action=preview");
                await refresh();
                // A readable preview whose content still ends in a backtick pair after nonce
                // assertions are stripped is taken as truncated, so the user gets a hint about
                // sharing.
                if ((preview?["readable"] as JValue)?.Value as bool? == true
                    && Markup.StripNonceAssertions(Str(preview["content"]) ?? "")
                        .Trim().EndsWith("``", StringComparison.Ordinal))
                    info.Text = "已读取成果。如果分享被拒绝，请先请 尤迪特之仓 重新整理；旧成果才可能需要重新读取。";
            }
            catch (ApiError error) { user(error.Message); }
            finally { read.IsEnabled = !((preview?["readable"] as JValue)?.Value as bool? == true); }
        };
        deliver.Click += async (_, _) =>
        {
            deliver.IsEnabled = false;
            try
            {
                // Saving requires membership; the catch below re-prompts if the server still
                // rejects the post for that reason.
                if (!await EnsureMembership(parent))
                    return;
                JObject receipt = await api.Post(basePath + "&action=deliver");
                await refresh();
                // An already-delivered result only reveals the share button; a fresh save goes
                // straight into the share flow.
                if ((receipt?["alreadyDelivered"] as JValue)?.Value as bool? == true)
                    share.Visibility = Visibility.Visible;
                else
                    await WorkShare(parent, owner, task, basePath + "&action=share-link");
                info.Text = (receipt?["alreadyDelivered"] as JValue)?.Value as bool? == true
                    ? "这项子工作已保存到原项目，可直接分享。"
                    : "成果已保存到原项目：" + Str(receipt.SelectToken("target.file.name"));
                deliver.Visibility = Visibility.Collapsed;
            }
            catch (ApiError error) when (error.Code == "membership_required") { await EnsureMembership(parent); }
            catch (ApiError error) { user(error.Message, "保存成果"); }
            finally { deliver.IsEnabled = true; }
        };
        refresh = async () =>
        {
            // An account or project switch during the read makes the detail
            // view stale; never paint it as a peer of the current route.
            task = await api.GetCurrent("/api/agent/tasks/" + WorkParam(task, "id"));
            // A null task means the read did not apply to the current route, so nothing is
            // painted.
            if (task == null)
                return;
            JToken result = task["result"];
            ProjectWorkRules.Normalize(task);
            string content;
            bool defaultingToDraft = false;
            // A non-string result with no text falls back to task["result"] read after
            // normalisation, which marks it as a defaulted historical draft.
            if (result?.Type == JTokenType.String || result.AsString().Length > 0)
            {
                defaultingToDraft = result.AsString().Length == 0;
                content = (string)(defaultingToDraft ? task["result"] : result);
            }
            else
                content = "";
            content = MediaRefs.SaferSameSourceImages(content);
            content = MediaRefs.TransientImageNotice(content, Str(task["canvasId"]));
            // The links are rebuilt in a fixed order on every refresh, so the buttons cannot pile
            // up across repeated reads.
            Reset(links);
            bool delivered = REnum((JObject)task, "deliveryStatus") == "delivered";
            foreach (var child in resultTools) child.Visibility = Visibility.Visible;
            // Download is hidden for drafts; the next line hides read in every case regardless of
            // this assignment.
            download.Visibility = read.Visibility = REnum((JObject)task, "deliveryStatus") == "draft" ? Visibility.Collapsed : Visibility.Visible;
            read.Visibility = Visibility.Collapsed;
            deliver.Visibility = !delivered ? Visibility.Visible : Visibility.Collapsed;
            share.Visibility = delivered ? Visibility.Visible : Visibility.Collapsed;
            links.Children.Add(ActionButton("原项目与资料", () =>
                new ProjectFiles(api, win, owner, (string)project["id"],
                    "任务：" + (string)task["goal"], ExecutorName(WorkActor(task)),
                    get: id => api.Get(basePath + "&taskId=" + Uri.EscapeDataString((string)task["id"])
                        + "&fileId=" + Uri.EscapeDataString(id)),
                    displayPath: path => path.StartsWith("/external/") ? "3D 打印项目资料"
                        : path.StartsWith("/inputs/") ? "随此请求发送的参考附件" : null).Show(dialog)));
            links.Children.Add(share);
            links.Children.Add(download);
            links.Children.Add(deliver);
            links.Children.Add(read);
            links.Children.Add(back);
            // A blocked preview with a message shows that message instead of the content.
            if (WorkCloud.STATUS(preview) == WorkCloud.Status.Blocked
                && Str(preview["message"]) is { } previewError)
                info.Text = previewError;
            else
                showContent(content, WorkCloud.STATUS(preview) == WorkCloud.Status.Ready);
            if (WorkCloud.STATUS(preview) == WorkCloud.Status.Blocked
                && Str(preview["message"]) is { } blocked)
                info.Text = blocked;
            else if (WorkCloud.STATUS(preview) == WorkCloud.Status.Ready)
                info.Text = "已读取成果。";
            else if (Str(preview?["action"]) == "request_delivery"
                || delivered && REnum((JObject)task, "deliveryStatus") != "evicted")
                info.Text = delivered ? "这项子工作已由你在 3D 打印聊天应用中确认保存。"
                    : string.IsNullOrWhiteSpace(content) ? (string)task["resultPreview"]
                        : defaultingToDraft ? "这是历史截断草稿，尚未经你确认保存到项目。"
                        : "这是尚未保存到项目的草稿。";
        };
        Func<JObject, Task> tryRefresh = async data =>
        {
            var value = WorkCloud.STATUS(data);
            switch (value)
            {
                // Absent clears the task and content but keeps the current buttons.
                case WorkCloud.Status.Absent:
                    task = null;
                    showContent(null, false);
                    break;
                case WorkCloud.Status.Missing:
                case WorkCloud.Status.Replaced:
                case WorkCloud.Status.Blocked:
                    // Missing also drops the content; Replaced and Blocked keep what is shown but
                    // reduce the footer to a single close button.
                    if (value == WorkCloud.Status.Missing)
                    {
                        task = null;
                        showContent(null, false);
                    }
                    links.Children.Clear();
                    links.Children.Add(ActionButton("关闭详情", () => dialog.DialogResult = true));
                    info.Text = Str(data?["message"]) ?? "详情不可用。";
                    break;
                default:
                    await refresh();
                    break;
            }
        };
        if ((string)task["status"] == "succeeded")
            dialog.Loaded += async (_, _) => { try { await tryRefresh(task); } catch (ApiError) { } };
        else
            BindWorkExecution(dialog, owner, task, ordinal, status, showContent, info, links, tryRefresh);
        download.Click += async (_, _) => await DownloadWorkResult(dialog, basePath, preview);
        dialog.ShowDialog();
    }

    private static bool HasId(JObject f) => f["id"] != null;

    private static JToken CloneJson(JObject f) => f.DeepClone();

    private static bool HasReviewOrCanvas(JToken m) => m["review"] != null || m["canvasId"] != null;

    private static IEnumerable<JToken> GetImages(JObject m) => m["images"] as JArray ?? new JArray();

    private static int DataUrlLength(JToken m) => ((string)m["dataUrl"] ?? "").Length;

    private static bool ContentTooLong(JToken m) => ((string)m["content"]).Length
        > ((string)m["role"] == "assistant" ? 1_000_000 : 20_000);

    private bool IsOtherVisibleWindow(Window w) => w != win && w.IsVisible;

    private bool IsOtherVisibleDialog(Window w) => w != win && w.IsVisible;

    private bool IsOtherVisibleOverlay(Window w) => w != win && w.IsVisible;
}

/*
 * Shows a modal detail view for one task: its status line, goal and a report area that scroll,
 * with a fixed footer for messages and actions. ReportDialogState holds the dialog's controls and
 * request path, and ArtifactView loads, shows, downloads, delivers and shares the result through
 * it. A succeeded task reads its preview on Loaded, and any other status is handed to
 * BindWorkExecution. The static helpers pick a result file name and test JSON message fields.
 */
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
    /// <summary>
    /// Static, so one cache and one set serve every Chat instance; LegacyVision is loaded once when
    /// the type initialises.
    /// </summary>
    private static readonly Dictionary<string, BitmapImage> replyMarks = new Dictionary<string, BitmapImage>();
    private static readonly HashSet<string> LegacyVision = LoadLegacyVision();

    /// <summary>
    /// delivery.file.name wins over suggestedName. The name falls back to "工作成果.txt" when it is
    /// empty, has an invalid file-name character, or has an extension other than .md, .txt or .json
    /// (case ignored). So "notes.MD" is kept, while "a/b.md" and "data.csv" fall back.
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

    private void ShowWorkResult(Window parent, string owner, JObject task, JObject project, int? ordinal, bool readOnly = false)
    {
        const double horizontalPadding = 22;
        var body = new StackPanel { Margin = new Thickness(horizontalPadding, 16, horizontalPadding, 12) };
        var dialog = Dialog("工作详情", body, 570);
        dialog.Owner = parent;
        dialog.Width = Math.Min(680, SystemParameters.WorkArea.Width);
        // Dialog wraps the body in a ScrollViewer. Clearing Content detaches it, since a WPF
        // element can have only one logical parent, so it can be re-hosted beside a footer that
        // stays outside the scrolled area.
        var viewport = (ScrollViewer)dialog.Content;
        dialog.Content = null;
        var shell = new DockPanel();
        dialog.Content = shell;
        var footer = new StackPanel { Margin = new Thickness(horizontalPadding, 8, horizontalPadding, 16) };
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
        var info = new TextBlock { TextWrapping = TextWrapping.Wrap };
        AutomationProperties.SetLiveSetting(info, AutomationLiveSetting.Polite);
        footer.Children.Add(info);
        // The owner and task id are sent as query parameters, and the owner is escaped.
        string basePath = "/api/agent/tasks?expectedAccountId=" + Uri.EscapeDataString(owner)
            + "&id=" + WorkParam(task, "id");
        var links = new WrapPanel();
        footer.Children.Add(links);
        var r = new ReportDialogState { Host = this, owner = owner, task = task, project = project, dialog = dialog, reportArea = reportArea, info = info, basePath = basePath };
        var a = new ArtifactView { Report = r };
        links.Children.Add(ActionButton("原项目与资料", r.ShowSources));
        // These start with empty actions, and their handlers are attached further down.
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
        // Read, download and deliver start collapsed; share was collapsed above.
        foreach (var child in new[] { read, download, deliver }) child.Visibility = Visibility.Collapsed;
        r.read = read; r.download = download; r.deliver = deliver; r.share = share; r.showContent = r.DisplayText; a.refresh = a.LoadPreview;
        // Read-only views take deliver and share out of the panel, so the handlers attached to
        // them cannot be reached.
        if (readOnly) { links.Children.Remove(deliver); links.Children.Remove(share); }
        share.Click += a.OnShareClick;
        read.Click += async (_, _) => await a.LoadPreview();
        // Deliver stays disabled through the membership check and the DeliverArtifact call. Any
        // exception is shown in info, and the button is re-enabled in finally.
        deliver.Click += async (_, _) => { deliver.IsEnabled = false; try { if (await EnsureMembership(dialog)) a.DeliverArtifact(); } catch (Exception ex) { info.Text = Error(ex); } finally { deliver.IsEnabled = true; } };
        // Only a succeeded task has a result to preview at once; any other status is handed to
        // BindWorkExecution with the status line and footer controls.
        if ((string)task["status"] == "succeeded")
            dialog.Loaded += async (_, _) => await a.LoadPreview();
        else
            BindWorkExecution(dialog, owner, task, ordinal, status, r.showContent, info, links, a.ShowResult, readOnly);
        download.Click += (_, _) => a.DownloadArtifact();
        dialog.ShowDialog();
    }

    private static bool HasId(JObject f) => f["id"] != null;

    private static JToken CloneJson(JObject f) => f.DeepClone();

    private static bool HasReviewOrCanvas(JToken m) => m["review"] != null || m["canvasId"] != null;

    private static IEnumerable<JToken> GetImages(JObject m) => m["images"] as JArray ?? new JArray();

    private static int DataUrlLength(JToken m) => ((string)m["dataUrl"] ?? "").Length;

    /// <summary>
    /// The limit is 1,000,000 characters for assistant messages and 20,000 for any other role, so a
    /// 20,001-character user message is too long.
    /// </summary>
    private static bool ContentTooLong(JToken m) => ((string)m["content"]).Length
        > ((string)m["role"] == "assistant" ? 1_000_000 : 20_000);

    /// <summary>
    /// Excludes the main window win and any window that is hidden.
    /// </summary>
    private bool IsOtherVisibleWindow(Window w) => w != win && w.IsVisible;
}

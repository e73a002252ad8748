using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Newtonsoft.Json.Linq;

namespace PelnoFen;

internal sealed partial class Chat
{
    void JumpToLatest() => Get<ScrollViewer>("Scroll").ScrollToEnd();
    void ReaderScrolled(object sender, ScrollChangedEventArgs e)
    {
        var scroll = (ScrollViewer)sender;
        // The jump button shows when 48 or more pixels remain below. Example: ScrollableHeight
        // 1000 at offset 960 leaves 40, so it stays hidden.
        Get<Button>("JumpLatest").Visibility = scroll.ScrollableHeight - scroll.VerticalOffset >= 48 ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>Fades to the opacity (at once when animations are off); the final value is also the base value.</summary>
    static void FadeTo(FrameworkElement element, double opacity, int milliseconds = 120)
    {
        double from = element.Opacity;
        // The base value is set first. When the animation argument is null, BeginAnimation clears
        // any running animation and the element rests at this value.
        element.Opacity = opacity;
        // Animation is skipped when client-area animation is off or high contrast is on.
        element.BeginAnimation(UIElement.OpacityProperty, !SystemParameters.ClientAreaAnimation || SystemParameters.HighContrast ? null : new DoubleAnimation(from, opacity, TimeSpan.FromMilliseconds(milliseconds)));
    }

    void Copy(string text)
    {
        // SetText rejects null, hence the empty fallback. ExternalException covers a clipboard
        // that another process is holding.
        try { Clipboard.SetText(text ?? ""); Note("已复制。"); }
        catch (ExternalException) { Note("无法复制，请再试一次。"); }
    }

    /// <summary>The "More" menu of the conversation.</summary>
    void Menu()
    {
        var more = Get<Button>("More");
        var menu = new ContextMenu { PlacementTarget = more };
        var scope = new ChatMenuScope { menu = menu, more = more, chat = this };
        more.ContextMenu = menu;
        menu.Closed += scope.OnMenuClosed;
        string id = (string)active["id"];
        // A pending entry for this id replaces rename with retry and save-as-new.
        bool pending = ((JObject)state["pending"]).Property(id) != null;
        Item(menu, "刷新", RefreshCommand);
        if (api.Owner != "" && !string.IsNullOrWhiteSpace(Input.Text)) Item(menu, "用草稿新建工作", new SendDraftContext { scope = scope, owner = api.Owner }.SendDraft);
        if (api.Owner != "" && remote[id] != null) Item(menu, "复制对话链接", new ShareLinkContext { scope = scope, sessionId = id, owner = api.Owner }.CopyShareLink);
        if (api.Owner != "" && pending) { Item(menu, "重试同步", RetrySyncCommand); Item(menu, "将本机版本另存为新对话", SaveConflictCommand); }
        if (api.Owner != "" && remote[id] != null && !pending) Item(menu, "重命名", RenameDialog);
        // Delete is offered only for conversations found in Sessions, whether signed in or not.
        if (Service.Find(Sessions, id) != null) Item(menu, "删除对话", Delete);
        menu.IsOpen = true;
    }

    void AppendDraftFiles(IEnumerable<JObject> files) => StoreDraftFiles(active, DraftFiles(active).Concat(files).ToList());

    /// <summary>Images are read through ChatImages.Read; text files are read inline (at most 16,000 UTF-8 bytes each).</summary>
    void AttachPaths(string[] paths)
    {
        var added = new List<JObject>();
        try
        {
            // The whole batch is all-or-nothing. Any failure is caught before AppendDraftFiles, so
            // no file from it is attached.
            foreach (var path in paths)
            {
                if (ChatImages.IsImagePath(path)) { added.Add(ChatImages.Read(path)); continue; }
                string text = File.ReadAllText(path);
                // The limit counts bytes, not characters. Example: 6,000 CJK characters at 3 bytes
                // each make 18,000 bytes and are refused.
                if (Encoding.UTF8.GetByteCount(text) > 16000) throw new IOException(Path.GetFileName(path) + " · 请选择 16 KB 以内的文本文件。");
                added.Add(new JObject { ["id"] = Id(), ["name"] = Path.GetFileName(path), ["content"] = text, ["selectedFrom"] = "device" });
            }
        }
        catch (Exception e) { Note(Error(e)); return; }
        AppendDraftFiles(added);
        Note("");
        Save();
        Render();
    }

    /// <summary>Lists several draft files, each with its own remove button; one file is shown by DraftImage and FileLabel.</summary>
    void RenderFileList(List<JObject> files)
    {
        var list = Get<StackPanel>("FileList");
        list.Children.Clear();
        // With one file or none, this list stays hidden.
        list.Visibility = files.Count > 1 ? Visibility.Visible : Visibility.Collapsed;
        if (files.Count < 2) return;
        foreach (var file in files)
        {
            string from = (string)file["selectedFrom"], name = (string)file["name"] ?? "附件";
            var row = new DockPanel { Margin = new Thickness(0, 2, 0, 2) };
            // Removal matches by reference, so entries with equal names or content are told apart.
            var remove = ActionButton("移除", () => { var rest = DraftFiles(active); rest.RemoveAll(f => ReferenceEquals(f, file)); StoreDraftFiles(active, rest); Note(""); Save(); Render(); });
            remove.IsEnabled = !Busy;
            AutomationProperties.SetName(remove, "移除附件：" + name);
            DockPanel.SetDock(remove, Dock.Right);
            row.Children.Add(remove);
            row.Children.Add(new TextBlock { Text = name + (from == "project" ? " · 项目资料" : from == "library" ? " · 账号资料库" : " · 本机文件"), VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis });
            list.Children.Add(row);
        }
    }

    /// <summary>Opens the account library to attach one text file of at most 16 KB.</summary>
    void ChooseAccountFile()
    {
        var panel = new StackPanel { Margin = new Thickness(20) };
        var picker = new AccountFilePickerState
        {
            Host = this, owner = api.Owner, thread = (string)active["id"], version = api.OwnerVersion,
            search = new TextBox(), files = new StackPanel(), rows = new JArray(),
            notice = new TextBlock { Text = "正在读取资料库…", TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 8) },
            query = "/api/files?expectedAccountId=" + Uri.EscapeDataString(api.Owner),
            projectFiles = Service.Find(projects, (string)active["projectId"])?["fileIds"] as JArray ?? new JArray()
        };
        picker.dialog = Dialog("账号资料库", panel, 480);
        picker.current = picker.IsCurrent;
        picker.show = picker.RenderFiles;
        picker.search.Style = (Style)win.FindResource("DialogField");
        AutomationProperties.SetName(picker.search, "搜索文件");
        picker.search.TextChanged += picker.OnSearchChanged;
        picker.dialog.Loaded += picker.OnDialogLoaded;
        panel.Children.Add(picker.search);
        panel.Children.Add(picker.notice);
        panel.Children.Add(picker.files);
        panel.Children.Add(ActionButton("返回对话", picker.CloseDialog));
        picker.dialog.ShowDialog();
    }

    /// <summary>Shows the cited line of an attached file: its CSV fields, or the line with its neighbours.</summary>
    void ShowSourceLine(JObject file, int line)
    {
        string name = (string)file["name"] ?? "附件";
        // The split accepts CRLF, CR and LF endings alike.
        string[] lines = Regex.Split((string)file["content"] ?? "", @"\r\n|\r|\n");
        var fields = ChatSourceLines.Fields(name, lines, line);
        int first = Math.Max(1, line - 2), last = Math.Min(lines.Length, line + 2);
        string text = fields != null ? string.Join("\n", fields.Select(pair => pair.Key + "：" + pair.Value))
            : string.Join("\n", Enumerable.Range(first, Math.Max(0, last - first + 1)).Select(n => (n == line ? "▶ " : "   ") + n + "  " + lines[n - 1]));
        var stack = new StackPanel { Margin = new Thickness(20) };
        Window dialog = Dialog(name + " · 第" + line + "行", stack, 360);
        // A read-only TextBox keeps the text selectable and copyable.
        stack.Children.Add(new TextBox { Text = text, IsReadOnly = true, TextWrapping = TextWrapping.Wrap, BorderThickness = new Thickness(0), Background = Brushes.Transparent });
        stack.Children.Add(ActionButton("返回回答", () => dialog.Close()));
        dialog.ShowDialog();
    }
}

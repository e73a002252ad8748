/*
 * Turns a Markdown reply into a themed WPF FlowDocument. Document runs Markdig with raw HTML
 * disabled, wraps the output in one root and parses it as XML. Blocks then walks the block
 * elements into paragraphs, lists, code blocks with copy buttons and tables, and SpanOf converts
 * inline nodes recursively. Two optional callbacks let the caller supply its own inlines for
 * "#yw-" links and for file/line table cells. LayoutTables is a separate step, run on a
 * RichTextBox that already holds the document.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Media;
using System.Xml;
using System.Xml.Linq;
using Markdig;

namespace PelnoFen;

/// <summary>
/// 把回复体渲染成 FlowDocument。Markdown 先被渲染成 HTML，再作为 XML 转成下面这棵 WPF 树。
/// </summary>
internal static class Reading
{
    static readonly Markdig.MarkdownPipeline Pipeline =
        new Markdig.MarkdownPipelineBuilder().DisableHtml().UsePipeTables().UseCjkFriendlyEmphasis().Build();

    /// <summary>把 Markdown 的一行渲染成 Inline 序列。element 的类型决定样式：
    /// strong 加粗、em 斜体、code 等宽打底、a 带链接；br（硬换行）折成 LineBreak。</summary>
    static Inline SpanOf(XNode n, Func<string, Inline>? source)
    {
        if (n is XText t) return new Run(t.Value);
        if (n is not XElement e) return new Run("");
        if (e.Name.LocalName == "br") return new LineBreak();
        // Elements other than strong and em start as a plain Span, so code, links and unknown tags
        // still keep their children.
        var s = e.Name.LocalName switch
        {
            "strong" => new Bold(),
            "em" => new Italic(),
            _ => new Span(),
        };
        if (e.Name.LocalName == "code")
        {
            s.FontFamily = new FontFamily("Consolas");
            s.SetResourceReference(TextElement.BackgroundProperty, "CodeBrush");
        }
        if (e.Name.LocalName == "a")
        {
            string? href = (string?)e.Attribute("href");
            // A "#yw-" anchor goes to the caller's callback first; a non-null result replaces the
            // whole element, children included, while null falls through to ordinary link
            // handling.
            if (source is not null && href is not null && href.StartsWith("#yw-", StringComparison.Ordinal))
            {
                var sourceLink = source(href);
                if (sourceLink is not null) return sourceLink;
            }
            // Only absolute http or https addresses become clickable, with the host as tooltip;
            // relative, mailto or other hrefs stay a plain Span showing their text.
            if (Uri.TryCreate(href, UriKind.Absolute, out var url) &&
                url.Scheme is "https" or "http")
            {
                var link = new Hyperlink { ToolTip = url.Host };
                link.SetResourceReference(TextElement.ForegroundProperty, "AccentBrush");
                link.Click += (_, _) => System.Diagnostics.Process.Start(url.AbsoluteUri);
                s = link;
            }
        }
        // Children go into whatever s ended as, so a link's text lands inside the Hyperlink.
        foreach (var child in e.Nodes()) s.Inlines.Add(SpanOf(child, source));
        return s;
    }

    /// <summary>按单元格文字量出每列宽度（48 到 224），再让超出视口的部分随水平滚动挪动各块的边距。</summary>
    internal static void LayoutTables(RichTextBox body)
    {
        var document = body.Document;
        var widths = new Dictionary<Table, double>();
        var tableFace = new Typeface(document.FontFamily, FontStyles.Normal, FontWeights.SemiBold, FontStretches.Normal);
        // Passing the DPI scale makes text measurement match the screen's pixel density.
        double scale = System.Windows.Media.VisualTreeHelper.GetDpi(body).PixelsPerDip;
        const double rowInset = 8;
        foreach (var table in document.Blocks.OfType<Table>())
        {
            double width = 0;
            for (int column = 0; column < table.Columns.Count; column++)
            {
                // Each column starts at 48 and grows to the widest cell's semibold text width,
                // rounded up, plus 24, capped at 224; a cell measuring 100.3 gives 125. Reaching
                // the cap stops scanning that column.
                double natural = 48;
                // Only the first row group is read; MarkdownTable puts header and body rows into
                // that single group. Rows too short for this column are skipped.
                foreach (TableRow row in table.RowGroups[0].Rows)
                {
                    if (column >= row.Cells.Count) continue;
                    var cell = row.Cells[column];
                    string text = new TextRange(cell.ContentStart, cell.ContentEnd).Text.Trim();
                    var measured = new FormattedText(text, System.Globalization.CultureInfo.CurrentUICulture,
                        FlowDirection.LeftToRight, tableFace, document.FontSize, Brushes.Black, scale);
                    natural = Math.Max(natural, Math.Min(224, Math.Ceiling(measured.WidthIncludingTrailingWhitespace) + 24));
                    if (natural >= 224) break;
                }
                table.Columns[column].Width = new GridLength(natural);
                width += natural;
            }
            widths[table] = width;
        }
        if (widths.Count == 0) return;

        body.HorizontalScrollBarVisibility = ScrollBarVisibility.Auto;
        // The page is as wide as the widest table plus the 8-pixel row inset, so narrower
        // viewports scroll horizontally.
        document.MinPageWidth = widths.Values.Max() + rowInset;
        // Original margins are captured once, so every scroll event recomputes from them instead
        // of stacking offsets.
        var margins = document.Blocks.ToDictionary(block => block, block => block.Margin);
        body.AddHandler(ScrollViewer.ScrollChangedEvent, new ScrollChangedEventHandler((_, args) =>
        {
            // Ignores a zero-width viewport and events that change none of viewport width,
            // horizontal offset or extent width.
            if (body.ViewportWidth <= 0 || (args.ViewportWidthChange == 0 && args.HorizontalChange == 0 &&
                args.ExtentWidthChange == 0)) return;
            double overhang = Math.Max(0, document.MinPageWidth - body.ViewportWidth);
            foreach (var pair in margins)
            {
                var block = pair.Key;
                var original = pair.Value;
                // Each block gets extra margin equal to the overhang (for a table, minus its own
                // overflow), so it stays viewport-wide and follows the scroll. Example: page 608
                // and viewport 400 give overhang 208; at offset 100 a paragraph gets 100 left and
                // 108 right, a 600-wide table gets no inset, and a 450-wide table gets 150.
                double inset = block is Table table
                    ? Math.Max(0, overhang - Math.Max(0, widths[table] + rowInset - body.ViewportWidth))
                    : overhang;
                double left = Math.Min(inset, Math.Max(0, body.HorizontalOffset));
                var margin = new Thickness(original.Left + left,
                    original.Top, original.Right + inset - left, original.Bottom);
                if (block.Margin != margin) block.Margin = margin;
            }
        }));
    }

    /// <summary>Markdig 产出的是一套小而固定的 HTML，本身就是 XML 子集；
    /// 下面按这套子集把它译成 FlowDocument。</summary>
    static void Blocks(FlowDocument doc, XElement root, int depth, Func<string, Inline>? source, Func<string, string, Inline>? tableSource)
    {
        foreach (var element in root.Elements())
        {
            var name = element.Name.LocalName;
            if (name is "ol" or "ul")
            {
                // The start attribute sets the first number, 1 when absent; unordered items get a
                // bullet instead.
                int no = (int?)element.Attribute("start") ?? 1;
                foreach (var item in element.Elements())
                {
                    var paragraph = new Paragraph(new Run(name == "ul" ? "•  " : $"{no++}.  "))
                    { Margin = new Thickness(depth * 12, 3, 0, 3) };
                    foreach (var r in item.Nodes())
                        if (r is not XElement { Name.LocalName: "ul" or "ol" }) paragraph.Inlines.Add(SpanOf(r, source));
                    // The item's paragraph is added before the recursion so a nested list appears
                    // beneath it; an item without one passes an empty wrapper, which adds nothing.
                    doc.Blocks.Add(paragraph);
                    // A nested list follows its item as a list of its own, one level deeper.
                    Blocks(doc, new XElement("li", item.Elements().Where(x => x.Name.LocalName is "ul" or "ol")), depth + 1, source, tableSource);
                }
            }
            else if (name == "table")
            {
                doc.Blocks.Add(MarkdownTable(element, source, tableSource));
            }
            else if (name == "blockquote") Blocks(doc, element, depth + 1, source, tableSource);
            else
            {
                var paragraph = new Paragraph { Margin = new Thickness(depth * 12, 4, 0, 6) };
                if (name == "pre")
                {
                    // The class comes from the inner code element when present, else from pre
                    // itself; text, txt or plaintext in any case marks a plain block, which keeps
                    // the document font and gets text-worded button labels.
                    string language = (string?)(element.Element("code") ?? element).Attribute("class") ?? "";
                    bool plain = language.Equals("language-text", StringComparison.OrdinalIgnoreCase)
                              || language.Equals("language-txt", StringComparison.OrdinalIgnoreCase)
                              || language.Equals("language-plaintext", StringComparison.OrdinalIgnoreCase);
                    if (!plain) paragraph.FontFamily = new FontFamily("Consolas");
                    paragraph.SetResourceReference(TextElement.BackgroundProperty, "CodeBrush");
                    paragraph.Padding = new Thickness(10);
                    // Value joins all descendant text, so the copied string matches the displayed
                    // code.
                    string code = element.Value;
                    paragraph.Inlines.Add(new Run(code));
                    doc.Blocks.Add(paragraph);
                    var copy = new Button
                    {
                        Content = plain ? "复制文本" : "复制代码",
                        HorizontalAlignment = HorizontalAlignment.Right,
                        Padding = new Thickness(8, 2, 8, 2),
                        ToolTip = plain ? "复制这段文本" : "复制这段代码"
                    };
                    // Clipboard.SetText throws ExternalException when the clipboard cannot be
                    // opened; the label then invites a retry instead of the error escaping.
                    copy.Click += (_, _) =>
                    {
                        try
                        {
                            Clipboard.SetText(code);
                            copy.Content = "已复制";
                        }
                        catch (System.Runtime.InteropServices.ExternalException)
                        {
                            copy.Content = "复制失败，重试";
                        }
                    };
                    doc.Blocks.Add(new BlockUIContainer(copy) { Margin = new Thickness(0, 0, 0, 6) });
                }
                else
                {
                    // Any two-letter name starting with h, such as h1 to h6, gets the same size 19
                    // semibold style.
                    if (name.Length == 2 && name[0] == 'h') { paragraph.FontSize = 19; paragraph.FontWeight = FontWeights.SemiBold; }
                    foreach (var r in element.Nodes()) paragraph.Inlines.Add(SpanOf(r, source));
                    doc.Blocks.Add(paragraph);
                }
            }
        }
    }

    static Table MarkdownTable(XElement element, Func<string, Inline>? source, Func<string, string, Inline>? tableSource)
    {
        var table = new Table { CellSpacing = 0, Margin = new Thickness(0, 8, 0, 12) };
        var body = new TableRowGroup();
        table.RowGroups.Add(body);
        // Trimmed header texts from thead decide whether line cells can be linked.
        string[] headers = element.Elements("thead").Elements("tr")
            .SelectMany(r => r.Elements("th")).Select(c => c.Value.Trim()).ToArray();
        int fileColumn = Array.FindIndex(headers, h => h == "文件" || h == "文件名");
        int lineColumn = Array.IndexOf(headers, "行号");
        // Linking needs a callback plus exactly one "文件" or "文件名" header and exactly one "行号"
        // header, so an ambiguous table renders plainly.
        bool linkLines = tableSource is not null
            && headers.Count(h => h == "文件" || h == "文件名") == 1
            && headers.Count(h => h == "行号") == 1;
        foreach (var tr in element.Descendants("tr"))
        {
            var row = new TableRow();
            var cells = tr.Elements().ToArray();
            foreach (var cell in cells)
            {
                if (cell.Name.LocalName != "td" && cell.Name.LocalName != "th") continue;
                bool heading = cell.Name.LocalName == "th";
                var text = new Paragraph { Margin = new Thickness(0), FontWeight = heading ? FontWeights.SemiBold : FontWeights.Normal };
                Inline? linked = null;
                // row.Cells.Count is the index of the cell being built, so this picks the line
                // column; the file cell is taken by index from the same row, and cells already
                // holding a link are left alone. A null callback result falls back to normal
                // rendering.
                if (linkLines && !heading && row.Cells.Count == lineColumn && fileColumn < cells.Length
                    && !cell.Descendants("a").Any() && !cells[fileColumn].Descendants("a").Any())
                    linked = tableSource!(cells[fileColumn].Value.Trim(), cell.Value);
                if (linked is not null) text.Inlines.Add(linked);
                else
                    foreach (var r in cell.Nodes()) text.Inlines.Add(SpanOf(r, source));
                // Alignment is read from the style attribute by looking for "right" or "center";
                // anything else stays left.
                string align = (string?)cell.Attribute("style") ?? "";
                if (align.Contains("right")) text.TextAlignment = TextAlignment.Right;
                else if (align.Contains("center")) text.TextAlignment = TextAlignment.Center;
                var projected = new TableCell(text)
                { Padding = new Thickness(8, 4, 8, 4), BorderThickness = new Thickness(0, 0, 0, 1) };
                projected.SetResourceReference(TableCell.BorderBrushProperty, "FieldLineBrush");
                if (heading) projected.SetResourceReference(TextElement.BackgroundProperty, "CodeBrush");
                row.Cells.Add(projected);
            }
            while (table.Columns.Count < row.Cells.Count) table.Columns.Add(new TableColumn());
            body.Rows.Add(row);
        }
        return table;
    }

    internal static FlowDocument Document(string content, Func<string, Inline>? source = null, Func<string, string, Inline>? tableSource = null)
    {
        var doc = new FlowDocument
        {
            PagePadding = new Thickness(0),
            FontFamily = new FontFamily("Segoe UI, Microsoft YaHei UI"),
            FontSize = 16,
            LineHeight = 26
        };
        doc.SetResourceReference(FlowDocument.ForegroundProperty, "InkBrush");
        string html;
        try
        {
            html = Markdig.Markdown.ToHtml(content, Pipeline);
            // Markdig's HTML has several top-level elements, so one body root is added to make it
            // parseable XML; PreserveWhitespace keeps spacing inside text and code.
            Blocks(doc, XElement.Parse("<body>" + html + "</body>", LoadOptions.PreserveWhitespace), 0, source, tableSource);
        }
        catch (XmlException)
        {
            // When the HTML is not well-formed XML, the document is cleared and the raw Markdown
            // is shown as one plain paragraph.
            doc.Blocks.Clear();
            doc.Blocks.Add(new Paragraph(new Run(content)));
        }
        return doc;
    }
}

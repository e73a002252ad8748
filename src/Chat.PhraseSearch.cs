/*
 * Finds the first case-insensitive match of a phrase in a FlowDocument. It flattens all text runs
 * into one string, then maps the match offsets back to text pointers. Returns null for an empty
 * query or no match.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows.Documents;

namespace PelnoFen;

sealed partial class Chat
{
    static TextRange FindPhraseRange(FlowDocument document, string query)
    {
        if (string.IsNullOrEmpty(query))
            return null;
        var text = new StringBuilder();
        // Pairs each run's starting offset in the flat string with a pointer to that run.
        var starts = new List<KeyValuePair<int, TextPointer>>();
        for (var position = document.ContentStart;
            position != null && position.CompareTo(document.ContentEnd) < 0;
            position = position.GetNextContextPosition(LogicalDirection.Forward))
        {
            var context = position.GetPointerContext(LogicalDirection.Forward);
            if (context == TextPointerContext.Text)
            {
                starts.Add(new KeyValuePair<int, TextPointer>(text.Length,
                    position));
                text.Append(position.GetTextInRun(LogicalDirection.Forward));
            }
            else if (context == TextPointerContext.ElementEnd &&
                position.Parent is Paragraph)
            {
                // A newline at each paragraph end keeps adjacent paragraphs from joining.
                text.Append('\n');
            }
        }
        var index = text.ToString().IndexOf(query,
            StringComparison.OrdinalIgnoreCase);
        if (index < 0)
            return null;
        // The last run starting at or before an offset holds that offset. For runs "Hello " at 0
        // and "world" at 6, query "lo wo" gives index 3 and last 7, so the range goes from 3 into
        // the first run to 7-6+1 = 2 into the second.
        var first = starts.LastOrDefault(run => run.Key <= index);
        var last = index + query.Length - 1;
        var end = starts.LastOrDefault(run => run.Key <= last);
        if (first.Value == null || end.Value == null)
            return null;
        return new TextRange(first.Value.GetPositionAtOffset(index - first.Key),
            end.Value.GetPositionAtOffset(last - end.Key + 1));
    }
}

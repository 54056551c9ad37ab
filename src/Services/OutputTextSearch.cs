/*
 * Flattens a FlowDocument's paragraphs into one searchable string and maps positions between that
 * string and the document. The constructor records each text run and each paragraph end as a
 * segment holding its string index, its text and its TextPointer. Matches searches the flat Text,
 * while Range and IndexOf convert between string offsets and pointers through the same segment
 * list, so results stay consistent only while the document is unchanged after construction.
 */
using System.Text;
using System.Windows.Documents;

namespace Legend.Native.Services;

internal sealed class OutputTextSearch
{
    /// <summary>
    /// Segments are in document order with ascending Index; a paragraph end is stored as a "\n"
    /// segment whose pointer is that paragraph's ContentEnd.
    /// </summary>
    private readonly List<(int Index, string Text, TextPointer Start)> _segments = [];

    internal OutputTextSearch(FlowDocument document)
    {
        var builder = new StringBuilder();
        foreach (var paragraph in document.Blocks.OfType<Paragraph>())
        {
            for (TextPointer? pointer = paragraph.ContentStart;
                 pointer != null && pointer.CompareTo(paragraph.ContentEnd) < 0;
                 pointer = pointer.GetNextContextPosition(LogicalDirection.Forward))
            {
                if (pointer.GetPointerContext(LogicalDirection.Forward) != TextPointerContext.Text) continue;
                var text = pointer.GetTextInRun(LogicalDirection.Forward);
                _segments.Add((builder.Length, text, pointer));
                builder.Append(text);
            }
            _segments.Add((builder.Length, "\n", paragraph.ContentEnd));
            builder.Append('\n');
        }

        Text = builder.ToString();
    }

    internal string Text { get; }

    internal IReadOnlyList<int> Matches(string query, bool matchCase)
    {
        var comparison = matchCase ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;
        var result = new List<int>();
        if (query.Length == 0) return result;
        // Matches never overlap because searching resumes after the whole match: "aa" in "aaaa"
        // yields 0 and 2, not 0, 1 and 2.
        for (int start = 0; start <= Text.Length - query.Length;)
        {
            var match = Text.IndexOf(query, start, comparison);
            if (match < 0) break;
            result.Add(match);
            start = match + Math.Max(1, query.Length);
        }

        return result;
    }

    internal TextRange Range(int start, int length)
        => new(Position(start), Position(start + length));

    internal int IndexOf(TextPointer pointer)
    {
        var last = 0;
        foreach (var segment in _segments)
        {
            // A pointer lying before this segment, such as one between runs, maps to the segment's
            // start index.
            if (pointer.CompareTo(segment.Start) < 0) return segment.Index;
            if (segment.Text != "\n")
            {
                var end = segment.Start.GetPositionAtOffset(segment.Text.Length, LogicalDirection.Forward);
                if (pointer.CompareTo(end) <= 0)
                    return segment.Index + Math.Clamp(segment.Start.GetOffsetToPosition(pointer), 0, segment.Text.Length);
            }
            else if (pointer.CompareTo(segment.Start) == 0) return segment.Index;
            last = segment.Index + segment.Text.Length;
        }

        return last;
    }

    private TextPointer Position(int index)
    {
        foreach (var segment in _segments)
        {
            // Ranges are inclusive at both ends, so an index at a run's end matches that run
            // before the next segment: with "ab" at 0 and "\n" at 2, index 2 becomes offset 2 in
            // "ab" and index 3 becomes the paragraph end.
            if (index < segment.Index || index > segment.Index + segment.Text.Length) continue;
            return segment.Text == "\n"
                ? segment.Start // Insert/select at start before newline rather than end after it.
                : segment.Start.GetPositionAtOffset(index - segment.Index, LogicalDirection.Forward)!;
        }

        return _segments[^1].Start;
    }
}

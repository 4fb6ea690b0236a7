using Avalonia;

namespace PdfTool.Pdf;

/// <summary>
/// A page's text, one entry per character, each with the rectangle it is drawn in on
/// screen. The rectangles are what a selection highlights and what decides which
/// characters a drag has crossed; the characters are what anyone takes away in it.
///
/// A character whose rectangle is NaN is not on the page - a line break, or text that
/// could not be placed. Those cannot be selected but they still belong to the text:
/// a line break among them starts a new highlighted rectangle and a new copied line.
/// </summary>
public sealed class PageText
{
    /// <summary>
    /// There are four floats per character: left, top, right, bottom. A NaN left marks a character
    /// that is not on the page.
    /// </summary>
    private readonly float[] _boxes;

    public string Text { get; }

    public PageText(string text, float[] boxes)
    {
        Text = text;
        _boxes = boxes;
    }

    public int Length => Text.Length;

    public Rect? BoxOf(int i)
    {
        float left = _boxes[i * 4];
        if (float.IsNaN(left)) return null;
        // The stored right and bottom edges are turned into width and height.
        return new Rect(left, _boxes[i * 4 + 1], _boxes[i * 4 + 2] - left, _boxes[i * 4 + 3] - _boxes[i * 4 + 1]);
    }

    /// <summary>The character whose box, widened by the tolerance, holds a point and whose
    /// centre is nearest to it, or -1.</summary>
    public int CharAt(Point p, double tolerance)
    {
        int found = -1;
        double nearest = double.MaxValue;
        for (int i = 0; i < Length; i++)
        {
            // Only characters within the tolerance count. Among overlapping candidates, the
            // nearest centre wins.
            if (BoxOf(i) is not { } box || !box.Inflate(tolerance).Contains(p)) continue;
            double distance = Measurement.Length(box.Center, p);
            if (distance < nearest) { found = i; nearest = distance; }
        }
        return found;
    }

    /// <summary>
    /// The boundary between characters (0 to Length) a point is nearest to. The nearest
    /// character's box and which side of its centre the point falls along the reading
    /// direction decide whether the boundary is before it or after it, which is what lets
    /// a drag stop in the middle of a character.
    /// </summary>
    public int CaretAt(Point p)
    {
        int nearest = -1;
        double found = double.MaxValue;
        for (int i = 0; i < Length; i++)
        {
            if (BoxOf(i) is not { } box) continue;
            // The distance from the point to the box edges is zero inside the box. Adding dx and
            // dy keeps it cheap while still favouring boxes the point is in.
            double dx = Math.Max(Math.Max(box.Left - p.X, p.X - box.Right), 0);
            double dy = Math.Max(Math.Max(box.Top - p.Y, p.Y - box.Bottom), 0);
            double distance = dx + dy;
            if (distance < found) { nearest = i; found = distance; }
        }
        // A page with no placed characters puts the caret at the start.
        if (nearest < 0) return 0;
        Point center = BoxOf(nearest)!.Value.Center;
        Vector axis = Direction(nearest);
        // Projecting onto the reading direction makes this work for rotated or vertical text, not
        // only for left to right.
        bool after = (p.X - center.X) * axis.X + (p.Y - center.Y) * axis.Y > 0;
        return after ? nearest + 1 : nearest;
    }

    /// <summary>
    /// Which way the text reads where character <paramref name="i"/> is - the way the next
    /// character, or the previous one where there is none, stands from it.
    /// </summary>
    private Vector Direction(int i)
    {
        Point here = BoxOf(i)!.Value.Center;
        // A neighbour counts only if it is on the same line, so a character at the end of a line
        // does not point at the start of the next.
        if (i + 1 < Length && BoxOf(i + 1) is { } next && SameLine(BoxOf(i)!.Value, next))
            return Unit(next.Center - here);
        if (i > 0 && BoxOf(i - 1) is { } prev && SameLine(prev, BoxOf(i)!.Value))
            return Unit(here - prev.Center);
        // An isolated character is taken to read left to right.
        return new Vector(1, 0);
    }

    private static Vector Unit(Vector v)
    {
        double length = Math.Sqrt(v.X * v.X + v.Y * v.Y);
        // Coincident centres fall back to left to right instead of giving NaN.
        return length < 1e-6 ? new Vector(1, 0) : v / length;
    }

    /// <summary>
    /// Whether two boxes are pieces of text on one line. They must overlap in their band;
    /// a separate line that happens to stand above or below it is not part of this one.
    /// </summary>
    private static bool SameLine(Rect a, Rect b)
    {
        // Overlapping down the line and not far along it, or overlapping along it and not
        // far from it - side by side with a margin between them, or one above the other.
        if (Math.Min(a.Bottom, b.Bottom) - Math.Max(a.Top, b.Top) >= Math.Min(a.Height, b.Height) * 0.5)
            return Math.Max(a.Left, b.Left) - Math.Min(a.Right, b.Right) <= Math.Max(a.Height, b.Height) * 3;
        return Math.Min(a.Right, b.Right) - Math.Max(a.Left, b.Left) >= Math.Min(a.Width, b.Width) * 0.5
            && Math.Max(a.Top, b.Top) - Math.Min(a.Bottom, b.Bottom) <= Math.Max(a.Width, b.Width) * 3;
    }

    private static Rect Union(Rect a, Rect b)
    {
        return new Rect(new Point(Math.Min(a.Left, b.Left), Math.Min(a.Top, b.Top)),
                        new Point(Math.Max(a.Right, b.Right), Math.Max(a.Bottom, b.Bottom)));
    }

    /// <summary>The rectangles a run of characters is drawn in, one per line the run crosses.</summary>
    public List<Rect> Boxes(int start, int end)
    {
        var result = new List<Rect>();
        Rect? current = null;
        Rect last = default;
        bool broken = false;
        for (int i = Math.Max(0, start); i < Math.Min(end, Length); i++)
        {
            // Unplaced characters are skipped. If one is a line break, the next placed character
            // starts a new rectangle even when it would match the line.
            if (BoxOf(i) is not { } box) { broken |= Text[i] is '\n' or '\r'; continue; }
            if (current is { } c && !broken && SameLine(last, box)) current = Union(c, box);
            else
            {
                if (current is { } done) result.Add(done);
                current = box;
            }
            last = box;
            // The break flag is only cleared once a placed character has been handled.
            broken = false;
        }
        if (current is { } final) result.Add(final);
        return result;
    }

    /// <summary>The text a run holds, with the line breaks the page had and nothing else.</summary>
    public string Copy(int start, int end)
    {
        var sb = new System.Text.StringBuilder();
        end = Math.Min(end, Length);
        for (int i = Math.Max(0, start); i < end; i++)
        {
            char c = Text[i];
            // CRLF is copied as one newline, and a lone CR or LF also becomes one newline.
            if (c is '\r' or '\n') { if (c == '\r' && i + 1 < end && Text[i + 1] == '\n') i++; sb.Append(Environment.NewLine); }
            else if (c == '\t' || (!char.IsControl(c) && c is not ((char)0xFFFE or (char)0xFFFF))) sb.Append(c);
        }
        // Trim drops leading and trailing whitespace left by breaks or spaces at the run's ends.
        return sb.ToString().Trim();
    }

    /// <summary>The run of characters a word or a line is, by the separators around it.</summary>
    public (int start, int end) WordAt(int i) => Expand(i, char.IsWhiteSpace);
    /// <summary>
    /// Either CR or LF bounds a line. Both ends stop before the separator, so the run excludes it.
    /// </summary>
    public (int start, int end) LineAt(int i) => Expand(i, c => c is '\n' or '\r');

    private (int start, int end) Expand(int i, Func<char, bool> stop)
    {
        int start = i, end = i;
        while (start > 0 && !stop(Text[start - 1])) start--;
        while (end < Length && !stop(Text[end])) end++;
        return (start, end);
    }

    /// <summary>Every occurrence of a query, matched the way a reader would and placed back in the text.</summary>
    public List<(int start, int end)> Find(string query)
    {
        var hits = new List<(int start, int end)>();
        string needle = Normalise(query, null);
        // A query that is all whitespace normalises to nothing and finds nothing, so no empty
        // match is reported.
        if (needle.Length == 0) return hits;

        var map = new List<int>(Length);
        string all = Normalise(Text, map);
        int from = 0;
        while (from < all.Length && (from = all.IndexOf(needle, from, StringComparison.Ordinal)) >= 0)
        {
            // The map turns positions in the normalised text back into original positions. The end
            // is one past the last matched original character, so collapsed whitespace inside a
            // hit stays covered.
            hits.Add((map[from], map[from + needle.Length - 1] + 1));
            // Search resumes after the hit, so matches never overlap.
            from += needle.Length;
        }
        return hits;
    }

    /// <summary>
    /// Lower-cased, with every run of whitespace or control characters standing for one
    /// space. <paramref name="map"/> says which character of the original each character
    /// of the result came from.
    /// </summary>
    public static string Normalise(string text, List<int> map)
    {
        var sb = new System.Text.StringBuilder(text.Length);
        // Starting in a gap drops leading whitespace.
        bool gap = true;
        for (int i = 0; i < text.Length; i++)
        {
            char c = text[i];
            if (char.IsWhiteSpace(c) || char.IsControl(c))
            {
                // A whole run of whitespace maps to the index of its first character.
                if (!gap) { sb.Append(' '); map?.Add(i); gap = true; }
            }
            else
            {
                sb.Append(char.ToLowerInvariant(c));
                map?.Add(i);
                gap = false;
            }
        }
        // A trailing space is removed together with its map entry, keeping the map the same length
        // as the result.
        if (sb.Length > 0 && sb[^1] == ' ') { sb.Length--; map?.RemoveAt(map.Count - 1); }
        return sb.ToString();
    }

    public static readonly PageText Empty = new("", System.Array.Empty<float>());
}

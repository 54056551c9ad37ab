/*
 * Computes where a dragged or resized control rectangle should land so that it lines up with
 * nearby rectangles or sits one Gap away from them. Move and Resize collect candidate x and y
 * offsets of at most Distance from each target that is close on the other axis. Choose combines
 * these offsets, preferring snaps on both axes and then the smallest total shift. A candidate is
 * kept only if it stays inside the workspace, meets the minimum size and overlaps no target;
 * otherwise the raw rectangle comes back unchanged.
 */
using System.Windows;

namespace Legend.Native.Services;

internal static class ControlSnap
{
    /// <summary>
    /// Distance is the farthest an edge may jump to snap, and Gap is the spacing left between
    /// neighbours; Near uses their sum, 14, as its reach.
    /// </summary>
    internal const double Distance = 8, Gap = 6;
    internal static bool IsControl(string kind) =>
        kind is "command" or "roundtime" or "hands" or "compass" or "statuses" or "vitals";

    internal static Rect Move(Rect raw, IReadOnlyList<Rect> targets, Size workspace)
    {
        // Each list starts with an unsnapped zero so that one axis can snap while the other stays
        // put.
        List<Offset> xs = new() { new(0, false) }, ys = new() { new(0, false) };
        foreach (Rect target in targets)
        {
            // Horizontal offsets come only from targets sharing the row band: align left edges,
            // align right edges, or sit Gap to the right or to the left. For target 300,200,200,40
            // and raw 509,203,120,40, only 500+6-509 = -3 qualifies.
            if (Near(raw.Top, raw.Bottom, target.Top, target.Bottom))
            {
                Add(xs, target.Left - raw.Left); Add(xs, target.Right - raw.Right);
                Add(xs, target.Right + Gap - raw.Left); Add(xs, target.Left - Gap - raw.Right);
            }
            if (Near(raw.Left, raw.Right, target.Left, target.Right))
            {
                Add(ys, target.Top - raw.Top); Add(ys, target.Bottom - raw.Bottom);
                Add(ys, target.Bottom + Gap - raw.Top); Add(ys, target.Top - Gap - raw.Bottom);
            }
        }
        // Moving keeps the size, so a 1 by 1 minimum only rejects degenerate results.
        return Choose(raw, xs, ys, targets, workspace, new(1, 1),
            (x, y) => new(raw.X + x, raw.Y + y, raw.Width, raw.Height));
    }

    internal static Rect Resize(Rect raw, string edge, IReadOnlyList<Rect> targets,
        Size workspace, Size minimum)
    {
        List<Offset> xs = new() { new(0, false) }, ys = new() { new(0, false) };
        foreach (Rect target in targets)
        {
            if (Near(raw.Top, raw.Bottom, target.Top, target.Bottom))
            {
                // Contains lets one edge string name two sides, so a corner drag snaps on both
                // axes; only the dragged edges contribute offsets.
                if (edge.Contains("left"))
                {
                    Add(xs, target.Left - raw.Left);
                    Add(xs, target.Right + Gap - raw.Left);
                }
                if (edge.Contains("right"))
                {
                    Add(xs, target.Right - raw.Right);
                    Add(xs, target.Left - Gap - raw.Right);
                }
            }
            if (Near(raw.Left, raw.Right, target.Left, target.Right))
            {
                if (edge.Contains("top"))
                {
                    Add(ys, target.Top - raw.Top);
                    Add(ys, target.Bottom + Gap - raw.Top);
                }
                if (edge.Contains("bottom"))
                {
                    Add(ys, target.Bottom - raw.Bottom);
                    Add(ys, target.Top - Gap - raw.Bottom);
                }
            }
        }
        return Choose(raw, xs, ys, targets, workspace, minimum, (x, y) =>
        {
            double left = raw.Left + (edge.Contains("left") ? x : 0);
            double right = raw.Right + (edge.Contains("right") ? x : 0);
            double top = raw.Top + (edge.Contains("top") ? y : 0);
            double bottom = raw.Bottom + (edge.Contains("bottom") ? y : 0);
            // An inverted rectangle becomes Rect.Empty, which Choose rejects.
            return right <= left || bottom <= top ? Rect.Empty : new(left, top, right - left, bottom - top);
        });
    }

    /// <summary>
    /// The result is the gap between intervals a0..a1 and b0..b1, and it is negative when they
    /// overlap; 509..629 against 300..500 gives 9, which is within reach.
    /// </summary>
    private static bool Near(double a0, double a1, double b0, double b1) =>
        Math.Max(a0 - b1, b0 - a1) <= Distance + Gap;

    private static void Add(List<Offset> offsets, double value)
    {
        // Offsets beyond Distance are dropped, so a rectangle 10 away from an alignment does not
        // move toward it.
        if (Math.Abs(value) <= Distance) offsets.Add(new(value, true));
    }

    /// <summary>
    /// The .01 margins let touching or aligned edges count as non-overlapping.
    /// </summary>
    private static bool Overlaps(Rect a, Rect b) =>
        a.Left < b.Right - .01 && a.Right > b.Left + .01 &&
        a.Top < b.Bottom - .01 && a.Bottom > b.Top + .01;

    private static Rect Choose(Rect raw, List<Offset> xs, List<Offset> ys,
        IReadOnlyList<Rect> targets, Size workspace, Size minimum,
        Func<double, double, Rect> create)
    {
        // Distinct uses record-struct equality, so repeated snaps such as two -3 y offsets
        // collapse into one. Pairs with no snapped axis are skipped because they would just
        // reproduce raw.
        foreach (var candidate in xs.Distinct().SelectMany(x => ys.Distinct(),
                (x, y) => new { x, y })
            .Select(offsets => new { offsets, score = (offsets.x.Snapped ? 1 : 0) + (offsets.y.Snapped ? 1 : 0) })
            .Where(a => a.score > 0).OrderByDescending(a => a.score)
            .ThenBy(a => Math.Abs(a.offsets.x.Value) + Math.Abs(a.offsets.y.Value))
            .Select(a => create(a.offsets.x.Value, a.offsets.y.Value)))
        {
            // Candidates are tried best first, and the first one that is in bounds, large enough
            // and clear of every target wins.
            if (candidate.IsEmpty || candidate.Left < 0 || candidate.Top < 0 ||
                candidate.Right > workspace.Width || candidate.Bottom > workspace.Height ||
                candidate.Width < minimum.Width || candidate.Height < minimum.Height ||
                targets.Any(target => Overlaps(candidate, target)))
                continue;
            return candidate;
        }
        return raw;
    }

    private readonly record struct Offset(double Value, bool Snapped);
}

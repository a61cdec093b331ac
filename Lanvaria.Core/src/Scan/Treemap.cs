namespace Lanvaria.Core.Scan;

/// <summary>
/// A single laid-out rectangle. UI-agnostic on purpose, so the algorithm can be
/// tested without a window.
/// </summary>
public readonly record struct TreemapCell<T>(T Item, double X, double Y, double W, double H);

public static class Treemap
{
    /// <summary>
    /// Squarified layout (Bruls et al.): lays items into a strip along the short
    /// side, adding items while the worst aspect ratio in the strip keeps
    /// improving. Produces squarer tiles than naive slice-and-dice. Input order
    /// need not be sorted; output tiles cover the width*height region.
    /// </summary>
    public static IReadOnlyList<TreemapCell<T>> Squarify<T>(
        IReadOnlyList<(T Item, double Size)> items, double width, double height)
    {
        // Written as !(x > 0) so NaN dimensions are rejected too, because every comparison with
        // NaN is false.
        if (!(width > 0) || !(height > 0) || double.IsInfinity(width) || double.IsInfinity(height))
            return Array.Empty<TreemapCell<T>>();

        // Keep only positive, finite sizes; remember original order for tie-breaking.
        var kept = new List<(T Item, double Size)>(items.Count);
        // Zero, negative, NaN and infinite sizes get no cell, so the result can be shorter than
        // the input.
        foreach (var it in items)
            if (it.Size > 0 && double.IsFinite(it.Size)) kept.Add(it);
        if (kept.Count == 0) return Array.Empty<TreemapCell<T>>();

        // Sort descending by size (stable with index as tie-break).
        var idx = Enumerable.Range(0, kept.Count).ToArray();
        // Comparing b to a sorts descending. Array.Sort is not stable, so the index tie-break
        // keeps equal sizes in input order.
        Array.Sort(idx, (a, b) =>
        {
            int cmp = kept[b].Size.CompareTo(kept[a].Size);
            return cmp != 0 ? cmp : a.CompareTo(b);
        });

        double total = 0;
        foreach (var it in kept) total += it.Size;

        // Scale sizes into area units so each tile's area is proportional to its size.
        double scale = (width * height) / total;
        // Example: a 100×50 region with sizes 3 and 1 gives total 4, scale 1250, and areas 3750
        // and 1250.
        var areas = new double[idx.Length];
        for (int i = 0; i < idx.Length; i++)
            areas[i] = kept[idx[i]].Size * scale;

        var result = new List<TreemapCell<T>>(idx.Length);

        // Remaining region to fill, shrinking as strips are committed.
        double rx = 0, ry = 0, right = width, bottom = height;

        int n = idx.Length;
        int start = 0;
        while (start < n)
        {
            double rw = right - rx;
            double rh = bottom - ry;

            // Short side of the remaining region is the one being cut.
            double shortSide = Math.Min(rw, rh);

            // Greedily grow the strip while the worst aspect ratio improves.
            int end = start;
            double stripSum = 0;
            double stripMin = double.MaxValue;
            double stripMax = 0;
            // Starting at MaxValue, together with the end > start guard, puts at least one item in
            // every strip, so the outer loop always advances.
            double stripWorst = double.MaxValue;

            while (end < n)
            {
                double a = areas[end];
                double candSum = stripSum + a;
                double candMin = Math.Min(stripMin, a);
                double candMax = Math.Max(stripMax, a);
                double worst = WorstRatio(candSum, candMin, candMax, shortSide);

                // The test is strict, so an item that leaves the worst ratio unchanged still joins
                // the strip.
                if (end > start && worst > stripWorst)
                    break; // adding this item made the strip worse; commit current.

                stripSum = candSum;
                stripMin = candMin;
                stripMax = candMax;
                stripWorst = worst;
                end++;
            }

            // The final strip takes all the remaining region, so floating-point drift leaves no
            // uncovered margin.
            bool lastStrip = end == n;

            // Lay the strip [start, end) out along the short side of the region.
            // Wide regions get a column at the left; tall regions get a row at the top.
            // If this is the final strip, give it the whole remaining region.
            if (rw >= rh)
            {
                // Column: strip spans the full height, width consumed = areaSum / height.
                double colW = lastStrip || rh <= 0 ? rw : Math.Min(rw, stripSum / rh);
                double cy = ry;
                for (int i = start; i < end; i++)
                {
                    double a = areas[i];
                    // The last cell takes whatever height is left, so rounding cannot leave a gap
                    // or overlap at the bottom edge.
                    double h = (i == end - 1) ? (bottom - cy) : (a / stripSum) * rh;
                    result.Add(new TreemapCell<T>(kept[idx[i]].Item, rx, cy, colW, h));
                    cy += h;
                }
                rx = lastStrip ? right : rx + colW;
            }
            else
            {
                // Row: strip spans the full width, height consumed = areaSum / width.
                double rowH = lastStrip || rw <= 0 ? rh : Math.Min(rh, stripSum / rw);
                double cx = rx;
                for (int i = start; i < end; i++)
                {
                    double a = areas[i];
                    double w = (i == end - 1) ? (right - cx) : (a / stripSum) * rw;
                    result.Add(new TreemapCell<T>(kept[idx[i]].Item, cx, ry, w, rowH));
                    cx += w;
                }
                ry = lastStrip ? bottom : ry + rowH;
            }

            start = end;
        }

        return result;
    }

    /// <summary>
    /// Worst aspect ratio over a strip laid along side <paramref name="w"/>,
    /// parameterised by its sum, min, and max area so the caller can evaluate
    /// candidate strips without materialising the full set.
    /// </summary>
    private static double WorstRatio(double sum, double min, double max, double w)
    {
        // With a non-positive side every candidate scores 0, never exceeding stripWorst, so all
        // remaining items form one strip.
        if (w <= 0) return 0;
        double w2 = w * w;
        double sum2 = sum * sum;
        // Example: w=2, sum=4, max=3, min=1 gives r1=4·3/16=0.75 and r2=16/4=4, so the result is
        // 4.
        double r1 = w2 * max / sum2; // (w²·maxA) / sum² — the dominant extreme.
        double r2 = sum2 / (w2 * min); // sum² / (w²·minA).
        return Math.Max(r1, r2);
    }
}

namespace ZentaTia.GameRead;

/// <summary>
/// Breadth-first search of the object graph below a root for objects of one class. Every
/// plausible pointer in an object's field window is followed, up to a depth and a budget of
/// examined pointers.
/// </summary>
internal static class GraphScan
{
    /// <summary>
    /// Hits come nearest first. No hit, or a budget spent before the first hit, throws IOException
    /// naming the label.
    /// </summary>
    internal static IReadOnlyList<long> FindReachable(IReadMemory m, long root, string className, int maxDepth, string label, int budget)
    {
        var hits = new List<long>();
        var seen = new HashSet<long> { root };
        var level = new List<long> { root };
        var examined = 0;
        for (var depth = 1; depth <= maxDepth && level.Count > 0 && hits.Count == 0; depth++)
        {
            var next = new List<long>();
            foreach (var obj in level)
            {
                byte[] fields;
                try { fields = m.Read(obj + FieldScanner.DefaultStart, (int)(FieldScanner.DefaultEnd - FieldScanner.DefaultStart)); }
                catch (IOException) { continue; }
                for (var o = 0; o + 8 <= fields.Length; o += 8)
                {
                    var p = BitConverter.ToInt64(fields, o);
                    if (p < 0x10000 || p >= 0x0000800000000000 || (p & 7) != 0 || !seen.Add(p)) continue;
                    if (++examined > budget)
                        return hits.Count > 0 ? hits : throw new IOException($"{label}: no {className} within {budget} examined pointers.");
                    try { if (Walk.ClassOf(m, p) == className) hits.Add(p); }
                    catch (IOException) { continue; }
                    next.Add(p);
                }
            }
            level = next;
        }
        return hits.Count > 0 ? hits : throw new IOException($"{label}: no {className} reachable within depth {maxDepth}.");
    }
}

/*
 * Each method only forwards to the Walk method of the same name, so values, checks and any thrown
 * IOException are Walk's own.
 */
namespace ZentaTia.GameRead;

/// <summary>Walk's typed reads called on the memory itself, as SampleGuard users write them.</summary>
internal static class WalkMemoryExtensions
{
    internal static int Int32(this IReadMemory m, long address) => Walk.Int32(m, address);
    internal static long Int64(this IReadMemory m, long address) => Walk.Int64(m, address);
    /// <summary>
    /// Takes the address of a pointer field, as the roll overlay reader's view.Context + 32, and
    /// returns the object it points to.
    /// </summary>
    internal static long Typed(this IReadMemory m, long field, string expected) => Walk.Typed(m, field, expected);
    internal static long TypedObject(this IReadMemory m, long obj, string expected) => Walk.TypedObject(m, obj, expected);
    internal static (long Items, int Count) ListOf(this IReadMemory m, long list, int max) => Walk.ListOf(m, list, max);
}

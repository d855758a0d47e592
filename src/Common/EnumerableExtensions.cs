/*
 * Tells whether a sequence is non-null and yields at least one element.
 */
namespace Common;

public static class EnumerableExtensions
{
    public static bool IsAny<T>(this IEnumerable<T> source)
    {
        return source != null && source.Any();
    }
}

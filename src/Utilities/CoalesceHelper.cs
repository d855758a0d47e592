namespace Symero.Apart.Utility.Utilities;

/// <summary>
/// Keeps a stored value where an update leaves the new one empty.
/// </summary>
public static class CoalesceHelper
{
    public static T Coalesce<T>(T? value, T fallback) where T : struct => value ?? fallback;

    public static string Coalesce(this string value, string fallback) => string.IsNullOrEmpty(value) ? fallback : value;

    public static Guid? Coalesce(this Guid? value, Guid? fallback) => value ?? fallback;

    public static DateTime? Coalesce(this DateTime? value, DateTime? fallback) => value ?? fallback;
}

using System;
using System.Globalization;

namespace Symero.Apart.Domain.Base;

/// <summary>
/// Formats a date in the Persian (Solar Hijri) calendar, the calendar of the fa-IR culture.
/// </summary>
public static class PersianDateConvert
{
    private static readonly CultureInfo Persian = new("fa-IR");

    public static string ToPersianDateString(DateTime value, string format) => value.ToString(format, Persian);
}

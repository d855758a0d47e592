using System.Globalization;

namespace Symero.Apart.WebInfra.CustomConverterFactory;

/// <summary>
/// The app sends dates either in the Gregorian or in the Persian (solar hijri) calendar, both as
/// plain year, month and day; a year before 1600 can only be a Persian one.
/// </summary>
public static class GregorianDateConvert
{
    public static string IsPersianDate(string date)
    {
        return DateTime.Parse(date).Year < 1600 ? "perisan" : "gregorian";
    }

    /// <summary>
    /// Reads the date's year, month and day as Persian ones and gives the same day in the
    /// Gregorian calendar, in a form DateTime.Parse reads back.
    /// </summary>
    public static string ToGregorianDateString(string persianDate)
    {
        var date = DateTime.Parse(persianDate);
        return new PersianCalendar()
            .ToDateTime(date.Year, date.Month, date.Day, date.Hour, date.Minute, date.Second, 0)
            .ToString("s", CultureInfo.InvariantCulture);
    }
}

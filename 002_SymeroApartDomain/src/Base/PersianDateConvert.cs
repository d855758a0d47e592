using System;
using System.Globalization;
using System.Text;

namespace Symero.Apart.Domain.Base;

/// <summary>
/// Formats a date in the Persian (Solar Hijri) calendar. The format uses the usual .NET
/// custom specifiers (yyyy, yy, MM, M, dd, d, HH, H, hh, h, mm, m, ss, s, tt); any other
/// character is copied as is.
/// </summary>
public static class PersianDateConvert
{
    private static readonly PersianCalendar Calendar = new();

    public static string ToPersianDateString(DateTime value, string format)
    {
        var year = Calendar.GetYear(value);
        var month = Calendar.GetMonth(value);
        var day = Calendar.GetDayOfMonth(value);
        var hour12 = value.Hour % 12 == 0 ? 12 : value.Hour % 12;

        var result = new StringBuilder();
        var i = 0;
        while (i < format.Length)
        {
            var c = format[i];
            var run = 1;
            while (i + run < format.Length && format[i + run] == c)
                run++;

            switch (c)
            {
                case 'y':
                    result.Append(run <= 2 ? (year % 100).ToString("00") : year.ToString(new string('0', run)));
                    break;
                case 'M':
                    result.Append(run == 1 ? month.ToString() : month.ToString("00"));
                    break;
                case 'd':
                    result.Append(run == 1 ? day.ToString() : day.ToString("00"));
                    break;
                case 'H':
                    result.Append(run == 1 ? value.Hour.ToString() : value.Hour.ToString("00"));
                    break;
                case 'h':
                    result.Append(run == 1 ? hour12.ToString() : hour12.ToString("00"));
                    break;
                case 'm':
                    result.Append(run == 1 ? value.Minute.ToString() : value.Minute.ToString("00"));
                    break;
                case 's':
                    result.Append(run == 1 ? value.Second.ToString() : value.Second.ToString("00"));
                    break;
                case 't':
                    result.Append(value.Hour < 12 ? "AM" : "PM");
                    break;
                default:
                    result.Append(c, run);
                    break;
            }

            i += run;
        }

        return result.ToString();
    }
}

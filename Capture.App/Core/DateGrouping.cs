/*
 * Turns a capture's local time into a list heading by comparing its calendar date with the current
 * one.
 */
namespace Capture.App.Core;

/// <summary>一覧の日付の見出し（今日・昨日・過去 7 日間・今月、それより前は年月）。</summary>
internal static class DateGrouping
{
    public static string? Label(DateTime local, DateTime now)
    {
        // Time of day is dropped, so 23:59 the day before and 00:01 today are one day apart and
        // get the yesterday label. A future date gives zero or less and counts as today.
        var days = (now.Date - local.Date).TotalDays;
        if (days <= 0) return "今日";
        if (days < 2) return "昨日";
        if (days < 7) return "過去 7 日間";
        // Example: a date 10 days back in the current month gets the this-month label; one in an
        // earlier month gets its own "{year}年{month}月" heading.
        if (local.Year == now.Year && local.Month == now.Month) return "今月";
        return $"{local.Year}年{local.Month}月";
    }
}

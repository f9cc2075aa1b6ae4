using System;
using System.Text.RegularExpressions;

namespace Jot.Core;

/// <summary>
/// Turns what somebody typed into a moment in the future and a repeat rule: "remind me in 20 minutes",
/// "tomorrow 14:30", "friday 18:00", "fri 19-10-25 18:00", "1 Jan", "remind me Sep 23 16:30". Anything
/// that is not one of these is left alone, so a reminder that says nothing about a time is not one. The
/// date and the time are classified separately and put back together, so typing them in either order works.
/// </summary>
public static partial class Reminders
{
    private const string DayNames = "(sun|mon|tue|tues|wed|weds|thu|thur|thurs|fri|sat)(?:day|sday|nesday|rsday|urday)?";
    private const string MonthNames = "(jan|feb|mar|apr|may|jun|jul|aug|sep|sept|oct|nov|dec)[a-z]*";

    private static readonly string[] Days = ["sun", "mon", "tue", "wed", "thu", "fri", "sat"];
    private static readonly string[] Months =
        ["jan", "feb", "mar", "apr", "may", "jun", "jul", "aug", "sep", "oct", "nov", "dec"];

    // The command and the joining words say nothing about when, and would get in the way.
    [GeneratedRegex(@"\b(remind me|remind|reminder|please|at|on|by|the|of|,)\b|,")]
    private static partial Regex Filler();

    // A day name or a period after "every" (or its one-word forms) means the reminder repeats.
    [GeneratedRegex(@"\bevery\s+" + DayNames + @"\b")]
    private static partial Regex EveryDayName();
    [GeneratedRegex(@"\b(every\s*day|daily|each\s+day|everyday)\b")]
    private static partial Regex Daily();
    [GeneratedRegex(@"\b(every\s+)?(weekdays?|working\s+days?|work\s*days?)\b")]
    private static partial Regex Weekdays();
    [GeneratedRegex(@"\b(every\s+week|weekly)\b")]
    private static partial Regex Weekly();
    [GeneratedRegex(@"\b(every\s+month|monthly)\b")]
    private static partial Regex Monthly();

    // Minutes are named before the lone m, which would otherwise match their first letter and leave "min" behind.
    [GeneratedRegex(@"\bin\s+(\d+|an?|half\s+an)\s*(minutes?|mins?|m|hours?|hrs?|h|days?|d|weeks?|w)\b")]
    private static partial Regex Relative();

    [GeneratedRegex(@"\b(\d{4})-(\d{1,2})-(\d{1,2})\b")]
    private static partial Regex IsoDate();
    /// <summary>
    /// The day comes first: 14/08 is 14 August, and 08/14 gives no date because Safe rejects month
    /// 14.
    /// </summary>
    [GeneratedRegex(@"\b(\d{1,2})[/\-](\d{1,2})(?:[/\-](\d{2,4}))?\b")]
    private static partial Regex SlashDate();
    // The day leads here, so the month is a word; distinct from "14/08/2025", whose month is a number.
    [GeneratedRegex(@"\b(\d{1,2})(?:st|nd|rd|th)?\s+" + MonthNames + @"(?:\s+(\d{4}))?\b")]
    private static partial Regex DayMonth();
    [GeneratedRegex(@"\b" + MonthNames + @"\s+(\d{1,2})(?:st|nd|rd|th)?(?:\s+(\d{4}))?\b")]
    private static partial Regex MonthDay();
    [GeneratedRegex(@"\b(\d{1,2})(?:st|nd|rd|th)\b")]
    private static partial Regex Ordinal();

    [GeneratedRegex(@"\b(next\s+)?" + DayNames + @"\b")]
    private static partial Regex DayName();

    /// <summary>
    /// The lookahead keeps a dotted date such as 19.10.25 from being read as 19:10.
    /// </summary>
    [GeneratedRegex(@"\b(\d{1,2})[:.](\d{2})\s*(am|pm|a\.m\.|p\.m\.)?(?![\d/]|\.\d)")]
    private static partial Regex ClockTime();
    /// <summary>
    /// The lookahead keeps "5 amber" from being read as 5 am.
    /// </summary>
    [GeneratedRegex(@"\b(\d{1,2})\s*(am|pm|a\.m\.|p\.m\.)(?![a-z])")]
    private static partial Regex HourTime();
    /// <summary>
    /// Anchored at both ends, so a lone number is an hour only when nothing else is left in the
    /// text.
    /// </summary>
    [GeneratedRegex(@"^\s*(\d{1,2})\s*$")]
    private static partial Regex BareHour();

    /// <summary>
    /// Every day-name alternative begins with one of these three-letter forms, so tues, thurs and
    /// weds find tue, thu and wed.
    /// </summary>
    private static int DayIndex(string s) => Array.IndexOf(Days, s[..3]);

    /// <summary>What the words asked: a moment and, when asked, a rule for repeating it.</summary>
    public sealed record Parsed(DateTime When, string Rule);

    // The first match is handed over and blanked out, so later rules do not read the same words again.
    private static string Remove(Regex re, string s, Action<Match> use)
    {
        var m = re.Match(s);
        if (!m.Success) return s;
        use(m);
        return s.Remove(m.Index, m.Length).Insert(m.Index, " ");
    }

    /// <summary>
    /// <paramref name="now"/> is the current local time. A <c>null</c> result means the words do not name a
    /// moment at all, which is what leaves a note without a date as a note rather than a reminder.
    /// </summary>
    public static Parsed? Parse(string text, DateTime now)
    {
        // Every pattern is written in lower case without an ignore-case option, so the text is
        // lowered first.
        var s = " " + text.ToLowerInvariant().Trim() + " ";
        s = Filler().Replace(s, " ");

        var rule = "";
        int? weekday = null;
        int? monthDay = null;

        // Only the first repeat rule found counts. Once rule is set, later repeat patterns are not
        // tried and their words stay in the text.
        s = Remove(EveryDayName(), s, m =>
        {
            rule = "weekly";
            weekday = DayIndex(m.Groups[1].Value);
        });
        if (rule == "") s = Remove(Daily(), s, _ => rule = "daily");
        if (rule == "") s = Remove(Weekdays(), s, _ => rule = "weekdays");
        if (rule == "") s = Remove(Weekly(), s, _ => rule = "weekly");
        if (rule == "") s = Remove(Monthly(), s, _ => rule = "monthly");

        DateTime? date = null;
        TimeSpan? time = null;
        var absolute = false;

        // A relative time ends parsing here, and any date or clock words elsewhere in the text are
        // ignored.
        var rel = Relative().Match(s);
        if (rel.Success)
        {
            var amount = rel.Groups[1].Value;
            double n = amount.StartsWith("half") ? 0.5
                : amount is "a" or "an" ? 1
                : double.Parse(amount);
            // The first letter picks the unit: m for minutes, h for hours, d for days, anything
            // else (w) for weeks. "Half an hour" is 0.5 hours.
            var unit = rel.Groups[2].Value[0];
            var moment = unit == 'h' ? now.AddHours(n) : unit == 'd' ? now.AddDays(n) : unit == 'm' ? now.AddMinutes(n) : now.AddDays(7 * n);
            // Seconds are dropped: "in 20 minutes" at 10:07:42 is 10:27:00.
            return new Parsed(new DateTime(moment.Year, moment.Month, moment.Day, moment.Hour, moment.Minute, 0), rule);
        }

        s = Remove(ClockTime(), s, m =>
        {
            var hour = int.Parse(m.Groups[1].Value);
            var minute = int.Parse(m.Groups[2].Value);
            var meridiem = m.Groups[3].Value;
            // 12 pm stays 12 and 12 am becomes 0. A clock time out of range, such as 25:00, is
            // removed from the text but sets no time.
            if (meridiem.StartsWith('p') && hour < 12) hour += 12;
            if (meridiem.StartsWith('a') && hour == 12) hour = 0;
            if (hour < 24 && minute < 60) time = new TimeSpan(hour, minute, 0);
        });

        // 23:30 must be taken as a clock time before the bare hour rule gets a look at the 23.
        if (time is null)
        {
            s = Remove(HourTime(), s, m =>
            {
                var hour = int.Parse(m.Groups[1].Value);
                if (m.Groups[2].Value.StartsWith('p') && hour < 12) hour += 12;
                if (m.Groups[2].Value.StartsWith('a') && hour == 12) hour = 0;
                if (hour < 24) time = new TimeSpan(hour, 0, 0);
            });
        }

        // An invalid ISO date is still removed, so "13-40" inside it is not read again as a slash
        // date.
        s = Remove(IsoDate(), s, m =>
        {
            date = Safe(int.Parse(m.Groups[1].Value), int.Parse(m.Groups[2].Value), int.Parse(m.Groups[3].Value));
        });
        if (date is null)
        {
            s = Remove(DayMonth(), s, m => date = WithYear(int.Parse(m.Groups[1].Value), MonthIndex(m.Groups[2].Value), m.Groups[3].Value, now));
        }
        if (date is null)
        {
            s = Remove(MonthDay(), s, m => date = WithYear(int.Parse(m.Groups[2].Value), MonthIndex(m.Groups[1].Value), m.Groups[3].Value, now));
        }
        if (date is null)
        {
            s = Remove(SlashDate(), s, m => date = WithYear(int.Parse(m.Groups[1].Value), int.Parse(m.Groups[2].Value), m.Groups[3].Value, now));
        }

        // This marks a date the user named. Reminders without one are the only ones the repeat
        // rule below rolls forward.
        absolute = date is not null;

        if (date is null)
        {
            // Checked before "tomorrow", whose pattern would otherwise take the last word and put
            // the date a day early.
            if (s.Contains("day after tomorrow"))
            {
                date = now.Date.AddDays(2);
                absolute = true;
                s = s.Replace("day after tomorrow", " ");
            }
            else if (Regex.IsMatch(s, @"\b(tomorrow|tmrw|tmr|tom)\b"))
            {
                date = now.Date.AddDays(1);
                absolute = true;
                s = Regex.Replace(s, @"\b(tomorrow|tmrw|tmr|tom)\b", " ");
            }
            else if (Regex.IsMatch(s, @"\b(today|tonight|this\s+(morning|afternoon|evening))\b"))
            {
                // The today words stay in the text, because the hour rules below read "tonight"
                // and "morning" to place the hour.
                date = now.Date;
                absolute = true;
            }
            else if (Regex.IsMatch(s, @"\bnext\s+week\b"))
            {
                date = now.Date.AddDays(7);
                absolute = true;
                s = Regex.Replace(s, @"\bnext\s+week\b", " ");
            }
            else if (Regex.IsMatch(s, @"\bnext\s+month\b"))
            {
                // AddMonths keeps the day where it can and otherwise clamps it, so 31 January
                // becomes 28 or 29 February.
                date = now.Date.AddMonths(1);
                absolute = true;
                s = Regex.Replace(s, @"\bnext\s+month\b", " ");
            }
        }

        // "Next" is read but changes nothing, so "next friday" is the coming friday, the same as
        // "friday".
        if (date is null && weekday is null)
        {
            s = Remove(DayName(), s, m => weekday = DayIndex(m.Groups[2].Value));
        }

        // "the 29th" with no month is a day of every month, not a date of a year that has no 29th.
        if (rule == "monthly" && date is null)
        {
            // Only a monthly rule reads an ordinal; otherwise "the 5th" stays as text.
            s = Remove(Ordinal(), s, m => monthDay = int.Parse(m.Groups[1].Value));
        }

        if (time is null)
        {
            // Only after every date word has been tried, with "today", "tonight" and the parts of the day removed:
            // "1" would otherwise be nothing but half of "1 may" or "31/7". A typed hour wins over the part of the
            // day, which only says which half of the day it is in: "tonight at 10" is 22:00.
            var bare = BareHour().Match(Regex.Replace(s, @"\b(today|tonight|(this\s+)?(morning|afternoon|evening|night))\b", " "));
            if (bare is { Success: true } && int.Parse(bare.Groups[1].Value) is var h && h < 24)
            {
                // With an evening word, any hour before 12 moves to the afternoon. Without one, 1
                // to 7 does unless "morning" is present: "tomorrow 5" is 17:00 and "tomorrow 8" is
                // 08:00.
                bool pm = Regex.IsMatch(s, @"\b(afternoon|evening|tonight|night)\b") ? h < 12 : h is >= 1 and <= 7 && !Regex.IsMatch(s, @"\bmorning\b");
                time = new TimeSpan(pm ? h + 12 : h, 0, 0);
            }
            else if (Regex.IsMatch(s, @"\bmorning\b")) time = new TimeSpan(9, 0, 0);
            else if (Regex.IsMatch(s, @"\b(noon|midday|lunch(time)?)\b")) time = new TimeSpan(12, 0, 0);
            else if (Regex.IsMatch(s, @"\bafternoon\b")) time = new TimeSpan(15, 0, 0);
            else if (Regex.IsMatch(s, @"\bevening\b")) time = new TimeSpan(18, 0, 0);
            else if (Regex.IsMatch(s, @"\b(tonight|night)\b")) time = new TimeSpan(21, 0, 0);
            else if (Regex.IsMatch(s, @"\bmidnight\b"))
            {
                time = TimeSpan.Zero;
                // Midnight with no date is the coming one, 00:00 tomorrow. It is marked absolute
                // so a repeat rule does not move it.
                date ??= now.Date.AddDays(1);
                absolute = true;
            }
        }

        // A repeat rule alone is enough: "daily" gives 09:00 today or tomorrow.
        if (date is null && time is null && weekday is null && monthDay is null && string.IsNullOrEmpty(rule))
        {
            return null;
        }

        var clock = time ?? new TimeSpan(9, 0, 0);
        DateTime when;

        if (date is not null)
        {
            when = date.Value.Date + clock;
        }
        else if (weekday is not null)
        {
            // Adding 7 before the remainder keeps the result in 0 to 6, since C# remainders keep
            // the sign. Friday from Wednesday is (5 - 3 + 7) % 7 = 2 days ahead.
            var ahead = (weekday.Value - (int)now.DayOfWeek + 7) % 7;
            when = now.Date.AddDays(ahead) + clock;
            if (when <= now) when = when.AddDays(7);
        }
        else if (monthDay is not null)
        {
            // A day past the end of a month sends the reminder to that month's last day, which is what
            // repeating a monthly rule does too; a February 31st would otherwise never exist.
            when = OnDay(now.Year, now.Month, monthDay.Value) + clock;
            // When this month's day has passed, next month's day is used: the 15th, asked on 20
            // March, is 15 April.
            if (when <= now) when = OnDay(now.AddMonths(1).Year, now.AddMonths(1).Month, monthDay.Value) + clock;
        }
        else
        {
            when = now.Date + clock;
            if (when <= now) when = when.AddDays(1);
        }

        // "every friday at 9" with the day already over this week is the next friday, not the last one.
        if (!string.IsNullOrEmpty(rule) && !absolute)
        {
            while (when <= now) when = Step(when, when, rule, 1);
        }

        // This applies to named dates too: a weekday reminder that falls on Saturday or Sunday
        // moves to Monday at the same clock time.
        if (rule == "weekdays")
        {
            while (when.DayOfWeek is DayOfWeek.Saturday or DayOfWeek.Sunday) when = when.AddDays(1);
        }

        return new Parsed(when, rule);
    }

    private static int MonthIndex(string s) => Array.IndexOf(Months, s[..3]) + 1;

    /// <summary>
    /// The month is checked first because DaysInMonth throws for a month outside 1 to 12.
    /// </summary>
    private static DateTime? Safe(int year, int month, int day) =>
        month is < 1 or > 12 || day < 1 || day > DateTime.DaysInMonth(year, month) ? null : new DateTime(year, month, day);

    private static DateTime OnDay(int year, int month, int day) =>
        new(year, month, Math.Min(day, DateTime.DaysInMonth(year, month)));

    private static DateTime? WithYear(int day, int month, string year, DateTime now)
    {
        if (year.Length > 0)
        {
            var y = int.Parse(year);
            return Safe(y < 100 ? 2000 + y : y, month, day);
        }
        // With no year given, this year is used, or next year once the date is before today. On 10
        // March 2025, "1 jan" is 1 January 2026, while today itself stays this year.
        var candidate = Safe(now.Year, month, day);
        return candidate is { } c && c < now.Date ? Safe(now.Year + 1, month, day) : candidate;
    }

    /// <summary>The next occurrence of a repeating reminder, after the given instant.</summary>
    private static DateTime Step(DateTime first, DateTime current, string rule, int n) => rule switch
    {
        "daily" => current.AddDays(n),
        "weekdays" => current.AddDays(current.DayOfWeek switch { DayOfWeek.Friday => 3, DayOfWeek.Saturday => 2, _ => 1 }),
        "weekly" => current.AddDays(7 * n),
        "monthly" => first.AddMonths(MonthsBetween(first, current) + n),
        _ => current,
    };

    // Whole calendar months from the first occurrence to the current one.
    private static int MonthsBetween(DateTime first, DateTime current) =>
        (current.Year - first.Year) * 12 + current.Month - first.Month;

    /// <summary>The next occurrence of a repeating reminder after a Unix time (UTC), or 0 when it has none.</summary>
    public static long Next(long due, string rule, long now)
    {
        // Step returns an unknown rule unchanged, so only these four may reach the loop below.
        if (rule is not ("daily" or "weekdays" or "weekly" or "monthly")) return 0;
        var first = Fmt.Local(due);
        var current = first;
        var until = Fmt.Local(now);

        // A daily or weekly reminder that fell behind by weeks or months is not thirty or ninety
        // things to do: the gap is collapsed so the next one is the next one, not the first of them.
        if (rule == "daily" && (until - current).TotalDays > 2)
        {
            // Whole days keep the clock time and leave current a day short of now. Due 1 March
            // 09:00 with now 10 March 12:00 is a gap of 9.125 days, so current moves 8 days to 9
            // March, and the loop then gives 11 March 09:00.
            current = current.AddDays(Math.Floor((until - current).TotalDays) - 1);
        }
        if (rule == "weekly" && (until - current).TotalDays > 14)
        {
            // Whole weeks keep the weekday. A gap of 29.125 days floors to 4 weeks, less one, so
            // 21 days are skipped and the loop takes the last steps.
            current = current.AddDays(7 * (Math.Floor((until - current).TotalDays / 7) - 1));
        }
        // Monthly and weekday reminders are not collapsed and step from the due time. 5000 monthly
        // steps are about 416 years, and a longer gap returns 0.
        for (var i = 0; i < 5000; i++)
        {
            // Monthly steps count from first, not current, so a clamped day does not stick: 31
            // January, 28 February, then 31 March.
            current = Step(first, current, rule, 1);
            // The result must be strictly later than now, so a reminder due exactly now moves on.
            if (current > until) return Fmt.Unix(current);
        }
        return 0;
    }

    /// <summary>What a snooze button says.</summary>
    public static string RuleName(string rule) => rule switch
    {
        "daily" => "every day",
        "weekdays" => "every weekday",
        "weekly" => "every week",
        "monthly" => "every month",
        _ => "",
    };

    /// <summary>What a note that becomes due says it will do next.</summary>
    public static string Describe(long at, string rule) =>
        at == 0 ? "" : Fmt.Due(at) + (RuleName(rule).Length > 0 ? ", " + RuleName(rule) : "");
}

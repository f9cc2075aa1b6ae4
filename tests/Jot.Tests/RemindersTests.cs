/*
 * Fixes the clock so that every expected date stays stable, then checks parsing of reminder
 * phrases and the advancing of overdue repeats.
 */
using Jot.Core;

namespace Jot.Tests;

public class RemindersTests
{
    // A Wednesday afternoon.
    static readonly DateTime Now = new(2026, 12, 9, 15, 0, 0);

    /// <summary>
    /// Each row gives the phrase, the expected moment and the rule; "1 Jan" has no time, so it
    /// lands at 09:00, and because that date has already passed it rolls into 2027.
    /// </summary>
    [Theory]
    [InlineData("remind me in 20 minutes", "2026-12-09 15:20", "")]
    [InlineData("tomorrow 14:30 call Ann", "2026-12-10 14:30", "")]
    [InlineData("every weekday 8:30", "2026-12-10 08:30", "weekdays")]
    [InlineData("fri 18:00", "2026-12-11 18:00", "")]
    [InlineData("1 Jan", "2027-01-01 09:00", "")]
    [InlineData("every monday at 9", "2026-12-14 09:00", "weekly")]
    [InlineData("tonight at 10", "2026-12-09 22:00", "")]
    [InlineData("tomorrow morning at 7", "2026-12-10 07:00", "")]
    public void ParseReadsTheForms(string words, string when, string rule)
    {
        var parsed = Reminders.Parse(words, Now);
        Assert.NotNull(parsed);
        Assert.Equal(DateTime.Parse(when), parsed.When);
        Assert.Equal(rule, parsed.Rule);
    }

    [Fact]
    public void WordsNamingNoTimeAreNoReminder() => Assert.Null(Reminders.Parse("buy milk", Now));

    [Fact]
    public void NextCollapsesARepeatThatFellBehind()
    {
        var due = Fmt.Unix(new DateTime(2026, 10, 1, 9, 0, 0));
        // A daily repeat due on 1 Oct at 9:00 skips every missed day and gives 10 Dec 9:00, the
        // first 9:00 after 15:00 on 9 Dec; monthly gives 1 Jan, and an empty rule gives 0.
        Assert.Equal(Fmt.Unix(new DateTime(2026, 12, 10, 9, 0, 0)), Reminders.Next(due, "daily", Fmt.Unix(Now)));
        Assert.Equal(Fmt.Unix(new DateTime(2027, 1, 1, 9, 0, 0)), Reminders.Next(due, "monthly", Fmt.Unix(Now)));
        Assert.Equal(0, Reminders.Next(due, "", Fmt.Unix(Now)));
    }
}

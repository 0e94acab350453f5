/*
 * Checks BlameFormatter's placeholder filling, its text for uncommitted lines and its relative-age
 * wording. Every "now" is derived from one fixed instant, so the expected strings never depend on
 * the machine's clock.
 */
using System;
using OpenGitBlame.Core;
using Xunit;

namespace OpenGitBlame.Tests;

public class BlameFormatterTests
{
    static readonly DateTimeOffset Time = new DateTimeOffset(2026, 3, 14, 15, 9, 26, TimeSpan.FromHours(2));

    [Fact]
    public void Format_FillsEveryPlaceholder()
    {
        var info = new BlameInfo("0123456789abcdef0123456789abcdef01234567", "Ada", "ada@example.com", Time, "Fix the parser");

        // "Now" is three days after the author time, so {ago} becomes "3 days ago", and {hash}
        // shows only the first seven characters.
        var text = BlameFormatter.Format("{author} <{email}> {date} {ago}: {summary} ({hash})", info, Time.AddDays(3));

        Assert.Equal("Ada <ada@example.com> 2026-03-14 3 days ago: Fix the parser (0123456)", text);
    }

    [Fact]
    public void Format_SaysUncommittedForALineNeverCommitted()
    {
        // This is built the way porcelain reports a line not yet committed, and the whole format
        // gives way to UncommittedText.
        var info = new BlameInfo(new string('0', 40), "Not Committed Yet", "not.committed.yet", Time, "");

        Assert.Equal(BlameFormatter.UncommittedText, BlameFormatter.Format(BlameFormatter.DefaultFormat, info, Time));
    }

    /// <summary>
    /// Rows sit at unit edges: 59 seconds stays "just now", while 60 becomes a minute.
    /// </summary>
    [Theory]
    [InlineData(59, "just now")]
    [InlineData(60, "1 minute ago")]
    [InlineData(2 * 3600, "2 hours ago")]
    [InlineData(24 * 3600, "1 day ago")]
    [InlineData(7 * 24 * 3600, "1 week ago")]
    [InlineData(60 * 24 * 3600, "2 months ago")]
    [InlineData(365 * 24 * 3600, "1 year ago")]
    public void TimeAgo_NamesTheLargestWholeUnit(int seconds, string expected)
    {
        Assert.Equal(expected, BlameFormatter.TimeAgo(Time, Time.AddSeconds(seconds)));
    }
}

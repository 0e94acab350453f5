/*
 * Feeds BlameParser a four-line porcelain sample and checks the result per line. It checks one
 * entry per content line, that a commit's details are copied to its later lines, that each
 * author's zone offset is kept, and that the line headed by the Zero hash is flagged as
 * uncommitted.
 */
using System;
using System.Linq;
using OpenGitBlame.Core;
using Xunit;

namespace OpenGitBlame.Tests;

public class BlameParserTests
{
    /// <summary>
    /// These are forty-character hashes, as porcelain headers carry them.
    /// </summary>
    const string Ada = "aaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaa";
    const string Bob = "bbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbb";
    const string Zero = "0000000000000000000000000000000000000000";

    // As git prints it: a commit's details come once, with the first line it owns.
    const string Porcelain =
        Ada + " 1 1 1\nauthor Ada\nauthor-mail <ada@example.com>\nauthor-time 1700000000\nauthor-tz +0100\nsummary First\nfilename f.txt\n\tone\n" +
        Bob + " 1 2 1\nauthor Bob\nauthor-mail <bob@example.com>\nauthor-time 1700003600\nauthor-tz -0530\nsummary Second\nfilename f.txt\n\ttwo\n" +
        Ada + " 2 3 1\n\tthree\n" +
        Zero + " 4 4 1\nauthor Not Committed Yet\nauthor-mail <not.committed.yet>\nauthor-time 1700007200\nauthor-tz +0000\nsummary Version of f.txt from f.txt\nfilename f.txt\n\tfour\n";

    [Fact]
    public void Parse_GivesOneBlamePerLine()
    {
        var lines = BlameParser.Parse(Porcelain);

        // The third header carries no author line, so "Ada" there can only come from the details
        // read with the first line.
        Assert.Equal(new[] { "Ada", "Bob", "Ada", "Not Committed Yet" }, lines.Select(line => line.Author));
    }

    [Fact]
    public void Parse_ReusesACommitsDetailsOnItsLaterLines()
    {
        var lines = BlameParser.Parse(Porcelain);

        // The header for line three is just the hash and line numbers, so all four values must be
        // reused from Ada's first entry.
        Assert.Equal(Ada, lines[2].CommitHash);
        Assert.Equal("ada@example.com", lines[2].AuthorEmail);
        Assert.Equal("First", lines[2].Summary);
        Assert.Equal(lines[0].AuthorTime, lines[2].AuthorTime);
    }

    [Fact]
    public void Parse_KeepsTheAuthorsTimeZone()
    {
        var lines = BlameParser.Parse(Porcelain);

        // The instant comes straight from author-time, while the offset comes from author-tz, so
        // "+0100" becomes one hour.
        Assert.Equal(DateTimeOffset.FromUnixTimeSeconds(1700000000), lines[0].AuthorTime);
        Assert.Equal(TimeSpan.FromHours(1), lines[0].AuthorTime.Offset);
        // "-0530" gives both the hours and the minutes a negative sign.
        Assert.Equal(new TimeSpan(-5, -30, 0), lines[1].AuthorTime.Offset);
    }

    [Fact]
    public void Parse_MarksLinesNeverCommitted()
    {
        var lines = BlameParser.Parse(Porcelain);

        Assert.True(lines[0].IsCommitted);
        Assert.False(lines[3].IsCommitted);
    }
}

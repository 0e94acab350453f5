/*
 * Turns one line's blame attribution into display text by filling placeholders in a template, and
 * renders how long ago the line was authored. Format returns a fixed text for uncommitted lines
 * and otherwise substitutes each placeholder in turn. It calls TimeAgo for the relative age, which
 * picks one unit and delegates the wording to Plural.
 */
using System;
using System.Text;

namespace OpenGitBlame.Core;

public static class BlameFormatter
{
    public const string DefaultFormat = "{author}, {ago} • {summary}";

    public const string UncommittedText = "You, uncommitted changes";

    /// <summary>
    /// Renders a <see cref="BlameInfo"/> using a template. Supported placeholders are
    /// <c>{author}</c>, <c>{email}</c>, <c>{date}</c>, <c>{ago}</c>, <c>{summary}</c>
    /// and <c>{hash}</c>.
    /// </summary>
    public static string Format(string format, BlameInfo info, DateTimeOffset now)
    {
        if (!info.IsCommitted)
        {
            return UncommittedText;
        }

        // Placeholders not in this list stay in the output unchanged. {date} shows the calendar
        // day in the author time's own offset, not in UTC.
        return new StringBuilder(format)
            .Replace("{author}", info.Author)
            .Replace("{email}", info.AuthorEmail)
            .Replace("{date}", info.AuthorTime.ToString("yyyy-MM-dd"))
            .Replace("{ago}", TimeAgo(info.AuthorTime, now))
            .Replace("{summary}", info.Summary)
            .Replace("{hash}", info.ShortHash)
            .ToString();
    }

    public static string TimeAgo(DateTimeOffset time, DateTimeOffset now)
    {
        TimeSpan elapsed = now - time;

        // A time later than now gives a negative span, which also falls into this first branch and
        // reads "just now".
        if (elapsed.TotalMinutes < 1) return "just now";
        if (elapsed.TotalHours < 1) return Plural((int)elapsed.TotalMinutes, "minute");
        if (elapsed.TotalDays < 1) return Plural((int)elapsed.TotalHours, "hour");
        if (elapsed.TotalDays < 7) return Plural((int)elapsed.TotalDays, "day");
        // Months count as 30 days and years as 365, truncated. For example, 29 days gives 4 weeks,
        // 45 days gives 1 month, and 400 days gives 1 year.
        if (elapsed.TotalDays < 30) return Plural((int)(elapsed.TotalDays / 7), "week");
        if (elapsed.TotalDays < 365) return Plural((int)(elapsed.TotalDays / 30), "month");
        return Plural((int)(elapsed.TotalDays / 365), "year");
    }

    private static string Plural(int count, string unit)
    {
        // For example, 2 and "hour" give "2 hours ago". The callers never pass zero, because every
        // branch that reaches here has at least one whole unit.
        return count == 1 ? "1 " + unit + " ago" : string.Format("{0} {1}s ago", count, unit);
    }
}

/*
 * Parses `git blame --line-porcelain` output in one pass and returns one attribution per final
 * line of the file. A header line selects the commit's builder, reusing a cached one by hash or
 * creating it. The following key/value lines then fill that builder's fields. The tab-prefixed
 * content line that ends each block stores the built result at the position named in the header.
 * Positions that no block fills get a shared placeholder.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace OpenGitBlame.Core;

/// <summary>
/// Parses the output of <c>git blame --line-porcelain</c>.
/// </summary>
public static class BlameParser
{
    /// <summary>
    /// Placeholder for positions that no content line filled. It carries empty strings and the
    /// minimum time.
    /// </summary>
    private static readonly BlameInfo Missing = new BlameInfo("", "", "", DateTimeOffset.MinValue, "");

    /// <summary>
    /// Parses porcelain output into one <see cref="BlameInfo"/> per blamed line, indexed by the
    /// line's zero-based position in the final file.
    /// </summary>
    public static IReadOnlyList<BlameInfo> Parse(string porcelain)
    {
        // Builders are cached by full hash, so every line from the same commit shares one builder
        // and one built BlameInfo.
        var commits = new Dictionary<string, CommitBuilder>();
        var lines = new List<BlameInfo>();

        CommitBuilder? current = null;
        int index = 0;

        using (var reader = new StringReader(porcelain))
        {
            string? text;
            while ((text = reader.ReadLine()) is not null)
            {
                if (text.StartsWith("\t", StringComparison.Ordinal))
                {
                    // Content line: completes the line opened by the most recent header.
                    if (current is not null)
                    {
                        // Header line numbers are one-based. For example, the header "<hash> 3 5
                        // 1" sets index to 5, and its content line fills slot 4.
                        SetLine(lines, index - 1, current.Build());
                    }
                    continue;
                }

                // Metadata keys such as "author" never match a header, because a header needs a
                // 40-character hex hash.
                if (TryParseHeader(text, out string hash, out int finalLine))
                {
                    if (!commits.TryGetValue(hash, out current))
                    {
                        current = new CommitBuilder(hash);
                        commits[hash] = current;
                    }
                    index = finalLine;
                    continue;
                }

                // Metadata lines that appear before the first header are ignored.
                if (current is null)
                {
                    continue;
                }

                // The line splits at its first space only. "summary Fix a bug" gives key "summary"
                // and value "Fix a bug". A key with no value gets an empty value, and unknown keys
                // are ignored.
                int space = text.IndexOf(' ');
                string key = space < 0 ? text : text.Substring(0, space);
                string value = space < 0 ? "" : text.Substring(space + 1);

                switch (key)
                {
                    case "author":
                        current.Author = value;
                        break;
                    case "author-mail":
                        current.AuthorEmail = value.Trim('<', '>');
                        break;
                    case "author-time":
                        // An unparsable time leaves the previous value, which starts at 0 (the
                        // Unix epoch).
                        if (long.TryParse(value, out long seconds)) current.AuthorTime = seconds;
                        break;
                    case "author-tz":
                        current.AuthorZone = value;
                        break;
                    case "summary":
                        current.Summary = value;
                        break;
                }
            }
        }

        // Null gaps left by SetLine are replaced with Missing, so callers never see null.
        var result = new BlameInfo[lines.Count];
        for (int i = 0; i < lines.Count; i++)
        {
            result[i] = lines[i] ?? Missing;
        }

        return result;
    }

    private static bool TryParseHeader(string text, out string hash, out int finalLine)
    {
        hash = "";
        finalLine = 0;

        // "<40-hex> <orig> <final> [<count>]"
        string[] parts = text.Split(' ');
        // A header needs at least the hash, the original line and the final line. The trailing
        // group count is optional.
        if (parts.Length < 3 || parts[0].Length != 40 || !IsHex(parts[0]))
        {
            return false;
        }

        // Rejecting values below 1 keeps index - 1 non-negative in the content-line branch.
        if (!int.TryParse(parts[2], out finalLine) || finalLine < 1)
        {
            return false;
        }

        hash = parts[0];
        return true;
    }

    private static bool IsHex(string value)
    {
        foreach (char c in value)
        {
            if (!Uri.IsHexDigit(c)) return false;
        }
        return true;
    }

    /// <summary>
    /// Pads the list with nulls up to index, so blocks can arrive out of order or leave gaps. A
    /// later write to the same slot overwrites the earlier one.
    /// </summary>
    private static void SetLine(List<BlameInfo> lines, int index, BlameInfo info)
    {
        while (lines.Count <= index) lines.Add(null!);
        lines[index] = info;
    }

    /// <summary>
    /// The setters only matter before the first Build call. After that the cached result is
    /// returned, and later field changes for the same hash are not reflected.
    /// </summary>
    private sealed class CommitBuilder
    {
        private readonly string _hash;
        private BlameInfo? _built;

        public CommitBuilder(string hash)
        {
            _hash = hash;
            Author = "";
            AuthorEmail = "";
            AuthorTime = 0;
            AuthorZone = "+0000";
            Summary = "";
        }

        public string Author { get; set; }
        public string AuthorEmail { get; set; }
        public long AuthorTime { get; set; }
        public string AuthorZone { get; set; }
        public string Summary { get; set; }

        public BlameInfo Build()
        {
            return _built ?? (_built = new BlameInfo(_hash, Author, AuthorEmail, ToLocalTime(AuthorTime, AuthorZone), Summary));
        }

        /// <summary>
        /// The returned value is the same instant expressed in the author's offset. For example,
        /// "-0530" parses to 5 hours and 30 minutes, which is negated to -05:30. A zone of another
        /// length or with non-numeric digits stays UTC.
        /// </summary>
        private static DateTimeOffset ToLocalTime(long seconds, string zone)
        {
            var utc = DateTimeOffset.FromUnixTimeSeconds(seconds);

            // Zone strings look like "+0100" or "-0530".
            if (zone.Length == 5 && int.TryParse(zone.Substring(1, 2), out int hours)
                && int.TryParse(zone.Substring(3, 2), out int minutes))
            {
                var offset = new TimeSpan(hours, minutes, 0);
                return utc.ToOffset(zone[0] == '-' ? offset.Negate() : offset);
            }

            return utc;
        }
    }
}

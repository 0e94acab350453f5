using System;

namespace OpenGitBlame.Core;

/// <summary>
/// The blame attribution for a single line of a file.
/// </summary>
public sealed class BlameInfo
{
    private const string UncommittedHash = "0000000000000000000000000000000000000000";

    /// <summary>
    /// Values are stored as given, with no checks.
    /// </summary>
    public BlameInfo(string commitHash, string author, string authorEmail, DateTimeOffset authorTime, string summary)
    {
        CommitHash = commitHash;
        Author = author;
        AuthorEmail = authorEmail;
        AuthorTime = authorTime;
        Summary = summary;
    }

    public string CommitHash { get; }

    /// <summary>
    /// Shorter hashes, including an empty one, are returned whole.
    /// </summary>
    public string ShortHash => CommitHash.Length > 7 ? CommitHash.Substring(0, 7) : CommitHash;

    public string Author { get; }

    public string AuthorEmail { get; }

    public DateTimeOffset AuthorTime { get; }

    public string Summary { get; }

    /// <summary>False for lines that exist only locally and have never been committed.</summary>
    public bool IsCommitted => CommitHash != UncommittedHash;
}

using System;
using OpenGitBlame.Core;

// Reads `git blame --porcelain` output on standard input and prints each line's blame;
// given the remote's URL, adds the web page of each committed line's commit.
var blame = BlameParser.Parse(Console.In.ReadToEnd());
string? remote = args.Length > 0 ? args[0] : null;

for (int i = 0; i < blame.Count; i++)
{
    BlameInfo info = blame[i];
    string text = BlameFormatter.Format(BlameFormatter.DefaultFormat, info, DateTimeOffset.Now);
    // Uncommitted lines have no commit page. From can still give null for a host it can't map.
    string? url = remote != null && info.IsCommitted ? CommitUrl.From(remote, info.CommitHash) : null;
    // Line numbers are 1-based and right-aligned in four columns.
    Console.WriteLine($"{i + 1,4}  {text}{(url == null ? "" : "  " + url)}");
}

using OpenGitBlame.Core;
using Xunit;

namespace OpenGitBlame.Tests;

public class CommitUrlTests
{
    const string Hash = "0123456789abcdef0123456789abcdef01234567";

    [Fact]
    public void From_MapsAnHttpsRemoteToItsCommitPage()
    {
        // The trailing newline, as git prints a remote URL, is dropped, and so is the ".git"
        // suffix.
        Assert.Equal("https://github.com/owner/repo/commit/" + Hash, CommitUrl.From("https://github.com/owner/repo.git\n", Hash));
    }

    /// <summary>
    /// The host picks the page path: "/-/commit/" for GitLab and "/commits/" for Bitbucket. User,
    /// ssh host and port are dropped, and Azure's v3 ssh form gets "_git" back.
    /// </summary>
    [Theory]
    [InlineData("git@github.com:owner/repo.git", "https://github.com/owner/repo/commit/")]
    [InlineData("github.com:owner/repo.git", "https://github.com/owner/repo/commit/")]
    [InlineData("ssh://git@ssh.github.com:443/owner/repo.git", "https://github.com/owner/repo/commit/")]
    [InlineData("ssh://git@gitlab.com/group/repo.git", "https://gitlab.com/group/repo/-/commit/")]
    [InlineData("https://bitbucket.org/team/repo.git", "https://bitbucket.org/team/repo/commits/")]
    [InlineData("https://org@dev.azure.com/org/project/_git/repo", "https://dev.azure.com/org/project/_git/repo/commit/")]
    [InlineData("git@ssh.dev.azure.com:v3/org/project/repo", "https://dev.azure.com/org/project/_git/repo/commit/")]
    public void From_KnowsEachHostFamily(string remote, string page)
    {
        Assert.Equal(page + Hash, CommitUrl.From(remote, Hash));
    }

    [Theory]
    [InlineData("/srv/git/repo.git")]
    [InlineData("file:///srv/git/repo.git")]
    [InlineData("https://example.com/")]
    public void From_GivesNullForARemoteWithNoWebPage(string remote)
    {
        Assert.Null(CommitUrl.From(remote, Hash));
    }
}

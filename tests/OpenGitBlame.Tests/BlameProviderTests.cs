/*
 * Drives BlameProvider against a real git repository that each test instance creates in the temp
 * folder and deletes on disposal. NSubstitute snapshots supply the buffer text, the buffer and the
 * version number.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using Microsoft.VisualStudio.Text;
using NSubstitute;
using OpenGitBlame.Git;
using Xunit;

namespace OpenGitBlame.Tests;

/// <summary>Runs the provider against a real git repository of its own.</summary>
public sealed class BlameProviderTests : IDisposable
{
    /// <summary>
    /// A new GUID per instance keeps each test's repository in its own folder.
    /// </summary>
    readonly string _repo = Path.Combine(Path.GetTempPath(), "OpenGitBlame.Tests." + Guid.NewGuid().ToString("N"));
    readonly BlameProvider _provider = new BlameProvider();

    public BlameProviderTests()
    {
        Directory.CreateDirectory(_repo);
        // A local user name and email let commits succeed without global git config and make blame
        // report "Ada".
        Git("init -q");
        Git("config user.name Ada");
        Git("config user.email ada@example.com");
    }

    public void Dispose() => Directory.Delete(_repo, recursive: true);

    [Fact]
    public async Task GetBlameAsync_BlamesTheUnsavedBuffer()
    {
        // The space in the name exercises Commit's quoting.
        var path = Commit("my notes.txt", "one\ntwo\n");

        // The buffer holds a third line that is not in the committed file, so blame has to use the
        // snapshot's text.
        var blame = await _provider.GetBlameAsync(path, Snapshot("one\ntwo\nthree\n", 1));

        Assert.Equal(3, blame.Count);
        Assert.Equal("Ada", blame[1].Author);
        Assert.Equal("Add my notes.txt", blame[1].Summary);
        // This line exists only in the unsaved buffer.
        Assert.False(blame[2].IsCommitted);
    }

    [Fact]
    public async Task GetBlameAsync_CachesPerBufferVersionUntilInvalidated()
    {
        var path = Commit("f.txt", "one\n");
        var snapshot = Snapshot("one\n", 1);

        // Same buffer and version give back the very same task object, compared before it is
        // awaited.
        var first = _provider.GetBlameAsync(path, snapshot);
        Assert.Same(first, _provider.GetBlameAsync(path, snapshot));

        // After Invalidate, the same snapshot must start a new task.
        _provider.Invalidate(snapshot.TextBuffer);
        var second = _provider.GetBlameAsync(path, snapshot);
        Assert.NotSame(first, second);

        // Only the version number changes here, which is also enough to miss the cache.
        snapshot.Version.VersionNumber.Returns(2);
        var third = _provider.GetBlameAsync(path, snapshot);
        Assert.NotSame(second, third);

        // Let git finish before the repository is deleted.
        await Task.WhenAll(first, second, third);
    }

    [Fact]
    public async Task GetBlameAsync_GivesNullForAFileGitDoesNotTrack()
    {
        Commit("f.txt", "one\n");
        var path = Path.Combine(_repo, "new.txt");
        File.WriteAllText(path, "new\n");

        // The file exists on disk but was never added, so blame gives null instead of treating
        // every line as uncommitted.
        Assert.Null(await _provider.GetBlameAsync(path, Snapshot("new\n", 1)));
    }

    [Fact]
    public async Task GetCommitUrlAsync_FindsTheCommitPageOfTheRemote()
    {
        // Only the configured remote address matters; f.txt is never created in this test.
        Git("remote add origin git@github.com:owner/repo.git");

        var url = await _provider.GetCommitUrlAsync(Path.Combine(_repo, "f.txt"), "abc123");

        Assert.Equal("https://github.com/owner/repo/commit/abc123", url);
    }

    [Fact]
    public async Task GetCommitUrlAsync_GivesNullWithoutARemote()
    {
        // The fresh repository has no remote configured.
        Assert.Null(await _provider.GetCommitUrlAsync(Path.Combine(_repo, "f.txt"), "abc123"));
    }

    static ITextSnapshot Snapshot(string text, int version)
    {
        var snapshot = Substitute.For<ITextSnapshot>();
        // Each call gets its own substituted buffer, so two snapshots made separately never share
        // a buffer.
        snapshot.TextBuffer.Returns(Substitute.For<ITextBuffer>());
        snapshot.Version.VersionNumber.Returns(version);
        snapshot.GetText().Returns(text);
        return snapshot;
    }

    string Commit(string name, string text)
    {
        var path = Path.Combine(_repo, name);
        File.WriteAllText(path, text);
        // The name is quoted so that names with spaces reach git as one argument.
        Git($"add \"{name}\"");
        Git($"commit -q -m \"Add {name}\"");
        return path;
    }

    void Git(string arguments)
    {
        // Runs git inside the test repository and fails the test on any non-zero exit.
        using var git = Process.Start(new ProcessStartInfo("git", arguments) { WorkingDirectory = _repo })!;
        git.WaitForExit();
        Assert.Equal(0, git.ExitCode);
    }
}

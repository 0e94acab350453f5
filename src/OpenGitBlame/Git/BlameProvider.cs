using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Microsoft.VisualStudio.Text;
using OpenGitBlame.Core;

namespace OpenGitBlame.Git
{
    [Export]
    public sealed class BlameProvider
    {
        /// <summary>
        /// Entries are keyed weakly by buffer, so a closed buffer's cached blame is dropped along
        /// with it.
        /// </summary>
        readonly ConditionalWeakTable<ITextBuffer, CachedBlame> _cache = new ConditionalWeakTable<ITextBuffer, CachedBlame>();

        public Task<IReadOnlyList<BlameInfo>> GetBlameAsync(string filePath, ITextSnapshot snapshot)
        {
            var buffer = snapshot.TextBuffer;

            // A hit needs both the same snapshot version and the same path, so an edit or a rename
            // reruns git.
            if (_cache.TryGetValue(buffer, out var cached) && cached.Version == snapshot.Version.VersionNumber && cached.FilePath == filePath)
            {
                return cached.Blame;
            }

            // The task is cached before it finishes, so callers for the same version share one git
            // run. A faulted or null result stays cached until the next edit or Invalidate.
            var blame = Task.Run(() => RunBlameAsync(filePath, snapshot));

            // Add throws on an existing key, hence the Remove first.
            _cache.Remove(buffer);
            _cache.Add(buffer, new CachedBlame(filePath, snapshot.Version.VersionNumber, blame));
            return blame;
        }

        public void Invalidate(ITextBuffer buffer)
        {
            _cache.Remove(buffer);
        }

        /// <summary>The file's web URL at the given commit, or null when unknown.</summary>
        public async Task<string> GetCommitUrlAsync(string filePath, string commitHash)
        {
            var remoteUrl = await GitProcess.RunAsync(Path.GetDirectoryName(filePath), "ls-remote --get-url");
            return remoteUrl == null ? null : CommitUrl.From(remoteUrl, commitHash);
        }

        static async Task<IReadOnlyList<BlameInfo>> RunBlameAsync(string filePath, ITextSnapshot snapshot)
        {
            var directory = Path.GetDirectoryName(filePath);
            if (directory == null || !Directory.Exists(directory))
            {
                // Null, not an empty list, means no blame is available.
                return null;
            }

            // --contents reads the (possibly unsaved) buffer rather than the disk,
            // so the blame lines up with what's on screen. The pathspec comes
            // after `--`: git has no problem with spaces and tildes, but it reads
            // a leading dash as an option.
            var arguments = $"blame --porcelain --contents - -- \"{Path.GetFileName(filePath)}\"";
            var output = await GitProcess.RunAsync(directory, arguments, input: snapshot.GetText());

            return output == null ? null : BlameParser.Parse(output);
        }

        sealed class CachedBlame
        {
            public CachedBlame(string filePath, int version, Task<IReadOnlyList<BlameInfo>> blame)
            {
                FilePath = filePath;
                Version = version;
                Blame = blame;
            }

            public string FilePath { get; }

            public int Version { get; }

            public Task<IReadOnlyList<BlameInfo>> Blame { get; }
        }
    }
}

using System;
using System.Text.RegularExpressions;

namespace OpenGitBlame.Core;

public static class CommitUrl
{
    // git@github.com:owner/repo.git  or  github.com:owner/repo.git
    private static readonly Regex ScpStyle = new Regex(@"^(?:[^@/]+@)?(?<host>[^:/\\]{2,}):(?<path>.+)$");

    // Azure DevOps SSH paths look like  v3/{organization}/{project}/{repository}
    private static readonly Regex AzureSsh = new Regex(@"^v3/(?<org>[^/]+)/(?<project>[^/]+)/(?<repo>[^/]+)$");

    /// <summary>
    /// Builds a web URL that opens a commit on the remote's host, or <c>null</c> if the remote
    /// cannot be mapped to a known host.
    /// </summary>
    public static string From(string remoteUrl, string commitHash)
    {
        // Surrounding whitespace, such as a trailing newline, would otherwise end up in the host
        // or path.
        string webUrl = ToWebUrl(remoteUrl.Trim());
        if (webUrl is null)
        {
            return null;
        }

        var uri = new Uri(webUrl);
        // The host is matched by substring, so self-hosted names like gitlab.example.com get their
        // host's commit path too.
        if (uri.Host.Contains("bitbucket"))
        {
            return webUrl + "/commits/" + commitHash;
        }

        if (uri.Host.Contains("gitlab"))
        {
            return webUrl + "/-/commit/" + commitHash;
        }

        return webUrl + "/commit/" + commitHash;
    }

    internal static string ToWebUrl(string remoteUrl)
    {
        string host, path;

        // "github.com:owner/repo" parses as a URI with the scheme "github.com" and no host.
        if (Uri.TryCreate(remoteUrl, UriKind.Absolute, out Uri uri) && (uri.IsFile || uri.Host.Length > 0))
        {
            // A local path or file: URL has no web page to open.
            if (uri.IsFile)
            {
                return null;
            }

            host = uri.Host;
            path = uri.AbsolutePath;
        }
        else
        {
            // SCP-style remote: git@host:path
            Match scp = ScpStyle.Match(remoteUrl);
            // The host needs at least two characters, so a drive letter such as "C:" is never
            // taken for a host.
            if (scp.Success)
            {
                host = scp.Groups["host"].Value;
                path = scp.Groups["path"].Value;
            }
            else
            {
                return null;
            }
        }

        path = path.Trim('/');
        if (path.EndsWith(".git", StringComparison.OrdinalIgnoreCase))
        {
            path = path.Substring(0, path.Length - ".git".Length);
        }

        if (host == "ssh.dev.azure.com")
        {
            Match azure = AzureSsh.Match(path);
            if (azure.Success)
            {
                return "https://dev.azure.com/" + azure.Groups["org"].Value
                    + "/" + azure.Groups["project"].Value + "/_git/" + azure.Groups["repo"].Value;
            }
        }

        // SSH-only host names such as ssh.github.com map to the web host without the prefix.
        if (host.StartsWith("ssh.", StringComparison.OrdinalIgnoreCase))
        {
            host = host.Substring("ssh.".Length);
        }

        return path.Length == 0 ? null : "https://" + host + "/" + path;
    }
}

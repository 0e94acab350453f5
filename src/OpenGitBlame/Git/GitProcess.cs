/*
 * Starts git in a given directory without a window, optionally feeding text on standard input, and
 * returns its UTF-8 standard output when it exits with code 0, or null when git can't be started
 * or fails.
 */
using System;
using System.Diagnostics;
using System.Text;
using System.Threading.Tasks;

namespace OpenGitBlame.Git
{
    static class GitProcess
    {
        static readonly Encoding Utf8 = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false);

        /// <summary>Runs git with UTF-8 output, or returns null when it can't run.</summary>
        public static async Task<string> RunAsync(string workingDirectory, string arguments, string input = null)
        {
            var startInfo = new ProcessStartInfo("git", arguments)
            {
                WorkingDirectory = workingDirectory,
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardInput = input != null,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                StandardOutputEncoding = Utf8,
                StandardErrorEncoding = Utf8
            };

            using (var process = new Process { StartInfo = startInfo })
            {
                try
                {
                    process.Start();
                }
                catch (System.ComponentModel.Win32Exception)
                {
                    // Git isn't installed or isn't on the PATH.
                    return null;
                }

                // Both pipes are drained concurrently before input is written, so git doesn't
                // stall on a full output or error pipe while it is still being fed.
                var output = process.StandardOutput.ReadToEndAsync();
                var error = process.StandardError.ReadToEndAsync();

                if (input != null)
                {
                    // Raw UTF-8 bytes go to the base stream, bypassing whatever encoding the
                    // StandardInput writer uses.
                    var bytes = Utf8.GetBytes(input);
                    try
                    {
                        await process.StandardInput.BaseStream.WriteAsync(bytes, 0, bytes.Length);
                        // Closing standard input marks the end of the text git reads from it.
                        process.StandardInput.Close();
                    }
                    catch (System.IO.IOException)
                    {
                        // Git stopped before reading it all, as it does when it can't blame the file.
                    }
                }

                var result = await output;
                // Error text is only awaited so the pipe finishes draining; it is discarded.
                await error;

                process.WaitForExit();

                return process.ExitCode == 0 ? result : null;
            }
        }
    }
}

using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Text;

namespace TelvoRix.Core.Engine;

/// <summary>A line added by a commit, numbered as in the file after that commit.</summary>
public sealed record GitPatchLine(string Commit, string File, int Line, string Content);

/// <summary>
/// Runs the real git program in the scan root. Paths come back relative to that root (which may
/// be a subfolder of the repository); failures are reported through the out parameter.
/// </summary>
public static class GitRunner
{
    /// <summary>True when git runs and <paramref name="root"/> is inside a work tree.</summary>
    public static bool IsAvailable(string root)
    {
        string? output = null;
        return Run(root, ["rev-parse", "--is-inside-work-tree"], line => output = line, CancellationToken.None) is null && output == "true";
    }

    /// <summary>
    /// The lines added by the newest <paramref name="maxCommits"/> commits, parsed from a
    /// zero-context patch. Lines of deleted files and removed lines are not returned.
    /// </summary>
    public static IReadOnlyList<GitPatchLine> LogPatch(string root, int maxCommits, CancellationToken cancellationToken, out string? error)
    {
        var lines = new List<GitPatchLine>();
        string commit = string.Empty;
        string? file = null;
        bool inHunk = false;
        int next = 0;
        List<string> arguments = ["-c", "core.quotepath=off", "log", "-p", "--unified=0", "--no-color", "--no-ext-diff",
            "--relative", "--src-prefix=a/", "--dst-prefix=b/", "--format=commit %H"];
        if (maxCommits > 0)
        {
            arguments.Add("--max-count=" + maxCommits.ToString(CultureInfo.InvariantCulture));
        }

        error = Run(root, arguments, line =>
        {
            // Content lines inside a hunk always start with '+', '-', ' ' or '\', so these
            // headers cannot be mistaken for content.
            if (line.StartsWith("commit ", StringComparison.Ordinal))
            {
                commit = line[7..].Trim();
                file = null;
                inHunk = false;
            }
            else if (line.StartsWith("diff ", StringComparison.Ordinal))
            {
                file = null;
                inHunk = false;
            }
            else if (line.StartsWith("@@", StringComparison.Ordinal))
            {
                // "@@ -a,b +c,d @@": the new file's lines start at c.
                int plus = line.IndexOf(" +", StringComparison.Ordinal);
                string start = plus < 0 ? string.Empty : new string(line[(plus + 2)..].TakeWhile(char.IsDigit).ToArray());
                inHunk = int.TryParse(start, NumberStyles.None, CultureInfo.InvariantCulture, out next);
            }
            else if (!inHunk)
            {
                if (line.StartsWith("+++ ", StringComparison.Ordinal))
                {
                    string path = line[4..].Trim('"');
                    file = path.StartsWith("b/", StringComparison.Ordinal) ? path[2..] : null;
                }
            }
            else if (line.StartsWith('+'))
            {
                if (file is not null) lines.Add(new GitPatchLine(commit, file, next, line[1..]));
                next++;
            }
            else if (line.StartsWith(' '))
            {
                next++;
            }
        }, cancellationToken);
        return error is null ? lines : [];
    }

    /// <summary>
    /// Paths changed between <paramref name="gitRef"/> and the working tree, relative to
    /// <paramref name="root"/>; <paramref name="failure"/> is set when git fails.
    /// </summary>
    public static IReadOnlyList<string> DiffNames(string root, string gitRef, out string? failure)
    {
        var names = new List<string>();
        failure = Run(root, ["diff", "--name-only", "--relative", "-z", gitRef, "--"],
            line => names.AddRange(line.Split('\0', StringSplitOptions.RemoveEmptyEntries)), CancellationToken.None);
        return failure is null ? names : [];
    }

    /// <summary>Runs git, hands each output line to <paramref name="onLine"/>, and returns an error or null.</summary>
    private static string? Run(string root, IEnumerable<string> arguments, Action<string> onLine, CancellationToken cancellationToken)
    {
        var startInfo = new ProcessStartInfo("git")
        {
            WorkingDirectory = root,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
            StandardOutputEncoding = Encoding.UTF8,
            StandardErrorEncoding = Encoding.UTF8,
        };
        foreach (string argument in arguments)
        {
            startInfo.ArgumentList.Add(argument);
        }

        try
        {
            using var process = Process.Start(startInfo);
            if (process is null)
            {
                return "git could not be started.";
            }

            Task<string> standardError = process.StandardError.ReadToEndAsync(CancellationToken.None);
            using (cancellationToken.Register(() => { try { process.Kill(true); } catch (Exception ex) when (ex is InvalidOperationException or Win32Exception) { } }))
            {
                while (process.StandardOutput.ReadLine() is { } line)
                {
                    onLine(line);
                }

                process.WaitForExit();
            }

            cancellationToken.ThrowIfCancellationRequested();
            string message = standardError.GetAwaiter().GetResult().Trim();
            return process.ExitCode == 0
                ? null
                : message.Length > 0 ? message : $"git exited with code {process.ExitCode}.";
        }
        catch (Exception ex) when (ex is Win32Exception or IOException or InvalidOperationException)
        {
            return "git could not be run: " + ex.Message;
        }
    }
}

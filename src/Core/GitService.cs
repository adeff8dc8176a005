/*
 * Runs the git command-line tool as a child process and turns its text output into status and
 * timeline objects for display. RunGitAsync is the only path to git: it starts the process in the
 * repo folder, reads both output streams, enforces a timeout and folds every failure into a result
 * tuple. GetStatusAsync makes up to four git calls in sequence (porcelain status, last commit,
 * recent branches, origin URL); only the first decides success, and the rest just fill optional
 * fields. GetTimelineAsync parses log lines into entries grouped under calendar-day labels, and
 * ParseRemoteUrl turns a remote into a browsable https address plus a host label.
 */
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;

namespace obleTor.Core;

/// <summary>
/// Stateless helpers around the <c>git</c> CLI. All entry points are
/// best-effort: a missing repo, a hung process, or a non-zero exit
/// returns a failed <see cref="GitRepoStatus"/> instead of throwing.
/// </summary>
public static class GitService
{
    /// <summary>
    /// Cap, in milliseconds, on how long one git call may run before it is killed.
    /// </summary>
    private const int DefaultTimeoutMs = 5000;

    /// <summary>
    /// Returns <c>true</c> when the folder is itself a git repository root —
    /// i.e. it has its own <c>.git</c> folder (normal checkout) or a
    /// <c>.git</c> file (git worktree). A merely enclosing repo is not enough.
    /// </summary>
    public static bool IsGitRepoRoot(string path)
    {
        var dotGit = Path.Combine(path, ".git");
        // Only existence is checked, so no git process is started and nothing is said about
        // whether the repository is valid.
        return Directory.Exists(dotGit) || File.Exists(dotGit);
    }

    /// <summary>
    /// Success is true only when git exits with code zero. GitNotFound is set only when the
    /// executable cannot be started, which lets callers tell a missing git install apart from an
    /// ordinary failure, whose message is in Stderr.
    /// </summary>
    private static async Task<(bool Success, string Stdout, string Stderr, bool GitNotFound)>
        RunGitAsync(string repoPath, string arguments, int timeoutMs = DefaultTimeoutMs)
    {
        try
        {
            var psi = new ProcessStartInfo
            {
                FileName = "git",
                Arguments = arguments,
                WorkingDirectory = repoPath,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true
            };

            using var process = new Process { StartInfo = psi };
            process.Start();

            // Stdout/stderr must be drained concurrently with WaitForExit,
            // otherwise the pipe buffer can fill and deadlock the child.
            var stdoutTask = process.StandardOutput.ReadToEndAsync();
            var stderrTask = process.StandardError.ReadToEndAsync();

            // The countdown starts when the source is created, so the timeout covers the wait for
            // exit after the process has started.
            using var cts = new CancellationTokenSource(timeoutMs);
            try
            {
                await process.WaitForExitAsync(cts.Token);
            }
            catch (OperationCanceledException)
            {
                // Killing the whole tree also stops any helper processes git spawned. A failed
                // kill is ignored because the call already reports a timeout.
                try { process.Kill(entireProcessTree: true); } catch { }
                return (false, string.Empty, "git command timed out", false);
            }

            // These are awaited only after exit, so both strings hold the complete output.
            var stdout = await stdoutTask;
            var stderr = await stderrTask;

            return (process.ExitCode == 0, stdout, stderr, false);
        }
        catch (System.ComponentModel.Win32Exception ex) when (ex.NativeErrorCode == 2)
        {
            // ERROR_FILE_NOT_FOUND when `git` isn't on PATH.
            return (false, string.Empty, string.Empty, true);
        }
        catch (Exception ex)
        {
            return (false, string.Empty, ex.Message, false);
        }
    }

    public static async Task<GitRepoStatus> GetStatusAsync(string repoPath)
    {
        var result = new GitRepoStatus();

        // --no-optional-locks tells git to skip optional work that needs a lock, such as
        // refreshing the index, so this repeated read-only poll stays out of the way of git
        // commands run at the same time.
        var status = await RunGitAsync(repoPath, "--no-optional-locks status --porcelain=v2 --branch --untracked-files=normal");
        if (status.GitNotFound)
        {
            result.GitNotFound = true;
            result.ErrorMessage = "Git not found";
            return result;
        }
        if (!status.Success)
        {
            result.ErrorMessage = string.IsNullOrWhiteSpace(status.Stderr) ? "git status failed" : status.Stderr.Trim();
            return result;
        }

        // porcelain=v2 emits one line per changed/untracked/renamed entry,
        // preceded by a few `#` header lines (branch.head, branch.upstream,
        // branch.ab). The lines after the headers ARE the changed files.
        int modifiedCount = 0;
        foreach (var rawLine in status.Stdout.Split('\n'))
        {
            // Splitting on '\n' and trimming '\r' handles both LF and CRLF output.
            var line = rawLine.TrimEnd('\r');
            if (line.Length == 0) continue;

            if (line.StartsWith("# branch.head ", StringComparison.Ordinal))
            {
                // For example, '# branch.head main' gives Branch 'main'. git writes '(detached)'
                // when HEAD is not on a branch.
                result.Branch = line.Substring("# branch.head ".Length).Trim();
                result.IsDetached = result.Branch == "(detached)";
                continue;
            }
            if (line.StartsWith("# branch.upstream ", StringComparison.Ordinal))
            {
                // Only the line's presence matters here; the upstream's name is not kept.
                result.HasUpstream = true;
                continue;
            }
            if (line.StartsWith("# branch.ab ", StringComparison.Ordinal))
            {
                // Format: "# branch.ab +<ahead> -<behind>"
                var m = Regex.Match(line, @"\+(\d+) -(\d+)");
                if (m.Success)
                {
                    // '# branch.ab +2 -0' gives Ahead 2 and Behind 0. Without an upstream git
                    // omits this line, and Ahead and Behind are left untouched.
                    result.Ahead = int.Parse(m.Groups[1].Value);
                    result.Behind = int.Parse(m.Groups[2].Value);
                }
                continue;
            }

            // Anything else is a changed-entry line for a real file.
            // `1 ` = ordinary, `2 ` = renamed/copied, `?` = untracked,
            // `u ` = unmerged. `# ` numeric/status headers already
            // handled above. `!` = ignored (we don't request those
            // with --untracked-files=normal; skip defensively).
            char c = line[0];
            bool isEntry = c == '1' || c == '2' || c == '?' || c == 'u';
            // Each entry line counts once, so a rename counts as one change. line[0] is safe
            // because empty lines were skipped above.
            if (isEntry) modifiedCount++;
        }

        result.ModifiedCount = modifiedCount;
        // Success is set before the optional calls below, so if any of them fails the status stays
        // successful with those fields unset.
        result.Success = true;

        // %x1f makes git print the ASCII unit separator between subject and relative date. That
        // character is unlikely to appear in a subject, so the split stays reliable.
        var lastCommit = await RunGitAsync(repoPath, "log -1 --pretty=format:%s%x1f%cr");
        if (lastCommit.Success && lastCommit.Stdout.Length > 0)
        {
            var parts = lastCommit.Stdout.Split('\x1f');
            result.LastCommitSubject = parts.Length > 0 ? parts[0].Trim() : null;
            result.LastCommitRelativeTime = parts.Length > 1 ? parts[1].Trim() : null;
        }

        var branches = await RunGitAsync(repoPath, "for-each-ref --sort=-committerdate refs/heads/ --format=%(refname:short) --count=6");
        if (branches.Success)
        {
            // Branches arrive newest-committed first, at most six. The first non-empty name other
            // than the current branch becomes RecentBranch, or null if there is none.
            result.RecentBranch = branches.Stdout
                .Split('\n')
                .Select(b => b.Trim())
                .FirstOrDefault(b => b.Length > 0 && !string.Equals(b, result.Branch, StringComparison.Ordinal));
        }

        var remote = await RunGitAsync(repoPath, "remote get-url origin");
        if (remote.Success)
        {
            var (url, label) = ParseRemoteUrl(remote.Stdout.Trim());
            result.RemoteUrl = url;
            result.RemoteHostLabel = label;
        }

        return result;
    }

    /// <summary>
    /// Last <paramref name="count"/> commits with display metadata
    /// for the dock timeline, newest first.
    /// </summary>
    public static async Task<List<GitCommitEntry>> GetTimelineAsync(string repoPath, int count)
    {
        var result = new List<GitCommitEntry>();
        // %cI is the strict ISO 8601 committer date, parsed for grouping. %cr is git's relative
        // text, kept for display only.
        var res = await RunGitAsync(
            repoPath,
            $"log -n {count} --pretty=format:%s%x1f%cr%x1f%cI",
            DefaultTimeoutMs);
        if (!res.Success) return result;

        string? lastDateGroup = null;
        foreach (var rawLine in res.Stdout.Split('\n'))
        {
            var line = rawLine.TrimEnd('\r');
            if (line.Length == 0) continue;
            var parts = line.Split('\x1f');
            // Lines that are missing a field or have an unparsable date are skipped, so the list
            // can hold fewer than count entries.
            if (parts.Length < 3) continue;
            if (!DateTimeOffset.TryParse(parts[2], out var dto)) continue;
            var local = dto.LocalDateTime;
            var dateLabel = DateLabelForDate(local);
            // The log is newest first, so a label that differs from the previous entry's starts a
            // new day group. For example, Today, Today, Yesterday gives true, false, true.
            result.Add(new GitCommitEntry
            {
                Subject = parts[0].Trim(),
                RelativeTime = parts[1].Trim(),
                DateGroupLabel = dateLabel,
                CommitDate = local,
                IsFirstInGroup = dateLabel != lastDateGroup
            });
            lastDateGroup = dateLabel;
        }

        return result;
    }

    private static string DateLabelForDate(DateTime local)
    {
        // This counts calendar days, not elapsed time: a commit at 23:59 yesterday gives 1 even if
        // only minutes have passed.
        var days = (DateTime.Today - local.Date).Days;
        // Days 2 to 6 show the weekday name. Older dates, and future ones with negative days, show
        // month and day such as 'Mar 4'.
        return days switch
        {
            0 => "Today",
            1 => "Yesterday",
            >= 2 and <= 6 => local.ToString("dddd"),
            _ => local.ToString("MMM d")
        };
    }

    public static (string? Url, string HostLabel) ParseRemoteUrl(string? remote)
    {
        if (string.IsNullOrWhiteSpace(remote)) return (null, "repository");

        string url = remote.Trim();

        var scpMatch = Regex.Match(url, @"^git@([^:]+):(.+)$");
        if (scpMatch.Success)
        {
            url = $"https://{scpMatch.Groups[1].Value}/{scpMatch.Groups[2].Value}";
        }
        else if (url.StartsWith("ssh://git@", StringComparison.OrdinalIgnoreCase))
        {
            // The ssh port (ssh://git@host:2222/...) is no part of the web page's address.
            url = "https://" + Regex.Replace(url.Substring("ssh://git@".Length), @"^([^/:]+):\d+/", "$1/");
        }
        else if (url.StartsWith("git://", StringComparison.OrdinalIgnoreCase))
        {
            url = "https://" + url.Substring("git://".Length);
        }

        if (url.EndsWith(".git", StringComparison.OrdinalIgnoreCase))
        {
            url = url.Substring(0, url.Length - ".git".Length);
        }

        // Anything still not http or https at this point, such as a local path or another scheme,
        // yields no URL.
        if (!url.StartsWith("http://", StringComparison.OrdinalIgnoreCase) &&
            !url.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
        {
            return (null, "repository");
        }

        string label = "repository";
        try
        {
            // new Uri throws on malformed text, and the catch turns that into no URL. Hosts are
            // matched by substring, so any host containing 'github' is labelled GitHub.
            var host = new Uri(url).Host.ToLowerInvariant();
            if (host.Contains("github")) label = "GitHub";
            else if (host.Contains("gitlab")) label = "GitLab";
            else if (host.Contains("bitbucket")) label = "Bitbucket";
            else if (host.Contains("dev.azure") || host.Contains("visualstudio")) label = "Azure DevOps";
        }
        catch
        {
            return (null, "repository");
        }

        return (url, label);
    }
}

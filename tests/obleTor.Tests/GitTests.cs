/*
 * Builds throwaway repositories in temporary folders by running the git command-line tool, then
 * checks what GitService reads from them: branch, upstream distance, changed-file count, last
 * commit subject, a day-grouped timeline, failure on a plain folder, and remote URL parsing. The
 * private Git helper passes a user name and email through -c options, so commits do not depend on
 * the machine's git configuration. When git exits with a nonzero code, the helper fails the test
 * with git's stderr. Commit rewrites file.txt with the subject text, stages it and commits it,
 * optionally at a fixed author and committer date. One test watches the .git folder to show that
 * reading status writes nothing there.
 */
using System.Diagnostics;
using obleTor.Core;
using Xunit;

namespace obleTor.Tests;

public class GitTests
{
    [Fact]
    public async Task StatusReportsBranchChangesAndAheadBehindAgainstTheUpstream()
    {
        string root = Directory.CreateTempSubdirectory().FullName;
        string work = Path.Combine(root, "work"), other = Path.Combine(root, "other");
        // The bare origin.git repository with branch main is the shared remote that both clones
        // push to and fetch from.
        Git(root, "init --bare -b main origin.git");
        Git(root, "clone origin.git work");
        Commit(work, "first");
        // push -u makes origin/main the upstream of work's main, which is what gives HasUpstream
        // and the ahead/behind counts something to compare against.
        Git(work, "push -u origin main");
        Git(root, "clone origin.git other");
        Commit(other, "theirs");
        Git(other, "push");
        Commit(work, "mine");
        // After the other clone pushes 'theirs' and work commits 'mine', this fetch updates
        // origin/main. That leaves work one commit ahead and one behind, which is the (1, 1)
        // asserted below.
        Git(work, "fetch");
        // One modified tracked file plus one untracked file give the ModifiedCount of 2, so
        // untracked files are counted as well.
        File.WriteAllText(Path.Combine(work, "file.txt"), "changed");
        File.WriteAllText(Path.Combine(work, "new.txt"), "untracked");

        GitRepoStatus status = await GitService.GetStatusAsync(work);

        Assert.True(status.Success, status.ErrorMessage);
        Assert.Equal("main", status.Branch);
        Assert.True(status.HasUpstream);
        Assert.Equal((1, 1), (status.Ahead, status.Behind));
        Assert.Equal(2, status.ModifiedCount);
        Assert.Equal("mine", status.LastCommitSubject);
        // IsGitRepoRoot holds for the working tree's top folder but not for a subfolder inside the
        // same repository.
        Assert.True(GitService.IsGitRepoRoot(work));
        Assert.False(GitService.IsGitRepoRoot(Directory.CreateDirectory(Path.Combine(work, "sub")).FullName));
    }

    [Fact]
    public async Task TimelineListsCommitsNewestFirstGroupedByDay()
    {
        string repo = Directory.CreateTempSubdirectory().FullName;
        Git(repo, "init -b main");
        // Dating the first commit one day back puts it under 'Yesterday'; the two commits made now
        // share 'Today'.
        Commit(repo, "old", DateTimeOffset.Now.AddDays(-1));
        Commit(repo, "earlier today", DateTimeOffset.Now);
        Commit(repo, "latest", DateTimeOffset.Now);

        List<GitCommitEntry> timeline = await GitService.GetTimelineAsync(repo, 10);

        Assert.Equal(new[] { "latest", "earlier today", "old" }, timeline.Select(c => c.Subject));
        Assert.Equal(new[] { "Today", "Today", "Yesterday" }, timeline.Select(c => c.DateGroupLabel));
        // IsFirstInGroup marks the first entry of each run of equal labels in the newest-first
        // list: 'latest' opens Today and 'old' opens Yesterday.
        Assert.Equal(new[] { true, false, true }, timeline.Select(c => c.IsFirstInGroup));
    }

    [Fact]
    public async Task AFolderThatIsNoRepositoryFails()
    {
        string folder = Directory.CreateTempSubdirectory().FullName;

        GitRepoStatus status = await GitService.GetStatusAsync(folder);

        Assert.False(status.Success);
        // Here the failure comes from the folder rather than from a missing git executable, so
        // GitNotFound stays false.
        Assert.False(status.GitNotFound);
        Assert.Contains("not a git repository", status.ErrorMessage);
        // The timeline does not throw on such a folder; it yields an empty list.
        Assert.Empty(await GitService.GetTimelineAsync(folder, 10));
    }

    [Fact]
    public async Task ReadingTheStatusLeavesTheGitFolderUntouched()
    {
        string repo = Directory.CreateTempSubdirectory().FullName;
        Git(repo, "init -b main");
        Commit(repo, "first");
        File.WriteAllText(Path.Combine(repo, "file.txt"), "changed");
        int events = 0;
        // The watcher covers the whole .git tree for created, deleted and written files and
        // folders, so a lock file or rewritten index left behind by the status read would be
        // counted.
        using var watcher = new FileSystemWatcher(Path.Combine(repo, ".git"))
        {
            IncludeSubdirectories = true,
            NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName | NotifyFilters.LastWrite,
        };
        // Interlocked is used because FileSystemWatcher raises its events on thread-pool threads
        // while the test thread reads the counter.
        FileSystemEventHandler count = (_, _) => Interlocked.Increment(ref events);
        watcher.Created += count;
        watcher.Changed += count;
        watcher.Deleted += count;
        watcher.EnableRaisingEvents = true;

        GitRepoStatus status = await GitService.GetStatusAsync(repo);
        // The pause lets late watcher notifications arrive before the count is checked, so an
        // event raised just after the call is not missed.
        await Task.Delay(500);

        // The one modified file shows the status read really ran against the working tree while it
        // was being watched.
        Assert.Equal(1, status.ModifiedCount);
        Assert.Equal(0, events);
    }

    [Fact]
    public void RemoteUrlsBecomeWebPagesWithTheirHostLabels()
    {
        Assert.Equal(("https://github.com/owner/repo", "GitHub"), GitService.ParseRemoteUrl("git@github.com:owner/repo.git"));
        Assert.Equal(("https://gitlab.com/group/proj", "GitLab"), GitService.ParseRemoteUrl("ssh://git@gitlab.com/group/proj.git"));
        // The explicit SSH port is dropped from the web URL, and a host without a known label gets
        // the generic 'repository'.
        Assert.Equal(("https://git.example.org/team/proj", "repository"), GitService.ParseRemoteUrl("ssh://git@git.example.org:2222/team/proj.git"));
        Assert.Equal(("https://bitbucket.org/a/b", "Bitbucket"), GitService.ParseRemoteUrl("https://bitbucket.org/a/b.git"));
        // A local filesystem path has no web page, so the URL part is null while the label still
        // falls back to 'repository'.
        Assert.Equal(((string?)null, "repository"), GitService.ParseRemoteUrl("/srv/git/local.git"));
    }

    /// <summary>
    /// Each call overwrites file.txt with the subject, so a commit with a new subject has a change
    /// to record. Repeating the previous subject would leave nothing staged, and git would fail.
    /// </summary>
    private static void Commit(string repo, string subject, DateTimeOffset? when = null)
    {
        File.WriteAllText(Path.Combine(repo, "file.txt"), subject);
        Git(repo, "add file.txt");
        // The subject is wrapped in double quotes inside the argument string, so it may contain
        // spaces, as 'earlier today' does, but not a double quote.
        Git(repo, $"commit -m \"{subject}\"", when);
    }

    private static void Git(string dir, string args, DateTimeOffset? when = null)
    {
        var psi = new ProcessStartInfo("git", "-c user.name=Test -c user.email=test@example.org " + args)
        {
            WorkingDirectory = dir, RedirectStandardOutput = true, RedirectStandardError = true,
        };
        // Author and committer dates are both set in round-trip ISO 8601 form, so the timeline's
        // day grouping does not depend on which of the two it reads.
        if (when is { } date) psi.Environment["GIT_COMMITTER_DATE"] = psi.Environment["GIT_AUTHOR_DATE"] = date.ToString("o");
        using var process = Process.Start(psi)!;
        // Both redirected streams are drained before the wait, and stderr becomes the assertion
        // message when the exit code is nonzero.
        string error = process.StandardError.ReadToEnd();
        process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        Assert.True(process.ExitCode == 0, error);
    }
}

/*
 * Holds plain data for a Git repository summary and for entries in a commit list; neither type has
 * logic, so whatever code fills them supplies every value.
 */
namespace obleTor.Core;

public class GitCommitEntry
{
    public string Subject { get; set; } = "";
    public string RelativeTime { get; set; } = "";
    public DateTime CommitDate { get; set; }
    public string DateGroupLabel { get; set; } = "";
    public bool IsFirstInGroup { get; set; }
}

public class GitRepoStatus
{
    public bool Success { get; set; }
    public string? ErrorMessage { get; set; }
    public bool GitNotFound { get; set; }
    public string Branch { get; set; } = "";
    public bool IsDetached { get; set; }
    public bool HasUpstream { get; set; }
    public int Ahead { get; set; }
    public int Behind { get; set; }
    public int ModifiedCount { get; set; }
    public string? LastCommitSubject { get; set; }
    public string? LastCommitRelativeTime { get; set; }
    public string? RecentBranch { get; set; }
    public string? RemoteUrl { get; set; }
    /// <summary>
    /// Stays the generic word "repository" unless a caller assigns another label.
    /// </summary>
    public string RemoteHostLabel { get; set; } = "repository";
}

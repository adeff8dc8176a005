/*
 * Shows a Git frame from a GitRepoWatcher's Status and Timeline, rebuilding the whole panel each
 * time the watcher raises Updated. Each ShowGitContent call disposes the previous watcher before
 * starting one for Instance.Folder, and closing the window disposes the current one. Without a
 * usable folder the frame prompts for one and accepts only a repository root, handed to
 * AssignFolder, which saves it and runs ShowContent again.
 */
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using obleTor.Core;
using obleTor.Properties;

namespace obleTor;

/// <summary>
/// Git frames: a picked repository root kept in Instance.Folder, watched by a GitRepoWatcher while
/// the frame is open; the frame shows its branch, ahead / behind, changes, last and recent work and
/// the commit timeline by day, with buttons to the code editor and to the remote's page.
/// </summary>
public partial class obleTorWindow
{
    private GitRepoWatcher? _gitWatcher;

    partial void ShowGitContent()
    {
        // A watcher from an earlier show is ended first, so this frame is never updated by two
        // watchers.
        _gitWatcher?.Dispose();
        _gitWatcher = null;
        if (Instance.Folder == "empty" || !Directory.Exists(Instance.Folder))
        {
            ShowPrompt(Lang.obleTor_GitEmptyPrompt, Lang.obleTor_GitPickFolderButton, PickGitFolder);
            return;
        }
        _gitWatcher = new GitRepoWatcher(Instance.Folder);
        _gitWatcher.Updated += ShowGitStatus;
        // Updated is hooked before Start, so the first status is not missed.
        _gitWatcher.Start();
        Closed -= DisposeGitWatcher;
        Closed += DisposeGitWatcher;
    }

    private void DisposeGitWatcher(object? sender, EventArgs e) => _gitWatcher?.Dispose();

    private void PickGitFolder()
    {
        var dialog = new OpenFolderDialog();
        if (dialog.ShowDialog(this) != true) return;
        // A folder that is not a repository root shows the prompt again with the same picker
        // button.
        if (GitService.IsGitRepoRoot(dialog.FolderName)) AssignFolder(dialog.FolderName);
        else ShowPrompt(Lang.obleTor_GitNotARepo, Lang.obleTor_GitPickFolderButton, PickGitFolder);
    }

    private void ShowGitStatus()
    {
        // Nothing is drawn until a status exists; passing this check also means _gitWatcher is not
        // null for the timeline below.
        if (_gitWatcher?.Status is not { } status) return;
        // A missing git is tested before Success, so it gets its own message instead of the
        // general failure text.
        if (status.GitNotFound) { ShowPrompt(Lang.obleTor_GitNotFound); return; }
        if (!status.Success) { ShowPrompt(string.Format(Lang.obleTor_GitStatusFailed, status.ErrorMessage)); return; }

        var panel = new StackPanel { Margin = new Thickness(8) };
        void Line(string text, string? tip = null, double opacity = 1, FontWeight? weight = null) =>
            panel.Children.Add(new TextBlock
            {
                Text = text, ToolTip = tip, Opacity = opacity, FontWeight = weight ?? FontWeights.Normal,
                TextTrimming = TextTrimming.CharacterEllipsis,
            });

        Line($"{Lang.obleTor_GitBranchLabel}: {status.Branch}", weight: FontWeights.SemiBold);
        // Ahead and behind counts are shown only when the branch has an upstream to compare with.
        if (status.HasUpstream)
        {
            Line(string.Format(Lang.obleTor_GitAheadCount, status.Ahead), Lang.obleTor_GitAheadLabel);
            Line(string.Format(Lang.obleTor_GitBehindCount, status.Behind), Lang.obleTor_GitBehindLabel);
        }
        Line(string.Format(Lang.obleTor_GitModifiedCount, status.ModifiedCount), Lang.obleTor_GitModifiedLabel);
        if (status.LastCommitSubject != null)
            Line($"{Lang.obleTor_GitLastCommitLabel}: {status.LastCommitSubject} ({status.LastCommitRelativeTime})");
        if (status.RecentBranch != null)
            Line($"{Lang.obleTor_GitRecentBranchLabel}: {status.RecentBranch}");

        var buttons = new WrapPanel { Margin = new Thickness(0, 6, 0, 6) };
        void AddButton(string text, string target)
        {
            var button = new Wpf.Ui.Controls.Button { Content = text, Margin = new Thickness(0, 0, 6, 0) };
            button.Click += (_, _) => OpenWithShell(target);
            buttons.Children.Add(button);
        }
        AddButton(Lang.obleTor_GitOpenInVsCode, "vscode://file/" + Instance.Folder.Replace('\\', '/'));
        if (status.RemoteUrl != null) AddButton(Lang.obleTor_GitOpenOnRemote, status.RemoteUrl);
        panel.Children.Add(buttons);

        Line(Lang.obleTor_GitTimelineHeader, weight: FontWeights.SemiBold);
        if (_gitWatcher.Timeline.Count == 0) Line(Lang.obleTor_GitTimelineEmpty, opacity: 0.7);
        foreach (var commit in _gitWatcher.Timeline)
        {
            // A date label goes before the first commit of each group, so commits appear under
            // their day.
            if (commit.IsFirstInGroup) Line(commit.DateGroupLabel, opacity: 0.7);
            Line($"{commit.Subject}  ·  {commit.RelativeTime}");
        }
        ShowKindContent(new ScrollViewer { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
    }
}

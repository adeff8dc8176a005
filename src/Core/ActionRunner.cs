/*
 * Runs one action of an action frame: a shell command, a launched program, an HTTP request, an
 * MQTT message or an e-mail. TriggerAsync runs it and records when it ran and whether it
 * succeeded; the caller saves the item through its ActionStore. Every failure comes back as
 * (false, reason) instead of being thrown.
 */
using System.Diagnostics;
using System.Text;
using MQTTnet;
using MQTTnet.Protocol;
using obleTor.Properties;

namespace obleTor.Core;

/// <summary>
/// Each entry point returns a (success, error) pair. Exceptions raised during a run are caught in
/// RunAsync and replaced by their message.
/// </summary>
public static class ActionRunner
{
    /// <summary>
    /// One HttpClient serves every HTTP action for the life of the process. A hung request ends
    /// only through the client's default timeout or the caller's token.
    /// </summary>
    private static readonly HttpClient Http = new();

    /// <summary>
    /// The result is recorded on the item whether the run succeeded or failed, and LastTriggeredAt
    /// is in UTC. The item changes only in memory.
    /// </summary>
    public static async Task<(bool success, string? error)> TriggerAsync(ActionItem item, CancellationToken cancellationToken = default)
    {
        var result = await RunAsync(item, cancellationToken);
        item.LastTriggeredAt = DateTime.UtcNow;
        item.LastTriggerSucceeded = result.success;
        return result;
    }

    /// <summary>
    /// Unlike TriggerAsync, this leaves LastTriggeredAt and LastTriggerSucceeded untouched.
    /// </summary>
    public static async Task<(bool success, string? error)> RunAsync(ActionItem item, CancellationToken cancellationToken = default)
    {
        // The stored URL, headers or credentials could not be read back: running would send
        // empty ones.
        if (item.SecretDecryptFailed)
            return (false, "The stored secret could not be decrypted.");
        try
        {
            // Launch runs synchronously and returns at once. Email hands its three fields to
            // EmailAccountService and returns that pair unchanged.
            return item.Kind switch
            {
                ActionTriggerKind.Shell => await RunShellAsync(item, cancellationToken),
                ActionTriggerKind.Launch => Launch(item),
                ActionTriggerKind.Http => await SendHttpAsync(item, cancellationToken),
                ActionTriggerKind.Mqtt => await PublishMqttAsync(item, cancellationToken),
                ActionTriggerKind.Email => await EmailAccountService.SendMailAsync(item.EmailTo, item.EmailSubject, item.EmailBody, cancellationToken),
                _ => (false, Lang.Action_UnknownKind),
            };
        }
        catch (Exception ex)
        {
            // A cancelled caller token also ends up here, reported as the exception's message
            // rather than rethrown.
            return (false, ex.Message);
        }
    }

    private static async Task<(bool, string?)> RunShellAsync(ActionItem item, CancellationToken cancellationToken)
    {
        // UseShellExecute must be false for ArgumentList to be used. Nothing is redirected, so the
        // command's output is not captured.
        var psi = new ProcessStartInfo { UseShellExecute = false, CreateNoWindow = true };
        (psi.FileName, string[] args) = item.ShellKind switch
        {
            ActionShellKind.Cmd => ("cmd.exe", new[] { "/c", item.ShellCommand }),
            ActionShellKind.Bash => ("bash", new[] { "-c", item.ShellCommand }),
            _ => ("powershell.exe", new[] { "-NoProfile", "-ExecutionPolicy", "Bypass", "-Command", item.ShellCommand }),
        };
        // ArgumentList quotes each entry, so the whole command reaches the interpreter as a single
        // argument: "echo a b" becomes "/c" followed by "echo a b".
        foreach (string arg in args) psi.ArgumentList.Add(arg);
        if (!string.IsNullOrEmpty(item.ShellWorkingDirectory)) psi.WorkingDirectory = item.ShellWorkingDirectory;

        using var process = Process.Start(psi)!;
        // When the action does not wait, a started process counts as success whatever it later
        // returns. Disposing the Process object does not stop it.
        if (!item.ShellWaitForExit) return (true, null);

        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // The linked token fires on either the caller's cancellation or the timeout. With
        // ShellTimeoutSeconds 30 it cancels after 30 s, and both causes are reported as a timeout.
        timeout.CancelAfter(TimeSpan.FromSeconds(item.ShellTimeoutSeconds));
        try
        {
            await process.WaitForExitAsync(timeout.Token);
        }
        catch (OperationCanceledException)
        {
            // Kill(true) ends the whole process tree, so programs started by the interpreter are
            // stopped as well.
            process.Kill(true);
            return (false, $"Timed out after {item.ShellTimeoutSeconds} s.");
        }
        // Any non-zero code fails the action, so exit code 1 gives "Exit code 1.".
        return process.ExitCode == 0 ? (true, null) : (false, $"Exit code {process.ExitCode}.");
    }

    private static (bool, string?) Launch(ActionItem item)
    {
        // Environment variables in the path, such as %USERPROFILE%, are expanded, but those in the
        // arguments are not. With shell execute the path may also be a document or a folder.
        var psi = new ProcessStartInfo(Environment.ExpandEnvironmentVariables(item.LaunchPath), item.LaunchArguments)
        {
            UseShellExecute = true,
            WorkingDirectory = item.LaunchWorkingDirectory ?? "",
        };
        // "runas" asks Windows for elevation. Declining the prompt throws, and RunAsync reports
        // that as a failure.
        if (item.LaunchAsAdministrator) psi.Verb = "runas";
        // Start can return null when no new process is created. Success is reported either way.
        Process.Start(psi)?.Dispose();
        return (true, null);
    }

    private static async Task<(bool, string?)> SendHttpAsync(ActionItem item, CancellationToken cancellationToken)
    {
        using var request = new HttpRequestMessage(new HttpMethod(item.HttpMethod), item.HttpUrl);
        if (!string.IsNullOrEmpty(item.HttpBody))
            request.Content = new StringContent(item.HttpBody, Encoding.UTF8);
        // Headers come one "Name: value" per line. Splitting on '\n' with TrimEntries also strips
        // a trailing '\r', and blank lines are dropped.
        foreach (string line in item.HttpHeaders.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            int colon = line.IndexOf(':');
            // Lines with no colon, or with the colon first, have no name and are skipped.
            if (colon <= 0) continue;
            string name = line[..colon].Trim(), value = line[(colon + 1)..].Trim();
            // Content-Type and the other content headers belong to the body.
            if (!request.Headers.TryAddWithoutValidation(name, value) && request.Content != null)
            {
                // A header the request refuses, such as Content-Type, replaces the one
                // StringContent set on the body. Without a body, such a header is dropped.
                request.Content.Headers.Remove(name);
                request.Content.Headers.TryAddWithoutValidation(name, value);
            }
        }
        using var response = await Http.SendAsync(request, cancellationToken);
        // A non-2xx reply fails with its code and reason, for example "HTTP 404 Not Found".
        return response.IsSuccessStatusCode ? (true, null) : (false, $"HTTP {(int)response.StatusCode} {response.ReasonPhrase}");
    }

    private static async Task<(bool, string?)> PublishMqttAsync(ActionItem item, CancellationToken cancellationToken)
    {
        // A fresh client is used per publish (connect, publish, disconnect), so nothing carries
        // over between runs.
        using var client = new MqttClientFactory().CreateMqttClient();
        var options = new MqttClientOptionsBuilder().WithTcpServer(item.MqttBroker, item.MqttPort);
        if (!string.IsNullOrEmpty(item.MqttUsername))
            options.WithCredentials(item.MqttUsername, item.MqttPassword);
        await client.ConnectAsync(options.Build(), cancellationToken);
        // MqttQos is cast straight to the level, so 0, 1 and 2 mean at most once, at least once
        // and exactly once.
        var message = new MqttApplicationMessageBuilder()
            .WithTopic(item.MqttTopic)
            .WithPayload(item.MqttPayload)
            .WithQualityOfServiceLevel((MqttQualityOfServiceLevel)item.MqttQos)
            .Build();
        var result = await client.PublishAsync(message, cancellationToken);
        await client.DisconnectAsync(cancellationToken: cancellationToken);
        // A rejected publish still disconnects first. If connect or publish throws, the disconnect
        // is skipped, though the using block still disposes the client.
        return result.IsSuccess ? (true, null) : (false, $"{result.ReasonCode} {result.ReasonString}");
    }
}

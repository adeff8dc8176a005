/*
 * Exercises ActionRunner against real endpoints for each action kind: a Bash command run by the
 * test process, an HttpListener on a free loopback port, an in-process MQTTnet broker, and the
 * failure paths for a locked secret, a missing mail link and an unreachable broker. TriggerAsync
 * is checked to return a (success, error) pair and to record the outcome on the item in
 * LastTriggerSucceeded and LastTriggeredAt. RunAsync is used where only the pair is checked. The
 * last test puts truncated JSON into an ActionStore file, then checks that loading yields no items
 * and that the next save keeps the unreadable text under a .bad name.
 */
using System.Diagnostics;
using System.Net;
using MQTTnet;
using MQTTnet.Protocol;
using MQTTnet.Server;
using obleTor.Core;
using Xunit;

namespace obleTor.Tests;

public class ActionTests
{
    /// <summary>
    /// Builds a Bash shell action with its timeout in seconds. The wait flag decides whether the
    /// runner waits for the exit, so the defaults give a 30 s limit with the exit code checked.
    /// </summary>
    private static ActionItem Bash(string command, int timeout = 30, bool wait = true) => new()
    {
        Kind = ActionTriggerKind.Shell, ShellKind = ActionShellKind.Bash, ShellCommand = command,
        ShellTimeoutSeconds = timeout, ShellWaitForExit = wait,
    };

    [Fact]
    public async Task ShellActionRunsThroughBashAndRecordsTheResult()
    {
        // Trimming the trailing slash makes the path passed to cd match the one set as the working
        // directory.
        string dir = Path.GetTempPath().TrimEnd('/');
        // The command exits 0 only when the physical working directory equals dir resolved the
        // same way with pwd -P. A success therefore proves ShellWorkingDirectory was applied, even
        // when the temp folder sits behind a symlink.
        ActionItem item = Bash($"[ \"$(pwd -P)\" = \"$(cd '{dir}' && pwd -P)\" ]");
        item.ShellWorkingDirectory = dir;
        Assert.Equal((true, null), await ActionRunner.TriggerAsync(item));
        Assert.True(item.LastTriggerSucceeded);
        Assert.NotNull(item.LastTriggeredAt);
    }

    [Fact]
    public async Task ShellActionFailsOnANonZeroExitOrItsTimeout()
    {
        ActionItem failing = Bash("exit 3");
        // A non-zero exit becomes a failure whose message carries the code, here 3.
        Assert.Equal((false, "Exit code 3."), await ActionRunner.TriggerAsync(failing));
        Assert.False(failing.LastTriggerSucceeded);

        // Without waiting, the exit code is not looked at.
        Assert.True((await ActionRunner.RunAsync(Bash("exit 3", wait: false))).success);

        // The stopwatch bounds the whole run. With a 1 s timeout, sleep 20 has to be stopped long
        // before it would end, so the run must return inside 10 s.
        var clock = Stopwatch.StartNew();
        // The timeout message names the configured number of seconds, 1 here.
        Assert.Equal((false, "Timed out after 1 s."), await ActionRunner.RunAsync(Bash("sleep 20", timeout: 1)));
        Assert.True(clock.Elapsed < TimeSpan.FromSeconds(10));
    }

    [Fact]
    public async Task HttpActionSendsMethodHeadersAndBodyAndFailsOnAnErrorStatus()
    {
        // The background loop answers the first request with 200 and the second with 500. For each
        // one it records the method, the X-Token header, the content type and the body as a single
        // line in seen.
        int port = LicenseTests.FreePort();
        using var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        var seen = new List<string>();
        _ = Task.Run(async () =>
        {
            // Statuses are served in this order, so the first TriggerAsync meets 200 and the
            // second meets 500.
            foreach (int status in new[] { 200, 500 })
            {
                HttpListenerContext context = await listener.GetContextAsync();
                using var reader = new StreamReader(context.Request.InputStream);
                seen.Add($"{context.Request.HttpMethod} {context.Request.Headers["X-Token"]} {context.Request.ContentType} {await reader.ReadToEndAsync()}");
                context.Response.StatusCode = status;
                context.Response.Close();
            }
        });
        // Headers are given as CRLF-separated "Name: value" lines. Content-Type travels among them
        // yet has to arrive as the request's content type, as the expected "application/json" in
        // seen[0] shows.
        var item = new ActionItem
        {
            Kind = ActionTriggerKind.Http, HttpMethod = "PUT", HttpUrl = $"http://127.0.0.1:{port}/hook",
            HttpHeaders = "X-Token: abc\r\nContent-Type: application/json\r\n", HttpBody = "{\"on\":true}",
        };

        Assert.Equal((true, null), await ActionRunner.TriggerAsync(item));
        Assert.Equal("PUT abc application/json {\"on\":true}", seen[0]);

        // The same item is triggered again and meets the 500. That must become a failure whose
        // error starts with the status, and it flips LastTriggerSucceeded to false.
        var (success, error) = await ActionRunner.TriggerAsync(item);
        Assert.False(success);
        Assert.StartsWith("HTTP 500", error);
        Assert.False(item.LastTriggerSucceeded);
    }

    [Fact]
    public async Task MqttActionPublishesToTheBrokerWithItsCredentials()
    {
        int port = LicenseTests.FreePort();
        // The broker listens on both loopback addresses at a free port, and the item connects
        // through 127.0.0.1.
        var options = new MqttServerOptionsBuilder().WithDefaultEndpoint().WithDefaultEndpointPort(port)
            .WithDefaultEndpointBoundIPAddress(IPAddress.Loopback).WithDefaultEndpointBoundIPV6Address(IPAddress.IPv6Loopback).Build();
        using var broker = new MqttServerFactory().CreateMqttServer(options);
        string? login = null, received = null;
        // The handlers copy the credentials and the published message into locals, which the
        // assertions read after TriggerAsync has returned.
        broker.ValidatingConnectionAsync += e => { login = $"{e.UserName}:{e.Password}"; return Task.CompletedTask; };
        broker.InterceptingPublishAsync += e =>
        {
            received = $"{e.ApplicationMessage.Topic} {e.ApplicationMessage.ConvertPayloadToString()} {e.ApplicationMessage.QualityOfServiceLevel}";
            return Task.CompletedTask;
        };
        await broker.StartAsync();

        var item = new ActionItem
        {
            Kind = ActionTriggerKind.Mqtt, MqttBroker = "127.0.0.1", MqttPort = port, MqttTopic = "home/lamp",
            MqttPayload = "on", MqttQos = 1, MqttUsername = "user", MqttPassword = "secret",
        };
        Assert.Equal((true, null), await ActionRunner.TriggerAsync(item));
        Assert.Equal("user:secret", login);
        // MqttQos = 1 must arrive as QoS level AtLeastOnce.
        Assert.Equal($"home/lamp on {MqttQualityOfServiceLevel.AtLeastOnce}", received);
        await broker.StopAsync();
    }

    [Fact]
    public async Task ActionsThatCannotRunFailWithAReason()
    {
        // An undecryptable secret keeps the action from running at all.
        string marker = Path.Combine(Path.GetTempPath(), "obleTor-action-" + Guid.NewGuid().ToString("N"));
        // touch would create the marker file, so its absence afterwards proves the command never
        // ran.
        ActionItem locked = Bash($"touch '{marker}'");
        locked.SecretDecryptFailed = true;
        Assert.False((await ActionRunner.TriggerAsync(locked)).success);
        Assert.False(File.Exists(marker));

        // No linked mail account here.
        var mail = new ActionItem { Kind = ActionTriggerKind.Email, EmailTo = "a@b.c", EmailSubject = "s" };
        // An email action with no linked account fails with exactly this text.
        Assert.Equal((false, "Not connected to Outlook."), await ActionRunner.RunAsync(mail));

        // Nothing listens on a freshly picked free port, so the connect fails. Only the presence
        // of some error text is checked.
        var noBroker = new ActionItem { Kind = ActionTriggerKind.Mqtt, MqttBroker = "127.0.0.1", MqttPort = LicenseTests.FreePort(), MqttTopic = "t" };
        var (success, error) = await ActionRunner.RunAsync(noBroker);
        Assert.False(success);
        Assert.False(string.IsNullOrEmpty(error));
    }

    [Fact]
    public void AnUnreadableActionFileIsKeptWhenTheFrameSavesAgain()
    {
        string name = "test-" + Guid.NewGuid().ToString("N");
        // A GUID-based store name keeps this test's file apart from any real store in the same
        // Actions folder.
        string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "obleTor", "Actions", name + ".json");
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // A truncated JSON array that cannot be parsed.
        File.WriteAllText(path, "[{\"Kind\":");
        try
        {
            var store = new ActionStore(name);
            Assert.Empty(store.Items);
            // Adding an item saves the store. The save must keep the unreadable text in path +
            // ".bad" instead of losing it.
            store.Add(Bash("true"));

            Assert.Equal("[{\"Kind\":", File.ReadAllText(path + ".bad"));
            // A second store loads the newly saved file and finds only the added item.
            Assert.Equal("true", Assert.Single(new ActionStore(name).Items).ShellCommand);
        }
        finally
        {
            File.Delete(path);
            File.Delete(path + ".bad");
        }
    }
}

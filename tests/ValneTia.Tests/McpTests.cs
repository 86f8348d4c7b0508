using System.IO.Pipelines;
using System.Text.Json;
using ModelContextProtocol.Client;
using ModelContextProtocol.Protocol;
using ValneTia.Llm;
using ValneTia.Services;
using ValneTia.Services.Testing;
using Xunit;

namespace ValneTia.Tests;

public class McpTests
{
    // Without a service provider the orchestrator leaves App.Services alone (App needs WPF).
    private static AgentOrchestrator NewOrchestrator() => new(new(), new(), new(), new(), new(), new(), new(), new(), new(), new());

    /// <summary>
    /// Round-tripping through JSON turns an anonymous object into the argument map tools take.
    /// </summary>
    private static Dictionary<string, JsonElement> Args(object o) =>
        JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(JsonSerializer.Serialize(o))!;

    /// <summary>A self-test whose body the test gives.</summary>
    private sealed class FakeTest(string name, Func<TestContext, Task> body) : ITest
    {
        public string Name => name;
        public string DisplayName => name;
        public string Description => "";
        public string[] Tags => [];
        public Task RunAsync(TestContext ctx) => body(ctx);
    }

    [Fact]
    public async Task McpServer_ServesInitializeListAndCall_UntilInputCloses()
    {
        var orchestrator = NewOrchestrator();
        var toServer = new Pipe();
        var toClient = new Pipe();
        // The server reads requests from toServer and writes answers to toClient, both in memory.
        var serving = new McpServer(orchestrator).RunAsync(toServer.Reader.AsStream(), toClient.Writer.AsStream());

        var client = await McpClient.CreateAsync(new StreamClientTransport(toServer.Writer.AsStream(), toClient.Reader.AsStream()));
        Assert.Equal("valnetia", client.ServerInfo.Name);
        var tools = await client.ListToolsAsync();
        // Every orchestrator tool is listed. Both sides are sorted because listing order is not
        // asserted.
        Assert.Equal(orchestrator.Tools.Select(t => t.Name).Order(), tools.Select(t => t.Name).Order());
        var setVolume = tools.Single(t => t.Name == "set_volume").ProtocolTool.InputSchema;
        Assert.Equal("integer", setVolume.GetProperty("properties").GetProperty("level").GetProperty("type").GetString());

        var listed = await client.CallToolAsync("testing_list");
        // IsError may be null on success, so the test compares against true.
        Assert.NotEqual(true, listed.IsError);
        Assert.Contains("\"name\":\"filesystem-roundtrip\"", ((TextContentBlock)listed.Content[0]).Text);
        var bad = await client.CallToolAsync("set_volume");
        // A missing required argument gives an error result, not a protocol exception.
        Assert.True(bad.IsError);

        await client.DisposeAsync();
        // Closing the server's input ends RunAsync, and the wait bounds this at 10 seconds.
        await toServer.Writer.CompleteAsync();
        await serving.WaitAsync(TimeSpan.FromSeconds(10));
    }

    [Fact]
    public async Task ScreenCapture_ReachesTheClientAsTextAndImage_HelperErrorIsAnError()
    {
        // A script in the input helper's place: a region capture answers with an image, anything else with an error.
        var helper = Path.Combine(AppContext.BaseDirectory, "ValneTia.InputHelper.exe");
        File.WriteAllText(helper, """
            #!/bin/sh
            read line
            case "$line" in *screen_capture_region*) echo '{"ok":true,"text":"region 2x1","image":{"data":"iVBORw0KGgo=","mime":"image/png"}}';;
            *) echo '{"ok":false,"error":"no window titled nope"}';; esac
            """);
        File.SetUnixFileMode(helper, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        var toServer = new Pipe();
        var toClient = new Pipe();
        var serving = new McpServer(NewOrchestrator()).RunAsync(toServer.Reader.AsStream(), toClient.Writer.AsStream());
        var client = await McpClient.CreateAsync(new StreamClientTransport(toServer.Writer.AsStream(), toClient.Reader.AsStream()));

        var shot = await client.CallToolAsync("screen_capture_region", new Dictionary<string, object?> { ["x"] = 0, ["y"] = 0, ["width"] = 2, ["height"] = 1 });
        Assert.NotEqual(true, shot.IsError);
        Assert.Equal("region 2x1", ((TextContentBlock)shot.Content[0]).Text);
        var image = (ImageContentBlock)shot.Content[1];
        Assert.Equal("image/png", image.MimeType);
        Assert.Equal(Convert.FromBase64String("iVBORw0KGgo="), image.DecodedData.ToArray());
        var failed = await client.CallToolAsync("screen_capture_window_by_title", new Dictionary<string, object?> { ["window_title"] = "nope" });
        Assert.True(failed.IsError);
        // The helper's error comes back prefixed with "Error: " as the only content block.
        Assert.Equal("Error: no window titled nope", ((TextContentBlock)Assert.Single(failed.Content)).Text);

        await client.DisposeAsync();
        await toServer.Writer.CompleteAsync();
        await serving.WaitAsync(TimeSpan.FromSeconds(10));
    }

    [Fact]
    public async Task ExecuteTool_UnknownToolAndBadArguments_GiveErrorResults()
    {
        var orchestrator = NewOrchestrator();
        // An unknown tool gives an error result, not an exception.
        var unknown = await orchestrator.ExecuteToolAsync("no_such_tool", new(), default);
        Assert.Equal((true, "Unknown tool: no_such_tool"), (unknown!.IsError, unknown.Text));

        var missing = await orchestrator.ExecuteToolAsync("set_volume", new(), default);
        Assert.Equal((true, "Error: missing argument 'level'"), (missing!.IsError, missing.Text));
        var illTyped = await orchestrator.ExecuteToolAsync("set_mute", Args(new { muted = "yes" }), default);
        Assert.Equal((true, "Error: argument 'muted' must be a boolean"), (illTyped!.IsError, illTyped.Text));
        // Arguments that only some clipboard actions need are checked per action.
        var noText = await orchestrator.ExecuteToolAsync("clipboard", Args(new { action = "set" }), default);
        Assert.Equal("Error: missing argument 'text'", noText!.Text);
        var badAction = await orchestrator.ExecuteToolAsync("clipboard", Args(new { action = "paste" }), default);
        Assert.Equal("Error: unknown clipboard action 'paste'", badAction!.Text);
        var noRun = await orchestrator.ExecuteToolAsync("testing_status", Args(new { run_id = "000000000000" }), default);
        Assert.Equal("Error: unknown run_id '000000000000'", noRun!.Text);
    }

    [Fact]
    public async Task TestingTools_StartARun_AndReportItsEvents()
    {
        // TestRegistry is static, so names persist across tests, and each test registers its own.
        TestRegistry.Register(new FakeTest("unit-pass", ctx =>
        {
            ctx.Progress.Report(new TestEvent("step", "checked", Step: "check", StepStatus: "pass"));
            return Task.CompletedTask;
        }));
        var orchestrator = NewOrchestrator();
        var started = JsonDocument.Parse((await orchestrator.ExecuteToolAsync("testing_start", Args(new { name = "unit-pass" }), default))!.Text!).RootElement;
        var runId = started.GetProperty("run_id").GetString();

        // Without full, each call drains the events that arrived since the last one.
        var seen = new List<JsonElement>();
        // The loop polls for up to 10 seconds.
        var deadline = DateTime.UtcNow.AddSeconds(10);
        JsonElement status;
        do
        {
            status = JsonDocument.Parse((await orchestrator.ExecuteToolAsync("testing_status", Args(new { run_id = runId }), default))!.Text!).RootElement;
            seen.AddRange(status.GetProperty("events").EnumerateArray());
        } while (!status.GetProperty("done").GetBoolean() && DateTime.UtcNow < deadline);
        Assert.Equal(["step", "done"], seen.Select(e => e.GetProperty("kind").GetString()));
        // seen[1] is the done event, which carries the run's overall step_status.
        Assert.Equal("pass", seen[1].GetProperty("step_status").GetString());
        Assert.True(status.GetProperty("pass").GetBoolean());

        var again = JsonDocument.Parse((await orchestrator.ExecuteToolAsync("testing_status", Args(new { run_id = runId }), default))!.Text!).RootElement;
        Assert.Empty(again.GetProperty("events").EnumerateArray());
        // With full, every event of the run comes back again.
        var full = JsonDocument.Parse((await orchestrator.ExecuteToolAsync("testing_status", Args(new { run_id = runId, full = true }), default))!.Text!).RootElement;
        Assert.Equal(2, full.GetProperty("events").GetArrayLength());
    }

    [Fact]
    public async Task TestRunner_UnknownNameThrows_FailureAndCancelEndTheRun()
    {
        Assert.Throws<ArgumentException>(() => TestRunner.Instance.Start("no-such-test"));

        TestRegistry.Register(new FakeTest("unit-throws", _ => throw new InvalidOperationException("probe broke")));
        TestRegistry.Register(new FakeTest("unit-waits", ctx => Task.Delay(Timeout.Infinite, ctx.Ct)));

        var failing = TestRunner.Instance.Start("unit-throws");
        var failed = await LastEvent(failing);
        Assert.Equal(("done", "fail"), (failed.Kind, failed.StepStatus));
        Assert.Equal((false, "probe broke"), (failing.Pass, failing.Error));

        // Test names match regardless of case.
        var waiting = TestRunner.Instance.Start("UNIT-WAITS");
        Assert.Contains(waiting, TestRunner.Instance.Active());
        waiting.Cancel();
        var cancelled = await LastEvent(waiting);
        Assert.Equal(("done", "cancelled"), (cancelled.Kind, cancelled.StepStatus));
        Assert.True(waiting.IsDone);
    }

    private static async Task<TestEvent> LastEvent(TestSession session)
    {
        TestEvent? last = null;
        // The loop reads until the run closes its channel. The 10-second token keeps a hung run
        // from blocking the test.
        await foreach (var e in session.Events.ReadAllAsync().WithCancellation(new CancellationTokenSource(10_000).Token))
            last = e;
        return last!;
    }
}

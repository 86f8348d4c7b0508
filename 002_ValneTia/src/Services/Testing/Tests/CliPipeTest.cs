namespace ValneTia.Services.Testing.Tests;

/// <summary>
/// Runs one turn of the Claude Code CLI through <see cref="ClaudeCodeService"/>'s stdin/stdout
/// stream-json pipe and asserts the turn ends with a result, not an error.
/// </summary>
public sealed class CliPipeTest : ITest
{
    public string Name => "cli-pipe";
    public string DisplayName => "CLI — one Claude Code turn over the stream-json pipe";
    public string Description => "Sends a one-word prompt to the Claude Code CLI and asserts a session starts and a result comes back.";
    public string[] Tags => new[] { "cli", "smoke" };

    public async Task RunAsync(TestContext ctx)
    {
        var cli = App.Services?.GetService(typeof(ClaudeCodeService)) as ClaudeCodeService
            ?? throw new InvalidOperationException("ClaudeCodeService not registered");
        var config = App.Services?.GetService(typeof(ConfigService)) as ConfigService
            ?? throw new InvalidOperationException("ConfigService not registered");

        ctx.Progress.Report(new TestEvent("step", "start the CLI", Step: "run", StepStatus: "running"));
        string? sessionId = null, result = null, error = null;
        await foreach (var evt in cli.RunAsync("Reply with the single word PONG.", null, null, config.Model, new EngineInput(), ctx.Ct))
        {
            if (evt == null) continue;
            sessionId ??= evt.SessionId;
            if (evt.Type == "error") error = evt.Text;
            if (evt.Type == "result") result = evt.Text;
        }
        ctx.Progress.Report(new TestEvent("metric", $"session: {sessionId ?? "-"} · result: {result ?? "-"}",
            Data: new { session = sessionId, result }));

        if (error != null)
            throw new InvalidOperationException("the CLI reported an error: " + error);
        if (result == null)
            throw new InvalidOperationException("the CLI ended without a result");

        ctx.Progress.Report(new TestEvent("step", "CLI turn completed", Step: "verify", StepStatus: "pass"));
    }
}

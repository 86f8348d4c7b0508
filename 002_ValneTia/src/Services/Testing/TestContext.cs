namespace ValneTia.Services.Testing;

/// <summary>What a running self-test gets: its parameters, where to report, and its cancellation.</summary>
public sealed class TestContext
{
    public IReadOnlyDictionary<string, string> Params { get; }
    public IProgress<TestEvent> Progress { get; }
    public CancellationToken Ct { get; }

    public TestContext(IReadOnlyDictionary<string, string> testParams, IProgress<TestEvent> progress, CancellationToken ct)
    {
        Params = testParams;
        Progress = progress;
        Ct = ct;
    }
}

/// <summary>
/// One event of a run. Kind is step, metric, log or done; StepStatus is running, pass, skip, fail
/// or cancelled.
/// </summary>
public sealed record TestEvent(string Kind, string Message, string? Step = null, string? StepStatus = null, object? Data = null);

using System.Text.Json;

namespace ValneTia.Services;

/// <summary>The outcome of one tool call.</summary>
public sealed record ToolResult(string? Text, bool IsError = false);

/// <summary>A tool the agent can call: its name, description, JSON input schema and handler.</summary>
public sealed record AgentTool(
    string Name,
    string Description,
    JsonElement InputSchema,
    Func<Dictionary<string, JsonElement>, CancellationToken, Task<string>> Handler);

/// <summary>
/// Holds the agent's tools and runs them by name. The MCP server lists and calls them; voice tool
/// calls come through <see cref="ExecuteToolAsync"/> too.
/// </summary>
public sealed class AgentOrchestrator
{
    private readonly Dictionary<string, AgentTool> _tools = new(StringComparer.Ordinal);

    public IReadOnlyCollection<AgentTool> Tools => _tools.Values;

    /// <summary>
    /// Runs one tool. An unknown tool, a missing or malformed argument, or a failing handler gives
    /// an error result rather than an exception; cancellation still throws.
    /// </summary>
    public async Task<ToolResult?> ExecuteToolAsync(string toolName, Dictionary<string, JsonElement> args, CancellationToken ct)
    {
        if (!_tools.TryGetValue(toolName, out var tool))
            return new ToolResult($"Unknown tool: {toolName}", IsError: true);
        try
        {
            return new ToolResult(await tool.Handler(args, ct));
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (Exception ex)
        {
            LogService.Warn($"[tools] {toolName} failed: {ex.Message}");
            return new ToolResult($"Error: {ex.Message}", IsError: true);
        }
    }
}

using ModelContextProtocol.Protocol;
using ModelContextProtocol.Server;
using ValneTia.Services;
using Sdk = ModelContextProtocol.Server;

namespace ValneTia.Llm;

/// <summary>
/// Serves the orchestrator's tools over MCP (initialize, tools/list, tools/call) until the input
/// closes. The protocol is the ModelContextProtocol SDK's; the tools and their calls are
/// <see cref="AgentOrchestrator"/>'s.
/// </summary>
public sealed class McpServer
{
    private readonly AgentOrchestrator _orchestrator;

    public McpServer(AgentOrchestrator orchestrator) => _orchestrator = orchestrator;

    /// <summary>Serves on this process's stdin and stdout.</summary>
    public Task RunAsync() => RunAsync(Console.OpenStandardInput(), Console.OpenStandardOutput());

    public async Task RunAsync(Stream input, Stream output, CancellationToken ct = default)
    {
        var options = new McpServerOptions
        {
            ServerInfo = new Implementation { Name = "valnetia", Version = UpdateService.CurrentVersion },
            Handlers = new McpServerHandlers
            {
                ListToolsHandler = (_, _) => ValueTask.FromResult(new ListToolsResult
                {
                    Tools = _orchestrator.Tools
                        .Select(t => new Tool { Name = t.Name, Description = t.Description, InputSchema = t.InputSchema })
                        .ToList(),
                }),
                CallToolHandler = async (request, token) =>
                {
                    // A missing params object or argument list becomes an empty dictionary. A tool
                    // with required parameters then returns a "missing argument" error result
                    // instead of throwing.
                    var args = request.Params?.Arguments?.ToDictionary(kv => kv.Key, kv => kv.Value) ?? new();
                    // A missing name becomes "". No tool has that name, so the call returns an
                    // "Unknown tool" error result.
                    var result = await _orchestrator.ExecuteToolAsync(request.Params?.Name ?? "", args, token);
                    var text = new TextContentBlock { Text = result?.Text ?? "" };
                    return new CallToolResult
                    {
                        Content = result?.Image is { } image ? [text, ImageContentBlock.FromBytes(image.Data, image.MimeType)] : [text],
                        IsError = result?.IsError ?? false,
                    };
                },
            },
        };
        // The transport and server are disposed when RunAsync returns, which happens when the
        // input closes or ct is cancelled.
        await using var transport = new StreamServerTransport(input, output, "valnetia");
        await using var server = Sdk.McpServer.Create(transport, options);
        await server.RunAsync(ct);
    }
}

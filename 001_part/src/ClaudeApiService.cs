namespace ValneTia.Llm;

/// <summary>Registered by the MCP program; no line calls it yet, so it has no members.</summary>
public class ClaudeApiService { }

namespace TelsaVex.Client.Services;

/// <summary>
/// A refusal that reaches the agent as its HTTP status and { "error": code, "message": message }.
/// </summary>
public sealed class AgentBridgeException(int status, string code, string message) : Exception(message)
{
    public int Status { get; } = status;

    public string Code { get; } = code;
}

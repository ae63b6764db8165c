using System.Net;
using EzBrowser.Core;

namespace TelsaVex.Client.Services;

/// <summary>
/// What the Agent Bridge's routes call; {sid} reaches them as the session id. Every call gets the
/// bridge's stop token, cancelled when the bridge is disposed. A route whose handler is unset fails with 500.
/// </summary>
public sealed class AgentBridgeHandlers
{
    public Func<CancellationToken, Task<object>>? ManifestAsync { get; set; }

    /// <summary>
    /// Account id, allowLogin, requireVerifiedEgress.
    /// </summary>
    public Func<uint, bool, bool, CancellationToken, Task<object>>? LaunchAccountAsync { get; set; }

    /// <summary>
    /// As LaunchAccountAsync, plus the SHA-256 hashes of the scripts the session may evaluate.
    /// </summary>
    public Func<uint, bool, bool, IReadOnlyList<string>, CancellationToken, Task<object>>? LaunchAccountWithScriptsAsync { get; set; }

    public Func<CancellationToken, Task<object>>? SessionsAsync { get; set; }

    public Func<string, CancellationToken, Task<object>>? SessionAsync { get; set; }

    public Func<string, CancellationToken, Task<object>>? EgressAsync { get; set; }

    public Func<string, CancellationToken, Task<object>>? CloseSessionAsync { get; set; }

    public Func<string, AgentNavigateRequest, CancellationToken, Task<object>>? NavigateAsync { get; set; }

    public Func<string, AgentEvaluateRequest, CancellationToken, Task<object>>? EvaluateAsync { get; set; }

    public Func<string, AgentElementRequest, CancellationToken, Task<object>>? ClickAsync { get; set; }

    public Func<string, AgentTypeRequest, CancellationToken, Task<object>>? TypeAsync { get; set; }

    public Func<string, CancellationToken, Task<AgentScreenshotResponse>>? ScreenshotAsync { get; set; }

    public Func<string, CancellationToken, Task<object>>? PageAsync { get; set; }

    public Func<string, CancellationToken, Task<object>>? SnapshotAsync { get; set; }

    public Func<string, AgentWaitRequest, CancellationToken, Task<object>>? WaitAsync { get; set; }

    public Func<string, AgentStorageExportRequest, CancellationToken, Task<object>>? StorageExportAsync { get; set; }

    public Func<string, AgentStorageImportRequest, CancellationToken, Task<object>>? StorageImportAsync { get; set; }

    public Func<string, AgentUploadRequest, CancellationToken, Task<object>>? UploadAsync { get; set; }

    public Func<string, AgentSelectRequest, CancellationToken, Task<object>>? SelectAsync { get; set; }

    public Func<string, AgentScrollRequest, CancellationToken, Task<object>>? ScrollAsync { get; set; }

    public Func<string, AgentHandoffRequest, CancellationToken, Task<object>>? HandoffAsync { get; set; }

    public Func<string, AgentResumeRequest, CancellationToken, Task<object>>? ResumeAsync { get; set; }

    public Func<string, AgentInputRequest, CancellationToken, Task<object>>? InputAsync { get; set; }

    /// <summary>
    /// Session id, the "after" cursor (0 when absent), and the response, to which it writes the
    /// Server-Sent Events itself; the bridge closes the response when it returns.
    /// </summary>
    public Func<string, long, HttpListenerResponse, CancellationToken, Task>? EventsAsync { get; set; }

    public Func<string, CancellationToken, Task<object>>? TabsAsync { get; set; }

    /// <summary>
    /// Session id, tab id.
    /// </summary>
    public Func<string, string, CancellationToken, Task<object>>? CloseTabAsync { get; set; }

    public Func<string, string, CancellationToken, Task<object>>? ActivateTabAsync { get; set; }
}

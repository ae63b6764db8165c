using System.Collections.Generic;

namespace EzBrowser.Core;

// The Agent Bridge's request and response bodies; the bridge reads and writes them as camelCase JSON.

public sealed class AgentNavigateRequest
{
    public string Url { get; set; } = string.Empty;

    public int TimeoutMs { get; set; } = 30000;
}

public sealed class AgentEvaluateRequest
{
    public string Script { get; set; } = string.Empty;
}

public sealed class AgentElementRequest
{
    public string Selector { get; set; } = string.Empty;
}

public sealed class AgentTypeRequest
{
    public string Selector { get; set; } = string.Empty;

    public string Text { get; set; } = string.Empty;

    /// <summary>
    /// Empties the field before typing.
    /// </summary>
    public bool Clear { get; set; } = true;
}

public sealed class AgentSelectRequest
{
    public string Selector { get; set; } = string.Empty;

    public string Value { get; set; } = string.Empty;
}

/// <summary>
/// Scrolls the element found by Selector into view, or the page by X and Y when none is given.
/// </summary>
public sealed class AgentScrollRequest
{
    public string? Selector { get; set; }

    public int X { get; set; }

    public int Y { get; set; }
}

/// <summary>
/// Waits until Selector matches an element or the URL contains Url.
/// </summary>
public sealed class AgentWaitRequest
{
    public string? Selector { get; set; }

    public string? Url { get; set; }

    public int TimeoutMs { get; set; } = 10000;
}

public sealed class AgentHandoffRequest
{
    public string Reason { get; set; } = string.Empty;
}

public sealed class AgentResumeRequest
{
    public string Note { get; set; } = string.Empty;
}

/// <summary>
/// Kind "mouse" (Input.dispatchMouseEvent: Type, X, Y, Button, ClickCount), "key"
/// (Input.dispatchKeyEvent: Type, Key, Code, Text) or "text" (Input.insertText: Text).
/// </summary>
public sealed class AgentInputRequest
{
    public string Kind { get; set; } = string.Empty;

    public string Type { get; set; } = string.Empty;

    public double X { get; set; }

    public double Y { get; set; }

    public string Button { get; set; } = "left";

    public int ClickCount { get; set; } = 1;

    public string Key { get; set; } = string.Empty;

    public string Code { get; set; } = string.Empty;

    public string Text { get; set; } = string.Empty;
}

/// <summary>
/// Hosts narrows the export to some of the policy's state hosts; empty exports all of them.
/// </summary>
public sealed class AgentStorageExportRequest
{
    public List<string> Hosts { get; set; } = new();
}

public sealed class AgentStorageImportRequest
{
    public BrowserStateSnapshot State { get; set; } = new();
}

public sealed class AgentUploadRequest
{
    public string Selector { get; set; } = string.Empty;

    public List<AgentUploadFile> Files { get; set; } = new();
}

public sealed class AgentUploadFile
{
    public string Name { get; set; } = string.Empty;

    public string ContentBase64 { get; set; } = string.Empty;
}

public sealed class AgentScreenshotResponse
{
    public byte[] Bytes { get; set; } = [];

    public string ContentType { get; set; } = "image/png";
}

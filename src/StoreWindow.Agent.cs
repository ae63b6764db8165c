/*
 * Carries out agent requests against a store window's WebView2 tabs. Page operations go through
 * ActiveAsync, which waits for _startup and answers 409 while the window closes. They then act
 * through page script (RunJsonAsync), DevTools protocol methods (CdpAsync) or the window's tab
 * helpers, and return an anonymous object. Element operations wrap a script body in
 * OnElementAsync, and timed ones run inside WithinAsync, which turns its own deadline into 408.
 * _handoffReason holds the handoff state: HandoffFromAgentAsync sets it, EndHandoff clears it, and
 * each change is appended to the event log that EventsSince and WaitEventsAsync read.
 */
using EzBrowser.Core;
using Microsoft.Web.WebView2.Core;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Windows;
using TelsaVex.Client.Services;

namespace TelsaVex.Client;

/// <summary>
/// The Agent Bridge's operations, each on the active tab unless it names one. While the person has
/// taken over (handoff), operations that change the page are refused with 409.
/// </summary>
public partial class StoreWindow
{
    /// <summary>
    /// Lists the page's visible interactive elements with a role, a name and a selector: the
    /// element's id when unique, else a data-tv-ref attribute set here.
    /// </summary>
    private const string SnapshotScript = """
        (() => {
          const roles = { A: 'link', BUTTON: 'button', SELECT: 'combobox', TEXTAREA: 'textbox', SUMMARY: 'button' };
          const inputRoles = { checkbox: 'checkbox', radio: 'radio', button: 'button', submit: 'button', reset: 'button', range: 'slider', search: 'searchbox' };
          const query = 'a[href],button,input:not([type=hidden]),select,textarea,summary,[contenteditable=true],[onclick],' +
            ['button', 'link', 'checkbox', 'radio', 'tab', 'menuitem', 'option', 'switch', 'combobox', 'textbox'].map(r => `[role=${r}]`).join(',');
          const elements = [...document.querySelectorAll(query)].filter(e => e.getClientRects().length > 0).slice(0, 500).map(e => {
            const unique = e.id && document.querySelectorAll('#' + CSS.escape(e.id)).length === 1;
            if (!unique && !e.dataset.tvRef) e.dataset.tvRef = String(window.__tvRefs = (window.__tvRefs || 0) + 1);
            const name = e.getAttribute('aria-label') || [...(e.labels || [])].map(l => l.innerText).join(' ') || e.innerText || e.placeholder
              || e.title || e.alt || (e.type !== 'password' && e.value) || '';
            return {
              role: e.getAttribute('role') || (e.tagName === 'INPUT' ? inputRoles[e.type] || 'textbox' : roles[e.tagName] || 'generic'),
              name: String(name).trim().replace(/\s+/g, ' ').slice(0, 120),
              selector: unique ? '#' + CSS.escape(e.id) : `[data-tv-ref="${e.dataset.tvRef}"]`
            };
          });
          return { url: location.href, title: document.title, elements };
        })()
        """;

    /// <summary>
    /// Handoff changes are appended here, and each event's Seq serves as the cursor for EventsSince
    /// and WaitEventsAsync.
    /// </summary>
    private readonly AgentEventLog _events = new();
    /// <summary>
    /// Null when no handoff is active, otherwise the reason shown on the banner; ActiveAsync reads
    /// it to refuse page-changing calls.
    /// </summary>
    private string? _handoffReason;

    public IReadOnlyList<AgentEvent> EventsSince(long cursor) => _events.EventsSince(cursor);

    /// <summary>
    /// Returns as soon as any event with Seq above cursor exists, or an empty list once the token
    /// is cancelled.
    /// </summary>
    public Task<IReadOnlyList<AgentEvent>> WaitEventsAsync(long cursor, CancellationToken token) => _events.WaitEventsAsync(cursor, token);

    public async Task<object> GetAgentStateAsync(CancellationToken cancellationToken)
    {
        // Waits for the start (egress check, browser, restored state), so a launch answers with
        // its outcome.
        await _startup.WaitAsync(cancellationToken);
        // url and title are empty when no tab is active, and status reads closing once _closing is
        // set.
        return new
        {
            sessionId = SessionId,
            status = _closing ? "closing" : "open",
            account = new { id = _launch.Account.Id, name = _launch.Account.Name },
            store = new { id = _launch.Store.Id, name = _launch.Store.Name, externalStoreId = _launch.Store.ExternalStoreId },
            url = _active?.Url ?? string.Empty,
            title = _active?.Title ?? string.Empty,
            tabs = TabList(),
            handoff = new { active = _handoffReason is not null, reason = _handoffReason ?? string.Empty },
            policy = new
            {
                version = _launch.BrowserPolicy.Version,
                snapshotId = _launch.PolicySnapshot?.Id ?? string.Empty,
                updating = _launch.PolicyUpdating,
                acknowledged = _launch.PolicyAcknowledged
            },
            egress = _egress
        };
    }

    public async Task<object> VerifyAgentEgressAsync(CancellationToken cancellationToken)
    {
        // Not page-changing, so a check is allowed during a handoff; the result is kept in _egress
        // for GetAgentStateAsync.
        await ActiveAsync(cancellationToken);
        _egress = await _proxy.VerifyEgressAsync(cancellationToken);
        return _egress;
    }

    public async Task<object> NavigateFromAgentAsync(AgentNavigateRequest request, CancellationToken cancellationToken)
    {
        var core = await ActiveAsync(cancellationToken, changesPage: true);
        // The policy check runs before Navigate, so a blocked URL gets 403 and the page stays
        // where it was.
        var decision = CheckNavigation(request.Url, newWindow: false);
        if (decision.Disposition == BrowserNavigationDisposition.Blocked)
        {
            throw new AgentBridgeException(403, "navigation_blocked", decision.Reason);
        }
        // The navigation is known by the id of the first start after Navigate; redirects keep it.
        ulong? navigation = null;
        var completed = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        // The handlers are attached before Navigate so its start can't be missed. ??= keeps the
        // first id, so a later, unrelated start doesn't replace it.
        void Started(object? sender, CoreWebView2NavigationStartingEventArgs e) => navigation ??= e.NavigationId;
        void Completed(object? sender, CoreWebView2NavigationCompletedEventArgs e)
        {
            // Completions of other navigations are ignored, and a failed navigation returns
            // success false rather than throwing.
            if (e.NavigationId == navigation) completed.TrySetResult(e.IsSuccess);
        }
        core.NavigationStarting += Started;
        core.NavigationCompleted += Completed;
        try
        {
            core.Navigate(request.Url);
            // A navigation that doesn't complete within TimeoutMs becomes 408 through WithinAsync.
            var success = await WithinAsync(request.TimeoutMs, cancellationToken, deadline => completed.Task.WaitAsync(deadline));
            return new { url = core.Source, title = core.DocumentTitle, success };
        }
        finally
        {
            // Removed on every exit, timeout and cancellation included, so handlers don't pile up
            // on the tab.
            core.NavigationStarting -= Started;
            core.NavigationCompleted -= Completed;
        }
    }

    public async Task<object> EvaluateFromAgentAsync(AgentEvaluateRequest request, CancellationToken cancellationToken)
    {
        // The hash is the lower-case hex SHA-256 of the script's UTF-8 bytes, compared with the
        // allow-list ignoring case. Changing any character of the script changes the hash and gets
        // 403.
        var hash = Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(request.Script)));
        if (!_launch.AllowedScriptSha256.Contains(hash, StringComparer.OrdinalIgnoreCase))
        {
            throw new AgentBridgeException(403, "script_not_allowed", $"脚本 SHA-256 {hash} 不在本会话允许的列表中。");
        }
        // The allow-list check comes before ActiveAsync, so a disallowed script is refused even
        // while startup is pending; an allowed one is still refused during a handoff.
        var core = await ActiveAsync(cancellationToken, changesPage: true);
        return new { result = await RunJsonAsync(core, request.Script) };
    }

    /// <summary>
    /// A trusted mouse click at the element's centre after scrolling it into view; an element
    /// without a box (hidden behind a label, for example) is clicked by script.
    /// </summary>
    public async Task<object> ClickFromAgentAsync(AgentElementRequest request, CancellationToken cancellationToken)
    {
        // A zero-size box falls back to e.click() and returns null coordinates. That is an object
        // rather than null, so OnElementAsync doesn't report the element as missing.
        var (core, point) = await OnElementAsync(request.Selector, """
            e.scrollIntoView({ block: 'center', inline: 'center' });
            const r = e.getBoundingClientRect();
            if (!r.width || !r.height) { e.click(); return { x: null, y: null }; }
            return { x: r.left + r.width / 2, y: r.top + r.height / 2 };
            """, cancellationToken);
        // The coordinates are viewport CSS pixels from getBoundingClientRect after scrolling. A
        // move, a press and a release at the centre make one left click.
        if (point.GetProperty("x").ValueKind == JsonValueKind.Number)
        {
            var (x, y) = (point.GetProperty("x").GetDouble(), point.GetProperty("y").GetDouble());
            foreach (var (type, button) in new[] { ("mouseMoved", "none"), ("mousePressed", "left"), ("mouseReleased", "left") })
            {
                await CdpAsync(core, "Input.dispatchMouseEvent", new { type, x, y, button, clickCount = 1 });
            }
        }
        return new { clicked = request.Selector, point };
    }

    /// <summary>
    /// Focuses the element, empties it when asked, then types through DevTools Input.insertText.
    /// </summary>
    public async Task<object> TypeFromAgentAsync(AgentTypeRequest request, CancellationToken cancellationToken)
    {
        // Js turns Clear into a true or false literal, and the input event lets the page's
        // handlers see the emptied value. The body returns true so that a found element isn't read
        // as missing.
        var (core, _) = await OnElementAsync(request.Selector, $$"""
            e.focus();
            if ({{Js(request.Clear)}}) {
              if ('value' in e) e.value = ''; else e.textContent = '';
              e.dispatchEvent(new Event('input', { bubbles: true }));
            }
            return true;
            """, cancellationToken);
        // insertText goes to whichever element has focus, which is the one focused above unless
        // page script moved focus; typed reports Text.Length in UTF-16 chars.
        await CdpAsync(core, "Input.insertText", new { text = request.Text });
        return new { typed = request.Text.Length, selector = request.Selector };
    }

    public async Task<object> SelectFromAgentAsync(AgentSelectRequest request, CancellationToken cancellationToken)
    {
        // The first option whose value or trimmed text equals Value is chosen; if none does, the
        // body returns null and the call fails with 404. Both events are dispatched because
        // setting value from script fires neither.
        var (_, selected) = await OnElementAsync(request.Selector, $$"""
            const option = [...(e.options || [])].find(o => o.value === {{Js(request.Value)}} || o.text.trim() === {{Js(request.Value)}});
            if (!option) return null;
            e.value = option.value;
            e.dispatchEvent(new Event('input', { bubbles: true }));
            e.dispatchEvent(new Event('change', { bubbles: true }));
            return { value: option.value, text: option.text };
            """, cancellationToken);
        return new { selected };
    }

    /// <summary>
    /// Scrolls the element into view when a selector is given, then the page by X and Y.
    /// </summary>
    public async Task<object> ScrollFromAgentAsync(AgentScrollRequest request, CancellationToken cancellationToken)
    {
        // An empty selector means the page itself, which isn't scrolled into view. X and Y are
        // then added to the window's scroll, so X 0 and Y 400 move it 400 pixels down, and the new
        // position is returned.
        var (_, position) = await OnElementAsync(string.IsNullOrEmpty(request.Selector) ? null : request.Selector, $$"""
            if (e !== document.scrollingElement) e.scrollIntoView({ block: 'center' });
            scrollBy({{request.X}}, {{request.Y}});
            return { x: scrollX, y: scrollY };
            """, cancellationToken);
        return new { scroll = position };
    }

    /// <summary>
    /// Polls until every condition given holds: the selector matches and the URL contains Url.
    /// </summary>
    public async Task<object> WaitFromAgentAsync(AgentWaitRequest request, CancellationToken cancellationToken)
    {
        if (string.IsNullOrEmpty(request.Selector) && string.IsNullOrEmpty(request.Url))
        {
            throw new AgentBridgeException(400, "invalid_wait", "请提供 selector 或 url。");
        }
        // Read-only, so waits are allowed during a handoff.
        var core = await ActiveAsync(cancellationToken);
        return await WithinAsync<object>(request.TimeoutMs, cancellationToken, async deadline =>
        {
            while (true)
            {
                // Url must appear as a case-sensitive substring of the current address; an empty
                // Url always matches.
                var matched = string.IsNullOrEmpty(request.Url) || core.Source.Contains(request.Url, StringComparison.Ordinal);
                if (matched && !string.IsNullOrEmpty(request.Selector))
                {
                    try
                    {
                        // Js makes the selector a quoted JavaScript string, so quotes inside it
                        // can't break out of the script.
                        matched = (await RunJsonAsync(core, $"!!document.querySelector({Js(request.Selector)})")).GetBoolean();
                    }
                    catch (Exception exception) when (exception is not OperationCanceledException)
                    {
                        // A page being replaced has no document to query yet.
                        matched = false;
                    }
                }
                if (matched)
                {
                    return new { url = core.Source, title = core.DocumentTitle };
                }
                // Polls every 200 ms. When the deadline passes, the delay throws and WithinAsync
                // answers 408; the caller's own cancellation passes through.
                await Task.Delay(200, deadline);
            }
        });
    }

    public async Task<object> GetPageFromAgentAsync(CancellationToken cancellationToken)
    {
        // Read-only, so allowed during a handoff; text is empty on a page without a body.
        var core = await ActiveAsync(cancellationToken);
        return await RunJsonAsync(core, "({ url: location.href, title: document.title, text: document.body ? document.body.innerText : '' })");
    }

    public async Task<object> SnapshotFromAgentAsync(CancellationToken cancellationToken)
    {
        // ActiveAsync treats this as read-only even though the script writes data-tv-ref
        // attributes, which the snapshot's selectors later depend on.
        return await RunJsonAsync(await ActiveAsync(cancellationToken), SnapshotScript);
    }

    public async Task<AgentScreenshotResponse> CaptureScreenshotFromAgentAsync(CancellationToken cancellationToken)
    {
        var core = await ActiveAsync(cancellationToken);
        using var image = new MemoryStream();
        // Captures the active tab's visible area as PNG bytes.
        await core.CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat.Png, image);
        return new AgentScreenshotResponse { Bytes = image.ToArray(), ContentType = "image/png" };
    }

    public async Task<object> ExportStorageFromAgentAsync(AgentStorageExportRequest request, CancellationToken cancellationToken)
    {
        await ActiveAsync(cancellationToken);
        var hosts = _launch.BrowserPolicy.StateHosts;
        // Only hosts in the policy's StateHosts are exported. An empty request exports all of
        // them, and requested hosts outside the list are dropped, matched ignoring case.
        var state = await CaptureStateAsync(request.Hosts.Count == 0 ? hosts : request.Hosts.Intersect(hosts, StringComparer.OrdinalIgnoreCase).ToList());
        return new { state };
    }

    public async Task<object> ImportStorageFromAgentAsync(AgentStorageImportRequest request, CancellationToken cancellationToken)
    {
        // Importing changes the page's state, so it is refused during a handoff.
        await ActiveAsync(cancellationToken, changesPage: true);
        var (cookies, origins) = await ApplyStateAsync(request.State);
        return new { cookies, origins };
    }

    /// <summary>
    /// Writes the files to a folder of their own under the session's profile folder (removed with
    /// it) and sets them on the file input through DevTools.
    /// </summary>
    public async Task<object> UploadFromAgentAsync(AgentUploadRequest request, CancellationToken cancellationToken)
    {
        var core = await ActiveAsync(cancellationToken, changesPage: true);
        // Path.GetFileName drops any folder part, so "../a.txt" is written as "a.txt". A name that
        // is only a folder path leaves nothing and gets 400.
        if (request.Files.Count == 0 || request.Files.Any(file => Path.GetFileName(file.Name).Length == 0))
        {
            throw new AgentBridgeException(400, "invalid_files", "请提供至少一个带文件名的文件。");
        }
        var document = await CdpAsync(core, "DOM.getDocument", new { depth = 0 });
        var found = await CdpAsync(core, "DOM.querySelector", new { nodeId = document.GetProperty("root").GetProperty("nodeId").GetInt32(), selector = request.Selector });
        var nodeId = found.GetProperty("nodeId").GetInt32();
        // DOM.querySelector returns node id 0 when nothing matches.
        if (nodeId == 0)
        {
            throw ElementNotFound(request.Selector);
        }
        // Each call gets a new folder named by a GUID in its 32-hex-digit N form, so files from
        // separate uploads don't overwrite each other.
        var folder = Path.Combine(_profileFolder, "uploads", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        var files = new List<string>();
        foreach (var file in request.Files)
        {
            byte[] content;
            try
            {
                content = Convert.FromBase64String(file.ContentBase64);
            }
            catch (FormatException)
            {
                throw new AgentBridgeException(400, "invalid_files", $"文件 {file.Name} 的内容不是有效的 Base64。");
            }
            files.Add(Path.Combine(folder, Path.GetFileName(file.Name)));
            await File.WriteAllBytesAsync(files[^1], content, cancellationToken);
        }
        // The input receives the absolute paths written above, in request order.
        await CdpAsync(core, "DOM.setFileInputFiles", new { files, nodeId });
        return new { uploaded = files.Select(Path.GetFileName).ToArray(), selector = request.Selector };
    }

    public async Task<object> InputFromAgentAsync(AgentInputRequest request, CancellationToken cancellationToken)
    {
        var core = await ActiveAsync(cancellationToken, changesPage: true);
        // Fields go to the DevTools method as given, so their checks are DevTools' own; any kind
        // other than mouse, key or text gets 400.
        var (method, parameters) = request.Kind switch
        {
            "mouse" => ("Input.dispatchMouseEvent", (object)new { type = request.Type, x = request.X, y = request.Y, button = request.Button, clickCount = request.ClickCount }),
            "key" => ("Input.dispatchKeyEvent", new { type = request.Type, key = request.Key, code = request.Code, text = request.Text }),
            "text" => ("Input.insertText", new { text = request.Text }),
            _ => throw new AgentBridgeException(400, "invalid_input", "kind 必须是 mouse、key 或 text。")
        };
        await CdpAsync(core, method, parameters);
        return new { kind = request.Kind, type = request.Type };
    }

    public async Task<object> HandoffFromAgentAsync(AgentHandoffRequest request, CancellationToken cancellationToken)
    {
        await _startup.WaitAsync(cancellationToken);
        // A blank reason gets a default text. Calling again during a handoff replaces the reason
        // and appends another event.
        _handoffReason = string.IsNullOrWhiteSpace(request.Reason) ? "Agent 需要你来操作" : request.Reason.Trim();
        HandoffText.Text = $"Agent 请求人工接管：{_handoffReason}";
        HandoffBanner.Visibility = Visibility.Visible;
        _events.Append("handoff_requested", new { reason = _handoffReason });
        // Brings the window forward so the person sees the request.
        Activate();
        return new { handoff = true, reason = _handoffReason };
    }

    public Task<object> ResumeFromAgentAsync(AgentResumeRequest request, CancellationToken cancellationToken)
    {
        // ended is false when no handoff was active, and then no event is appended.
        var ended = EndHandoff("agent", request.Note);
        return Task.FromResult<object>(new { handoff = false, ended });
    }

    private void HandoffDoneButton_Click(object sender, RoutedEventArgs e)
    {
        EndHandoff("user", string.Empty);
    }

    private bool EndHandoff(string by, string note)
    {
        // Shared by the agent's resume and the banner button, with by recording which one. Only a
        // call that finds a handoff active appends handoff_ended.
        if (_handoffReason is null)
        {
            return false;
        }
        _handoffReason = null;
        HandoffBanner.Visibility = Visibility.Collapsed;
        _events.Append("handoff_ended", new { by, note });
        return true;
    }

    public Task<object> TabsFromAgentAsync(CancellationToken cancellationToken)
    {
        // Doesn't wait for startup, so tabs can be listed while the window starts.
        return Task.FromResult<object>(new { tabs = TabList() });
    }

    public async Task<object> CloseTabFromAgentAsync(string tabId, CancellationToken cancellationToken)
    {
        await ActiveAsync(cancellationToken, changesPage: true);
        // An unknown or closed tab id throws KeyNotFoundException from FindTab.
        CloseTab(FindTab(tabId));
        return new { tabs = TabList() };
    }

    public async Task<object> ActivateTabFromAgentAsync(string tabId, CancellationToken cancellationToken)
    {
        await ActiveAsync(cancellationToken, changesPage: true);
        ActivateTab(FindTab(tabId));
        return new { tabs = TabList() };
    }

    private object[] TabList()
    {
        // active compares each tab's reference with _active.
        return _tabs.Select(tab => (object)new { id = tab.Id, url = tab.Url, title = tab.Title, active = tab == _active }).ToArray();
    }

    private BrowserTab FindTab(string tabId)
    {
        return _tabs.FirstOrDefault(tab => tab.Id == tabId) ?? throw new KeyNotFoundException("标签页不存在或已经关闭。");
    }

    /// <summary>
    /// The active tab's browser once the window has started; 409 while closing, and for operations
    /// that change the page while a handoff lasts.
    /// </summary>
    private async Task<CoreWebView2> ActiveAsync(CancellationToken cancellationToken, bool changesPage = false)
    {
        await _startup.WaitAsync(cancellationToken);
        // Checks run in order: startup, then handoff, then closing or no active browser. So a
        // closing window in handoff answers handoff_active to page-changing calls.
        if (changesPage && _handoffReason is not null)
        {
            throw new AgentBridgeException(409, "handoff_active", $"用户正在接管（{_handoffReason}），请等待完成或调用 resume。");
        }
        if (_closing || _active?.View.CoreWebView2 is not { } core)
        {
            throw new AgentBridgeException(409, "session_unavailable", "会话正在关闭，浏览器不可用。");
        }
        return core;
    }

    /// <summary>
    /// Runs body with e bound to the element the selector finds (the page's scrolling element for a
    /// null selector) and returns its JSON value; 404 when there is no element or body returns null.
    /// </summary>
    private async Task<(CoreWebView2 Core, JsonElement Result)> OnElementAsync(string? selector, string body, CancellationToken cancellationToken)
    {
        // Null selects the page's scrolling element; empty or blank text gets 400 before any wait.
        if (selector is { } text && string.IsNullOrWhiteSpace(text))
        {
            throw new AgentBridgeException(400, "invalid_selector", "请提供 CSS 选择器。");
        }
        var core = await ActiveAsync(cancellationToken, changesPage: true);
        var find = selector is null ? "document.scrollingElement || document.documentElement" : $"document.querySelector({Js(selector)})";
        // The body runs as an async arrow function with e bound, so it may await. For selector
        // "#buy" the script is (async e => {…})(document.querySelector("#buy")).
        var result = await RunJsonAsync(core, $"(async e => {{ if (!e) return null;\n{body}\n}})({find})");
        // Null means either no element or a body that returned null, as Select does for a missing
        // option; both become 404.
        return result.ValueKind == JsonValueKind.Null ? throw ElementNotFound(selector) : (core, result);
    }

    private static AgentBridgeException ElementNotFound(string? selector)
    {
        return new AgentBridgeException(404, "element_not_found", $"页面上没有匹配 {selector} 的元素或选项。");
    }

    /// <summary>
    /// Runs work with a token that also ends after timeoutMs; that timeout becomes 408.
    /// </summary>
    private static async Task<T> WithinAsync<T>(int timeoutMs, CancellationToken cancellationToken, Func<CancellationToken, Task<T>> work)
    {
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // Values of zero or below are raised to 1 ms and so time out almost at once. The filter
        // turns only the deadline's own expiry into 408; the caller's cancellation passes on as
        // OperationCanceledException.
        deadline.CancelAfter(Math.Max(timeoutMs, 1));
        try
        {
            return await work(deadline.Token);
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            throw new AgentBridgeException(408, "timeout", $"{timeoutMs} 毫秒内没有完成。");
        }
    }

    /// <summary>
    /// JSON serialisation yields valid JavaScript literals: strings quoted and escaped, booleans as
    /// true or false, and null as null.
    /// </summary>
    private static string Js(object? value) => JsonSerializer.Serialize(value);
}

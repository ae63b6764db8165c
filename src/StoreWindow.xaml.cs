using EzBrowser.Core;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Net;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using TelsaVex.Client.Models;
using TelsaVex.Client.Services;

namespace TelsaVex.Client;

/// <summary>
/// One store session's browser: a WebView2 profile of its own behind the session's local proxy,
/// tabs guarded by the navigation rules, saved browser state, login automation and the policy
/// heartbeat. Closing tears all of it down before Closed is raised.
/// </summary>
public partial class StoreWindow : Window
{
    /// <summary>
    /// Called with the login policy and credentials; answers "filled", "ambiguous" (more than one
    /// username field, nothing filled) or "missing". Fields are set through the native value setter
    /// so that framework-managed inputs see the change.
    /// </summary>
    private const string LoginScript = """
        async c => {
          const sleep = ms => new Promise(r => setTimeout(r, ms));
          const low = s => (s || '').toLowerCase();
          const shown = e => e.getClientRects().length > 0 && !e.disabled && !e.readOnly;
          const hint = e => low([e.name, e.id, e.placeholder, e.type, e.autocomplete, e.getAttribute('aria-label'),
            ...[...(e.labels || [])].map(l => l.innerText)].join(' '));
          const has = (e, hs) => hs.some(h => h && hint(e).includes(low(h)));
          const all = sels => sels.flatMap(s => [...document.querySelectorAll(s)]);
          const pick = (sels, hs) => [...new Set([...all(sels), ...(hs.length ? [...document.querySelectorAll('input')].filter(e => has(e, hs)) : [])])]
            .filter(e => shown(e) && !/^(password|hidden|checkbox|radio|submit|button|file)$/.test(e.type) && !has(e, c.ignored) && !has(e, c.excluded));
          const set = (e, v) => {
            e.focus();
            Object.getOwnPropertyDescriptor(Object.getPrototypeOf(e), 'value').set.call(e, v);
            e.dispatchEvent(new Event('input', { bubbles: true }));
            e.dispatchEvent(new Event('change', { bubbles: true }));
          };
          let users = [], switched = false;
          for (let i = 0; i < 20 && !users.length; i++) {
            if (i) await sleep(500);
            if (c.mode) {
              users = pick(c.preferredSelectors, c.preferredHints);
              const toggle = !users.length && !switched && [...document.querySelectorAll('button,a,label,[role=tab],[role=button]')]
                .find(e => shown(e) && c.labels.some(l => l && low(e.innerText).includes(low(l))));
              if (toggle) { toggle.click(); switched = true; await sleep(500); users = pick(c.preferredSelectors, c.preferredHints); }
            }
            if (!users.length) users = pick(c.selectors, c.hints);
          }
          if (users.length !== 1) return users.length ? 'ambiguous' : 'missing';
          set(users[0], c.username);
          const findPassword = () => all([...c.passwordSelectors, 'input[type=password]']).find(shown);
          let password = findPassword();
          if (password) set(password, c.password);
          for (const step of c.steps) {
            if (step.action === 'wait') await sleep(step.delay_ms);
            else if (step.action === 'click') document.querySelector(step.selector)?.click();
          }
          // A password field that only the steps bring up is filled after them.
          if (!password && (password = findPassword())) set(password, c.password);
          return 'filled';
        }
        """;

    private readonly TelsaVexApiClient _client;
    private readonly LaunchResponse _launch;
    private readonly ProxyProcess _proxy;
    private readonly bool _allowAgentLogin;
    private readonly bool _requireVerifiedEgress;
    private readonly string _profileFolder;
    private readonly NavigationBlockReporter _reporter;
    private readonly List<BrowserTab> _tabs = [];
    private readonly CancellationTokenSource _lifetime = new();
    private readonly DispatcherTimer _stateTimer = new() { Interval = TimeSpan.FromSeconds(60) };
    private readonly SemaphoreSlim _saveGate = new(1, 1);
    /// <summary>
    /// Origin → local storage as last restored, imported or read from an open page, so a save
    /// keeps the storage of origins that no tab has open.
    /// </summary>
    private readonly Dictionary<string, Dictionary<string, string>> _localStorage = new(StringComparer.Ordinal);
    /// <summary>
    /// Origin → restore script, added to every tab until a page of that origin has loaded.
    /// </summary>
    private readonly Dictionary<string, string> _storageScripts = new(StringComparer.Ordinal);
    private readonly Task _startup;
    private readonly bool _launchPolicyInstalled;
    private BrowserNavigationRules _rules;
    private CoreWebView2Environment? _environment;
    private BrowserTab? _active;
    private ProxyEgressCheck? _egress;
    /// <summary>
    /// Null until the saved state has been restored, so a failed restore never overwrites it.
    /// </summary>
    private uint? _stateRevision;
    private int _tabCounter;
    private int _loginFills;
    private string _closeReason = "window closed";
    private bool _closing;
    private bool _closeReady;

    public StoreWindow(TelsaVexApiClient client, LaunchResponse launch, ProxyProcess proxy, bool allowAgentLogin, bool requireVerifiedEgress)
    {
        InitializeComponent();
        _client = client;
        _launch = launch;
        _proxy = proxy;
        _allowAgentLogin = allowAgentLogin;
        _requireVerifiedEgress = requireVerifiedEgress;
        // Only letters, digits and dashes of the session id name the folder that closing deletes.
        var folder = string.Concat(launch.SessionId.Where(c => char.IsAsciiLetterOrDigit(c) || c == '-'));
        _profileFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TelsaVex", "profiles",
            folder.Trim('-').Length > 0 ? folder : Guid.NewGuid().ToString("N"));
        _reporter = new NavigationBlockReporter(launch.BrowserPolicy.Version, (report, token) => client.ReportNavigationBlockAsync(launch.SessionId, report, token));
        _launchPolicyInstalled = ApplyPolicy(launch.BrowserPolicy, launch.PolicySnapshot);
        Title = TitleText.Text = $"{launch.Store.Name} · {launch.Account.Name}";
        _stateTimer.Tick += async (_, _) => await SaveStateAsync();
        Closing += StoreWindow_Closing;
        _ = HeartbeatLoopAsync(_lifetime.Token);
        _startup = StartAsync();
    }

    public string SessionId => _launch.SessionId;

    public void RequestClose(string reason)
    {
        if (!_closing)
        {
            _closeReason = reason;
        }
        Close();
    }

    /// <summary>
    /// This program's frames of the current call stack, innermost first, e.g.
    /// "MainWindow.MainWindow_Closing ← MainWindow.RequestExit"; framework frames are left out.
    /// </summary>
    public static string CloseCaller()
    {
        var frames = new System.Diagnostics.StackTrace(1).GetFrames()
            .Select(frame => frame.GetMethod())
            .Where(method => method?.DeclaringType?.Assembly == typeof(StoreWindow).Assembly)
            .Select(method =>
            {
                // Async methods and lambdas run in compiler-made types named "<Method>…".
                var type = method!.DeclaringType!;
                var name = method.Name == "MoveNext" && type.Name.StartsWith('<') ? type.Name : method.Name;
                while (type.Name.StartsWith('<') && type.DeclaringType is { } outer)
                {
                    type = outer;
                }
                name = name.TrimStart('<');
                return $"{type.Name}.{(name.Contains('>') ? name[..name.IndexOf('>')] : name)}";
            })
            .Distinct()
            .Take(4)
            .ToArray();
        return frames.Length == 0 ? "system" : string.Join(" ← ", frames);
    }

    private async Task StartAsync()
    {
        // Starts once the constructor has returned and the window is shown, so closing from here
        // always finds _startup set.
        await Task.Yield();
        var token = _lifetime.Token;
        try
        {
            try
            {
                if (_launch.PolicySnapshot is { } snapshot)
                {
                    await _client.AckPolicyAsync(SessionId, snapshot, _launchPolicyInstalled, token);
                    _launch.PolicyAcknowledged = true;
                }
            }
            catch (Exception exception) when (!token.IsCancellationRequested)
            {
                ClientLog.Error("Launch policy acknowledgement failed", exception);
            }
            if (_requireVerifiedEgress)
            {
                StatusText.Text = "正在校验代理出口…";
                _egress = await _proxy.VerifyEgressAsync(token);
                if (!_egress.Verified)
                {
                    StatusText.Text = $"代理出口校验失败：{_egress.Error}";
                    ClientLog.Info("Store egress check failed", $"{SessionId} · {_egress.Error}");
                    RequestClose($"egress unverified: {_egress.Error}");
                    return;
                }
            }
            Directory.CreateDirectory(_profileFolder);
            // accept_language is an Accept-Language value ("en-US,en;q=0.9"): its tags, without
            // q-values, go to --accept-lang, and Language takes the first one.
            var languages = _launch.BrowserPolicy.AcceptLanguage.Split(',')
                .Select(part => part.Split(';')[0].Trim()).Where(tag => tag.Length > 0).ToArray();
            _environment = await CoreWebView2Environment.CreateAsync(null, _profileFolder, new CoreWebView2EnvironmentOptions
            {
                AdditionalBrowserArguments = $"--proxy-server={_proxy.ProxyServer}" +
                    (languages.Length > 0 ? $" --accept-lang={string.Join(',', languages)}" : string.Empty),
                Language = languages.FirstOrDefault() ?? string.Empty
            });
            var tab = await AddTabAsync(null);
            try
            {
                var saved = await _client.GetBrowserStateAsync(SessionId, token);
                if (saved.State is { } state)
                {
                    await ApplyStateAsync(state);
                }
                _stateRevision = saved.Revision;
                _stateTimer.Start();
            }
            catch (Exception exception) when (!token.IsCancellationRequested)
            {
                ClientLog.Error("Browser state restore failed", exception);
            }
            token.ThrowIfCancellationRequested();
            tab.View.CoreWebView2.Navigate(_launch.Store.LaunchUrl);
            StatusText.Text = _egress is { } egress ? $"代理出口已校验：{egress.EgressAddress}" : string.Empty;
        }
        catch (Exception exception)
        {
            if (token.IsCancellationRequested)
            {
                return;
            }
            ClientLog.Error("Store window startup failed", exception);
            StatusText.Text = $"浏览器启动失败：{exception.Message}";
            RequestClose("browser start failed");
        }
    }

    private async Task<BrowserTab> AddTabAsync(string? url)
    {
        var tab = new BrowserTab($"tab-{++_tabCounter}");
        var close = new Button { Content = "✕", Padding = new Thickness(6, 4, 6, 4), ToolTip = "关闭标签页" };
        tab.Select.Content = tab.Label;
        tab.Select.Click += (_, _) => ActivateTab(tab);
        close.Click += (_, _) => CloseTab(tab);
        tab.Header.Children.Add(tab.Select);
        tab.Header.Children.Add(close);
        _tabs.Add(tab);
        TabStrip.Children.Add(tab.Header);
        BrowserHost.Children.Add(tab.View);
        ActivateTab(tab);
        await tab.View.EnsureCoreWebView2Async(_environment);
        var core = tab.View.CoreWebView2;
        core.NavigationStarting += (_, e) => e.Cancel = CheckNavigation(e.Uri, newWindow: false).Disposition == BrowserNavigationDisposition.Blocked;
        core.NewWindowRequested += (_, e) => OpenRequestedWindow(e);
        core.NavigationCompleted += async (_, e) => await NavigatedAsync(tab, e);
        core.DocumentTitleChanged += (_, _) => tab.Label.Text = core.DocumentTitle;
        // A popup that closes itself (window.close) closes its tab, but never the session's last.
        core.WindowCloseRequested += (_, _) =>
        {
            if (_tabs.Count > 1) CloseTab(tab);
        };
        foreach (var (origin, script) in _storageScripts.ToList())
        {
            tab.StorageScripts[origin] = await core.AddScriptToExecuteOnDocumentCreatedAsync(script);
        }
        _events.Append("tab_opened", new { tabId = tab.Id, url });
        if (url is not null)
        {
            core.Navigate(url);
        }
        return tab;
    }

    private void ActivateTab(BrowserTab tab)
    {
        _active = tab;
        foreach (var candidate in _tabs)
        {
            var active = candidate == tab;
            candidate.View.Visibility = active ? Visibility.Visible : Visibility.Collapsed;
            candidate.Select.SetResourceReference(BackgroundProperty, active ? "PrimaryBrush" : "RaisedBrush");
            candidate.Select.SetResourceReference(BorderBrushProperty, active ? "PrimaryBrush" : "BorderBrush");
        }
    }

    /// <summary>
    /// Closing the last tab closes the window and with it the session.
    /// </summary>
    private void CloseTab(BrowserTab tab)
    {
        if (_tabs.Count == 1)
        {
            RequestClose("last tab closed");
            return;
        }
        _tabs.Remove(tab);
        TabStrip.Children.Remove(tab.Header);
        BrowserHost.Children.Remove(tab.View);
        tab.View.Dispose();
        _events.Append("tab_closed", new { tabId = tab.Id });
        if (_active == tab)
        {
            ActivateTab(_tabs[^1]);
        }
    }

    private async void OpenRequestedWindow(CoreWebView2NewWindowRequestedEventArgs e)
    {
        // Handled without a NewWindow means WebView2 opens no window of its own; an allowed popup
        // is loaded in a new tab here instead.
        e.Handled = true;
        var url = e.Uri;
        if (CheckNavigation(url, newWindow: true).Disposition != BrowserNavigationDisposition.NewTab)
        {
            return;
        }
        try
        {
            if (url != "about:blank")
            {
                await AddTabAsync(url);
                return;
            }
            // A blank popup's tab is handed to the page as the popup, so the page can then set
            // its location.
            var deferral = e.GetDeferral();
            try
            {
                e.NewWindow = (await AddTabAsync(null)).View.CoreWebView2;
            }
            finally
            {
                deferral.Complete();
            }
        }
        catch (Exception exception)
        {
            ClientLog.Error("Store tab open failed", exception);
        }
    }

    /// <summary>
    /// Every navigation and new-window request passes here; a block is shown and reported.
    /// </summary>
    private BrowserNavigationDecision CheckNavigation(string url, bool newWindow)
    {
        var decision = _rules.Evaluate(url, newWindow);
        if (decision.Disposition == BrowserNavigationDisposition.Blocked)
        {
            StatusText.Text = decision.Reason;
            _events.Append("navigation_blocked", new { url, host = decision.Host, reason = decision.Reason, ruleId = decision.RuleId });
            _reporter.Record(decision.Reason);
            if (decision.IdentityMismatch)
            {
                _reporter.RecordDiagnostic(decision.Host, "identity_mismatch", decision.RuleId);
            }
        }
        return decision;
    }

    private async Task NavigatedAsync(BrowserTab tab, CoreWebView2NavigationCompletedEventArgs e)
    {
        _events.Append("navigation", new { tabId = tab.Id, url = tab.Url, success = e.IsSuccess });
        if (!e.IsSuccess)
        {
            // A cancelled navigation is one the rules blocked; the status already shows why.
            if (e.WebErrorStatus != CoreWebView2WebErrorStatus.OperationCanceled)
            {
                StatusText.Text = $"页面加载失败：{e.WebErrorStatus}";
            }
            return;
        }
        if (WebUri(tab.Url) is not { } uri)
        {
            return;
        }
        DropStorageScript(Origin(uri));
        var policy = _launch.BrowserPolicy;
        var rule = policy.LoginAutomation.Rules.FirstOrDefault(candidate => BrowserNavigationRules.Matches(candidate, uri));
        var credentials = _launch.Credentials;
        // At most three fills per session, so rejected credentials don't resubmit endlessly.
        if (rule is null || !_allowAgentLogin || credentials.Username.Length == 0 || credentials.Password.Length == 0 || _loginFills >= 3)
        {
            return;
        }
        try
        {
            var core = tab.View.CoreWebView2;
            var cookies = await core.CookieManager.GetCookiesAsync(uri.AbsoluteUri);
            if (cookies.Any(cookie => policy.SessionCookieNames.Contains(cookie.Name)))
            {
                return;
            }
            var login = policy.LoginAutomation;
            var config = JsonSerializer.Serialize(new
            {
                mode = login.PreferredUsernameMode,
                preferredSelectors = login.PreferredUsernameSelectors,
                preferredHints = login.PreferredUsernameHints,
                labels = login.PreferredModeSwitchLabels,
                selectors = login.UsernameSelectors,
                hints = login.UsernameHints,
                passwordSelectors = login.PasswordSelectors,
                ignored = login.IgnoredInputHints,
                excluded = login.ExcludedUsernameHints,
                steps = login.Steps,
                username = credentials.Username,
                password = credentials.Password
            });
            var outcome = await RunJsonAsync(core, $"({LoginScript})({config})");
            if (outcome.ValueKind != JsonValueKind.String)
            {
                return;
            }
            if (outcome.GetString() == "filled")
            {
                _loginFills++;
            }
            else if (outcome.GetString() == "ambiguous")
            {
                StatusText.Text = "登录页有多个账号输入框，未自动填写";
                _reporter.RecordDiagnostic(uri.IdnHost, "credential_ambiguous", rule.Id);
            }
        }
        catch (Exception exception)
        {
            ClientLog.Error("Login automation failed", exception);
        }
    }

    private async Task HeartbeatLoopAsync(CancellationToken token)
    {
        var interval = TimeSpan.FromSeconds(_launch.HeartbeatIntervalSeconds > 0 ? _launch.HeartbeatIntervalSeconds : 20);
        while (!token.IsCancellationRequested)
        {
            try
            {
                await Task.Delay(interval, token);
                var heartbeat = await _client.HeartbeatAsync(SessionId, token);
                if (heartbeat.DesiredSnapshotId.Length > 0 && heartbeat.DesiredSnapshotId != heartbeat.AppliedSnapshotId)
                {
                    await UpdatePolicyAsync(token);
                }
            }
            catch (TelsaVexApiException exception) when (exception.StatusCode == HttpStatusCode.NotFound)
            {
                ClientLog.Info("Store session no longer known to the service", SessionId);
                RequestClose("session not found");
                return;
            }
            catch (Exception exception)
            {
                if (token.IsCancellationRequested)
                {
                    return;
                }
                ClientLog.Error("Store heartbeat failed", exception);
            }
        }
    }

    private async Task UpdatePolicyAsync(CancellationToken token)
    {
        _launch.PolicyUpdating = true;
        _launch.PolicyAcknowledged = false;
        try
        {
            var snapshot = await _client.GetPolicyAsync(SessionId, token);
            var version = snapshot.Policy.BrowserPolicy.Version;
            var applied = ApplyPolicy(snapshot.Policy.BrowserPolicy, snapshot);
            StatusText.Text = applied ? $"已应用店铺策略 {version}" : $"店铺策略 {version} 未通过校验，继续使用当前策略";
            if (!applied)
            {
                ClientLog.Info("Store policy fixtures failed", $"{SessionId} · {snapshot.Id}");
            }
            await _client.AckPolicyAsync(SessionId, snapshot, applied, token);
            _launch.PolicyAcknowledged = true;
        }
        finally
        {
            _launch.PolicyUpdating = false;
        }
    }

    /// <summary>
    /// False when the policy's rules give one of the snapshot's fixtures another disposition: the
    /// rules and snapshot in force then stay, or at launch, with no others, the launch's go in.
    /// </summary>
    [MemberNotNull(nameof(_rules))]
    private bool ApplyPolicy(BrowserPolicy policy, PolicySnapshot? snapshot)
    {
        var rules = new BrowserNavigationRules(_launch.Store.Name, _launch.Store.ExternalStoreId, policy);
        var passes = rules.PassesFixtures(snapshot?.Policy.Fixtures ?? []);
        if (!passes && _rules is not null)
        {
            return false;
        }
        _rules = rules;
        _launch.BrowserPolicy = policy;
        _launch.PolicySnapshot = snapshot;
        _reporter.UpdatePolicy(policy.Version, snapshot?.Id ?? string.Empty);
        _events.Append("policy_applied", new { version = policy.Version, snapshotId = snapshot?.Id ?? string.Empty });
        return passes;
    }

    /// <summary>
    /// Cookies through the profile's cookie manager; local storage at once in tabs already on its
    /// origin, else by a script that runs when a page of that origin is created. Only the policy's
    /// state hosts are applied.
    /// </summary>
    private async Task<(int Cookies, int Origins)> ApplyStateAsync(BrowserStateSnapshot state)
    {
        var hosts = _launch.BrowserPolicy.StateHosts;
        var manager = _tabs[0].View.CoreWebView2.CookieManager;
        var cookies = state.Cookies.Where(cookie => InHosts(cookie.Domain, hosts)).ToList();
        foreach (var saved in cookies)
        {
            var cookie = manager.CreateCookie(saved.Name, saved.Value, saved.Domain, saved.Path);
            cookie.IsSecure = saved.Secure;
            cookie.IsHttpOnly = saved.HttpOnly;
            cookie.SameSite = Enum.TryParse<CoreWebView2CookieSameSiteKind>(saved.SameSite, true, out var sameSite) ? sameSite : CoreWebView2CookieSameSiteKind.Lax;
            if (saved.Expires is { } expires)
            {
                cookie.Expires = expires.UtcDateTime;
            }
            manager.AddOrUpdateCookie(cookie);
        }
        var origins = 0;
        foreach (var (key, items) in state.LocalStorage)
        {
            if (WebUri(key) is not { } uri || !InHosts(uri.Host, hosts))
            {
                continue;
            }
            var origin = Origin(uri);
            _localStorage[origin] = items;
            origins++;
            DropStorageScript(origin);
            var script = $"if (location.origin === {JsonSerializer.Serialize(origin)}) for (const [k, v] of Object.entries({JsonSerializer.Serialize(items)})) localStorage.setItem(k, v);";
            var open = _tabs.Where(tab => WebUri(tab.Url) is { } page && Origin(page) == origin).ToList();
            foreach (var tab in open)
            {
                await tab.View.CoreWebView2.ExecuteScriptAsync(script);
            }
            if (open.Count > 0)
            {
                continue;
            }
            _storageScripts[origin] = script;
            foreach (var tab in _tabs.ToList())
            {
                tab.StorageScripts[origin] = await tab.View.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync(script);
            }
        }
        return (cookies.Count, origins);
    }

    private void DropStorageScript(string origin)
    {
        _storageScripts.Remove(origin);
        foreach (var tab in _tabs)
        {
            if (tab.StorageScripts.Remove(origin, out var id))
            {
                tab.View.CoreWebView2?.RemoveScriptToExecuteOnDocumentCreated(id);
            }
        }
    }

    /// <summary>
    /// The cookies and local storage of the given hosts; local storage is read from every open page
    /// first, and kept from earlier reads for origins no tab has open.
    /// </summary>
    private async Task<BrowserStateSnapshot> CaptureStateAsync(IReadOnlyList<string> hosts)
    {
        foreach (var tab in _tabs.ToList())
        {
            try
            {
                var page = await RunJsonAsync(tab.View.CoreWebView2, "[location.origin, Object.fromEntries(Object.entries(localStorage))]");
                if (WebUri(page[0].GetString() ?? string.Empty) is { } uri && InHosts(uri.Host, _launch.BrowserPolicy.StateHosts))
                {
                    _localStorage[Origin(uri)] = page[1].Deserialize<Dictionary<string, string>>() ?? [];
                }
            }
            catch (Exception exception)
            {
                ClientLog.Error("Local storage read failed", exception);
            }
        }
        var state = new BrowserStateSnapshot();
        foreach (var (origin, items) in _localStorage.Where(pair => InHosts(new Uri(pair.Key).Host, hosts)))
        {
            state.LocalStorage[origin] = items;
        }
        foreach (var cookie in await _tabs[0].View.CoreWebView2.CookieManager.GetCookiesAsync(null))
        {
            if (InHosts(cookie.Domain, hosts))
            {
                state.Cookies.Add(new BrowserCookie
                {
                    Name = cookie.Name,
                    Value = cookie.Value,
                    Domain = cookie.Domain,
                    Path = cookie.Path,
                    Expires = cookie.IsSession ? null : new DateTimeOffset(cookie.Expires.ToUniversalTime()),
                    Secure = cookie.IsSecure,
                    HttpOnly = cookie.IsHttpOnly,
                    SameSite = cookie.SameSite.ToString()
                });
            }
        }
        return state;
    }

    /// <summary>
    /// Saves the state hosts' state against the last revision seen; a 409 means another save came
    /// first, so the revision is reloaded and the save retried once. The gate makes the save at
    /// close wait for a timer save still running.
    /// </summary>
    private async Task SaveStateAsync()
    {
        await _saveGate.WaitAsync();
        try
        {
            if (_stateRevision is not { } revision || _tabs.Count == 0)
            {
                return;
            }
            var state = await CaptureStateAsync(_launch.BrowserPolicy.StateHosts);
            try
            {
                _stateRevision = (await _client.SaveBrowserStateAsync(SessionId, revision, state)).Revision;
            }
            catch (TelsaVexApiException exception) when (exception.StatusCode == HttpStatusCode.Conflict)
            {
                revision = (await _client.GetBrowserStateAsync(SessionId)).Revision;
                _stateRevision = revision;
                _stateRevision = (await _client.SaveBrowserStateAsync(SessionId, revision, state)).Revision;
            }
        }
        catch (Exception exception)
        {
            ClientLog.Error("Browser state save failed", exception);
        }
        finally
        {
            _saveGate.Release();
        }
    }

    /// <summary>
    /// Runs a script in the page through DevTools Runtime.evaluate, awaiting a returned promise, and
    /// gives back its JSON value (null for undefined); a script error is refused with 400 and its
    /// message.
    /// </summary>
    private static async Task<JsonElement> RunJsonAsync(CoreWebView2 core, string script)
    {
        var answer = await CdpAsync(core, "Runtime.evaluate", new { expression = script, awaitPromise = true, returnByValue = true });
        if (answer.TryGetProperty("exceptionDetails", out var error))
        {
            var message = error.TryGetProperty("exception", out var thrown) && thrown.TryGetProperty("description", out var text) ? text.GetString() : null;
            throw new AgentBridgeException(400, "script_error", $"页面脚本出错：{message ?? error.GetProperty("text").GetString()}");
        }
        return answer.GetProperty("result").TryGetProperty("value", out var value) ? value : JsonSerializer.SerializeToElement<object?>(null);
    }

    private static async Task<JsonElement> CdpAsync(CoreWebView2 core, string method, object parameters)
    {
        using var document = JsonDocument.Parse(await core.CallDevToolsProtocolMethodAsync(method, JsonSerializer.Serialize(parameters)));
        return document.RootElement.Clone();
    }

    private static Uri? WebUri(string url)
    {
        return Uri.TryCreate(url, UriKind.Absolute, out var uri) && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps) ? uri : null;
    }

    private static string Origin(Uri uri) => uri.GetLeftPart(UriPartial.Authority);

    /// <summary>
    /// A cookie domain or page host belongs to the hosts when it is one of them, a subdomain of one,
    /// or a parent domain whose cookies one of them receives.
    /// </summary>
    private static bool InHosts(string domain, IEnumerable<string> hosts)
    {
        domain = domain.TrimStart('.');
        return hosts.Select(host => host.TrimStart('*', '.')).Any(host => host.Length > 0 && (
            domain.Equals(host, StringComparison.OrdinalIgnoreCase)
            || domain.EndsWith("." + host, StringComparison.OrdinalIgnoreCase)
            || host.EndsWith("." + domain, StringComparison.OrdinalIgnoreCase)));
    }

    /// <summary>
    /// The first Closing is cancelled and the session torn down: state saved, reporter disposed,
    /// session closed with its reason, proxy disposed, browser and profile folder removed. Then the
    /// window closes for real, so Closed comes after all of it.
    /// </summary>
    private async void StoreWindow_Closing(object? sender, CancelEventArgs e)
    {
        if (_closeReady)
        {
            return;
        }
        e.Cancel = true;
        if (_closing)
        {
            return;
        }
        _closing = true;
        _events.Append("session_closing", new { reason = _closeReason });
        IsEnabled = false;
        StatusText.Text = "正在保存浏览器状态并关闭会话…";
        _lifetime.Cancel();
        _stateTimer.Stop();
        await _startup;
        await SaveStateAsync();
        await TryAsync("Navigation reporter dispose failed", () => _reporter.DisposeAsync().AsTask());
        await TryAsync("Store session close failed", () => _client.CloseSessionAsync(SessionId, _closeReason));
        await TryAsync("Store proxy dispose failed", () => _proxy.DisposeAsync().AsTask());
        foreach (var tab in _tabs)
        {
            tab.View.Dispose();
        }
        _tabs.Clear();
        _active = null;
        await TryAsync("Store profile removal failed", DeleteProfileAsync);
        _closeReady = true;
        Close();
    }

    private async Task DeleteProfileAsync()
    {
        // The browser processes let go of the profile shortly after the last WebView2 is disposed.
        for (var attempt = 1; Directory.Exists(_profileFolder); attempt++)
        {
            try
            {
                Directory.Delete(_profileFolder, recursive: true);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException && attempt < 20)
            {
                await Task.Delay(250);
            }
        }
    }

    private static async Task TryAsync(string failure, Func<Task> action)
    {
        try
        {
            await action();
        }
        catch (Exception exception)
        {
            ClientLog.Error(failure, exception);
        }
    }

    private void MinimizeButton_Click(object sender, RoutedEventArgs e)
    {
        WindowState = WindowState.Minimized;
    }

    private void MaximizeButton_Click(object sender, RoutedEventArgs e)
    {
        WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }

    private void Window_StateChanged(object? sender, EventArgs e)
    {
        MaximizeWindowButton.Content = WindowState == WindowState.Maximized ? "\uE923" : "\uE922";
    }

    private sealed class BrowserTab(string id)
    {
        public string Id { get; } = id;

        public WebView2 View { get; } = new();

        public TextBlock Label { get; } = new() { MaxWidth = 180, TextTrimming = TextTrimming.CharacterEllipsis, Text = "新标签页" };

        public Button Select { get; } = new() { Padding = new Thickness(10, 4, 8, 4) };

        public StackPanel Header { get; } = new() { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 6, 0) };

        /// <summary>
        /// Origin → id of the local storage restore script added to this tab.
        /// </summary>
        public Dictionary<string, string> StorageScripts { get; } = new(StringComparer.Ordinal);

        public string Url => View.CoreWebView2?.Source ?? string.Empty;

        public string Title => View.CoreWebView2?.DocumentTitle ?? string.Empty;
    }
}

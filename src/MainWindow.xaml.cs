/*
 * Runs the main window of a WPF client that connects to the TelsaVex service with an API key,
 * lists the store accounts and nodes assigned to this device, and opens each account in its own
 * StoreWindow behind a ProxyProcess. The constructor loads settings from SecureSettingsStore and
 * starts a local AgentBridgeServer. ConnectAsync then authenticates a new TelsaVexApiClient, saves
 * the key and fills the account and node collections, which a filtered collection view displays.
 * Bridge handlers use the same launch path and the per-session StoreWindow operations, and they
 * reach the UI thread through RunOnUiAsync. The flags _busy, _launchingAccounts and
 * _openAccountWindows together decide when connect, refresh, reset and launch may run. Closing
 * hides the window to the tray unless exit was requested; on exit, every store window and every
 * in-flight launch is awaited before the window really closes.
 */
using EzBrowser.Core;
using TelsaVex.Client.Models;
using TelsaVex.Client.Services;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using WinForms = System.Windows.Forms;
using MessageBox = System.Windows.MessageBox;

namespace TelsaVex.Client;

public partial class MainWindow : Window
{
    /// <summary>
    /// Reads and writes ClientSettings; the API key and the local SOCKS5 password are read through
    /// separate calls and are not taken straight from the settings object.
    /// </summary>
    private readonly SecureSettingsStore _settingsStore = new();
    /// <summary>
    /// Source list for the filtered _accountsView; RefreshAssignmentsAsync and device reset clear
    /// and refill it.
    /// </summary>
    private readonly ObservableCollection<StoreAccountAssignment> _accounts = [];
    private readonly ObservableCollection<NodeAssignment> _nodes = [];
    /// <summary>
    /// Holds at most one store window per account id. A window's Closed handler removes its entry,
    /// and FindSessionWindow searches the values by session id.
    /// </summary>
    private readonly Dictionary<uint, StoreWindow> _openAccountWindows = [];
    /// <summary>
    /// Launches that have not finished yet, keyed by account id. A second launch of the same id is
    /// refused, SetBusy keeps _busy true while this holds any entry, and shutdown awaits each
    /// completion task.
    /// </summary>
    private readonly Dictionary<uint, TaskCompletionSource> _launchingAccounts = [];
    /// <summary>
    /// Cancelled when exit begins so that running launches stop at their next checkpoint; disposed
    /// during the final close.
    /// </summary>
    private readonly CancellationTokenSource _launchShutdown = new();
    private ICollectionView? _accountsView;
    /// <summary>
    /// Holds one of "all", "ready" or "blocked", taken from the Tag of the filter button that was
    /// clicked.
    /// </summary>
    private string _accountFilter = "all";
    /// <summary>
    /// Toggled by the settings button and by Ctrl+comma; forced to match the layout mode whenever
    /// the window width crosses the compact threshold.
    /// </summary>
    private bool _settingsOpen = true;
    private bool _compactLayout;
    private ClientSettings _settings;
    private TelsaVexApiClient? _apiClient;
    private AgentBridgeServer? _agentBridge;
    /// <summary>
    /// Set when the server reports a newer version and cleared when it does not, or on device
    /// reset.
    /// </summary>
    private ClientUpdateInfo? _pendingUpdate;
    /// <summary>
    /// Stops update checks from overlapping; this flag is separate from _busy, so a check can run
    /// alongside a refresh.
    /// </summary>
    private bool _updateCheckBusy;
    private bool _busy;
    /// <summary>
    /// Tells a real exit apart from closing to the tray; once set, tray clicks no longer restore
    /// the window.
    /// </summary>
    private bool _exitRequested;
    /// <summary>
    /// Set once exit cleanup starts; from then on, new launches are refused and status text is no
    /// longer updated.
    /// </summary>
    private bool _shuttingDown;
    /// <summary>
    /// Lets the final Close() pass through MainWindow_Closing without being cancelled again.
    /// </summary>
    private bool _shutdownReady;
    private WinForms.NotifyIcon? _trayIcon;
    private WinForms.ContextMenuStrip? _trayMenu;

    /// <summary>
    /// Controls must exist before the stored settings and secrets are pushed into them, so
    /// InitializeComponent runs first. No connection is made here; the Loaded handler does that
    /// when a key is stored.
    /// </summary>
    public MainWindow()
    {
        InitializeComponent();
        _settings = _settingsStore.Load();
        ApiKeyPasswordBox.Password = _settingsStore.ReadApiKey(_settings);
        DeviceIdText.Text = _settings.DeviceId;
        LocalSocks5EnabledCheckBox.IsChecked = _settings.LocalSocks5Enabled;
        LocalSocks5HostTextBox.Text = _settings.LocalSocks5Host;
        LocalSocks5PortTextBox.Text = _settings.LocalSocks5Port.ToString();
        LocalSocks5UsernameTextBox.Text = _settings.LocalSocks5Username;
        // The password is copied into _settings so that a launch made before any connect still
        // passes the stored password to the proxy.
        _settings.LocalSocks5Password = _settingsStore.ReadLocalSocks5Password(_settings);
        LocalSocks5PasswordBox.Password = _settings.LocalSocks5Password;
        _accountsView = CollectionViewSource.GetDefaultView(_accounts);
        // The filter is set on the default view, so AccountsList.Items holds only matching
        // accounts; UpdateAccountSummary counts from that.
        _accountsView.Filter = FilterAccount;
        AccountsList.ItemsSource = _accountsView;
        NodesGrid.ItemsSource = _nodes;
        UpdateAccountSummary();
        UpdateFilterButtons();
        InitializeTrayIcon();
        // The bridge starts before any connection exists. Until connect succeeds, the manifest
        // reports authenticated as false and launch requests fail with "not connected".
        StartAgentBridge();
        Loaded += MainWindow_Loaded;
        Closing += MainWindow_Closing;
    }

    private async void MainWindow_Loaded(object sender, RoutedEventArgs e)
    {
        // Auto-connects only when a key was stored. showErrors is false, so a failure at startup
        // shows only in the status text and never as a dialog.
        if (!string.IsNullOrWhiteSpace(ApiKeyPasswordBox.Password))
        {
            await ConnectAsync(showErrors: false);
        }
    }

    private async void ConnectButton_Click(object sender, RoutedEventArgs e)
    {
        await ConnectAsync(showErrors: true);
    }

    /// <summary>
    /// Refused while another operation is busy and during shutdown. On failure, no client is kept
    /// and refresh and update are disabled. Whether an error dialog appears depends on showErrors.
    /// </summary>
    private async Task ConnectAsync(bool showErrors)
    {
        if (_busy || _shuttingDown)
        {
            return;
        }
        // Open or launching store windows hold the current API client, which this method disposes
        // and replaces, so switching authorisation is refused until they are closed.
        if (_openAccountWindows.Count > 0 || _launchingAccounts.Count > 0)
        {
            MessageBox.Show("请先关闭所有店铺窗口，再切换客户端授权。", "店铺正在运行", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        SetBusy(true, "正在连接 TelsaVex...");
        try
        {
            var apiKey = ApiKeyPasswordBox.Password.Trim();
            if (string.IsNullOrWhiteSpace(apiKey))
            {
                throw new ArgumentException("请输入客户端 API Key。");
            }

            // The old client is disposed before the new one is made; the check above guarantees
            // that no store window still uses it.
            _apiClient?.Dispose();
            _apiClient = new TelsaVexApiClient(apiKey, _settings.DeviceId);
            // Saves the SOCKS5 fields even when authentication later fails, so proxy edits are
            // kept either way.
            SaveLocalSocks5Settings();
            await _apiClient.AuthenticateAsync();
            // The key is passed to Save only after AuthenticateAsync returns, so a key the server
            // rejects is never written.
            _settingsStore.Save(_settings, apiKey);
            await RefreshAssignmentsAsync();
            ConnectionStatus.Text = "已连接";
            ConnectionStatus.Foreground = new SolidColorBrush(Color.FromRgb(52, 211, 153));
            RefreshButton.IsEnabled = true;
            CheckUpdateButton.IsEnabled = true;
            OperationStatus.Text = $"同步完成：{_accounts.Count} 个店铺账号，{_nodes.Count} 个节点";
            // Runs without being awaited and in non-interactive mode, so an update-check failure
            // is only logged and never delays the connect.
            _ = CheckForUpdatesAsync(interactive: false);
        }
        catch (Exception exception)
        {
            // On any failure, including a failed refresh after authentication succeeded, the
            // client is discarded; a half-connected client is never left in place.
            _apiClient?.Dispose();
            _apiClient = null;
            ConnectionStatus.Text = "连接失败";
            ConnectionStatus.Foreground = new SolidColorBrush(Color.FromRgb(251, 113, 133));
            OperationStatus.Text = exception.Message;
            RefreshButton.IsEnabled = false;
            CheckUpdateButton.IsEnabled = false;
            if (showErrors)
            {
                MessageBox.Show(exception.Message, "连接失败", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }
        finally
        {
            SetBusy(false);
        }
    }

    private void SaveLocalSocks5Settings()
    {
        _settings.LocalSocks5Enabled = LocalSocks5EnabledCheckBox.IsChecked == true;
        _settings.LocalSocks5Host = LocalSocks5HostTextBox.Text.Trim();
        _settings.LocalSocks5Username = LocalSocks5UsernameTextBox.Text.Trim();
        _settings.LocalSocks5Password = LocalSocks5PasswordBox.Password;
        // Port text that is not an integer, such as "abc" or an empty box, falls back to 7890.
        if (!int.TryParse(LocalSocks5PortTextBox.Text.Trim(), out var port))
        {
            port = 7890;
        }
        _settings.LocalSocks5Port = port;
        // An empty API key keeps the stored one.
        _settingsStore.Save(_settings, string.Empty);
    }

    /// <summary>
    /// Unlike connect, a failed refresh keeps the current client and the previous lists; only the
    /// error is shown.
    /// </summary>
    private async void RefreshButton_Click(object sender, RoutedEventArgs e)
    {
        if (_apiClient is null || _busy)
        {
            return;
        }
        SetBusy(true, "正在刷新店铺和节点...");
        try
        {
            await RefreshAssignmentsAsync();
            OperationStatus.Text = $"同步完成：{_accounts.Count} 个店铺账号，{_nodes.Count} 个节点";
        }
        catch (Exception exception)
        {
            OperationStatus.Text = exception.Message;
            MessageBox.Show(exception.Message, "刷新失败", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally
        {
            SetBusy(false);
        }
    }

    private async void CheckUpdateButton_Click(object sender, RoutedEventArgs e)
    {
        await CheckForUpdatesAsync(interactive: true);
    }

    /// <summary>
    /// Captures the client before awaiting, because a connect or a reset can replace _apiClient in
    /// the meantime. When that happens, the result and any error are dropped without a message. A
    /// newer version changes the button text, and in interactive mode the user is asked whether to
    /// install.
    /// </summary>
    private async Task CheckForUpdatesAsync(bool interactive)
    {
        if (_apiClient is null || _updateCheckBusy)
        {
            return;
        }
        _updateCheckBusy = true;
        var client = _apiClient;
        try
        {
            var update = await client.GetUpdateAsync();
            // The client was replaced while the request ran, so the answer belongs to a connection
            // that no longer exists.
            if (client != _apiClient)
            {
                return;
            }
            // Example: "1.2.10" against "1.2.9" counts as newer, because Version compares numbers
            // and not text. If either side does not parse, such as "unknown", no update is
            // reported.
            if (!IsNewerVersion(update.LatestVersion, ClientVersion))
            {
                _pendingUpdate = null;
                CheckUpdateButton.Content = "检查客户端更新";
                if (interactive)
                {
                    MessageBox.Show($"当前已是最新版本（{ClientVersion}）。", "客户端更新", MessageBoxButton.OK, MessageBoxImage.Information);
                }
                return;
            }

            _pendingUpdate = update;
            CheckUpdateButton.Content = $"下载并安装 v{update.LatestVersion}";
            OperationStatus.Text = $"发现客户端新版本 {update.LatestVersion}（当前 {ClientVersion}）";
            if (interactive && MessageBox.Show($"发现 TelsaVex 店铺工作舱新版本 {update.LatestVersion}，现在下载并安装吗？", "客户端更新", MessageBoxButton.YesNo, MessageBoxImage.Information) == MessageBoxResult.Yes)
            {
                await DownloadAndInstallUpdateAsync(update);
            }
        }
        catch (Exception exception)
        {
            if (client != _apiClient)
            {
                return;
            }
            ClientLog.Error("Client update check failed", exception);
            if (interactive)
            {
                MessageBox.Show(exception.Message, "检查客户端更新失败", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }
        finally
        {
            _updateCheckBusy = false;
        }
    }

    /// <summary>
    /// Holding _busy blocks connect, refresh and reset during the download, and progress messages
    /// go to the status line. A download exception propagates to CheckForUpdatesAsync, which logs
    /// it and shows it. The app exits only after the installer has really started.
    /// </summary>
    private async Task DownloadAndInstallUpdateAsync(ClientUpdateInfo update)
    {
        if (_apiClient is null)
        {
            return;
        }
        SetBusy(true, $"正在下载客户端 v{update.LatestVersion}...");
        try
        {
            var installerPath = await _apiClient.DownloadUpdateAsync(update, new Progress<string>(message => OperationStatus.Text = message));
            OperationStatus.Text = "正在启动安装程序...";
            var launched = await TryStartInstallerAsync(installerPath);
            if (!launched)
            {
                return;
            }
            OperationStatus.Text = "安装程序已启动，客户端即将退出。";
            RequestExit();
        }
        finally
        {
            SetBusy(false);
        }
    }

    /// <summary>
    /// The installer is started through the shell. The method then waits up to 15 seconds on a
    /// worker thread for the installer to become idle. An installer that exits early with a
    /// non-zero code counts as a failure; one that is still running, or that exited with 0, counts
    /// as launched.
    /// </summary>
    private async Task<bool> TryStartInstallerAsync(string installerPath)
    {
        try
        {
            var startInfo = new System.Diagnostics.ProcessStartInfo(installerPath) { UseShellExecute = true };
            using var process = System.Diagnostics.Process.Start(startInfo) ?? throw new InvalidOperationException("系统没有启动安装程序。");
            await Task.Run(() =>
            {
                // WaitForInputIdle throws InvalidOperationException when the process has no
                // message loop or has already exited; both cases go on to the exit-code check.
                try { process.WaitForInputIdle(15_000); }
                catch (InvalidOperationException) { }
            });
            if (process.HasExited && process.ExitCode != 0)
            {
                throw new InvalidOperationException($"安装程序以代码 {process.ExitCode} 退出。");
            }
            return true;
        }
        catch (Exception exception)
        {
            ClientLog.Error("Client installer launch failed", exception);
            // The downloaded package is kept, and its path is shown so the user can run it by
            // hand.
            OperationStatus.Text = $"安装程序启动失败，安装包已保存：{installerPath}";
            MessageBox.Show($"{exception.Message}\n\n安装包已下载并通过校验，请手动运行：\n{installerPath}", "客户端更新", MessageBoxButton.OK, MessageBoxImage.Warning);
            return false;
        }
    }

    private static bool IsNewerVersion(string candidate, string current)
    {
        return Version.TryParse(candidate, out var candidateVersion)
            && Version.TryParse(current, out var currentVersion)
            && candidateVersion > currentVersion;
    }

    /// <summary>
    /// Both collections are cleared only after the fetch has returned, so a failed request leaves
    /// the old lists visible. The view and summary are refreshed afterwards so counts match the new
    /// data.
    /// </summary>
    private async Task RefreshAssignmentsAsync()
    {
        var response = await (_apiClient ?? throw new InvalidOperationException("客户端尚未连接。")).GetAssignmentsAsync();
        _accounts.Clear();
        foreach (var account in response.Accounts)
        {
            _accounts.Add(account);
        }
        _nodes.Clear();
        foreach (var node in response.Nodes)
        {
            _nodes.Add(node);
        }
        _accountsView?.Refresh();
        UpdateAccountSummary();
    }

    /// <summary>
    /// Applies the status filter first, then a case-insensitive substring search over six fields.
    /// Example: with filter "ready" and the query "us", a launchable account whose Region is "US"
    /// is shown, and a blocked one is not. An empty query matches every account that passed the
    /// status filter.
    /// </summary>
    private bool FilterAccount(object candidate)
    {
        if (candidate is not StoreAccountAssignment account) return false;
        if (_accountFilter == "ready" && !account.Launchable) return false;
        if (_accountFilter == "blocked" && account.Launchable) return false;
        var query = AccountSearchBox?.Text.Trim();
        if (string.IsNullOrEmpty(query)) return true;
        return new[] { account.DisplayName, account.PlatformLabel, account.Region, account.ExternalStoreId, account.LoginAccountDisplay, account.Node.Ip }
            .Any(value => value.Contains(query, StringComparison.OrdinalIgnoreCase));
    }

    private void AccountSearchBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        _accountsView?.Refresh();
        UpdateAccountSummary();
    }

    private void AccountFilterButton_Click(object sender, RoutedEventArgs e)
    {
        // Only a Button whose Tag is a string changes the filter; the view, buttons and summary
        // refresh in every case.
        if (sender is Button { Tag: string filter }) _accountFilter = filter;
        _accountsView?.Refresh();
        UpdateFilterButtons();
        UpdateAccountSummary();
    }

    private void UpdateFilterButtons()
    {
        // Gives the active filter's button the primary brush for both background and border; the
        // other two get the raised background and the plain border.
        foreach (var (button, value) in new[] { (FilterAllButton, "all"), (FilterReadyButton, "ready"), (FilterBlockedButton, "blocked") })
        {
            button.Background = _accountFilter == value ? (Brush)FindResource("PrimaryBrush") : (Brush)FindResource("RaisedBrush");
            button.BorderBrush = _accountFilter == value ? (Brush)FindResource("PrimaryBrush") : (Brush)FindResource("BorderBrush");
        }
    }

    /// <summary>
    /// The visible count comes from the filtered items, while the total and ready counts come from
    /// the full list. The empty-state text has three cases: no accounts and not connected,
    /// connected but none assigned, or accounts that the filter hides.
    /// </summary>
    private void UpdateAccountSummary()
    {
        // Returns when the list control is not available yet, so calls made during construction or
        // layout do nothing.
        if (AccountsList is null) return;
        var visibleCount = AccountsList.Items.Count;
        var readyCount = _accounts.Count(account => account.Launchable);
        AccountCountText.Text = $"{_accounts.Count} 个账号";
        AccountListSummary.Text = $"显示 {visibleCount} 个账号 · {readyCount} 个可启动";
        EmptyAccounts.Visibility = visibleCount == 0 ? Visibility.Visible : Visibility.Collapsed;
        EmptyAccountTitle.Text = _accounts.Count == 0 ? "暂无店铺账号" : "没有匹配的账号";
        EmptyAccountMessage.Text = _accounts.Count == 0 ? (_apiClient is null ? "连接并同步后，账号会显示在这里。" : "当前授权下暂无账号，请在 Web 工作舱分配。") : "试试其他搜索词或筛选条件。";
    }

    private void ToggleSettingsButton_Click(object sender, RoutedEventArgs e)
    {
        _settingsOpen = !_settingsOpen;
        UpdateSettingsLayout();
    }

    private void MainWindow_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        // Crossing 1000 pixels switches mode: narrowing closes the settings panel and widening
        // opens it. Resizes within one mode keep whatever the user last toggled.
        var compact = ActualWidth < 1000;
        if (compact != _compactLayout)
        {
            _compactLayout = compact;
            _settingsOpen = !compact;
        }
        UpdateSettingsLayout();
    }

    private void UpdateSettingsLayout()
    {
        if (SettingsPanel is null || SettingsColumn is null || ToggleSettingsButton is null) return;
        SettingsPanel.Visibility = _settingsOpen ? Visibility.Visible : Visibility.Collapsed;
        // The column is 240 wide in compact mode, 286 otherwise, and 0 when the panel is closed.
        SettingsColumn.Width = new GridLength(_settingsOpen ? (_compactLayout ? 240 : 286) : 0);
        ToggleSettingsButton.Content = _settingsOpen ? "收起设置" : "连接设置";
    }

    private void MainWindow_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // The modifiers must be exactly Control, so Ctrl+Shift+F and similar combinations are
        // ignored.
        if (Keyboard.Modifiers != ModifierKeys.Control) return;
        if (e.Key == Key.F)
        {
            AccountSearchBox.Focus();
            AccountSearchBox.SelectAll();
            e.Handled = true;
        }
        else if (e.Key == Key.R && RefreshButton.IsEnabled)
        {
            // Raises the refresh button's Click event instead of calling refresh directly, so the
            // same busy and connection guards apply; this happens only when the button is enabled.
            RefreshButton.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            e.Handled = true;
        }
        else if (e.Key == Key.OemComma)
        {
            _settingsOpen = !_settingsOpen;
            UpdateSettingsLayout();
            e.Handled = true;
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
        // Goes through MainWindow_Closing, which hides the window to the tray instead of exiting
        // unless RequestExit set the exit flag.
        Close();
    }

    private void ExitButton_Click(object sender, RoutedEventArgs e)
    {
        RequestExit();
    }

    /// <summary>
    /// The tray icon comes from a pack resource and is cloned, so the tray keeps its own copy after
    /// the stream and the original icon are disposed. Menu and click actions are posted to the WPF
    /// dispatcher with BeginInvoke. If any step fails, _trayIcon ends up null and closing the
    /// window minimises it instead of hiding it.
    /// </summary>
    private void InitializeTrayIcon()
    {
        try
        {
            using var iconStream = Application.GetResourceStream(new Uri("pack://application:,,,/Assets/TelsaVex.ico"))!.Stream;
            using var icon = new System.Drawing.Icon(iconStream);
            var trayIcon = (System.Drawing.Icon)icon.Clone();

            _trayMenu = new WinForms.ContextMenuStrip();
            _trayMenu.Items.Add("打开工作舱", null, (_, _) => Dispatcher.BeginInvoke(RestoreWorkbench));
            _trayMenu.Items.Add(new WinForms.ToolStripSeparator());
            _trayMenu.Items.Add("退出 TelsaVex", null, (_, _) => Dispatcher.BeginInvoke(RequestExit));

            _trayIcon = new WinForms.NotifyIcon
            {
                Icon = trayIcon,
                Text = "TelsaVex 店铺工作舱",
                ContextMenuStrip = _trayMenu,
                Visible = true
            };
            _trayIcon.MouseClick += (_, args) =>
            {
                if (args.Button == WinForms.MouseButtons.Left)
                {
                    Dispatcher.BeginInvoke(RestoreWorkbench);
                }
            };
            _trayIcon.DoubleClick += (_, _) => Dispatcher.BeginInvoke(RestoreWorkbench);
        }
        catch (Exception exception)
        {
            ClientLog.Error("Tray icon initialization failed", exception);
            DisposeTrayIcon();
        }
    }

    private void RestoreWorkbench()
    {
        // Once exit has started, tray clicks must not show the window again.
        if (_exitRequested) return;
        Show();
        if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
        Activate();
    }

    /// <summary>
    /// Can be called any number of times; the flag must be set before Close so that
    /// MainWindow_Closing treats this as a real exit.
    /// </summary>
    private void RequestExit()
    {
        if (_exitRequested) return;
        _exitRequested = true;
        Close();
    }

    private void DisposeTrayIcon()
    {
        // The cloned icon is taken before the NotifyIcon is disposed, so it can be disposed
        // separately at the end.
        var icon = _trayIcon?.Icon;
        _trayIcon?.Dispose();
        _trayIcon = null;
        _trayMenu?.Dispose();
        _trayMenu = null;
        icon?.Dispose();
    }

    private void Window_StateChanged(object? sender, EventArgs e)
    {
        if (MaximizeWindowButton is not null)
        {
            MaximizeWindowButton.Content = WindowState == WindowState.Maximized ? "\uE923" : "\uE922";
        }
    }

    /// <summary>
    /// The account comes from the button's Tag. LaunchAccountAsync has already shown and logged the
    /// error when it rethrows, so this catch only logs again and keeps the exception inside the
    /// async void handler.
    /// </summary>
    private async void OpenStoreButton_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: StoreAccountAssignment account })
        {
            return;
        }
        try
        {
            await LaunchAccountAsync(account, showErrors: true);
        }
        catch (Exception exception)
        {
            ClientLog.Error("Store launch event failed", exception);
        }
    }

    /// <summary>
    /// Steps in order: refuse during shutdown, require a client, reuse an open window, check busy,
    /// register the launch, ask the server for a session, start the proxy, then create and show the
    /// window. A failure releases whatever was already acquired and rethrows. The finally block
    /// always removes the in-flight entry and signals waiters.
    /// </summary>
    private async Task<StoreWindow> LaunchAccountAsync(
        StoreAccountAssignment account,
        bool showErrors,
        bool allowAgentLogin = true,
        bool requireVerifiedEgress = false,
        IReadOnlyList<string>? allowedScriptSha256 = null)
    {
        if (_shuttingDown)
        {
            throw new InvalidOperationException("客户端正在退出，无法启动店铺。");
        }
        var client = _apiClient ?? throw new InvalidOperationException("客户端尚未连接。");
        // An already open window is activated and returned, so a second click does not start a
        // second session.
        if (_openAccountWindows.TryGetValue(account.Id, out var existing))
        {
            existing.Activate();
            return existing;
        }
        // Busy with no launch in flight means a connect, refresh or update download holds the API
        // client; connect may still be authenticating it, or dispose it if it fails.
        if (_busy && _launchingAccounts.Count == 0)
        {
            throw new InvalidOperationException("客户端正忙，请稍候再启动店铺。");
        }
        // Continuations run asynchronously, so a shutdown awaiting this task does not run inline
        // inside the finally block below.
        var completed = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        // Launches of different accounts can overlap, because the busy check above allows them
        // when others are in flight; launches of the same account cannot.
        if (!_launchingAccounts.TryAdd(account.Id, completed))
        {
            throw new InvalidOperationException("该店铺账号正在启动，请稍候。");
        }
        LaunchResponse? launch = null;
        ProxyProcess? proxy = null;
        SetBusy(true, $"正在启动 {account.DisplayName}...");
        try
        {
            try
            {
                launch = await client.LaunchStoreAccountAsync(account.Id);
                // Exit may have started while the request ran; stopping here makes the catch close
                // the session the server just opened.
                _launchShutdown.Token.ThrowIfCancellationRequested();
                if (allowedScriptSha256 is not null)
                {
                    // The script hashes are normalised before the window gets them. Blank entries
                    // are dropped, the rest are trimmed and lowercased, duplicates are removed,
                    // and at most 500 are kept. Example: [" ABC", "abc", "", "Def"] becomes
                    // ["abc", "def"].
                    launch.AllowedScriptSha256 = allowedScriptSha256
                        .Where(value => !string.IsNullOrWhiteSpace(value))
                        .Select(value => value.Trim().ToLowerInvariant())
                        .Distinct(StringComparer.Ordinal)
                        .Take(500)
                        .ToList();
                }
                proxy = await ProxyProcess.StartAsync(launch.Proxy, launch.SessionId, new LocalSocks5ProxySettings
                {
                    Enabled = _settings.LocalSocks5Enabled,
                    Host = _settings.LocalSocks5Host,
                    Port = _settings.LocalSocks5Port,
                    Username = _settings.LocalSocks5Username,
                    Password = _settings.LocalSocks5Password
                }, new Progress<string>(message =>
                {
                    // Proxy progress may arrive after exit has begun, and from then on the status
                    // line is left alone.
                    if (!_shuttingDown) OperationStatus.Text = message;
                }), _launchShutdown.Token);
                _launchShutdown.Token.ThrowIfCancellationRequested();
                var window = new StoreWindow(client, launch, proxy, allowAgentLogin, requireVerifiedEgress);
                // The window is registered before Show, so bridge calls made right after the
                // launch can find it by session id.
                _openAccountWindows[account.Id] = window;
                window.Closed += async (_, _) =>
                {
                    // On close, the account's slot is freed and the assignments are fetched again
                    // so that the account's launchable state is current. During shutdown nothing
                    // is fetched, and refresh errors are ignored.
                    _openAccountWindows.Remove(account.Id);
                    if (_shuttingDown) return;
                    try
                    {
                        await RefreshAssignmentsAsync();
                    }
                    catch
                    {
                    }
                };
                window.Show();
                OperationStatus.Text = $"{account.DisplayName} 已通过节点 {account.Node.Ip} 启动";
                // The window now owns the session and the proxy; clearing these locals keeps the
                // failure path from tearing them down.
                launch = null;
                proxy = null;
                return window;
            }
            catch (Exception exception)
            {
                ClientLog.Error("Store launch failed", exception);
                if (proxy is not null)
                {
                    try
                    {
                        await proxy.DisposeAsync();
                    }
                    catch (Exception cleanupException)
                    {
                        ClientLog.Error("Failed launch proxy cleanup", cleanupException);
                    }
                }
                if (launch is not null)
                {
                    try
                    {
                        // A failed launch still opened a server session, so it is closed with a
                        // reason that tells an exit-time cancel apart from a real failure.
                        await client.CloseSessionAsync(
                            launch.SessionId,
                            _shuttingDown ? "client_exit" : "launch_failed");
                    }
                    catch
                    {
                    }
                }
                if (!_shuttingDown)
                {
                    OperationStatus.Text = exception.Message;
                }
                if (showErrors && !_shuttingDown)
                {
                    MessageBox.Show(exception.Message, "店铺启动失败", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
                // Rethrows so that bridge callers get the error as their response.
                throw;
            }
        }
        finally
        {
            _launchingAccounts.Remove(account.Id);
            // SetBusy ORs in the remaining in-flight launches, so _busy stays true while other
            // accounts are still starting.
            SetBusy(false);
            completed.TrySetResult();
        }
    }

    /// <summary>
    /// Loads the stored credentials, with 18765 offered as the default port, and tries up to 12
    /// consecutive ports starting from the stored one, never going past 65535. An
    /// HttpListenerException means the port is taken, so the next one is tried; any other error
    /// stops the attempt. Example: with 18765 and 18766 taken, the bridge binds 18767, and that
    /// port is saved with the token.
    /// </summary>
    private void StartAgentBridge()
    {
        const int preferredPort = 18765;
        var credentials = AgentBridgeCredentialStore.LoadOrCreate(preferredPort);
        for (var offset = 0; offset < 12; offset++)
        {
            var port = credentials.Port + offset;
            if (port > 65535)
            {
                break;
            }
            var candidate = new AgentBridgeCredentials
            {
                Port = port,
                Token = credentials.Token,
                UpdatedAt = DateTimeOffset.UtcNow
            };
            try
            {
                // Every handler reaches the UI thread through RunOnUiAsync; session-scoped
                // handlers look up the window by session id, which throws KeyNotFoundException for
                // an unknown or closed session.
                var bridge = new AgentBridgeServer(port, candidate.Token, new AgentBridgeHandlers
                {
                    ManifestAsync = GetBridgeManifestAsync,
                    LaunchAccountAsync = LaunchBridgeAccountAsync,
                    LaunchAccountWithScriptsAsync = LaunchBridgeAccountWithScriptsAsync,
                    SessionsAsync = GetBridgeSessionsAsync,
                    SessionAsync = GetBridgeSessionAsync,
                    EgressAsync = (sessionId, token) => RunOnUiAsync(() => FindSessionWindow(sessionId).VerifyAgentEgressAsync(token)),
                    CloseSessionAsync = CloseBridgeSessionAsync,
                    NavigateAsync = NavigateBridgeSessionAsync,
                    EvaluateAsync = EvaluateBridgeSessionAsync,
                    ClickAsync = ClickBridgeSessionAsync,
                    TypeAsync = TypeBridgeSessionAsync,
                    ScreenshotAsync = ScreenshotBridgeSessionAsync,
                    PageAsync = GetBridgePageAsync,
                    SnapshotAsync = SnapshotBridgeSessionAsync,
                    WaitAsync = WaitBridgeSessionAsync,
                    StorageExportAsync = (id, req, ct) => RunOnUiAsync(() => FindSessionWindow(id).ExportStorageFromAgentAsync(req, ct)),
                    StorageImportAsync = (id, req, ct) => RunOnUiAsync(() => FindSessionWindow(id).ImportStorageFromAgentAsync(req, ct)),
                    UploadAsync = (id, req, ct) => RunOnUiAsync(() => FindSessionWindow(id).UploadFromAgentAsync(req, ct)),
                    SelectAsync = SelectBridgeSessionAsync,
                    ScrollAsync = ScrollBridgeSessionAsync,
                    HandoffAsync = HandoffBridgeSessionAsync,
                    ResumeAsync = ResumeBridgeSessionAsync,
                    InputAsync = InputBridgeSessionAsync,
                    EventsAsync = EventsBridgeSessionAsync,
                    TabsAsync = (sessionId, token) => RunOnUiAsync(() => FindSessionWindow(sessionId).TabsFromAgentAsync(token)),
                    CloseTabAsync = (sessionId, tabId, token) => RunOnUiAsync(() => FindSessionWindow(sessionId).CloseTabFromAgentAsync(tabId, token)),
                    ActivateTabAsync = (sessionId, tabId, token) => RunOnUiAsync(() => FindSessionWindow(sessionId).ActivateTabFromAgentAsync(tabId, token))
                }, ClientLog.Error);
                bridge.Start();
                _agentBridge = bridge;
                // The credentials are saved only after Start succeeds, so the file records the
                // port that was really bound.
                AgentBridgeCredentialStore.Save(candidate);
                AgentBridgeStatusText.Text = $"localhost:{port} · token 文件已生成";
                return;
            }
            catch (HttpListenerException)
            {
                continue;
            }
            catch (Exception exception)
            {
                ClientLog.Error("Agent Bridge startup failed", exception);
                AgentBridgeStatusText.Text = "启动失败，请查看客户端日志";
                return;
            }
        }
        AgentBridgeStatusText.Text = "端口不可用，请查看客户端日志";
    }

    /// <summary>
    /// Builds the manifest on the UI thread because it reads UI-owned collections. runningSessionId
    /// is null for accounts with no open window, authenticated reflects whether a client exists,
    /// and listeningPort is 0 when no bridge is running.
    /// </summary>
    private async Task<object> GetBridgeManifestAsync(CancellationToken cancellationToken)
    {
        return await RunOnUiAsync(() =>
        {
            cancellationToken.ThrowIfCancellationRequested();
            var accounts = _accounts.Select(account =>
            {
                _openAccountWindows.TryGetValue(account.Id, out var window);
                return new
                {
                    id = account.Id,
                    label = account.Name,
                    storeId = account.StoreId,
                    storeName = account.StoreName,
                    platform = account.Platform,
                    region = account.Region,
                    timezone = account.Timezone,
                    externalStoreId = account.ExternalStoreId,
                    loginUsernameMasked = account.LoginUsernameMasked,
                    launchable = account.Launchable,
                    blockedReason = account.BlockedReason,
                    runningSessionId = window?.SessionId,
                    launchUrl = $"/v1/accounts/{account.Id}/launch"
                };
            }).ToArray();
            return Task.FromResult<object>(new
            {
                schemaVersion = "1",
                clientVersion = ClientVersion,
                authenticated = _apiClient is not null,
                bridge = new
                {
                    listeningPort = _agentBridge?.Port ?? 0,
                    credentialPath = AgentBridgeCredentialStore.FilePath
                },
                capabilities = new[]
                {
                    "verified_proxy_egress",
                    "runtime_boundary",
                    "account_selection",
                    "isolated_proxy_per_launch",
                    "isolated_webview2_profile",
                    "navigate",
                    "evaluate",
                    "click",
                    "type",
                    "page_snapshot",
                    "snapshot",
                    "snapshot_v1",
                    "wait",
                    "screenshot",
                    "close",
                    "handoff_v1",
                    "events_v1",
                    "select",
                    "scroll",
                    "evaluate_hash",
                    "tabs_v1",
                    "upload_v1",
                    "storage_state_v1"
                },
                accounts
            });
        });
    }

    /// <summary>
    /// Looks up the synced account and returns the new window's agent state. An account that
    /// already has an open window gets a 409 account_session_exists error whatever its launchable
    /// flag says. An account that is not launchable and has no window gets its blocked reason, or a
    /// generic message when the reason is blank.
    /// </summary>
    private Task<object> LaunchBridgeAccountAsync(
        uint accountId,
        bool allowLogin,
        bool requireVerifiedEgress,
        CancellationToken cancellationToken)
    {
        return RunOnUiAsync(async () =>
        {
            cancellationToken.ThrowIfCancellationRequested();
            var account = _accounts.FirstOrDefault(candidate => candidate.Id == accountId)
                ?? throw new KeyNotFoundException("店铺账号不存在或尚未同步。");
            if (!account.Launchable && !_openAccountWindows.ContainsKey(account.Id))
            {
                throw new InvalidOperationException(string.IsNullOrWhiteSpace(account.BlockedReason)
                    ? "店铺账号当前不可启动。"
                    : account.BlockedReason);
            }
            if (_openAccountWindows.ContainsKey(accountId))
            {
                throw new AgentBridgeException(409, "account_session_exists", "账号已有会话，请先关闭后再为 Agent 启动独立授权会话。");
            }
            var window = await LaunchAccountAsync(
                account,
                showErrors: false,
                allowAgentLogin: allowLogin,
                requireVerifiedEgress: requireVerifiedEgress);
            return await window.GetAgentStateAsync(cancellationToken);
        });
    }

    /// <summary>
    /// Does the same as LaunchBridgeAccountAsync, and also passes the agent's script hash list,
    /// which LaunchAccountAsync normalises.
    /// </summary>
    private Task<object> LaunchBridgeAccountWithScriptsAsync(
        uint accountId,
        bool allowLogin,
        bool requireVerifiedEgress,
        IReadOnlyList<string> scripts,
        CancellationToken cancellationToken)
    {
        return RunOnUiAsync(async () =>
        {
            cancellationToken.ThrowIfCancellationRequested();
            var account = _accounts.FirstOrDefault(candidate => candidate.Id == accountId)
                ?? throw new KeyNotFoundException("店铺账号不存在或尚未同步。");
            if (!account.Launchable && !_openAccountWindows.ContainsKey(account.Id))
            {
                throw new InvalidOperationException(string.IsNullOrWhiteSpace(account.BlockedReason)
                    ? "店铺账号当前不可启动。"
                    : account.BlockedReason);
            }
            if (_openAccountWindows.ContainsKey(accountId))
            {
                throw new AgentBridgeException(409, "account_session_exists", "账号已有会话，请先关闭后再为 Agent 启动独立授权会话。");
            }
            var window = await LaunchAccountAsync(
                account,
                showErrors: false,
                allowAgentLogin: allowLogin,
                requireVerifiedEgress: requireVerifiedEgress,
                allowedScriptSha256: scripts);
            return await window.GetAgentStateAsync(cancellationToken);
        });
    }

    private Task<object> GetBridgeSessionsAsync(CancellationToken cancellationToken)
    {
        return RunOnUiAsync(async () =>
        {
            cancellationToken.ThrowIfCancellationRequested();
            var sessions = new List<object>();
            // The windows are copied to a list first, because a window can close during an await
            // and would then change the dictionary while it is being enumerated.
            foreach (var window in _openAccountWindows.Values.ToList())
            {
                sessions.Add(await window.GetAgentStateAsync(cancellationToken));
            }
            return (object)new { sessions };
        });
    }

    private Task<object> GetBridgeSessionAsync(string sessionId, CancellationToken cancellationToken)
    {
        return RunOnUiAsync(async () => await FindSessionWindow(sessionId).GetAgentStateAsync(cancellationToken));
    }

    private Task<object> CloseBridgeSessionAsync(string sessionId, CancellationToken cancellationToken)
    {
        return RunOnUiAsync(async () =>
        {
            cancellationToken.ThrowIfCancellationRequested();
            var window = FindSessionWindow(sessionId);
            // Returns "closing" right away; the window leaves _openAccountWindows only when its
            // Closed event fires.
            window.RequestClose("agent bridge");
            return await Task.FromResult<object>(new { sessionId, status = "closing" });
        });
    }

    private Task<object> NavigateBridgeSessionAsync(string sessionId, AgentNavigateRequest request, CancellationToken cancellationToken)
    {
        return RunOnUiAsync(async () => await FindSessionWindow(sessionId).NavigateFromAgentAsync(request, cancellationToken));
    }

    private Task<object> EvaluateBridgeSessionAsync(string sessionId, AgentEvaluateRequest request, CancellationToken cancellationToken)
    {
        return RunOnUiAsync(async () => await FindSessionWindow(sessionId).EvaluateFromAgentAsync(request, cancellationToken));
    }

    private Task<object> ClickBridgeSessionAsync(string sessionId, AgentElementRequest request, CancellationToken cancellationToken)
    {
        return RunOnUiAsync(async () => await FindSessionWindow(sessionId).ClickFromAgentAsync(request, cancellationToken));
    }

    private Task<object> TypeBridgeSessionAsync(string sessionId, AgentTypeRequest request, CancellationToken cancellationToken)
    {
        return RunOnUiAsync(async () => await FindSessionWindow(sessionId).TypeFromAgentAsync(request, cancellationToken));
    }

    private Task<AgentScreenshotResponse> ScreenshotBridgeSessionAsync(string sessionId, CancellationToken cancellationToken)
    {
        return RunOnUiAsync(async () => await FindSessionWindow(sessionId).CaptureScreenshotFromAgentAsync(cancellationToken));
    }

    private Task<object> GetBridgePageAsync(string sessionId, CancellationToken cancellationToken)
    {
        return RunOnUiAsync(async () => await FindSessionWindow(sessionId).GetPageFromAgentAsync(cancellationToken));
    }

    private Task<object> SnapshotBridgeSessionAsync(string sessionId, CancellationToken cancellationToken)
    {
        return RunOnUiAsync(async () => await FindSessionWindow(sessionId).SnapshotFromAgentAsync(cancellationToken));
    }

    private Task<object> WaitBridgeSessionAsync(string sessionId, AgentWaitRequest request, CancellationToken cancellationToken)
    {
        return RunOnUiAsync(async () => await FindSessionWindow(sessionId).WaitFromAgentAsync(request, cancellationToken));
    }

    private Task<object> SelectBridgeSessionAsync(string sessionId, AgentSelectRequest request, CancellationToken cancellationToken)
    {
        return RunOnUiAsync(async () => await FindSessionWindow(sessionId).SelectFromAgentAsync(request, cancellationToken));
    }

    private Task<object> ScrollBridgeSessionAsync(string sessionId, AgentScrollRequest request, CancellationToken cancellationToken)
    {
        return RunOnUiAsync(async () => await FindSessionWindow(sessionId).ScrollFromAgentAsync(request, cancellationToken));
    }

    private Task<object> HandoffBridgeSessionAsync(string sessionId, AgentHandoffRequest request, CancellationToken cancellationToken)
    {
        return RunOnUiAsync(async () => await FindSessionWindow(sessionId).HandoffFromAgentAsync(request, cancellationToken));
    }

    private Task<object> ResumeBridgeSessionAsync(string sessionId, AgentResumeRequest request, CancellationToken cancellationToken)
    {
        return RunOnUiAsync(async () => await FindSessionWindow(sessionId).ResumeFromAgentAsync(request, cancellationToken));
    }

    private Task<object> InputBridgeSessionAsync(string sessionId, AgentInputRequest request, CancellationToken cancellationToken)
    {
        return RunOnUiAsync(async () => await FindSessionWindow(sessionId).InputFromAgentAsync(request, cancellationToken));
    }

    /// <summary>
    /// Streams server-sent events for one session. Headers are set before the first write, and the
    /// window is resolved once on the UI thread. Each pass sends the buffered events after the
    /// cursor, or waits for new ones when there are none, and advances the cursor to the last sent
    /// seq. Example: with after = 5 and events 6 and 7 buffered, two frames are written and the
    /// cursor becomes 7. The stream ends on cancellation or after a session_closing event.
    /// </summary>
    private async Task EventsBridgeSessionAsync(string sessionId, long after, HttpListenerResponse response, CancellationToken token)
    {
        response.StatusCode = 200;
        response.ContentType = "text/event-stream; charset=utf-8";
        response.SendChunked = true;
        response.Headers["Cache-Control"] = "no-cache";
        var window = await RunOnUiAsync(() => Task.FromResult(FindSessionWindow(sessionId)));
        var cursor = after;
        while (!token.IsCancellationRequested)
        {
            var events = window.EventsSince(cursor);
            if (events.Count == 0) events = await window.WaitEventsAsync(cursor, token);
            foreach (var item in events)
            {
                var json = JsonSerializer.Serialize(new { item.Seq, item.Ts, item.Type, item.Data });
                // One SSE frame per event: id carries the sequence number so a client can resume
                // with it as after, and each frame is flushed so it is delivered at once.
                await response.OutputStream.WriteAsync(Encoding.UTF8.GetBytes($"id: {item.Seq}\nevent: {item.Type}\ndata: {json}\n\n"), token);
                await response.OutputStream.FlushAsync(token);
                cursor = item.Seq;
                if (item.Type == "session_closing") return;
            }
        }
    }

    private StoreWindow FindSessionWindow(string sessionId)
    {
        // Session ids are matched exactly with ordinal comparison.
        return _openAccountWindows.Values.FirstOrDefault(candidate => candidate.SessionId.Equals(sessionId, StringComparison.Ordinal))
            ?? throw new KeyNotFoundException("店铺会话不存在或已经关闭。");
    }

    private static string ClientVersion => typeof(MainWindow).Assembly.GetName().Version?.ToString(3) ?? "unknown";

    private async Task<T> RunOnUiAsync<T>(Func<Task<T>> action)
    {
        // Already on the UI thread, the action runs directly. Otherwise InvokeAsync yields a task
        // that wraps the action's own task, and the double await unwraps both so exceptions reach
        // the caller.
        if (Dispatcher.CheckAccess())
        {
            return await action();
        }
        return await await Dispatcher.InvokeAsync(action);
    }

    private void ResetDeviceButton_Click(object sender, RoutedEventArgs e)
    {
        if (_shuttingDown)
        {
            return;
        }
        // Reset disposes the client and changes the device id, which open or launching store
        // windows still depend on.
        if (_openAccountWindows.Count > 0 || _launchingAccounts.Count > 0)
        {
            MessageBox.Show("请先关闭所有店铺窗口。", "无法重置设备", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        // A connect, refresh or update download is still using the API client that reset disposes.
        if (_busy)
        {
            return;
        }
        if (MessageBox.Show("重置后，本机需要重新绑定店铺。继续吗？", "重置本机身份", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
        {
            return;
        }
        // Once confirmed, reset drops the client and the device identity together, then empties
        // every list and resets the connection state, so the next connect binds as a new device.
        _apiClient?.Dispose();
        _apiClient = null;
        _settingsStore.ResetDeviceIdentity(_settings);
        DeviceIdText.Text = _settings.DeviceId;
        _accounts.Clear();
        _nodes.Clear();
        _accountsView?.Refresh();
        UpdateAccountSummary();
        RefreshButton.IsEnabled = false;
        CheckUpdateButton.IsEnabled = false;
        _pendingUpdate = null;
        ConnectionStatus.Text = "未连接";
        ConnectionStatus.Foreground = new SolidColorBrush(Color.FromRgb(245, 158, 11));
        OperationStatus.Text = "本机身份已重置，请重新连接";
    }

    /// <summary>
    /// _busy is true while any launch is in flight, even when false is passed. Example: with
    /// launches A and B running, A's finish calls SetBusy(false) and _busy stays true until B ends.
    /// During shutdown only the field is updated and the controls are left alone.
    /// </summary>
    private void SetBusy(bool busy, string? message = null)
    {
        _busy = busy || _launchingAccounts.Count > 0;
        if (_shuttingDown)
        {
            return;
        }
        busy = _busy;
        ConnectButton.IsEnabled = !busy;
        RefreshButton.IsEnabled = !busy && _apiClient is not null;
        CheckUpdateButton.IsEnabled = !busy && _apiClient is not null;
        if (!string.IsNullOrWhiteSpace(message))
        {
            OperationStatus.Text = message;
        }
    }

    /// <summary>
    /// Every close is cancelled until _shutdownReady is set. Without an exit request the window
    /// hides to the tray, or minimises when there is no tray. With one, cleanup runs once: launches
    /// are cancelled, the bridge is stopped, each store window is asked to close and is awaited
    /// together with the in-flight launches, and then resources are disposed and Close is called
    /// again.
    /// </summary>
    private async void MainWindow_Closing(object? sender, CancelEventArgs e)
    {
        if (_shutdownReady)
        {
            return;
        }
        ClientLog.Info("Main window closing", $"exit requested: {_exitRequested} · {StoreWindow.CloseCaller()}");
        e.Cancel = true;
        if (!_exitRequested)
        {
            if (_trayIcon is null)
            {
                WindowState = WindowState.Minimized;
            }
            else
            {
                Hide();
            }
            return;
        }

        if (_shuttingDown)
        {
            return;
        }
        _shuttingDown = true;
        IsEnabled = false;
        OperationStatus.Text = "正在关闭店铺会话，请稍候…";
        try
        {
            // The completion tasks are captured before cancelling, because each launch's finally
            // block removes its own entry.
            var launches = _launchingAccounts.Values.Select(completion => completion.Task).ToArray();
            _launchShutdown.Cancel();
            await Task.Yield();
            // The bridge is stopped before the windows close, so no new agent request can start a
            // launch or reach a closing window.
            _agentBridge?.Dispose();
            _agentBridge = null;
            await Task.WhenAll(_openAccountWindows.Values.ToList().Select(window =>
            {
                var completion = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
                // Completion is tied to the Closed event, so the wait lasts until each window has
                // really closed and not merely until RequestClose returns.
                window.Closed += (_, _) => completion.TrySetResult();
                window.RequestClose("client exit");
                return completion.Task;
            }).ToArray().Concat(launches));
        }
        catch (Exception exception)
        {
            ClientLog.Error("Store window cleanup during exit failed", exception);
        }
        finally
        {
            _apiClient?.Dispose();
            _launchShutdown.Dispose();
            DisposeTrayIcon();
            _shutdownReady = true;
            // This second Close runs MainWindow_Closing again, which now returns at the
            // _shutdownReady check and lets the window close.
            Close();
        }
    }
}

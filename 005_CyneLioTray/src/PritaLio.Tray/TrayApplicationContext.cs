/*
 * Runs a Windows tray icon and status window that poll a local service over a named pipe and turn
 * each reply into menu text, tooltip text and control states. Each VPN on/off, mode change,
 * enrollment, customer-code issue, key revocation and exit relaunches this same executable
 * elevated with a command-line switch and reads its exit code. One _controlBusy flag keeps those
 * operations from overlapping. In the client edition a GameAuthClient session must be valid before
 * the VPN can start, and the refresh loop rechecks it. An online update check must pass before the
 * VPN starts or codes are issued or entered, and an accepted update hands off to an elevated
 * helper and exits.
 */
using System.Diagnostics;
using System.IO.Pipes;
using System.Runtime.Versioning;
using System.Net.Http;
using System.Text.Json;
using PritaLio.Updater;

namespace PritaLio.Tray;

/// <summary>
/// Windows-only because it depends on WinForms, Windows named pipes and the "runas" shell verb for
/// elevation.
/// </summary>
[SupportedOSPlatform("windows")]
internal sealed class TrayApplicationContext : ApplicationContext
{
    /// <summary>
    /// QueryStatusAsync connects to the local pipe by this name, so the service must listen on
    /// exactly this string or every refresh falls back to the offline status.
    /// </summary>
    private const string PipeName = "PritaLioVpn.Status.v1";
    private readonly NotifyIcon _notifyIcon;
    private readonly Icon _brandIcon;
    private readonly ToolStripMenuItem _summaryItem;
    private readonly ToolStripMenuItem _enableVpnItem;
    private readonly ToolStripMenuItem _disableVpnItem;
    private readonly ToolStripMenuItem _enrollHostItem;
    private readonly ToolStripMenuItem _loginItem;
    private readonly ToolStripMenuItem _logoutItem;
    private readonly ToolStripMenuItem _createAccountItem;
    private readonly ToolStripMenuItem _manageAccountsItem;
    private readonly ToolStripMenuItem _checkUpdateItem;
    private readonly ToolStripMenuItem _exitItem;
    /// <summary>
    /// Drives RefreshAsync every 2000 ms. It is a WinForms timer, so ticks run on the UI thread,
    /// and the async handler can still overlap a slow previous tick, which _refreshing prevents.
    /// </summary>
    private readonly System.Windows.Forms.Timer _timer;
    /// <summary>
    /// Polls _activationEvent every 250 ms without blocking the UI thread, because a wait handle
    /// has no WinForms event to subscribe to.
    /// </summary>
    private readonly System.Windows.Forms.Timer _activationTimer;
    /// <summary>
    /// Supplied by the caller and only read here; ExitThreadCore does not dispose it.
    /// </summary>
    private readonly EventWaitHandle _activationEvent;
    private readonly StatusWindow _window;
    /// <summary>
    /// Decided once in the constructor from the presence of enrollment-bootstrap.json and never
    /// changed. It selects host behaviour (enrollment code, service auto-start) or client behaviour
    /// (game-account login).
    /// </summary>
    private readonly bool _hostEdition;
    /// <summary>
    /// Null in the host edition; every authentication method returns early when it is null.
    /// </summary>
    private readonly GameAuthClient? _authClient;
    private readonly TrayModePreferenceStore _modePreferenceStore;
    /// <summary>
    /// In the client edition this is the only condition for enabling "VPN on", through canControl
    /// in ApplyStatus.
    /// </summary>
    private bool _authenticated;
    /// <summary>
    /// Re-entrancy guard for RefreshAsync. A refresh can take up to the 1 s pipe timeout plus a 10
    /// s account validation, which is longer than the 2 s tick.
    /// </summary>
    private bool _refreshing;
    /// <summary>
    /// Shared guard for every elevated operation and for the enable/disable button states. It is a
    /// plain bool because it is only set and read on the UI thread; each await resumes there
    /// through ConfigureAwait(true) or the default context.
    /// </summary>
    private bool _controlBusy;
    /// <summary>
    /// Separate from _controlBusy, so a diagnostics run neither blocks nor is blocked by VPN
    /// control operations.
    /// </summary>
    private bool _diagnosticsBusy;
    /// <summary>
    /// Keeps a second validation from starting while one is awaiting the account server.
    /// </summary>
    private bool _validatingAccount;
    /// <summary>
    /// Makes HandleInvalidatedAccountAsync act only once per session; ShowLoginAsync clears it
    /// after a successful login.
    /// </summary>
    private bool _accountInvalidationHandled;
    /// <summary>
    /// MinValue means "due now". Validation reschedules it 5 s ahead, and a restored or fresh login
    /// also sets it 5 s ahead.
    /// </summary>
    private DateTimeOffset _nextAccountValidationUtc = DateTimeOffset.MinValue;
    /// <summary>
    /// Starts at MinValue so the first client refresh runs the compatibility check, then
    /// RefreshAsync moves it 10 s ahead each time.
    /// </summary>
    private DateTimeOffset _nextNotMeterCompatibilityCheckUtc = DateTimeOffset.MinValue;
    // Cached from the most recent successful status query so it survives the transient service
    // outage that occurs during the self-updater's very first commit (when the old service has been
    // removed but the replacement has not yet been installed and started).
    private string? _lastKnownRole;
    // Most-recent failover/traffic mode, restored from the saved tray preferences and updated from
    // each successful status query or mode change, so the mode controls keep showing the last known
    // state while the service cannot be reached.
    private string? _lastKnownFailoverMode;
    private string? _lastKnownTrafficMode;
    /// <summary>
    /// Null when OnlineUpdateCoordinator.TryCreate fails. EnsureCurrentReleaseAsync then refuses
    /// every gated operation, and CheckForUpdatesAsync shows _updateUnavailableReason instead.
    /// </summary>
    private readonly OnlineUpdateCoordinator? _onlineUpdater;
    /// <summary>
    /// Filled by the same TryCreate call and shown only when a manual update check finds no
    /// updater.
    /// </summary>
    private readonly string _updateUnavailableReason;
    /// <summary>
    /// Set while CheckForUpdatesAsync runs. It blocks a second manual check and makes the automatic
    /// check skip itself.
    /// </summary>
    private bool _updateBusy;
    /// <summary>
    /// Limits the restart notice from EnableNotMeterCompatibility to once per tray process, because
    /// that method runs on every 10-second compatibility check.
    /// </summary>
    private bool _notMeterRestartNoticeShown;
    // Last manifest that offered a newer version, so the user can initiate install/update explicitly
    // (instead of only via the background auto-offer, which can be dismissed and forgotten).
    private VerifiedUpdateManifest? _availableUpdate;
    /// <summary>
    /// Cancelled in ExitThreadCore. Every update check links its timeout to this token, so pending
    /// delays and checks stop when the tray exits.
    /// </summary>
    private readonly CancellationTokenSource _updateLifetime = new();

    /// <summary>
    /// Order matters here. Saved modes are loaded first so the offline fallback status can show
    /// them. The edition is decided before the menu items because their visibility depends on it.
    /// The first refresh, service start, session restore and update check are started without
    /// awaiting only after the icon, window and timers exist.
    /// </summary>
    public TrayApplicationContext(
        bool showStatus,
        EventWaitHandle activationEvent)
    {
        _activationEvent = activationEvent;
        _modePreferenceStore = new TrayModePreferenceStore();
        var preferences = _modePreferenceStore.Load();
        _lastKnownFailoverMode = preferences.FailoverMode;
        _lastKnownTrafficMode = preferences.TrafficMode;
        // ExtractAssociatedIcon may return null, so the information icon is the fallback. The
        // clone gives this class an icon of its own to dispose in ExitThreadCore.
        _brandIcon = (Icon)(Icon.ExtractAssociatedIcon(Application.ExecutablePath) ?? SystemIcons.Information).Clone();
        var publicBootstrapPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
            "CyneLio",
            "enrollment-bootstrap.json");
        // The enrollment bootstrap file under the application folder in Program Files marks a host
        // install; without it the tray runs as the client edition.
        _hostEdition = File.Exists(publicBootstrapPath);
        if (!_hostEdition)
        {
            var bootstrapPath = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
                "CyneLio",
                "game-auth-bootstrap.json");
            _authClient = new GameAuthClient(GameAuthBootstrap.Load(bootstrapPath));
            // Boot so an already-installed NotMeter can go back to adapter "Auto" at login
            // (the machine-restart-safety path) without requiring a fresh VPN enable or reinstall.
            // Best-effort: a NotMeter not running yet does this again on the very next enable.
            EnableNotMeterCompatibility();
        }
        // On failure TryCreate leaves the updater null and supplies the reason text kept in
        // _updateUnavailableReason.
        OnlineUpdateCoordinator.TryCreate(out var onlineUpdater, out _updateUnavailableReason);
        _onlineUpdater = onlineUpdater;

        // A disabled item acts as a read-only header. ApplyStatus replaces its text with the
        // current status title on every refresh.
        _summaryItem = new ToolStripMenuItem("상태 확인 중…")
        {
            Enabled = false
        };
        var statusItem = new ToolStripMenuItem("상태 열기", null, (_, _) => ShowStatus());
        _enableVpnItem = new ToolStripMenuItem("VPN 켜기", null, async (_, _) => await SetVpnEnabledAsync(true));
        _disableVpnItem = new ToolStripMenuItem("VPN 끄기", null, async (_, _) => await SetVpnEnabledAsync(false));
        // Both stay disabled until the first ApplyStatus decides from the phase and login state
        // which one applies.
        _enableVpnItem.Enabled = false;
        _disableVpnItem.Enabled = false;
        // Shown only in the host edition at first. ApplyStatus also shows it when the service
        // reports the "exit" role, and ApplyStatus enables it.
        _enrollHostItem = new ToolStripMenuItem("연결 코드 입력/변경", null, async (_, _) => await EnrollHostCodeAsync())
        {
            Enabled = false,
            Visible = _hostEdition,
        };
        var diagnosticsItem = new ToolStripMenuItem("진단 파일 만들기", null, async (_, _) => await StartDiagnosticsAsync());
        var qualityItem = new ToolStripMenuItem("1시간 게임 품질 기록", null, (_, _) => StartQualityTest());
        // Visible only in the client edition. ApplyAuthenticationState swaps it with the logout
        // item once a session exists.
        _loginItem = new ToolStripMenuItem("게임 계정 로그인", null, async (_, _) => await ShowLoginAsync())
        {
            Visible = !_hostEdition
        };
        _logoutItem = new ToolStripMenuItem("로그아웃", null, async (_, _) => await LogoutAsync())
        {
            Visible = false
        };
        // The account-creation and management items stay hidden until ApplyAuthenticationState
        // sees an authenticated administrator.
        _createAccountItem = new ToolStripMenuItem(
            "사용자 계정 생성",
            null,
            async (_, _) => await ShowCreateAccountAsync())
        {
            Visible = false
        };
        _manageAccountsItem = new ToolStripMenuItem("계정·중계 사용량 관리", null, async (_, _) => await ShowAccountManagementAsync())
        {
            Visible = false
        };
        _checkUpdateItem = new ToolStripMenuItem("업데이트 확인", null, async (_, _) => await CheckForUpdatesAsync(showResult: true));
        // Exiting the tray also turns the VPN off so the player machine cannot be left with a
        // half-restored network state. The helper verifies that the disconnect completed before the
        // tray process exits.
        _exitItem = new ToolStripMenuItem("Roze VPN 종료 (VPN 끄기)", null, async (_, _) => await ExitApplicationAsync());
        // The null entries aside, the order here is the on-screen order: the summary and status
        // items, the VPN controls, then tools, account actions, update and exit.
        var menu = new ContextMenuStrip();
        menu.Items.AddRange([_summaryItem, statusItem, new ToolStripSeparator(), _enableVpnItem, _disableVpnItem,
    _enrollHostItem, new ToolStripSeparator(), diagnosticsItem, qualityItem, _loginItem,
            _logoutItem, _createAccountItem, _manageAccountsItem, _checkUpdateItem, _exitItem]);
        // The window receives the same operation methods as the menu, so both surfaces share one
        // set of busy guards. CreateCustomerCodeAsync is wrapped in a lambda so that it always
        // runs with the default recoverStalePair of false.
        _window = new StatusWindow(
            () => SetVpnEnabledAsync(true),
            () => SetVpnEnabledAsync(false),
            SetFailoverModeAsync,
            SetTrafficModeAsync,
            () => CreateCustomerCodeAsync(),
            RevokeCustomerPairAsync,
            EnrollHostCodeAsync,
            ShowLoginAsync,
            LogoutAsync,
            ShowCreateAccountAsync,
            ShowAccountManagementAsync,
            () => CheckForUpdatesAsync(showResult: true),
            _hostEdition);
        // SetControlState takes (canEnable, canDisable, busy); starting with busy true leaves the
        // window's controls inert until the first refresh.
        _window.SetControlState(false, false, true);
        _window.Icon = (Icon)_brandIcon.Clone();
        // The tray icon uses _brandIcon itself, while the window and dialogs get clones, so each
        // owner can dispose its own copy.
        _notifyIcon = new NotifyIcon
        {
            Icon = _brandIcon,
            Text = "Roze VPN - 상태 확인 중",
            ContextMenuStrip = menu,
            Visible = true
        };
        _notifyIcon.DoubleClick += (_, _) => ShowStatus();
        _timer = new System.Windows.Forms.Timer { Interval = 2000 };
        // The async lambda is fire-and-forget from the timer's point of view; overlap is handled
        // by the _refreshing guard inside RefreshAsync.
        _timer.Tick += async (_, _) => await RefreshAsync();
        _timer.Start();
        _activationTimer = new System.Windows.Forms.Timer { Interval = 250 };
        _activationTimer.Tick += async (_, _) =>
        {
            // WaitOne(0) only tests the handle and returns at once, so the 250 ms poll never
            // stalls the message loop.
            if (_activationEvent.WaitOne(0))
            {
                // In the client edition EnsureHostServiceStartedAsync returns immediately, so
                // activation there only brings the window forward.
                await EnsureHostServiceStartedAsync();
                ShowStatus();
            }
        };
        _activationTimer.Start();
        // The first refresh starts now instead of waiting for the first 2-second tick.
        _ = RefreshAsync();
        if (_hostEdition)
        {
            // A host with a saved enrollment gets its service started at launch if it reports
            // Offline.
            _ = EnsureHostServiceStartedAsync();
        }
        else
        {
            // The showStatus flag doubles as "prompt for login if no saved session can be
            // restored".
            _ = InitializeAuthenticationAsync(showStatus);
        }
        // Runs in the background; it waits 5 s before its first check.
        _ = RunAutomaticUpdateCheckAsync();
        if (showStatus) ShowStatus();
    }

    /// <summary>
    /// Starts the host service only when the pipe reports phase "Offline" or cannot be reached. Any
    /// other phase means the service is already running, and the method returns without an
    /// elevation prompt.
    /// </summary>
    private async Task EnsureHostServiceStartedAsync()
    {
        // This also returns when another elevated operation is running or no enrollment marker
        // exists, because starting without an endpoint would only fail with
        // EndpointConfigurationMissingExitCode.
        if (!_hostEdition || _controlBusy || !HasHostEndpointConfiguration()) return;
        // When the tray is started directly at Windows sign-in, or after a fresh installation,
        // send one normal local elevation request to start the host service if it is offline.
        try
        {
            var current = await QueryStatusAsync().ConfigureAwait(true);
            // The comparison ignores case; for example, "offline" also counts as stopped.
            if (!string.Equals(current.Phase, "Offline", StringComparison.OrdinalIgnoreCase)) return;
        }
        catch (Exception exception) when (exception is IOException or TimeoutException or
                                        UnauthorizedAccessException or OperationCanceledException)
        {
        }
        // The result is ignored because SetVpnEnabledAsync already shows its own error or cancel
        // message.
        _ = await SetVpnEnabledAsync(true).ConfigureAwait(true);
    }

    /// <summary>
    /// The update token is cancelled first so background update work stops before the objects it
    /// touches are disposed. The timers are stopped and disposed next, so no tick can fire against
    /// a disposed icon or window.
    /// </summary>
    protected override void ExitThreadCore()
    {
        _updateLifetime.Cancel();
        _timer.Stop();
        _timer.Dispose();
        _activationTimer.Stop();
        _activationTimer.Dispose();
        // Hiding before disposal removes the icon from the notification area at once, instead of
        // leaving it there until the mouse passes over it.
        _notifyIcon.Visible = false;
        _notifyIcon.Dispose();
        _brandIcon.Dispose();
        _authClient?.Dispose();
        _onlineUpdater?.Dispose();
        _updateLifetime.Dispose();
        _window.Dispose();
        base.ExitThreadCore();
    }

    /// <summary>
    /// Each pass can run the client compatibility check, then queries the service and applies the
    /// reply. A failed query is replaced with a synthetic "Offline" status, and a due account
    /// validation runs last. The finally block always clears _refreshing, so one failure cannot
    /// stop later ticks.
    /// </summary>
    private async Task RefreshAsync()
    {
        if (_refreshing) return;
        _refreshing = true;
        TrayStatus? latestStatus = null;
        try
        {
            // The check is throttled to once every 10 s. With 2-second ticks that means about
            // every fifth refresh; for example, a run at t=0 schedules the next one for t≥10 s.
            if (!_hostEdition && DateTimeOffset.UtcNow >= _nextNotMeterCompatibilityCheckUtc)
            {
                _nextNotMeterCompatibilityCheckUtc = DateTimeOffset.UtcNow.AddSeconds(10);
                EnableNotMeterCompatibility();
            }
            try
            {
                latestStatus = await QueryStatusAsync().ConfigureAwait(true);
                ApplyStatus(latestStatus);
            }
            catch (Exception exception) when (exception is IOException or TimeoutException or
                                       UnauthorizedAccessException or OperationCanceledException or JsonException)
            {
                // The fallback keeps the last known role, or the edition default when none was
                // seen, and both saved modes. The window therefore still shows the right edition
                // and mode toggles while the pipe is unreachable.
                ApplyStatus(new TrayStatus("Offline", false, false, "서비스에 연결할 수 없습니다.", DateTimeOffset.UtcNow)
                {
                    Role = _lastKnownRole ?? (_hostEdition ? "exit" : "client"),
                    FailoverMode = _lastKnownFailoverMode,
                    TrafficMode = _lastKnownTrafficMode
                });
            }
            // This runs even when the pipe failed, so account revocation is still noticed while
            // the local service is down.
            await ValidateAccountIfDueAsync().ConfigureAwait(true);
        }
        finally
        {
            _refreshing = false;
        }
    }

    /// <summary>
    /// Sends a single "status" line and reads a single JSON line back. The 1-second token bounds
    /// the connect and the read; a closed pipe or a JSON "null" both become IOException, which
    /// RefreshAsync treats as offline.
    /// </summary>
    private static async Task<TrayStatus> QueryStatusAsync()
    {
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(1));
        using var pipe = new NamedPipeClientStream(
            ".",
            PipeName,
            PipeDirection.InOut,
            PipeOptions.Asynchronous);
        await pipe.ConnectAsync(timeout.Token).ConfigureAwait(false);
        // UTF8Encoding(false) writes no byte-order mark ahead of "status". leaveOpen keeps the
        // writer's disposal from closing the pipe that the reader and the pipe's own using still
        // rely on.
        using var writer = new StreamWriter(pipe, new System.Text.UTF8Encoding(false), 1024, leaveOpen: true)
        {
            AutoFlush = true
        };
        using var reader = new StreamReader(pipe, System.Text.Encoding.UTF8, true, 1024, leaveOpen: true);
        await writer.WriteLineAsync("status").ConfigureAwait(false);
        // ReadLineAsync returns null when the server closes the pipe before sending a line, and
        // that case is turned into an IOException here.
        var line = await reader.ReadLineAsync(timeout.Token).ConfigureAwait(false) ??
            throw new IOException("The status service closed the pipe.");
        // Property names match regardless of case. Malformed JSON throws JsonException, which the
        // RefreshAsync filter also treats as offline.
        return JsonSerializer.Deserialize<TrayStatus>(line, new JsonSerializerOptions { PropertyNameCaseInsensitive = true })
            ?? throw new IOException("The status service returned invalid data.");
    }

    /// <summary>
    /// Maps one status reply onto all UI state: remembered role and modes, branding, title,
    /// tooltip, menu enablement and the window's controls and text.
    /// </summary>
    private void ApplyStatus(TrayStatus status)
    {
        // A blank role does not overwrite the remembered one, so a partial reply keeps the last
        // known edition branding.
        if (!string.IsNullOrWhiteSpace(status.Role)) _lastKnownRole = status.Role;
        RememberRuntimeModes(status.FailoverMode, status.TrafficMode);
        // Role matching ignores case. "client" and "exit" pick the two edition labels, and
        // anything else, including null, gets the plain product name.
        var editionBranding = status.Role?.Equals("client", StringComparison.OrdinalIgnoreCase) == true
            ? "Roze VPN Client"
            : status.Role?.Equals("exit", StringComparison.OrdinalIgnoreCase) == true
                ? "Roze VPN Host"
                : "Roze VPN";
        // The first matching arm wins. For example, WholeDeviceProtected false, Phase "Retrying"
        // and TunnelConnected true skips the first two arms and the phase-only arms, and reaches
        // the "tunnel connected" arm before the Retrying arm. Phase constants here compare
        // case-sensitively.
        var (title, icon) = status switch
        {
            { WholeDeviceProtected: true, TunnelConnected: true } => ("전체 VPN 사용 중", SystemIcons.Shield),
            { WholeDeviceProtected: false, Phase: "ExitReady", TunnelConnected: true } => ("회선 공유 중", SystemIcons.Shield),
            { Phase: "WaitingForPeer" } => ("호스트 PC 오프라인", SystemIcons.Warning),
            { Phase: "WaitingForClient" } => ("클라이언트 PC 기다리는 중", SystemIcons.Warning),
            { Phase: "WaitingForAion2" } => ("아이온2 실행 대기", SystemIcons.Information),
            { Phase: "ConfiguringTunnel" } => ("전체 VPN 연결 중", SystemIcons.Information),
            { Phase: "VerifyingInternet" } => ("인터넷 연결 확인 중", SystemIcons.Information),
            { TunnelConnected: true } => ("터널 연결됨", SystemIcons.Information),
            { Phase: "Retrying" } => ("재연결 중", SystemIcons.Warning),
            { Phase: "Offline" } => ("서비스 꺼짐", SystemIcons.Error),
            _ => ("연결 중", SystemIcons.Information)
        };
        _summaryItem.Text = title;
        _notifyIcon.Text = $"{editionBranding} - {title}";
        // Every phase except the exact string "Offline" counts as on. "Retrying" or
        // "WaitingForPeer" therefore offer "VPN off" rather than "VPN on".
        var isVpnOn = status.Phase != "Offline";
        var isExitRole = status.Role?.Equals("exit", StringComparison.OrdinalIgnoreCase) == true;
        // A reply without a role leaves the enrollment item's visibility as it was.
        if (status.Role is not null)
        {
            _enrollHostItem.Visible = _hostEdition || isExitRole;
        }
        _enrollHostItem.Enabled = !_controlBusy && _enrollHostItem.Visible;
        // The host edition may start once an enrollment marker exists; the client edition needs a
        // signed-in session.
        var canControl = _hostEdition
            ? HasHostEndpointConfiguration()
            : _authenticated;
        // For example, a client that is signed in, not busy and in phase "Offline" gets enable on
        // and disable off. The same client in phase "Retrying" gets enable off and disable on.
        _enableVpnItem.Enabled = !_controlBusy && !isVpnOn && canControl;
        _disableVpnItem.Enabled = !_controlBusy && isVpnOn;
        _window.SetControlState(!_controlBusy && !isVpnOn && canControl, !_controlBusy && isVpnOn, _controlBusy);
        _window.UpdateStatus(title, status);
        _window.Text = editionBranding;
    }

    /// <summary>
    /// Called immediately after each helper exits and before the other exit-code checks, so a
    /// "machine busy" code gets its own message instead of the generic failure text.
    /// </summary>
    private static void ThrowIfMachineMutationBusy(int exitCode)
    {
        if (exitCode == ServiceControlCommand.MachineMutationBusyExitCode)
        {
            throw new InvalidOperationException("Roze VPN is being updated, installed, or repaired. Try this change again after it finishes.");
        }
    }

    /// <summary>
    /// Returns true only when the elevated helper exits with 0. Early returns inside try still run
    /// finally, which clears _controlBusy and refreshes the controls. Both menu items are disabled
    /// before the first await so a second click cannot start another helper.
    /// </summary>
    private async Task<bool> SetVpnEnabledAsync(bool enable)
    {
        if (_controlBusy) return false;
        bool succeeded = false;
        _controlBusy = true;
        _enableVpnItem.Enabled = false;
        _disableVpnItem.Enabled = false;
        _window.SetControlState(false, false, true);
        try
        {
            // The release gate and the login check apply only to enabling; turning the VPN off is
            // never blocked by a pending update or a missing session.
            if (enable && !await EnsureCurrentReleaseAsync().ConfigureAwait(true)) return false;
            if (enable && !_hostEdition && !await EnsureAuthenticatedAsync().ConfigureAwait(true)) return false;
            if (enable && !_hostEdition) EnableNotMeterCompatibility();
            // The "runas" verb needs UseShellExecute true and triggers the Windows elevation
            // prompt. The child is this same executable, and the switch selects the action.
            var startInfo = new ProcessStartInfo(Application.ExecutablePath)
            {
                UseShellExecute = true,
                Verb = "runas",
                Arguments = enable ? "--vpn-enable" : "--vpn-disable",
                WindowStyle = ProcessWindowStyle.Hidden
            };
            using var process = Process.Start(startInfo) ??
                throw new InvalidOperationException("관리자 권한 제어 프로그램을 시작하지 못했습니다.");
            // The awaited exit is what serialises the operation; _controlBusy stays true for the
            // whole elevated run.
            await process.WaitForExitAsync().ConfigureAwait(true);
            ThrowIfMachineMutationBusy(process.ExitCode);
            // Each edition has its own message for a missing endpoint: the host is told to enter a
            // code and the client is told to issue one.
            if (process.ExitCode == ServiceControlCommand.EndpointConfigurationMissingExitCode)
            {
                throw new InvalidOperationException(_hostEdition
                    ? "연결 코드가 아직 입력되지 않았습니다. 연결 코드를 먼저 입력해 주세요."
                    : "고객 연결 설정이 없습니다. 고객 연결 코드를 먼저 발급해 주세요.");
            }
            if (process.ExitCode != 0)
            {
                throw new InvalidOperationException(enable ? "Roze VPN을 켜지 못했습니다." :
                    "Roze VPN을 안전하게 끄지 못했습니다.");
            }
            // The 750 ms pause comes before the RefreshAsync in finally, so the status read
            // happens at least that long after the helper exits.
            await Task.Delay(750).ConfigureAwait(true);
            succeeded = true;
        }
        catch (System.ComponentModel.Win32Exception exception) when (exception.NativeErrorCode == 1223)
        {
            MessageBox.Show("관리자 권한 요청이 취소되었습니다.", "Roze VPN");
        }
        catch (Exception exception)
        {
            MessageBox.Show(exception.Message, "Roze VPN", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        finally
        {
            _controlBusy = false;
            // If a refresh is already running, this call returns at once, and the buttons are
            // re-enabled by that refresh or the next 2-second tick.
            await RefreshAsync();
        }
        return succeeded;
    }

    /// <summary>
    /// Requests automatic adapter selection on every call, from the constructor, from each
    /// 10-second refresh check and before each client enable. The notice is shown only when the
    /// request reports Enabled, no notice has appeared yet, and the process checked by
    /// IsNotMeterRunning is running.
    /// </summary>
    private void EnableNotMeterCompatibility()
    {
        if (NotMeterCompatibility.EnableAutomaticAdapterSelection() !=
                NotMeterCompatibilityResult.Enabled ||
            _notMeterRestartNoticeShown) return;
        // NotMeter uses a child process. Restarting only the executable path can leave an orphan
        // running with its old settings, so this path deliberately does not close under the user.
        if (!IsNotMeterRunning()) return;
        // The flag is set before the modal box. WinForms timers keep ticking inside a modal loop,
        // and a refresh during the box must not queue a second notice.
        _notMeterRestartNoticeShown = true;
        MessageBox.Show(
            "NotMeter가 물리 랜카드와 Roze VPN 어댑터를 자동으로 전환하도록 설정했습니다. 현재 실행 중인 NotMeter를 한 번 종료한 뒤 다시 실행하면 적용됩니다.",
            "Roze VPN", MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    /// <summary>
    /// GetProcessesByName returns Process objects holding handles, so every one is disposed in
    /// finally whether or not the count check returns.
    /// </summary>
    private static bool IsNotMeterRunning()
    {
        var processes = Process.GetProcessesByName("NotMeter");
        try { return processes.Length != 0; }
        finally { foreach (var process in processes) process.Dispose(); }
    }

    /// <summary>
    /// Always runs the elevated disable, even if the VPN already looks off, and leaves the tray
    /// only when the helper exits with 0. The exit item is disabled as well so it cannot be clicked
    /// twice.
    /// </summary>
    private async Task ExitApplicationAsync()
    {
        if (_controlBusy) return;
        _controlBusy = true;
        _enableVpnItem.Enabled = false;
        _disableVpnItem.Enabled = false;
        _exitItem.Enabled = false;
        _window.SetControlState(false, false, true);
        var exited = false;
        try
        {
            var startInfo = new ProcessStartInfo(Application.ExecutablePath)
            {
                UseShellExecute = true,
                Verb = "runas",
                Arguments = "--vpn-disable",
                WindowStyle = ProcessWindowStyle.Hidden
            };
            using var process = Process.Start(startInfo) ??
                throw new InvalidOperationException("관리자 권한 종료 프로그램을 시작하지 못했습니다.");
            await process.WaitForExitAsync().ConfigureAwait(true);
            ThrowIfMachineMutationBusy(process.ExitCode);
            if (process.ExitCode != 0)
                throw new InvalidOperationException("Roze VPN을 안전하게 종료하지 못했습니다.");
            exited = true;
            // ExitThread runs ExitThreadCore, which disposes the timers, icon and window, so
            // nothing after this point may touch them.
            ExitThread();
        }
        catch (System.ComponentModel.Win32Exception exception) when (exception.NativeErrorCode == 1223)
        {
            MessageBox.Show("관리자 권한 요청을 취소하여 Roze VPN을 종료하지 않았습니다.",
                "Roze VPN");
        }
        catch (Exception exception)
        {
            MessageBox.Show(exception.Message, "Roze VPN", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        finally
        {
            // Only a failed or cancelled exit restores the controls. After a successful exit the
            // controls are already disposed.
            if (!exited)
            {
                _controlBusy = false;
                _exitItem.Enabled = true;
                await RefreshAsync().ConfigureAwait(true);
            }
        }
    }

    /// <summary>
    /// Switches between "leak-protection" and "auto-fallback" through the elevated helper. Unlike
    /// enabling, there is no release check; the client edition still requires a session.
    /// </summary>
    private async Task SetFailoverModeAsync(bool leakProtectionEnabled)
    {
        if (_controlBusy) return;
        _controlBusy = true;
        _enableVpnItem.Enabled = false;
        _disableVpnItem.Enabled = false;
        // Keep an ON toggle visibly ON during the immutable helper replacement. It is rendered
        // disabled and then recovered from the verified service state after any failure.
        _window.SetControlState(false, false, true);
        try
        {
            if (!_hostEdition && !await EnsureAuthenticatedAsync().ConfigureAwait(true)) return;
            var requestedMode = leakProtectionEnabled ? "leak-protection" : "auto-fallback";
            var startInfo = new ProcessStartInfo(Application.ExecutablePath)
            {
                UseShellExecute = true, Verb = "runas",
                Arguments = "--failover-mode " + requestedMode, WindowStyle = ProcessWindowStyle.Hidden
            };
            using var process = Process.Start(startInfo) ??
                throw new InvalidOperationException("관리자 권한 설정 프로그램을 시작하지 못했습니다.");
            await process.WaitForExitAsync().ConfigureAwait(true);
            ThrowIfMachineMutationBusy(process.ExitCode);
            if (process.ExitCode != 0)
                throw new InvalidOperationException("IP 유출 방지 모드를 변경하지 못했습니다.");
            // The requested mode is remembered and saved as soon as the helper succeeds, so the
            // toggle stays right even if the next status query fails. The null leaves the traffic
            // mode as it was.
            RememberRuntimeModes(requestedMode, null);
            await Task.Delay(750).ConfigureAwait(true);
        }
        catch (System.ComponentModel.Win32Exception exception) when (exception.NativeErrorCode == 1223)
        {
            MessageBox.Show("관리자 권한 요청이 취소되었습니다.", "Roze VPN");
        }
        catch (Exception exception)
        {
            MessageBox.Show(exception.Message, "Roze VPN", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        finally
        {
            _controlBusy = false;
            await RefreshAsync();
        }
    }

    /// <summary>
    /// Switches between "aion2-only" and "whole-device" with the same elevated pattern and guards
    /// as SetFailoverModeAsync.
    /// </summary>
    private async Task SetTrafficModeAsync(bool aion2OnlyEnabled)
    {
        if (_controlBusy) return;
        _controlBusy = true;
        _enableVpnItem.Enabled = false;
        _disableVpnItem.Enabled = false;
        // Keep an ON toggle visibly ON during the immutable helper replacement. It is rendered
        // disabled and then recovered from the verified service state after any failure.
        _window.SetControlState(false, false, true);
        try
        {
            if (!_hostEdition && !await EnsureAuthenticatedAsync().ConfigureAwait(true)) return;
            var requestedMode = aion2OnlyEnabled ? "aion2-only" : "whole-device";
            var startInfo = new ProcessStartInfo(Application.ExecutablePath)
            {
                UseShellExecute = true,
                Verb = "runas",
                Arguments = "--traffic-mode " + requestedMode,
                WindowStyle = ProcessWindowStyle.Hidden
            };
            using var process = Process.Start(startInfo) ??
                throw new InvalidOperationException("관리자 권한 설정 프로그램을 시작하지 못했습니다.");
            await process.WaitForExitAsync().ConfigureAwait(true);
            ThrowIfMachineMutationBusy(process.ExitCode);
            if (process.ExitCode != 0)
                throw new InvalidOperationException("아이온2 전용 VPN 모드를 변경하지 못했습니다.");
            // Only the traffic mode is updated; the null keeps the remembered failover mode.
            RememberRuntimeModes(null, requestedMode);
            await Task.Delay(750).ConfigureAwait(true);
        }
        catch (System.ComponentModel.Win32Exception exception) when (exception.NativeErrorCode == 1223)
        {
            MessageBox.Show("관리자 권한 요청이 취소되었습니다.", "Roze VPN");
        }
        catch (Exception exception)
        {
            MessageBox.Show(exception.Message, "Roze VPN", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        finally
        {
            _controlBusy = false;
            await RefreshAsync();
        }
    }

    /// <summary>
    /// Show only when hidden, then Activate in both cases, so a call on an open window brings it to
    /// the front instead of reopening it.
    /// </summary>
    private void ShowStatus()
    {
        if (!_window.Visible) _window.Show();
        _window.Activate();
    }

    /// <summary>
    /// Accepts only the known literal values. Null or unknown values keep the previous mode. The
    /// store is written only when something changes, so 2-second polling with an unchanged reply
    /// never rewrites it. For example, last ("auto-fallback", "whole-device") plus a reply
    /// ("leak-protection", null) saves ("leak-protection", "whole-device").
    /// </summary>
    private void RememberRuntimeModes(string? failoverMode, string? trafficMode)
    {
        var nextFailoverMode = failoverMode is "auto-fallback" or "leak-protection"
            ? failoverMode
            : _lastKnownFailoverMode;
        var nextTrafficMode = trafficMode is "whole-device" or "aion2-only"
            ? trafficMode
            : _lastKnownTrafficMode;
        if (string.Equals(nextFailoverMode, _lastKnownFailoverMode, StringComparison.Ordinal) &&
            string.Equals(nextTrafficMode, _lastKnownTrafficMode, StringComparison.Ordinal))
        {
            return;
        }
        _lastKnownFailoverMode = nextFailoverMode;
        _lastKnownTrafficMode = nextTrafficMode;
        // Whatever TrySave returns is ignored; the in-memory values above are already updated
        // either way.
        _modePreferenceStore.TrySave(new TrayModePreferences(_lastKnownFailoverMode, _lastKnownTrafficMode));
    }

    private static bool HasHostEndpointConfiguration()
    {
        return ServiceControlCommand.HasHostEnrollmentMarker();
    }

    /// <summary>
    /// Restores a saved session with a 20-second limit. On success the first account validation is
    /// scheduled 5 s out; on failure, and only when the caller asked for a prompt, the login dialog
    /// follows. The refresh runs first so the buttons reflect the new login state before the dialog
    /// opens.
    /// </summary>
    private async Task InitializeAuthenticationAsync(bool promptWhenMissing)
    {
        if (_authClient is null) return;
        bool result;
        using (var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(20)))
        {
            result = await _authClient.RestoreSessionAsync(timeout.Token).ConfigureAwait(true);
        }
        _authenticated = result;
        _nextAccountValidationUtc = _authenticated
            ? DateTimeOffset.UtcNow.AddSeconds(5)
            : DateTimeOffset.MinValue;
        ApplyAuthenticationState();
        await RefreshAsync();
        if (promptWhenMissing && !result) await ShowLoginAsync();
    }

    /// <summary>
    /// Returns true in the host edition, so EnsureAuthenticatedAsync and its callers need no
    /// separate host branch. Otherwise it returns true only after LoginAsync completes; cancelling
    /// the dialog returns false without touching the current session state.
    /// </summary>
    private async Task<bool> ShowLoginAsync()
    {
        if (_hostEdition || _authClient is null) return true;
        using var dialog = new GameLoginDialog();
        if (dialog.ShowDialog(_window) != DialogResult.OK) return false;
        try
        {
            _window.SetAuthenticationBusy(true);
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(25));
            await _authClient.LoginAsync(dialog.Username, dialog.Password, timeout.Token).ConfigureAwait(true);
            _authenticated = true;
            // Clearing the flag lets a later revocation of the new session be handled again.
            _accountInvalidationHandled = false;
            _nextAccountValidationUtc = DateTimeOffset.UtcNow.AddSeconds(5);
            ApplyAuthenticationState();
            return true;
        }
        catch (Exception exception) when (exception is HttpRequestException or TaskCanceledException
                            or InvalidOperationException or InvalidDataException or JsonException)
        {
            _authenticated = false;
            ApplyAuthenticationState();
            // Network failures and timeouts get a fixed "cannot reach account server" text; other
            // listed failures show the exception's own message.
            var message = exception is HttpRequestException or TaskCanceledException
                ? "계정 서버에 연결할 수 없습니다. 인터넷 연결을 확인해 주세요."
                : exception.Message;
            MessageBox.Show(message, "Roze VPN Client", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return false;
        }
        finally
        {
            _window.SetAuthenticationBusy(false);
        }
    }

    /// <summary>
    /// Logout proceeds only on a Yes answer and only after the VPN has been turned off. If that
    /// disable fails or the elevation prompt is declined, the method returns and the session stays
    /// signed in.
    /// </summary>
    private async Task LogoutAsync()
    {
        if (_hostEdition || _authClient is null || !_authenticated) return;
        var result = MessageBox.Show(
            "로그아웃하면 이 PC에서 저장된 자동 로그인 정보가 삭제됩니다. 현재 VPN도 끌까요?",
            "Roze VPN Client",
            MessageBoxButtons.YesNo,
            MessageBoxIcon.Question,
            MessageBoxDefaultButton.Button2);
        if (result != DialogResult.Yes) return;
        if (!await SetVpnEnabledAsync(false).ConfigureAwait(true)) return;
        try
        {
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));
            await _authClient.LogoutAsync(timeout.Token).ConfigureAwait(true);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or
                                      InvalidDataException)
        {
            MessageBox.Show("저장된 로그인 정보를 완전히 지우지 못했습니다. Windows를 다시 로그인한 뒤 재시도해 주세요.",
                "Roze VPN Client", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return;
        }
        finally
        {
            _authenticated = false;
            ApplyAuthenticationState();
            await RefreshAsync();
        }
    }

    /// <summary>
    /// Admin-only and silent otherwise, because the menu item is hidden for everyone else. The
    /// confirmation shows the username returned by CreateAccountAsync rather than the typed one.
    /// </summary>
    private async Task ShowCreateAccountAsync()
    {
        if (_hostEdition || _authClient is null || !_authenticated || !_authClient.IsAdministrator) return;
        using var dialog = new CreateGameAccountDialog();
        if (dialog.ShowDialog(_window) != DialogResult.OK) return;
        try
        {
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(35));
            var username = await _authClient.CreateAccountAsync(
                dialog.Username, dialog.Password, timeout.Token).ConfigureAwait(true);
            MessageBox.Show(username + " 계정을 만들었습니다.", "Roze VPN Client",
                MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        catch (Exception exception) when (exception is HttpRequestException or TaskCanceledException
                            or InvalidOperationException or InvalidDataException or JsonException)
        {
            MessageBox.Show(exception is HttpRequestException or TaskCanceledException
                    ? "계정 서버에 연결할 수 없습니다. 인터넷 연결을 확인해 주세요."
                    : exception.Message,
                "Roze VPN Client", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    /// <summary>
    /// Runs synchronously and returns a completed task to fit the task-returning shape the window
    /// expects. Unlike account creation, a non-admin caller gets a warning box.
    /// </summary>
    private Task ShowAccountManagementAsync()
    {
        if (_hostEdition || _authClient is null || !_authenticated ||
            !_authClient.IsAdministrator)
        {
            MessageBox.Show("관리자 계정으로 로그인해야 계정을 관리할 수 있습니다.",
                "Roze VPN Client", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return Task.CompletedTask;
        }
        using var dialog = new AccountManagementDialog(_authClient);
        // The dialog gets its own icon copy, so disposing the dialog cannot affect _brandIcon.
        dialog.Icon = (Icon)_brandIcon.Clone();
        dialog.ShowDialog(_window);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Runs from each refresh, at most once per 5 s. A false result or GameAccountInvalidException
    /// ends the session through HandleInvalidatedAccountAsync. Network, timeout and parse failures
    /// only reschedule, so a flaky connection does not sign the user out.
    /// </summary>
    private async Task ValidateAccountIfDueAsync()
    {
        if (_hostEdition || _authClient is null || !_authenticated || _validatingAccount ||
            DateTimeOffset.UtcNow < _nextAccountValidationUtc)
        {
            return;
        }
        _validatingAccount = true;
        // The next attempt is scheduled before awaiting, so ticks arriving during a slow 10-second
        // validation are skipped both by this time and by _validatingAccount.
        _nextAccountValidationUtc = DateTimeOffset.UtcNow.AddSeconds(5);
        try
        {
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));
            if (!await _authClient.ValidateCurrentAccountAsync(timeout.Token).ConfigureAwait(true))
            {
                await HandleInvalidatedAccountAsync().ConfigureAwait(true);
            }
        }
        catch (Exception exception) when (exception is HttpRequestException or TaskCanceledException
            or InvalidDataException or JsonException)
        {
            _nextAccountValidationUtc = DateTimeOffset.UtcNow.AddSeconds(5);
        }
        catch (GameAccountInvalidException)
        {
            await HandleInvalidatedAccountAsync().ConfigureAwait(true);
        }
        finally
        {
            _validatingAccount = false;
        }
    }

    /// <summary>
    /// Clears the local and stored session, brings the window forward, tries to stop the VPN,
    /// reports the result, then offers a new login. The handled flag keeps repeated validation
    /// failures from stacking this sequence.
    /// </summary>
    private async Task HandleInvalidatedAccountAsync()
    {
        if (_accountInvalidationHandled) return;
        _accountInvalidationHandled = true;
        _authenticated = false;
        if (_authClient is not null)
        {
            // Storage and parse errors are swallowed so the VPN stop below still runs even if the
            // saved session cannot be cleared.
            try { await _authClient.InvalidateSessionAsync().ConfigureAwait(true); }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidDataException or JsonException)
            {
            }
        }
        ApplyAuthenticationState();
        ShowStatus();
        // The message text and icon depend on whether the VPN was stopped, so the user knows
        // whether manual action is still needed.
        var vpnStopped = await StopVpnAfterAccountInvalidationAsync().ConfigureAwait(true);
        MessageBox.Show(vpnStopped
                ? "관리자가 이 계정을 삭제하거나 비활성화했습니다. 서버 인증과 VPN 연결을 해제했으며 다시 로그인해야 합니다."
                : "관리자가 이 계정을 삭제하거나 비활성화했습니다. VPN을 자동으로 끄지 못했습니다. 관리자 권한 요청을 승인한 뒤 VPN 끄기를 눌러 연결을 종료해 주세요.",
            "Roze VPN Client", MessageBoxButtons.OK, vpnStopped ? MessageBoxIcon.Warning : MessageBoxIcon.Error);
        await ShowLoginAsync().ConfigureAwait(true);
    }

    /// <summary>
    /// Waits for any running elevated operation, polling every 200 ms for at most 2 minutes (up to
    /// 600 polls). If that operation is still busy at the deadline, it returns false without trying
    /// to disable.
    /// </summary>
    private async Task<bool> StopVpnAfterAccountInvalidationAsync()
    {
        var deadline = DateTimeOffset.UtcNow.AddMinutes(2);
        while (_controlBusy && DateTimeOffset.UtcNow < deadline)
        {
            await Task.Delay(TimeSpan.FromMilliseconds(200)).ConfigureAwait(true);
        }
        return !_controlBusy && await SetVpnEnabledAsync(false).ConfigureAwait(true);
    }

    /// <summary>
    /// A session counts as usable only after a fresh access token is obtained within 20 s. On
    /// failure the tray marks itself signed out and falls through to the login dialog, whose result
    /// becomes the return value.
    /// </summary>
    private async Task<bool> EnsureAuthenticatedAsync()
    {
        if (_hostEdition) return true;
        if (_authClient is not null && _authenticated)
        {
            try
            {
                using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(20));
                await _authClient.GetFreshAccessTokenAsync(timeout.Token).ConfigureAwait(true);
                return true;
            }
            catch (Exception exception) when (exception is HttpRequestException or TaskCanceledException
                                        or InvalidOperationException or InvalidDataException or JsonException)
            {
                _authenticated = false;
                ApplyAuthenticationState();
            }
        }
        return await ShowLoginAsync().ConfigureAwait(true);
    }

    /// <summary>
    /// Derives every account-related menu item and window state from _authenticated and the
    /// client's admin flag. The host edition keeps all account items hidden.
    /// </summary>
    private void ApplyAuthenticationState()
    {
        var username = _authenticated ? _authClient?.Username : null;
        var isAdmin = _authenticated && _authClient?.IsAdministrator == true;
        _loginItem.Visible = !_hostEdition && !_authenticated;
        _logoutItem.Visible = !_hostEdition && _authenticated;
        _createAccountItem.Visible = !_hostEdition && isAdmin;
        _manageAccountsItem.Visible = !_hostEdition && isAdmin;
        _logoutItem.Text = username is null ? "로그아웃" : username + " 로그아웃";
        _window.SetAuthenticationState(_authenticated, username, isAdmin);
    }

    /// <summary>
    /// Writes the current access token to an ephemeral file in the user's temporary directory.
    /// </summary>
    private async Task<string> CreateAccessTokenFileAsync()
    {
        // EnsureAuthenticatedAsync may have shown a login dialog; a false result or a missing
        // client ends the operation with a sign-in message.
        if (!await EnsureAuthenticatedAsync().ConfigureAwait(true) || _authClient is null)
            throw new InvalidOperationException("게임 계정 로그인이 필요합니다.");
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(20));
        var token = await _authClient.GetFreshAccessTokenAsync(timeout.Token).ConfigureAwait(true);
        // The "N" GUID format gives 32 hex digits with no dashes, so each call gets a distinct
        // file name. The callers delete the file in their finally blocks.
        var path = Path.Combine(Path.GetTempPath(),
            $"CyneLioAccessToken-{Guid.NewGuid():N}.tmp");
        await File.WriteAllTextAsync(path, token, new System.Text.UTF8Encoding(false),
            CancellationToken.None).ConfigureAwait(true);
        return path;
    }

    /// <summary>
    /// Issues a six-digit customer code through the elevated helper. The helper gets an empty
    /// result file and a token file; it writes either a result or an error JSON, and both files are
    /// deleted afterwards. On a reply ending in "[CODE-PAIR]" the user may accept one recovery
    /// rerun with recoverStalePair true; that rerun skips the confirmation and cannot trigger
    /// another recovery prompt.
    /// </summary>
    private async Task CreateCustomerCodeAsync(bool recoverStalePair = false)
    {
        if (_controlBusy) return;
        // The release check runs before the busy flag is set, so the update offer it may show does
        // not hold the control lock.
        if (!await EnsureCurrentReleaseAsync().ConfigureAwait(true)) return;
        _controlBusy = true;
        _window.SetControlState(false, false, true);
        var codePath = Path.Combine(Path.GetTempPath(),
            $"CyneLioCustomerCode-{Guid.NewGuid():N}.json");
        var accessTokenPath = string.Empty;
        var recoveryRequested = false;
        try
        {
            try
            {
                // CreateNew fails if the name already exists. The result path is therefore created
                // fresh by this user before the helper is given it.
                using (var guard = new FileStream(
                    codePath, FileMode.CreateNew, FileAccess.Write, FileShare.None, 1,
                    FileOptions.WriteThrough))
                {
                    await guard.FlushAsync().ConfigureAwait(true);
                }
                accessTokenPath = await CreateAccessTokenFileAsync().ConfigureAwait(true);
                // Returning here on "No" still goes through the outer finally, which deletes both
                // temporary files and clears the busy flag.
                if (!recoverStalePair &&
                    MessageBox.Show("새 6자리 코드를 발급합니다. 기존 연결 키는 유지되며, 이전에 발급만 하고 아직 입력하지 않은 코드는 무효가 됩니다. 계속할까요?",
                        "Roze VPN Client", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes) return;
                var startInfo = new ProcessStartInfo(Application.ExecutablePath)
                {
                    UseShellExecute = true,
                    Verb = "runas",
                    WindowStyle = ProcessWindowStyle.Hidden
                };
                // ArgumentList quotes each path separately, so temp paths with spaces reach the
                // helper as single arguments.
                startInfo.ArgumentList.Add("--create-customer-code");
                startInfo.ArgumentList.Add(codePath);
                startInfo.ArgumentList.Add(accessTokenPath);
                if (recoverStalePair) startInfo.ArgumentList.Add("--recover-stale-pair");
                using var process = Process.Start(startInfo) ??
                    throw new InvalidOperationException("관리자 권한 코드 발급 프로그램을 시작하지 못했습니다.");
                await process.WaitForExitAsync().ConfigureAwait(true);
                ThrowIfMachineMutationBusy(process.ExitCode);
                // A zero exit without the result file is treated as failure too, because the code
                // has to be read from that file.
                if (process.ExitCode != 0 || !File.Exists(codePath))
                {
                    if (process.ExitCode == ServiceControlCommand.CommandFileInvalidExitCode)
                        throw new InvalidOperationException("임시파일 경로를 확인하지 못했습니다. 프로그램을 종료한 뒤 같은 Windows 계정에서 관리자 권한으로 다시 실행해 주세요.");
                    var fileInfo = File.Exists(codePath) ? new FileInfo(codePath) : null;
                    if (fileInfo is { Length: > 0 and <= 4096 }) // never trust an arbitrary multi-GB file as a result/error message
                    {
                        var failureJson = await File.ReadAllTextAsync(codePath).ConfigureAwait(true);
                        using var failure = JsonDocument.Parse(failureJson);
                        // The helper's error text is used only when it is a JSON string named
                        // "Error"; any other content falls through to the generic message.
                        if (failure.RootElement.TryGetProperty("Error", out var message) &&
                            message.ValueKind == JsonValueKind.String)
                        {
                            throw new InvalidOperationException(message.GetString());
                        }
                    }
                    throw new InvalidOperationException("고객 연결 코드를 발급하지 못했습니다.");
                }
                var resultJson = await File.ReadAllTextAsync(codePath).ConfigureAwait(true);
                var result = JsonSerializer.Deserialize<CustomerCodeDisplay>(resultJson,
                    new JsonSerializerOptions { PropertyNameCaseInsensitive = true }) ??
                    throw new InvalidDataException("발급 서버가 잘못된 결과를 반환했습니다.");
                // For example, "012345" passes, while "12345" or "01234a" is rejected before any
                // dialog is shown.
                if (result.CustomerCode.Length != 6 || !result.CustomerCode.All(character => character is >= '0' and <= '9'))
                    throw new InvalidDataException("발급 서버가 올바른 6자리 연결 코드를 반환하지 않았습니다.");
                using var dialog = new CustomerCodeDialog(result);
                dialog.ShowDialog(_window);
            }
            catch (System.ComponentModel.Win32Exception exception) when (exception.NativeErrorCode == 1223)
            {
                MessageBox.Show("관리자 권한 요청을 취소했습니다.", "Roze VPN Client");
            }
            catch (Exception exception) when (!recoverStalePair &&
                exception.Message.EndsWith("[CODE-PAIR]", StringComparison.Ordinal))
            {
                recoveryRequested = MessageBox.Show(
                    "서버에서 기존 연결을 사용할 수 없다고 응답했습니다. 기존 PC 설정을 백업하고 현재 로그인한 계정으로 새 연결을 만들까요?\n\n새 연결이 만들어지면 호스트 프로그램에 새 6자리 코드를 입력해야 합니다. 기존 서버 연결 키는 폐기하지 않습니다.",
                    "Roze VPN Client - 연결 복구", MessageBoxButtons.YesNo,
                    MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) == DialogResult.Yes;
            }
            catch (Exception exception)
            {
                MessageBox.Show(exception.Message, "Roze VPN Client", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
        finally
        {
            // accessTokenPath stays empty when token creation was never reached, so the length
            // check skips it. Delete failures are ignored so they cannot mask the original error.
            foreach (var path in new[] { codePath, accessTokenPath })
            {
                if (path.Length == 0) continue;
                try { File.Delete(path); }
                catch (Exception cleanupException) when (cleanupException is IOException or UnauthorizedAccessException)
                {
                }
            }
            _controlBusy = false;
            await RefreshAsync().ConfigureAwait(true);
        }
        // The recovery call comes after finally has cleared _controlBusy. Otherwise its first
        // guard would see the flag still set and return.
        if (recoveryRequested)
            await CreateCustomerCodeAsync(recoverStalePair: true).ConfigureAwait(true);
    }

    /// <summary>
    /// Permanently revokes the customer pair through the elevated helper after a confirmation that
    /// defaults to "No". Unlike issuing a code, there is no release check; it still needs a fresh
    /// access token file.
    /// </summary>
    private async Task RevokeCustomerPairAsync()
    {
        if (_controlBusy) return;
        if (MessageBox.Show("현재 고객 연결을 끊고 서버의 연결 키를 영구 폐기합니다. VPN도 꺼집니다. 계속할까요?",
                "Roze VPN Client", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes) return;
        _controlBusy = true;
        _window.SetControlState(false, false, true);
        var accessTokenPath = string.Empty;
        try
        {
            accessTokenPath = await CreateAccessTokenFileAsync().ConfigureAwait(true);
            var startInfo = new ProcessStartInfo(Application.ExecutablePath)
            {
                UseShellExecute = true,
                Verb = "runas",
                WindowStyle = ProcessWindowStyle.Hidden
            };
            startInfo.ArgumentList.Add("--revoke-customer-pair");
            startInfo.ArgumentList.Add(accessTokenPath);
            using var process = Process.Start(startInfo) ??
                throw new InvalidOperationException("관리자 권한 키 폐기 프로그램을 시작하지 못했습니다.");
            await process.WaitForExitAsync().ConfigureAwait(true);
            ThrowIfMachineMutationBusy(process.ExitCode);
            if (process.ExitCode != 0) throw new InvalidOperationException("연결 키를 폐기하지 못했습니다. 인터넷 연결을 확인한 뒤 다시 시도해 주세요.");
            MessageBox.Show("고객 연결 키를 폐기했고 VPN을 껐습니다.", "Roze VPN Client", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        catch (System.ComponentModel.Win32Exception exception) when (exception.NativeErrorCode == 1223)
        {
            MessageBox.Show("관리자 권한 요청을 취소했습니다.", "Roze VPN Client");
        }
        catch (Exception exception)
        {
            MessageBox.Show(exception.Message, "Roze VPN Client", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        finally
        {
            // The token file is removed here only if it was created.
            if (accessTokenPath.Length > 0) File.Delete(accessTokenPath);
            _controlBusy = false;
            await RefreshAsync().ConfigureAwait(true);
        }
    }

    /// <summary>
    /// Writes the host's connection code to a fresh temporary file and has the elevated helper
    /// enroll it. Distinct exit codes mean "machine busy", "host update required" and other
    /// failures; the code file is deleted in every case.
    /// </summary>
    private async Task EnrollHostCodeAsync()
    {
        if (_controlBusy) return;
        if (!await EnsureCurrentReleaseAsync().ConfigureAwait(true)) return;
        // Read the code before prompting for Windows elevation, so a user fixing a typo does not
        // have to approve a second privileged prompt just to re-open the form.
        using var dialog = new HostConnectionCodeDialog();
        if (dialog.ShowDialog(_window) != DialogResult.OK) return;

        _controlBusy = true;
        _enrollHostItem.Enabled = false;
        _window.SetControlState(false, false, true);
        var codePath = Path.Combine(Path.GetTempPath(), $"CyneLioHostCode-{Guid.NewGuid():N}.txt");
        try
        {
            // CreateNew with no sharing means the file is new and not open elsewhere while it is
            // written. The code is written without a byte-order mark.
            using (var stream = new FileStream(
                codePath, FileMode.CreateNew, FileAccess.Write, FileShare.None, 128, FileOptions.WriteThrough))
            using (var writer = new StreamWriter(stream, new System.Text.UTF8Encoding(false)))
            {
                await writer.WriteAsync(dialog.ConnectionCode).ConfigureAwait(true);
            }

            var startInfo = new ProcessStartInfo(Application.ExecutablePath)
            {
                UseShellExecute = true,
                Verb = "runas",
                WindowStyle = ProcessWindowStyle.Hidden
            };
            startInfo.ArgumentList.Add("--enroll-host-code-file");
            startInfo.ArgumentList.Add(codePath);
            using var process = Process.Start(startInfo) ??
                throw new InvalidOperationException("관리자 권한 연결 프로그램을 시작하지 못했습니다.");
            await process.WaitForExitAsync().ConfigureAwait(true);
            ThrowIfMachineMutationBusy(process.ExitCode);
            // This exit code gets a specific "update the host program first" message instead of
            // the generic expired-code text.
            if (process.ExitCode == ServiceControlCommand.HostUpdateRequiredExitCode)
            {
                throw new InvalidOperationException(
                    "호스트 프로그램 업데이트가 필요합니다. 최신 버전을 설치한 뒤 연결 코드를 다시 입력해 주세요.\n" +
                    "https://vendor.example/downloads/roze-vpn-host-latest.exe");
            }
            if (process.ExitCode != 0)
            {
                throw new InvalidOperationException(
                    "연결 코드를 적용하지 못했습니다. 코드가 만료되었거나 이미 한 번 사용됐을 수 있습니다. 클라이언트 PC에서 6자리 코드를 다시 발급한 뒤 새 번호를 입력해 주세요.");
            }
            MessageBox.Show(
                "새 호스트 연결을 저장했습니다. 클라이언트 PC가 켜져 있으면 자동으로 연결됩니다.",
                "Roze VPN Host", MessageBoxButtons.OK, MessageBoxIcon.Information);
            // The pause separates the success box from the refresh in finally by at least 750 ms.
            await Task.Delay(750).ConfigureAwait(true);
        }
        catch (System.ComponentModel.Win32Exception exception) when (exception.NativeErrorCode == 1223)
        {
            MessageBox.Show("관리자 권한 요청을 취소했습니다.", "Roze VPN Host");
        }
        catch (Exception exception)
        {
            MessageBox.Show(exception.Message, "Roze VPN Host", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        finally
        {
            // The temporary code file is deleted whether or not enrollment succeeded.
            File.Delete(codePath);
            _controlBusy = false;
            await RefreshAsync().ConfigureAwait(true);
        }
    }

    /// <summary>
    /// Returns true only when a check succeeds and reports no newer version. A missing updater, a
    /// network or validation failure, a timeout and an available update all return false, so VPN
    /// start and code operations stop until the product is current.
    /// </summary>
    private async Task<bool> EnsureCurrentReleaseAsync()
    {
        var editionName = _hostEdition ? "호스트" : "클라이언트";
        var downloadUrl = _hostEdition
            ? "https://vendor.example/downloads/roze-vpn-host-latest.exe"
            : "https://vendor.example/downloads/roze-vpn-client-latest.exe";
        if (_onlineUpdater is null)
        {
            MessageBox.Show(
                $"{editionName} 업데이트를 확인할 수 없는 설치본입니다. 최신 설치 파일로 업데이트한 뒤 다시 시도해 주세요.\n{downloadUrl}",
                "Roze VPN 업데이트 필요", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return false;
        }
        try
        {
            // Linked to _updateLifetime, so tray exit cancels the check as well as the 20-second
            // limit does.
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(_updateLifetime.Token);
            timeout.CancelAfter(TimeSpan.FromSeconds(20));
            var result = await _onlineUpdater.CheckAsync(timeout.Token).ConfigureAwait(true);
            if (!result.IsUpdateAvailable) return true;
            // A malformed update server can report a newer version without a manifest; never present
            // an empty "필수 업데이트" prompt (or continue the operation with no manifest to install).
            if (result.Manifest is null)
            {
                // The exception is caught by the filter below, so a missing manifest ends in the
                // same warning and false result as a failed check.
                throw new UpdateValidationException("The required update manifest is missing.");
            }
            _availableUpdate = result.Manifest;
            SetUpdateUiState();
            MessageBox.Show(
                $"{editionName} 버전 {result.Manifest.Version} 업데이트가 필요합니다. 업데이트가 끝날 때까지 " +
                "연결 코드 발급·입력과 VPN 시작을 할 수 없습니다.",
                "Roze VPN 업데이트 필요", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            await OfferUpdateAsync(result.Manifest).ConfigureAwait(true);
            // This is false even after the offer. An accepted install exits the tray, and a
            // declined one must not let the operation continue.
            return false;
        }
        catch (Exception exception) when (exception is HttpRequestException or IOException
            or UpdateValidationException or OperationCanceledException)
        {
            MessageBox.Show(
                $"필수 업데이트를 안전하게 확인하지 못했습니다. 인터넷 연결을 확인한 뒤 다시 시도하거나 최신 설치 파일을 사용해 주세요.\n{downloadUrl}",
                "Roze VPN 업데이트 확인 실패",
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return false;
        }
    }

    /// <summary>
    /// Background check 5 s after start. It does nothing if an operation is still busy, an update
    /// is already known or a manual check is running, and it swallows its own failures.
    /// </summary>
    private async Task RunAutomaticUpdateCheckAsync()
    {
        try
        {
            // The delay takes the lifetime token, so an exit during the first 5 s ends here with
            // OperationCanceledException, which is swallowed below.
            await Task.Delay(TimeSpan.FromSeconds(5), _updateLifetime.Token).ConfigureAwait(true);
            if (_hostEdition)
            {
                // Do not race a newly issued, single-use host code against a self-update that was
                // already running during the tray's first five seconds. Check a bounded number of
                // times, avoid an immediate menu burst, and never call EnsureCurrentReleaseAsync while
                // an enrollment/VPN mutation is still holding the shared service mutex.
                for (var attempt = 0; attempt < 30 && _controlBusy; attempt++)
                {
                    await Task.Delay(TimeSpan.FromSeconds(1), _updateLifetime.Token).ConfigureAwait(true);
                }
            }
            // In the host edition _controlBusy can still be true after the 30 one-second waits; in
            // that case the automatic check is skipped entirely.
            if (_controlBusy || _availableUpdate is not null || _updateBusy) return;
            await EnsureCurrentReleaseAsync().ConfigureAwait(true);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception exception) when (exception is HttpRequestException or IOException or
                                          UpdateValidationException)
        {
        }
    }

    /// <summary>
    /// Manual check. The showResult flag decides whether "up to date", timeout and failure boxes
    /// appear. _availableUpdate is overwritten with the new result, so a stale offer is cleared
    /// when the server no longer reports one.
    /// </summary>
    private async Task CheckForUpdatesAsync(bool showResult)
    {
        if (_updateBusy) return;
        if (_onlineUpdater is null)
        {
            if (showResult)
                MessageBox.Show(_updateUnavailableReason, "Roze VPN 업데이트",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        _updateBusy = true;
        SetUpdateUiState();
        try
        {
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(_updateLifetime.Token);
            timeout.CancelAfter(TimeSpan.FromSeconds(20));
            // Without ConfigureAwait the await still resumes on the UI context, as the
            // ConfigureAwait(true) calls elsewhere do.
            var result = await _onlineUpdater.CheckAsync(timeout.Token);
            _availableUpdate = result.Manifest;
            SetUpdateUiState();
            if (!result.IsUpdateAvailable || result.Manifest is null)
            {
                if (showResult)
                {
                    MessageBox.Show($"현재 최신 버전({_onlineUpdater.Product.InstalledVersion})을 사용하고 있습니다.",
                        "Roze VPN 업데이트", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                return;
            }
            await OfferUpdateAsync(result.Manifest);
        }
        catch (OperationCanceledException) when (!_updateLifetime.IsCancellationRequested)
        {
            if (showResult)
                MessageBox.Show("업데이트 확인 시간이 초과되었습니다. 인터넷 연결을 확인한 뒤 다시 시도해 주세요.",
                    "Roze VPN 업데이트", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
        catch (Exception exception) when (exception is HttpRequestException or IOException or
                                          UpdateValidationException)
        {
            if (showResult)
                MessageBox.Show("필수 업데이트를 안전하게 확인하지 못했습니다. VPN을 시작할 수 없으니 인터넷 연결을 확인한 뒤 다시 시도해 주세요.",
                    "Roze VPN 업데이트", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        finally
        {
            // This finally also runs after OfferUpdateAsync has exited the tray, which is why
            // SetUpdateUiState first checks whether the window is disposed.
            _updateBusy = false;
            SetUpdateUiState();
        }
    }

    /// <summary>
    /// After the user agrees, the update is checked against the activity guard, downloaded with a
    /// progress dialog and checked against the guard again. After a second confirmation, an
    /// elevated bootstrap helper is started with the downloaded files and this process id, and the
    /// tray exits.
    /// </summary>
    private async Task OfferUpdateAsync(VerifiedUpdateManifest manifest)
    {
        var result = MessageBox.Show(
            $"Roze VPN {manifest.Version} 업데이트가 있습니다.\n\n" +
            (_hostEdition
                ? "아이온2 실행 중에도 설치할 수 있습니다. 업데이트 중에는 기존 회선 공유 연결이 잠시 끊길 수 있습니다. 지금 다운로드할까요?"
                : "설치하려면 아이온2와 VPN을 먼저 종료해야 합니다. 지금 다운로드할까요?"),
            "Roze VPN 업데이트", MessageBoxButtons.YesNo,
            MessageBoxIcon.Information, MessageBoxDefaultButton.Button2);
        if (result != DialogResult.Yes) return;
        // GetBlockReason returns null when nothing blocks; otherwise its text is shown and the
        // update stops before any download.
        var preDownloadBlocker = UpdateActivityGuard.GetBlockReason(
            _hostEdition ? UpdateEdition.Host : UpdateEdition.Client);
        if (preDownloadBlocker is not null)
        {
            MessageBox.Show(preDownloadBlocker, "Roze VPN 업데이트",
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        using var downloadDialog = new UpdateDownloadDialog();
        DownloadedUpdate downloaded;
        try
        {
            // The progress dialog is owned by the status window only when that window is visible.
            downloadDialog.Show(_window.Visible ? _window : null);
            // The null-forgiving operator holds because both shown callers return earlier when
            // _onlineUpdater is null.
            downloaded = await _onlineUpdater!.DownloadAsync(
                manifest, downloadDialog.Progress, downloadDialog.CancellationToken);
        }
        catch (OperationCanceledException)
        {
            MessageBox.Show("업데이트 다운로드를 취소했습니다.", "Roze VPN 업데이트",
                MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        finally
        {
            // The progress dialog is closed whether the download completed, was cancelled or
            // threw.
            downloadDialog.Close();
        }

        // The guard is checked again because the blocking state may change while the download
        // runs.
        var postDownloadBlocker = UpdateActivityGuard.GetBlockReason(
            _hostEdition ? UpdateEdition.Host : UpdateEdition.Client);
        if (postDownloadBlocker is not null)
        {
            MessageBox.Show(
                postDownloadBlocker + "\n\n다운로드한 파일은 검증된 캐시에 보관되며 다음 시도 때 다시 사용됩니다.",
                "Roze VPN 업데이트", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        if (MessageBox.Show(
                "업데이트 파일의 서명과 SHA-256 검증을 마쳤습니다.\n" +
                "관리자 권한으로 한 번 더 검증한 뒤 설치 프로그램을 시작하며, Roze VPN 창은 종료됩니다. 계속할까요?",
                "Roze VPN 업데이트", MessageBoxButtons.YesNo,
                MessageBoxIcon.Information, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
        {
            return;
        }

        try
        {
            var helperPath = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
                "CyneLio",
                "CyneLio.UpdateBootstrap.exe");
            // The helper is rejected if it is missing or if its path is a reparse point such as a
            // symbolic link or junction.
            if (!File.Exists(helperPath) ||
                (File.GetAttributes(helperPath) & FileAttributes.ReparsePoint) != 0)
            {
                throw new InvalidOperationException(
                    "업데이트 실행 파일이 설치되지 않았습니다. 최신 전체 설치 파일로 한 번 업데이트해 주세요.");
            }
            var startInfo = new ProcessStartInfo(helperPath)
            {
                UseShellExecute = true,
                Verb = "runas",
                WindowStyle = ProcessWindowStyle.Normal,
                ArgumentList = { "--stage-online-update", downloaded.ManifestPath, downloaded.InstallerPath },
            };
            startInfo.ArgumentList.Add(Environment.ProcessId.ToString(System.Globalization.CultureInfo.InvariantCulture));
            using var process = Process.Start(startInfo) ??
                throw new InvalidOperationException("업데이트 검증 프로그램을 시작하지 못했습니다.");
            // The tray exits right after the helper starts and does not wait for it.
            ExitThread();
        }
        catch (System.ComponentModel.Win32Exception exception) when (exception.NativeErrorCode == 1223)
        {
            MessageBox.Show("관리자 권한 요청을 취소하여 업데이트하지 않았습니다.", "Roze VPN 업데이트",
                MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        catch (InvalidOperationException exception)
        {
            MessageBox.Show(exception.Message, "Roze VPN 업데이트", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    /// <summary>
    /// Rebuilds the update item's label, enabled state and window state from _updateBusy and
    /// _availableUpdate. It returns early once the window is disposed, because a finally block may
    /// call it after ExitThread.
    /// </summary>
    private void SetUpdateUiState()
    {
        if (_window.IsDisposed) return;
        // There are three labels: checking while busy, plain "check" when no update is known, and
        // "update available" with the version otherwise.
        var label = _updateBusy
            ? "업데이트 확인 중…"
            : (_availableUpdate is null ? "업데이트 확인" : $"업데이트 설치 가능 ({_availableUpdate.Version})");
        _checkUpdateItem.Text = label;
        _checkUpdateItem.Enabled = !_updateBusy;
        _window.SetUpdateState(_updateBusy, _availableUpdate?.Version.ToString());
    }

    /// <summary>
    /// Writes a diagnostics report to the desktop through an elevated PowerShell script. Any
    /// existing report is first moved to a unique backup name. The new file must exist, be at least
    /// 64 bytes and be recent, and only then is the backup deleted; any failure restores the
    /// previous report.
    /// </summary>
    private async Task StartDiagnosticsAsync()
    {
        if (_diagnosticsBusy) return;
        var diagnosticsScript = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "CyneLio",
            "Collect-RozeVPNDiagnostics.ps1");
        var desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
        // The desktop path must be non-empty, fully qualified and existing before any file is
        // moved.
        if (string.IsNullOrWhiteSpace(desktop) ||
            !Path.IsPathFullyQualified(desktop) ||
            !Directory.Exists(desktop))
        {
            MessageBox.Show("Windows 바탕 화면 경로를 찾지 못해 진단 파일을 만들 수 없습니다.",
                "Roze VPN", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return;
        }
        var output = Path.Combine(desktop, "RozeVPN-Diagnostics.txt");
        if (!File.Exists(diagnosticsScript))
        {
            MessageBox.Show("진단 도구가 설치되지 않았습니다.", "Roze VPN"); return;
        }
        // The backup name adds ".previous.", 32 hex digits and ".tmp" to the report name, so it
        // cannot collide with an earlier leftover backup.
        var previousOutput = output + $".previous.{Guid.NewGuid():N}.tmp";
        var outputPrepared = false;
        var previousOutputMoved = false;
        _diagnosticsBusy = true;
        try
        {
            if (File.Exists(output))
            {
                File.Move(output, previousOutput);
                previousOutputMoved = true;
            }
            // This is set only after a successful move, or when there was nothing to move. If the
            // move itself throws, the rollback leaves the original report alone.
            outputPrepared = true;
            var system = Environment.GetFolderPath(Environment.SpecialFolder.System);
            // PowerShell is started by its full path under the Windows system folder rather than
            // by name.
            var powerShell = Path.Combine(
                system, "WindowsPowerShell", "v1.0", "powershell.exe");
            var startInfo = new ProcessStartInfo(powerShell)
            {
                UseShellExecute = true,
                Verb = "runas",
                WindowStyle = ProcessWindowStyle.Hidden,
            };
            // Each argument goes into ArgumentList separately, so the script and output paths are
            // passed intact even when they contain spaces.
            foreach (var argument in new[]
            {
                "-NoLogo", "-NoProfile", "-NonInteractive", "-ExecutionPolicy", "Bypass",
                "-WindowStyle", "Hidden", "-File", diagnosticsScript, "-OutputPath", output,
            })
            {
                startInfo.ArgumentList.Add(argument);
            }
            // The start time is taken before launch and used to reject a stale report: with a
            // start at t, a file written at t−1.5 s passes and one written at t−3 s fails.
            var startedUtc = DateTime.UtcNow;
            using var process = Process.Start(startInfo) ??
                throw new InvalidOperationException("진단 프로그램을 시작하지 못했습니다.");
            using var timeout = new CancellationTokenSource(TimeSpan.FromMinutes(3));
            try
            {
                await process.WaitForExitAsync(timeout.Token).ConfigureAwait(true);
            }
            catch (OperationCanceledException)
            {
                // Kill errors are ignored because the process may already have exited; the timeout
                // is still reported.
                try { process.Kill(entireProcessTree: true); }
                catch { }
                throw new TimeoutException("진단 파일 생성 시간이 3분을 초과했습니다.");
            }
            if (process.ExitCode != 0)
            {
                throw new InvalidOperationException(
                    $"진단 프로그램이 오류 코드 {process.ExitCode}(으)로 종료되었습니다.");
            }
            var fileInfo = new FileInfo(output);
            if (!fileInfo.Exists || fileInfo.Length < 64 || fileInfo.LastWriteTimeUtc < startedUtc.AddSeconds(-2))
                throw new InvalidDataException("새 진단 파일이 정상적으로 생성되지 않았습니다.");
            // Clearing previousOutputMoved after the backup is deleted means an exception from
            // here on does not try to restore a backup that no longer exists.
            TryDeleteDiagnosticFile(previousOutput);
            previousOutputMoved = false;
            MessageBox.Show(
                $"진단 파일을 만들었습니다. 아래 파일을 지원 담당자에게 보내 주세요.\n\n{output}",
                "Roze VPN", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        catch (System.ComponentModel.Win32Exception exception) when (exception.NativeErrorCode == 1223)
        {
            RollBackDiagnosticOutput(output, previousOutput, outputPrepared, previousOutputMoved);
            MessageBox.Show("완전한 진단 파일을 만들려면 관리자 권한 요청을 승인해야 합니다.",
                "Roze VPN", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        catch (Exception exception)
        {
            RollBackDiagnosticOutput(output, previousOutput, outputPrepared, previousOutputMoved);
            MessageBox.Show("진단 파일을 만들지 못했습니다. Windows 보안을 끄지 말고 이 오류를 지원 담당자에게 알려 주세요.\n\n" + exception.Message,
                "Roze VPN", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        finally
        {
            _diagnosticsBusy = false;
        }
    }

    /// <summary>
    /// Undoes a failed diagnostics run: it deletes whatever report was produced, then moves the
    /// backup back over the report name. It does nothing if the run never got past moving the old
    /// report.
    /// </summary>
    private static void RollBackDiagnosticOutput(
        string output,
        string previousOutput,
        bool outputPrepared,
        bool previousOutputMoved)
    {
        if (!outputPrepared) return;
        TryDeleteDiagnosticFile(output);
        // Restoring is skipped when there was no backup or it has already gone.
        if (!previousOutputMoved || !File.Exists(previousOutput)) return;
        try { File.Move(previousOutput, output, overwrite: true); }
        catch (Exception exception)
            when (exception is IOException or UnauthorizedAccessException or System.Security.SecurityException)
        {
            // The previous result remains available as a hidden backup if Windows denies restoration.
        }
    }

    /// <summary>
    /// File.Delete on a missing file does nothing, so this only has to absorb access and I/O
    /// errors.
    /// </summary>
    private static void TryDeleteDiagnosticFile(string path)
    {
        try { File.Delete(path); }
        catch (Exception exception)
            when (exception is IOException or UnauthorizedAccessException or System.Security.SecurityException)
        {
        }
    }

    /// <summary>
    /// Starts the 60-minute quality-recording script in a visible, unelevated PowerShell and does
    /// not wait for it or check its result. It only verifies first that the script is installed
    /// under Program Files.
    /// </summary>
    private static void StartQualityTest()
    {
        var script = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
            "CyneLio", "Measure-RozeVpnGameQuality.ps1");
        if (!File.Exists(script)) { MessageBox.Show("게임 품질 기록 도구가 설치되지 않았습니다.", "Roze VPN"); return; }
        // powershell.exe is resolved by the shell here, and the script path is quoted by hand
        // inside the Arguments string.
        Process.Start(new ProcessStartInfo("powershell.exe")
        {
            UseShellExecute = true,
            Arguments = $"-NoProfile -ExecutionPolicy Bypass -File \"{script}\" -DurationMinutes 60",
        });
    }
}

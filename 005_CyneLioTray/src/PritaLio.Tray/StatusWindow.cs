/*
 * Implements a status window for the VPN tray app. It shows connection state and telemetry, and
 * passes every button and checkbox action to async callbacks supplied by the owner. The owner
 * pushes state in through four setters: control state, update state, authentication state and busy
 * flag, and status. These share private flags for role, busy and authentication. Whichever setter
 * runs last recomputes which role-gated controls are enabled. UpdateStatus also refreshes the role
 * from the status. Closing the window only hides it unless Windows is shutting down or the
 * application is exiting.
 */
namespace PritaLio.Tray;

/// <summary>
/// Carries a customer pairing code together with its pair id and expiry time. WasRecovered defaults
/// to false.
/// </summary>
internal sealed record CustomerCodeDisplay(Guid PairId, string CustomerCode, DateTimeOffset ExpiresUtc, bool WasRecovered = false);

/// <summary>
/// Creates its controls once in the constructor and only changes their text, visibility and enabled
/// state afterwards.
/// </summary>
internal sealed class StatusWindow : Form
{
    private readonly Label _account;
    private readonly Button _login, _logout, _createAccount, _manageAccounts;
    private readonly Label _status, _detail, _peer, _relay, _transportPath, _publicIp, _latency, _throughput, _transportQueue;
    private readonly Button _enableButton, _disableButton, _checkUpdate;
    private readonly CheckBox _leakProtection;
    private readonly CheckBox _aion2Only;
    private readonly Button _createCustomerCode;
    private readonly Button _revokeCustomerPair;
    private readonly Button _enrollHostCode;
    /// <summary>
    /// Set only while UpdateStatus assigns Checked, so the CheckedChanged handlers can tell
    /// code-driven changes from user clicks.
    /// </summary>
    private bool _updatingLeakProtection;
    private bool _updatingTrafficMode;
    /// <summary>
    /// _busy comes from SetControlState and _authenticated from SetAuthenticationState. The role
    /// flags start from the edition and are replaced whenever a status carries a Role.
    /// </summary>
    private bool _clientRole, _exitRole, _busy, _authenticationBusy, _authenticated;
    private readonly bool _hostEdition;

    public StatusWindow(
        Func<Task> enableVpn,
        Func<Task> disableVpn,
        Func<bool, Task> setLeakProtection,
        Func<bool, Task> setTrafficMode,
        Func<Task> createCustomerCode,
        Func<Task> revokeCustomerPair,
        Func<Task> enrollHostCode,
        Func<Task> login,
        Func<Task> logout,
        Func<Task> createAccount,
        Func<Task> manageAccounts,
        Func<Task> checkForUpdates,
        bool hostEdition)
    {
        _account = new Label { AutoSize = true };
        _login = new Button { Text = "로그인", AutoSize = true };
        _logout = new Button { Text = "로그아웃", AutoSize = true };
        _createAccount = new Button { Text = "계정 생성", AutoSize = true, Visible = false };
        _manageAccounts = new Button { Text = "계정·사용량 관리", AutoSize = true, Visible = false };
        _status = new Label { AutoSize = true, Font = new Font("Segoe UI", 18, FontStyle.Bold) };
        _detail = new Label { AutoSize = true, MaximumSize = new Size(420, 0) };
        _peer = new Label { AutoSize = true };
        _relay = new Label { AutoSize = true };
        _transportPath = new Label { AutoSize = true };
        _publicIp = new Label { AutoSize = true };
        _latency = new Label { AutoSize = true };
        _throughput = new Label { AutoSize = true };
        _transportQueue = new Label { AutoSize = true };
        _enableButton = new Button { Text = "VPN 켜기", AutoSize = true };
        _disableButton = new Button { Text = "VPN 끄기", AutoSize = true };
        _checkUpdate = new Button { Text = "업데이트 확인", AutoSize = true };
        _leakProtection = new CheckBox
        {
            Text = "IP 유출 방지 모드 (장애 시 원래 회선 차단)",
            AutoSize = true,
            Margin = new Padding(0, 14, 0, 0)
        };
        _aion2Only = new CheckBox
        {
            Text = "아이온2 전용 VPN (Purple·일반 인터넷 제외)",
            AutoSize = true,
            Margin = new Padding(0, 8, 0, 0)
        };
        _createCustomerCode = new Button
        {
            Text = "고객 연결 코드 발급",
            AutoSize = true,
            Margin = new Padding(0, 14, 0, 0)
        };
        _revokeCustomerPair = new Button
        {
            Text = "고객 연결 해제·키 폐기",
            AutoSize = true,
            Margin = new Padding(8, 14, 0, 0)
        };
        _enrollHostCode = new Button
        {
            Text = "연결 코드 입력/변경",
            AutoSize = true,
            Margin = new Padding(0, 14, 0, 0),
            Visible = false
        };
        _hostEdition = hostEdition;

        Text = "Roze VPN";
        // The host edition leaves out the account row, so its window is 75 pixels shorter.
        ClientSize = new Size(520, hostEdition ? 515 : 590);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;

        var root = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, Padding = new Padding(22), WrapContents = false };
        var buttons = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.LeftToRight, Margin = new Padding(0, 18, 0, 0) };
        buttons.Controls.Add(_enableButton);
        buttons.Controls.Add(_disableButton);
        buttons.Controls.Add(_checkUpdate);
        // ConfigureAwait(true) resumes on the UI thread, so anything the callback's continuation
        // touches on this form stays on the thread that owns it.
        _enableButton.Click += async (_, _) => await enableVpn().ConfigureAwait(true);
        _disableButton.Click += async (_, _) => await disableVpn().ConfigureAwait(true);
        _checkUpdate.Click += async (_, _) => await checkForUpdates().ConfigureAwait(true);
        // CheckedChanged fires for programmatic changes too. Without this guard, UpdateStatus
        // syncing the box from the status would send the setting straight back through the
        // callback.
        _leakProtection.CheckedChanged += async (_, _) =>
        {
            if (!_updatingLeakProtection)
            {
                await setLeakProtection(_leakProtection.Checked).ConfigureAwait(true);
            }
        };
        _aion2Only.CheckedChanged += async (_, _) =>
        {
            if (!_updatingTrafficMode)
            {
                await setTrafficMode(_aion2Only.Checked).ConfigureAwait(true);
            }
        };
        _createCustomerCode.Click += async (_, _) => await createCustomerCode().ConfigureAwait(true);
        _revokeCustomerPair.Click += async (_, _) => await revokeCustomerPair().ConfigureAwait(true);
        _enrollHostCode.Click += async (_, _) => await enrollHostCode().ConfigureAwait(true);
        _login.Click += async (_, _) => await login().ConfigureAwait(true);
        _logout.Click += async (_, _) => await logout().ConfigureAwait(true);
        _createAccount.Click += async (_, _) => await createAccount().ConfigureAwait(true);
        _manageAccounts.Click += async (_, _) => await manageAccounts().ConfigureAwait(true);

        // The edition only sets the starting roles. UpdateStatus overwrites both as soon as a
        // status reports a role.
        _clientRole = !hostEdition;
        _exitRole = hostEdition;
        _enrollHostCode.Visible = hostEdition;

        // Only the client edition gets the login row. Logout stays hidden until
        // SetAuthenticationState reports a signed-in user.
        if (!hostEdition)
        {
            var account = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.LeftToRight, Margin = new Padding(0, 0, 0, 14) };
            _account.Text = "게임 계정: 로그인 필요";
            _account.Margin = new Padding(0, 6, 12, 0);
            _logout.Visible = false;
            account.Controls.Add(_account);
            account.Controls.Add(_login);
            account.Controls.Add(_logout);
            account.Controls.Add(_createAccount);
            account.Controls.Add(_manageAccounts);
            root.Controls.Add(account);
        }
        root.Controls.Add(_status);
        root.Controls.Add(_detail);
        // Seven rows in one column, one row per telemetry label, in the order they are added.
        var telemetry = new TableLayoutPanel { AutoSize = true, ColumnCount = 1, RowCount = 7, Margin = new Padding(0, 16, 0, 0) };
        telemetry.Controls.Add(_peer);
        telemetry.Controls.Add(_relay);
        telemetry.Controls.Add(_transportPath);
        telemetry.Controls.Add(_publicIp);
        telemetry.Controls.Add(_latency);
        telemetry.Controls.Add(_throughput);
        telemetry.Controls.Add(_transportQueue);
        root.Controls.Add(telemetry);
        root.Controls.Add(_leakProtection);
        root.Controls.Add(_aion2Only);
        var customerButtons = new FlowLayoutPanel
        {
            AutoSize = true,
            FlowDirection = FlowDirection.LeftToRight,
            Margin = new Padding(0)
        };
        customerButtons.Controls.Add(_createCustomerCode);
        customerButtons.Controls.Add(_revokeCustomerPair);
        root.Controls.Add(customerButtons);
        root.Controls.Add(_enrollHostCode);
        root.Controls.Add(buttons);
        Controls.Add(root);

        // A user close hides the form instead of disposing it, so the same instance can be shown
        // again later. Only a Windows shutdown or an Application.Exit call lets it really close.
        FormClosing += (_, eventArgs) =>
        {
            if (eventArgs.CloseReason is CloseReason.WindowsShutDown or CloseReason.ApplicationExitCall) return;
            eventArgs.Cancel = true;
            Hide();
        };
    }

    /// <summary>
    /// The VPN on and off buttons take their enabled state straight from the arguments. The other
    /// controls combine busy with the stored role and authentication flags. Leak protection stays
    /// disabled while _aion2Only is checked, so the two settings cannot both be edited at once.
    /// </summary>
    public void SetControlState(bool enableAvailable, bool disableAvailable, bool busy)
    {
        _busy = busy;
        _enableButton.Enabled = enableAvailable;
        _disableButton.Enabled = disableAvailable;
        _leakProtection.Enabled = !busy && _clientRole && _authenticated && !_aion2Only.Checked;
        _aion2Only.Enabled = !busy && _clientRole && _authenticated;
        _createCustomerCode.Enabled = !busy && _clientRole && _authenticated;
        _revokeCustomerPair.Enabled = !busy && _clientRole && _authenticated;
        _enrollHostCode.Enabled = !busy && _exitRole;
        // While busy, both VPN buttons show the same in-progress text and revert when busy is
        // false.
        _enableButton.Text = busy ? "처리 중…" : "VPN 켜기";
        _disableButton.Text = busy ? "처리 중…" : "VPN 끄기";
    }

    /// <summary>
    /// While busy, the button shows checking text. Otherwise a null version gives the plain check
    /// label, and a version such as "1.2" gives an install label containing "1.2".
    /// </summary>
    public void SetUpdateState(bool busy, string? availableVersion)
    {
        _checkUpdate.Enabled = !busy;
        _checkUpdate.Text = busy
            ? "업데이트 확인 중…"
            : availableVersion is null ? "업데이트 확인" : $"업데이트 {availableVersion} 설치";
    }

    /// <summary>
    /// Uses the stored _busy and _authenticationBusy flags, so calling this before or after
    /// SetControlState or SetAuthenticationBusy gives the same result. The account-creation and
    /// management buttons appear only for an authenticated administrator.
    /// </summary>
    public void SetAuthenticationState(bool authenticated, string? username, bool isAdministrator)
    {
        _authenticated = authenticated;
        _account.Text = authenticated ? $"게임 계정: {username}" : "게임 계정: 로그인 필요";
        _login.Visible = !authenticated;
        _logout.Visible = authenticated;
        _createAccount.Visible = authenticated && isAdministrator;
        _manageAccounts.Visible = authenticated && isAdministrator;
        _login.Enabled = !_authenticationBusy;
        _logout.Enabled = !_authenticationBusy;
        _createAccount.Enabled = !_authenticationBusy;
        _manageAccounts.Enabled = !_authenticationBusy;
        _createCustomerCode.Enabled = !_busy && _clientRole && authenticated;
        _leakProtection.Enabled = !_busy && _clientRole && authenticated && !_aion2Only.Checked;
        _aion2Only.Enabled = !_busy && _clientRole && authenticated;
        _revokeCustomerPair.Enabled = !_busy && _clientRole && authenticated;
    }

    /// <summary>
    /// Clearing busy re-enables the account buttons but leaves the in-progress account text in
    /// place. The next SetAuthenticationState call rewrites it.
    /// </summary>
    public void SetAuthenticationBusy(bool busy)
    {
        _authenticationBusy = busy;
        _login.Enabled = !busy;
        _logout.Enabled = !busy;
        _createAccount.Enabled = !busy;
        _manageAccounts.Enabled = !busy;
        if (busy)
        {
            _account.Text = "게임 계정: 로그인 확인 중…";
        }
    }

    /// <summary>
    /// A non-null status.Message replaces the phase description. An unknown phase falls to the
    /// generic preparing text.
    /// </summary>
    public void UpdateStatus(string label, TrayStatus status)
    {
        _status.Text = label;
        _detail.Text = status.Message ?? status.Phase switch
        {
            "Protected" => "이 PC의 전체 인터넷 트래픽이 호스트 PC의 인터넷 회선을 사용합니다.",
            "Aion2Learning" => "아이온2 서버를 학습하는 동안 전체 VPN으로 IP 유출을 막고 있습니다.",
            "Aion2Protected" => "아이온2만 호스트 PC 회선을 사용하고 나머지 트래픽은 원래 회선을 사용합니다.",
            "ExitReady" => "이 PC의 인터넷 회선을 상대 PC에 공유하고 있습니다.",
            "WaitingForPeer" => "현재 원래 인터넷 회선을 사용하며 호스트 PC가 정상화되면 자동으로 연결됩니다.",
            "WaitingForClient" => "클라이언트 PC에서 Roze VPN이 실행되면 자동으로 연결됩니다.",
            "WaitingForAion2" => "VPN 터널은 꺼져 있습니다. 아이온2를 실행하면 자동으로 다시 연결됩니다.",
            "ConfiguringTunnel" => "호스트 PC와 전체 VPN 터널을 구성하고 있습니다.",
            "VerifyingInternet" => "호스트 PC를 거친 실제 인터넷 연결을 확인하고 있습니다.",
            "TunnelConnected" => "보호 터널을 준비하고 있습니다.",
            "Retrying" => "연결을 자동으로 다시 시도하고 있습니다.",
            "Offline" => "Roze VPN이 꺼져 있습니다. VPN 켜기를 누르면 다시 연결됩니다.",
            _ => "보호 연결을 준비하고 있습니다."
        };
        // A null Role keeps the previous roles. A role that is neither "client" nor "exit" clears
        // both flags, which gives the generic peer label and hides every role-gated control below.
        if (status.Role is not null)
        {
            _clientRole = status.Role.Equals("client", StringComparison.OrdinalIgnoreCase);
            _exitRole = status.Role.Equals("exit", StringComparison.OrdinalIgnoreCase);
        }
        var peerLabel = _exitRole ? "클라이언트 PC" : _clientRole ? "호스트 PC" : "상대 PC";
        // The peer counts as reachable through either the relay peer connection or an active
        // direct path.
        var peerReady = status.PeerConnected || status.DirectPathActive;
        _peer.Text = $"{peerLabel}: {(peerReady ? "연결됨" : "연결 안 됨")}";
        _relay.Text = $"중계 서버: {(status.RelayConnected ? "정상" : "연결 안 됨")}";
        // The mapping text is only used in the probing-nat transport message.
        var mapping = status.DirectPortMappingStatus switch
        {
            "nat-pmp" => "NAT-PMP 성공",
            "upnp" => "UPnP 성공",
            "unavailable" => "자동 개방 불가",
            _ => "확인 중"
        };
        // With the tunnel down, the path shows as still checking. With a direct path active, it is
        // direct. Otherwise the DirectPathStatus picks the relay message, and an unknown status
        // falls back on whether the relay is connected.
        _transportPath.Text = status.TunnelConnected
            ? status.DirectPathActive
                ? "전송 경로: PC 간 직접 연결 (고속)"
                : status.DirectPathStatus switch
                {
                    "direct-ready" => "전송 경로: PC 간 직접 연결 준비됨 (유휴 시 중계 보호)",
                    "probing-nat" => $"전송 경로: 중계 서버 (직접 연결 시도 중 · {mapping} · 응답 {status.DirectAuthenticatedControls})",
                    "waiting-peer-candidate" => "전송 경로: 중계 서버 (상대 PC의 직접 연결 후보 대기)",
                    "disabled" => "전송 경로: 중계 서버 (직접 연결 꺼짐)",
                    _ => status.RelayConnected
                        ? "전송 경로: 중계 서버"
                        : "전송 경로: 연결 확인 중"
                }
            : "전송 경로: 연결 확인 중";
        // In aion2-only mode the public IP is replaced by a fixed note about the host route.
        _publicIp.Text = status.TrafficMode == "aion2-only"
            ? "아이온2 경로 IP: 호스트 PC 공인 IP 사용"
            : $"현재 공인 IP: {status.PublicIp ?? "확인 중"}";
        _latency.Text = $"터널 핑: {(status.TunnelLatencyMs.HasValue ? $"{status.TunnelLatencyMs.Value} ms" : "측정 중")}";
        // F1 keeps one decimal, so 12.345 Mbps shows as 12.3.
        _throughput.Text = $"실시간 터널 처리량: {status.TunnelThroughputMbps:F1} Mbps";
        _transportQueue.Text =
            $"전송 대기열: {status.UplinkQueueDepth} (최고 {status.PeakUplinkQueueDepth}), " +
            $"혼잡 드롭 {status.QueueDroppedPackets}";
        // Both guards are raised before Checked is assigned and reset in finally, so an exception
        // cannot leave user clicks ignored.
        _updatingLeakProtection = true;
        _updatingTrafficMode = true;
        try
        {
            _leakProtection.Visible = _clientRole;
            _aion2Only.Visible = _clientRole;
            _createCustomerCode.Visible = _clientRole;
            _revokeCustomerPair.Visible = _clientRole;
            _enrollHostCode.Visible = _exitRole;
            _leakProtection.Checked = status.FailoverMode == "leak-protection";
            _aion2Only.Checked = status.TrafficMode == "aion2-only";
            // Checks status.TrafficMode instead of the checkbox. It matches the value just
            // assigned on the line above, keeping leak protection locked in aion2-only mode.
            _leakProtection.Enabled = _clientRole && !_busy && _authenticated && status.TrafficMode != "aion2-only";
            _aion2Only.Enabled = _clientRole && !_busy && _authenticated;
            _createCustomerCode.Enabled = _clientRole && !_busy && _authenticated;
            _revokeCustomerPair.Enabled = _clientRole && !_busy && _authenticated;
            // Host-code enrollment depends only on the exit role and busy, not on authentication.
            _enrollHostCode.Enabled = _exitRole && !_busy;
        }
        finally
        {
            _updatingLeakProtection = false;
            _updatingTrafficMode = false;
        }
    }

}

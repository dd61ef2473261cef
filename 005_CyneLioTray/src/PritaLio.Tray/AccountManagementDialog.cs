namespace PritaLio.Tray;

/// <summary>Administrators see every game account with its relay usage and can disable one.</summary>
internal sealed class AccountManagementDialog : System.Windows.Forms.Form
{
    private readonly GameAuthClient _client;
    private readonly System.Windows.Forms.ListView _accounts;
    private readonly System.Windows.Forms.Label _status;
    private readonly System.Windows.Forms.Button _disable;

    public AccountManagementDialog(GameAuthClient client)
    {
        _client = client;
        _accounts = new System.Windows.Forms.ListView
        {
            View = System.Windows.Forms.View.Details,
            FullRowSelect = true,
            MultiSelect = false,
            Width = 500,
            Height = 260
        };
        _accounts.Columns.Add("계정", 170);
        _accounts.Columns.Add("권한", 80);
        _accounts.Columns.Add("상태", 80);
        _accounts.Columns.Add("중계 사용량", 140);
        _status = new System.Windows.Forms.Label { AutoSize = true };
        var refresh = new System.Windows.Forms.Button { Text = "새로고침", AutoSize = true };
        _disable = new System.Windows.Forms.Button { Text = "선택 계정 비활성화", AutoSize = true, Enabled = false };
        var close = new System.Windows.Forms.Button
        {
            Text = "닫기",
            AutoSize = true,
            DialogResult = System.Windows.Forms.DialogResult.OK
        };

        Text = "CyneLio Client - 계정·중계 사용량 관리";
        ClientSize = new System.Drawing.Size(550, 400);
        FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;

        var buttons = new System.Windows.Forms.FlowLayoutPanel
        {
            AutoSize = true,
            FlowDirection = System.Windows.Forms.FlowDirection.LeftToRight,
            Margin = new System.Windows.Forms.Padding(0, 12, 0, 0)
        };
        buttons.Controls.Add(refresh);
        buttons.Controls.Add(_disable);
        buttons.Controls.Add(close);
        var layout = new System.Windows.Forms.FlowLayoutPanel
        {
            Dock = System.Windows.Forms.DockStyle.Fill,
            FlowDirection = System.Windows.Forms.FlowDirection.TopDown,
            WrapContents = false,
            Padding = new System.Windows.Forms.Padding(24)
        };
        layout.Controls.Add(_accounts);
        layout.Controls.Add(_status);
        layout.Controls.Add(buttons);
        Controls.Add(layout);

        _accounts.SelectedIndexChanged += (_, _) =>
            _disable.Enabled = _accounts.SelectedItems.Count == 1 && _accounts.SelectedItems[0].SubItems[2].Text == "사용 중";
        refresh.Click += async (_, _) => await LoadAccountsAsync().ConfigureAwait(true);
        _disable.Click += async (_, _) => await DisableSelectedAsync().ConfigureAwait(true);
        Shown += async (_, _) => await LoadAccountsAsync().ConfigureAwait(true);
        AcceptButton = close;
    }

    private async Task LoadAccountsAsync()
    {
        _status.Text = "불러오는 중…";
        try
        {
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(20));
            var accounts = await _client.ListAccountsAsync(timeout.Token).ConfigureAwait(true);
            _accounts.Items.Clear();
            foreach (var account in accounts)
            {
                _accounts.Items.Add(new System.Windows.Forms.ListViewItem(new[]
                {
                    account.Username,
                    account.IsAdministrator ? "관리자" : "사용자",
                    account.Disabled ? "비활성" : "사용 중",
                    $"{account.RelayBytes / (1024.0 * 1024.0):F1} MB"
                }));
            }
            _status.Text = $"계정 {accounts.Count}개";
        }
        catch (Exception exception) when (exception is HttpRequestException or TaskCanceledException
                                              or InvalidOperationException or InvalidDataException or System.Text.Json.JsonException)
        {
            _status.Text = "계정 목록을 불러오지 못했습니다: " + exception.Message;
        }
    }

    private async Task DisableSelectedAsync()
    {
        if (_accounts.SelectedItems.Count != 1) return;
        var username = _accounts.SelectedItems[0].Text;
        if (System.Windows.Forms.MessageBox.Show(
                username + " 계정을 비활성화합니다. 이 계정의 VPN 연결이 끊어집니다. 계속할까요?",
                Text, System.Windows.Forms.MessageBoxButtons.YesNo, System.Windows.Forms.MessageBoxIcon.Warning,
                System.Windows.Forms.MessageBoxDefaultButton.Button2) != System.Windows.Forms.DialogResult.Yes)
            return;
        try
        {
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(20));
            await _client.DisableAccountAsync(username, timeout.Token).ConfigureAwait(true);
        }
        catch (Exception exception) when (exception is HttpRequestException or TaskCanceledException
                                              or InvalidOperationException or InvalidDataException or System.Text.Json.JsonException)
        {
            _status.Text = "계정을 비활성화하지 못했습니다: " + exception.Message;
            return;
        }
        await LoadAccountsAsync().ConfigureAwait(true);
    }
}

namespace PritaLio.Tray;

internal sealed class CreateGameAccountDialog : System.Windows.Forms.Form
{
    private readonly System.Windows.Forms.TextBox _username;
    private readonly System.Windows.Forms.TextBox _password;
    private readonly System.Windows.Forms.TextBox _confirm;

    public CreateGameAccountDialog()
    {
        _username = new System.Windows.Forms.TextBox { Width = 260, MaxLength = 32 };
        _password = new System.Windows.Forms.TextBox { Width = 260, MaxLength = 128, UseSystemPasswordChar = true };
        _confirm = new System.Windows.Forms.TextBox { Width = 260, MaxLength = 128, UseSystemPasswordChar = true };
        var create = new System.Windows.Forms.Button { Text = "계정 생성", AutoSize = true, Enabled = false };
        var cancel = new System.Windows.Forms.Button
        {
            Text = "취소",
            AutoSize = true,
            DialogResult = System.Windows.Forms.DialogResult.Cancel
        };
        var hint = new System.Windows.Forms.Label
        {
            Text = "아이디는 영문·숫자 3~32자, 비밀번호는 8자 이상입니다.",
            AutoSize = true
        };

        Text = "CyneLio Client - 사용자 계정 생성";
        ClientSize = new System.Drawing.Size(340, 330);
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
        buttons.Controls.Add(create);
        buttons.Controls.Add(cancel);
        var layout = new System.Windows.Forms.FlowLayoutPanel
        {
            Dock = System.Windows.Forms.DockStyle.Fill,
            FlowDirection = System.Windows.Forms.FlowDirection.TopDown,
            WrapContents = false,
            Padding = new System.Windows.Forms.Padding(24)
        };
        layout.Controls.Add(new System.Windows.Forms.Label
        {
            Text = "새 게임 계정",
            AutoSize = true,
            Font = new System.Drawing.Font("Segoe UI", 12, System.Drawing.FontStyle.Bold)
        });
        layout.Controls.Add(hint);
        layout.Controls.Add(new System.Windows.Forms.Label { Text = "아이디", AutoSize = true, Margin = new System.Windows.Forms.Padding(0, 10, 0, 0) });
        layout.Controls.Add(_username);
        layout.Controls.Add(new System.Windows.Forms.Label { Text = "비밀번호", AutoSize = true });
        layout.Controls.Add(_password);
        layout.Controls.Add(new System.Windows.Forms.Label { Text = "비밀번호 확인", AutoSize = true });
        layout.Controls.Add(_confirm);
        layout.Controls.Add(buttons);
        Controls.Add(layout);

        EventHandler changed = (_, _) => create.Enabled = IsValid;
        _username.TextChanged += changed;
        _password.TextChanged += changed;
        _confirm.TextChanged += changed;
        create.Click += (_, _) =>
        {
            if (!IsValid) return;
            DialogResult = System.Windows.Forms.DialogResult.OK;
            Close();
        };
        AcceptButton = create;
        CancelButton = cancel;
        Shown += (_, _) => _username.Focus();
    }

    public string Username => _username.Text.Trim();
    public string Password => _password.Text;

    private bool IsValid =>
        Username.Length is >= 3 and <= 32 &&
        Username.All(character => character is (>= 'a' and <= 'z') or (>= 'A' and <= 'Z') or (>= '0' and <= '9')) &&
        Password.Length >= 8 &&
        Password == _confirm.Text;
}

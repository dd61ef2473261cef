/*
 * A fixed-size modal form asks for a game account name and password. It closes with OK only when
 * both fields hold text, or with Cancel from the cancel button or Escape, after which the caller
 * reads Username and Password.
 */
namespace PritaLio.Tray;

internal sealed class GameLoginDialog : System.Windows.Forms.Form
{
    private readonly System.Windows.Forms.TextBox _username;
    private readonly System.Windows.Forms.TextBox _password;

    public GameLoginDialog()
    {
        // Lengths are capped in the boxes themselves: 32 characters for the name and 128 for the
        // password.
        _username = new System.Windows.Forms.TextBox { Width = 260, MaxLength = 32 };
        _password = new System.Windows.Forms.TextBox { Width = 260, MaxLength = 128, UseSystemPasswordChar = true };
        var login = new System.Windows.Forms.Button { Text = "로그인", AutoSize = true, Enabled = false };
        var cancel = new System.Windows.Forms.Button
        {
            Text = "취소",
            AutoSize = true,
            DialogResult = System.Windows.Forms.DialogResult.Cancel
        };

        Text = "CyneLio Client - 게임 계정 로그인";
        ClientSize = new System.Drawing.Size(330, 250);
        FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;

        var heading = new System.Windows.Forms.Label
        {
            Text = "게임 계정으로 로그인하세요",
            AutoSize = true,
            Font = new System.Drawing.Font("Segoe UI", 12, System.Drawing.FontStyle.Bold)
        };
        var buttons = new System.Windows.Forms.FlowLayoutPanel
        {
            AutoSize = true,
            FlowDirection = System.Windows.Forms.FlowDirection.LeftToRight,
            Margin = new System.Windows.Forms.Padding(0, 12, 0, 0)
        };
        buttons.Controls.Add(login);
        buttons.Controls.Add(cancel);
        var layout = new System.Windows.Forms.FlowLayoutPanel
        {
            Dock = System.Windows.Forms.DockStyle.Fill,
            FlowDirection = System.Windows.Forms.FlowDirection.TopDown,
            WrapContents = false,
            Padding = new System.Windows.Forms.Padding(24)
        };
        layout.Controls.Add(heading);
        layout.Controls.Add(new System.Windows.Forms.Label { Text = "아이디", AutoSize = true, Margin = new System.Windows.Forms.Padding(0, 10, 0, 0) });
        layout.Controls.Add(_username);
        layout.Controls.Add(new System.Windows.Forms.Label { Text = "비밀번호", AutoSize = true });
        layout.Controls.Add(_password);
        layout.Controls.Add(buttons);
        Controls.Add(layout);

        // An empty field is refused here, before anything is sent to the server.
        EventHandler changed = (_, _) => login.Enabled = Username.Length > 0 && Password.Length > 0;
        // Both boxes share one handler. Because Username is trimmed, a name made only of spaces
        // keeps the button disabled, while a password of spaces enables it.
        _username.TextChanged += changed;
        _password.TextChanged += changed;
        login.Click += (_, _) =>
        {
            // Enter reaches this button through AcceptButton, and this check keeps the dialog from
            // closing with OK while a field is empty.
            if (!login.Enabled) return;
            DialogResult = System.Windows.Forms.DialogResult.OK;
            Close();
        };
        AcceptButton = login;
        CancelButton = cancel;
        // Focus is set on Shown, once the form is visible, so typing starts in the name box.
        Shown += (_, _) => _username.Focus();
    }

    /// <summary>
    /// Trimmed on every read; the password is returned exactly as typed.
    /// </summary>
    public string Username => _username.Text.Trim();
    public string Password => _password.Text;
}

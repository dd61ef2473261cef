/*
 * Asks for a six-digit code in a modal dialog. Key presses are filtered to digits, and the connect
 * button is enabled only while the text is exactly six ASCII digits. Clicking connect checks again
 * and closes with OK. Cancel or Escape closes with Cancel. The caller reads `ConnectionCode` once
 * the dialog has returned.
 */
namespace PritaLio.Tray;

internal sealed class HostConnectionCodeDialog : System.Windows.Forms.Form
{
    private readonly System.Windows.Forms.TextBox _code;
    private readonly System.Windows.Forms.Button _connect;

    public HostConnectionCodeDialog()
    {
        // `MaxLength` caps the entry at six characters.
        _code = new System.Windows.Forms.TextBox
        {
            Width = 190,
            MaxLength = 6,
            Font = new System.Drawing.Font("Consolas", 20, System.Drawing.FontStyle.Bold),
            TextAlign = System.Windows.Forms.HorizontalAlignment.Center
        };
        // `DialogResult.None` keeps a click from closing the form on its own; the `Click` handler
        // below sets OK only after validation.
        _connect = new System.Windows.Forms.Button
        {
            Text = "연결",
            AutoSize = true,
            DialogResult = System.Windows.Forms.DialogResult.None
        };

        Text = "CyneLio Host - 연결 코드";
        ClientSize = new System.Drawing.Size(390, 215);
        FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;

        var instruction = new System.Windows.Forms.Label
        {
            Text = "클라이언트 PC에 표시된 6자리 코드를 입력하세요",
            AutoSize = true,
            Font = new System.Drawing.Font("Segoe UI", 12, System.Drawing.FontStyle.Bold)
        };
        var expires = new System.Windows.Forms.Label
        {
            Text = "코드는 한 번만 사용할 수 있으며 잠시 후 만료됩니다.",
            AutoSize = true
        };
        var cancel = new System.Windows.Forms.Button
        {
            Text = "취소",
            AutoSize = true,
            DialogResult = System.Windows.Forms.DialogResult.Cancel
        };
        var buttons = new System.Windows.Forms.FlowLayoutPanel
        {
            AutoSize = true,
            FlowDirection = System.Windows.Forms.FlowDirection.LeftToRight,
            Margin = new System.Windows.Forms.Padding(0, 12, 0, 0)
        };
        buttons.Controls.Add(_connect);
        buttons.Controls.Add(cancel);

        var layout = new System.Windows.Forms.FlowLayoutPanel
        {
            Dock = System.Windows.Forms.DockStyle.Fill,
            FlowDirection = System.Windows.Forms.FlowDirection.TopDown,
            WrapContents = false,
            Padding = new System.Windows.Forms.Padding(24)
        };
        layout.Controls.Add(instruction);
        layout.Controls.Add(expires);
        layout.Controls.Add(_code);
        layout.Controls.Add(buttons);
        Controls.Add(layout);

        // Swallows every printable character outside '0'–'9'. Control characters such as Backspace
        // and Ctrl+V still pass, so pasted text is not filtered here.
        _code.KeyPress += (_, eventArgs) =>
        {
            if (!char.IsControl(eventArgs.KeyChar) &&
                (eventArgs.KeyChar < '0' || eventArgs.KeyChar > '9'))
            {
                eventArgs.Handled = true;
            }
        };
        // Re-evaluated on every change, including pastes. For example, "12a456" or "12345" leaves
        // connect disabled.
        _code.TextChanged += (_, _) =>
            _connect.Enabled = IsValidCode(_code.Text);
        // Starts disabled because the empty box fails `IsValidCode`.
        _connect.Enabled = false;
        _connect.Click += (_, _) =>
        {
            // Checked again at click time; on failure it beeps and the dialog stays open.
            if (!IsValidCode(_code.Text))
            {
                System.Media.SystemSounds.Beep.Play();
                return;
            }
            DialogResult = System.Windows.Forms.DialogResult.OK;
            Close();
        };
        AcceptButton = _connect;
        CancelButton = cancel;
        // Focusing on `Shown` lets the user type immediately.
        Shown += (_, _) => _code.Focus();
    }

    /// <summary>
    /// Returns the trimmed box text.
    /// </summary>
    public string ConnectionCode => _code.Text.Trim();

    /// <summary>
    /// Requires exactly six characters, each an ASCII digit. Unlike `char.IsDigit`, this rejects
    /// non-ASCII digits.
    /// </summary>
    private static bool IsValidCode(string value) =>
        value.Length == 6 && value.All(character => character >= '0' && character <= '9');
}

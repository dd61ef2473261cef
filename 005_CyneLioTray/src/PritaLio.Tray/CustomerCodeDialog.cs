/*
 * Shows a fixed-size dialog that presents a `CustomerCodeDisplay`'s code in large read-only text,
 * with its expiry in local time. When the result was recovered, it also shows a notice asking for
 * the code to be entered again on the host. A copy button puts the code on the clipboard, and the
 * close button ends the dialog with OK.
 */
namespace PritaLio.Tray;

internal sealed class CustomerCodeDialog : System.Windows.Forms.Form
{
    public CustomerCodeDialog(CustomerCodeDisplay result)
    {
        Text = "CyneLio Client - 고객 연결 코드";
        // The extra 55 pixels of height in the recovered case make room for the notice label added
        // further down.
        ClientSize = new System.Drawing.Size(440, result.WasRecovered ? 280 : 225);
        FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;

        var heading = new System.Windows.Forms.Label
        {
            Text = "고객에게 아래 6자리 연결 코드를 전달하세요",
            AutoSize = true,
            Font = new System.Drawing.Font("Segoe UI", 13, System.Drawing.FontStyle.Bold)
        };
        // A read-only TextBox rather than a Label, so the code can still be selected by hand.
        var code = new System.Windows.Forms.TextBox
        {
            Text = result.CustomerCode,
            ReadOnly = true,
            Width = 380,
            Font = new System.Drawing.Font("Consolas", 24, System.Drawing.FontStyle.Bold),
            TextAlign = System.Windows.Forms.HorizontalAlignment.Center
        };
        // `ExpiresUtc` is converted to local time and shown to the minute.
        var expires = new System.Windows.Forms.Label
        {
            Text = $"유효 시간: {result.ExpiresUtc.ToLocalTime():yyyy-MM-dd HH:mm}까지 · 한 번만 사용 가능",
            AutoSize = true
        };
        var copy = new System.Windows.Forms.Button { Text = "코드 복사", AutoSize = true };
        copy.Click += (_, _) =>
        {
            System.Windows.Forms.Clipboard.SetText(result.CustomerCode);
            // The changed caption confirms the copy; nothing resets it, so it stays until the
            // dialog closes.
            copy.Text = "복사됨";
        };
        var close = new System.Windows.Forms.Button
        {
            Text = "닫기",
            AutoSize = true,
            DialogResult = System.Windows.Forms.DialogResult.OK
        };
        var buttons = new System.Windows.Forms.FlowLayoutPanel
        {
            AutoSize = true,
            FlowDirection = System.Windows.Forms.FlowDirection.LeftToRight,
            Margin = new System.Windows.Forms.Padding(0, 14, 0, 0)
        };
        buttons.Controls.Add(copy);
        buttons.Controls.Add(close);

        // Top-down flow with no wrapping stacks the children in the order they are added, so the
        // `Add` calls below set the visual order, with the buttons last.
        var layout = new System.Windows.Forms.FlowLayoutPanel
        {
            Dock = System.Windows.Forms.DockStyle.Fill,
            FlowDirection = System.Windows.Forms.FlowDirection.TopDown,
            WrapContents = false,
            Padding = new System.Windows.Forms.Padding(24)
        };
        layout.Controls.Add(heading);
        layout.Controls.Add(code);
        layout.Controls.Add(expires);
        if (result.WasRecovered)
        {
            layout.Controls.Add(new System.Windows.Forms.Label
            {
                Text = "기존 설정을 백업하고 새 연결을 만들었습니다.\n호스트 프로그램에 위 코드를 다시 입력하세요.",
                AutoSize = true
            });
        }
        layout.Controls.Add(buttons);
        Controls.Add(layout);
        // Pressing Enter triggers the close button, which carries `DialogResult.OK`.
        AcceptButton = close;
    }
}

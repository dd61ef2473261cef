/*
 * A fixed dialog shows download progress through its Progress property. Its cancel button is the
 * only way out, and it cancels the token the caller passes to the download.
 */
namespace PritaLio.Tray;

/// <summary>Shows the update download's progress; its cancel button cancels <see cref="CancellationToken"/>.</summary>
internal sealed class UpdateDownloadDialog : System.Windows.Forms.Form
{
    private readonly CancellationTokenSource _cancellation = new();

    public UpdateDownloadDialog()
    {
        // A range of 0 to 1000 gives steps of a tenth of a percent.
        var bar = new System.Windows.Forms.ProgressBar { Width = 340, Minimum = 0, Maximum = 1000 };
        var percent = new System.Windows.Forms.Label { Text = "0%", AutoSize = true };
        var cancel = new System.Windows.Forms.Button { Text = "취소", AutoSize = true };

        Text = "Roze VPN 업데이트 다운로드";
        ClientSize = new System.Drawing.Size(400, 170);
        FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        // Without a control box the window has no close button, so cancelling goes through the
        // button.
        ControlBox = false;
        StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;

        var layout = new System.Windows.Forms.FlowLayoutPanel
        {
            Dock = System.Windows.Forms.DockStyle.Fill,
            FlowDirection = System.Windows.Forms.FlowDirection.TopDown,
            WrapContents = false,
            Padding = new System.Windows.Forms.Padding(24)
        };
        layout.Controls.Add(new System.Windows.Forms.Label { Text = "업데이트 파일을 내려받아 검증하고 있습니다…", AutoSize = true });
        layout.Controls.Add(bar);
        layout.Controls.Add(percent);
        layout.Controls.Add(cancel);
        Controls.Add(layout);

        // Progress<T> posts to the UI thread that created it.
        Progress = new Progress<double>(fraction =>
        {
            // The fraction is clamped to 0..1 and scaled. For example, 0.4567 gives 457, shown as
            // 45% by integer division, and 1.3 gives 1000, shown as 100%.
            var value = (int)Math.Round(Math.Max(0, Math.Min(1, fraction)) * 1000);
            bar.Value = value;
            percent.Text = $"{value / 10}%";
        });
        cancel.Click += (_, _) =>
        {
            // The button is disabled after the first click, so cancellation is requested once; the
            // dialog stays open until the caller closes it.
            cancel.Enabled = false;
            _cancellation.Cancel();
        };
        // The source is disposed when the form closes, so the token has to be taken while the form
        // is open.
        FormClosed += (_, _) => _cancellation.Dispose();
    }

    public IProgress<double> Progress { get; }

    public CancellationToken CancellationToken => _cancellation.Token;
}

namespace UpsMonitor.Core;

/// <summary>
/// 自動關機/休眠前的倒數警告視窗。倒數到零時回傳 DialogResult.OK;
/// 按「取消」或關閉視窗則回傳 Cancel。
/// </summary>
public class ShutdownWarningForm : Form
{
    private readonly System.Windows.Forms.Timer _timer = new() { Interval = 250 };
    private readonly Label _lblCountdown;
    private readonly int _graceSeconds;
    private readonly bool _isHibernate;
    private DateTime _deadline;

    public ShutdownWarningForm(string reason, int graceSeconds, bool isHibernate)
    {
        _graceSeconds = graceSeconds;
        _isHibernate = isHibernate;

        Text = isHibernate ? Loc.T("UPS 自動休眠警告") : Loc.T("UPS 自動關機警告");
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterParent;
        MaximizeBox = false;
        MinimizeBox = false;
        ShowInTaskbar = false;
        // The warning must not hide behind other windows while it counts down.
        TopMost = true;
        ClientSize = new Size(440, 200);
        Font = new Font("Segoe UI", 10.5f);

        var lblReason = new Label
        {
            Text = reason,
            AutoSize = false,
            Size = new Size(400, 72),
            Location = new Point(20, 16)
        };

        _lblCountdown = new Label
        {
            Text = CountdownText(graceSeconds),
            Font = new Font("Segoe UI", 14f, FontStyle.Bold),
            ForeColor = Color.FromArgb(200, 40, 40),
            TextAlign = ContentAlignment.MiddleCenter,
            AutoSize = false,
            Size = new Size(400, 40),
            Location = new Point(20, 94)
        };

        var cancelButton = new Button
        {
            Text = isHibernate ? Loc.T("取消休眠") : Loc.T("取消關機"),
            DialogResult = DialogResult.Cancel,
            Size = new Size(400, 36),
            Location = new Point(20, 148),
            FlatStyle = FlatStyle.Flat
        };

        Controls.Add(lblReason);
        Controls.Add(_lblCountdown);
        Controls.Add(cancelButton);
        CancelButton = cancelButton;
        _timer.Tick += (_, _) => UpdateCountdown();
        UiKit.ApplyDpiScaleOnShown(this, 440, 200, new List<(Control, float)>());
    }

    protected override void OnShown(EventArgs e)
    {
        base.OnShown(e);
        // Counted against a deadline, not by ticks, so a busy UI thread cannot stretch the grace time.
        _deadline = DateTime.Now.AddSeconds(_graceSeconds);
        _timer.Start();
        UpdateCountdown();
    }

    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        _timer.Dispose();
        base.OnFormClosed(e);
    }

    private void UpdateCountdown()
    {
        var remaining = Math.Max(0, (int)Math.Ceiling((_deadline - DateTime.Now).TotalSeconds));
        _lblCountdown.Text = CountdownText(remaining);
        if (remaining > 0) return;
        _timer.Stop();
        DialogResult = DialogResult.OK;
    }

    private string CountdownText(int seconds) => Loc.CurrentLanguage switch
    {
        "en" => $"This computer will {(_isHibernate ? "hibernate" : "shut down")} in {seconds} s",
        "es" => $"Este equipo {(_isHibernate ? "hibernará" : "se apagará")} en {seconds} s",
        _ => $"{seconds} 秒後自動{(_isHibernate ? "休眠" : "關機")}",
    };
}

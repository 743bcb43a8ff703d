/*
 * Runs the tray icon's message loop and the one window through which LAN printing is switched on,
 * paired and opened in the firewall. Run owns the UI thread and records its synchronization
 * context so Exit can end the loop from any thread. The window never queries state on the UI
 * thread itself. Every action goes through Busy, which runs a LanAccess call on the thread pool.
 * Busy then hands the returned LanStatus to Render, the single place that maps status onto the
 * controls.
 */
using QRCoder;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

namespace PrintAgent;

/// <summary>Tray icon and native LAN settings window.</summary>
public static class Tray
{
    /// <summary>
    /// Set by Run and null until then, so Exit before Run does nothing.
    /// </summary>
    private static SynchronizationContext? ui;
    /// <summary>
    /// At most one settings window; a disposed one is replaced the next time it is opened.
    /// </summary>
    private static LanForm? form;

    public static void Run()
    {
        using var icon = new NotifyIcon { Icon = SystemIcons.Application, Text = "Công cụ in POS Mobile", Visible = true };
        using var menu = new ContextMenuStrip();
        // Installed before Application.Run so async handlers resume on this thread and Exit has a
        // context to post to.
        ui = new WindowsFormsSynchronizationContext();
        SynchronizationContext.SetSynchronizationContext(ui);
        menu.Items.Add("Cài đặt (in từ điện thoại)…", null, (_, _) => ShowSettings());
        // The message loop ends only after AgentControl.Quit returns.
        menu.Items.Add("Thoát", null, (_, _) => { AgentControl.Quit(); Application.ExitThread(); });
        icon.ContextMenuStrip = menu;
        icon.DoubleClick += (_, _) => ShowSettings();
        // There is no main form, so the loop lasts until ExitThread is called, from the menu or
        // through Exit.
        Application.Run();
    }

    public static void Exit() => ui?.Post(_ => Application.ExitThread(), null);

    private static void ShowSettings()
    {
        if (form is { IsDisposed: false })
        {
            form.Activate();
            return;
        }
        form = new LanForm();
        form.Show();
        form.Activate();
    }
}

/// <summary>
/// Controls are created once; their visibility and text are set only by Render from the latest
/// LanStatus.
/// </summary>
internal sealed class LanForm : Form
{
    private readonly CheckBox enabled = new() { Text = "Cho phép điện thoại/máy khác trong mạng LAN in qua máy này", AutoSize = true, Font = new("Segoe UI", 10, FontStyle.Bold) };
    private readonly Label info = new() { AutoSize = true, MaximumSize = new(470, 0), Font = new("Segoe UI", 10) };
    private readonly Label code = new() { AutoSize = true, Font = new("Segoe UI", 22, FontStyle.Bold) };
    private readonly PictureBox qr = new() { Size = new(220, 220), SizeMode = PictureBoxSizeMode.Zoom, BackColor = Color.White };
    private readonly Label note = new() { AutoSize = true, MaximumSize = new(470, 0), ForeColor = Color.DarkRed, Font = new("Segoe UI", 9) };
    private readonly Button renew = new() { Text = "Đổi mã", AutoSize = true };
    private readonly Button firewall = new() { Text = "Tạo luật tường lửa", AutoSize = true };
    private readonly Button makePrivate = new() { Text = "Đổi mạng này sang Riêng tư", AutoSize = true };
    private readonly Button allowPublic = new() { Text = "Cho phép cả mạng Công cộng", AutoSize = true };
    private readonly Button close = new() { Text = "Đóng", AutoSize = true };
    /// <summary>
    /// True while Render sets the check box, so that programmatic change is not taken as a user
    /// request to apply.
    /// </summary>
    private bool loading;

    public LanForm()
    {
        Text = "Công cụ in POS Mobile – In từ điện thoại";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;
        Padding = new(16);
        TopMost = true;

        var buttons = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.LeftToRight };
        buttons.Controls.AddRange([renew, firewall, makePrivate, allowPublic, close]);
        var layout = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.TopDown, WrapContents = false, Dock = DockStyle.Fill };
        layout.Controls.AddRange([enabled, info, code, qr, note, buttons]);
        Controls.Add(layout);

        // Applies the new setting, then re-reads status 1.5 s later; a status read while enabled
        // but not yet listening adds a transitional note in Render.
        enabled.CheckedChanged += async (_, _) => { if (loading) return; await Busy(() => AgentControl.Apply(enabled.Checked, true)); await Task.Delay(1500); await Busy(LanAccess.Status); };
        renew.Click += async (_, _) => await Busy(() => { LanAccess.RenewCode(); return LanAccess.Status(); });
        firewall.Click += async (_, _) => await Firewall(pub: false, priv: false);
        makePrivate.Click += async (_, _) => await Firewall(pub: false, priv: true);
        allowPublic.Click += async (_, _) =>
        {
            if (MessageBox.Show(this, "Luật tường lửa sẽ áp cả khi máy nối mạng Công cộng (quán cà phê, Wi-Fi lạ). Công cụ in vẫn chỉ nhận thiết bị trong mạng nội bộ đã ghép nối.\n\nTiếp tục?", Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
                await Firewall(pub: true, priv: false);
        };
        close.Click += (_, _) => Close();

        // LAN state can change elsewhere; refresh while the window is open.
        LanAccess.Changed += OnChanged;
        // LanAccess.Changed is static, so unsubscribing on close stops it from calling into a
        // closed form.
        FormClosed += (_, _) => LanAccess.Changed -= OnChanged;
        Load += async (_, _) => await Busy(LanAccess.Status);
    }

    private Task Firewall(bool pub, bool priv)
    {
        // Handle is read here on the UI thread, because the work below runs on the thread pool,
        // where controls must not be touched.
        var owner = Handle;
        // The firewall result is stored in LanAccess.Error, which Render then lists among the
        // problems.
        return Busy(() => { LanAccess.Error = LanAccess.AddFirewallRule(pub, priv, owner); return LanAccess.Status(); });
    }

    /// <summary>
    /// Changed may be raised on any thread; BeginInvoke moves the refresh onto the UI thread, and
    /// the guard skips it when the window has no handle yet or is gone.
    /// </summary>
    private void OnChanged() { if (IsHandleCreated && !IsDisposed) BeginInvoke(() => _ = Busy(LanAccess.Status)); }

    private async Task Busy(Func<LanStatus> work)
    {
        UseWaitCursor = true;
        Enabled = false;
        // The whole form is disabled while work runs, so a second click cannot start an
        // overlapping call; the await returns to the UI thread before Render, and the finally
        // re-enables the form even if work throws.
        try { Render(await Task.Run(work)); }
        finally { UseWaitCursor = false; Enabled = true; }
    }

    private void Render(LanStatus s)
    {
        // A refresh can finish after the window has closed.
        if (IsDisposed) return;
        loading = true;
        enabled.Checked = s.Enabled;
        loading = false;
        var on = s.Enabled;
        qr.Visible = renew.Visible = code.Visible = on;
        firewall.Visible = on && !s.Firewall;
        // PublicNetwork == true treats an unknown network type as not public; both network buttons
        // share this condition.
        var offerPrivate = on && s.PublicNetwork == true && !s.FirewallPublic;
        makePrivate.Visible = offerPrivate;
        allowPublic.Visible = on && s.PublicNetwork == true && !s.FirewallPublic;
        // Every address is shown with the same port.
        var addresses = string.Join("  hoặc  ", s.Addresses.Select(a => $"{a}:{s.Port}"));
        info.Text = !on
            ? $"Đang tắt: chỉ máy tính này in được (127.0.0.1:{s.Port}).\nBật để điện thoại cùng mạng Wi-Fi/LAN in bill, bếp, tem qua máy này."
            : s.Addresses.Length == 0 ? "Không tìm thấy địa chỉ mạng LAN của máy này. Kiểm tra cáp mạng / Wi-Fi."
            : $"Trên app điện thoại: Cài đặt ▸ Máy in ▸ Quét QR, hoặc nhập:\nĐịa chỉ: {addresses}\nMã ghép nối:";
        code.Text = on ? s.Code : "";
        // The old image is disposed only after the PictureBox holds the new one, so it never
        // displays a disposed bitmap.
        var previous = qr.Image;
        // Only the first pairing URL is put into the QR code.
        qr.Image = on && s.PairUrls.Length > 0 ? QrImage(s.PairUrls[0]) : null;
        previous?.Dispose();
        var problems = new List<string>();
        if (!string.IsNullOrEmpty(s.Error)) problems.Add(s.Error);
        if (on && !s.Listening) problems.Add("Đang chuyển chế độ…");
        // A blocked program and a missing rule are reported exclusively, with the blocked case
        // taking precedence.
        if (on && s.FirewallBlocked)
            problems.Add("Windows đang CHẶN công cụ in (thường do đã bấm Huỷ ở hộp cảnh báo tường lửa). Bấm \"Tạo luật tường lửa\" và chọn \"Có\" để gỡ chặn.");
        else if (on && !s.Firewall) problems.Add($"Chưa có luật tường lửa cho cổng {s.Port}: điện thoại sẽ không kết nối được. Bấm \"Tạo luật tường lửa\" và chọn \"Có\" khi Windows hỏi quyền quản trị.");
        if (on && s.PublicNetwork == true && !s.FirewallPublic)
            problems.Add("Mạng đang để chế độ Công cộng (Public): Windows chặn kết nối từ điện thoại. Bấm \"Đổi mạng này sang Riêng tư\" (mạng ở nhà/cửa hàng) hoặc \"Cho phép cả mạng Công cộng\".");
        note.Text = string.Join("\n", problems);
    }

    private static Bitmap? QrImage(string text)
    {
        using var generator = new QRCodeGenerator();
        using var data = generator.CreateQrCode(text, QRCodeGenerator.ECCLevel.M);
        // Each QR module becomes 8 pixels, at error-correction level M.
        using var stream = new MemoryStream(new PngByteQRCode(data).GetGraphic(8));
        using var decoded = new Bitmap(stream);
        // The decoded bitmap is copied so the result does not depend on the stream, which is
        // disposed on return.
        return new Bitmap(decoded);
    }
}

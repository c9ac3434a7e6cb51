using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Windows.Forms;

// Cửa sổ chính: giấy phép, danh sách phần mềm in, các nút Unlock, máy in LAN, kiểm tra định kỳ.
class MainForm : Form
{
    private readonly bool tuMo;
    private Label lblLic, lblRemind, lblPrinters;
    private CheckedListBox lst;
    private CheckBox chkPower, chkLan, chkAuto;
    private readonly Printers pr = new Printers();
    private readonly System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 60000 };
    private DateTime nextSync = DateTime.MinValue;

    public MainForm(bool tuMo)
    {
        this.tuMo = tuMo;
        Text = "Unlock Power";
        // If the icon cannot be extracted, the form keeps the default icon.
        try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }
        Font = new Font("Segoe UI", 9.5f);
        ClientSize = new Size(640, 436);
        FormBorderStyle = FormBorderStyle.FixedSingle;
        MaximizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        if (tuMo) WindowState = FormWindowState.Minimized;

        lblLic = new Label { Font = new Font("Segoe UI", 10.5f, FontStyle.Bold), Location = new Point(16, 12), Size = new Size(608, 40) };
        lblRemind = new Label { Location = new Point(16, 54), Size = new Size(608, 22), ForeColor = Color.FromArgb(200, 70, 0) };
        var btnKey = new Button { Text = "Kích hoạt / nhập key…" }; btnKey.SetBounds(16, 80, 180, 32);
        var btnTrial = new Button { Text = "Dùng thử" }; btnTrial.SetBounds(206, 80, 110, 32);
        var lblList = new Label { Text = "Phần mềm in được Unlock (đánh dấu để bật):", AutoSize = true, Location = new Point(16, 124) };
        lst = new CheckedListBox { CheckOnClick = true, IntegralHeight = false };
        lst.SetBounds(16, 146, 608, 170);
        var btnAdd = new Button { Text = "Thêm…" }; btnAdd.SetBounds(16, 322, 100, 30);
        var btnDel = new Button { Text = "Bỏ" }; btnDel.SetBounds(126, 322, 100, 30);
        chkPower = new CheckBox { Text = "Unlock máy (chế độ điện)", AutoSize = true, Location = new Point(16, 364) };
        chkLan = new CheckBox { Text = "Unlock LAN", AutoSize = true, Location = new Point(236, 364) };
        chkAuto = new CheckBox { Text = "Tự mở cùng Windows", AutoSize = true, Location = new Point(400, 364) };
        lblPrinters = new Label { Location = new Point(16, 400), Size = new Size(608, 22) };
        Controls.AddRange(new Control[] { lblLic, lblRemind, btnKey, btnTrial, lblList, lst, btnAdd, btnDel, chkPower, chkLan, chkAuto, lblPrinters });

        foreach (Entry e in Core.LoadList()) lst.Items.Add(e, e.On);
        ReadTicks();
        ShowLines();

        btnKey.Click += delegate { string why = Why(); Activate(why ?? "Key đang dùng được — nhập key mới nếu muốn đổi key."); };
        btnTrial.Click += delegate
        {
            string code;
            string err = Lic.RequestTrial(out code);
            if (err != null) MessageBox.Show(this, err, "Unlock Power", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            else ShowLines();
        };
        // ItemCheck comes before the tick changes, so the new value is taken from the event.
        lst.ItemCheck += delegate(object s, ItemCheckEventArgs e) { ((Entry)lst.Items[e.Index]).On = e.NewValue == CheckState.Checked; Save(); };
        btnAdd.Click += delegate
        {
            using (var pick = new PickForm())
            {
                if (pick.ShowDialog(this) != DialogResult.OK || pick.Picked == null) return;
                if (Entries().Any(x => x.Exe.Equals(pick.Picked, StringComparison.OrdinalIgnoreCase))) return;
                var e = new Entry { Exe = pick.Picked, On = true };
                e.Info = Core.Status(e.Exe, true);
                lst.Items.Add(e, true);
                Save();
            }
        };
        btnDel.Click += delegate { if (lst.SelectedIndex >= 0) { lst.Items.RemoveAt(lst.SelectedIndex); Save(); } };
        // Click, not CheckedChanged: ReadTicks sets Checked without running these.
        chkPower.Click += delegate
        {
            if (chkPower.Checked && !Unlockable()) { ReadTicks(); return; }
            Core.Power(chkPower.Checked);
            ReadTicks();
        };
        chkLan.Click += delegate
        {
            bool on = chkLan.Checked;
            if (on && !Unlockable()) { ReadTicks(); return; }
            foreach (LanPort p in Ports()) Core.UnlockLan(p, on);
            ReadTicks();
        };
        chkAuto.Click += delegate { Core.AutoStart(chkAuto.Checked); ReadTicks(); };

        timer.Tick += delegate { Sample(); };
        Shown += delegate
        {
            new Thread(Lic.FetchContact) { IsBackground = true }.Start();
            Sample();
            timer.Start();
            string why = Why();
            if (!tuMo && why != null) Activate(why);
        };
        FormClosed += delegate { timer.Stop(); Core.DonDep(); };
    }

    private IEnumerable<Entry> Entries() { return lst.Items.Cast<Entry>(); }
    private void Save() { Core.SaveList(Entries()); }
    private List<LanPort> Ports() { return Core.LanPorts(Entries().Select(e => e.Exe)).Where(p => p.Ok).ToList(); }

    /// <summary>
    /// Null when the licence may unlock: Lic.Check passes and, for an Enforce key with a printer
    /// limit, the LAN printers in use are not above it. Otherwise the reason.
    /// </summary>
    private string Why() { return Why(Lic.Load()); }
    private string Why(LicInfo L)
    {
        string why = Lic.Check(L);
        if (why == null && L.Enforce && L.MaxPrinters > 0 && pr.Now > L.MaxPrinters)
            why = "Đang dùng " + pr.Now + " máy in LAN, key cho tối đa " + L.MaxPrinters + " — Unlock bị khoá.";
        return why;
    }

    /// <summary>
    /// Unlocking needs a usable licence: without one the activation dialog opens with the reason.
    /// Before unlocking, the cleanup task is made when it is missing.
    /// </summary>
    private bool Unlockable()
    {
        string why = Why();
        if (why != null) { Activate(why); if (Why() != null) return false; }
        if (!Core.CleanupTaskOn()) Core.CleanupTask();
        return true;
    }

    private void Activate(string reason)
    {
        using (var f = new ActivationForm(reason))
            if (f.ShowDialog(this) == DialogResult.OK) ShowLines();
    }

    private void ReadTicks()
    {
        chkPower.Checked = Core.PowerOn();
        List<LanPort> ports = Ports();
        chkLan.Checked = ports.Count > 0 && ports.All(p => p.Active);
        chkAuto.Checked = Core.AutoStartOn();
    }

    private void ShowLines()
    {
        LicInfo L = Lic.Load();
        string why = Why(L);
        lblLic.Text = why ?? "Key dùng được" + (L.Trial ? " (dùng thử)" : "") + ", hết hạn " + (L.Forever ? "không" : L.Expires.ToLocalTime().ToString("dd/MM/yyyy HH:mm"))
            + ", máy in tối đa " + (L.MaxPrinters == 0 ? "không giới hạn" : L.MaxPrinters.ToString()) + ".";
        lblLic.ForeColor = why == null ? Color.DarkGreen : Color.Firebrick;
        lblRemind.Text = Lic.Remind(L);
        lblPrinters.Text = "Máy in LAN đang dùng: " + pr.Now + " · nhiều nhất hôm nay: " + pr.DayMax;
        // Setting an item again makes the list draw its new ToString; the tick stays.
        for (int i = 0; i < lst.Items.Count; i++) { Entry e = (Entry)lst.Items[i]; e.Info = Core.Status(e.Exe, e.On); lst.Items[i] = e; }
    }

    /// <summary>
    /// The timer's work: counts the LAN printers of the ticked apps, gives those apps high priority
    /// while the licence is usable and puts Unlock máy and LAN off while it is not, and checks in
    /// with the server at the first tick and then hourly.
    /// </summary>
    private void Sample()
    {
        pr.Sample(Entries().Where(e => e.On).Select(e => e.Exe));
        if (Why() == null) foreach (Entry e in Entries().Where(e => e.On)) Core.UnlockApp(e.Exe);
        else if (chkPower.Checked || chkLan.Checked) Core.DonDep();
        if (DateTime.Now >= nextSync)
        {
            nextSync = DateTime.Now.AddHours(1);
            string code = Lic.Sync(pr);
            // Any code but "ok" and "off" means the server refused this key.
            if (code != "ok" && code != "off" && Lic.Load() != null)
            {
                Lic.Delete();
                Core.DonDep();
                Activate("Key đã bị khoá bởi máy chủ (mã " + code + "). Liên hệ ADMIN hoặc mua key mới.");
            }
        }
        ReadTicks();
        ShowLines();
    }
}

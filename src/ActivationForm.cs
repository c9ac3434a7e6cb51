/*
 * Builds a fixed-size dialog that shows this machine's code and offers two ways to activate: an
 * online key, or an offline multi-line code that is typed, opened from a file or dropped onto the
 * window. Each path hands its text to Lic.ActivateOnline or Lic.ActivateOffline, and both return
 * null on success or an error message otherwise. Done turns that result into either closing with
 * DialogResult.OK or a red message in lblMsg. Busy wraps only the online call, and AcceptButton is
 * swapped as focus moves between the two input boxes.
 */
using System;
using System.Windows.Forms;
using System.Drawing;

class ActivationForm : Form
{
    private TextBox txtKey;
    private TextBox txtCode;
    private Label lblMsg;
    private Button btnOn, btnOff, btnFile;

    public ActivationForm(string reason)
    {
        Text = "Kích hoạt Unlock Power";
        // Icon extraction can throw, and a failure leaves the default form icon.
        try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }
        Font = new Font("Segoe UI", 9.5f);
        ClientSize = new Size(600, 560);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        // Needed for the DragEnter and DragDrop handlers wired at the end of the constructor to
        // fire.
        AllowDrop = true;

        // y is a running top offset, and each section adds its height plus a gap: 14, 64, 114,
        // 202, then 510 for the message row.
        int y = 14;
        var lblReason = new Label { Text = reason, Font = new Font("Segoe UI", 11, FontStyle.Bold),
            AutoSize = false, Location = new Point(16, y), Size = new Size(568, 46), ForeColor = Color.FromArgb(200, 70, 0) };
        y += 50;
        var lblMid = new Label { Text = "Mã máy này:", AutoSize = true, Location = new Point(16, y + 6) };
        var txtMid = new TextBox { Text = Lic.MachineCode, ReadOnly = true, Font = new Font("Consolas", 15, FontStyle.Bold),
            Location = new Point(110, y), Width = 230, BorderStyle = BorderStyle.FixedSingle, TabStop = false };
        var btnMidCopy = new Button { Text = "Chép mã máy", Location = new Point(350, y), Size = new Size(120, 32) };
        // A clipboard failure is swallowed, so no message is shown.
        btnMidCopy.Click += (s, e) => { try { Clipboard.SetText(Lic.MachineCode); Say("Đã chép mã máy.", false); } catch { } };
        y += 50;

        var gOn = new GroupBox { Text = "Máy có mạng — nhập key", Location = new Point(16, y), Size = new Size(568, 76) };
        txtKey = new TextBox(); txtKey.SetBounds(14, 30, 400, 30); txtKey.Font = new Font("Consolas", 12);
        txtKey.CharacterCasing = CharacterCasing.Upper;
        btnOn = new Button { Text = "Kích hoạt" }; btnOn.SetBounds(424, 28, 128, 34); btnOn.Font = new Font("Segoe UI", 9.5f, FontStyle.Bold);
        gOn.Controls.AddRange(new Control[] { txtKey, btnOn });
        y += 88;

        string contact = Lic.Contact;
        var gOff = new GroupBox { Text = "Máy không có mạng — nhập mã kích hoạt", Location = new Point(16, y), Size = new Size(568, 300) };
        // An empty Lic.Contact switches the text to the generic fallback wording instead of naming
        // a contact.
        var lblG = new Label { Text = "Gửi Mã máy ở trên cho ADMIN" + (contact != "" ? " qua Zalo " + contact : " (Zalo trên unlock.shop.example)") + " để nhận mã kích hoạt 8 dòng, rồi gõ vào ô dưới (mỗi dòng 17 ký tự, khoảng trắng gõ hay không đều được) — hoặc bấm Mở file .lic.",
            Location = new Point(14, 26), Size = new Size(540, 52) };
        txtCode = new TextBox(); txtCode.Multiline = true; txtCode.SetBounds(14, 82, 540, 170);
        txtCode.Font = new Font("Consolas", 12.5f); txtCode.CharacterCasing = CharacterCasing.Upper;
        txtCode.ScrollBars = ScrollBars.Vertical;
        btnFile = new Button { Text = "Mở file .lic…" }; btnFile.SetBounds(14, 258, 140, 32);
        btnOff = new Button { Text = "Kích hoạt mã" }; btnOff.SetBounds(426, 258, 128, 32); btnOff.Font = new Font("Segoe UI", 9.5f, FontStyle.Bold);
        gOff.Controls.AddRange(new Control[] { lblG, txtCode, btnFile, btnOff });
        y += 308;

        lblMsg = new Label { Location = new Point(16, y), Size = new Size(568, 40), ForeColor = Color.Firebrick };
        var link = new LinkLabel { Text = "Mua / gia hạn key: unlock.shop.example", AutoSize = true, Location = new Point(16, y + 44) };
        // Only the site name inside the text is clickable: the link starts at that name's index
        // and spans its length.
        link.LinkArea = new LinkArea(link.Text.IndexOf("unlock.shop.example"), "unlock.shop.example".Length);
        // The renew flag passed to OpenShop depends on whether the reason text contains either of
        // the two phrases.
        bool renew = reason.Contains("hết hạn") || reason.Contains("bị khoá");
        link.LinkClicked += (s, e) => Lic.OpenShop(renew);
        var btnClose = new Button { Text = "Đóng", DialogResult = DialogResult.Cancel };
        btnClose.SetBounds(484, y + 40, 100, 30);
        CancelButton = btnClose;

        Controls.AddRange(new Control[] { lblReason, lblMid, txtMid, btnMidCopy, gOn, gOff, lblMsg, link, btnClose });
        AcceptButton = btnOn;

        btnOn.Click += delegate {
            // Input shorter than 8 characters after trimming is rejected here, without calling
            // Lic.
            if (txtKey.Text.Trim().Length < 8) { Say("Nhập key (dạng UP-XXXX-XXXX-XXXX).", true); return; }
            // ActivateOnline runs synchronously on the UI thread. Busy disables the buttons and
            // pumps messages first, so the disabled state and this message paint before the call
            // blocks.
            Busy(true); Say("Đang kích hoạt…", false);
            string r = Lic.ActivateOnline(txtKey.Text);
            Busy(false); Done(r);
        };
        // The offline path gets no Busy wrapper, and its result goes straight to Done.
        btnOff.Click += delegate { Done(Lic.ActivateOffline(txtCode.Text)); };
        btnFile.Click += delegate {
            var ofd = new OpenFileDialog { Filter = "Mã kích hoạt (*.lic;*.txt)|*.lic;*.txt|Tất cả|*.*", Title = "Chọn file mã kích hoạt" };
            try { if (ofd.ShowDialog(this) == DialogResult.OK) LoadFile(ofd.FileName); } finally { ofd.Dispose(); }
        };
        // Kéo-thả file .lic vào cửa sổ.
        DragEnter += delegate(object s, DragEventArgs e) { if (e.Data.GetDataPresent(DataFormats.FileDrop)) e.Effect = DragDropEffects.Copy; };
        // Only the first dropped file is loaded.
        DragDrop += delegate(object s, DragEventArgs e) { string[] fs = e.Data.GetData(DataFormats.FileDrop) as string[]; if (fs != null && fs.Length > 0) LoadFile(fs[0]); };
        // With no AcceptButton, Enter inserts a new line in the multi-line box instead of pressing
        // the online button, and focusing txtKey restores it.
        txtCode.Enter += delegate { AcceptButton = null; };
        txtKey.Enter += delegate { AcceptButton = btnOn; };
    }

    private void LoadFile(string f)
    {
        // The text is normalised to CRLF: "A\r\nB" becomes "A\r\r\nB", then "A\r\nB", while "A\nB"
        // becomes "A\r\nB". Any exception, including one from ActivateOffline, is reported as an
        // unreadable file.
        try { txtCode.Text = System.IO.File.ReadAllText(f).Trim().Replace("\n", "\r\n").Replace("\r\r", "\r"); Done(Lic.ActivateOffline(txtCode.Text)); }
        catch (Exception ex) { Say("Không đọc được file: " + ex.Message, true); }
    }
    /// <summary>
    /// Called with false afterwards to re-enable all three buttons.
    /// </summary>
    private void Busy(bool b) { UseWaitCursor = b; btnOn.Enabled = btnOff.Enabled = btnFile.Enabled = !b; Application.DoEvents(); }
    private void Say(string s, bool bad) { lblMsg.Text = s; lblMsg.ForeColor = bad ? Color.Firebrick : Color.DarkGreen; }
    /// <summary>
    /// A null err means success, and the dialog closes with OK.
    /// </summary>
    private void Done(string err)
    {
        if (err != null) { Say(err, true); return; }
        DialogResult = DialogResult.OK; Close();
    }
}

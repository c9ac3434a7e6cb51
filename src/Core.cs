using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.Security.Principal;
using System.Text;
using System.Windows.Forms;

static class Program {
    [STAThread]
    static void Main(string[] args) {
        string mode = args.Length>0 ? args[0].ToLower() : "";
        if (mode=="/kiemtra") {                     // Xuất trạng thái ra file, không cần giao diện
            // Without a second argument the report is written relative to the current working
            // directory.
            string f = args.Length>1 ? args[1] : "kiemtra.txt";
            var sb = new StringBuilder();
            var plist = Core.LoadList();
            foreach (Entry t in plist) sb.AppendLine((t.On?"[x] ":"[ ] ") + t.Exe + " — " + Core.Status(t.Exe, t.On));
            sb.AppendLine("Mã máy: " + Lic.MachineCode + " (" + Lic.MachineHex + ")");
            LicInfo li = Lic.Load(); string why = Lic.Check(li);
            // MaxPrinters 0 means no limit, and Forever hides the expiry date.
            sb.AppendLine("Key: " + (why==null ? "dùng được" + (li.Trial?" (dùng thử)":"") + ", hết hạn " + (li.Forever?"không":li.Expires.ToLocalTime().ToString("dd/MM/yyyy HH:mm")) + ", máy in tối đa " + (li.MaxPrinters==0?"không giới hạn":li.MaxPrinters.ToString()) + (li.Enforce?" (khoá khi vượt)":" (chỉ đếm)") : why) + " · máy chủ " + Lic.Server);
            sb.AppendLine("Unlock Power đang mở: " + (Core.AppRunning() ? "CÓ" : "KHÔNG"));
            sb.AppendLine("Tự mở cùng Windows: " + (Core.AutoStartOn() ? "BẬT" : "TẮT"));
            sb.AppendLine("Tác vụ dọn dẹp: " + (Core.CleanupTaskOn() ? "CÓ" : "CHƯA"));
            sb.AppendLine("Unlock máy (chế độ điện): " + (Core.PowerOn() ? "ĐÃ KÍCH HOẠT" : "CHƯA KÍCH HOẠT") + " — đang dùng " + Core.ActivePlan());
            var lanp = Core.LanPorts(plist.Select(t => t.Exe)); // cổng in LAN của các app trong danh sách
            if (lanp.Count==0) sb.AppendLine("Unlock LAN: không có cổng LAN");
            foreach (LanPort p in lanp) sb.AppendLine("Unlock LAN: " + (!p.Ok ? "không hỗ trợ" : p.Active ? "ĐÃ KÍCH HOẠT" : "CHƯA KÍCH HOẠT") + " — " + p.ToString());
            File.WriteAllText(f, sb.ToString(), Encoding.UTF8);
            return;
        }
        // Both switches do the same cleanup without any UI, so failures go only to Core.Err.
        if (mode=="/dondep" || mode=="/canhgiu") { try { Core.DonDep(); } catch(Exception ex){ Core.Err("Dọn dẹp: " + ex.Message); } return; }
        // When not elevated, relaunch through the runas verb with the same arguments and exit this
        // instance. Report and cleanup modes run before this check, so they never need elevation.
        if (!Core.IsAdmin()) {    // Tự nhắc quyền Administrator
            try {
                // Each argument is wrapped in quotes so paths with spaces survive the relaunch. An
                // argument that itself contains a quote is passed unescaped.
                var psi = new ProcessStartInfo(Application.ExecutablePath, string.Join(" ", args.Select(x => "\"" + x + "\"").ToArray()));
                psi.Verb = "runas"; psi.UseShellExecute = true;
                Process.Start(psi);
            } catch { MessageBox.Show("Phần mềm cần quyền Administrator.", "Unlock Power"); }
            return;
        }
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        bool created;                                                       // Chỉ mở 1 cửa sổ
        // The Global\ prefix makes this one mutex span all user sessions. It stays held until
        // Application.Run returns, so a second launch from any session is refused.
        using (var mut = new System.Threading.Mutex(true, @"Global\UnlockPower-DangChay", out created)) {
        if (!created) { MessageBox.Show("Unlock Power đang chạy rồi (xem thanh tác vụ).", "Unlock Power", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
            if (MessageBox.Show("CẢNH BÁO MIỄN TRỪ TRÁCH NHIỆM\n\n"
                + "Unlock Power là phần mềm mở khóa hết công suất máy tính cho phần mềm in.\n\n"
                + "Người dùng tự chịu trách nhiệm khi sử dụng. Mọi vấn đề liên quan đến máy tính, máy in và dữ liệu phát sinh trong quá trình sử dụng, "
                + "KESTRELSOFT KHÔNG CHỊU TRÁCH NHIỆM.\n\n"
                + "Bấm Yes nếu bạn đồng ý và muốn tiếp tục.", "Unlock Power — Cảnh báo miễn trừ trách nhiệm",
                MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes) return;
            // Reached only after Yes. Declining returns before any licence activation or window.
            Core.Accept();
            // The .lic test uses the lowercased mode, so any case of the extension matches, but
            // the file is read through the original args[0].
            if (mode.EndsWith(".lic") && File.Exists(args[0])) {  // Mở file .lic → kích hoạt luôn
                string r = Lic.ActivateOffline(File.ReadAllText(args[0]));
                MessageBox.Show(r==null ? "Đã kích hoạt Unlock Power." : r, "Unlock Power", MessageBoxButtons.OK, r==null ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
            }
            Application.Run(new MainForm(mode=="/tumo"));
        }
    }
}

class Entry { public string Exe; public bool On; public string Info = "";
    public override string ToString() { return Info=="" ? Exe : Exe + "      —  " + Info; } }
class LanSetting { public string Kw, Cur, Off, On; public bool Im;
    /// <summary>
    /// A setting counts as done only when its current value equals the off value.
    /// </summary>
    public bool Done { get { return Cur == Off; } }                  // Đã ở trạng thái tắt
    public override string ToString() { return Kw + "=" + Cur + "(tắt=" + Off + ",bật=" + On + ")"; } }
class LanPort { public string Name, Desc, Src; public List<LanSetting> Sets = new List<LanSetting>();
    public bool Ok { get { return Sets.Count > 0; } }
    /// <summary>
    /// A port with no settings is never active, because Ok must hold first.
    /// </summary>
    public bool Active { get { return Ok && Sets.All(s => s.Done); } }
    public override string ToString() { return Name + " (" + Desc + ") [" + (Ok ? string.Join(", ", Sets.Select(s => s.ToString()).ToArray()) : "driver không có cài đặt") + "; dò: " + Src + "]"; } }

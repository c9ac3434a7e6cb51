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

// Dữ liệu, nhật ký lỗi, danh sách app, chế độ điện, cổng LAN; các công cụ Windows chạy qua Run.
static class Core {
    const string HIGH = "8c5e7fda-e8bf-4a96-9a85-a6e23a8c635c", BALANCED = "381b4222-f694-41f0-9685-ff5bb260df2e";
    const string RUNKEY = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run", TASK = "UnlockPower-DonDep";
    static readonly string[] LanKw = { "*EEE", "AdvancedEEE", "EnableGreenEthernet", "GigaLite", "PowerSavingMode", "ULPMode", "*SelectiveSuspend" };
    public static string DataDir { get {
        string d = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "UnlockPower");
        Directory.CreateDirectory(d); return d; } }
    static string F(string name) { return Path.Combine(DataDir, name); }

    public static void Err(string msg) { try { File.AppendAllText(F("loi.txt"), DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + msg + Environment.NewLine, Encoding.UTF8); } catch { } }
    public static string[] PendingErrors() { try { return File.Exists(F("loi.txt")) ? File.ReadAllLines(F("loi.txt"), Encoding.UTF8) : new string[0]; } catch { return new string[0]; } }
    // Chỉ bỏ n dòng đầu (đã gửi); dòng ghi thêm trong lúc gửi vẫn giữ.
    public static void ClearErrors(int n) { if (n <= 0) return; try { File.WriteAllLines(F("loi.txt"), PendingErrors().Skip(n).ToArray(), Encoding.UTF8); } catch { } }
    public static void Accept() { try { File.WriteAllText(F("dongy.txt"), "Đồng ý miễn trừ trách nhiệm: " + DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss"), Encoding.UTF8); } catch { } }
    public static bool IsAdmin() { try { return new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator); } catch { return false; } }

    // danhsach.txt: mỗi dòng "1|app.exe" (bật) hoặc "0|app.exe".
    public static List<Entry> LoadList() {
        var l = new List<Entry>();
        try { if (File.Exists(F("danhsach.txt"))) foreach (string s in File.ReadAllLines(F("danhsach.txt"), Encoding.UTF8)) {
            string[] p = s.Split('|'); if (p.Length == 2 && p[1].Trim() != "") l.Add(new Entry { On = p[0] == "1", Exe = p[1].Trim() }); } } catch { }
        return l; }
    public static void SaveList(IEnumerable<Entry> list) { File.WriteAllLines(F("danhsach.txt"), list.Select(e => (e.On ? "1|" : "0|") + e.Exe).ToArray(), Encoding.UTF8); }
    static Process[] Procs(string exe) { return Process.GetProcessesByName(Path.GetFileNameWithoutExtension(exe)); }
    public static string Status(string exe, bool on) {
        Process[] ps = Procs(exe);
        if (ps.Length == 0) return "chưa chạy";
        if (!on) return "đang chạy (tắt)";
        bool high = ps.All(p => { try { return p.PriorityClass == ProcessPriorityClass.High; } catch { return false; } });
        return high ? "đang chạy — đã unlock" : "đang chạy — chưa unlock"; }
    public static void UnlockApp(string exe) {
        foreach (Process p in Procs(exe)) try { if (p.PriorityClass != ProcessPriorityClass.High) p.PriorityClass = ProcessPriorityClass.High; } catch (Exception ex) { Err("Unlock " + exe + ": " + ex.Message); } }
    public static bool AppRunning() { int me = Process.GetCurrentProcess().Id; return Process.GetProcessesByName("UnlockPower").Any(p => p.Id != me); }

    public static bool AutoStartOn() { try { using (var k = Registry.LocalMachine.OpenSubKey(RUNKEY)) return k != null && k.GetValue("UnlockPower") != null; } catch { return false; } }
    public static void AutoStart(bool on) {
        using (var k = Registry.LocalMachine.CreateSubKey(RUNKEY)) {
            if (on) k.SetValue("UnlockPower", "\"" + Application.ExecutablePath + "\" /tumo"); else k.DeleteValue("UnlockPower", false); } }
    public static bool CleanupTaskOn() { return Run("schtasks.exe", "/query /tn " + TASK).Contains(TASK); }
    // Tác vụ chạy /canhgiu mỗi 10 phút bằng SYSTEM, để trả máy về khi Unlock Power bị tắt ngang.
    public static void CleanupTask() { Run("schtasks.exe", "/create /f /tn " + TASK + " /tr \"\\\"" + Application.ExecutablePath + "\\\" /canhgiu\" /sc minute /mo 10 /ru SYSTEM /rl highest"); }
    public static void DonDep() {
        if (AppRunning()) return;
        if (PowerOn()) Power(false);
        foreach (LanPort p in LanPorts(LoadList().Select(e => e.Exe))) if (p.Active) UnlockLan(p, false); }

    static string Scheme() { return Run("powercfg.exe", "/getactivescheme"); }
    public static string ActivePlan() { var m = System.Text.RegularExpressions.Regex.Match(Scheme(), @"\((.*)\)"); return m.Success ? m.Groups[1].Value : ""; }
    public static bool PowerOn() { return Scheme().Contains(HIGH); }
    public static void Power(bool on) {
        string saved = F("chedodien.txt");
        if (on) {
            var m = System.Text.RegularExpressions.Regex.Match(Scheme(), "[0-9a-fA-F-]{36}");
            if (m.Success && m.Value.ToLower() != HIGH) File.WriteAllText(saved, m.Value);
            Run("powercfg.exe", "/setactive " + HIGH);
        } else {
            Run("powercfg.exe", "/setactive " + (File.Exists(saved) ? File.ReadAllText(saved).Trim() : BALANCED));
            try { File.Delete(saved); } catch { } } }

    // Cổng LAN mà các app đang in qua (IP nội bộ), không có thì cổng của đường mặc định.
    public static List<LanPort> LanPorts(IEnumerable<string> exes) {
        string[] names = exes.Select(e => Path.GetFileNameWithoutExtension(e)).Where(n => n.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        string o = PowerShell("$ErrorActionPreference='SilentlyContinue';$n=@(" + string.Join(",", names.Select(x => "'" + x.Replace("'", "''") + "'").ToArray())
            + ");$kw=@(" + string.Join(",", LanKw.Select(x => "'" + x + "'").ToArray()) + ");$m=[ordered]@{};$ids=@(Get-Process -Name $n|%{[uint32]$_.Id});"
            + "if($ids.Count){Get-NetTCPConnection -OwningProcess $ids|?{$_.RemoteAddress -match '^(10\\.|192\\.168\\.|172\\.(1[6-9]|2\\d|3[01])\\.|169\\.254\\.)'}|%{$a=@(Get-NetIPAddress -IPAddress $_.LocalAddress)[0].InterfaceAlias;if($a){$m[$a]=@($m[$a])+$_.RemoteAddress|?{$_}|select -Unique}}};"
            + "if(-not $m.Count){Get-NetRoute -DestinationPrefix '0.0.0.0/0'|select -First 1|%{$m[$_.InterfaceAlias]=@('0.0.0.0/0')}};"
            + "foreach($a in $m.Keys){$a+'|'+(Get-NetAdapter -Name $a).InterfaceDescription+'|'+($m[$a] -join ',')+'|'+((Get-NetAdapterAdvancedProperty -Name $a|?{$kw -contains $_.RegistryKeyword}|%{$_.RegistryKeyword+'='+($_.RegistryValue -join ' ')}) -join ';')}");
        var l = new List<LanPort>();
        foreach (string s in o.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)) {
            string[] p = s.Split('|'); if (p.Length < 4) continue;
            var port = new LanPort { Name = p[0], Desc = p[1], Src = p[2] };
            foreach (string kv in p[3].Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries)) {
                int i = kv.IndexOf('='); if (i > 0) port.Sets.Add(new LanSetting { Kw = kv.Substring(0, i), Cur = kv.Substring(i + 1).Trim(), Off = "0", On = "1" }); }
            l.Add(port); }
        return l; }
    public static void UnlockLan(LanPort port, bool on) {
        string n = port.Name.Replace("'", "''");
        PowerShell(string.Concat(port.Sets.Select(s => "Set-NetAdapterAdvancedProperty -Name '" + n + "' -RegistryKeyword '" + s.Kw + "' -RegistryValue '" + (on ? s.Off : s.On) + "';").ToArray())); }

    public static string PowerShell(string script) { return Run("powershell.exe", "-NoProfile -NonInteractive -ExecutionPolicy Bypass -EncodedCommand " + Convert.ToBase64String(Encoding.Unicode.GetBytes(script))); }
    // Chạy một công cụ của Windows, trả về những gì nó in ra ("" khi không chạy được).
    static string Run(string exe, string args) {
        try { var psi = new ProcessStartInfo(exe, args) { UseShellExecute = false, RedirectStandardOutput = true, CreateNoWindow = true };
            using (Process p = Process.Start(psi)) { string o = p.StandardOutput.ReadToEnd(); p.WaitForExit(); return o; } }
        catch (Exception ex) { Err(exe + ": " + ex.Message); return ""; } }
}

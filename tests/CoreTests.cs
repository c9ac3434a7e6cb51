using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using Xunit;

public class CoreTests
{
    static LanPort Port()
    {
        return Core.LanPorts(new string[0]).First(p => p.Ok);
    }

    [Fact]
    public void ReportWritesEveryLine()
    {
        string f = Path.GetTempFileName();
        using (new Keep("danhsach.txt"))
        {
            Core.SaveList(new[] { new Entry { Exe = "khongchay.exe", On = true } });
            typeof(Core).Assembly.EntryPoint.Invoke(null, new object[] { new[] { "/kiemtra", f } });
        }
        string[] r = File.ReadAllLines(f);
        File.Delete(f);
        Assert.Equal("[x] khongchay.exe — chưa chạy", r[0]);
        Assert.Equal("Mã máy: " + Lic.MachineCode + " (" + Lic.MachineHex + ")", r[1]);
        Assert.Equal("Key: Chưa kích hoạt key. · máy chủ " + Lic.Server, r[2]);
        Assert.Equal("Unlock Power đang mở: KHÔNG", r[3]);
        Assert.StartsWith("Tự mở cùng Windows: ", r[4]);
        Assert.StartsWith("Tác vụ dọn dẹp: ", r[5]);
        Assert.Equal("Unlock máy (chế độ điện): CHƯA KÍCH HOẠT — đang dùng Balanced", r[6]);
        Assert.Matches(@"^Unlock LAN: CHƯA KÍCH HOẠT — \S+ \(.+\) \[\*EEE=1\(tắt=0,bật=1\), .*; dò: 0\.0\.0\.0/0\]$", r[7]);
    }

    [Fact]
    public void CleanupPutsThePowerPlanAndTheLanBack()
    {
        using (new Keep("danhsach.txt", "chedodien.txt"))
        {
            Core.SaveList(new Entry[0]);
            Core.Power(true);
            Core.UnlockLan(Port(), true);
            Assert.True(Core.PowerOn());
            Assert.True(Port().Active);
            Core.DonDep();
            Assert.False(Core.PowerOn());
            Assert.Equal("Balanced", Core.ActivePlan());
            Assert.All(Port().Sets, s => Assert.Equal("1", s.Cur));
        }
    }

    [Fact]
    public void LanPortsThenUnlockLanOnAndOff()
    {
        LanPort p = Port();
        Assert.Equal("0.0.0.0/0", p.Src);
        Assert.Equal(7, p.Sets.Count);
        Core.UnlockLan(p, true);
        Assert.All(Port().Sets, s => Assert.Equal("0", s.Cur));
        Core.UnlockLan(p, false);
        Assert.False(Port().Active);
        Assert.All(Port().Sets, s => Assert.Equal("1", s.Cur));
    }

    [Fact]
    public void ListIsSavedAndLoaded()
    {
        using (new Keep("danhsach.txt"))
        {
            Core.SaveList(new[] { new Entry { Exe = "in.exe", On = true }, new Entry { Exe = "Corel Draw.exe", On = false } });
            List<Entry> l = Core.LoadList();
            Assert.Equal(new[] { "in.exe", "Corel Draw.exe" }, l.Select(e => e.Exe));
            Assert.Equal(new[] { true, false }, l.Select(e => e.On));
        }
    }

    [Fact]
    public void StatusAndUnlockAppOnARunningProcess()
    {
        string exe = Path.Combine(Path.GetTempPath(), "uptestapp");
        File.Copy("/bin/sleep", exe, true);
        Process p = Process.Start(exe, "60");
        try
        {
            Assert.Equal("đang chạy (tắt)", Core.Status("uptestapp.exe", false));
            Assert.Equal("đang chạy — chưa unlock", Core.Status("uptestapp.exe", true));
            Core.UnlockApp("uptestapp.exe");
            Assert.Equal("đang chạy — đã unlock", Core.Status("uptestapp.exe", true));
        }
        finally { p.Kill(); p.WaitForExit(); File.Delete(exe); }
        Assert.Equal("chưa chạy", Core.Status("uptestapp.exe", true));
    }

    [Fact]
    public void StartWithWindows()
    {
        bool was = Core.AutoStartOn();
        Core.AutoStart(true);
        Assert.True(Core.AutoStartOn());
        using (RegistryKey k = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Run"))
            Assert.EndsWith("\" /tumo", (string)k.GetValue("UnlockPower"));
        Core.AutoStart(false);
        Assert.False(Core.AutoStartOn());
        Core.AutoStart(was);
    }

    [Fact]
    public void CleanupTaskIsMade()
    {
        string task = Path.Combine(Path.GetDirectoryName(Keep.Stub("schtasks.exe")), ".state", "tasks", "UnlockPower-DonDep");
        byte[] was = File.Exists(task) ? File.ReadAllBytes(task) : null;
        File.Delete(task);
        try
        {
            Assert.False(Core.CleanupTaskOn());
            Core.CleanupTask();
            Assert.True(Core.CleanupTaskOn());
            Assert.Matches("^\".+\" /canhgiu\n /sc minute /mo 10 /ru SYSTEM /rl highest", File.ReadAllText(task));
        }
        finally { if (was == null) File.Delete(task); else File.WriteAllBytes(task, was); }
    }

    [Fact]
    public void ClearErrorsKeepsWhatWasLoggedAfterTheSend()
    {
        using (new Keep("loi.txt"))
        {
            File.Delete(Path.Combine(Core.DataDir, "loi.txt"));
            Core.Err("một");
            Core.Err("hai");
            string[] sent = Core.PendingErrors();
            Core.Err("ba");
            Core.ClearErrors(sent.Length);
            Assert.EndsWith(" ba", Core.PendingErrors().Single());
        }
    }
}

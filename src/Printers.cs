/*
 * Counts the private-network addresses that given programs hold TCP connections to, as a LAN
 * printer count. Sample runs a PowerShell query, records when each address was last seen, drops
 * addresses idle for more than 10 minutes, and folds the result into the day's peak and address
 * list. The day's figures are saved as date|peak|ip,ip, so a restart on the same day keeps them;
 * Lic.Sync reports DayMax and DayIps.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

// Đếm máy in mạng LAN mà các tiến trình đang kết nối tới; giữ số lớn nhất và danh sách IP trong ngày.
internal class Printers
{
    public int Now;
    public int DayMax;
    public List<string> DayIps = new List<string>();
    private Dictionary<string, DateTime> seen = new Dictionary<string, DateTime>();
    private string day = "";

    private static string DayFile
    {
        get { return Path.Combine(Core.DataDir, "mayin.txt"); }
    }

    public Printers()
    {
        try
        {
            if (File.Exists(DayFile))
            {
                string[] parts = File.ReadAllText(DayFile).Trim().Split('|');
                // Saved figures are restored only when their date matches today's local date.
                // Otherwise the fields keep their empty defaults, and Sample starts a new day.
                if (parts.Length >= 3 && parts[0] == DateTime.Now.ToString("yyyy-MM-dd"))
                {
                    day = parts[0];
                    int.TryParse(parts[1], out DayMax);
                    DayIps = parts[2].Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries).ToList();
                }
            }
        }
        catch { }
    }

    // Lấy IP nội bộ mà các tiến trình đang kết nối TCP (bỏ gateway và IP của chính máy); quá 10 phút không thấy thì bỏ.
    public void Sample(IEnumerable<string> exes)
    {
        List<string> names = exes.Select(e => Path.GetFileNameWithoutExtension(e))
            .Where(n => n.Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        DateTime now = DateTime.Now;
        if (names.Count > 0)
        {
            // Names are single-quoted, with embedded quotes doubled. The script keeps only remote
            // addresses in the 10., 192.168., 172.16–31. and 169.254. ranges.
            string output = Core.PowerShell("$ErrorActionPreference='SilentlyContinue';$n=@("
                + string.Join(",", names.Select(x => "'" + x.Replace("'", "''") + "'").ToArray())
                + ");$ids=@(Get-Process -Name $n|%{[uint32]$_.Id});if(-not $ids.Count){return};$gw=@(Get-NetRoute -DestinationPrefix '0.0.0.0/0'|%{$_.NextHop});$me=@(Get-NetIPAddress -AddressFamily IPv4|%{$_.IPAddress});Get-NetTCPConnection -OwningProcess $ids|%{$_.RemoteAddress}|?{$_ -match '^(10\\.|192\\.168\\.|172\\.(1[6-9]|2\\d|3[01])\\.|169\\.254\\.)' -and ($gw -notcontains $_) -and ($me -notcontains $_)}|select -Unique");
            foreach (string ip in output.Split(new char[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
                seen[ip.Trim()] = now;
        }
        // Stale addresses are dropped even when no names were given, so Now can fall to zero.
        foreach (string ip in seen.Where(x => (now - x.Value).TotalMinutes > 10d).Select(x => x.Key).ToList())
            seen.Remove(ip);
        Now = seen.Count;

        string today = now.ToString("yyyy-MM-dd");
        // A new local date resets the peak and the list before the current addresses are added.
        if (day != today)
        {
            day = today;
            DayMax = 0;
            DayIps = new List<string>();
        }
        foreach (string ip in seen.Keys)
            if (!DayIps.Contains(ip)) DayIps.Add(ip);
        if (Now > DayMax) DayMax = Now;
        try { File.WriteAllText(DayFile, day + "|" + DayMax + "|" + string.Join(",", DayIps.ToArray())); }
        catch { }
    }
}

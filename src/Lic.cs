/*
 * Ties the client's license to this machine and checks it offline. A machine ID is hashed from the
 * Windows MachineGuid and the board UUID. Activation codes are 128 base-32 symbols holding a
 * 16-byte payload and a 64-byte ECDSA P-256 signature, which Parse verifies before decoding the
 * fields into LicInfo. Load, Save and Delete keep the code in license.dat. Check compares it
 * against the machine, a stored highest-seen hour (kept in a file and in the registry) and the
 * expiry. Online calls go through Post, and Accept turns their replies back into a saved license.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using Microsoft.Win32;

// Giấy phép phía máy khách: mã máy, mã kích hoạt ký ECDSA P-256, chống chỉnh lùi đồng hồ, gọi máy chủ.
internal static class Lic
{
    /// <summary>
    /// 32 symbols without I, O, 0 and 1; a symbol's index is its 5-bit value in B32, UnB32 and
    /// Luhn32.
    /// </summary>
    public const string ALPHA = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";
    private const string PUB_X = "YVjnvKKWo_igns799s8zFmVHbbQ7SoOOlXatJUmf5qs";
    private const string PUB_Y = "_L0xfuRfJ4sQDzBECut3iDQ-Ze6QP2y8Y-793mn5tZQ";
    public const string DEFAULT_SERVER = "https://license.unlock.example";
    public const string SHOP = "unlock.shop.example";
    public const string VERSION = "2.0";
    private const string REG = "SOFTWARE\\Vendor\\UnlockPower";
    /// <summary>
    /// Holds the result of Machine, computed on first use and reused for the rest of the process.
    /// </summary>
    private static byte[] machine;

    public static void OpenShop(bool renew)
    {
        try { Process.Start("https://" + SHOP + (renew ? "/#gia-han" : "/#bang-gia")); }
        catch { }
    }

    private static string LicFile { get { return Path.Combine(Core.DataDir, "license.dat"); } }
    private static string SeenFile { get { return Path.Combine(Core.DataDir, "thoigian.dat"); } }
    private static string ContactFile { get { return Path.Combine(Core.DataDir, "lienhe.txt"); } }

    // Địa chỉ máy chủ: đọc từ maychu.txt nếu có, không thì dùng mặc định.
    public static string Server
    {
        get
        {
            try
            {
                string file = Path.Combine(Core.DataDir, "maychu.txt");
                if (File.Exists(file))
                {
                    // Trailing slashes are removed because callers append paths that begin with
                    // '/'. Text that does not start with "http" falls back to the default.
                    string url = File.ReadAllText(file).Trim().TrimEnd('/');
                    if (url.StartsWith("http")) return url;
                }
            }
            catch { }
            return DEFAULT_SERVER;
        }
    }

    /// <summary>
    /// Packs bytes big-endian into 5-bit symbols. Each byte is shifted into acc, and while 5 or
    /// more bits are pending the top 5 are emitted. At most 12 bits are ever pending, so masking
    /// acc to 16 bits loses nothing. Leftover bits are zero-padded on the right, so 8 bytes (64
    /// bits) give 12 full symbols plus a 13th from the last 4 bits.
    /// </summary>
    public static string B32(byte[] b)
    {
        StringBuilder sb = new StringBuilder();
        int bits = 0;
        int acc = 0;
        foreach (byte x in b)
        {
            acc = (acc << 8 | x) & 0xFFFF;
            bits += 8;
            for (; bits >= 5; bits -= 5) sb.Append(ALPHA[acc >> (bits - 5) & 31]);
        }
        if (bits > 0) sb.Append(ALPHA[acc << (5 - bits) & 31]);
        return sb.ToString();
    }

    /// <summary>
    /// Reverses B32: each symbol adds 5 bits, and a byte is emitted whenever 8 are pending.
    /// Trailing bits that do not fill a byte are dropped. Returns null for any character outside
    /// ALPHA or when fewer than n bytes result; otherwise it returns only the first n. For example,
    /// 128 symbols (640 bits) give exactly 80 bytes.
    /// </summary>
    public static byte[] UnB32(string s, int n)
    {
        List<byte> bytes = new List<byte>();
        int bits = 0;
        int acc = 0;
        foreach (char ch in s)
        {
            int v = ALPHA.IndexOf(ch);
            if (v < 0) return null;
            acc = (acc << 5 | v) & 0xFFFF;
            bits += 5;
            if (bits >= 8)
            {
                bytes.Add((byte)(acc >> (bits - 8) & 255));
                bits -= 8;
            }
        }
        if (bytes.Count < n) return null;
        return bytes.Take(n).ToArray();
    }

    // Ký tự kiểm tra kiểu Luhn trên bảng chữ 32 ký tự.
    public static char Luhn32(string s)
    {
        // Works from the rightmost character and doubles every other value, starting with the last
        // one. A doubled value d is folded as d/32 + d%32. The result is the symbol that brings
        // the sum to a multiple of 32; for example, a sum of 70 gives index (32-6)%32 = 26.
        int factor = 2;
        int sum = 0;
        for (int i = s.Length - 1; i >= 0; i--)
        {
            int d = factor * ALPHA.IndexOf(s[i]);
            factor = factor == 2 ? 1 : 2;
            sum += d / 32 + d % 32;
        }
        return ALPHA[(32 - sum % 32) % 32];
    }

    private static byte[] B64Url(string s)
    {
        // Turns base64url into standard Base64 by mapping - and _ back and padding with '=' to a
        // multiple of 4.
        s = s.Replace('-', '+').Replace('_', '/');
        while (s.Length % 4 != 0) s += "=";
        return Convert.FromBase64String(s);
    }

    // Mã máy: 8 byte đầu của SHA-256(MachineGuid, UUID bo mạch), 4 bit cuối để trống.
    public static byte[] Machine
    {
        get
        {
            if (machine != null) return machine;
            string guid = "";
            string uuid = "";
            // Each source is read separately, and a failure leaves it empty, so the hash is still
            // computed when one or both are unavailable.
            try
            {
                using (RegistryKey root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                using (RegistryKey key = root.OpenSubKey("SOFTWARE\\Microsoft\\Cryptography"))
                {
                    if (key != null) guid = Convert.ToString(key.GetValue("MachineGuid") ?? "");
                }
            }
            catch { }
            try
            {
                using (ManagementObjectSearcher q = new ManagementObjectSearcher("SELECT UUID FROM Win32_ComputerSystemProduct"))
                {
                    foreach (ManagementObject o in q.Get())
                    {
                        uuid = Convert.ToString(o["UUID"] ?? "");
                        break;
                    }
                }
            }
            catch { }
            byte[] hash;
            // The fixed prefix and the case normalisation (GUID lower, UUID upper) pin down the
            // exact bytes hashed, so the same inputs give the same ID.
            using (SHA256 sha = SHA256.Create())
                hash = sha.ComputeHash(Encoding.UTF8.GetBytes("UnlockPower|" + guid.Trim().ToLower() + "|" + uuid.Trim().ToUpper()));
            byte[] id = hash.Take(8).ToArray();
            // Clearing the low 4 bits leaves 60 meaningful bits, which are exactly the 12 symbols
            // MachineCode shows. The 13th B32 symbol is then always ALPHA[0].
            id[7] &= 0xF0;
            machine = id;
            return id;
        }
    }

    public static string MachineHex
    {
        // 16 lowercase hex digits, sent to the server as "machine".
        get { return string.Concat(Machine.Select(x => x.ToString("x2")).ToArray()); }
    }

    public static string MachineCode
    {
        get
        {
            // Takes the first 12 of the 13 B32 symbols, grouped as XXXX-XXXX-XXXX.
            string s = B32(Machine).Substring(0, 12);
            return s.Substring(0, 4) + "-" + s.Substring(4, 4) + "-" + s.Substring(8, 4);
        }
    }

    // Mã kích hoạt: 128 ký tự, hoặc 8 dòng × (16 ký tự + 1 ký tự kiểm tra).
    public static LicInfo Parse(string text, out string err)
    {
        err = null;
        // Uppercasing and removing everything outside A-Z0-9 accepts input pasted with spaces,
        // dashes or line breaks. I, O, 0 and 1 survive this step and are rejected later.
        string s = Regex.Replace((text ?? "").ToUpper(), "[^A-Z0-9]", "");
        if (s.Length == 136)
        {
            StringBuilder sb = new StringBuilder();
            for (int line = 0; line < 8; line++)
            {
                // Each 17-character line is 16 data symbols plus a check symbol computed over the
                // line's index letter ALPHA[line] and the data, so a correct line in the wrong
                // position also fails. Only the 16 data symbols go on to decoding.
                string part = s.Substring(line * 17, 16);
                if (part.Any(c => ALPHA.IndexOf(c) < 0) || Luhn32(ALPHA[line] + part) != s[line * 17 + 16])
                {
                    err = "Dòng " + (line + 1) + " gõ sai — kiểm tra lại từng ký tự của dòng đó.";
                    return null;
                }
                sb.Append(part);
            }
            s = sb.ToString();
        }
        if (s.Length != 128)
        {
            err = "Mã kích hoạt phải đủ 8 dòng (đang có " + s.Length + " ký tự).";
            return null;
        }
        // 80 bytes: a 16-byte payload followed by a 64-byte signature.
        byte[] raw = UnB32(s, 80);
        if (raw == null)
        {
            err = "Mã có ký tự lạ (không dùng chữ I, O và số 0, 1).";
            return null;
        }
        byte[] payload = raw.Take(16).ToArray();
        byte[] sig = raw.Skip(16).ToArray();
        // The high nibble of payload[0] is the format version and must be 1; its low bits are the
        // flags read below.
        if (payload[0] >> 4 != 1)
        {
            err = "Mã kích hoạt không đúng phiên bản — tải Unlock Power mới tại unlock.shop.example.";
            return null;
        }
        if (!Verify(payload, sig))
        {
            err = "Mã kích hoạt không đúng.";
            return null;
        }
        LicInfo L = new LicInfo { Raw = s };
        L.Trial = (payload[0] & 1) != 0;
        L.Enforce = (payload[0] & 2) != 0;
        Array.Copy(payload, 1, L.Machine, 0, 8);
        // Expiry and issue times are 24-bit big-endian hour counts from EPOCH. For example, bytes
        // 00 01 00 give 256 hours, which is EPOCH plus 10 days 16 hours. The value 0xFFFFFF marks
        // a key with no expiry.
        int exp = payload[9] << 16 | payload[10] << 8 | payload[11];
        int issued = payload[12] << 16 | payload[13] << 8 | payload[14];
        L.Expires = exp == 0xFFFFFF ? DateTime.MaxValue : EPOCH.AddHours(exp);
        L.Issued = EPOCH.AddHours(issued);
        // Byte 15 is the printer limit, from 0 to 255.
        L.MaxPrinters = payload[15];
        return L;
    }

    private static bool Verify(byte[] payload, byte[] sig)
    {
        try
        {
            byte[] x = B64Url(PUB_X);
            byte[] y = B64Url(PUB_Y);
            // The 72-byte blob is a 4-byte magic and a 4-byte coordinate length of 32, then the
            // raw X and Y coordinates, as the EccPublicBlob format expects.
            byte[] blob = new byte[72];
            BitConverter.GetBytes(0x31534345).CopyTo(blob, 0);     // ECS1: khoá công khai ECDSA P-256
            BitConverter.GetBytes(32).CopyTo(blob, 4);
            x.CopyTo(blob, 8);
            y.CopyTo(blob, 40);
            // The signed message is the ASCII tag followed by the 16 payload bytes, hashed with
            // SHA-256. The 64-byte signature is r followed by s, the form ECDsaCng verifies.
            byte[] data = Encoding.ASCII.GetBytes("UPLIC1").Concat(payload).ToArray();
            using (CngKey key = CngKey.Import(blob, CngKeyBlobFormat.EccPublicBlob))
            using (ECDsaCng dsa = new ECDsaCng(key))
            {
                dsa.HashAlgorithm = CngAlgorithm.Sha256;
                return dsa.VerifyData(data, sig);
            }
        }
        catch (Exception e)
        {
            // Any exception is logged and counts as a failed check, so Parse reports the code as
            // wrong.
            Core.Err("Kiểm tra chữ ký: " + e.Message);
            return false;
        }
    }

    public static LicInfo Load()
    {
        try
        {
            if (!File.Exists(LicFile)) return null;
            string err;
            // The parse error text is dropped, so a missing, unreadable or invalid file all give
            // null. Machine, clock and expiry are left to Check.
            return Parse(File.ReadAllText(LicFile), out err);
        }
        catch { return null; }
    }

    public static void Save(LicInfo L)
    {
        // Raw is the 128-symbol form without line check symbols, so a later Load takes Parse's
        // 128-character path.
        File.WriteAllText(LicFile, L.Raw, Encoding.ASCII);
    }

    public static void Delete()
    {
        try { File.Delete(LicFile); }
        catch { }
    }

    // Giờ lớn nhất từng thấy, lưu cả file lẫn registry.
    private static long SeenGet()
    {
        // Taking the larger of the two stores means clearing only one of them does not lower the
        // mark. Missing or unparsable values count as 0.
        long fromFile = 0L;
        long fromReg = 0L;
        try
        {
            if (File.Exists(SeenFile)) long.TryParse(File.ReadAllText(SeenFile).Trim(), out fromFile);
        }
        catch { }
        try
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(REG))
            {
                if (key != null) long.TryParse(Convert.ToString(key.GetValue("t") ?? "0"), out fromReg);
            }
        }
        catch { }
        return Math.Max(fromFile, fromReg);
    }

    private static void SeenSet(long h)
    {
        // Each store is written on its own and errors are ignored, so one can succeed when the
        // other fails.
        try { File.WriteAllText(SeenFile, h.ToString()); }
        catch { }
        try
        {
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(REG))
                key.SetValue("t", h.ToString());
        }
        catch { }
    }

    private static long NowH
    {
        // Whole hours since EPOCH, truncated; this is the same unit as the license time fields and
        // the stored mark.
        get { return (long)(DateTime.UtcNow - EPOCH).TotalHours; }
    }

    public static void ClockConfirmed()
    {
        // Sets the mark to the current hour even when that is lower than the stored value, which
        // clears a mark left by a clock that ran ahead. Post calls this only after the server's
        // Date agrees with local time.
        SeenSet(NowH);
    }

    public static string Check(LicInfo L)
    {
        if (L == null) return "Chưa kích hoạt key.";
        // The machine is compared first, so a license file from another machine fails before any
        // clock state is read or written.
        if (!L.Machine.SequenceEqual(Machine)) return "Giấy phép này của máy khác.";
        long now = NowH;
        long seen = SeenGet();
        // Allows two hours of slack. With seen = 1000, now = 998 passes (1000 is not below 1000)
        // but now = 997 fails. A license issued more than two hours ahead of the local clock is
        // refused the same way.
        if (now + 2L < seen || now + 2L < (long)(L.Issued - EPOCH).TotalHours)
            return "Ngày giờ máy tính đang sai (bị chỉnh lùi). Chỉnh lại đúng ngày giờ rồi mở lại Unlock Power.";
        // The mark only moves forward here, and only after the rollback test has passed.
        if (now > seen) SeenSet(now);
        // Expiry is compared last, as a real time rather than in hours; a no-expiry key can never
        // fail it.
        if (DateTime.UtcNow >= L.Expires)
            return L.Trial ? "Hết thời gian dùng thử." : "Key đã hết hạn.";
        return null;
    }

    public static string Remind(LicInfo L)
    {
        if (L == null || L.Forever) return "";
        // Trials show whole hours and paid keys whole days, both rounded up with a minimum of 1.
        // For example, 2.1 days left shows 3 days, and an expiry already passed still shows 1.
        // Paid keys show nothing until 7 days or less remain.
        TimeSpan left = L.Expires - DateTime.UtcNow;
        if (L.Trial)
            return "Đang dùng thử — còn " + Math.Max(1, (int)Math.Ceiling(left.TotalHours)) + " giờ. Mua key tại unlock.shop.example.";
        if (left.TotalDays <= 7d)
            return "Key còn " + Math.Max(1, (int)Math.Ceiling(left.TotalDays)) + " ngày (hết hạn " + L.Expires.ToLocalTime().ToString("dd/MM/yyyy") + ") — gia hạn tại unlock.shop.example.";
        return "";
    }

    // Gửi JSON lên máy chủ; lỗi HTTP vẫn đọc thân trả về. Giờ máy chủ khớp thì xác nhận đồng hồ.
    public static Dictionary<string, object> Post(string path, Dictionary<string, object> body)
    {
        try
        {
            // This setting applies to the whole process, not just this request.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            using (Http web = new Http())
            {
                web.Encoding = Encoding.UTF8;
                web.Headers[HttpRequestHeader.ContentType] = "application/json";
                web.Headers[HttpRequestHeader.UserAgent] = "UnlockPower/" + VERSION;
                // UploadString throws WebException for non-success statuses, and the handler below
                // catches it to read the server's JSON error body.
                string text = web.UploadString(Server + path, "POST", JS.Serialize(body));
                Dictionary<string, object> r = JS.Deserialize<Dictionary<string, object>>(text);
                // Only a successful reply whose Date header is within 60 minutes of local UTC
                // confirms the clock.
                if (web.ServerDate.HasValue && Math.Abs((web.ServerDate.Value - DateTime.UtcNow).TotalMinutes) < 60d)
                    ClockConfirmed();
                return r;
            }
        }
        catch (WebException e)
        {
            try
            {
                // An error body that parses is returned like a normal reply, so Accept can show
                // its msg. Anything else gives null, which callers treat as no contact.
                if (e.Response != null)
                    using (StreamReader sr = new StreamReader(e.Response.GetResponseStream(), Encoding.UTF8))
                        return JS.Deserialize<Dictionary<string, object>>(sr.ReadToEnd());
            }
            catch { }
            return null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Fields sent with every request: the hex machine ID, the Windows computer name and the client
    /// version.
    /// </summary>
    private static Dictionary<string, object> Base()
    {
        return new Dictionary<string, object>
        {
            { "machine", MachineHex },
            { "name", Environment.MachineName },
            { "ver", VERSION }
        };
    }

    public static string Str(Dictionary<string, object> d, string k)
    {
        object v;
        // A null dictionary, a missing key or a null value all give an empty string, so callers
        // compare against "".
        if (d == null || !d.TryGetValue(k, out v) || v == null) return "";
        return Convert.ToString(v);
    }

    public static bool Ok(Dictionary<string, object> d)
    {
        object v;
        // Only a JSON boolean true counts; a string or a number does not.
        return d != null && d.TryGetValue("ok", out v) && v is bool && (bool)v;
    }

    private static string Accept(Dictionary<string, object> r)
    {
        // Returns null on success, otherwise a message for the user.
        if (r == null) return "Không kết nối được máy chủ. Kiểm tra mạng, hoặc dùng cách kích hoạt không cần mạng.";
        if (!Ok(r)) return Str(r, "msg") != "" ? Str(r, "msg") : "Máy chủ báo lỗi.";
        string err;
        // The server's license is parsed and signature-checked locally, then compared with this
        // machine before it is saved. Unlike ActivateOffline, no clock or expiry check runs here.
        LicInfo L = Parse(Str(r, "lic"), out err);
        if (L == null)
        {
            Core.Err("Giấy phép máy chủ gửi về hỏng: " + err);
            return "Giấy phép nhận về bị lỗi — thử lại.";
        }
        if (!L.Machine.SequenceEqual(Machine)) return "Giấy phép nhận về không đúng máy này.";
        Save(L);
        return null;
    }

    public static string ActivateOnline(string key)
    {
        Dictionary<string, object> b = Base();
        b["key"] = key.Trim();
        return Accept(Post("/api/up/activate", b));
    }

    public static string RequestTrial(out string code)
    {
        Dictionary<string, object> r = Post("/api/up/trial", Base());
        // code is read before Accept, and is empty when the server sent none or could not be
        // reached.
        code = Str(r, "code");
        return Accept(r);
    }

    public static string ActivateOffline(string text)
    {
        string err;
        LicInfo L = Parse(text, out err);
        if (L == null) return err;
        if (!L.Machine.SequenceEqual(Machine)) return "Mã kích hoạt này của máy khác (mã máy này là " + MachineCode + ").";
        // Check adds the rollback and expiry tests, so an expired or future-issued code is not
        // saved.
        string bad = Check(L);
        if (bad != null) return bad;
        Save(L);
        return null;
    }

    // Trả "ok", "off" (không liên lạc được / giấy phép hỏng) hoặc mã lỗi máy chủ gửi về.
    public static string Sync(Printers pr)
    {
        Dictionary<string, object> b = Base();
        // printers carries the day's peak count and address list from Printers.
        if (pr != null)
            b["printers"] = new Dictionary<string, object> { { "n", pr.DayMax }, { "ips", pr.DayIps.ToArray() } };
        string[] errors = Core.PendingErrors();
        if (errors.Length > 0) b["errors"] = errors;
        Dictionary<string, object> r = Post("/api/up/check", b);
        if (r == null) return "off";
        // Runs only once a reply has arrived, and passes the number of errors that were sent.
        Core.ClearErrors(errors.Length);
        // An ok reply must carry a license that Accept saves, otherwise the result is "off". A
        // failed reply yields its code, or "off" if it has none.
        if (Ok(r)) return Accept(r) != null ? "off" : "ok";
        string code = Str(r, "code");
        return code != "" ? code : "off";
    }

    public static string Contact
    {
        get
        {
            try
            {
                if (File.Exists(ContactFile)) return File.ReadAllText(ContactFile, Encoding.UTF8).Trim();
            }
            catch { }
            return "";
        }
    }

    public static void FetchContact()
    {
        try
        {
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            using (Http web = new Http())
            {
                web.Encoding = Encoding.UTF8;
                Dictionary<string, object> pub = JS.Deserialize<Dictionary<string, object>>(web.DownloadString(Server + "/api/public"));
                // JavaScriptSerializer returns nested JSON objects as Dictionary<string, object>,
                // so the cast finds the shop object; Str gives "" if it is missing.
                Dictionary<string, object> shop = pub != null && pub.ContainsKey("shop") ? pub["shop"] as Dictionary<string, object> : null;
                string zalo = Str(shop, "zalo");
                // The file is written only for a non-empty value, so a failed or empty fetch keeps
                // the previous contact.
                if (zalo != "") File.WriteAllText(ContactFile, zalo, Encoding.UTF8);
            }
        }
        catch { }
    }

    private static readonly DateTime EPOCH = new DateTime(2025, 1, 1, 0, 0, 0, DateTimeKind.Utc);
    private static readonly JavaScriptSerializer JS = new JavaScriptSerializer();

    // WebClient có hạn chờ 10 giây và ghi lại giờ máy chủ (header Date).
    private class Http : WebClient
    {
        public DateTime? ServerDate { get; private set; }

        protected override WebRequest GetWebRequest(Uri address)
        {
            WebRequest req = base.GetWebRequest(address);
            // 10 000 ms per request.
            req.Timeout = 10000;
            return req;
        }

        protected override WebResponse GetWebResponse(WebRequest req)
        {
            WebResponse res = base.GetWebResponse(req);
            try
            {
                DateTime d;
                // TryParse converts a GMT-marked header to local time, and ToUniversalTime turns
                // it back into UTC for comparison with DateTime.UtcNow. Error statuses throw in
                // the base call, so ServerDate is set only for successful responses.
                if (DateTime.TryParse(res.Headers["Date"], out d)) ServerDate = d.ToUniversalTime();
            }
            catch { }
            return res;
        }
    }
}

// Nội dung một giấy phép đã giải mã (Lic.Parse).
internal class LicInfo
{
    /// <summary>
    /// The 128-symbol code, as written to license.dat.
    /// </summary>
    public string Raw;
    public bool Trial;
    public bool Enforce;
    /// <summary>
    /// Pre-sized to 8 bytes so Parse can copy the machine ID into it.
    /// </summary>
    public byte[] Machine = new byte[8];
    public DateTime Expires;
    public DateTime Issued;
    public int MaxPrinters;

    /// <summary>
    /// A key without expiry: Parse sets Expires to DateTime.MaxValue.
    /// </summary>
    public bool Forever
    {
        get { return Expires == DateTime.MaxValue; }
    }
}

using System;
using System.IO;
using System.Linq;
using Xunit;

public class LicTests
{
    // 80 bytes (version 1, a signature that fails) in the 5-bit text: 128 characters.
    static readonly string Code = Lic.B32(new byte[] { 0x10 }.Concat(Enumerable.Range(1, 79).Select(i => (byte)(i * 37))).ToArray());

    // The 8-line form: each line 16 characters and its check character.
    internal static string[] Lines(string s)
    {
        return Enumerable.Range(0, 8).Select(i => s.Substring(i * 16, 16)).Select((p, i) => p + Lic.Luhn32(Lic.ALPHA[i] + p)).ToArray();
    }

    static string Parse(string text)
    {
        string err;
        using (new Keep("loi.txt")) Assert.Null(Lic.Parse(text, out err));
        return err;
    }

    static LicInfo Here(bool trial, double expiresInHours)
    {
        return new LicInfo { Machine = Lic.Machine.ToArray(), Trial = trial, Issued = DateTime.UtcNow.AddDays(-40), Expires = DateTime.UtcNow.AddHours(expiresInHours) };
    }

    [Fact]
    public void EightLineCodeNamesTheLineOfATypoAndAcceptsSpacesAndDashes()
    {
        string[] lines = Lines(Code);
        // Spaces and dashes are dropped: the code reaches the signature, which fails.
        Assert.Equal("Mã kích hoạt không đúng.", Parse(string.Join("\r\n", lines.Select(l => l.Substring(0, 4) + "-" + l.Substring(4, 4) + " " + l.Substring(8)))));
        string[] typo = lines.ToArray();
        typo[2] = typo[2].Substring(0, 5) + (typo[2][5] == 'A' ? 'B' : 'A') + typo[2].Substring(6);
        Assert.StartsWith("Dòng 3 gõ sai", Parse(string.Join("\n", typo)));
        string[] swapped = lines.ToArray();
        swapped[0] = lines[1]; swapped[1] = lines[0];
        Assert.StartsWith("Dòng 1 gõ sai", Parse(string.Join("\n", swapped)));
    }

    [Fact]
    public void LengthCharacterAndVersionErrors()
    {
        Assert.Equal("Mã kích hoạt phải đủ 8 dòng (đang có 127 ký tự).", Parse(Code.Substring(1)));
        Assert.StartsWith("Mã có ký tự lạ", Parse("0" + Code.Substring(1)));
        Assert.StartsWith("Mã kích hoạt không đúng phiên bản", Parse(Lic.B32(new byte[] { 0x20 }.Concat(new byte[79]).ToArray())));
    }

    [Fact]
    public void CheckRefusesAnotherMachineAnExpiredKeyAndAClockSetBack()
    {
        Assert.Equal("Chưa kích hoạt key.", Lic.Check(null));
        Assert.Equal("Giấy phép này của máy khác.", Lic.Check(new LicInfo { Expires = DateTime.MaxValue }));
        using (new Keep("thoigian.dat"))
        {
            Assert.Equal("Hết thời gian dùng thử.", Lic.Check(Here(true, -1)));
            Assert.Equal("Key đã hết hạn.", Lic.Check(Here(false, -1)));
            LicInfo future = Here(false, -1);
            future.Issued = DateTime.UtcNow.AddHours(5);
            Assert.Contains("bị chỉnh lùi", Lic.Check(future));
            long seen = (long)(DateTime.UtcNow - new DateTime(2025, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalHours + 10;
            File.WriteAllText(Path.Combine(Core.DataDir, "thoigian.dat"), seen.ToString());
            Assert.Contains("bị chỉnh lùi", Lic.Check(Here(false, -1)));
        }
    }

    [Fact]
    public void RemindCountsTrialHoursAndThePaidKeysLastWeek()
    {
        Assert.StartsWith("Đang dùng thử — còn 6 giờ.", Lic.Remind(Here(true, 5.5)));
        Assert.StartsWith("Key còn 3 ngày", Lic.Remind(Here(false, 71)));
        Assert.Equal("", Lic.Remind(Here(false, 8 * 24)));
        Assert.Equal("", Lic.Remind(new LicInfo { Trial = true, Expires = DateTime.MaxValue }));
    }
}

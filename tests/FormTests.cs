using System.Linq;
using System.Windows.Forms;
using Xunit;

public class FormTests
{
    [Fact]
    public void MainWindowShowsTheSavedListWithEachRowsStatus()
    {
        using (new Keep("danhsach.txt"))
        {
            Core.SaveList(new[] { new Entry { Exe = "khongchay.exe", On = true }, new Entry { Exe = "tat.exe", On = false } });
            using (var f = new MainForm(true))
            {
                CheckedListBox lst = f.Controls.OfType<CheckedListBox>().Single();
                Assert.Equal(new[] { "khongchay.exe      —  chưa chạy", "tat.exe      —  chưa chạy" }, lst.Items.Cast<object>().Select(x => lst.GetItemText(x)));
                Assert.True(lst.GetItemChecked(0));
                Assert.False(lst.GetItemChecked(1));
                Assert.Contains(f.Controls.OfType<Label>(), l => l.Text == "Chưa kích hoạt key.");
            }
        }
    }

    [Fact]
    public void ActivationFormRefusesAShortKeyAndNamesTheLineOfATypo()
    {
        using (new Keep("loi.txt"))
        using (var f = new ActivationForm("Chưa kích hoạt key."))
        {
            f.Show();
            GroupBox[] groups = f.Controls.OfType<GroupBox>().ToArray();
            groups[0].Controls.OfType<TextBox>().Single().Text = "up-12";
            groups[0].Controls.OfType<Button>().Single().PerformClick();
            Assert.Contains(f.Controls.OfType<Label>(), l => l.Text == "Nhập key (dạng UP-XXXX-XXXX-XXXX).");
            string[] lines = LicTests.Lines(new string('A', 128));
            lines[4] = "B" + lines[4].Substring(1);
            groups[1].Controls.OfType<TextBox>().Single().Text = string.Join("\r\n", lines);
            groups[1].Controls.OfType<Button>().Single(b => b.Text == "Kích hoạt mã").PerformClick();
            Assert.Contains(f.Controls.OfType<Label>(), l => l.Text.StartsWith("Dòng 5 gõ sai"));
            Assert.True(f.Visible);
        }
    }
}

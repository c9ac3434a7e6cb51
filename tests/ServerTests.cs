using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Xunit;

// Trial, check-in and contact against the licence server stand-in, which always refuses.
public class ServerTests
{
    static int FreePort()
    {
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start(); int port = ((IPEndPoint)l.LocalEndpoint).Port; l.Stop();
        return port;
    }

    [Fact]
    public void TrialSyncAndContact()
    {
        using (new Keep("maychu.txt", "lienhe.txt", "loi.txt", "thoigian.dat", "mayin.txt"))
        {
            int port = FreePort();
            File.WriteAllText(Path.Combine(Core.DataDir, "maychu.txt"), "http://127.0.0.1:" + port);
            File.Delete(Path.Combine(Core.DataDir, "loi.txt"));
            Core.Err("lỗi thử");
            var pr = new Printers();
            // No server: the check-in is "off" and the errors stay to be sent next time.
            Assert.Equal("off", Lic.Sync(pr));
            Assert.Single(Core.PendingErrors());

            var psi = new ProcessStartInfo("python3", "\"" + Keep.Stub("license-server.py") + "\" " + port + " 0912345678")
                { UseShellExecute = false, RedirectStandardOutput = true, StandardOutputEncoding = Encoding.UTF8 };
            var said = new StringBuilder();
            using (Process srv = Process.Start(psi))
            {
                srv.OutputDataReceived += (s, e) => { lock (said) said.AppendLine(e.Data); };
                srv.BeginOutputReadLine();
                try
                {
                    string code = null;
                    for (int i = 0; i < 50 && code != "key_refused"; i++) { System.Threading.Thread.Sleep(100); code = Lic.Sync(pr); }
                    Assert.Equal("key_refused", code);
                    Assert.Empty(Core.PendingErrors());
                    Assert.Equal("Máy chủ thử nghiệm: không cấp bản dùng thử.", Lic.RequestTrial(out code));
                    Assert.Equal("trial_refused", code);
                    Lic.FetchContact();
                    Assert.Equal("0912345678", Lic.Contact);
                }
                finally { srv.Kill(); srv.WaitForExit(); }
            }
            Assert.Contains("lỗi thử", said.ToString());
            Assert.Contains("\"printers\": {\"n\": 0, \"ips\": []}", said.ToString());
        }
    }
}

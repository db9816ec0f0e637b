using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Dalvavel.Support;
using Dalvavel.UI.Forms;
using Xunit;

namespace Dalvavel.Tests
{
    public class DalvavelTests
    {
        private const string DeadBase = "http://127.0.0.1:1/";
        private static readonly string Server = Serve();
        private static readonly Control Ui = StartUi();

        // 127.0.0.1 에서 /종류/파일 을 내준다. good: 21MB 로 채운 대역 설치본, small: 채우지 않은 것,
        // mz: MZ 로 시작하는 21MB(설치하지 않는다), 그 밖: 21MB 의 0
        private static string Serve()
        {
            byte[] small = File.ReadAllBytes(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Setup.exe"));
            byte[] good = new byte[21 << 20];
            small.CopyTo(good, 0);
            byte[] mz = new byte[21 << 20];
            mz[0] = 0x4D;
            mz[1] = 0x5A;
            TcpListener server = new TcpListener(IPAddress.Loopback, 0);
            server.Start();
            Thread t = new Thread(delegate()
            {
                while (true)
                {
                    using (TcpClient c = server.AcceptTcpClient())
                    {
                        try
                        {
                            StreamReader r = new StreamReader(c.GetStream());
                            string[] parts = r.ReadLine().Split(' ')[1].Split('/');
                            while (r.ReadLine().Length > 0) { }
                            byte[] body = parts[2] == "version.txt" ? Encoding.ASCII.GetBytes("v9.8.7\r\n")
                                : parts[1] == "good" ? good : parts[1] == "small" ? small : parts[1] == "mz" ? mz : new byte[21 << 20];
                            byte[] head = Encoding.ASCII.GetBytes("HTTP/1.0 200 OK\r\nContent-Length: " + body.Length + "\r\n\r\n");
                            c.GetStream().Write(head, 0, head.Length);
                            c.GetStream().Write(body, 0, body.Length);
                        }
                        catch { }
                    }
                }
            });
            t.IsBackground = true;
            t.Start();
            return "http://127.0.0.1:" + ((IPEndPoint)server.LocalEndpoint).Port + "/";
        }

        // 프로그램처럼 STA 스레드 하나가 메시지 루프를 돈다(Mono 는 비동기 끝맺음을 처음 UI 스레드로 보낸다). 알림 창은 타이머가 닫는다.
        private static Control StartUi()
        {
            Control ui = null;
            ManualResetEvent ready = new ManualResetEvent(false);
            Thread t = new Thread(delegate()
            {
                ui = new Control();
                ui.CreateControl();
                System.Windows.Forms.Timer closer = new System.Windows.Forms.Timer();
                closer.Interval = 300;
                closer.Tick += delegate(object s, EventArgs e)
                {
                    foreach (Form f in Application.OpenForms)
                        if (f.GetType().Name == "MessageBoxForm") { f.Close(); break; }
                };
                closer.Start();
                ready.Set();
                Application.Run();
            });
            t.IsBackground = true;
            t.SetApartmentState(ApartmentState.STA);
            t.Start();
            ready.WaitOne();
            return ui;
        }

        // UI 스레드에서 make 로 만든 창을 띄우고 job 을 돌린 뒤 닫는다.
        private static void RunUi(Func<Form> make, Func<Form, Task> job)
        {
            Task done = (Task)Ui.Invoke(new Func<Task>(async delegate()
            {
                Form form = make();
                form.Show();
                await job(form);
                form.Close();
            }));
            Assert.True(done.Wait(120000));
        }

        // 설치되는 곳(Mono 의 LocalApplicationData 는 XDG_DATA_HOME)을 새 빈 폴더로, 두 서버를 정한다.
        private static string NewHome(string dl, string cafe24)
        {
            string home = Path.Combine(Path.GetTempPath(), "dalvavel-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(home);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", home);
            Environment.SetEnvironmentVariable("DALVAVEL_DL_BASE", dl);
            Environment.SetEnvironmentVariable("DALVAVEL_CAFE24_BASE", cafe24);
            return home;
        }

        private static bool Install(string dl, string cafe24)
        {
            NewHome(dl, cafe24);
            bool ok = false;
            RunUi(delegate() { return new Form(); }, async delegate(Form owner) { ok = await InstallDalvavel.RunAsync(owner); });
            return ok;
        }

        private static int Downloads()
        {
            return Directory.GetFiles(Path.GetTempPath(), "dalvavel-setup-*.exe").Length;
        }

        [Fact]
        public void MainFormInstallButtonInstallsAndShowsThePath()
        {
            string home = NewHome(Server + "good/", Server + "good/");
            string shown = "";
            RunUi(delegate() { return new MainForm(); }, async delegate(Form form)
            {
                Label state = form.Controls.OfType<Label>().Single();
                form.Controls.OfType<Button>().Single().PerformClick();
                while (!state.Text.Contains(home)) await Task.Delay(100);
                shown = state.Text;
            });
            Assert.Contains(MainForm.FindDalvavelExe(), shown);
        }

        [Fact]
        public void FindDalvavelExeLooksUnderLocalAppDataProgramsAndNeverARelativePath()
        {
            string home = NewHome(DeadBase, DeadBase);
            string cwd = Environment.CurrentDirectory;
            Environment.CurrentDirectory = home;
            Directory.CreateDirectory("Dalvavel");
            File.WriteAllText(Path.Combine("Dalvavel", "DalvavelSmartManager.exe"), "");
            Assert.Equal("", MainForm.FindDalvavelExe());

            string exe = Path.Combine(home, "Programs", "Dalvavel", "DalvavelSmartManager.exe");
            Directory.CreateDirectory(Path.GetDirectoryName(exe));
            File.WriteAllText(exe, "");
            Assert.Equal(exe, MainForm.FindDalvavelExe());
            Environment.CurrentDirectory = cwd;
        }

        [Fact]
        public void RunAsyncInstallsFromTheServerAndDeletesTheDownload()
        {
            int before = Downloads();
            Assert.True(Install(Server + "good/", Server + "good/"));
            Assert.NotEqual("", MainForm.FindDalvavelExe());
            Assert.Equal(before, Downloads());
        }

        [Fact]
        public void RunAsyncFallsBackToTheHomeServerAndRefusesBadInstallers()
        {
            int before = Downloads();
            Assert.True(Install(DeadBase, Server + "good/"));
            Assert.False(Install(Server + "small/", Server + "small/"));
            Assert.False(Install(Server + "zeros/", Server + "zeros/"));
            Assert.False(Install(DeadBase, DeadBase));
            Assert.False(Install(Server + "mz/", Server + "mz/"));
            Assert.Equal(before, Downloads());
        }

        [Fact]
        public void UpdateProgressCardDrawsThePercentBar()
        {
            Bitmap empty = new Bitmap(420, 200), full = new Bitmap(420, 200);
            RunUi(delegate() { return new UpdateProgressCard(); }, delegate(Form form)
            {
                UpdateProgressCard card = (UpdateProgressCard)form;
                card.Percent = 0;
                card.DrawToBitmap(empty, new Rectangle(Point.Empty, empty.Size));
                card.Percent = 100;
                card.DrawToBitmap(full, new Rectangle(Point.Empty, full.Size));
                return Task.FromResult(0);
            });
            bool differ = false;
            for (int x = 0; x < 420; x++)
                for (int y = 0; y < 200; y++)
                    differ |= empty.GetPixel(x, y) != full.GetPixel(x, y);
            Assert.True(differ);
        }
    }
}

using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Security.Principal;
using System.Threading.Tasks;
using System.Windows.Forms;
using Dalvavel.UI.Forms;

namespace Dalvavel.Support
{
    // 맵토리 스마트메니저 설치본을 받아 조용히 설치하고, 설치됐는지 확인한다.
    internal static class InstallDalvavel
    {
        private static string Cafe24Base
        {
            get { return Environment.GetEnvironmentVariable("DALVAVEL_CAFE24_BASE") ?? "https://dalvavel.example/DALVAVEL/newver/smartmanager/"; }
        }

        private static string DlBase
        {
            get { return Environment.GetEnvironmentVariable("DALVAVEL_DL_BASE") ?? "https://dl.dalvavel.example/DALVAVEL/newver/smartmanager/"; }
        }

        private const string SilentArgs = "/VERYSILENT /SUPPRESSMSGBOXES /NORESTART /FORCECLOSEAPPLICATIONS";

        // 설치본 완전성: 크기 하한
        private const long MinSetupBytes = 20L * 1024 * 1024;

        private static string SetupName
        {
            get { return Environment.Is64BitOperatingSystem ? "DalvavelSmartManagerSetup.exe" : "DalvavelSmartManagerSetup-x86.exe"; }
        }

        private static void EnsureTls()
        {
            try
            {
                SecurityProtocolType t = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
                try { t |= (SecurityProtocolType)12288; } catch { } // Tls13
                ServicePointManager.SecurityProtocol |= t;
            }
            catch { }
        }

        // 서버가 적어 둔 판. 못 붙으면 ""
        private static string ServerVersion()
        {
            string[] bases = new string[] { DlBase, Cafe24Base };
            for (int bi = 0; bi < bases.Length; bi++)
            {
                try
                {
                    using (var wc = new WebClient())
                    {
                        wc.Headers[HttpRequestHeader.CacheControl] = "no-cache";
                        string v = (wc.DownloadString(bases[bi] + "version.txt") ?? "")
                            .Replace("\r", "\n").Split('\n')[0].Trim();
                        if (v.Length > 0) return v.TrimStart('v', 'V');
                    }
                }
                catch { }
            }
            return "";
        }

        public static async Task<bool> RunAsync(Form owner)
        {
            EnsureTls();

            UpdateProgressCard card = new UpdateProgressCard();
            card.Title = "맵토리 설치";
            card.StepNames = new string[] { "받기", "설치", "끝" };
            card.Phase = 0;
            card.Percent = -1;
            card.Status = "설치본을 찾는 중";
            card.FootNote = "끄지 말고 잠시만 기다려 주세요";
            card.ToVer = ServerVersion();
            card.Show(owner);
            card.Refresh();

            string tmp = Path.Combine(Path.GetTempPath(), "dalvavel-setup-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".exe");

            try
            {
                // 1) 설치본 받기 — dl 을 먼저, 못 받을 때만 본 홈페이지
                string why = "";
                bool got = false;
                foreach (string b in new string[] { DlBase, Cafe24Base })
                {
                    card.Status = "맵토리 설치본을 받는 중";
                    card.DetailLeft = (b == DlBase) ? "dl.dalvavel.example" : "dalvavel.example";
                    card.Percent = 0;
                    card.Invalidate();
                    try
                    {
                        await DownloadAsync(b + SetupName, tmp, card);
                        FileInfo fi = new FileInfo(tmp);
                        if (!fi.Exists || fi.Length < MinSetupBytes)
                        {
                            why = "받은 것이 작습니다(" + (fi.Exists ? fi.Length / 1048576L : 0L) + "MB)";
                            continue;
                        }
                        if (!LooksExe(tmp)) { why = "받은 파일이 설치본이 아닙니다"; continue; }
                        got = true;
                        break;
                    }
                    catch (Exception ex) { why = Short(ex.Message); }
                }
                if (!got)
                {
                    card.Close();
                    MessageBox.Show(owner,
                        "설치본을 받지 못했습니다.\n\n" + why + "\n\n" +
                        "이 PC 가 인터넷에 연결되어 있는지 확인한 뒤 다시 해 주세요.",
                        "맵토리 설치", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return false;
                }

                // 2) 설치 — 관리자 확인은 윈도우가 한다(UAC).
                card.Phase = 1;
                card.Percent = -1;
                card.Status = "맵토리를 설치하는 중";
                card.DetailLeft = "";
                card.DetailRight = "";
                card.Invalidate();
                // 설치기가 끝날 때까지 차단되므로 UI 스레드 밖에서 돌린다
                int code = await Task.Run(delegate() { return RunSetup(tmp); });

                if (code == 1223)
                {
                    card.Close();
                    MessageBox.Show(owner,
                        "설치를 시작하지 못했습니다.\n\n" +
                        "윈도우가 물어보는 \"이 앱이 디바이스를 변경하도록 허용하시겠어요?\" 에서\n[예] 를 눌러 주세요.",
                        "맵토리 설치", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return false;
                }

                // 3) 마무리: 설치된 실행 파일을 찾는다
                card.Phase = 2;
                card.Percent = 100;
                card.Status = "마무리하는 중";
                card.Invalidate();

                string exe = "";
                for (int attempt = 0; attempt < 20 && exe.Length == 0; attempt++)
                {
                    exe = MainForm.FindDalvavelExe();
                    if (exe.Length == 0) await Task.Delay(500);
                }

                card.Phase = 3;
                card.Status = exe.Length > 0 ? "설치가 끝났습니다" : "설치를 확인하지 못했습니다";
                card.Invalidate();
                await Task.Delay(900);
                card.Close();

                if (exe.Length > 0)
                {
                    return true; // 설치됨을 더 크게 알리지 않는다 — 잠시(0.9초) 보이는 마무리 창으로 족하다
                }
                MessageBox.Show(owner,
                    "설치가 끝났는지 확인하지 못했습니다" + (code != 0 ? "(끝 번호 " + code + ")" : "") + ".\n\n" +
                    "잠시 뒤 바탕화면의 맵토리 아이콘을 눌러 보시고,\n열리지 않으면 상담원에게 알려 주세요.",
                    "맵토리 설치", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return false;
            }
            catch (Exception ex)
            {
                try { card.Close(); } catch { }
                MessageBox.Show(owner, "설치 중에 문제가 생겼습니다.\n\n" + Short(ex.Message), "맵토리 설치", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }
            finally
            {
                try { if (File.Exists(tmp)) File.Delete(tmp); } catch { }
            }
        }

        // ---------------- 파일 받기 (진행 창 갱신) ----------------
        private static Task DownloadAsync(string url, string dest, UpdateProgressCard card)
        {
            TaskCompletionSource<bool> tcs = new TaskCompletionSource<bool>();
            WebClient wc = new WebClient();
            wc.Headers[HttpRequestHeader.CacheControl] = "no-cache";
            Stopwatch sw = Stopwatch.StartNew();
            wc.DownloadProgressChanged += delegate(object s, DownloadProgressChangedEventArgs e)
            {
                card.Percent = e.ProgressPercentage;
                long rcv = e.BytesReceived;
                long tot = e.TotalBytesToReceive;
                card.DetailRight = tot > 0 ? (rcv / 1048576L) + " / " + (tot / 1048576L) + "MB" : (rcv / 1048576L) + "MB";
                double sec = sw.Elapsed.TotalSeconds;
                if (sec > 0.5) card.Status = "맵토리 설치본을 받는 중 · " + (rcv / 1048576.0 / sec).ToString("0.0") + "MB/s";
                card.Invalidate();
            };
            wc.DownloadFileCompleted += delegate(object s, AsyncCompletedEventArgs e)
            {
                try { wc.Dispose(); } catch { }
                if (e.Cancelled) tcs.TrySetCanceled();
                else if (e.Error != null) tcs.TrySetException(e.Error);
                else tcs.TrySetResult(true);
            };
            wc.DownloadFileAsync(new Uri(url), dest);
            return tcs.Task;
        }

        private static int RunSetup(string path)
        {
            ProcessStartInfo psi = new ProcessStartInfo(path);
            psi.Arguments = SilentArgs;
            psi.UseShellExecute = true;
            psi.WindowStyle = ProcessWindowStyle.Hidden;
            if (!IsElevated()) psi.Verb = "runas";
            try
            {
                using (Process p = Process.Start(psi))
                {
                    if (p == null) return -1;
                    if (!p.WaitForExit(15 * 60 * 1000)) return -2;
                    return p.ExitCode;
                }
            }
            catch (Win32Exception wex) { return wex.NativeErrorCode; }
            catch { return -3; }
        }

        private static bool IsElevated()
        {
            try
            {
                using (WindowsIdentity id = WindowsIdentity.GetCurrent())
                    return new WindowsPrincipal(id).IsInRole(WindowsBuiltInRole.Administrator);
            }
            catch { return false; }
        }

        // 앞머리 MZ(PE) — 에러 글월(HTML) 대신 실행 파일인지만 알아본다
        private static bool LooksExe(string path)
        {
            try
            {
                using (FileStream fs = File.OpenRead(path))
                {
                    int a = fs.ReadByte();
                    int b = fs.ReadByte();
                    return a == 0x4D && b == 0x5A;
                }
            }
            catch { return false; }
        }

        private static string Short(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            s = s.Replace("\r", " ").Replace("\n", " ").Trim();
            return s.Length > 160 ? s.Substring(0, 160) : s;
        }
    }
}

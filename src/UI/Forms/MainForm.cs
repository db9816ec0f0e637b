using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using Dalvavel.Support;

namespace Dalvavel.UI.Forms
{
    // 맵토리 스마트메니저가 깔렸는지 보여 주고, 설치 단추로 InstallDalvavel 을 부른다.
    public class MainForm : Form
    {
        private readonly Label state = new Label();

        public MainForm()
        {
            Text = "맵토리";
            ClientSize = new Size(460, 130);
            StartPosition = FormStartPosition.CenterScreen;

            state.SetBounds(16, 16, 428, 48);
            Controls.Add(state);

            Button install = new Button();
            install.Text = "맵토리 설치";
            install.SetBounds(16, 76, 140, 36);
            install.Click += async delegate(object s, EventArgs e)
            {
                await InstallDalvavel.RunAsync(this);
                ShowState();
            };
            Controls.Add(install);

            ShowState();
        }

        private void ShowState()
        {
            string exe = FindDalvavelExe();
            state.Text = exe.Length > 0 ? "설치되어 있습니다\n" + exe : "맵토리가 설치되어 있지 않습니다";
        }

        // 설치된 실행 파일의 전체 경로. 어디에도 없으면 ""
        public static string FindDalvavelExe()
        {
            Environment.SpecialFolder[] roots = new Environment.SpecialFolder[]
            {
                Environment.SpecialFolder.ProgramFiles,
                Environment.SpecialFolder.ProgramFilesX86,
                Environment.SpecialFolder.LocalApplicationData
            };
            foreach (Environment.SpecialFolder f in roots)
            {
                string root = Environment.GetFolderPath(f);
                if (root.Length == 0) continue; // 없는 폴더를 상대 경로로 삼지 않는다
                if (f == Environment.SpecialFolder.LocalApplicationData) root = Path.Combine(root, "Programs");
                string exe = Path.Combine(root, "Dalvavel", "DalvavelSmartManager.exe");
                if (File.Exists(exe)) return exe;
            }
            return "";
        }
    }
}

using System;
using System.Drawing;
using System.Windows.Forms;

namespace Dalvavel.UI.Forms
{
    // 받기·설치 진행을 보이는 작은 창. 부르는 쪽은 값만 넣고 Invalidate 하므로 OnPaint 가 모두 그린다.
    public class UpdateProgressCard : Form
    {
        public string Title { get; set; }
        public string[] StepNames { get; set; }
        public int Phase { get; set; }      // 지금 단계. 마지막 단계를 넘으면 모두 끝
        public int Percent { get; set; }    // 0..100, -1 은 알 수 없음
        public string Status { get; set; }
        public string FootNote { get; set; }
        public string ToVer { get; set; }   // 설치할 판, 모르면 ""
        public string DetailLeft { get; set; }
        public string DetailRight { get; set; }

        private readonly Font big = new Font(SystemFonts.DefaultFont.FontFamily, 12f, FontStyle.Bold);
        private readonly Font bold = new Font(SystemFonts.DefaultFont, FontStyle.Bold);

        public UpdateProgressCard()
        {
            Title = Status = FootNote = ToVer = DetailLeft = DetailRight = "";
            StepNames = new string[0];
            ClientSize = new Size(420, 200);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            ControlBox = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.Manual;
            BackColor = Color.White;
            DoubleBuffered = true;
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            if (Owner != null) Location = new Point(Owner.Left + (Owner.Width - Width) / 2, Owner.Top + (Owner.Height - Height) / 2);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            int w = ClientSize.Width - 32;
            TextRenderer.DrawText(g, Title, big, new Point(16, 14), Color.Black);
            if (ToVer.Length > 0)
                TextRenderer.DrawText(g, "v" + ToVer, Font, new Rectangle(16, 16, w, 20), Color.Gray, TextFormatFlags.Right);

            // 끝난 단계는 ✓ 회색, 지금 단계는 ● 굵은 파랑, 남은 단계는 ○
            int x = 16;
            for (int i = 0; i < StepNames.Length; i++)
            {
                string t = (i < Phase ? "✓ " : i == Phase ? "● " : "○ ") + StepNames[i];
                Font f = i == Phase ? bold : Font;
                TextRenderer.DrawText(g, t, f, new Point(x, 48), i == Phase ? Color.RoyalBlue : Color.Gray);
                x += TextRenderer.MeasureText(t, f).Width + 16;
            }

            TextRenderer.DrawText(g, Status, Font, new Point(16, 78), Color.Black);
            g.FillRectangle(Brushes.Gainsboro, 16, 102, w, 14);
            if (Percent > 0) g.FillRectangle(Brushes.RoyalBlue, 16, 102, w * Math.Min(Percent, 100) / 100, 14);
            TextRenderer.DrawText(g, DetailLeft, Font, new Point(16, 122), Color.DimGray);
            TextRenderer.DrawText(g, DetailRight, Font, new Rectangle(16, 122, w, 20), Color.DimGray, TextFormatFlags.Right);
            TextRenderer.DrawText(g, FootNote, Font, new Point(16, 166), Color.Gray);
        }
    }
}

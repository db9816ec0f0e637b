using System;
using System.Windows.Forms;
using Dalvavel.UI.Forms;

namespace Dalvavel
{
    internal static class Program
    {
        [STAThread]
        private static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new MainForm());
        }
    }
}

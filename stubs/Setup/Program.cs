using System;
using System.IO;
using System.Reflection;

namespace Dalvavel.Stubs
{
    // 대역(stand-in): 진짜 스마트메니저 설치본 대신 돈다. 제 파일을 프로그램 파일로
    // LocalApplicationData\Programs\Dalvavel 에 놓고(MainForm.FindDalvavelExe 가 찾는 곳) 0 으로 끝난다.
    internal static class Program
    {
        private static int Main(string[] args)
        {
            string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "Dalvavel");
            Directory.CreateDirectory(dir);
            File.Copy(Assembly.GetEntryAssembly().Location, Path.Combine(dir, "DalvavelSmartManager.exe"), true);
            return 0;
        }
    }
}

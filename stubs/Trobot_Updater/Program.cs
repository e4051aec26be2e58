// Stand-in for Trobot_Updater.exe, the separate program that installs a TRobot update:
// it copies the files that TRobot unpacked into temp/update into the folder it stands in, TRobot's folder.
using System;
using System.IO;

namespace Trobot_Updater
{
    static class Program
    {
        static void Main()
        {
            string appDirectory = AppDomain.CurrentDomain.BaseDirectory;
            string updateDirectory = Path.Combine(appDirectory, "temp", "update");
            foreach (string file in Directory.GetFiles(updateDirectory, "*", SearchOption.AllDirectories))
            {
                string target = Path.Combine(appDirectory, file.Substring(updateDirectory.Length + 1));
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                File.Copy(file, target, true);
            }
        }
    }
}

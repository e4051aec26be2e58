using System;
using System.Threading;
using System.Net;
using System.Windows.Forms;
using Ionic.Zip;
using System.IO;
using Microsoft.Win32;
using System.Diagnostics;
using System.Globalization;
using TRobot.Resources;

namespace TRobot
{
    static class Program
    {
        private static void RegisterMyProtocol(string myAppPath)
        {
            RegistryKey Key = Registry.ClassesRoot.OpenSubKey("trobot", true);
            if (Key != null)
            {
                Key.Close();
                Registry.ClassesRoot.DeleteSubKeyTree("trobot");
            }
            Key = Registry.ClassesRoot.CreateSubKey("trobot");
            Key.SetValue(String.Empty, "URL: trobot Protocol");
            Key.SetValue("URL Protocol", String.Empty);
            RegistryKey CommandKey = Key.CreateSubKey(@"shell\open\command");
            CommandKey.SetValue(String.Empty, "\"" + myAppPath + "\" %1");
            CommandKey.Close();
            Key.Close();
        }

        private static int versiyon = 185;
        [STAThread]
        static void Main(string[] args)
        {
            Directory.CreateDirectory(tempDirectory + @"\update");
            Directory.CreateDirectory(tempDirectory + @"\passport_image");
            Directory.CreateDirectory(tempDirectory + @"\vizeFormlari");
            string myApp = Path.Combine(Application.StartupPath, "TRobot.exe");
            RegisterMyProtocol(myApp);
            if (String.IsNullOrEmpty(Properties.Settings.Default.Language))
            {
                if (CultureInfo.CurrentCulture.TwoLetterISOLanguageName == "tr")
                    Properties.Settings.Default.Language = "tr";
                else if (CultureInfo.CurrentCulture.TwoLetterISOLanguageName == "fr")
                    Properties.Settings.Default.Language = "fr";
                else
                    Properties.Settings.Default.Language = "en";
            }
            Thread.CurrentThread.CurrentCulture = new CultureInfo(Properties.Settings.Default.Language);
            Thread.CurrentThread.CurrentUICulture = new CultureInfo(Properties.Settings.Default.Language);
            
            if (mutex.WaitOne(TimeSpan.Zero, true))
            {
                try
                {
                    try
                    {
                        File.Delete(Application.StartupPath + @"\temp.txt");
                    }
                    catch { }
                    File.Create(Application.StartupPath + @"\temp.txt").Close();
                }
                catch
                {
                    MessageBox.Show(lang.t1.Replace("#", Application.StartupPath));
                    return;
                }
                foreach (string strFile in Directory.GetFiles(tempDirectory))
                {
                    try
                    {
                        File.Delete(strFile);
                    }
                    catch { }
                }

                if (ExeVersionKontrol() == true)
                {
                    Application.Exit();
                }
                else
                {
                    File.AppendAllText(tempDirectory +"\\log.txt", "5--" + DateTime.Now.ToString() + Environment.NewLine);
                    if (Properties.Settings.Default.GuncellemeOkundu == false)
                    {
                        if (!String.IsNullOrEmpty(lang.duyuru.Trim()))
                        {
                            MessageBox.Show(lang.duyuru);
                            Properties.Settings.Default.GuncellemeOkundu = true;
                            Properties.Settings.Default.Save();
                        }
                    }
                    try
                    {
                        object Value = Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths\firefox.exe", "", null);
                        if (Value != null)
                        {
                            int ff_version = Convert.ToInt32((FileVersionInfo.GetVersionInfo(Value.ToString()).FileVersion).Substring(0, 2));
                            if (ff_version < 90 || ff_version > 93)
                            {
                                MessageBox.Show(lang.t3);
                                ProcessStartInfo pInfo = new ProcessStartInfo(lang.t4);
                                pInfo.UseShellExecute = true;
                                Process.Start(pInfo);
                                return;
                            }
                        }
                    }
                    catch (Exception)
                    {
                        MessageBox.Show(lang.t3);
                        ProcessStartInfo pInfo = new ProcessStartInfo(lang.t4);
                        pInfo.UseShellExecute = true;
                        Process.Start(pInfo);
                        return;
                    }
                    File.AppendAllText(tempDirectory + "\\log.txt", "6--" + DateTime.Now.ToString() + Environment.NewLine);
                    Process[] pr = Process.GetProcesses();
                    for (int i = 0; i < pr.Length; i++)
                    {
                        if (pr[i].ProcessName.ToLower().Contains("geckodriver"))
                            pr[i].Kill();
                    }
#if NETCOREAPP
                    Application.SetHighDpiMode(HighDpiMode.SystemAware);
#endif
                    Application.EnableVisualStyles();
                    Application.SetCompatibleTextRenderingDefault(false);
                    
                    if (args.Length != 0 && !String.IsNullOrEmpty(args[0]))
                    {
                        File.AppendAllText(tempDirectory + "\\log.txt", "7--" + DateTime.Now.ToString() + Environment.NewLine);
                        Application.Run(new FrmMain(args[0]));
                        mutex.ReleaseMutex();
                    }
                    else if (!String.IsNullOrEmpty(testurl))
                    {
                        File.AppendAllText(tempDirectory + "\\log.txt", "7--" + DateTime.Now.ToString() + Environment.NewLine);
                        Application.Run(new FrmMain(testurl));
                        mutex.ReleaseMutex();
                    }
                    else
                    {
                        //Arguman gelmediyse standart akış
                        File.AppendAllText(tempDirectory + "\\log.txt", "8--" + DateTime.Now.ToString() + Environment.NewLine);
                        Application.Run(new FrmMain(true));
                        mutex.ReleaseMutex();
                    }
                }
            }
            else
            {
            }
        }
        static string tempDirectory = Application.StartupPath + "\\temp";
        static Mutex mutex = new Mutex(true, "{4b4f575c-d585-45f0-a847-e567b19bda7a}");
         static string testurl = "";

        static string str_UpdatePath = Path.Combine(Application.StartupPath, "temp\\update");
        private static Boolean ExeVersionKontrol()
        {
            try
            {
                File.AppendAllText(tempDirectory + "\\log.txt", "versiyon " + versiyon.ToString() + " - " + Environment.NewLine);
                try
                {
                    Directory.Delete(str_UpdatePath, true);
                }
                catch { }
                if (Directory.Exists(str_UpdatePath) == false)
                    Directory.CreateDirectory(str_UpdatePath);
                var url = Properties.Settings.Default.UpdateUrl + "trobot." + (versiyon + 1).ToString() + ".zip";
             
                WebClient wc = new WebClient();
                wc.DownloadFile(new Uri(url), str_UpdatePath + "\\trobot.zip");
                var f = new FileInfo(str_UpdatePath + "\\trobot.zip");
                if (f.Length < 5000)
                {
                    return false;
                }
                else
                {
                    MessageBox.Show(lang.t7);
                }
                using (ZipFile zip = ZipFile.Read(str_UpdatePath + "\\trobot.zip"))
                {
                    zip.ExtractAll(str_UpdatePath);
                }
            }
            catch (Exception)
            {
                return false;
            }
            try
            {
                File.Delete(str_UpdatePath + "\\trobot.zip");
            }
            catch
            { 

            }
            Process.Start(Path.Combine(Application.StartupPath, "Trobot_Updater.exe"));
            
            return true;
            
        }

       
    }
}

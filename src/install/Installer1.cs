/*
 * Runs as a custom action inside an MSI update package. Before install, it searches the HKLM
 * Uninstall registry entries for the main application and checks that application's encoded
 * version; if the application is present and its version is below MainNDCver, three extension
 * folders under its install location are replaced with copies staged in c:\temp. If the
 * application is missing or its version is not below that limit, a warning is shown and taskkill
 * force-closes the window whose title equals productname. Before uninstall, it asks for
 * confirmation and then deletes the same three folders. State flows through instance fields:
 * SearchUninstallTag fills ClientNDCver, inspathString and haveflag, CheckVerInfo then sets
 * verflag, and the folder methods read inspathString, so the search must come first.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Configuration.Install;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;
using Microsoft.Win32;

namespace ZENDERIX
{
    //  The RunInstallerAttribute must be applied to any installer that will be used
    //	by the Installer tool.
    [RunInstaller(true)]
    public class Installer1 : Installer
    {
        /// <summary>
        /// The msiexec process whose main window title equals productname, captured in Install;
        /// Close on it releases the Process object's handle rather than ending the process.
        /// </summary>
        private Process ndcprocess;
        /// <summary>
        /// Designer container created in InitializeComponent and disposed in Dispose.
        /// </summary>
        private IContainer components;
        //紀錄系統上目前的NDC ODF主程式號碼
        public int MainNDCver = 0x06030000;
        //紀錄系統上目前的NDC ODF補丁程式號碼
        public int MainUpver = 0x1000003;
        //紀錄系統上目前的NDC ODF主程式版本號
        public int ClientNDCver = 0;
        //紀錄系統上目前的NDC ODF補丁程式版本號
        public int ClientUpver = 0;
        //是否有安裝NDC ODF主程式
        public bool haveflag = false;
        //是否版本正確可以安裝
        public bool verflag = false;
        //32bit 還是64bit
        public bool is32 = true;
        //OS為64bit時的HKLM下32bit TAG的路徑
        public string regkey32 = @"Software\Wow6432Node\Microsoft\Windows\CurrentVersion";
        //OS為64bit時的HKLM下64bit TAG的路徑
        public string regkey64 = @"Software\Microsoft\Windows\CurrentVersion";
        //OS為64bit時的HKLM下OS TAG的路徑
        public string regkeyos32 = @"Software\Microsoft\Windows\CurrentVersion";
        //系統上所有的Uninstall TAG資訊
        public string userdataregkey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Installer";
        //NDCODF的應用程式名稱(Uninstall TAG)
        public string ndcname = "IXDEVO ODF Application Tools";
        //系統上的安裝檔產品名稱
        public string productname = "IXDEVO ODF Application Tools 更新檔";
        //IXDEVO ODF的安裝路徑
        public string inspathString = null;

        public Installer1()
        {
            InitializeComponent();
            // Subscribing here means these handlers run whenever the Installer base class raises
            // the events during base.Install or base.Uninstall.
            BeforeInstall += new InstallEventHandler(BeforeInstallEventHandler);
            BeforeUninstall += new InstallEventHandler(BeforeUninstallEventHandler);
            AfterInstall += new InstallEventHandler(AfterInstallEventHandler);
        }

        //  Override the 'Install' method.
        [System.Security.Permissions.SecurityPermission(
           System.Security.Permissions.SecurityAction.Demand)]
        public override void Install(IDictionary stateSaver)
        {
            base.Install(stateSaver);
            IntPtr hwnd = IntPtr.Zero;
            // Keeps the first msiexec whose main window title exactly equals productname; a
            // process with no main window reports an empty title and is passed over.
            Process[] processes = Process.GetProcessesByName("msiexec");

            if ((processes != null) && (processes.Length > 0))
            {
                foreach (Process p in processes)
                {
                    if (p.MainWindowTitle == productname)
                    {
                        ndcprocess = p;
                        hwnd = p.MainWindowHandle;
                        break;
                    }
                }
            }
        }

        private void BeforeInstallEventHandler(
           object sender, InstallEventArgs e)
        {
            Console.WriteLine("\nBefore Install");
            // Must run before CheckVerInfo, because the search is what fills ClientNDCver,
            // inspathString and haveflag; the returned key is the HKLM base, reused below to probe
            // the other path.
            RegistryKey localMachine = SearchUninstallTag();
            //檢查啟動安裝時的版本資訊，是否符合條件
            CheckVerInfo();
            // Both flags are needed: haveflag says an entry with a matching DisplayName was found,
            // and verflag says its Version is below MainNDCver. The old folders are deleted first
            // and then replaced from the staged copies.
            if (haveflag && verflag)
            {
                //進入安裝畫面
                Clearextensions();
                Moveextensions();
            }
            else
            {
                if (!haveflag)
                {
                    // With no match, the other path is searched only to choose the warning text;
                    // this call returns true because the Uninstall key sits directly under
                    // CurrentVersion.
                    RegistryKey ixdevoKeyReg_OTH;
                    if (is32)
                    {
                        ixdevoKeyReg_OTH = localMachine.OpenSubKey(regkey64);
                    }
                    else
                    {
                        ixdevoKeyReg_OTH = localMachine.OpenSubKey(regkey32);
                    }
                    if (SearchSubKeys(ixdevoKeyReg_OTH, "Uninstall"))
                    {
                        MessageBox.Show("您的 ODF 應用工具主程式為 64bit 版本，請安裝正確的更新程式版本，更新程式將退出。", "警告");
                    }
                    else
                    {
                        MessageBox.Show("未安裝 ODF 應用工具主程式，更新程式將退出。", "警告");
                    }
                }
                else if (!verflag)
                {
                    MessageBox.Show("更新檔版本小於主程式，更新程式將退出。", "警告");
                }
                // Every failure path reaches this line only after its warning is dismissed, since
                // MessageBox.Show blocks.
                Closeinstaller();
            }
        }

        //找出UninstallTag，及NDC在UninstallTag中的值
        private RegistryKey SearchUninstallTag()
        {
            // On a 64-bit OS the 64-bit view is opened, so 32-bit entries are reached through the
            // Wow6432Node path; a 32-bit OS has a single view and uses the plain path. is32 starts
            // true and is not changed here.
            RegistryKey localMachine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine,
                (Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Registry32));
            RegistryKey ixdevoKeyReg;

            if (is32)
            {
                if (Environment.Is64BitOperatingSystem)
                {
                    ixdevoKeyReg = localMachine.OpenSubKey(regkey32);
                }
                else
                {
                    ixdevoKeyReg = localMachine.OpenSubKey(regkeyos32);
                }
            }
            else
            {
                ixdevoKeyReg = localMachine.OpenSubKey(regkey64);
            }
            //找出NDC在UninstallTag中的值
            SearchSubKeys(ixdevoKeyReg, "Uninstall");
            // The search result is not used here; its effect lies in the fields set on a match. A
            // missing CurrentVersion key gives null, and nothing is set.
            return localMachine;
        }

        private void Closeinstaller()
        {
            // Double quotes are stripped from the title so they cannot close the quoted
            // WINDOWTITLE filter early, and a null title becomes an empty filter value; /F forces
            // termination.
            RunCmd(@"taskkill.exe /FI ""WINDOWTITLE eq " + (productname ?? "").Replace("\"", "") + @""" /F");
            ndcprocess.Close();
        }
        public static string RunCmd(string command)
        {
            // Runs the command through cmd /c with no window and returns its standard output;
            // ReadToEnd blocks until cmd closes that output, normally when the command finishes.
            Process cmd = new Process();//固定的用法 
            cmd.StartInfo.FileName = "cmd.exe";//固定的用法
            cmd.StartInfo.Arguments = "/c " + command;//固定的用法
            cmd.StartInfo.UseShellExecute = false;//不使用系統DOS視窗
            cmd.StartInfo.RedirectStandardInput = true;// 重定向標準輸入
            cmd.StartInfo.RedirectStandardOutput = true;//重定向標準輸出
            cmd.StartInfo.RedirectStandardError = true;//重定向錯誤輸出
            cmd.StartInfo.CreateNoWindow = true;//不建立系統DOS視窗
            cmd.Start();//啟動cmd.exe
            return cmd.StandardOutput.ReadToEnd();//取得列出的結果
        }
        private void BeforeUninstallEventHandler(
           object sender, InstallEventArgs e)
        {
            Console.WriteLine("\nBefore UnInstall");
            // Any answer but OK skips the folder deletion below.
            if (MessageBox.Show("【警告！】移除「IXDEVO ODF 應用工具更新套件」會造成應用工具無法開啟。請確認移除後會重新安裝主程式或是最新的更新套件再執行本動作！", "警告", MessageBoxButtons.OKCancel, MessageBoxIcon.Warning) != DialogResult.OK)
            {
                ndcprocess.Close();
                return;
            }
            // Repeats the registry search so that inspathString points at the main application's
            // folder before the three folders are deleted.
            SearchUninstallTag();
            Clearextensions();
        }

        private void AfterInstallEventHandler(
           object sender, InstallEventArgs e)
        {
            Console.WriteLine("Code for AfterInstallEventHandler");
        }

        //  Override the 'Commit' method.
        [System.Security.Permissions.SecurityPermission(
           System.Security.Permissions.SecurityAction.Demand)]
        public override void Commit(IDictionary savedState)
        {
            base.Commit(savedState);
        }

        //  Override the 'Rollback' method.
        [System.Security.Permissions.SecurityPermission(
           System.Security.Permissions.SecurityAction.Demand)]
        public override void Rollback(IDictionary savedState)
        {
            base.Rollback(savedState);
        }

        //  Override the 'Uninstall' method.
        [System.Security.Permissions.SecurityPermission(
           System.Security.Permissions.SecurityAction.Demand)]
        public override void Uninstall(IDictionary savedState)
        {
            base.Uninstall(savedState);
        }

        //  Search the registry for a specified parent subkey and
        //  all subkeys under the parent
        //  to find a specific key(ES:Uninstall\IXDEVO ODF).
        //  此副程式用來檢索系統上所有的UninstallTag
        private bool SearchSubKeys(RegistryKey root, String searchKey)
        {
            //drill down from the root through all levels of the registry
            bool found = false;
            // A missing key ends this branch of the search with no match.
            if (root == null)
            {
                return false;
            }
            // Walks the subkeys depth-first; each child is descended into below, whether or not
            // its name matched, so an Uninstall key at any depth under root is examined.
            foreach (String subKeyName in root.GetSubKeyNames())
            {
                try
                {
                    using (RegistryKey subKey = root.OpenSubKey(subKeyName))
                    {
                        if (subKey == null)
                        {
                            return false;
                        }

                        //if we found a key that matches what we are looking for, 
                        //try to get its value(s) and push them to the list
                        if (string.Compare(subKeyName, searchKey, true) == 0)
                        {
                            try
                            {
                                // Each child of a matched Uninstall key is one installed product's
                                // entry.
                                foreach (var item in subKey.GetSubKeyNames())
                                {
                                    //VERSION實際為(主要版本*16777216 + 次要版本*65536 + 改版版本*256 + Build版本)
                                    using (RegistryKey data = subKey.OpenSubKey(item))
                                    {
                                        if (string.Compare(searchKey, "Uninstall", true) == 0)
                                        {
                                            string name = (string)data.GetValue("DisplayName");
                                            //移除DisplayName中的空白字元
                                            if ((name != null) && (name != ""))
                                            {
                                                // Spaces are removed from both names before the
                                                // case-insensitive compare, so "Foo Bar Tools"
                                                // matches "foobartools".
                                                name = name.Replace(" ", "");
                                                ndcname = ndcname.Replace(" ", "");
                                            }
                                            if (string.Compare(name, ndcname, true) == 0)
                                            {
                                                ClientNDCver = (int)data.GetValue("Version");
                                                // Later paths are formed by plain concatenation, so
                                                // this value needs a trailing backslash.
                                                inspathString = (string)data.GetValue("InstallLocation");
                                                haveflag = true;
                                                found = true;
                                            }
                                        }
                                    }
                                }
                            }
                            catch (Exception e)
                            {
                                Console.WriteLine(e.Message);
                            }
                        }
                        // The recursive result is not kept; deeper matches show only through
                        // haveflag and the other fields, and found reflects matches among root's
                        // direct children.
                        SearchSubKeys(subKey, searchKey);
                    }
                }
                catch (System.Security.SecurityException e)
                {
                    // An error while opening one child is logged, and the loop moves on to the
                    // next sibling.
                    Console.WriteLine(e.Message);
                }
                catch (Exception e)
                {
                    Console.WriteLine(e.Message);
                }
            }
            return found;
        }
        //Check the Original version information
        private void CheckVerInfo()
        {
            // Strictly less: a Version equal to or above MainNDCver leaves verflag false.
            // ClientNDCver stays 0 when nothing matched, which also passes, so callers check
            // haveflag as well.
            if (ClientNDCver < MainNDCver)
            {
                verflag = true;
            }
        }



        private void Clearextensions()
        {
            // Appends to inspathString, e.g. C:\Apps\Tool\ + share\extensions\hyperlink; each
            // folder is deleted only if it exists.
            string target_dir = inspathString + @"share\extensions\IXDEVOHelp";
            DeleteDirectory(target_dir);

            target_dir = inspathString + @"share\extensions\hyperlink";
            DeleteDirectory(target_dir);

            target_dir = inspathString + @"share\extensions\onekey2odf";
            DeleteDirectory(target_dir);
        }
        private void Moveextensions()
        {
            // Each target is filled from c:\temp\<name>, where the name equals the target's last
            // path segment.
            string target_dir = inspathString + @"share\extensions\IXDEVOHelp";
            MoveDirectory(target_dir, @"IXDEVOHelp");

            target_dir = inspathString + @"share\extensions\hyperlink";
            MoveDirectory(target_dir, @"hyperlink");

            target_dir = inspathString + @"share\extensions\onekey2odf";
            MoveDirectory(target_dir, @"onekey2odf");
        }


        //會自動刪除檔案之屬性為唯讀者
        public static void DeleteDirectory(string target_dir)
        {
            DirectoryInfo dir = new DirectoryInfo(target_dir);
            // A missing folder is a no-op. Files directly inside have their attributes reset to
            // Normal so read-only ones can be deleted; subfolders are then removed with recursive
            // Delete(true), and finally the folder itself.
            if (dir.Exists)
            {
                //先來刪除檔案
                foreach (FileInfo file in dir.GetFiles())
                {
                    file.Attributes = FileAttributes.Normal;
                    file.Delete();
                }
                //刪除完檔案之後刪資料夾(第二個引數為true表示遞迴處理)
                foreach (DirectoryInfo sub_dir in dir.GetDirectories())
                {
                    sub_dir.Delete(true);
                }
                dir.Delete(true);
            }
        }

        public static void MoveDirectory(string target_dir, string move_dir)
        {
            DirectoryInfo dir = new DirectoryInfo(target_dir);
            DirectoryInfo rdir = new DirectoryInfo(@"c:\temp\" + move_dir);
            if (!dir.Exists)
            {
                MoveDirectoryTo(rdir, target_dir);
            }
            else
            {
                DeleteDirectory(target_dir);
                // DirectoryInfo caches Exists, so Refresh is needed to see whether the deletion
                // actually removed the folder.
                dir.Refresh();
                if (dir.Exists)
                {
                    // If the folder survives, the staged copy is not moved; only this warning is
                    // shown.
                    MessageBox.Show(move_dir + " 目錄無法安裝，請重新安裝更新程序。");
                }
                else
                {
                    MoveDirectoryTo(rdir, target_dir);
                }
            }
        }

        //MoveTo無法跨磁碟移動目錄，此時改為逐一移動其中的檔案及子目錄
        private static void MoveDirectoryTo(DirectoryInfo rdir, string target_dir)
        {
            try
            {
                // On one volume the move is a rename; across volumes MoveTo throws IOException,
                // which the handler below turns into a move of each entry.
                rdir.MoveTo(target_dir);
            }
            catch (IOException e) when (!(e is DirectoryNotFoundException))
            {
                // DirectoryNotFoundException derives from IOException but is excluded by the
                // filter, so a missing source propagates. The fallback moves each file, recurses
                // into each subfolder, then removes the now-empty source with the non-recursive
                // Delete.
                Directory.CreateDirectory(target_dir);
                foreach (FileInfo file in rdir.GetFiles())
                {
                    file.MoveTo(Path.Combine(target_dir, file.Name));
                }
                foreach (DirectoryInfo sub_dir in rdir.GetDirectories())
                {
                    MoveDirectoryTo(sub_dir, Path.Combine(target_dir, sub_dir.Name));
                }
                rdir.Delete();
            }
        }

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            // The container is disposed only on an explicit Dispose call.
            if (disposing)
            {
                if (components != null)
                {
                    components.Dispose();
                }
            }

            base.Dispose(disposing);
        }

        /// <summary>
        /// Designer method - do not modify with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
            // 
            // Installer1
            // 

        }
    }

    /// <summary>
    /// Adapts a raw window handle to IWin32Window so it can be passed where WinForms expects an
    /// owner window, such as MessageBox.Show.
    /// </summary>
    public class WindowWrapper : IWin32Window
    {
        public WindowWrapper(IntPtr handle)
        {
            _hwnd = handle;
        }

        public IntPtr Handle
        {
            get { return _hwnd; }
        }

        private IntPtr _hwnd;
    }

}

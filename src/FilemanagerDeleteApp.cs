/*
 * Uninstalls a client program entirely from the form's constructor, before any window is shown.
 * After a Yes/No prompt it scans running processes; if the client or its updater is found, it
 * warns, kills that process and exits without removing anything. Otherwise it removes an
 * auto-start value, an install subkey and an uninstall subkey under HKEY_LOCAL_MACHINE, and
 * deletes the install folder recorded in the uninstall subkey, or the folder passed in when that
 * subkey is absent or the step fails. It then deletes a desktop shortcut, reports success and
 * exits. OnActivated and CreateParams keep the form hidden and off the taskbar.
 */
using System;
using System.Windows.Forms;
using System.IO;
using System.Security.Cryptography;
using Microsoft.Win32;
using System.Diagnostics;
using System.Security.Principal;
using FileManagerGlobal_Library;

namespace FileManager_UnInstallDelete
{
    public class FilemanagerDeleteApp : Form
    {
        private System.ComponentModel.IContainer components;
        /// <summary>
        /// True until the first activation; OnActivated uses it so the form is hidden only once.
        /// </summary>
        private bool _windowCreate = true;

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Text = "FilemanagerDeleteApp";
        }
        /// <summary>
        /// applicationPath is the folder joined from the command-line arguments and serves only as
        /// a fallback delete target; it may be empty.
        /// </summary>
        public FilemanagerDeleteApp(string applicationPath)
        {
            InitializeComponent();
            // Answering No takes the else branch, which exits without touching the registry or
            // files.
            if (MessageBox.Show("确定要删除 部门文件柜客户端程序 以及所有客户端程序文件吗?", "卸载提示", MessageBoxButtons.YesNo, MessageBoxIcon.Asterisk) == DialogResult.Yes)
            {
                Process[] processes = Process.GetProcesses();  //查找进程启动的所有程序
                foreach (Process clientProcess in processes)
                {
                    // ".exe" is stripped first, so "X.vshost.exe" becomes "X.vshost", the
                    // ".vshost.exe" replace then finds nothing, and the ".vshost" replace leaves
                    // "X".
                    string processName = clientProcess.ProcessName.Replace(".exe", "");
                    processName = processName.Replace(".vshost.exe", "");
                    processName = processName.Replace(".vshost", "");
                    // Only a process named exactly as the client or the updater matches.
                    if (GlobalVariable.UpdateApplicationName == processName ||
                        GlobalVariable.ClientAppVariable.ClientApplicationName == processName)
                    {
                        // The warning is shown before the kill, and the exit that follows means
                        // nothing is removed on this run.
                        MessageBox.Show("检测到有 部门文件柜客户端程序 相关程序正在运行\r\n请关闭相关程序，或者重启计算机?", "卸载提示", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                        clientProcess.Kill();  //关闭进程
                        // Exit ends the process at once, so only the first matching process is
                        // handled.
                        System.Environment.Exit(Environment.ExitCode);
                        break;
                    }
                }

                #region 删除 注册表-启动 项
                try
                {
                    RegistryKey hkml = Registry.LocalMachine;
                    // Opened writable so DeleteValue can run; a missing key returns null and skips
                    // the step, while missing rights throw and are reported by the catch below.
                    RegistryKey software = hkml.OpenSubKey(GlobalVariable.ClientAppRegistryInfo.RegistryAutoStartKey, true);
                    if (software != null)
                    {
                        // A value that is already absent is left as it is, with no message.
                        software.DeleteValue(GlobalVariable.ClientAppRegistryInfo.AutoStartNameCollection.RegistryAutoStartName, false);
                        software.Close();
                    }
                    hkml.Close();
                }
                catch (Exception ex)
                {
                    MessageBox.Show(ex.Message);
                }
                #endregion

                #region 删除 注册表 - Install 项
                try
                {
                    RegistryKey hkml = Registry.LocalMachine;
                    RegistryKey software = hkml.OpenSubKey(GlobalVariable.ClientAppRegistryInfo.RegistryInstallKey, true);
                    if (software != null)
                    {
                        // Opened read-only just to test that the subkey exists, and closed before
                        // DeleteSubKey; DeleteSubKey throws if the subkey has child subkeys.
                        RegistryKey aimdir = software.OpenSubKey(GlobalVariable.ClientAppRegistryInfo.RegistryInstallName);
                        if (aimdir != null)
                        {
                            aimdir.Close();
                            software.DeleteSubKey(GlobalVariable.ClientAppRegistryInfo.RegistryInstallName);
                        }
                        software.Close();
                    }
                    hkml.Close();
                }
                catch (Exception ex)
                {
                    MessageBox.Show(ex.Message);
                }
                #endregion

                #region 删除 注册表 - Uninstall 项
                try
                {
                    RegistryKey hkml = Registry.LocalMachine;
                    RegistryKey software = hkml.OpenSubKey(GlobalVariable.ClientAppRegistryInfo.RegistryUnInstallKey, true);
                    if (software != null)
                    {
                        RegistryKey aimdir = software.OpenSubKey(GlobalVariable.ClientAppRegistryInfo.RegistryUnInstallName);
                        if (aimdir != null)
                        {
                            // The install location is read before the handle is closed, because
                            // the subkey itself is deleted next.
                            object aimpath = aimdir.GetValue(GlobalVariable.ClientAppRegistryInfo.UninstallNameCollection.InstallLocation);
                            aimdir.Close();
                            // If the subkey exists but has no location value, neither the subkey
                            // nor any folder is deleted, and applicationPath is not used.
                            if (aimpath != null)
                            {
                                software.DeleteSubKey(GlobalVariable.ClientAppRegistryInfo.RegistryUnInstallName);
                                string installPath = aimpath.ToString();
                                if (Directory.Exists(installPath))
                                {
                                    Directory.Delete(installPath,true);
                                }
                            }
                        }
                        else if (!string.IsNullOrEmpty(applicationPath)&&Directory.Exists(applicationPath) )
                        {
                            Directory.Delete(applicationPath, true);
                        }
                        software.Close();
                    }
                    hkml.Close();
                }
                catch (Exception ex)
                {
                    // Any failure in this block, including a failed delete of the recorded folder,
                    // falls back to deleting the passed folder; an exception thrown here leaves
                    // the constructor.
                    if (!string.IsNullOrEmpty(applicationPath) && Directory.Exists(applicationPath))
                    {
                        Directory.Delete(applicationPath, true);
                    }
                    MessageBox.Show(ex.Message);
                }
                #endregion

                #region 删除应用程序快捷方式
                try
                {
                    string desktopPath = System.Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
                    DirectoryInfo TheFolder = new DirectoryInfo(desktopPath);
                    // Only the current user's desktop is searched, and the pattern has no
                    // wildcard, so it matches at most the one named shortcut; any error is
                    // silently ignored.
                    foreach (FileInfo NextFile in TheFolder.GetFiles("部门文件柜客户端.lnk"))
                    {
                        System.IO.File.Delete(NextFile.FullName);
                    }
                }
                catch { }
                #endregion
                // Reached even when earlier registry steps failed and showed their own messages.
                MessageBox.Show("卸载成功!", "卸载提示", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                System.Environment.Exit(Environment.ExitCode);
            }
            else
            {
                System.Environment.Exit(Environment.ExitCode);
            }
        }

        /// <summary>
        /// Hides the form on its first activation only; later activations leave visibility
        /// unchanged.
        /// </summary>
        protected override void OnActivated(EventArgs e)
        {
            if (_windowCreate)
            {
                this.Visible = false;
                _windowCreate = false;
            }
            base.OnActivated(e);
        }

        protected override CreateParams CreateParams
        {
            get
            {
                // Tool-window style keeps the form off the taskbar and out of the Alt+Tab list.
                const int WS_EX_TOOLWINDOW = 0x80;
                CreateParams cp = base.CreateParams;
                cp.ExStyle = cp.ExStyle | WS_EX_TOOLWINDOW;
                return cp;
            }
        }
    }
}

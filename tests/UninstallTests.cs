/*
 * Runs the built FileManager_UnInstallDelete.exe under mono as a child process, with HOME and
 * MONO_REGISTRY_PATH pointed at temporary folders so that its desktop and registry stay apart from
 * the machine's. Each test instance's constructor builds a fresh temp tree and registry entries.
 * Each test then clicks dialog buttons in a fixed order through xdotool, waits for the child to
 * exit, and asserts which keys, values, folders and files remain. The test process and every child
 * share one registry folder through the static RegistryPath, so setup and asserts see what the
 * uninstaller wrote. Dispose kills children still running and deletes the temp tree.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using FileManagerGlobal_Library;
using Microsoft.Win32;
using Xunit;

namespace FileManager_UnInstallDelete.Tests
{
    /// <summary>
    /// Starts the built uninstaller under Mono as a user would and answers its message boxes with xdotool.
    /// All tests stay in this class so that they run one at a time: the program looks at every process,
    /// and all dialogs share one display.
    /// </summary>
    public class UninstallTests : IDisposable
    {
        const string ClientName = GlobalVariable.ClientAppVariable.ClientApplicationName;
        const string RunKey = GlobalVariable.ClientAppRegistryInfo.RegistryAutoStartKey;
        const string AutoStartName = GlobalVariable.ClientAppRegistryInfo.AutoStartNameCollection.RegistryAutoStartName;
        /// <summary>
        /// Gives SOFTWARE\FileManager_Client.
        /// </summary>
        const string InstallKey = GlobalVariable.ClientAppRegistryInfo.RegistryInstallKey + @"\" + GlobalVariable.ClientAppRegistryInfo.RegistryInstallName;
        const string UninstallKey = GlobalVariable.ClientAppRegistryInfo.RegistryUnInstallKey;
        /// <summary>
        /// Gives SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\FileManager_Client.
        /// </summary>
        const string ClientUninstallKey = UninstallKey + @"\" + GlobalVariable.ClientAppRegistryInfo.RegistryUnInstallName;
        /// <summary>
        /// A sibling uninstall entry that a confirmed uninstall must leave in place.
        /// </summary>
        const string OtherUninstallKey = UninstallKey + @"\OtherApplication";

        // Set before this process first touches the registry, which then stays in this folder.
        static readonly string RegistryPath = SetRegistryPath();

        /// <summary>
        /// A fresh GUID per test instance keeps runs from sharing files; Dispose deletes this tree
        /// recursively.
        /// </summary>
        readonly string root = Path.Combine(Path.GetTempPath(), "uninstall-test-" + Guid.NewGuid().ToString("N"));
        readonly string home, shortcut, otherDesktopFile, commandLineFolder, installLocation;
        /// <summary>
        /// Window ids already clicked, so a second Click for the same label, such as the second OK,
        /// waits for a new window instead of reusing an old one.
        /// </summary>
        readonly HashSet<string> clickedWindows = new HashSet<string>();
        /// <summary>
        /// Every child started through Start, including the uninstaller, so that Dispose can kill
        /// those still running.
        /// </summary>
        readonly List<Process> started = new List<Process>();

        static string SetRegistryPath()
        {
            string path = Path.Combine(Path.GetTempPath(), "uninstall-test-registry-" + Guid.NewGuid().ToString("N"));
            // Set on this process as well, since the tests read and write Registry.LocalMachine
            // directly.
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", path);
            return path;
        }

        public UninstallTests()
        {
            home = Path.Combine(root, "home");
            shortcut = Path.Combine(home, "Desktop", "部门文件柜客户端.lnk");
            otherDesktopFile = Path.Combine(home, "Desktop", "file.txt");
            commandLineFolder = Path.Combine(root, "install");
            installLocation = Path.Combine(root, "location");
            // Each of the three folders gets a file.txt, so a folder delete must handle non-empty
            // folders; the one in home/Desktop is otherDesktopFile, which must survive.
            foreach (string folder in new[] { commandLineFolder, installLocation, Path.GetDirectoryName(shortcut) })
            {
                Directory.CreateDirectory(folder);
                File.WriteAllText(Path.Combine(folder, "file.txt"), "x");
            }
            File.WriteAllText(shortcut, "x");

            // Clears whatever an earlier test left, because RegistryPath is static and shared by
            // every test in the class; false means no error when SOFTWARE is absent.
            Registry.LocalMachine.DeleteSubKeyTree("SOFTWARE", false);
            SetValue(RunKey, AutoStartName, "client.exe");
            SetValue(InstallKey, "Version", "1.0");
            // Points the entry at installLocation, not commandLineFolder, so the asserts show
            // which folder the uninstaller deleted.
            SetValue(ClientUninstallKey, GlobalVariable.ClientAppRegistryInfo.UninstallNameCollection.InstallLocation, installLocation);
            SetValue(OtherUninstallKey, "DisplayName", "other");
        }

        public void Dispose()
        {
            foreach (Process process in started)
            {
                // Otherwise the 60-second sleep copies and any hung uninstaller would outlive the
                // test.
                if (!process.HasExited) process.Kill();
            }
            Directory.Delete(root, true);
        }

        [Fact]
        public void ConfirmedUninstallRemovesTheClient()
        {
            // A process whose name only begins the client's name is not the client.
            string other = Path.Combine(root, "FileManager");
            File.Copy("/bin/sleep", other);
            Process otherProcess = Start(other, "60");
            // Gives the child time to start before the uninstaller looks at running processes.
            Thread.Sleep(500);

            Process uninstaller = StartUninstaller(commandLineFolder);
            // Yes confirms the prompt; OK then closes the box that follows.
            Click("Yes");
            Click("OK");
            AssertExited(uninstaller);

            Assert.False(HasValue(RunKey, AutoStartName));
            Assert.False(KeyExists(InstallKey));
            Assert.False(KeyExists(ClientUninstallKey));
            Assert.True(HasValue(OtherUninstallKey, "DisplayName"));
            Assert.False(Directory.Exists(installLocation));
            // With InstallLocation present, the folder given on the command line is kept.
            Assert.True(Directory.Exists(commandLineFolder));
            Assert.False(File.Exists(shortcut));
            Assert.True(File.Exists(otherDesktopFile));
            Assert.False(otherProcess.HasExited);
        }

        [Fact]
        public void DeclinedUninstallRemovesNothing()
        {
            Process uninstaller = StartUninstaller(commandLineFolder);
            Click("No");
            AssertExited(uninstaller);
            AssertNothingRemoved();
        }

        [Fact]
        public void RunningClientIsKilledAndNothingIsRemoved()
        {
            string client = Path.Combine(root, ClientName);
            File.Copy("/bin/sleep", client);
            Process clientProcess = Start(client, "60");
            Thread.Sleep(500);

            Process uninstaller = StartUninstaller(commandLineFolder);
            Click("Yes");
            Click("OK");
            AssertExited(uninstaller);
            // The client copy must be killed, and the checks after it show that nothing else was
            // removed in that run.
            AssertExited(clientProcess);
            AssertNothingRemoved();
        }

        [Fact]
        public void FailedStepsShowErrorsAndTheRestStillRuns()
        {
            // The Run key lacks the client's value, which shows no error, and the client's
            // uninstall entry has a subkey, which does.
            using (RegistryKey run = Registry.LocalMachine.OpenSubKey(RunKey, true))
            {
                run.DeleteValue(AutoStartName);
                // Flush writes the change to the registry folder before the child reads it.
                run.Flush();
            }
            // CreateSubKey builds the Components subkey under the client's entry, which accounts
            // for the second OK click below.
            SetValue(ClientUninstallKey + @"\Components", "Name", "x");

            Process uninstaller = StartUninstaller(commandLineFolder);
            Click("Yes");
            Click("OK");
            Click("OK");
            AssertExited(uninstaller);

            Assert.False(KeyExists(InstallKey));
            // The entry that failed to delete stays, and with it the command-line folder is
            // deleted while installLocation is kept.
            Assert.True(KeyExists(ClientUninstallKey));
            Assert.False(Directory.Exists(commandLineFolder));
            Assert.True(Directory.Exists(installLocation));
            Assert.False(File.Exists(shortcut));
        }

        [Fact]
        public void WithoutAnUninstallEntryTheCommandLineFolderWithASpaceIsDeleted()
        {
            // With no entry there is no InstallLocation to read, so the command-line folder is the
            // target.
            Registry.LocalMachine.DeleteSubKeyTree(ClientUninstallKey);
            string folder = Path.Combine(root, "My App");
            Directory.CreateDirectory(folder);

            // Sent as two arguments, My and App, which must be joined with a space to reach
            // root/My App.
            Process uninstaller = StartUninstaller(Path.Combine(root, "My"), "App");
            Click("Yes");
            Click("OK");
            AssertExited(uninstaller);

            Assert.False(Directory.Exists(folder));
        }

        /// <summary>
        /// Checks every item the constructor created that some test expects to be removed.
        /// </summary>
        void AssertNothingRemoved()
        {
            Assert.True(HasValue(RunKey, AutoStartName));
            Assert.True(KeyExists(InstallKey));
            Assert.True(KeyExists(ClientUninstallKey));
            Assert.True(Directory.Exists(installLocation));
            Assert.True(Directory.Exists(commandLineFolder));
            Assert.True(File.Exists(shortcut));
        }

        static void SetValue(string key, string name, string value)
        {
            // CreateSubKey also creates missing parent keys, and Flush makes the value visible to
            // the child.
            using (RegistryKey created = Registry.LocalMachine.CreateSubKey(key))
            {
                created.SetValue(name, value);
                created.Flush();
            }
        }

        // Closes every key it opens, so that the next look reads the registry folder again.
        static bool KeyExists(string key)
        {
            using (RegistryKey opened = Registry.LocalMachine.OpenSubKey(key))
            {
                return opened != null;
            }
        }

        static bool HasValue(string key, string name)
        {
            using (RegistryKey opened = Registry.LocalMachine.OpenSubKey(key))
            {
                // False both when the key is missing and when only the value is.
                return opened != null && opened.GetValue(name) != null;
            }
        }

        Process StartUninstaller(params string[] args)
        {
            string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "FileManager_UnInstallDelete.exe");
            // The exe path is quoted but the arguments are joined unquoted, so an argument holding
            // a space arrives split.
            return Start("mono", "\"" + exe + "\" " + string.Join(" ", args));
        }

        Process Start(string fileName, string arguments)
        {
            var startInfo = new ProcessStartInfo(fileName, arguments) { UseShellExecute = false };
            // Redirects the child's home to the temp tree, where the constructor placed the
            // Desktop shortcut.
            startInfo.EnvironmentVariables["HOME"] = home;
            // Passed explicitly so the child uses this process's registry folder.
            startInfo.EnvironmentVariables["MONO_REGISTRY_PATH"] = RegistryPath;
            Process process = Process.Start(startInfo);
            started.Add(process);
            return process;
        }

        // Clicks the first button with this name that has not been clicked yet.
        void Click(string button)
        {
            // Polls every 200 ms for up to 60 seconds.
            DateTime deadline = DateTime.Now.AddSeconds(60);
            while (DateTime.Now < deadline)
            {
                // ^ and $ anchor the name regex so a search for OK does not match longer titles
                // that contain it; xdotool prints one window id per line.
                foreach (string window in Xdotool("search --name ^" + button + "$").Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    if (clickedWindows.Add(window))
                    {
                        Thread.Sleep(500);
                        // Clicks 10 pixels in from the window's top-left corner.
                        Xdotool("mousemove --window " + window + " 10 10 click 1");
                        return;
                    }
                }
                Thread.Sleep(200);
            }
            // Fails the test once the deadline passes without a new matching window.
            Assert.Fail("no new " + button + " button appeared");
        }

        static string Xdotool(string arguments)
        {
            var startInfo = new ProcessStartInfo("xdotool", arguments) { UseShellExecute = false, RedirectStandardOutput = true };
            using (Process process = Process.Start(startInfo))
            {
                // Reads all output before WaitForExit, the usual order that keeps a full pipe from
                // blocking the child.
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return output;
            }
        }

        static void AssertExited(Process process)
        {
            // Waits 30 seconds; a false return fails the test with this message instead of
            // hanging.
            Assert.True(process.WaitForExit(30000), "the process did not exit");
        }
    }
}

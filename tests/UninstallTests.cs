using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

// The tests share the Desktop link, the registry entry, the current folder and the Forms message
// loop, so none may run beside another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BakuganUninstaller.Tests
{
    public sealed class UninstallTests : IDisposable
    {
        private const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\BakuganRecomp";

        private static readonly string DesktopLink = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
            "Bakugan Battle Brawlers.lnk");

        private static readonly string[] Listed = { "BakuganRecomp.exe", "SDL3.dll", "assets/a.bin", "assets/sub/b.bin", "shaders/s.bin" };
        private static readonly string[] Unlisted = { "Uninstall.exe", "other.txt", "keep/k.txt" };

        private readonly string previousDir = Environment.CurrentDirectory;
        private readonly string scratch = Path.Combine(Path.GetTempPath(), "uninstall-tests-" + Guid.NewGuid().ToString("N"));
        private readonly string install;
        private readonly string menu;
        private readonly string menuLink;

        public UninstallTests()
        {
            this.install = Path.Combine(this.scratch, "game");
            foreach (string name in Listed.Concat(Unlisted))
            {
                string path = Path.Combine(this.install, name);
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllText(path, name);
            }

            // Programs is empty under Mono, so the Start-menu folder is looked up in the current
            // folder, which is the scratch folder while a test runs.
            this.menu = Path.Combine(this.scratch, "Bakugan Battle Brawlers");
            this.menuLink = Path.Combine(this.menu, "Uninstall Bakugan.lnk");
            Directory.CreateDirectory(this.menu);
            File.WriteAllText(this.menuLink, "");
            Directory.CreateDirectory(Path.GetDirectoryName(DesktopLink));
            File.WriteAllText(DesktopLink, "");
            Registry.CurrentUser.CreateSubKey(UninstallKey).Close();
            Environment.CurrentDirectory = this.scratch;
        }

        public void Dispose()
        {
            Environment.CurrentDirectory = this.previousDir;
            Directory.Delete(this.scratch, true);
            File.Delete(DesktopLink);
            Registry.CurrentUser.DeleteSubKey(UninstallKey, false);
        }

        [Fact]
        public void SilentRunRemovesGameFilesAndRefusesALinkedFolder()
        {
            File.Copy(typeof(Program).Assembly.Location, Path.Combine(this.install, "Uninstall.exe"), true);
            string link = this.LinkToInstall();

            Assert.Equal(1, Run("mono", "\"" + Path.Combine(link, "Uninstall.exe") + "\" /S"));
            this.AssertNothingRemoved();

            Assert.Equal(0, Run("mono", "\"" + Path.Combine(this.install, "Uninstall.exe") + "\" /S"));
            this.AssertGameRemoved();
        }

        [Fact]
        public void DialogUninstallRemovesGameFilesAndCloses()
        {
            var form = new UninstallForm(this.install, Path.Combine(this.install, "Uninstall.exe"));
            // Closing the window while the worker runs, as the title-bar close box does, must
            // leave it open until the run completes.
            bool closedMidRun = true;
            Field<Button>(form, "uninstallBtn").Click += delegate
            {
                form.Close();
                closedMidRun = form.IsDisposed;
            };

            Assert.False(ClickThrough(form, "uninstallBtn"));
            Assert.False(closedMidRun);
            Assert.Equal("Uninstallation complete.", Field<Label>(form, "status").Text);
            Assert.True(form.IsDisposed);
            this.AssertGameRemoved();
        }

        [Fact]
        public void DialogRefusesALinkedFolderAndStaysOpen()
        {
            string link = this.LinkToInstall();
            var form = new UninstallForm(link, Path.Combine(link, "Uninstall.exe"));

            Assert.True(ClickThrough(form, "uninstallBtn"));
            Assert.StartsWith("Error: Unsafe installation path:", Field<Label>(form, "status").Text);
            Assert.True(Field<Button>(form, "uninstallBtn").Enabled);
            Assert.True(Field<Button>(form, "cancelBtn").Enabled);
            this.AssertNothingRemoved();
        }

        [Fact]
        public void CancelClosesAndRemovesNothing()
        {
            var form = new UninstallForm(this.install, Path.Combine(this.install, "Uninstall.exe"));

            Assert.False(ClickThrough(form, "cancelBtn"));
            this.AssertNothingRemoved();
        }

        [Fact]
        public void ExecuteUninstallRemovesShortcutsAndEntryAndReportsInOrder()
        {
            // Another entry keeps the menu folder.
            string other = Path.Combine(this.menu, "Other.lnk");
            File.WriteAllText(other, "");
            Program.ExecuteUninstall(this.install, null, null);

            Assert.False(File.Exists(DesktopLink));
            Assert.False(File.Exists(this.menuLink));
            Assert.True(File.Exists(other));
            Assert.Null(Registry.CurrentUser.OpenSubKey(UninstallKey));

            File.Delete(other);
            File.WriteAllText(Path.Combine(this.menu, "Bakugan Battle Brawlers.lnk"), "");
            var reports = new List<int>();
            Program.ExecuteUninstall(this.install, null, delegate(int pct, string text) { reports.Add(pct); });

            Assert.False(Directory.Exists(this.menu));
            var expected = new[] { 10, 25 }
                .Concat(Enumerable.Range(1, 24).Select(i => 30 + (60 * i / 24)))
                .Concat(new[] { 100 });
            Assert.Equal(expected, reports);
        }

        [Fact]
        public void RemoveInstalledFilesLeavesShortcutsAndEntry()
        {
            Program.RemoveInstalledFiles(this.install, Path.Combine(this.install, "Uninstall.exe"));

            this.AssertGameRemoved();
            Assert.True(this.ShortcutsAndEntryRemain());
        }

        [Fact]
        public void SpanishUiCultureGivesSpanishTexts()
        {
            // Loc decides once per process, so the culture is set in a new AppDomain before Loc
            // initializes there. The test host's base folder does not hold this assembly.
            var setup = new AppDomainSetup { ApplicationBase = Path.GetDirectoryName(typeof(UninstallTests).Assembly.Location) };
            AppDomain domain = AppDomain.CreateDomain("es", null, setup);
            try
            {
                domain.DoCallBack(CollectSpanishTexts);
                Assert.Equal("Desinstalar Bakugan: Battle Brawlers", domain.GetData("title"));
                Assert.Equal(
                    "Ruta de instalación no segura: " + Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                    domain.GetData("error"));
            }
            finally
            {
                AppDomain.Unload(domain);
            }
        }

        [Fact]
        public void UnsafeFoldersAreRefusedAndBlankOrMissingOnesIgnored()
        {
            string local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            string save = Path.Combine(local, "BakuganRecomp");
            string[] unsafeDirs =
            {
                Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                save,
                Path.Combine(save, "inner"),
                local,
                Path.GetDirectoryName(local),
                Path.Combine(this.LinkToInstall(), "assets")
            };
            foreach (string dir in unsafeDirs)
                Assert.Throws<InvalidOperationException>(() => Program.ExecuteUninstall(dir, null, null));

            var reports = new List<int>();
            foreach (string dir in new[] { " ", Path.Combine(this.scratch, "missing") })
                Program.ExecuteUninstall(dir, null, delegate(int pct, string text) { reports.Add(pct); });

            Assert.Empty(reports);
            this.AssertNothingRemoved();
        }

        [Fact]
        public void LinksInsideListedFoldersStayAndReadOnlyFilesGo()
        {
            string outside = Path.Combine(this.scratch, "outside");
            Directory.CreateDirectory(outside);
            File.WriteAllText(Path.Combine(outside, "t.txt"), "t");
            string fileLink = Link(Path.Combine(outside, "t.txt"), Path.Combine(this.install, "assets", "t.txt"));
            string dirLink = Link(outside, Path.Combine(this.install, "shaders", "outside"));
            File.SetAttributes(Path.Combine(this.install, "assets/sub/b.bin"), FileAttributes.ReadOnly);

            Program.RemoveInstalledFiles(this.install, null);

            Assert.True(File.Exists(fileLink));
            Assert.True(Directory.Exists(dirLink));
            Assert.False(File.Exists(Path.Combine(this.install, "assets/a.bin")));
            Assert.False(File.Exists(Path.Combine(this.install, "shaders/s.bin")));
            Assert.False(Directory.Exists(Path.Combine(this.install, "assets/sub")));
            Assert.Equal("t", File.ReadAllText(Path.Combine(outside, "t.txt")));
        }

        [Fact]
        public void RunningExecutableIsKeptWhenListed()
        {
            string self = Path.Combine(this.install, "BakuganRecomp.exe");
            Program.RemoveInstalledFiles(this.install, self);

            Assert.True(File.Exists(self));
            Assert.False(File.Exists(Path.Combine(this.install, "SDL3.dll")));
        }

        private static void CollectSpanishTexts()
        {
            Thread.CurrentThread.CurrentUICulture = new CultureInfo("es-ES");
            AppDomain.CurrentDomain.SetData("title", new UninstallForm("x", "x").Text);
            try
            {
                Program.ExecuteUninstall(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), null, null);
            }
            catch (InvalidOperationException e)
            {
                AppDomain.CurrentDomain.SetData("error", e.Message);
            }
        }

        /// <summary>
        /// Shows the form, clicks the named button and closes each message box from a Forms Timer,
        /// since MessageBox.Show is modal. Returns true when the form was still open after its
        /// boxes, or after 30 seconds, and had to be closed here.
        /// </summary>
        private static bool ClickThrough(UninstallForm form, string button)
        {
            bool boxSeen = false;
            bool closedHere = false;
            int ticks = 0;
            var timer = new System.Windows.Forms.Timer { Interval = 200 };
            timer.Tick += delegate
            {
                Form box = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f != form);
                if (box != null)
                {
                    boxSeen = true;
                    box.Close();
                }
                else if (boxSeen || ++ticks > 150)
                {
                    closedHere = true;
                    form.Close();
                }
            };
            form.Shown += delegate
            {
                timer.Start();
                Field<Button>(form, button).PerformClick();
            };
            Application.Run(form);
            timer.Dispose();
            return closedHere;
        }

        private static T Field<T>(UninstallForm form, string name)
        {
            return (T)typeof(UninstallForm).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
        }

        private static int Run(string file, string arguments)
        {
            var info = new ProcessStartInfo(file, arguments) { UseShellExecute = false };
            using (Process process = Process.Start(info))
            {
                process.WaitForExit();
                return process.ExitCode;
            }
        }

        private static string Link(string target, string link)
        {
            Run("ln", "-s \"" + target + "\" \"" + link + "\"");
            return link;
        }

        private string LinkToInstall()
        {
            return Link(this.install, Path.Combine(this.scratch, "link"));
        }

        private bool ShortcutsAndEntryRemain()
        {
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(UninstallKey))
            {
                return key != null && File.Exists(DesktopLink) && File.Exists(this.menuLink);
            }
        }

        private void AssertGameRemoved()
        {
            Assert.All(Listed, name => Assert.False(File.Exists(Path.Combine(this.install, name)), name));
            Assert.False(Directory.Exists(Path.Combine(this.install, "assets")));
            Assert.All(Unlisted, name => Assert.True(File.Exists(Path.Combine(this.install, name)), name));
        }

        private void AssertNothingRemoved()
        {
            Assert.All(Listed.Concat(Unlisted), name => Assert.True(File.Exists(Path.Combine(this.install, name)), name));
            Assert.True(this.ShortcutsAndEntryRemain());
        }
    }
}

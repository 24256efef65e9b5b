/*
 * Exercises the ZENDERIX installer under Mono by running Mono's installutil inside the test
 * process on a copy of the Installer1 assembly, and checks the folders and registry entries it
 * leaves behind. Each test gets a fresh temporary working folder as current directory and writes
 * uninstall entries to a registry kept in a temporary folder. Staged extension folders sit under
 * c:\temp, and installed ones under the entry's InstallLocation in share\extensions. A WinForms
 * timer closes any dialog the installer opens with a chosen answer and records its caption. Tests
 * run one at a time because they share the current directory, Console streams and the registry.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ZENDERIX.Tests
{
    /// <summary>
    /// Each test builds a new instance, so the working folder and inst are set up by the
    /// constructor and removed by Dispose around every test.
    /// </summary>
    public class Installer1Tests : IDisposable
    {
        const string Uninstall32 = @"Software\Wow6432Node\Microsoft\Windows\CurrentVersion\Uninstall\IXDEVO";
        const string Uninstall64 = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\IXDEVO";
        static readonly string[] extensions = { "IXDEVOHelp", "hyperlink", "onekey2odf" };
        readonly string initial = Directory.GetCurrentDirectory();
        /// <summary>
        /// Runs once per test instance, so no two tests share a working folder.
        /// </summary>
        readonly string work = NewFolder();
        /// <summary>
        /// Relative to work, since the constructor makes work the current directory; a theory may
        /// replace it with an absolute path.
        /// </summary>
        string inst = "inst";

        /// <summary>
        /// All tests share the one registry folder set here for the whole process, which is why
        /// Dispose clears the "Software" subtree.
        /// </summary>
        static Installer1Tests()
        {
            //Mono reads it once, at the first registry call
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", NewFolder());
        }

        public Installer1Tests()
        {
            Directory.SetCurrentDirectory(work);
            // The copy lets installutil be given the relative name "Installer1.dll" from the
            // working folder.
            File.Copy(typeof(Installer1).Assembly.Location, "Installer1.dll");
            Directory.CreateDirectory(inst);
        }

        public void Dispose()
        {
            Directory.SetCurrentDirectory(initial);
            Registry.LocalMachine.DeleteSubKeyTree("Software", false);
            // Path.Combine returns inst unchanged when it is absolute, so "/dev/shm/ixdevo" is
            // deleted here as well as the relative "inst" under work.
            Directory.Delete(Path.Combine(work, inst), true);
            Directory.Delete(work, true);
        }

        static string NewFolder()
        {
            string path = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(path);
            return path;
        }

        string Installed(string extension)
        {
            // For extension "hyperlink" and inst "inst" this gives
            // work/inst/share\extensions\hyperlink; an absolute inst replaces the work part.
            return Path.Combine(work, inst, @"share\extensions\" + extension);
        }

        static void Stage(string folder, string file)
        {
            Directory.CreateDirectory(folder);
            // The file's content is its own name, so each file can be told apart after a move.
            File.WriteAllText(Path.Combine(folder, file), file);
        }

        void Entry(string key, int version)
        {
            using (RegistryKey entry = Registry.LocalMachine.CreateSubKey(key))
            {
                entry.SetValue("DisplayName", "ixdevo odfapplication TOOLS");
                entry.SetValue("Version", version);
                // InstallLocation always gets a trailing "/".
                entry.SetValue("InstallLocation", Path.Combine(work, inst) + "/");
            }
        }

        //Runs action, answering every dialog it shows; returns the dialogs' captions
        static List<string> Answering(DialogResult answer, Action action)
        {
            List<string> captions = new List<string>();
            // The set makes each form counted and answered once, even if it is still open at the
            // next tick.
            HashSet<Form> answered = new HashSet<Form>();
            using (Timer timer = new Timer { Interval = 200 })
            {
                // The WinForms timer only ticks while a message loop runs, in practice while a
                // modal dialog from action is pumping messages; with no dialog the list stays
                // empty.
                timer.Tick += delegate
                {
                    foreach (Form form in Application.OpenForms)
                    {
                        if (answered.Add(form))
                        {
                            captions.Add(form.Text);
                            // Setting DialogResult on a modal form closes it, and BeginInvoke
                            // defers that until the tick handler has returned.
                            form.BeginInvoke((Action)delegate { form.DialogResult = answer; });
                        }
                    }
                };
                timer.Start();
                action();
            }
            return captions;
        }

        //Runs Mono's InstallUtil in this process on the installer DLL, given as a relative path
        static string InstallUtil(DialogResult answer, List<string> captions, params string[] args)
        {
            // Both streams go to one writer so assertions can search installutil's messages
            // together with the installer's own output.
            TextWriter stdout = Console.Out, stderr = Console.Error;
            StringWriter output = new StringWriter();
            Console.SetOut(output);
            Console.SetError(output);
            try
            {
                captions.AddRange(Answering(answer, () =>
                    AppDomain.CurrentDomain.ExecuteAssembly("/usr/lib/mono/4.5/installutil.exe", args)));
            }
            finally
            {
                // Restored in finally so a throwing run does not leave later tests writing into
                // this writer.
                Console.SetOut(stdout);
                Console.SetError(stderr);
            }
            return output.ToString();
        }

        [Theory]
        [InlineData("inst")]
        [InlineData("/dev/shm/ixdevo")] //on another volume (tmpfs) than the staged folders
        public void InstallMovesStagedExtensionsIntoInstallLocation(string location)
        {
            inst = location;
            Directory.CreateDirectory(inst);
            Entry(Uninstall32, 0x06020000);
            foreach (string extension in extensions)
            {
                Stage(@"c:\temp\" + extension, "new.txt");
            }
            // An older file in the target shows that an earlier install is replaced, not merged.
            Stage(Installed("hyperlink"), "old.txt");

            List<string> captions = new List<string>();
            string output = InstallUtil(DialogResult.OK, captions, "Installer1.dll");

            Assert.DoesNotContain("Can not create installer", output);
            // A successful install shows no dialog.
            Assert.Empty(captions);
            foreach (string extension in extensions)
            {
                Assert.Equal(new[] { "new.txt" }, Array.ConvertAll(Directory.GetFiles(Installed(extension)), Path.GetFileName));
                Assert.False(Directory.Exists(@"c:\temp\" + extension));
            }
        }

        [Theory]
        [InlineData(null, 0)]
        [InlineData(Uninstall64, 0x06020000)]
        [InlineData(Uninstall32, 0x06030000)]
        public void InstallWarnsAndRollsBackWithoutSuitableMainProgram(string key, int version)
        {
            // A null key means no uninstall entry exists at all.
            if (key != null)
            {
                Entry(key, version);
            }
            foreach (string extension in extensions)
            {
                Stage(@"c:\temp\" + extension, "new.txt");
            }

            List<string> captions = new List<string>();
            string output = InstallUtil(DialogResult.OK, captions, "Installer1.dll");

            Assert.Equal(new[] { "警告" }, captions);
            Assert.Contains("OnBeforeRollback", output);
            Assert.Contains("Can not create installer of type ZENDERIX.Installer1", output);
            foreach (string extension in extensions)
            {
                // After rollback the staged files are still in place and nothing exists under the
                // install location.
                Assert.True(File.Exists(Path.Combine(@"c:\temp\" + extension, "new.txt")));
                Assert.False(Directory.Exists(Installed(extension)));
            }
        }

        [Theory]
        [InlineData(DialogResult.OK, false)]
        [InlineData(DialogResult.Cancel, true)]
        public void UninstallRemovesInstalledExtensionsOnlyWhenConfirmed(DialogResult answer, bool kept)
        {
            Entry(Uninstall32, 0x06020000);
            foreach (string extension in extensions)
            {
                Stage(Installed(extension), "new.txt");
            }

            List<string> captions = new List<string>();
            InstallUtil(answer, captions, "/u", "Installer1.dll");

            Assert.Equal(new[] { "警告" }, captions);
            foreach (string extension in extensions)
            {
                // OK removes every installed extension folder, while Cancel keeps them all.
                Assert.Equal(kept, Directory.Exists(Installed(extension)));
            }
        }

        [Fact]
        public void MoveDirectoryReplacesAnExistingTarget()
        {
            Stage("target", "old.txt");
            // The source is found from the second argument under c:\temp, not from the target
            // path.
            Stage(@"c:\temp\hyperlink", "new.txt");

            Assert.Empty(Answering(DialogResult.OK, () => Installer1.MoveDirectory("target", "hyperlink")));

            Assert.Equal(new[] { "new.txt" }, Array.ConvertAll(Directory.GetFiles("target"), Path.GetFileName));
            Assert.False(Directory.Exists(@"c:\temp\hyperlink"));
        }

        [Fact]
        public void DeleteDirectoryRemovesATreeWithAReadOnlyFile()
        {
            Stage(Path.Combine("tree", "sub"), "file.txt");
            Stage("tree", "readonly.txt");
            // The read-only attribute checks that deletion does not stop at files that cannot be
            // written.
            File.SetAttributes(Path.Combine("tree", "readonly.txt"), FileAttributes.ReadOnly);

            Installer1.DeleteDirectory("tree");

            Assert.False(Directory.Exists("tree"));
        }

        [Fact]
        public void RunCmdReturnsTheCommandsOutput()
        {
            // The expected text keeps echo's trailing newline.
            Assert.Equal("hello world\n", Installer1.RunCmd("echo hello world"));
        }
    }
}

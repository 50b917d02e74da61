/*
 * Exercises VersionSelectorInstallerClass against Mono's file-backed registry. The constructor
 * wipes links and the Autodesk keys before each test, LayAutoCAD writes AutoCAD product keys
 * through a shell script, and each test then drives Install, Uninstall or Commit on an installer
 * from NewInstaller, which sets the TargetDir and ProductName parameters the setup passes.
 * CloseBoxes closes the message boxes the installer shows and returns their caption and text for
 * assertions. All shell work goes through Run, which needs MONO_REGISTRY_PATH set and each command
 * to exit with 0.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Configuration.Install;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

namespace VersionSelectorClass.Tests
{
    /// <summary>
    /// Runs the installer as the setup's custom actions do, on Mono's registry in the scratch
    /// folder MONO_REGISTRY_PATH, with AutoCAD's keys laid down by stubs/acad-registry.sh.
    /// </summary>
    public class InstallerTests
    {
        const string Locale409 = @"Software\Autodesk\AutoCAD\R17.1\ACAD-6001:409";
        const string Locale407 = @"Software\Autodesk\AutoCAD\R17.0\ACAD-5001:407";
        /// <summary>
        /// Its backslashes are ordinary file-name characters on Linux, so this names a single file
        /// in the current directory, not nested folders.
        /// </summary>
        const string PatchName = @"Torsatro\Plex.Earth\ACAD17\x64\GoogleEarthx64.reg";

        public InstallerTests()
        {
            // Links first, then the keys through the API: Mono keeps the keys it has opened.
            Run("find \"$MONO_REGISTRY_PATH\" -type l -delete");
            // Software is null on a first run against an empty scratch registry; the false
            // argument lets DeleteSubKeyTree pass when Autodesk is already gone.
            using (RegistryKey SoftwareKey = Registry.LocalMachine.OpenSubKey("Software", true))
            {
                if (null != SoftwareKey)
                    SoftwareKey.DeleteSubKeyTree("Autodesk", false);
            }
        }

        [Fact]
        public void InstallRegistersEveryLocaleWithProductNameAndApplications()
        {
            // Products come in groups of four arguments. The 40C locale has an empty name and 40A
            // ends in "no", and the asserts below expect neither to be registered.
            LayAutoCAD("R17.1", "ACAD-6001:409", "AutoCAD 2008", "yes",
                       "R17.0", "ACAD-5001:407", "AutoCAD 2007", "yes",
                       "R17.1", "ACAD-6001:40C", "", "yes",
                       "R17.0", "ACAD-5001:40A", "AutoCAD 2007", "no");

            // Trailing slashes are collapsed: "/opt/app///" must give the LOADER
            // "/opt/app/PlexEarth.Acad17.dll".
            List<string[]> Boxes = CloseBoxes(() => NewInstaller("/opt/app///").Install(new Hashtable()));

            foreach (string Locale in new[] { Locale409, Locale407 })
            {
                using (RegistryKey AddIn = Registry.LocalMachine.OpenSubKey(Locale + @"\Applications\PlexEarth"))
                {
                    Assert.Equal("Demo Earth", AddIn.GetValue("DESCRIPTION"));
                    // Both values are boxed and compared with Equals, so they must be stored as
                    // DWORD ints; a string "2" would fail.
                    Assert.Equal(2, AddIn.GetValue("LOADCTRLS"));
                    Assert.Equal("/opt/app/PlexEarth.Acad17.dll", AddIn.GetValue("LOADER"));
                    Assert.Equal(1, AddIn.GetValue("MANAGED"));
                    Assert.Equal("PlexEarth", AddIn.OpenSubKey("Commands").GetValue("PlexEarth"));
                }
            }
            Assert.Null(Registry.LocalMachine.OpenSubKey(@"Software\Autodesk\AutoCAD\R17.1\ACAD-6001:40C\Applications\PlexEarth"));
            // The 40A locale must not even get an Applications key, which is stricter than the 40C
            // check above.
            Assert.Null(Registry.LocalMachine.OpenSubKey(@"Software\Autodesk\AutoCAD\R17.0\ACAD-5001:40A\Applications"));

            string[] Box = Assert.Single(Boxes);
            Assert.Equal("Demo Earth", Box[0]);
            // Only the list lines indented as "  - " are kept, and they are sorted before
            // comparing, so the order in which locales are found does not matter.
            string[] Listed = Box[1].Split('\n').Where(Line => Line.StartsWith("  - ")).Select(Line => Line.Trim()).ToArray();
            Assert.Equal(new[] { "- AutoCAD 2007 (German)", "- AutoCAD 2008 (English)" }, Listed.OrderBy(Line => Line));
        }

        [Fact]
        public void InstallWithoutAutoCADThrowsAndWritesNothing()
        {
            // The throw happens inside CloseBoxes, so the timer is disposed either way; no box may
            // appear before the failure.
            List<string[]> Boxes = CloseBoxes(() => Assert.Throws<InstallException>(() => NewInstaller("/opt/app").Install(new Hashtable())));

            Assert.Null(Registry.LocalMachine.OpenSubKey(@"Software\Autodesk"));
            Assert.Empty(Boxes);
        }

        [Fact]
        public void InstallWithEmptyTargetDirThrowsBeforeWriting()
        {
            LayAutoCAD("R17.1", "ACAD-6001:409", "AutoCAD 2008", "yes");

            // An empty TargetDir must fail before any registry write, which the next assert
            // checks.
            Assert.Throws<IndexOutOfRangeException>(() => NewInstaller("").Install(new Hashtable()));

            Assert.Null(Registry.LocalMachine.OpenSubKey(Locale409 + @"\Applications\PlexEarth"));
        }

        [Fact]
        public void UninstallRemovesOnlyTheAddInKey()
        {
            LayAutoCAD("R17.1", "ACAD-6001:409", "AutoCAD 2008", "yes",
                       "R17.0", "ACAD-5001:407", "AutoCAD 2007", "yes");
            CloseBoxes(() => NewInstaller("/opt/app").Install(new Hashtable()));
            // A sibling add-in under the same Applications key must survive the uninstall.
            Registry.LocalMachine.CreateSubKey(Locale409 + @"\Applications\OtherAddIn").SetValue("LOADER", "other.dll");

            NewInstaller("/opt/app").Uninstall(new Hashtable());

            foreach (string Locale in new[] { Locale409, Locale407 })
            {
                Assert.Null(Registry.LocalMachine.OpenSubKey(Locale + @"\Applications\PlexEarth\Commands"));
                Assert.Null(Registry.LocalMachine.OpenSubKey(Locale + @"\Applications\PlexEarth"));
            }
            Assert.Equal("other.dll", Registry.LocalMachine.OpenSubKey(Locale409 + @"\Applications\OtherAddIn").GetValue("LOADER"));

            // Nothing registered any more: no error.
            NewInstaller("/opt/app").Uninstall(new Hashtable());
        }

        [Fact]
        public void CommitWarnsWhenThePatchFileIsMissingAndStartsItOtherwise()
        {
            string OldDirectory = Environment.CurrentDirectory;
            // A fresh GUID folder becomes the current directory so the relative PatchName resolves
            // there; the finally block restores the old one.
            Environment.CurrentDirectory = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;
            try
            {
                // With no patch file present, Commit must show exactly one box naming the missing
                // path.
                string[] Box = Assert.Single(CloseBoxes(() => NewInstaller("/opt/app").Commit(new Hashtable())));
                Assert.Equal("Demo Earth", Box[0]);
                Assert.Contains(PatchName, Box[1]);

                // Under Mono the file is looked for under its whole name, and run from the nested folders.
                string Patch = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "GoogleEarthx64.reg");
                File.Copy(Patch, PatchName);
                Run("mkdir -p Torsatro/Plex.Earth/ACAD17/x64 && cp '" + Patch + "' Torsatro/Plex.Earth/ACAD17/x64/");

                Assert.Empty(CloseBoxes(() => NewInstaller("/opt/app").Commit(new Hashtable())));
                // This polls up to 100 times at 100 ms, about 10 seconds, because whatever Commit
                // starts runs apart from the test and writes the log later.
                for (int i = 0; i < 100 && !File.Exists("registry-patch.log"); i++)
                    Thread.Sleep(100);
                Assert.True(File.Exists("registry-patch.log"));
            }
            finally
            {
                Environment.CurrentDirectory = OldDirectory;
            }
        }

        static VersionSelectorInstallerClass NewInstaller(string TargetDir)
        {
            VersionSelectorInstallerClass Installer = new VersionSelectorInstallerClass();
            Installer.Context = new InstallContext();
            // These are the parameters the setup passes as custom-action arguments.
            Installer.Context.Parameters["TargetDir"] = TargetDir;
            Installer.Context.Parameters["ProductName"] = "Demo Earth";
            return Installer;
        }

        static void LayAutoCAD(params string[] Products)
        {
            // Each product argument is wrapped in single quotes, so names with spaces such as
            // "AutoCAD 2008" reach the script as one argument.
            Run("bash '" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "acad-registry.sh") + "' "
                + string.Join(" ", Products.Select(Argument => "'" + Argument + "'")));
        }

        static void Run(string Command)
        {
            // The check stops shell commands, such as the constructor's find, from running unless
            // the scratch registry folder is named.
            Assert.False(string.IsNullOrEmpty(Environment.GetEnvironmentVariable("MONO_REGISTRY_PATH")), "MONO_REGISTRY_PATH must name a scratch folder");
            // The command is wrapped in double quotes for bash -c, so inner double quotes are
            // escaped: a "b" becomes bash -c "a \"b\"".
            using (Process Shell = Process.Start(new ProcessStartInfo("bash", "-c \"" + Command.Replace("\"", "\\\"") + "\"") { UseShellExecute = false }))
            {
                Shell.WaitForExit();
                Assert.Equal(0, Shell.ExitCode);
            }
        }

        /// <summary>
        /// Runs the action and closes each message box it shows; returns {caption, text} a box.
        /// </summary>
        static List<string[]> CloseBoxes(Action Action)
        {
            List<string[]> Boxes = new List<string[]>();
            // A Windows Forms timer ticks on this thread, so Tick only runs while a modal message
            // box pumps messages during Action.
            using (System.Windows.Forms.Timer Closer = new System.Windows.Forms.Timer { Interval = 100 })
            {
                Closer.Tick += delegate
                {
                    // The open forms are copied to a list first because Close changes
                    // Application.OpenForms during the loop.
                    foreach (Form Box in Application.OpenForms.Cast<Form>().ToList())
                    {
                        // Only forms with Mono's private msgbox_text field count as message boxes;
                        // other forms are left open and unrecorded.
                        FieldInfo Text = Box.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance);
                        if (null != Text)
                        {
                            Boxes.Add(new[] { Box.Text, (string)Text.GetValue(Box) });
                            Box.Close();
                        }
                    }
                };
                Closer.Start();
                Action();
            }
            return Boxes;
        }
    }
}

/*
 * Tests an updater end to end. Each test builds a program folder with Layout, runs Upgrade.exe
 * under mono through Run, and then checks the folder and the printed output. Run drives dialogs
 * with xdotool while the updater is running, so the tests need mono, timeout, xdotool and a
 * display.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Xunit;

namespace Upgrade.Tests
{
    // Runs the built updater under Mono in a fresh program folder, one test after another.
    public class UpgradeTests
    {
        static readonly DirectoryInfo Bin = new DirectoryInfo(AppContext.BaseDirectory);
        /// <summary>
        /// From tests/bin/Debug/net8.0 (BaseDirectory), four Parent steps climb through Debug, bin
        /// and tests to reach the repository root.
        /// </summary>
        static readonly string Root = Bin.Parent!.Parent!.Parent!.Parent!.FullName;

        // A program folder (inside a folder of its own) with the build output, the main
        // program's stand-in and an Update subfolder holding the given package entries.
        static string Layout(params (string Name, string Text)[] entries)
        {
            // The program folder sits inside a new temp folder, so an entry starting with ../
            // could only land in that folder, where the test can look for it.
            string app = Path.Combine(Directory.CreateTempSubdirectory().FullName, "app");
            Directory.CreateDirectory(Path.Combine(app, "Update"));
            // Bin.Parent.Name is the configuration folder, such as Debug, so the updater is taken
            // from the build of the same configuration.
            var files = Directory.GetFiles(Path.Combine(Root, "src", "bin", Bin.Parent!.Name, "net48"))
                .Concat(Directory.GetFiles(Path.Combine(Root, "stubs", "app")));
            foreach (string file in files)
                File.Copy(file, Path.Combine(app, Path.GetFileName(file)));
            if (entries.Length > 0)
            {
                // The using declaration closes the archive when the if block ends, which finishes
                // writing it before the updater reads it.
                using var zip = ZipFile.Open(Path.Combine(app, "Update", "update.zip"), ZipArchiveMode.Create);
                foreach (var (name, text) in entries)
                    using (var writer = new StreamWriter(zip.CreateEntry(name).Open()))
                        writer.Write(text);
            }
            return app;
        }

        // Runs the updater in the folder, and each xdotool command in turn while it runs;
        // returns what the updater, the stand-ins it starts and xdotool printed.
        static string Run(string app, params string[] xdotool)
        {
            var start = new ProcessStartInfo("mono", "Upgrade.exe") { WorkingDirectory = app, RedirectStandardOutput = true };
            // Mono's path mapping lets Windows-style paths in the updater resolve on a
            // case-sensitive file system.
            start.Environment["MONO_IOMAP"] = "all";
            using var upgrade = Process.Start(start)!;
            // Output is read in the background so the updater can't block on a full pipe while the
            // xdotool commands run.
            var output = upgrade.StandardOutput.ReadToEndAsync();
            string printed = "";
            foreach (string command in xdotool)
            {
                // timeout caps each command at 30 seconds, since search --sync would otherwise
                // wait forever for a window that never appears.
                using var xdo = Process.Start(new ProcessStartInfo("timeout", "30 xdotool " + command) { RedirectStandardOutput = true })!;
                printed += xdo.StandardOutput.ReadToEnd();
            }
            // If the process doesn't exit, or its output doesn't finish, the whole process tree is
            // killed before the assertion fails, so nothing is left running.
            bool ended = upgrade.WaitForExit(60000) && output.Wait(10000);
            if (!ended) upgrade.Kill(true);
            Assert.True(ended, "the updater did not end");
            return output.Result + printed;
        }

        /// <summary>
        /// Waits for a visible window titled exactly OK, then left-clicks 10 pixels in from its
        /// corner.
        /// </summary>
        const string ClickOk = "search --sync --onlyvisible --name ^OK$ mousemove --window %1 10 10 click 1";

        /// <summary>
        /// Sorting makes the comparison independent of the order the file system lists entries in.
        /// </summary>
        static string[] Listing(string dir) =>
            Directory.GetFileSystemEntries(dir, "*", SearchOption.AllDirectories).Order().ToArray();

        [Fact]
        public void WithNoPackageOnlyStartsTheMainProgram()
        {
            string app = Layout();
            string[] before = Listing(app);
            Assert.Contains("main program started in " + app, Run(app));
            // A run without a package must leave the folder exactly as it was. The Update folder
            // is then removed to check that a missing folder is handled too.
            Assert.Equal(before, Listing(app));
            Directory.Delete(Path.Combine(app, "Update"));
            Assert.Contains("main program started in " + app, Run(app));
        }

        [Fact]
        public void UnpacksThePackageRestartsAndShowsTheLog()
        {
            // The ../ entry must not be written outside the program folder. update.log is expected
            // to be shown afterwards.
            string app = Layout(("a.txt", "new"), ("empty.txt", ""), ("sub/b.txt", "in sub"), ("update.log", "版本 2"), ("../outside.txt", "out"));
            File.WriteAllText(Path.Combine(app, "a.txt"), "old");
            string output = Run(app);
            Assert.Equal("new", File.ReadAllText(Path.Combine(app, "a.txt")));
            Assert.Equal("in sub", File.ReadAllText(Path.Combine(app, "sub", "b.txt")));
            Assert.False(File.Exists(Path.Combine(app, "..", "outside.txt")));
            Assert.False(Directory.Exists(Path.Combine(app, "Update")));
            Assert.Contains("main program started in " + app, output);
            Assert.Contains("notepad: " + app + "/update.log", output);
            Assert.Contains("版本 2", output);
        }

        [Fact]
        public void APackageThatIsNoZipIsReportedAndKept()
        {
            string app = Layout();
            File.WriteAllText(Path.Combine(app, "Update", "update.zip"), "not a zip");
            // The first command waits for the OK dialog and prints the names of all windows, so
            // the dialog's title reaches the output. ClickOk then closes the dialog.
            string output = Run(app, "search --sync --name ^OK$ search --name . getwindowname %@", ClickOk);
            Assert.Contains("\n错误\n", output);
            Assert.True(File.Exists(Path.Combine(app, "Update", "update.zip")));
            Assert.DoesNotContain("main program started", output);
            Assert.DoesNotContain("notepad:", output);
        }

        [Fact]
        public void AnEntryThatCannotBeWrittenStopsTheUpdate()
        {
            // An entry named Update collides with the existing Update folder, so it cannot be
            // written as a file.
            string app = Layout(("Update", "a file where a folder stands"));
            string output = Run(app, ClickOk);
            Assert.True(File.Exists(Path.Combine(app, "Update", "update.zip")));
            Assert.DoesNotContain("main program started", output);
        }
    }
}

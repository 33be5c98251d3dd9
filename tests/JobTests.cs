/*
 * Runs each launcher job end to end on temporary roots: installing, starting the app with
 * arguments, choosing which app opens, applying and cleaning versions, replacing the launcher,
 * staging with reuse and carry-over, uninstalling through the start script, installing
 * prerequisites and rolling the log. Tests that download start a Host and point LauncherPaths at
 * its URL; the others only set up local folders with Make.Installed. Installing follows the
 * launcher's own order: Stage builds a version folder, ApplyNewest makes it current, then Cleanup
 * removes what is no longer kept. Tests that touch the per-user uninstall key or the remembered
 * app choice restore them before returning.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Microsoft.Win32;
using Xunit;
using ZenvaLix;

namespace TortaBex.Tests
{
    /// <summary>One test for each job of the launcher, through the program's own classes.</summary>
    public class JobTests
    {
        private const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\TortaBex";
        private const string Retail = "TortabexRetail\\TORTABEX_RETAIL.exe";

        private static LauncherPaths Paths(string server = "http://127.0.0.1:9")
        {
            return LauncherPaths.Load(Make.TempDir(), server, null);
        }

        private static Dictionary<string, byte[]> RetailOnly()
        {
            return new Dictionary<string, byte[]> { { Retail, Make.StubApp("TORTABEX_RETAIL.exe") } };
        }

        [Fact]
        public void Job1_InstallStagesAppliesAndRegistersANewVersion()
        {
            using (Host host = new Host())
            {
                // One file sits under data with a backslash path, so staging has to create that
                // subfolder inside the version folder.
                Dictionary<string, byte[]> files = RetailOnly();
                files["data\\readme.txt"] = Make.Bytes("xin chao");
                foreach (byte[] f in files.Values) host.Serve(f);
                Manifest m = Make.Manifest("1.0", files);
                LauncherPaths paths = Paths(host.Url);

                new Stager(paths, new Downloader(paths)).Stage(m, 6, CancellationToken.None, s => { });
                // No version is current yet and 1.0 is fully staged, so ApplyNewest is expected to
                // return true and switch to it.
                Assert.True(Stager.ApplyNewest(paths));
                Stager.Cleanup(paths);

                Assert.Equal("1.0", paths.CurrentVersion);
                Assert.Equal(Path.Combine(paths.VersionDir("1.0"), Retail), Program.FindAppExe(paths));
                Assert.Equal("xin chao", File.ReadAllText(Path.Combine(paths.VersionDir("1.0"), "data", "readme.txt")));

                // A junk signature makes the saved copy unusable: SaveLatest still writes
                // latest.xml, but LoadLatest must return null for it.
                m.SignatureBytes = Make.Bytes("<sig>AAAA</sig>");
                Installer.SaveLatest(paths, m);
                Assert.True(File.Exists(Path.Combine(paths.Root, "latest.xml")));
                Assert.Null(Installer.LoadLatest(paths));

                Installer.RegisterUninstall(paths, m);
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(UninstallKey))
                {
                    Assert.Equal("1.0", key.GetValue("DisplayVersion"));
                    // EstimatedSize is in kilobytes, so the entry must hold TotalSize / 1024 with
                    // integer division.
                    Assert.Equal(m.TotalSize / 1024, Convert.ToInt64(key.GetValue("EstimatedSize")));
                }
                // Deleted so later tests start without the entry; false means no error if it is
                // already gone.
                Registry.CurrentUser.DeleteSubKeyTree(UninstallKey, false);
            }
        }

        [Fact]
        public void Job2_StartAppPassesEachArgumentAsOne()
        {
            LauncherPaths paths = Paths();
            Make.Installed(paths, "1.0", RetailOnly());
            paths.SetCurrentVersion("1.0");

            // The first argument holds a space and the second a quote, so the command line must be
            // built with proper quoting.
            Program.StartApp(paths, new[] { "ban hang", "ca\"1" });

            string started = Path.Combine(paths.VersionDir("1.0"), "TortabexRetail", "started.txt");
            // StartApp does not wait for the app, so the test polls up to 20 seconds for
            // started.txt.
            Make.WaitFor(() => File.Exists(started), 20);
            string[] line = File.ReadAllText(started).TrimEnd().Split('\t');
            // The stub writes a tab-separated line whose first field is skipped; the rest must be
            // exactly two arguments, the space kept inside one and the quote dropped.
            Assert.Equal(new[] { "ban hang", "ca1" }, line.Skip(1));
        }

        [Fact]
        public void Job3_RememberedChoiceDecidesWhichAppOpens()
        {
            LauncherPaths paths = Paths();
            Make.Installed(paths, "1.0", Make.App());
            paths.SetCurrentVersion("1.0");
            string manage = Path.Combine(paths.VersionDir("1.0"), "TORTABEX_MANAGE.exe");
            string retail = Path.Combine(paths.VersionDir("1.0"), Retail);
            try
            {
                // Remember is private and its choice outlives the test, which is why the finally
                // block sets it back.
                Make.CallPrivate(typeof(Program), "Remember", "Manage");
                Assert.Equal(manage, Program.FindAppExe(paths));
                File.Delete(manage);
                // With Manage remembered, the manage exe wins while it exists, and FindAppExe
                // falls back to the retail exe once it is deleted.
                Assert.Equal(retail, Program.FindAppExe(paths));

                Make.CallPrivate(typeof(Program), "Remember", "anything");
                File.Delete(retail);
                // After an unknown choice and with both executables gone, there is nothing to
                // open, so FindAppExe returns null.
                Assert.Null(Program.FindAppExe(paths));
            }
            finally { Make.CallPrivate(typeof(Program), "Remember", "sale"); }
        }

        [Fact]
        public void Job4_ApplyNewestAndCleanupKeepTheRightVersions()
        {
            LauncherPaths paths = Paths();
            foreach (string v in new[] { "0.5", "0.9", "1.0", "2.0" }) Make.Installed(paths, v, RetailOnly());
            paths.SetCurrentVersion("0.9");
            Directory.CreateDirectory(paths.VersionDir("3.0"));           // unfinished: no local manifest
            Directory.CreateDirectory(paths.VersionDir("0.7") + ".staging");
            Directory.CreateDirectory(paths.VersionDir("4.0") + ".staging");
            Directory.CreateDirectory(paths.DownloadDir);

            // ApplyNewest must pick 2.0: 3.0 has no local manifest and .staging folders do not
            // count. A second call returns false because 2.0 is already current.
            Assert.True(Stager.ApplyNewest(paths));
            Assert.Equal("2.0", paths.CurrentVersion);
            Assert.False(Stager.ApplyNewest(paths));

            paths.SetCurrentVersion("1.0");
            Make.Installed(paths, "1.5", RetailOnly());
            // With 1.0 current, the expected result keeps 0.9, 1.0, 1.5, 2.0 and 4.0.staging. It
            // removes 0.5, the unfinished 3.0, 0.7.staging and the download folder.
            Stager.Cleanup(paths);
            string[] left = Directory.GetDirectories(paths.AppDir).Select(Path.GetFileName).OrderBy(n => n).ToArray();
            Assert.Equal(new[] { "0.9", "1.0", "1.5", "2.0", "4.0.staging" }, left);
            Assert.False(Directory.Exists(paths.DownloadDir));
        }

        [Fact]
        public void Job5_UpdateBeforeOpeningReplacesTheLauncherAndAppliesTheNewVersion()
        {
            using (Host host = new Host())
            {
                LauncherPaths paths = Paths(host.Url);
                Make.Installed(paths, "1.0", RetailOnly());
                paths.SetCurrentVersion("1.0");
                byte[] oldLauncher = Make.Bytes("old launcher"), newLauncher = Make.Bytes("new launcher");
                // LauncherExe gets a known old body so the test can later find it moved to .old.
                File.WriteAllBytes(paths.LauncherExe, oldLauncher);
                host.Serve(newLauncher);
                Dictionary<string, byte[]> files = RetailOnly();
                files["notes.txt"] = Make.Bytes("2.0");
                host.Serve(files["notes.txt"]);
                // The launcher element describes newLauncher with its hash, unpacked size and gzip
                // size, the same form Entry uses for files.
                Manifest m = Make.Manifest("2.0", files, "<launcher version=\"2.0\" h=\"" + Make.Sha(newLauncher)
                    + "\" s=\"" + newLauncher.Length + "\" z=\"" + Make.Gzip(newLauncher).Length + "\" />");
                Downloader dl = new Downloader(paths);

                // UpdateLauncher is private; it must download the new launcher over LauncherExe
                // and keep the previous bytes at LauncherExe plus .old.
                Make.CallPrivate(typeof(Program), "UpdateLauncher", paths, m, dl);
                Assert.Equal(newLauncher, File.ReadAllBytes(paths.LauncherExe));
                Assert.Equal(oldLauncher, File.ReadAllBytes(paths.LauncherExe + ".old"));

                // The retail exe is never served, so staging 2.0 must copy it from the installed
                // 1.0 folder; only notes.txt comes from the host.
                new Stager(paths, dl).Stage(m, 6, CancellationToken.None, s => { });
                Assert.True(Stager.ApplyNewest(paths));
                Assert.Equal("2.0", paths.CurrentVersion);
                Assert.Equal("2.0", File.ReadAllText(Path.Combine(paths.VersionDir("2.0"), "notes.txt")));
            }
        }

        [Fact]
        public void Job6_BackgroundStagingReusesKeepsAndCarriesOverFiles()
        {
            using (Host host = new Host())
            {
                LauncherPaths paths = Paths(host.Url);
                byte[] engine = Make.Bytes("engine 1"), old = Make.Bytes("old report"), same = Make.Bytes("same text twice");
                byte[] settings = Make.Bytes("printer=1"), dropped = Make.Bytes("gone in 2.0");
                Make.Installed(paths, "0.9", new Dictionary<string, byte[]> { { "Old.dll", old } });
                Make.Installed(paths, "1.0", new Dictionary<string, byte[]> {
                    { "Engine.dll", engine }, { "settings.ini", settings }, { "dropped.txt", dropped } });
                paths.SetCurrentVersion("1.0");
                string cur = paths.VersionDir("1.0");
                File.WriteAllText(Path.Combine(cur, "settings.ini"), "printer=shop");    // edited by the shop
                Directory.CreateDirectory(Path.Combine(cur, "data"));
                File.WriteAllText(Path.Combine(cur, "data", "shop.txt"), "written by the app");
                host.Serve(same);                                                       // only this is served

                // Engine.dll matches 1.0 by hash, and Sub\Old.dll matches the 0.9 copy under a new
                // path. a.txt and b\a.txt share one hash that only the host has, so DownloadBytes
                // must equal one copy of same.
                Manifest m = Make.Manifest("2.0", new Dictionary<string, byte[]> {
                    { "Engine.dll", engine }, { "Sub\\Old.dll", old }, { "settings.ini", Make.Bytes("printer=2") },
                    { "a.txt", same }, { "b\\a.txt", same } });
                Stager stager = new Stager(paths, new Downloader(paths));
                stager.Stage(m, 3, CancellationToken.None, s => { });

                string next = paths.VersionDir("2.0");
                Assert.Equal(same.Length, stager.DownloadBytes);
                Assert.Equal(engine, File.ReadAllBytes(Path.Combine(next, "Engine.dll")));
                Assert.Equal(old, File.ReadAllBytes(Path.Combine(next, "Sub", "Old.dll")));
                Assert.Equal(same, File.ReadAllBytes(Path.Combine(next, "b", "a.txt")));
                // The shop's edited settings.ini is expected to win over the manifest's printer=2
                // content.
                Assert.Equal("printer=shop", File.ReadAllText(Path.Combine(next, "settings.ini")));
                Assert.Equal("written by the app", File.ReadAllText(Path.Combine(next, "data", "shop.txt")));
                // data\shop.txt is in no manifest yet is carried over from the current folder,
                // while dropped.txt, listed by 1.0 but not 2.0, is not.
                Assert.False(File.Exists(Path.Combine(next, "dropped.txt")));
                // The carried file must land under the version folder and not at a path rooted at
                // the drive.
                Assert.False(File.Exists(Path.Combine(Path.GetPathRoot(next), "data", "shop.txt")));
            }
        }

        [Fact]
        public void Job7_UninstallRemovesTheEntryAndTheFolder()
        {
            LauncherPaths paths = Paths();
            Make.Installed(paths, "1.0", RetailOnly());
            paths.SaveIni();
            Installer.RegisterUninstall(paths, Make.Manifest("1.0", RetailOnly()));

            // The start script runs the launcher in uninstall mode on this root, and its dialogs
            // are answered by sending Return through xdotool.
            using (Process launcher = Process.Start(new ProcessStartInfo("bash",
                "\"" + Path.Combine(Make.RepoRoot, "stubs", "start.sh") + "\" --dir \"" + paths.Root + "\" --uninstall") { UseShellExecute = false }))
            {
                Func<bool> entryGone = () => { using (RegistryKey k = Registry.CurrentUser.OpenSubKey(UninstallKey)) return k == null; };
                Make.WaitFor(() => { Key("Return"); return entryGone(); }, 30);      // "Gỡ TortaBex khỏi máy này?" -> Yes
                Assert.True(entryGone());
                Make.WaitFor(() => { Key("Return"); return launcher.HasExited; }, 30); // "Đã gỡ TortaBex." -> OK
                Assert.Equal(0, launcher.ExitCode);
            }
            // The root can still exist when the launcher exits, so the test polls up to 20 seconds
            // for it to vanish.
            Make.WaitFor(() => !Directory.Exists(paths.Root), 20);
            Assert.False(Directory.Exists(paths.Root));
        }

        /// <summary>
        /// Sends one key press to the focused window through xdotool, then waits 500 ms so the
        /// dialog can react before the next poll.
        /// </summary>
        private static void Key(string key)
        {
            using (Process p = Process.Start(new ProcessStartInfo("xdotool", "key " + key) { UseShellExecute = false })) p.WaitForExit();
            Thread.Sleep(500);
        }

        [Fact]
        public void Job8_PrerequisitesAreDownloadedThenRefusedBehindTheSignature()
        {
            using (Host host = new Host())
            {
                LauncherPaths paths = Paths(host.Url);
                byte[] setup = Make.Bytes("pretend setup");
                host.Serve(setup);
                // The prereq carries the setup file name, silent args and the same hash, size and
                // gzip size fields as a file entry.
                Manifest m = Make.Manifest("1.0", RetailOnly(), "<prereq id=\"netfx48\" name=\".NET 4.8\" file=\"ndp48.exe\" args=\"/q\" h=\""
                    + Make.Sha(setup) + "\" s=\"" + setup.Length + "\" z=\"" + Make.Gzip(setup).Length + "\" />");
                m.SignatureBytes = Make.Bytes("<sig>AAAA</sig>");
                List<Prerequisite> missing = Prerequisites.Missing(m);
                Assert.Equal("netfx48", Assert.Single(missing).Id);

                string error;
                // With a junk signature, Install is expected to download the setup but refuse to
                // run it, return false and put the code text checked below into error.
                Assert.False(Prerequisites.Install(paths, m, missing, new Downloader(paths), CancellationToken.None, s => { }, out error));
                Assert.Contains("(mã 3)", error);
                // The downloaded setup stays in DownloadDir/prereq under its declared file name.
                Assert.Equal(setup, File.ReadAllBytes(Path.Combine(paths.DownloadDir, "prereq", "ndp48.exe")));
                // An id the code does not recognise counts as installed, so it is never reported
                // missing.
                Assert.True(Prerequisites.IsInstalled("no-such-component"));
            }
        }

        [Fact]
        public void Job9_LogRollsOverPastTwoMegabytesKeepingOneBackup()
        {
            string dir = Make.TempDir();
            string log = Path.Combine(dir, "launcher.log");
            // One byte over 2 MB makes Init roll the log, and the existing .1 backup is replaced
            // by the old log.
            File.WriteAllBytes(log, new byte[2 * 1024 * 1024 + 1]);
            File.WriteAllText(log + ".1", "older backup");

            Log.Init(dir);
            Log.Write("sau khi cuon");

            // The oversized log became the only backup, and the new log holds just the fresh line.
            Assert.Equal(2 * 1024 * 1024 + 1, new FileInfo(log + ".1").Length);
            Assert.EndsWith("sau khi cuon" + Environment.NewLine, File.ReadAllText(log));
            Assert.Equal(new[] { "launcher.log", "launcher.log.1" }, Directory.GetFiles(dir).Select(Path.GetFileName).OrderBy(n => n));
        }
    }
}

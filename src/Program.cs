/*
 * Runs the launcher from start to finish. It parses switches and resolves LauncherPaths.
 * Prerequisite setup and uninstall run and return immediately, and an install runs when no usable
 * version exists. Otherwise it applies a previously staged version, and may run a blocking
 * foreground update (forced by --update-now, required by the manifest's MinVersion, or newer on
 * the server while the app is closed). It then starts the app, repairs shortcuts, and finishes
 * with a background check and stage in the same process. A named mutex derived from Root keeps
 * foreground and background staging of one installation from overlapping across launcher
 * processes. UpdateLauncher swaps the launcher exe by renaming it to .old, and a later start
 * deletes that file.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

namespace ZenvaLix
{
    internal static class Program
    {
        /// <summary>
        /// Shared by Remember, which writes the chosen system, and FindAppExe, which reads it to
        /// pick the preferred exe.
        /// </summary>
        private const string LoginRegistryPath = "Software\\TORTABEX\\UnifiedLogin";

        /// <summary>
        /// WinForms dialogs, the progress form and the notify icon need a single-threaded
        /// apartment.
        /// </summary>
        [STAThread]
        private static int Main(string[] args)
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            string dir = null;
            string server = null;
            string channel = null;
            string system = null;
            string prereqs = null;
            bool uninstall = false;
            bool updateNow = false;
            Installer.Options options = new Installer.Options();
            List<string> appArgs = new List<string>();

            // Switches ignore case and a value switch always consumes the next argument; other
            // arguments go to the app in order, e.g. "--dir D:\X foo --NO-LAUNCH" gives dir D:\X,
            // app args ["foo"] and no launch.
            for (int i = 0; i < args.Length; i++)
            {
                string arg = args[i];
                string next = i + 1 < args.Length ? args[i + 1] : null;
                switch (arg.ToLowerInvariant())
                {
                    case "--dir": dir = next; i++; continue;
                    case "--server": server = next; i++; continue;
                    case "--channel": channel = next; i++; continue;
                    case "--system": system = next; i++; continue;
                    case "--install-prereqs": prereqs = next; i++; continue;
                    case "--uninstall": uninstall = true; continue;
                    case "--update-now": updateNow = true; continue;
                    case "--no-shortcut": options.Shortcuts = false; continue;
                    case "--no-launch": options.Launch = false; continue;
                }
                appArgs.Add(arg);
            }

            // Root comes first from --dir, then from this exe's folder if it holds TortaBex.ini,
            // then from the per-user default folder.
            LauncherPaths paths = LauncherPaths.Load(dir ?? LauncherPaths.RunningInstallRoot() ?? LauncherPaths.DefaultRoot, server, channel);
            // LogDir depends on the resolved Root, so logging can start only after Load.
            Log.Init(paths.LogDir);

            // Prerequisite and uninstall modes return before any update work; --system only
            // records the choice and normal start-up continues.
            if (prereqs != null) { return Prerequisites.RunElevated(prereqs); }
            if (uninstall) { return Installer.Uninstall(paths); }
            if (system != null) { Remember(system); }

            try
            {
                // Removes the launcher copy that UpdateLauncher renamed aside on an earlier run; a
                // failure, such as the file still being locked, is ignored and retried next start.
                string old = paths.LauncherExe + ".old";
                if (File.Exists(old)) { File.Delete(old); }
            }
            catch (Exception) { }

            try
            {
                // Applying a staged version first lets a version downloaded by an earlier
                // background update take effect on this start.
                if (Stager.ApplyNewest(paths))
                {
                    Installer.UpdateDisplayVersion(paths.CurrentVersion);
                    Stager.Cleanup(paths);
                }
            }
            catch (Exception ex) { Log.Write("Ap dung ban moi loi: " + ex); }

            // Installs when current.txt names no usable version folder or neither app exe exists
            // in it.
            if (paths.CurrentVersion == null || FindAppExe(paths) == null)
            {
                Log.Write("Chua cai (hoac hong) tai " + paths.Root + " -> cai dat.");
                return Installer.Install(paths, options, appArgs.ToArray()) ? 0 : 1;
            }

            Manifest latest = Installer.LoadLatest(paths);
            // Example: current "1.4" and MinVersion "1.5" compare to -1, so the update is
            // required.
            bool required = latest != null && !string.IsNullOrEmpty(latest.MinVersion)
                            && VersionComparer.Instance.Compare(paths.CurrentVersion, latest.MinVersion) < 0;
            // The server check runs only when no update is already forced and the app is closed,
            // since a running app would block applying anyway.
            bool newer = !updateNow && !required && !Stager.AppRunning(paths) && NewerOnServer(paths);
            if (updateNow || required || newer) { ForegroundUpdate(paths, required, updateNow); }

            // The app starts before shortcut repair and the background update, which keeps this
            // process busy afterwards.
            if (options.Launch) { StartApp(paths, appArgs.ToArray()); }
            if (options.Shortcuts) { Installer.RepairShortcuts(paths); }
            BackgroundUpdate(paths);
            return 0;
        }

        private static void Remember(string system)
        {
            // Anything other than "manage", in any case, is stored as SALE; registry errors are
            // ignored.
            string value = system.Equals("manage", StringComparison.OrdinalIgnoreCase) ? "MANAGE" : "SALE";
            try
            {
                using (RegistryKey key = Registry.CurrentUser.CreateSubKey(LoginRegistryPath))
                {
                    if (key != null) { key.SetValue("System", value); }
                }
            }
            catch (Exception) { }
        }

        internal static string FindAppExe(LauncherPaths paths)
        {
            string version = paths.CurrentVersion;
            if (version == null) { return null; }
            string versionDir = paths.VersionDir(version);
            string manageExe = Path.Combine(versionDir, "TORTABEX_MANAGE.exe");
            string retailExe = Path.Combine(versionDir, "TortabexRetail\\TORTABEX_RETAIL.exe");
            bool manage = false;
            try
            {
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(LoginRegistryPath))
                {
                    manage = key != null && string.Equals(key.GetValue("System") as string, "MANAGE", StringComparison.OrdinalIgnoreCase);
                }
            }
            catch (Exception) { }
            // The other exe is used when the preferred one is missing; null means there is no
            // current version or neither exe exists.
            string preferred = manage ? manageExe : retailExe;
            string fallback = manage ? retailExe : manageExe;
            if (File.Exists(preferred)) { return preferred; }
            return File.Exists(fallback) ? fallback : null;
        }

        internal static void StartApp(LauncherPaths paths, string[] appArgs)
        {
            string exe = FindAppExe(paths);
            if (exe == null)
            {
                MessageBox.Show("Không tìm thấy chương trình TortaBex. Hãy mở lại để cài đặt lại.", "TortaBex", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                return;
            }
            // Example: the argument C:\My Dir\ becomes "C:\My Dir\\".
            StringBuilder sb = new StringBuilder();
            foreach (string a in appArgs)
            {
                // Each argument is wrapped in quotes so spaces stay inside one argument. Embedded
                // quotes are removed because they cannot be passed. Trailing backslashes are
                // doubled so the last one does not escape the closing quote.
                sb.Append(sb.Length > 0 ? " " : "").Append('"').Append(System.Text.RegularExpressions.Regex.Replace(a.Replace("\"", ""), @"(\\+)\z", "$1$1")).Append('"');
            }
            try
            {
                Process.Start(new ProcessStartInfo(exe, sb.ToString()) { UseShellExecute = true, WorkingDirectory = Path.GetDirectoryName(exe) });
                Log.Write("Mo " + exe);
            }
            catch (Exception ex)
            {
                Log.Write("Khong mo duoc " + exe + ": " + ex);
                MessageBox.Show("Không mở được TortaBex: " + ex.Message, "TortaBex", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
            }
        }

        private static Mutex StagingMutex(LauncherPaths paths)
        {
            string key;
            using (SHA256 sha = SHA256.Create())
            {
                // The first 16 hex characters of a SHA-256 of the lowercased Root, so every
                // launcher for one install, whatever its path casing, shares one mutex, while
                // different roots do not block each other.
                key = Manifest.Hex(sha.ComputeHash(Encoding.UTF8.GetBytes(paths.Root.ToLowerInvariant()))).Substring(0, 16);
            }
            return new Mutex(false, "Local\\TortaBex.Launcher." + key);
        }

        /// <summary>
        /// Gives up at once if another launcher holds the mutex; an abandoned mutex counts as owned
        /// because its previous holder is gone. A broken install with a null CurrentVersion still
        /// goes on to staging.
        /// </summary>
        private static void BackgroundUpdate(LauncherPaths paths)
        {
            using (Mutex mutex = StagingMutex(paths))
            {
                bool acquired = false;
                try
                {
                    try { acquired = mutex.WaitOne(0); }
                    catch (AbandonedMutexException) { acquired = true; }
                    if (!acquired) { return; }

                    try { Process.GetCurrentProcess().PriorityClass = ProcessPriorityClass.BelowNormal; }
                    catch (Exception) { }

                    Downloader dl = new Downloader(paths);
                    Manifest latest = dl.FetchManifest(10000, int.MaxValue);
                    if (latest == null) { return; }
                    Installer.SaveLatest(paths, latest);
                    UpdateLauncher(paths, latest, dl);

                    string current = paths.CurrentVersion;
                    if (current != null && VersionComparer.Instance.Compare(latest.Version, current) <= 0)
                    {
                        Stager.Cleanup(paths);
                        return;
                    }

                    Thread.Sleep(15000);
                    new Stager(paths, dl).Stage(latest, 3, CancellationToken.None, status => { });
                    // Applies immediately only when Stager.AppRunning reports false; otherwise the
                    // staged files wait for ApplyNewest at the next start in Main, and the balloon
                    // says so.
                    if (!Stager.AppRunning(paths) && Stager.ApplyNewest(paths))
                    {
                        Installer.UpdateDisplayVersion(paths.CurrentVersion);
                        Stager.Cleanup(paths);
                        return;
                    }
                    Notify("Đã tải xong phiên bản " + latest.Version + ".\r\nBản mới sẽ được dùng từ lần mở TortaBex tiếp theo.");
                }
                catch (Exception ex) { Log.Write("Cap nhat nen loi: " + ex.Message); }
                finally
                {
                    // Released only when owned, because releasing an unowned mutex throws.
                    if (acquired) { mutex.ReleaseMutex(); }
                }
            }
        }

        /// <summary>
        /// Any error returns false so a server problem never blocks launching; the fetched manifest
        /// is saved even when it is not newer.
        /// </summary>
        private static bool NewerOnServer(LauncherPaths paths)
        {
            try
            {
                Manifest latest = new Downloader(paths).FetchManifest(4000, 1);
                if (latest == null) { return false; }
                Installer.SaveLatest(paths, latest);
                bool newer = VersionComparer.Instance.Compare(latest.Version, paths.CurrentVersion) > 0;
                if (newer)
                {
                    Log.Write("May chu co ban " + latest.Version + " (dang dung " + paths.CurrentVersion + ") -> cap nhat truoc khi mo.");
                }
                return newer;
            }
            catch (Exception ex)
            {
                Log.Write("Kiem tra ban moi truoc khi mo loi: " + ex.Message);
                return false;
            }
        }

        private static void ForegroundUpdate(LauncherPaths paths, bool required, bool manual)
        {
            // Waits up to 50 x 200 ms = 10 s for the app to close by itself before asking; Cancel
            // returns without updating, and Main still launches the current version.
            for (int i = 0; i < 50 && Stager.AppRunning(paths); i++) { Thread.Sleep(200); }
            string before = paths.CurrentVersion;
            while (Stager.AppRunning(paths))
            {
                if (MessageBox.Show("Cần cập nhật TortaBex lên phiên bản mới. Hãy đóng TortaBex đang mở rồi bấm OK.", "TortaBex", MessageBoxButtons.OKCancel, MessageBoxIcon.Asterisk) != DialogResult.OK)
                {
                    return;
                }
            }

            using (Mutex mutex = StagingMutex(paths))
            {
                bool acquired = false;
                // Waits up to 10 minutes for a background launcher holding the mutex; after a
                // timeout it carries on without the mutex and only skips the release.
                try { acquired = mutex.WaitOne(TimeSpan.FromMinutes(10)); }
                catch (AbandonedMutexException) { acquired = true; }
                try
                {
                    ProgressForm form = new ProgressForm("Cập nhật TortaBex");
                    Exception error = form.RunModal(ui =>
                    {
                        Downloader dl = new Downloader(paths);
                        ui.SetStatus("Đang kiểm tra phiên bản mới...");
                        Manifest latest = dl.FetchManifest(15000, int.MaxValue);
                        if (latest == null) { throw new IOException("Không kết nối được máy chủ cập nhật."); }
                        Installer.SaveLatest(paths, latest);
                        UpdateLauncher(paths, latest, dl);
                        // Staging happens only for a newer version, but ApplyNewest still runs so
                        // a version staged earlier is applied.
                        if (VersionComparer.Instance.Compare(latest.Version, paths.CurrentVersion) > 0)
                        {
                            Stager stager = new Stager(paths, dl);
                            // The floor of 1 keeps the progress total above zero when the manifest
                            // reports no size.
                            ui.TrackBytes(() => dl.Done, Math.Max(1L, latest.TotalSize));
                            stager.Stage(latest, 6, ui.Token, ui.SetStatus);
                            ui.StopTracking();
                        }
                        if (Stager.ApplyNewest(paths))
                        {
                            Installer.UpdateDisplayVersion(paths.CurrentVersion);
                            Stager.Cleanup(paths);
                        }
                    });

                    // Cancellation is silent; other errors are logged and shown, and required only
                    // changes the wording.
                    if (error != null && !(error is OperationCanceledException))
                    {
                        Log.Write("Cap nhat loi: " + error);
                        MessageBox.Show("Chưa cập nhật được TortaBex: " + error.Message + "\r\nTortaBex vẫn mở bản đang có" + (required ? " (bán offline vẫn dùng được)." : "."), "TortaBex", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                        return;
                    }
                    // For --update-now with no version change, the user is told the current
                    // version is already the newest.
                    if (error == null && manual && string.Equals(before, paths.CurrentVersion, StringComparison.OrdinalIgnoreCase))
                    {
                        MessageBox.Show("Bạn đang dùng phiên bản mới nhất (" + paths.CurrentVersion + ").", "TortaBex", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                        return;
                    }
                    if (error == null && !string.Equals(before, paths.CurrentVersion, StringComparison.OrdinalIgnoreCase))
                    {
                        Log.Write("Da cap nhat " + before + " -> " + paths.CurrentVersion);
                    }
                }
                finally
                {
                    if (acquired) { mutex.ReleaseMutex(); }
                }
            }
        }

        private static void UpdateLauncher(LauncherPaths paths, Manifest m, Downloader dl)
        {
            // Skipped when the manifest lists no launcher or no launcher exe exists at Root.
            if (m.Launcher == null || !File.Exists(paths.LauncherExe)) { return; }
            try
            {
                // The hash strings must match exactly, so Manifest.Sha256File and the manifest
                // must use the same hex format.
                if (Manifest.Sha256File(paths.LauncherExe) == m.Launcher.Hash) { return; }
                string newFile = paths.LauncherExe + ".new";
                dl.DownloadBlob(m.Launcher, newFile, CancellationToken.None);
                string oldFile = paths.LauncherExe + ".old";
                if (File.Exists(oldFile)) { File.Delete(oldFile); }
                // A running exe on Windows can be renamed but not overwritten, so the current exe
                // is moved to .old before the new file takes its name; Main deletes .old on a
                // later start.
                File.Move(paths.LauncherExe, oldFile);
                // A failed second move puts the running exe back, so the next start still finds it.
                try { File.Move(newFile, paths.LauncherExe); }
                catch (Exception) { File.Move(oldFile, paths.LauncherExe); throw; }
                Log.Write("Cap nhat TortaBex.exe len " + m.LauncherVersion);
            }
            catch (Exception ex) { Log.Write("Khong cap nhat duoc TortaBex.exe: " + ex.Message); }
        }

        /// <summary>
        /// A balloon tip needs a message loop, so Application.Run provides one until the 12 s timer
        /// exits it, outlasting the 10 s balloon; the caller is blocked for that time.
        /// </summary>
        private static void Notify(string text)
        {
            try
            {
                using (NotifyIcon icon = new NotifyIcon())
                {
                    try { icon.Icon = System.Drawing.Icon.ExtractAssociatedIcon(typeof(Program).Assembly.Location); }
                    catch (Exception) { icon.Icon = System.Drawing.SystemIcons.Information; }
                    icon.Text = "TortaBex";
                    icon.Visible = true;
                    icon.ShowBalloonTip(10000, "TortaBex", text, ToolTipIcon.Info);
                    System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 12000 };
                    timer.Tick += (s, e) =>
                    {
                        timer.Stop();
                        Application.ExitThread();
                    };
                    timer.Start();
                    Application.Run();
                    icon.Visible = false;
                }
            }
            catch (Exception ex) { Log.Write("Khong hien duoc thong bao: " + ex.Message); }
        }
    }
}

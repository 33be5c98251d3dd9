/*
 * Installs and uninstalls the launcher for the current Windows user. Install runs in order inside
 * a modal progress window: fetch the manifest, install any missing prerequisites, copy the
 * launcher into place, stage and apply the newest files, then save the signed manifest, create
 * shortcuts and write the uninstall entry. The uninstall registry key and the shortcut name are
 * shared by the install, repair and uninstall paths, so they always find the same entry and files.
 * Shortcuts are built through the Windows shell COM interfaces declared at the end.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

namespace ZenvaLix
{
    // Cài đặt / gỡ cài đặt: tạo biểu tượng, mở chương trình khi xong.
    internal static partial class Installer
    {
        /// <summary>
        /// The key sits under HKEY_CURRENT_USER in every method that uses it, so registering or
        /// removing it needs no admin rights.
        /// </summary>
        private const string UninstallKey =
            @"Software\Microsoft\Windows\CurrentVersion\Uninstall\TortaBex";
        /// <summary>
        /// The same file name is used on the desktop and in the Start Menu, so create, repair and
        /// delete all act on the same two files.
        /// </summary>
        internal const string ShortcutName = "TortaBex.lnk";

        /// <summary>
        /// Both flags default to true; Install reads Shortcuts to decide on shortcut creation and
        /// Launch to start the app after a successful install.
        /// </summary>
        internal sealed class Options
        {
            internal bool Shortcuts = true;
            internal bool Launch = true;
        }

        internal static bool Install(LauncherPaths paths, Options options, string[] appArgs)
        {
            var ui = new ProgressForm("Cài đặt TortaBex");
            // Expected failures, such as no server or a missing .NET 4.8, set this text and return
            // normally from the work, so they are reported here rather than as exceptions.
            string userError = null;
            // The value returned is handled as the exception raised by the work, or null when it
            // finished or stopped early with userError set.
            var ex = ui.RunModal(form =>
            {
                var ct = form.Token;
                var dl = new Downloader(paths);
                form.SetStatus("Đang kết nối máy chủ TortaBex...");
                // A null manifest stops the install before anything is written to disk.
                var m = dl.FetchManifest(15000, int.MaxValue);
                if (m == null)
                {
                    userError = "Không kết nối được máy chủ cập nhật TortaBex.\r\n" +
                                "Hãy kiểm tra mạng Internet rồi chạy lại.";
                    return;
                }

                // Thành phần hệ thống mà manifest yêu cầu và máy này còn thiếu.
                var missing = Prerequisites.Missing(m);
                if (missing.Count > 0)
                {
                    // The progress total is the sum of the prerequisite blob sizes, measured
                    // against the downloader's running Done counter.
                    var total = missing.Sum(p => p.Blob.Size);
                    form.TrackBytes(() => dl.Done, total);
                    string perr;
                    bool prereqsOk = Prerequisites.Install(paths, m, missing, dl, ct, form.SetStatus, out perr);
                    form.StopTracking();
                    if (!prereqsOk)
                    {
                        // .NET 4.8 là BẮT BUỘC — thiếu thì TortaBex.exe không chạy được.
                        bool netFxMissing = missing.Any(p => p.Id == "netfx48" && !Prerequisites.IsInstalled("netfx48"));
                        if (netFxMissing)
                        {
                            userError = perr + "\r\nTortaBex cần .NET Framework 4.8 để chạy.";
                            return;
                        }
                        // Thiếu phụ thì vẫn cài nốt TortaBex, chỉ ghi nhận.
                        Log.Write("Bo qua prereq chua cai: " + perr);
                        form.SetStatus("Một số thành phần chưa cài được (bán offline có thể chưa dùng được). Tiếp tục cài TortaBex...");
                    }
                }

                // The launcher is copied before staging, so a later failure still leaves a
                // launcher in the install folder that can rerun the install.
                InstallLauncher(paths);
                var stg = new Stager(paths, dl);
                // Done already counts the prerequisite bytes; subtracting the snapshot makes
                // staging progress start at zero. For example, after 50 MB of prerequisites,
                // staging shows 0 of TotalSize rather than 50 MB. Math.Max keeps the total at
                // least 1 when TotalSize is 0.
                long doneBefore = dl.Done;
                form.TrackBytes(() => dl.Done - doneBefore, Math.Max(1, m.TotalSize));
                stg.Stage(m, 6, ct, form.SetStatus);
                form.StopTracking();
                form.SetStatus("Đang hoàn tất...");
                // ApplyNewest runs after staging has fetched the files, and Cleanup runs after
                // ApplyNewest.
                Stager.ApplyNewest(paths);
                Stager.Cleanup(paths);

                // The manifest, shortcuts and uninstall entry are written only after files are
                // applied; each of these helpers logs its own errors instead of throwing.
                SaveLatest(paths, m);
                if (options.Shortcuts) CreateShortcuts(paths);
                RegisterUninstall(paths, m);
            });
            // Cancellation is tested first, so a user cancel returns false quietly instead of
            // showing the error dialog below.
            if (ex is OperationCanceledException) { Log.Write("Nguoi dung huy cai dat."); return false; }
            if (ex != null)
            {
                Log.Write("Cai dat loi: " + ex);
                MessageBox.Show("Cài đặt TortaBex chưa xong:\r\n" + ex.Message +
                    "\r\n\r\nHãy chạy lại; các tệp đã tải sẽ không phải tải lại.",
                    "TortaBex", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }
            if (userError != null)
            {
                MessageBox.Show(userError, "TortaBex", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }
            Log.Write("Cai dat xong phien ban " + paths.CurrentVersion);
            if (options.Launch)
                Program.StartApp(paths, appArgs);
            return true;
        }

        /// <summary>
        /// Creates the install root and saves the ini, then copies the running executable to
        /// LauncherExe unless it is already running from that path.
        /// </summary>
        private static void InstallLauncher(LauncherPaths paths)
        {
            Directory.CreateDirectory(paths.Root);
            paths.SaveIni();
            string self = Assembly.GetExecutingAssembly().Location;
            // Full paths are compared without case, so a relative or differently cased path to the
            // same file still skips the copy.
            if (!string.Equals(Path.GetFullPath(self), Path.GetFullPath(paths.LauncherExe),
                StringComparison.OrdinalIgnoreCase))
            {
                if (File.Exists(paths.LauncherExe))
                {
                    // Exe của launcher có thể đang chạy ngầm (file đã khóa, không xóa được) —
                    // nhưng Windows vẫn cho đổi tên, nên tạm đổi tên đi rồi chép bản mới lên.
                    string bak = paths.LauncherExe + ".old";
                    // A leftover .old from an earlier run is removed first; if that delete fails,
                    // the error is ignored and the move below is still tried.
                    try { if (File.Exists(bak)) File.Delete(bak); } catch { }
                    File.Move(paths.LauncherExe, bak);
                }
                // Overwrite is allowed, although the rename above has normally cleared the target
                // already.
                File.Copy(self, paths.LauncherExe, true);
            }
        }

        /// <summary>
        /// Writes the manifest and its signature side by side so LoadLatest can rebuild and verify
        /// them later; write errors are only logged.
        /// </summary>
        internal static void SaveLatest(LauncherPaths paths, Manifest m)
        {
            try
            {
                // A manifest without signature bytes is not saved, because LoadLatest would reject
                // it anyway.
                if (m.SignatureBytes == null) return;
                File.WriteAllBytes(Path.Combine(paths.Root, "latest.xml"), m.RawBytes);
                File.WriteAllBytes(Path.Combine(paths.Root, "latest.sig.xml"), m.SignatureBytes);
            }
            catch (Exception e) { Log.Write("Khong luu latest.xml: " + e.Message); }
        }

        /// <summary>
        /// Returns null when either file is missing, the signature does not verify, or any read or
        /// parse step throws.
        /// </summary>
        internal static Manifest LoadLatest(LauncherPaths paths)
        {
            try
            {
                string mf = Path.Combine(paths.Root, "latest.xml");
                string sg = Path.Combine(paths.Root, "latest.sig.xml");
                if (!File.Exists(mf) || !File.Exists(sg)) return null;
                byte[] raw = File.ReadAllBytes(mf), sig = File.ReadAllBytes(sg);
                if (!Manifest.VerifySignature(raw, sig)) return null;
                Manifest m = Manifest.Parse(raw);
                // The signature is kept on the parsed manifest, so passing it back to SaveLatest
                // writes both files again.
                m.SignatureBytes = sig;
                return m;
            }
            catch { return null; }
        }

        // ---------------- shortcut ----------------

        internal static void CreateShortcuts(LauncherPaths paths)
        {
            string desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
            string startMenu = Environment.GetFolderPath(Environment.SpecialFolder.Programs);
            CreateShortcut(Path.Combine(desktop, ShortcutName), paths);
            CreateShortcut(Path.Combine(startMenu, ShortcutName), paths);
        }

        /// <summary>
        /// Each shortcut is written in its own try, so a failure on the desktop does not stop the
        /// Start Menu shortcut.
        /// </summary>
        private static void CreateShortcut(string lnk, LauncherPaths paths)
        {
            try
            {
                var link = (IShellLinkW)new ShellLinkCoClass();
                link.SetPath(paths.LauncherExe);
                link.SetWorkingDirectory(paths.Root);
                link.SetIconLocation(paths.LauncherExe, 0);
                link.SetDescription("TortaBex - Bán hàng và Quản lý");
                ((System.Runtime.InteropServices.ComTypes.IPersistFile)link).Save(lnk, true);
                Log.Write("Tao shortcut " + lnk);
            }
            catch (Exception ex) { Log.Write("Khong tao duoc shortcut " + lnk + ": " + ex.Message); }
        }

        // Sửa shortcut cũ (cài trước đó đã viết tên bằng ký tự Latin-1) — chạy một lần.
        internal static void RepairShortcuts(LauncherPaths paths)
        {
            try
            {
                // Only the marker's presence is checked; its timestamp content is informational.
                string marker = Path.Combine(paths.Root, ShortcutFixMarker);
                if (File.Exists(marker)) return;
                foreach (string dir in new[] {
                    Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
                    Environment.GetFolderPath(Environment.SpecialFolder.Programs) })
                {
                    string p = Path.Combine(dir, ShortcutName);
                    // Only shortcuts that already exist are rewritten; a shortcut the user deleted
                    // is not recreated.
                    if (File.Exists(p)) CreateShortcut(p, paths);
                }
                // The marker is written after the loop, so an exception before this point leaves
                // the repair to run again next time.
                File.WriteAllText(marker, DateTime.Now.ToString("s"));
            }
            catch (Exception ex) { Log.Write("Khong sua duoc shortcut: " + ex.Message); }
        }
        private const string ShortcutFixMarker = "shortcut-unicode.ok";

        // ---------------- gỡ cài đặt ----------------

        internal static void RegisterUninstall(LauncherPaths paths, Manifest m)
        {
            try
            {
                using (RegistryKey key = Registry.CurrentUser.CreateSubKey(UninstallKey))
                {
                    // Any error while creating or writing the key is caught and logged, so the
                    // install still succeeds.
                    if (key == null) return;
                    key.SetValue("DisplayName", "TortaBex");
                    key.SetValue("DisplayVersion", m.Version);
                    key.SetValue("Publisher", "TORTABEX");
                    key.SetValue("DisplayIcon", paths.LauncherExe + ",0");
                    key.SetValue("InstallLocation", paths.Root);
                    // Windows runs this command to uninstall; the path is quoted so a folder with
                    // spaces still parses.
                    key.SetValue("UninstallString", "\"" + paths.LauncherExe + "\" --uninstall");
                    key.SetValue("NoModify", 1, RegistryValueKind.DWord);
                    key.SetValue("NoRepair", 1, RegistryValueKind.DWord);
                    // Size is stored in kilobytes and clamped to a DWORD range; for example,
                    // 314572800 bytes gives 307200.
                    key.SetValue("EstimatedSize", (int)Math.Min(int.MaxValue, m.TotalSize / 1024),
                        RegistryValueKind.DWord);
                }
            }
            catch (Exception ex) { Log.Write("Khong ghi muc go cai dat: " + ex.Message); }
        }

        /// <summary>
        /// Opens the key for writing without creating it, so nothing happens if the entry was never
        /// registered; errors are swallowed.
        /// </summary>
        internal static void UpdateDisplayVersion(string version)
        {
            try
            {
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(UninstallKey, true))
                    if (key != null) key.SetValue("DisplayVersion", version);
            }
            catch { }
        }

        /// <summary>
        /// Returns 1 when the user declines or cancels, and 0 after removal has started.
        /// </summary>
        internal static int Uninstall(LauncherPaths paths)
        {
            var r = MessageBox.Show(
                "Gỡ TortaBex khỏi máy này?\r\n\r\nDữ liệu bán hàng offline và cài đặt của cửa hàng được giữ lại.",
                "TortaBex", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
            if (r != DialogResult.Yes) return 1;

            // Repeats until no running app is detected, or returns if the user presses Cancel.
            while (Stager.AppRunning(paths))
            {
                var c = MessageBox.Show("TortaBex đang mở. Hãy đóng chương trình rồi bấm OK.", "TortaBex",
                    MessageBoxButtons.OKCancel, MessageBoxIcon.Information);
                if (c != DialogResult.OK) return 1;
            }

            // Xóa shortcut và mục gỡ cài đặt.
            foreach (string dir in new[] {
                Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
                Environment.GetFolderPath(Environment.SpecialFolder.Programs) })
            {
                // Each shortcut is deleted on its own, ignoring failures, so one locked file does
                // not block the rest.
                try { string p = Path.Combine(dir, ShortcutName); if (File.Exists(p)) File.Delete(p); }
                catch { }
            }
            // Passing false means a missing key does not throw.
            try { Registry.CurrentUser.DeleteSubKeyTree(UninstallKey, false); } catch { }

            // Xóa thư mục bằng cmd sau vài giây, khi launcher đã thoát.
            string root = paths.Root.TrimEnd('\\');
            // The recursive delete runs only for a path longer than 10 characters that holds
            // TortaBex.ini, so a drive root or a folder that is not an install is not removed.
            if (root.Length > 10 && File.Exists(Path.Combine(root, "TortaBex.ini")))
            {
                // The ping of three echoes waits about two seconds so this launcher can exit and
                // release its files before rmdir runs; the temp working directory keeps cmd from
                // holding the install folder open.
                var psi = new ProcessStartInfo("cmd.exe",
                    "/c ping -n 3 127.0.0.1 >nul & rmdir /s /q \"" + root + "\"")
                { CreateNoWindow = true, UseShellExecute = false, WorkingDirectory = Path.GetTempPath() };
                Process.Start(psi);
            }
            // This message appears right after cmd is started, before the folder has actually been
            // removed.
            MessageBox.Show("Đã gỡ TortaBex.", "TortaBex", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return 0;
        }

        // ---------------- Shell API tạo shortcut ----------------

        [ComImport, Guid("000214F9-0000-0000-C000-000000000046"),
         InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface IShellLinkW
        {
            /// <summary>
            /// The methods must stay in this exact order, including getters that are never called,
            /// because COM dispatches by vtable slot position.
            /// </summary>
            void GetPath([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder pszFile, int cch, IntPtr pfd, int fFlags);
            void GetIDList(out IntPtr ppidl);
            void SetIDList(IntPtr pidl);
            void GetDescription([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder pszName, int cch);
            void SetDescription([MarshalAs(UnmanagedType.LPWStr)] string pszName);
            void GetWorkingDirectory([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder pszDir, int cch);
            void SetWorkingDirectory([MarshalAs(UnmanagedType.LPWStr)] string pszDir);
            void GetArguments([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder pszArgs, int cch);
            void SetArguments([MarshalAs(UnmanagedType.LPWStr)] string pszArgs);
            void GetHotkey(out short pwHotkey);
            void SetHotkey(short wHotkey);
            void GetShowCmd(out int piShowCmd);
            void SetShowCmd(int iShowCmd);
            void GetIconLocation([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder pszIconPath, int cch, out int piIcon);
            void SetIconLocation([MarshalAs(UnmanagedType.LPWStr)] string pszIconPath, int iIcon);
            void SetRelativePath([MarshalAs(UnmanagedType.LPWStr)] string pszPathRel, int dwReserved);
            void Resolve(IntPtr hwnd, int fFlags);
            /// <summary>
            /// SetPath is the last slot declared; the interface stops at the methods CreateShortcut
            /// needs.
            /// </summary>
            void SetPath([MarshalAs(UnmanagedType.LPWStr)] string pszFile);
        }

        // Lớp COM ShellLink của Windows; tạo ra rồi ép sang IShellLinkW / IPersistFile.
        [ComImport, Guid("00021401-0000-0000-C000-000000000046")]
        private class ShellLinkCoClass
        {
        }
    }
}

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
        private const string UninstallKey =
            @"Software\Microsoft\Windows\CurrentVersion\Uninstall\TortaBex";
        internal const string ShortcutName = "TortaBex.lnk";

        internal sealed class Options
        {
            internal bool Shortcuts = true;
            internal bool Launch = true;
        }

        internal static bool Install(LauncherPaths paths, Options options, string[] appArgs)
        {
            var ui = new ProgressForm("Cài đặt TortaBex");
            string userError = null;
            var ex = ui.RunModal(form =>
            {
                var ct = form.Token;
                var dl = new Downloader(paths);
                form.SetStatus("Đang kết nối máy chủ TortaBex...");
                var m = dl.FetchManifest(15000, int.MaxValue);
                if (m == null)
                {
                    userError = "Không kết nối được máy chủ cập nhật TortaBex.\r\n" +
                                "Hãy kiểm tra mạng Internet rồi chạy lại.";
                    // userError ends the work without an exception; the message is shown after the
                    // window closes.
                    return;
                }

                // Thành phần hệ thống mà manifest yêu cầu và máy này còn thiếu.
                var missing = Prerequisites.Missing(m);
                if (missing.Count > 0)
                {
                    var total = missing.Sum(p => p.Blob.Size);
                    form.TrackBytes(() => dl.Done, total);
                    string perr;
                    bool netFxOk = Prerequisites.Install(paths, m, missing, dl, ct, form.SetStatus, out perr);
                    form.StopTracking();
                    if (!netFxOk)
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

                InstallLauncher(paths);
                var stg = new Stager(paths, dl);
                long doneBefore = dl.Done;
                // Counting from doneBefore leaves out the prerequisite bytes already downloaded.
                // Math.Max keeps the total above zero, so the bar switches from marquee to
                // percentage.
                form.TrackBytes(() => dl.Done - doneBefore, Math.Max(1, m.TotalSize));
                stg.Stage(m, 6, ct, form.SetStatus);
                form.StopTracking();
                form.SetStatus("Đang hoàn tất...");
                Stager.ApplyNewest(paths);
                Stager.Cleanup(paths);

                // Saved after the files are applied, so the stored manifest matches what is on
                // disk.
                SaveLatest(paths, m);
                if (options.Shortcuts) CreateShortcuts(paths);
                RegisterUninstall(paths, m);
            });
            // Cancellation is checked before the general error case so a cancel shows no message.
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

        private static void InstallLauncher(LauncherPaths paths)
        {
            Directory.CreateDirectory(paths.Root);
            paths.SaveIni();
            string self = Assembly.GetExecutingAssembly().Location;
            // Full paths are compared case-insensitively; when this is already the installed exe,
            // there is nothing to copy.
            if (!string.Equals(Path.GetFullPath(self), Path.GetFullPath(paths.LauncherExe),
                StringComparison.OrdinalIgnoreCase))
            {
                if (File.Exists(paths.LauncherExe))
                {
                    // Exe của launcher có thể đang chạy ngầm (file đã khóa, không xóa được) —
                    // nhưng Windows vẫn cho đổi tên, nên tạm đổi tên đi rồi chép bản mới lên.
                    const string oldSuffix = ".old";
                    string bak = paths.LauncherExe + oldSuffix;
                    try { if (File.Exists(bak)) File.Delete(bak); } catch { }
                    File.Move(paths.LauncherExe, bak);
                }
                File.Copy(self, paths.LauncherExe, true);
            }
        }

        internal static void SaveLatest(LauncherPaths paths, Manifest m)
        {
            try
            {
                // Only signed manifests are saved, because LoadLatest needs both files and rejects
                // them unless the signature verifies.
                if (m.SignatureBytes == null) return;
                File.WriteAllBytes(Path.Combine(paths.Root, "latest.xml"), m.RawBytes);
                File.WriteAllBytes(Path.Combine(paths.Root, "latest.sig.xml"), m.SignatureBytes);
            }
            catch (Exception e) { Log.Write("Khong luu latest.xml: " + e.Message); }
        }

        internal static Manifest LoadLatest(LauncherPaths paths)
        {
            try
            {
                string mf = Path.Combine(paths.Root, "latest.xml");
                string sg = Path.Combine(paths.Root, "latest.sig.xml");
                if (!File.Exists(mf) || !File.Exists(sg)) return null;
                byte[] raw = File.ReadAllBytes(mf), sig = File.ReadAllBytes(sg);
                // The signature is checked on the raw bytes before parsing. Any read, verify or
                // parse exception also yields null.
                if (!Manifest.VerifySignature(raw, sig)) return null;
                Manifest m = Manifest.Parse(raw);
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
                string marker = Path.Combine(paths.Root, ShortcutFixMarker);
                // The marker makes this a one-time run. It is written even if a shortcut fails,
                // because CreateShortcut logs and swallows its errors.
                if (File.Exists(marker)) return;
                foreach (string dir in new[] {
                    Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
                    Environment.GetFolderPath(Environment.SpecialFolder.Programs) })
                {
                    string p = Path.Combine(dir, ShortcutName);
                    // Only shortcuts that already exist are rewritten; no new ones are added.
                    if (File.Exists(p)) CreateShortcut(p, paths);
                }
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
                    if (key == null) return;
                    key.SetValue("DisplayName", "TortaBex");
                    key.SetValue("DisplayVersion", m.Version);
                    key.SetValue("Publisher", "TORTABEX");
                    key.SetValue("DisplayIcon", paths.LauncherExe + ",0");
                    key.SetValue("InstallLocation", paths.Root);
                    key.SetValue("UninstallString", "\"" + paths.LauncherExe + "\" --uninstall");
                    key.SetValue("NoModify", 1, RegistryValueKind.DWord);
                    key.SetValue("NoRepair", 1, RegistryValueKind.DWord);
                    // EstimatedSize is in kilobytes and clamped to int range; a TotalSize of
                    // 52,428,800 bytes stores 51,200.
                    key.SetValue("EstimatedSize", (int)Math.Min(int.MaxValue, m.TotalSize / 1024),
                        RegistryValueKind.DWord);
                }
            }
            catch (Exception ex) { Log.Write("Khong ghi muc go cai dat: " + ex.Message); }
        }

        internal static void UpdateDisplayVersion(string version)
        {
            try
            {
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(UninstallKey, true))
                    if (key != null) key.SetValue("DisplayVersion", version);
            }
            catch { }
        }

        internal static int Uninstall(LauncherPaths paths)
        {
            var r = MessageBox.Show(
                "Gỡ TortaBex khỏi máy này?\r\n\r\nDữ liệu bán hàng offline và cài đặt của cửa hàng được giữ lại.",
                "TortaBex", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
            // Returns 1 when the user declines or cancels, and 0 after uninstalling.
            if (r != DialogResult.Yes) return 1;

            // Loops until the app is closed or the user presses Cancel, since files in use could
            // not be deleted.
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
                try { string p = Path.Combine(dir, ShortcutName); if (File.Exists(p)) File.Delete(p); }
                catch { }
            }
            try { Registry.CurrentUser.DeleteSubKeyTree(UninstallKey, false); } catch { }

            // Xóa thư mục bằng cmd sau vài giây, khi launcher đã thoát.
            string root = paths.Root.TrimEnd('\\');
            // The recursive delete runs only for a path longer than 10 characters that holds
            // TortaBex.ini, so a drive root or a folder that is not an install is not removed.
            if (root.Length > 10 && File.Exists(Path.Combine(root, "TortaBex.ini")))
            {
                // ping -n 3 waits about two seconds so this launcher can exit and release its exe.
                // The working directory is Temp so cmd does not sit inside the folder it deletes.
                var psi = new ProcessStartInfo("cmd.exe",
                    "/c ping -n 3 127.0.0.1 >nul & rmdir /s /q \"" + root + "\"")
                { CreateNoWindow = true, UseShellExecute = false, WorkingDirectory = Path.GetTempPath() };
                Process.Start(psi);
            }
            MessageBox.Show("Đã gỡ TortaBex.", "TortaBex", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return 0;
        }

        // ---------------- Shell API tạo shortcut ----------------

        [ComImport, Guid("000214F9-0000-0000-C000-000000000046"),
         InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface IShellLinkW
        {
            /// <summary>
            /// These methods must stay in exactly this order, unused ones included, because COM
            /// calls them by vtable slot.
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
            void SetPath([MarshalAs(UnmanagedType.LPWStr)] string pszFile);
        }
    }

    // Cài / kiểm tra các thành phần hệ thống TortaBex cần:
    // .NET Framework 4.8, Visual C++ 2015-2022 x64/x86, SQL LocalDB.
    internal static class Prerequisites
    {
        internal static bool IsInstalled(string id)
        {
            try
            {
                // Unknown ids count as installed, and so does any registry error caught below, so
                // they are never reported missing or run.
                switch (id)
                {
                    case "netfx48":
                    {
                        // "Release" từ 528040 (NET 4.8) trở lên.
                        using (var k = Open(RegistryView.Registry64,
                            @"SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full"))
                        {
                            object rel = (k != null) ? k.GetValue("Release") : null;
                            // Release must be a DWORD; 528040 is the lowest value for .NET 4.8.
                            return rel is int && (int)rel >= 528040;
                        }
                    }
                    case "vcx64": return VcInstalled(RegistryView.Registry64, "x64");
                    case "vcx86": return VcInstalled(RegistryView.Registry32, "x86");
                    case "localdb":
                        using (var k = Open(RegistryView.Registry64,
                            @"SOFTWARE\Microsoft\Microsoft SQL Server Local DB\Installed Versions"))
                            return k != null && k.GetSubKeyNames().Length > 0;
                    default: return true;
                }
            }
            catch (Exception ex) { Log.Write("Kiem tra " + id + " loi: " + ex.Message); return true; }
        }

        private static bool VcInstalled(RegistryView view, string arch)
        {
            using (var k = Open(view, @"SOFTWARE\Microsoft\VisualStudio\14.0\VC\Runtimes\" + arch))
            {
                object v = (k != null) ? k.GetValue("Installed") : null;
                return v is int && (int)v == 1;
            }
        }

        private static RegistryKey Open(RegistryView view, string path)
        {
            // A 32-bit Windows has no 64-bit view, so the 32-bit one is used instead.
            if (view == RegistryView.Registry64 && !Environment.Is64BitOperatingSystem)
                view = RegistryView.Registry32;
            using (var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view))
                return hklm.OpenSubKey(path);
        }

        // Trả danh sách prereq server cần theo manifest mà máy này thiếu.
        internal static List<Prerequisite> Missing(Manifest m)
        {
            return m.Prerequisites.Where(p => !IsInstalled(p.Id)).ToList();
        }

        // Tải các file prereq thiếu rồi cài (1 lần hỏi quyền Administrator).
        internal static bool Install(LauncherPaths paths, Manifest m, List<Prerequisite> missing,
            Downloader dl, CancellationToken ct, Action<string> status, out string error)
        {
            error = null;
            if (missing.Count == 0) return true;
            string dir = Path.Combine(Path.GetTempPath(), "TortaBex-prereq-" + Guid.NewGuid().ToString("N").Substring(0, 8));
            Directory.CreateDirectory(dir);
            try
            {
                status("Đang tải thành phần hệ thống: " + string.Join(", ", missing.Select(p => p.Name)) + "...");
                var items = missing.Select(p => new KeyValuePair<ManifestFile, string>(p.Blob, Path.Combine(dir, p.File))).ToList();
                dl.DownloadMany(items, 3, ct);
                File.WriteAllBytes(Path.Combine(dir, "TortaBex.manifest.xml"), m.RawBytes);
                File.WriteAllBytes(Path.Combine(dir, "TortaBex.manifest.sig.xml"), m.SignatureBytes);
                // Tells the elevated process which components this run found missing.
                File.WriteAllText(Path.Combine(dir, "ids.txt"), string.Join(",", missing.Select(p => p.Id)));

                status("Đang cài thành phần hệ thống (Windows sẽ hỏi quyền quản trị)...");
                // runas needs UseShellExecute true. The same exe is relaunched with
                // --install-prereqs.
                var psi = new ProcessStartInfo(typeof(Prerequisites).Assembly.Location,
                    "--install-prereqs \"" + dir + "\"")
                { UseShellExecute = true, Verb = "runas", WindowStyle = ProcessWindowStyle.Hidden };
                Process p;
                // Error 1223 means the user declined the elevation prompt, and it is reported as a
                // normal failure. Any other start error propagates out of the work and is shown as
                // an install error.
                try { p = Process.Start(psi); }
                catch (System.ComponentModel.Win32Exception cex) when (cex.NativeErrorCode == 1223)
                {
                    error = "Bạn đã không cho phép cài thành phần hệ thống.";
                    return false;
                }
                // Blocks the worker thread until the elevated copy exits. Its exit code follows
                // the scheme returned by RunElevated.
                p.WaitForExit();
                int code = p.ExitCode;
                p.Dispose();
                Log.Write("Cai prereq xong, ma thoat " + code);
                if (code != 0) error = "Cài thành phần hệ thống chưa xong (mã " + code +
                    "). Xem nhật ký: " + Path.Combine(paths.LogDir, "launcher.log");
                // Any failed component returns false here, not only .NET; the caller decides
                // whether the failure is fatal.
                return code == 0;
            }
            finally
            {
                try { Directory.Delete(dir, true); } catch { }
            }
        }

        // Chạy ở lệnh --install-prereqs (đã Administrator). Trả lỗi nếu cài thất bại.
        internal static int RunElevated(string dir)
        {
            try
            {
                byte[] raw = File.ReadAllBytes(Path.Combine(dir, "TortaBex.manifest.xml"));
                byte[] sig = File.ReadAllBytes(Path.Combine(dir, "TortaBex.manifest.sig.xml"));
                // The elevated side verifies the manifest signature again instead of relying on
                // the check made before elevation; a mismatch exits with code 3 and nothing is
                // installed.
                if (!Manifest.VerifySignature(raw, sig))
                { Log.Write("Prereq: manifest khong dung chu ky, khong cai."); return 3; }
                var m = Manifest.Parse(raw);
                var ids = new HashSet<string>(File.ReadAllText(Path.Combine(dir, "ids.txt"))
                    .Split(','), StringComparer.OrdinalIgnoreCase);
                // Bản sao thực thi đặt ở %SystemRoot%\Temp thay vì thư mục Temp của người dùng.
                string safeDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows),
                    "Temp", "TortaBex-" + Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(safeDir);
                int rc = 0;
                try
                {
                // Components are installed in this fixed order, whatever order ids.txt lists them
                // in. Ids not in this list are never run.
                foreach (string id in new[] { "netfx48", "vcx64", "vcx86", "localdb" })
                {
                    var p = m.Prerequisites.FirstOrDefault(x => x.Id == id);
                    // A component is skipped when the manifest lacks it, the caller did not ask
                    // for it, or it has become installed since the caller checked.
                    if (p == null || !ids.Contains(id) || IsInstalled(id)) continue;
                    string local = Path.Combine(safeDir, p.File);
                    File.Copy(Path.Combine(dir, p.File), local, true);
                    // The hash is taken from the copy under the Windows directory, so the bytes
                    // checked and then run are the same file, not the one the non-elevated process
                    // left in the user's temp folder.
                    if (Manifest.Sha256File(local) != p.Blob.Hash)
                    { Log.Write("Prereq " + id + ": sai hash, khong chay."); rc++; continue; }
                    if (!SignedByMicrosoft(local))
                    { Log.Write("Prereq " + id + ": khong co chu ky Microsoft, khong chay."); rc++; continue; }
                    int code = Run(local, p.Args);
                    Log.Write("Prereq " + id + " ma thoat " + code);
                    // 0 / 3010 / 1641 / 5100: thành công; 1638: đã có phiên bản mới hơn. Mã khác coi là lỗi.
                    if (code != 0 && code != 3010 && code != 1641 && code != 1638 && code != 5100) rc++;
                }
                }
                finally { try { Directory.Delete(safeDir, true); } catch { } }
                // Exit codes: 0 when everything succeeded, 2 on an unexpected exception, 3 on a
                // bad manifest signature, otherwise 10 plus the failure count. Two failed
                // components give 12.
                return (rc == 0) ? 0 : 10 + rc;
            }
            catch (Exception ex) { Log.Write("Cai prereq loi: " + ex); return 2; }
        }

        private static int Run(string file, string args)
        {
            ProcessStartInfo psi;
            // MSI packages go through msiexec /i with Args appended as given. Other files run
            // directly.
            if (file.EndsWith(".msi", StringComparison.OrdinalIgnoreCase))
                psi = new ProcessStartInfo("msiexec.exe", "/i \"" + file + "\" " + args);
            else
                psi = new ProcessStartInfo(file, args ?? "");
            psi.UseShellExecute = false;
            psi.CreateNoWindow = true;
            using (var p = Process.Start(psi)) { p.WaitForExit(); return p.ExitCode; }
        }

        // Xác minh chữ ký số của Microsoft (chuỗi chứng thư hợp lệ). Không cần chứng thư
        // còn hiệu lực tại thời điểm cài (gói hết hạn cũng cài được).
        private static bool SignedByMicrosoft(string file)
        {
            try
            {
                var cert = new X509Certificate2(X509Certificate.CreateFromSignedFile(file));
                // The subject check is a substring match on the organization. The chain must then
                // build to a trusted root.
                if (cert.Subject.IndexOf("O=Microsoft Corporation", StringComparison.OrdinalIgnoreCase) < 0)
                    return false;
                // Revocation is not checked and expired certificates are accepted, so installers
                // signed with an old certificate still run.
                var chain = new X509Chain { ChainPolicy = {
                    RevocationMode = X509RevocationMode.NoCheck,
                    VerificationFlags = X509VerificationFlags.IgnoreNotTimeValid } };
                return chain.Build(cert);
            }
            catch (Exception) { return false; }
        }
    }

    // Cửa sổ tiến trình chung cho cài đặt / cập nhật: thanh %, dung lượng, tốc độ, nút Hủy.
    internal sealed class ProgressForm : Form
    {
        private static readonly Color Navy = Color.FromArgb(31, 58, 95);
        private static readonly Color TextDark = Color.FromArgb(33, 37, 41);
        private readonly Label status, detail;
        private readonly ProgressBar bar;
        private readonly Button cancel;
        private readonly System.Windows.Forms.Timer ticker;
        private readonly CancellationTokenSource cts = new CancellationTokenSource();
        private Func<long> doneBytes;
        private long totalBytes, startedBytes;
        private DateTime startedAt;
        private bool finished;

        internal CancellationToken Token { get { return cts.Token; } }

        internal ProgressForm(string title)
        {
            Text = title;
            Font = new Font("Segoe UI", 10f);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false; MinimizeBox = true;
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(520, 210);
            BackColor = Color.White;
            try { Icon = Icon.ExtractAssociatedIcon(typeof(ProgressForm).Assembly.Location); }
            catch { }
            var brand = new Label { Text = "TortaBex", Font = new Font("Segoe UI Semibold", 18f),
                ForeColor = Navy, AutoSize = true, Location = new Point(24, 18) };
            status = new Label { Text = "Đang chuẩn bị...", ForeColor = TextDark,
                AutoSize = false, Location = new Point(26, 68), Size = new Size(470, 44) };
            bar = new ProgressBar { Location = new Point(26, 116), Size = new Size(468, 20),
                Style = ProgressBarStyle.Marquee, MarqueeAnimationSpeed = 30 };
            detail = new Label { Text = "", ForeColor = TextDark,
                AutoSize = false, Location = new Point(26, 142), Size = new Size(330, 24) };
            cancel = new Button { Text = "Hủy", Location = new Point(404, 164), Size = new Size(90, 32),
                FlatStyle = FlatStyle.System };
            cancel.Click += (s, e) => { cancel.Enabled = false; status.Text = "Đang dừng..."; cts.Cancel(); };
            Controls.AddRange(new Control[] { brand, status, bar, detail, cancel });
            ticker = new System.Windows.Forms.Timer { Interval = 400 };
            ticker.Tick += (s, e) => Tick();
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // The window's close button only requests cancellation. The form actually closes once
            // the worker ends and sets finished.
            if (e.CloseReason == CloseReason.UserClosing && !finished)
            { e.Cancel = true; cancel.PerformClick(); }
            base.OnFormClosing(e);
        }

        internal void SetStatus(string text) { Ui(() => status.Text = text); }

        internal void TrackBytes(Func<long> done, long total)
        {
            Ui(() =>
            {
                doneBytes = done; totalBytes = total;
                // startedBytes makes the bar start at zero even if the counter already holds
                // bytes.
                startedAt = DateTime.UtcNow; startedBytes = done();
                if (total > 0)
                {
                    bar.Style = ProgressBarStyle.Continuous;
                    bar.Maximum = 1000; bar.Value = 0;
                    ticker.Start();
                }
            });
        }

        internal void StopTracking()
        {
            Ui(() => { ticker.Stop(); doneBytes = null; detail.Text = ""; bar.Style = ProgressBarStyle.Marquee; });
        }

        private void Tick()
        {
            if (doneBytes == null || totalBytes <= 0) return;
            // Clamped to 0..total so bar.Value never leaves 0..Maximum.
            long done = Math.Min(doneBytes() - startedBytes, totalBytes);
            if (done < 0) done = 0;
            // A 0..1000 scale gives tenths of a percent; 300 MB of 1200 MB sets 250.
            bar.Value = (int)(1000 * done / totalBytes);
            double secs = (DateTime.UtcNow - startedAt).TotalSeconds;
            // Speed is shown only after one second, since shorter intervals would give meaningless
            // rates.
            string speed = (secs > 1) ? "  •  " + Stager.Mb((long)(done / secs)) + "/giây" : "";
            detail.Text = Stager.Mb(done) + " / " + Stager.Mb(totalBytes) + speed;
        }

        // Chạy work() ở luồng nền, hiện cửa sổ khi chạy. Trả về ngoại lệ (nếu có).
        internal Exception RunModal(Action<ProgressForm> work)
        {
            Exception error = null;
            // The worker starts on Shown so the window handle exists before it posts through Ui.
            Shown += (s, e) =>
            {
                var th = new Thread(() =>
                {
                    try { work(this); } catch (Exception ex) { error = ex; }
                    // Close() from code still reports CloseReason.UserClosing, so finished must be
                    // set first. Otherwise OnFormClosing would turn this close into a cancel and
                    // the form would stay open.
                    Ui(() => { finished = true; ticker.Stop(); Close(); });
                })
                { IsBackground = true, Name = "TortaBex setup" };
                // STA because the work creates the COM shell link object on this thread when it
                // makes shortcuts.
                th.SetApartmentState(ApartmentState.STA);
                th.Start();
            };
            // Blocks until the form closes; error is read only after the worker has finished.
            Application.Run(this);
            return error;
        }

        private void Ui(Action a)
        {
            // Calls after the form is disposed, or that throw InvalidOperationException while it
            // shuts down, are dropped.
            if (IsDisposed) return;
            try
            {
                // BeginInvoke queues the action and returns, so the worker never waits on the UI
                // thread.
                if (InvokeRequired) BeginInvoke(a);
                else a();
            }
            catch (InvalidOperationException) { }
        }
    }
}

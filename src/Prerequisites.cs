/*
 * Works out which system components listed in the manifest are absent by reading HKLM registry
 * values. It then downloads the missing installers, writes the manifest and its signature beside
 * them, and restarts its own executable elevated with "--install-prereqs" and the folder path. In
 * that elevated process, RunElevated checks the manifest signature again and copies each requested
 * installer to a fresh folder under the Windows Temp directory. There it checks the file's hash
 * and signer before running it. The two processes share state only through the prereq folder, so
 * Install must finish writing every file before it starts the child.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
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
    // Cài đặt thành phần hệ thống (lần đầu trên máy mới). Mọi phần tử tải về đều so sánh mã băm
    // với manifest đã ký và phải có chữ ký Microsoft; sai thì KHÔNG chạy.
    internal static class Prerequisites
    {
        // Kiểm tra trong registry xem thành phần đã được cài chưa.
        internal static bool IsInstalled(string id)
        {
            // Any registry failure is caught below and reported as installed, so a failing check
            // never triggers a download.
            try
            {
                switch (id)
                {
                    case "netfx48":
                    {
                        using (RegistryKey k = Open(RegistryView.Registry64,
                            @"SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full"))
                        {
                            object v = k == null ? null : k.GetValue("Release");
                            // A missing key or a Release value that is not a DWORD counts as not
                            // installed, and a lower value means an older 4.x is present.
                            return v is int && (int)v >= 528040; // 4.8
                        }
                    }
                    case "vcx64":
                        return VcInstalled(RegistryView.Registry64, "x64");
                    case "vcx86":
                        return VcInstalled(RegistryView.Registry32, "x86");
                    case "localdb":
                    {
                        using (RegistryKey k = Open(RegistryView.Registry64,
                            @"SOFTWARE\Microsoft\Microsoft SQL Server Local DB\Installed Versions"))
                        {
                            // LocalDB counts as installed when any version subkey exists,
                            // whichever version it is.
                            return k != null && k.GetSubKeyNames().Length > 0;
                        }
                    }
                    default:
                        // Unknown ids report installed, so Missing never lists a prerequisite this
                        // class has no check for.
                        return true;
                }
            }
            catch (Exception ex)
            {
                Log.Write("Kiem tra " + id + " loi: " + ex.Message);
                return true; // không chắc thì đừng tải lại
            }
        }

        /// <summary>
        /// True only when the Installed DWORD under the VC 14.0 runtime key for this architecture
        /// is exactly 1; x86 is read through the 32-bit view.
        /// </summary>
        private static bool VcInstalled(RegistryView view, string arch)
        {
            using (RegistryKey k = Open(view, @"SOFTWARE\Microsoft\VisualStudio\14.0\VC\Runtimes\" + arch))
            {
                object v = k == null ? null : k.GetValue("Installed");
                return v is int && (int)v == 1;
            }
        }

        // Không ném ngoại lệ khi hệ điều hành là 32-bit.
        private static RegistryKey Open(RegistryView view, string path)
        {
            // On a 32-bit OS only the 32-bit view exists, so requests for the 64-bit view are sent
            // there instead.
            if (view == RegistryView.Registry64 && !Environment.Is64BitOperatingSystem)
                view = RegistryView.Registry32;
            // Only the base key is disposed here; the subkey returned, or null when the path is
            // absent, belongs to the caller, which wraps it in using.
            using (RegistryKey basek = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view))
                return basek.OpenSubKey(path);
        }

        internal static List<Prerequisite> Missing(Manifest m)
        {
            // Calls IsInstalled once per prerequisite and keeps the manifest's order.
            return m.Prerequisites.Where(p => !IsInstalled(p.Id)).ToList();
        }

        // Tải vào thư mục con, chép manifest đã ký sang, rồi chạy lại chính nó với quyền quản trị
        // để cài các thành phần còn thiếu.
        internal static bool Install(LauncherPaths paths, Manifest m, List<Prerequisite> missing,
            Downloader dl, CancellationToken ct, Action<string> status, out string error)
        {
            error = null;
            // With nothing missing, no folder is created and no elevation prompt appears.
            if (missing.Count == 0) return true;

            string dir = Path.Combine(paths.DownloadDir, "prereq");
            Directory.CreateDirectory(dir);
            bool ok = false;
            try
            {
                status("Đang tải thành phần hệ thống: "
                    + string.Join(", ", missing.Select(p => p.Name).ToArray()) + "...");
                List<KeyValuePair<ManifestFile, string>> list = missing
                    .Select(p => new KeyValuePair<ManifestFile, string>(p.Blob, Path.Combine(dir, p.File)))
                    .ToList();
                try
                {
                    dl.DownloadMany(list, 2, ct);
                }
                catch (OperationCanceledException) { throw; }
                catch (Exception ex) { Log.Write("Tai prereq loi: " + ex.Message); error = ex.Message; return false; }

                // The raw manifest bytes are written unchanged, so RunElevated verifies exactly
                // the bytes the signature covers.
                File.WriteAllBytes(Path.Combine(dir, LauncherPaths.ManifestName), m.RawBytes);
                File.WriteAllBytes(Path.Combine(dir, LauncherPaths.SignatureName), m.SignatureBytes);
                // ids.txt limits the elevated run to the ids found missing here, joined by commas.
                File.WriteAllText(Path.Combine(dir, "ids.txt"),
                    string.Join(",", missing.Select(p => p.Id).ToArray()));

                status("Đang cài thành phần hệ thống (Windows sẽ hỏi quyền quản trị)...");
                ProcessStartInfo psi = new ProcessStartInfo(
                    Assembly.GetExecutingAssembly().Location,
                    "--install-prereqs \"" + dir + "\"");
                // The runas verb needs UseShellExecute set to true, and it makes Windows show the
                // UAC prompt.
                psi.UseShellExecute = true; psi.Verb = "runas";
                psi.WindowStyle = ProcessWindowStyle.Hidden;
                Process proc;
                try { proc = Process.Start(psi); }
                catch (System.ComponentModel.Win32Exception e) when (e.NativeErrorCode == 1223)
                {
                    error = "Bạn đã không cho phép cài thành phần hệ thống."; return false;
                }
                proc.WaitForExit();
                int code = proc.ExitCode;
                proc.Dispose();
                Log.Write("Cai prereq xong, ma thoat " + code);
                if (code != 0)
                    error = "Cài thành phần hệ thống chưa xong (mã " + code + "). Xem nhật ký: "
                        + Path.Combine(paths.LogDir, "launcher.log");
                // ok is set only here, so the finally block deletes the folder only after the
                // child exits with 0.
                ok = code == 0;
                return ok;
            }
            finally
            {
                // Chỉ xoá khi cài xong; lỗi thì giữ lại file đã tải.
                if (ok) { try { Directory.Delete(dir, true); } catch (Exception) { } }
            }
        }

        // Chạy trong tiến trình đã được nâng quyền.
        internal static int RunElevated(string dir)
        {
            try
            {
                byte[] manifestBytes = File.ReadAllBytes(Path.Combine(dir, LauncherPaths.ManifestName));
                byte[] sigBytes = File.ReadAllBytes(Path.Combine(dir, LauncherPaths.SignatureName));
                // The signature is checked before parsing, against the files as they are now, so a
                // manifest changed after Install wrote it is rejected with code 3.
                if (!Manifest.VerifySignature(manifestBytes, sigBytes))
                {
                    Log.Write("Prereq: manifest khong dung chu ky, khong cai.");
                    return 3;
                }
                Manifest m = Manifest.Parse(manifestBytes);
                // The comparison ignores case; an empty ids.txt yields one empty id, which matches
                // nothing in the order list.
                HashSet<string> ids = new HashSet<string>(
                    File.ReadAllText(Path.Combine(dir, "ids.txt")).Split(new[] { ',' }),
                    StringComparer.OrdinalIgnoreCase);

                // Chép sang thư mục tạm trong %Windows%\Temp rồi mới kiểm tra và chạy.
                string work = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows),
                    "Temp", "TortaBex-" + Guid.NewGuid().ToString("N"));
                // A GUID name gives a fresh folder each run, and hashing and running the same copy
                // means the file that was checked is the file that runs.
                Directory.CreateDirectory(work);
                int failed = 0;
                try
                {
                    // The fixed order puts .NET first, then both VC runtimes, then LocalDB; ids
                    // outside this list never run, even when ids.txt names them.
                    string[] order = { "netfx48", "vcx64", "vcx86", "localdb" };
                    foreach (string id in order)
                    {
                        Prerequisite p = m.Prerequisites.FirstOrDefault(x => x.Id == id);
                        // Skips components missing from the manifest, not requested, or installed
                        // since Install checked.
                        if (p == null || !ids.Contains(id) || IsInstalled(id)) continue;
                        string dst = Path.Combine(work, p.File);
                        File.Copy(Path.Combine(dir, p.File), dst, true);
                        if (!p.Blob.Accepts(Manifest.Sha256File(dst)))
                        {
                            Log.Write("Prereq " + id + ": sai hash, khong chay.");
                            failed++;
                            continue;
                        }
                        if (!SignedByMicrosoft(dst))
                        {
                            Log.Write("Prereq " + id + ": khong co chu ky Microsoft, khong chay.");
                            failed++;
                            continue;
                        }
                        int code = Run(dst, p.Args);
                        Log.Write("Prereq " + id + " ma thoat " + code);
                        bool good = code == 0 || code == 3010; // 3010 = thành công, cần khởi động lại
                        // Codes other than success and the three listed each add one failure.
                        if (!good && code != 1641 && code != 1638 && code != 5100) failed++; // khởi động lại / đã mới hơn
                    }
                }
                finally
                {
                    try { Directory.Delete(work, true); } catch (Exception) { }
                }
                // For example, two failed components return 12, while all succeeding or skipped
                // returns 0; 10 plus the count keeps these apart from 2 (exception) and 3 (bad
                // signature).
                return failed == 0 ? 0 : 10 + failed;
            }
            catch (Exception ex) { Log.Write("Cai prereq loi: " + ex); return 2; }
        }

        private static int Run(string file, string args)
        {
            ProcessStartInfo psi;
            // MSI packages run through msiexec /i with the manifest args appended; other files run
            // directly with their args, or none.
            if (file.EndsWith(".msi", StringComparison.OrdinalIgnoreCase))
                psi = new ProcessStartInfo("msiexec.exe", "/i \"" + file + "\" " + args);
            else
                psi = new ProcessStartInfo(file, args ?? "");
            // The installer starts straight from this already elevated process, with no shell and
            // no window.
            psi.UseShellExecute = false; psi.CreateNoWindow = true;
            using (Process p = Process.Start(psi))
            {
                p.WaitForExit();
                return p.ExitCode;
            }
        }

        private static bool SignedByMicrosoft(string file)
        {
            try
            {
                // Reads the Authenticode signer certificate; an unsigned file throws, and the
                // catch turns that into false.
                X509Certificate2 cert = new X509Certificate2(X509Certificate.CreateFromSignedFile(file));
                // The subject must contain this organization text, matched as a case-insensitive
                // substring.
                if (cert.Subject.IndexOf("O=Microsoft Corporation", StringComparison.OrdinalIgnoreCase) < 0)
                    return false;
                X509Chain chain = new X509Chain();
                // The chain is built without revocation checks and ignores expiry, so an expired
                // signing certificate still passes if the chain reaches a trusted root.
                chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
                chain.ChainPolicy.VerificationFlags = X509VerificationFlags.IgnoreNotTimeValid;
                return chain.Build(cert);
            }
            catch (Exception) { return false; }
        }
    }
}

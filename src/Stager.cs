/*
 * Builds a complete, ready-to-run directory for a manifest's version, switches the current
 * version, and removes old ones. Stage fills a sibling ".staging" directory in order: it reuses
 * installed files found by hash, keeps shop-edited files from the current version, downloads the
 * rest through the downloader, copies files the program created, writes the local manifest, and
 * then moves the directory into place. A version directory counts as finished only when it holds
 * the local manifest file, and Stage returns early on that. ApplyNewest and Cleanup work on the
 * same LauncherPaths layout and skip any directory that a listed process is found running from.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;

namespace ZenvaLix
{
    sealed class Stager
    {
        readonly LauncherPaths paths;
        readonly Downloader downloader;

        /// <summary>
        /// Returns false instead of throwing when the link can't be made, for example across
        /// volumes. LinkOrCopy then falls back to a copy.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        static extern bool CreateHardLink(string lpFileName, string lpExistingFileName, IntPtr lpSecurityAttributes);

        public Stager(LauncherPaths paths, Downloader downloader)
        {
            this.paths = paths;
            this.downloader = downloader;
        }

        /// <summary>
        /// Total manifest size of the files queued in the last Stage call. It keeps its old value
        /// when Stage returns early because the version is already installed.
        /// </summary>
        public long DownloadBytes { get; private set; }

        // Tao thu muc phien ban. Khong bao gio sua phien ban dang chay: rename la nguyen tu.
        public void Stage(Manifest m, int workers, CancellationToken ct, Action<string> status)
        {
            string finalDir = paths.VersionDir(m.Version);
            if (File.Exists(Path.Combine(finalDir, LauncherPaths.LocalManifestName))) return; // da cai xong

            // A staging directory left by an interrupted run is reused. AlreadyThere then skips
            // the files that already match, so only the missing ones are redone.
            string staging = finalDir + ".staging";
            Directory.CreateDirectory(staging);

            var current = paths.CurrentVersion;
            string curDir = current == null ? null : paths.VersionDir(current);
            var curManifest = curDir == null ? null : Manifest.TryLoadLocal(curDir);
            var curIndex = Manifest.Index(curManifest);

            // Nguon tai su dung: moi file (theo hash) da cai - gom ca cac phien ban cu.
            var sources = new Dictionary<string, string>(StringComparer.Ordinal); // hash -> path on disk
            // AddSources keeps the first path seen for a hash, so the current version's files win
            // over the same hash in older versions.
            AddSources(sources, curDir, curManifest);
            foreach (var v in paths.InstalledVersions())
                if (v != current) AddSources(sources, paths.VersionDir(v), Manifest.TryLoadLocal(paths.VersionDir(v)));

            status("Đang chuẩn bị phiên bản " + m.Version + "...");
            var jobs = new List<KeyValuePair<ManifestFile, string>>();
            var deferred = new List<ManifestFile>(); // trung hash trong cung phien ban
            var wantedHashes = new Dictionary<string, string>(StringComparer.Ordinal); // hash -> dest
            int reused = 0, custom = 0;

            foreach (var f in m.Files)
            {
                ct.ThrowIfCancellationRequested();
                string dest = Path.Combine(staging, f.Path);
                if (AlreadyThere(dest, f)) continue;

                // Cau hinh/du lieu cua cua hang: neu cua hang da sua tren phien ban hien tai thi giu ban sua
                ManifestFile oldF;
                curIndex.TryGetValue(f.Path, out oldF);
                string curFile = curDir == null ? null : Path.Combine(curDir, f.Path);
                // An editable file is kept if the current copy's hash differs from the current
                // manifest's entry, or if it has no entry. For example, a changed settings file
                // survives the update instead of being replaced.
                if (curDir != null && IsShopEditable(f.Path) && File.Exists(curFile) &&
                    (oldF == null || Manifest.Sha256File(curFile) != oldF.Hash))
                {
                    CopyFile(curFile, dest); custom++;
                    continue;
                }

                string src;
                // Size must match. Editable files are also rehashed because they may have changed
                // in place, while DLL, EXE and WINMD files pass on size alone.
                if (sources.TryGetValue(f.Hash, out src) && File.Exists(src) &&
                    new FileInfo(src).Length == f.Size && (!IsShopEditable(src) || Manifest.Sha256File(src) == f.Hash))
                {
                    LinkOrCopy(src, dest, f.Path);
                    reused++;
                    continue;
                }

                // A second file with the same hash in this manifest is not downloaded twice. It is
                // deferred and filled from the first file's destination after the downloads
                // finish.
                if (wantedHashes.ContainsKey(f.Hash)) { deferred.Add(f); continue; }
                wantedHashes[f.Hash] = dest;
                jobs.Add(new KeyValuePair<ManifestFile, string>(f, dest));
            }

            DownloadBytes = jobs.Sum(d => d.Key.Size);
            Log.Write(string.Format("Stage {0}: {1} file, dung lai {2}, giu ban sua cua cua hang {3}, tai {4} file ({5:N0} byte).",
                m.Version, m.Files.Count, reused, custom, jobs.Count, DownloadBytes));
            if (jobs.Count > 0) status("Đang tải " + jobs.Count + " tệp (" + Mb(DownloadBytes) + ")...");

            downloader.DownloadMany(jobs, workers, ct);

            // This runs after DownloadMany, so wantedHashes points at a file that has just been
            // written to staging.
            foreach (var f in deferred)
            {
                string src = wantedHashes[f.Hash];
                LinkOrCopy(src, Path.Combine(staging, f.Path), f.Path);
            }

            // File do chuong trinh tao ra, khong co trong manifest: chep sang.
            CarryOverRuntimeFiles(curDir, curManifest, m, staging);

            // The manifest is written only after all content, so the check at the top of Stage
            // never sees a half-built version as installed.
            File.WriteAllBytes(Path.Combine(staging, LauncherPaths.LocalManifestName), m.RawBytes);

            // Rename nguyen tu.
            if (Directory.Exists(finalDir)) Directory.Delete(finalDir, true);
            Directory.Move(staging, finalDir);
            Log.Write("Stage " + m.Version + " xong.");
        }

        static void AddSources(Dictionary<string, string> sources, string dir, Manifest m)
        {
            if (dir == null || m == null) return;
            foreach (var f in m.Files)
            {
                if (sources.ContainsKey(f.Hash)) continue;
                string p = Path.Combine(dir, f.Path);
                if (File.Exists(p)) sources[f.Hash] = p;
            }
        }

        // File da co va dung (kich thuoc + SHA) thi bo qua.
        static bool AlreadyThere(string dest, ManifestFile f)
        {
            try
            {
                var fi = new FileInfo(dest);
                // The size is checked before hashing so that a mismatched file costs no SHA-256
                // pass.
                if (!fi.Exists || fi.Length != f.Size) return false;
                return Manifest.Sha256File(dest) == f.Hash;
            }
            catch (IOException) { return false; }
        }

        // Chi hard link file khong bi sua (DLL/EXE): hard link dung chung noi dung,
        // sua mot ban se lam hong ca ban kia.
        static bool IsImmutable(string path)
        {
            string ext = Path.GetExtension(path).ToLowerInvariant();
            return ext == ".dll" || ext == ".exe" || ext == ".winmd";
        }

        // File cua hang co the sua (khong phai DLL/EXE hay config cua chuong trinh)
        internal static bool IsShopEditable(string path)
        {
            string ext = Path.GetExtension(path).ToLowerInvariant();
            // For example, "app.exe.config" and "lib.dll" return false, while "prices.json"
            // returns true.
            if (ext == ".dll" || ext == ".exe" || ext == ".winmd") return false;
            string name = Path.GetFileName(path).ToLowerInvariant();
            if (name.EndsWith(".exe.config") || name.EndsWith(".dll.config")) return false;
            return true;
        }

        static void CarryOverRuntimeFiles(string curDir, Manifest cur, Manifest next, string staging)
        {
            if (curDir == null || !Directory.Exists(curDir)) return;
            // Paths named in either manifest are excluded, compared case-insensitively. Only files
            // outside both manifests are carried over.
            var known = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (cur != null) foreach (var f in cur.Files) known.Add(f.Path);
            foreach (var f in next.Files) known.Add(f.Path);

            int copied = 0;
            foreach (string file in Directory.EnumerateFiles(curDir, "*", SearchOption.AllDirectories))
            {
                // For example, curDir "C:\app\1.2" and file "C:\app\1.2\data\x.db" give rel
                // "data\x.db".
                string rel = file.Substring(curDir.Length).Replace('/', '\\').TrimStart('\\');
                if (known.Contains(rel) || rel.Equals(LauncherPaths.LocalManifestName, StringComparison.OrdinalIgnoreCase)) continue;
                string dest = Path.Combine(staging, rel);
                // Files already staged from the manifest or from reuse are never overwritten by
                // the old copy.
                if (File.Exists(dest)) continue;
                // A failure is logged and skipped, so one unreadable file does not stop the stage.
                try { CopyFile(file, dest); copied++; }
                catch (IOException ex) { Log.Write("Khong chep duoc " + rel + ": " + ex.Message); }
                catch (UnauthorizedAccessException ex) { Log.Write("Khong chep duoc " + rel + ": " + ex.Message); }
            }
            if (copied > 0) Log.Write("Chep sang ban moi " + copied + " tep do chuong trinh tao ra.");
        }

        static void LinkOrCopy(string src, string dest, string rel)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(dest));
            // The existing destination is deleted first because the hard link call fails when the
            // target name already exists.
            if (File.Exists(dest)) File.Delete(dest);
            // Only immutable types are linked, because a linked file shares content with its
            // source. Anything else, or a failed link, is copied.
            if (IsImmutable(rel) && CreateHardLink(dest, src, IntPtr.Zero)) return;
            File.Copy(src, dest, true);
        }

        static void CopyFile(string src, string dest)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(dest));
            File.Copy(src, dest, true);
        }

        internal static string Mb(long bytes)
        {
            // For example, 5242880 bytes gives "5.0 MB" and 15728640 bytes gives "15 MB". One
            // decimal place is shown only below 10 MB.
            double m = bytes / 1048576.0;
            return m.ToString(bytes < 10 * 1048576L ? "0.0" : "0") + " MB";
        }

        internal static bool AppRunning(LauncherPaths p)
        {
            return AppRunningIn(p.AppDir);
        }

        // Co tien trinh cua chuong trinh dang chay tu thu muc nay khong.
        static bool AppRunningIn(string dir)
        {
            foreach (string name in new[] { "TORTABEX_MANAGE", "TORTABEX_RETAIL" })
            {
                foreach (var pr in Process.GetProcessesByName(name))
                {
                    try
                    {
                        // The trailing backslash stops version "1.2" from matching a process in
                        // "1.20".
                        if (pr.MainModule.FileName.StartsWith(dir + "\\", StringComparison.OrdinalIgnoreCase)) return true;
                    }
                    catch (System.ComponentModel.Win32Exception) { return true; } // khong doc duoc - coi nhu dang chay
                    catch (InvalidOperationException) { }                        // process da thoat
                    finally { pr.Dispose(); }
                }
            }
            return false;
        }

        // Chuyen sang ban moi nhat da cai neu chuong trinh khong dang chay
        internal static bool ApplyNewest(LauncherPaths p)
        {
            var vers = p.InstalledVersions();
            if (vers.Count == 0) return false;
            // The first entry of InstalledVersions is taken as the newest.
            string newest = vers[0];
            string current = p.CurrentVersion;
            // No switch happens unless the candidate is strictly newer than the current version.
            // When there is no current version, it switches even if the app is running.
            if (current != null && VersionComparer.Instance.Compare(newest, current) <= 0) return false;
            if (current != null && AppRunning(p)) return false;
            p.SetCurrentVersion(newest);
            Log.Write("Chuyen sang phien ban " + newest + (current == null ? "" : " (truoc: " + current + ")"));
            return true;
        }

        // Xoa phien ban cu (giu ban hien tai + 1 ban lui lam du phong khi rollback - tiet kiem dia)
        internal static void Cleanup(LauncherPaths p)
        {
            if (!Directory.Exists(p.AppDir)) return;
            string cur = p.CurrentVersion;
            if (cur == null) return;
            var keep = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { cur };
            // The rollback version is the first listed version older than the current one.
            string prev = p.InstalledVersions().FirstOrDefault(v => VersionComparer.Instance.Compare(v, cur) < 0);
            if (prev != null) keep.Add(prev);
            foreach (var v in p.InstalledVersions())
                if (VersionComparer.Instance.Compare(v, cur) > 0) keep.Add(v); // giu ban moi hon

            foreach (string dir in Directory.GetDirectories(p.AppDir))
            {
                string name = Path.GetFileName(dir);
                if (keep.Contains(name) || AppRunningIn(dir)) continue;
                if (name.EndsWith(".staging", StringComparison.OrdinalIgnoreCase))
                {
                    // For example, "1.4.staging" gives "1.4". Staging for a newer version is left
                    // alone because Stage may still be filling it.
                    string v = name.Substring(0, name.Length - ".staging".Length);
                    if (VersionComparer.Instance.Compare(v, cur) > 0) continue; // co the dang stage
                }
                // Failures are logged and that directory is left for a later Cleanup.
                try { Directory.Delete(dir, true); Log.Write("Xoa phien ban cu " + name); }
                catch (Exception ex) { Log.Write("Chua xoa duoc " + name + ": " + ex.Message); }
            }

            // The download directory is removed as a whole, and any error is ignored.
            try { if (Directory.Exists(p.DownloadDir)) Directory.Delete(p.DownloadDir, true); } catch (Exception) { }
        }
    }
}

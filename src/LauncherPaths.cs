/*
 * Works out where one installation lives and how it reaches its update servers. Load fixes Root in
 * long-path form, then reads the INI. An override beats the INI value, and the INI value beats the
 * built-in default. The channel and host list are validated, and anything invalid falls back to
 * the defaults. Every other path is derived from Root. CurrentVersion trusts current.txt only when
 * its version-shaped value names an existing folder under app. SetCurrentVersion writes through a
 * temp file. InstalledVersions lists well-formed version folders that hold a local manifest,
 * newest first.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;

namespace ZenvaLix
{
    /// <summary>Cấu trúc cài đặt + INI kênh cập nhật (cho phép đổi server sau này).</summary>
    internal sealed class LauncherPaths
    {
        /// <summary>
        /// Used when neither the override nor the INI gives a channel, or when the given one fails
        /// IsSafeChannel.
        /// </summary>
        internal const string DefaultChannel = "senposapi64";
        internal const string ManifestName = "TortaBex.manifest.xml";
        internal const string SignatureName = "TortaBex.manifest.sig.xml";
        internal const string LauncherFileName = "TortaBex.exe";
        internal const string LocalManifestName = ".tortabex-manifest.xml";

        /// <summary>
        /// Used only when no override or INI host survives the http/https filter in Load; order
        /// matters because ChannelUrls yields hosts in list order.
        /// </summary>
        internal static readonly string[] DefaultHosts = {
            "https://updates.example",
            "http://mirror1.example",
            "http://mirror2.example",
            "http://mirror2.example:8184",
            "http://mirror3.example:8185",
        };

        /// <summary>
        /// Set once in Load with no trailing backslash; Program hashes the lowercased Root into a
        /// mutex name, so a stable form keeps one install on one mutex.
        /// </summary>
        internal string Root { get; private set; }          // bản cài đặt "live" (Programs\TortaBex)
        internal string Channel { get; private set; }
        internal IList<string> Hosts { get; private set; }

        internal string AppDir { get { return Path.Combine(Root, "app"); } }
        internal string LauncherExe { get { return Path.Combine(Root, LauncherFileName); } }
        internal string IniFile { get { return Path.Combine(Root, "TortaBex.ini"); } }
        internal string CurrentFile { get { return Path.Combine(Root, "current.txt"); } }
        internal string LogDir { get { return Path.Combine(Root, "logs"); } }
        internal string DownloadDir { get { return Path.Combine(Root, "download"); } }

        internal static string DefaultRoot
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "TortaBex"); }
        }

        /// <summary>
        /// Returns the length copied, 0 on failure, or the needed buffer size when the buffer is
        /// too small.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern uint GetLongPathName(string shortPath, StringBuilder longPath, uint bufferLength);

        /// <summary>Thư mục chương trình đã cài = thư mục chứa launcher hiện tại, nếu đó là bản cài.</summary>
        internal static string RunningInstallRoot()
        {
            // Returns null unless this exe's folder holds TortaBex.ini.
            string dir = Path.GetDirectoryName(typeof(LauncherPaths).Assembly.Location);
            if (!File.Exists(Path.Combine(dir, "TortaBex.ini"))) { return null; }
            return dir;
        }

        internal static LauncherPaths Load(string root, string serverOverride, string channelOverride)
        {
            LauncherPaths p = new LauncherPaths();
            // GetFullPath resolves relative input first; LongPath then expands any 8.3 short names
            // so the same folder always produces the same Root string.
            p.Root = LongPath(Path.GetFullPath(root)).TrimEnd('\\');

            Dictionary<string, string> ini = ReadIni(p.IniFile);
            string channel = channelOverride ?? Get(ini, "channel") ?? DefaultChannel;
            // The channel becomes a URL path segment, so any disallowed value, including an empty
            // override, silently becomes DefaultChannel instead of failing.
            p.Channel = IsSafeChannel(channel) ? channel : DefaultChannel;

            string hosts = serverOverride ?? Get(ini, "hosts") ?? "";
            List<string> list = hosts.Split(new[] { ';', ',', ' ' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(h => h.Trim().TrimEnd('/')).Where(h => h.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
                                                            || h.StartsWith("https://", StringComparison.OrdinalIgnoreCase)).ToList();
            p.Hosts = list.Count > 0 ? list : DefaultHosts.ToList();
            return p;
        }

        internal void SaveIni()
        {
            Directory.CreateDirectory(Root);
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("; TortaBex - kenh cap nhat cua ban cai nay");
            sb.AppendLine("channel=" + Channel);
            sb.AppendLine("hosts=" + string.Join(";", Hosts));
            File.WriteAllText(IniFile, sb.ToString(), Encoding.UTF8);
        }

        /// <summary>Các URL nguồn của một manifest/file theo thứ tự các host.</summary>
        internal IEnumerable<string> ChannelUrls(string relative)
        {
            foreach (string host in Hosts) { yield return host + "/Update/" + Channel + "/" + relative; }
        }

        /// <summary>Phiên bản đang chạy = nội dung current.txt, null nếu không hợp lệ hoặc thư mục không còn.</summary>
        internal string CurrentVersion
        {
            get
            {
                try
                {
                    // Null covers a missing file, content that fails IsSafeVersion, and a version
                    // whose folder is gone; only IOException is caught, other exceptions
                    // propagate.
                    if (!File.Exists(CurrentFile)) { return null; }
                    string v = File.ReadAllText(CurrentFile).Trim();
                    return IsSafeVersion(v) && Directory.Exists(VersionDir(v)) ? v : null;
                }
                catch (IOException) { return null; }
            }
        }

        /// <summary>
        /// Writing a temp file first means a reader sees either the old or the new content, never a
        /// half-written file; File.Replace needs an existing target, hence the Move branch for the
        /// first write.
        /// </summary>
        internal void SetCurrentVersion(string version)
        {
            string tmp = CurrentFile + ".tmp";
            File.WriteAllText(tmp, version, Encoding.ASCII);
            if (File.Exists(CurrentFile)) { File.Replace(tmp, CurrentFile, null); }
            else { File.Move(tmp, CurrentFile); }
        }

        internal string VersionDir(string version) { return Path.Combine(AppDir, version); }

        /// <summary>
        /// Example: folders "1.10", "1.9", "beta" and a manifest-less "2.0" give ["1.10", "1.9"],
        /// because "beta" fails IsSafeVersion, "2.0" lacks LocalManifestName, and VersionComparer
        /// orders 10 above 9.
        /// </summary>
        internal List<string> InstalledVersions()
        {
            if (!Directory.Exists(AppDir)) { return new List<string>(); }
            return Directory.GetDirectories(AppDir).Select(Path.GetFileName).Where(IsSafeVersion)
                .Where(v => File.Exists(Path.Combine(VersionDir(v), LocalManifestName))).OrderByDescending(v => v, VersionComparer.Instance)
                .ToList();
        }

        /// <summary>
        /// Only digits and dots are allowed, up to 40 characters, starting and ending with a digit,
        /// so a valid name holds no path separator and stays one folder below AppDir.
        /// </summary>
        internal static bool IsSafeVersion(string v)
        {
            if (string.IsNullOrEmpty(v) || v.Length > 40) { return false; }
            foreach (char c in v) { if (!char.IsDigit(c) && c != '.') { return false; } }
            return char.IsDigit(v[0]) && char.IsDigit(v[v.Length - 1]);
        }

        private static bool IsSafeChannel(string c)
        {
            if (string.IsNullOrEmpty(c) || c.Length > 40) { return false; }
            foreach (char ch in c) { if (!char.IsLetterOrDigit(ch) && ch != '_' && ch != '-') { return false; } }
            return true;
        }

        /// <summary>
        /// GetLongPathName only handles existing paths, so the loop strips missing trailing
        /// components into tail until an existing prefix is found, expands that prefix, then
        /// reattaches the tail; the input comes back unchanged if nothing exists or the call fails.
        /// </summary>
        internal static string LongPath(string path)
        {
            string cur = path;
            string tail = "";
            while (!string.IsNullOrEmpty(cur) && !Directory.Exists(cur) && !File.Exists(cur))
            {
                tail = Path.Combine(Path.GetFileName(cur), tail);
                cur = Path.GetDirectoryName(cur);
            }
            if (string.IsNullOrEmpty(cur)) { return path; }
            StringBuilder sb = new StringBuilder(1024);
            uint n = GetLongPathName(cur, sb, (uint)sb.Capacity);
            // n at or above the capacity is the needed size, meaning the expanded path did not fit
            // in 1024 characters.
            if (n == 0 || n >= sb.Capacity) { return path; }
            string full = sb.ToString();
            return tail.Length == 0 ? full : Path.Combine(full, tail.TrimEnd('\\'));
        }

        /// <summary>
        /// Lines are trimmed; blank lines and lines starting with ';' or '#' are skipped; each
        /// entry splits at the first '=', keys ignore case and a later duplicate wins; a missing or
        /// unreadable file gives an empty dictionary.
        /// </summary>
        private static Dictionary<string, string> ReadIni(string path)
        {
            Dictionary<string, string> d = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                if (!File.Exists(path)) { return d; }
                foreach (string line in File.ReadAllLines(path))
                {
                    string t = line.Trim();
                    if (t.Length == 0 || t[0] == ';' || t[0] == '#') { continue; }
                    int i = t.IndexOf('=');
                    if (i > 0) { d[t.Substring(0, i).Trim()] = t.Substring(i + 1).Trim(); }
                }
            }
            catch (IOException) { }
            return d;
        }

        private static string Get(Dictionary<string, string> d, string key)
        {
            string v;
            // Whitespace-only values count as absent, so a line such as "channel=" falls through
            // to the next source in Load.
            return d.TryGetValue(key, out v) && !string.IsNullOrWhiteSpace(v) ? v : null;
        }
    }
}

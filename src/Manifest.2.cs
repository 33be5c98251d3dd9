using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Xml;

namespace ZenvaLix
{
    /// <summary>
    /// Signed file list for one version. RawBytes keeps the exact bytes that were signed, so the
    /// copy written into a version folder can be parsed again later.
    /// </summary>
    sealed class Manifest
    {
        public string Version;
        public string MinVersion;
        public string Channel;
        public readonly List<ManifestFile> Files = new List<ManifestFile>();
        public readonly List<Prerequisite> Prerequisites = new List<Prerequisite>();
        public string LauncherVersion;
        public ManifestFile Launcher;
        public byte[] RawBytes;
        public byte[] SignatureBytes;

        public long TotalSize
        {
            get
            {
                long s = 0;
                foreach (var f in Files) s += f.Size;
                return s;
            }
        }

        /// <summary>
        /// Returns false instead of throwing on any failure, so malformed and forged signatures are
        /// handled alike. The check runs on the raw bytes before they are parsed.
        /// </summary>
        public static bool VerifySignature(byte[] manifestBytes, byte[] signatureXml)
        {
            try
            {
                var doc = new XmlDocument { XmlResolver = null };
                using (var mem = new MemoryStream(signatureXml))
                    doc.Load(XmlReader.Create(mem, SafeSettings()));
                // The root element's text must be the base64 signature. A missing root or blank
                // text counts as unsigned.
                string b64 = doc.DocumentElement == null ? null : doc.DocumentElement.InnerText.Trim();
                if (string.IsNullOrEmpty(b64)) return false;
                byte[] sig = Convert.FromBase64String(b64);

                using (var rsa = new RSACryptoServiceProvider(new CspParameters(24))) // PROV_RSA_AES
                {
                    // The key is used only for this call, so it is kept out of the machine's key
                    // store.
                    rsa.PersistKeyInCsp = false;
                    rsa.FromXmlString("<RSAKeyValue><Modulus>yCD3duKbAuNKkghbAaGVIJpc0RkpS6HAZdafxVKnm5cJiQcbYNtCRk3zePQJFmaAgvpT3zezGYy0/jNGgbcy7w6aSl5t7o+wgoLFKycZXpHtqYeluYPlvbhCpuRKnljMK1tm04Ey6uuwr1siZyhe8Q9If6lYoeH0RWYd14WAaq94UtPjFsdvnisLQDknEHqoKOqVo7V1xsiHfNwxBJ8pWjBiXKStbWCc4CXGhxJ8d4MkL3+d9ykTwrrhGnrElmY8R83GkesXinS3Dt6NBsQZGPQnBKr6iuZTwacqdh+7SXCosismiMsdF2ASBLBg7IhcDgLs5udALcFESbM6u+3+EsuI71n2zLjDELQGoUhKAI5Bytut86lj21B/aoRfdnxys20GmtkLMFQV4KJSy3YkhGxkFTLRuf9t8uqSToNz4XrzM0XtxKuMjxJxp3iAKID149Gz2aL8j809H6lwMSx2kGudhHfQ8hpTYXR//ZWVWCNnJQ5l+YqMfTHwECbdnW/l</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>");
                    using (var sha = SHA256.Create())
                    {
                        byte[] hash = sha.ComputeHash(manifestBytes);
                        return rsa.VerifyHash(hash, CryptoConfig.MapNameToOID("SHA256"), sig);
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Write("Chu ky manifest loi: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Throws InvalidDataException on any structural problem, so a manifest is used whole or
        /// not at all.
        /// </summary>
        public static Manifest Parse(byte[] bytes)
        {
            var doc = new XmlDocument { XmlResolver = null };
            using (var ms = new MemoryStream(bytes))
                doc.Load(XmlReader.Create(ms, SafeSettings()));

            var root = doc.DocumentElement;
            if (root == null || root.Name != "tortabex") throw new InvalidDataException("Manifest khong hop le.");

            var m = new Manifest
            {
                RawBytes = bytes,
                Version = root.GetAttribute("version"),
                MinVersion = root.GetAttribute("minVersion"),
                Channel = root.GetAttribute("channel"),
            };
            // Version becomes a directory name and must pass IsSafeVersion. A bad MinVersion is
            // only dropped.
            if (!LauncherPaths.IsSafeVersion(m.Version))
                throw new InvalidDataException("Phien ban manifest khong hop le.");
            if (!string.IsNullOrEmpty(m.MinVersion) && !LauncherPaths.IsSafeVersion(m.MinVersion))
                m.MinVersion = null;

            // Paths compare without case, as Windows does, so "A.dll" and "a.dll" count as
            // duplicates instead of both writing to one file on disk.
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (XmlNode n in root.ChildNodes)
            {
                var e = n as XmlElement;
                if (e == null) continue;
                switch (e.Name)
                {
                    case "file":
                        {
                            var f = ReadFile(e, e.GetAttribute("p"));
                            if (!seen.Add(f.Path)) throw new InvalidDataException("Trung file trong manifest: " + f.Path);
                            m.Files.Add(f);
                            break;
                        }
                    case "launcher":
                        // The launcher entry is always stored under TortaBex.exe, whatever path
                        // the element carries.
                        m.Launcher = ReadFile(e, "TortaBex.exe");
                        m.LauncherVersion = e.GetAttribute("version");
                        break;
                    case "prereq":
                        string fn = e.GetAttribute("file");
                        // A prerequisite must be a bare file name with no folder part.
                        if (!IsSafeRelativePath(fn) || fn.Contains("\\")) throw new InvalidDataException("Ten prereq khong hop le.");
                        m.Prerequisites.Add(new Prerequisite
                        {
                            Id = e.GetAttribute("id"),
                            Name = e.GetAttribute("name"),
                            File = fn,
                            Args = e.GetAttribute("args"),
                            Blob = ReadFile(e, fn),
                        });
                        break;
                }
            }
            if (m.Files.Count == 0) throw new InvalidDataException("Manifest khong co file.");
            return m;
        }

        static ManifestFile ReadFile(XmlElement e, string path)
        {
            // '/' is turned into '\' first, so the safety check and later Path.Combine see one
            // separator.
            path = (path ?? "").Replace('/', '\\');
            if (!IsSafeRelativePath(path)) throw new InvalidDataException("Duong dan khong hop le: " + path);
            // Lower-cased because Hex emits lower-case digits and hashes are compared ordinally
            // elsewhere.
            string hash = (e.GetAttribute("h") ?? "").ToLowerInvariant();
            // 64 hex digits are the 32 bytes of one SHA-256.
            if (hash.Length != 64) throw new InvalidDataException("Hash khong hop le: " + path);
            foreach (char c in hash) if (!Uri.IsHexDigit(c)) throw new InvalidDataException("Hash khong hop le: " + path);

            // long.Parse throws on a missing or non-numeric size, which rejects the manifest.
            return new ManifestFile
            {
                Path = path,
                Hash = hash,
                Size = long.Parse(e.GetAttribute("s"), System.Globalization.CultureInfo.InvariantCulture),
                Packed = long.Parse(e.GetAttribute("z"), System.Globalization.CultureInfo.InvariantCulture),
            };
        }

        /// <summary>
        /// Rejects anything that could land outside the target folder once combined: rooted paths,
        /// ':' (drive or stream), empty, "." and ".." segments. Windows strips trailing dots and
        /// spaces, so such names could alias another file.
        /// </summary>
        public static bool IsSafeRelativePath(string p)
        {
            if (string.IsNullOrWhiteSpace(p) || p.Length > 240) return false;
            if (p.StartsWith("\\") || p.Contains(":") || p.IndexOfAny(Path.GetInvalidPathChars()) >= 0) return false;
            foreach (var part in p.Split('\\'))
            {
                if (part.Length == 0 || part == "." || part == ".." || part.EndsWith(".") || part.EndsWith(" ")) return false;
            }
            return true;
        }

        /// <summary>
        /// A null manifest gives an empty index.
        /// </summary>
        public static Dictionary<string, ManifestFile> Index(Manifest m)
        {
            var d = new Dictionary<string, ManifestFile>(StringComparer.OrdinalIgnoreCase);
            if (m != null) foreach (var f in m.Files) d[f.Path] = f;
            return d;
        }

        // Manifest da luu trong thu muc phien ban da cai; null neu khong co hoac khong doc duoc.
        public static Manifest TryLoadLocal(string versionDir)
        {
            try
            {
                string p = Path.Combine(versionDir, ".tortabex-manifest.xml");
                return File.Exists(p) ? Parse(File.ReadAllBytes(p)) : null;
            }
            catch (Exception ex)
            {
                Log.Write("Khong doc duoc manifest cuc bo " + versionDir + ": " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// No DTD and no resolver, so no entity expansion and no external fetch while loading.
        /// </summary>
        static XmlReaderSettings SafeSettings()
        {
            return new XmlReaderSettings
            {
                DtdProcessing = DtdProcessing.Prohibit,
                XmlResolver = null,
                MaxCharactersInDocument = 64 * 1024 * 1024,
            };
        }

        public static string Sha256Hex(Stream s)
        {
            using (var sha = SHA256.Create())
                return Hex(sha.ComputeHash(s));
        }

        public static string Sha256File(string path)
        {
            // The wide share flags let a file be hashed while another process holds it open for
            // writing or deleting.
            using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete, 1 << 16))
                return Sha256Hex(fs);
        }

        /// <summary>
        /// Two lower-case digits per byte, e.g. 0x0A -&gt; "0a", the form manifest hashes are
        /// stored in.
        /// </summary>
        public static string Hex(byte[] b)
        {
            var sb = new StringBuilder(b.Length * 2);
            foreach (var x in b) sb.Append(x.ToString("x2"));
            return sb.ToString();
        }
    }
}

/*
 * Turns the update manifest, an XML document with a "tortabex" root, into a Manifest holding
 * version fields, file entries, prerequisites and the launcher's own entry. VerifySignature checks
 * an RSA SHA-256 signature over the exact manifest bytes against the embedded public key; the
 * downloader calls it before Parse on fetched bytes. Every entry passes through ReadFile, which
 * rejects unsafe relative paths and malformed hashes, and prerequisite entries may also gain an
 * https microsoft.com source through ReadAlt. Accepts then matches a computed hash against either
 * source, and the hashing helpers produce lowercase hex to compare with.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Xml;

namespace ZenvaLix {
    /// <summary>
    /// Path is in backslash form after ReadFile and Hash is lowercase. The Alt fields are set only
    /// by ReadAlt, which runs only for prereq elements.
    /// </summary>
    internal sealed class ManifestFile {
        internal string Path;
        internal string Hash;      // SHA256 of the final file (hex, lower case)
        internal long Size;          // final length in bytes
        /// <summary>
        /// The downloader uses this as the expected length of the .deploy transfer and discards a
        /// partial file longer than it.
        /// </summary>
        internal long Packed;        // .deploy (gzip) length in bytes
        internal string AltUrl;      // optional official mirror of a vendored component
        internal string AltHash;     // the official file's own SHA256
        internal long AltSize;       // the official file's own length
        /// <summary>
        /// Depends on AltUrl alone; ReadAlt sets all three Alt fields together or none of them.
        /// </summary>
        internal bool HasAlt {
            get { return AltUrl != null; }
        }
        // A download is accepted from a source whose own hash/length is stated in
        // the signed manifest - we never trust a host for a file.
        internal bool Accepts(string hash) {
            // Matching either hash is enough: a file fetched from the official URL hashes to
            // AltHash, not Hash, and still passes. Length is checked by the caller, not here.
            return string.Equals(hash, Hash, StringComparison.OrdinalIgnoreCase) ||
                (HasAlt && string.Equals(hash, AltHash, StringComparison.OrdinalIgnoreCase));
        }
    }

    /// <summary>
    /// File is the name exactly as written in the manifest, with no backslash. Blob carries its
    /// hash, sizes and optional official source.
    /// </summary>
    internal sealed class Prerequisite {
        internal string Id;
        internal string Name;
        internal string File;
        internal string Args;
        internal ManifestFile Blob;
    }

    // The signed update manifest: version, the files and their hashes. Verified
    // against an embedded RSA public key before a single file of it is trusted.
    internal sealed class Manifest {
        /// <summary>
        /// Base64 public key parts imported in VerifySignature. A manifest verifies only against
        /// the matching private key.
        /// </summary>
        private const string PublicKeyModulus = "yCD3duKbAuNKkghbAaGVIJpc0RkpS6HAZdafxVKnm5cJiQcbYNtCRk3zePQJFmaAgvpT3zezGYy0/jNGgbcy7w6aSl5t7o+wgoLFKycZXpHtqYeluYPlvbhCpuRKnljMK1tm04Ey6uuwr1siZyhe8Q9If6lYoeH0RWYd14WAaq94UtPjFsdvnisLQDknEHqoKOqVo7V1xsiHfNwxBJ8pWjBiXKStbWCc4CXGhxJ8d4MkL3+d9ykTwrrhGnrElmY8R83GkesXinS3Dt6NBsQZGPQnBKr6iuZTwacqdh+7SXCosismiMsdF2ASBLBg7IhcDgLs5udALcFESbM6u+3+EsuI71n2zLjDELQGoUhKAI5Bytut86lj21B/aoRfdnxys20GmtkLMFQV4KJSy3YkhGxkFTLRuf9t8uqSToNz4XrzM0XtxKuMjxJxp3iAKID149Gz2aL8j809H6lwMSx2kGudhHfQ8hpTYXR//ZWVWCNnJQ5l+YqMfTHwECbdnW/l";
        private const string PublicKeyExponent = "AQAB";

        internal string Version;
        internal string MinVersion;
        internal string Channel;
        internal string LauncherVersion;
        internal readonly List<ManifestFile> Files = new List<ManifestFile>();
        internal readonly List<Prerequisite> Prerequisites = new List<Prerequisite>();
        internal ManifestFile Launcher;     // the launcher's own identity entry
        /// <summary>
        /// Kept exactly as given to Parse. The signature covers these bytes, not any re-serialized
        /// form of the XML.
        /// </summary>
        internal byte[] RawBytes;           // exact signed bytes
        internal byte[] SignatureBytes;

        /// <summary>
        /// Sums unpacked sizes of Files only. The launcher entry and prerequisites are not counted.
        /// </summary>
        internal long TotalSize {
            get {
                long n = 0;
                foreach (ManifestFile f in Files) n += f.Size;
                return n;
            }
        }

        /// <summary>
        /// The signature file is XML whose root element text is the base64 signature. Any failure
        /// is logged and becomes false, including bad XML, bad base64 or a crypto error. Callers
        /// therefore see a single rejection path.
        /// </summary>
        internal static bool VerifySignature(byte[] manifestBytes, byte[] signatureXml) {
            try {
                XmlDocument doc = new XmlDocument { XmlResolver = null };
                using (MemoryStream ms = new MemoryStream(signatureXml)) {
                    doc.Load(XmlReader.Create(ms, SafeSettings()));
                }
                string b64 = doc.DocumentElement == null ? null : doc.DocumentElement.InnerText.Trim();
                if (string.IsNullOrEmpty(b64)) return false;
                byte[] signature = Convert.FromBase64String(b64);

                RSAParameters key = new RSAParameters {
                    Exponent = Convert.FromBase64String(PublicKeyExponent),
                    Modulus = Convert.FromBase64String(PublicKeyModulus)
                };
                using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider(new CspParameters(24))) {
                    // Keeps the imported public key out of the machine's persistent key container.
                    rsa.PersistKeyInCsp = false;
                    rsa.ImportParameters(key);
                    using (SHA256 sha = SHA256.Create()) {
                        return rsa.VerifyHash(sha.ComputeHash(manifestBytes),
                            CryptoConfig.MapNameToOID("SHA256"), signature);
                    }
                }
            } catch (Exception ex) {
                Log.Write("Chu ky manifest loi: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Throws InvalidDataException for a wrong root, a bad version, duplicate paths or an empty
        /// file list. XmlException, or FormatException from a size attribute, propagates as is.
        /// Unknown child elements are ignored.
        /// </summary>
        internal static Manifest Parse(byte[] bytes) {
            XmlDocument doc = new XmlDocument { XmlResolver = null };
            using (MemoryStream ms = new MemoryStream(bytes)) {
                doc.Load(XmlReader.Create(ms, SafeSettings()));
            }
            XmlElement root = doc.DocumentElement;
            if (root == null || root.Name != "tortabex") {
                throw new InvalidDataException("Manifest khong hop le.");
            }
            Manifest m = new Manifest {
                RawBytes = bytes,
                Version = root.GetAttribute("version"),
                MinVersion = root.GetAttribute("minVersion"),
                Channel = root.GetAttribute("channel")
            };
            if (!LauncherPaths.IsSafeVersion(m.Version)) {
                throw new InvalidDataException("Phien ban manifest khong hop le.");
            }
            // A malformed version rejects the whole manifest, but a malformed MinVersion is only
            // dropped to null.
            if (!string.IsNullOrEmpty(m.MinVersion) && !LauncherPaths.IsSafeVersion(m.MinVersion)) {
                m.MinVersion = null;
            }

            // Paths compare case-insensitively after ReadFile turns '/' into '\', so "a/b.dll" and
            // "A\B.DLL" count as duplicates.
            HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (XmlNode node in root.ChildNodes) {
                XmlElement el = node as XmlElement;
                if (el == null) continue;
                switch (el.Name) {
                    case "file": {
                        ManifestFile f = ReadFile(el, el.GetAttribute("p"));
                        if (!seen.Add(f.Path)) throw new InvalidDataException("Trung file trong manifest: " + f.Path);
                        m.Files.Add(f);
                        break;
                    }
                    case "launcher": {
                        // Uses the fixed launcher file name and ignores any "p" attribute. A
                        // second launcher element overwrites the first.
                        m.Launcher = ReadFile(el, LauncherPaths.LauncherFileName);
                        m.LauncherVersion = el.GetAttribute("version");
                        break;
                    }
                    case "prereq": {
                        string file = el.GetAttribute("file");
                        // Besides the general path rules, a prereq name may not contain a
                        // backslash.
                        if (!IsSafeRelativePath(file) || file.Contains("\\")) {
                            throw new InvalidDataException("Ten prereq khong hop le.");
                        }
                        ManifestFile f = ReadFile(el, file);
                        // Only prerequisite blobs can carry an official source.
                        ReadAlt(el, f);
                        m.Prerequisites.Add(new Prerequisite {
                            Id = el.GetAttribute("id"),
                            Name = el.GetAttribute("name"),
                            File = file,
                            Args = el.GetAttribute("args"),
                            Blob = f
                        });
                        break;
                    }
                }
            }
            // A manifest with only launcher or prereq entries is still rejected.
            if (m.Files.Count == 0) throw new InvalidDataException("Manifest khong co file.");
            return m;
        }

        private static ManifestFile ReadFile(XmlElement e, string path) {
            // Slashes are normalized before the safety check, because IsSafeRelativePath splits
            // segments only on backslash.
            path = (path ?? "").Replace('/', '\\');
            if (!IsSafeRelativePath(path)) throw new InvalidDataException("Duong dan khong hop le: " + path);
            string hash = (e.GetAttribute("h") ?? "").ToLowerInvariant();
            // Exactly 64 hex digits, the length of a SHA-256 digest, stored lowercase.
            if (hash.Length != 64) throw new InvalidDataException("Hash khong hop le: " + path);
            foreach (char c in hash) if (!Uri.IsHexDigit(c)) throw new InvalidDataException("Hash khong hop le: " + path);
            return new ManifestFile {
                Path = path,
                Hash = hash,
                Size = long.Parse(e.GetAttribute("s"), CultureInfo.InvariantCulture),
                Packed = long.Parse(e.GetAttribute("z"), CultureInfo.InvariantCulture)
            };
        }

        // Optional official source for a vendored binary. Hash and size are the
        // *official* file's, and the URL must be microsoft.com over https. Anything
        // malformed leaves the entry unchanged.
        private static void ReadAlt(XmlElement e, ManifestFile f) {
            string url = e.GetAttribute("url");
            string hash = (e.GetAttribute("uh") ?? "").ToLowerInvariant();
            long size;
            // Any failed check returns quietly, leaving the entry without an official source.
            // NumberStyles.None refuses signs and whitespace, and zero is rejected.
            if (string.IsNullOrEmpty(url) || hash.Length != 64 ||
                !long.TryParse(e.GetAttribute("us"), NumberStyles.None, NumberFormatInfo.InvariantInfo, out size) ||
                size <= 0) {
                return;
            }
            foreach (char c in hash) if (!Uri.IsHexDigit(c)) return;
            Uri u;
            if (!Uri.TryCreate(url, UriKind.Absolute, out u) || u.Scheme != Uri.UriSchemeHttps) return;
            string host = u.Host.ToLowerInvariant();
            // The dot in ".microsoft.com" matters. "evilmicrosoft.com" fails, while
            // "download.microsoft.com" and "microsoft.com" itself pass.
            if (host != "microsoft.com" && !host.EndsWith(".microsoft.com")) return;
            // Stores the parsed, normalized form of the URL rather than the raw attribute text.
            f.AltUrl = u.AbsoluteUri;
            f.AltHash = hash;
            f.AltSize = size;
        }

        // A manifest path always names a file under what we pass it as a prefix: never
        // rooted, no drive, no "..", and no trailing dot/space (which Windows strips).
        internal static bool IsSafeRelativePath(string p) {
            // Examples: "bin\..\x.dll" fails on "..", "a\\b" or a trailing backslash fails on an
            // empty segment, and "C:\x" fails on the colon. Any path longer than 240 characters
            // fails too.
            if (string.IsNullOrWhiteSpace(p) || p.Length > 240) return false;
            if (p.StartsWith("\\") || p.Contains(":") || p.IndexOfAny(Path.GetInvalidPathChars()) >= 0) return false;
            foreach (string seg in p.Split('\\')) {
                if (seg.Length == 0 || seg == "." || seg == ".." || seg.EndsWith(".") || seg.EndsWith(" ")) return false;
            }
            return true;
        }

        internal static Dictionary<string, ManifestFile> Index(Manifest m) {
            Dictionary<string, ManifestFile> d = new Dictionary<string, ManifestFile>(StringComparer.OrdinalIgnoreCase);
            // A null manifest gives an empty index. With duplicates already rejected by Parse,
            // each path maps to one entry.
            if (m != null) foreach (ManifestFile f in m.Files) d[f.Path] = f;
            return d;
        }

        // The local manifest record of a version already on disk, if any.
        internal static Manifest TryLoadLocal(string versionDir) {
            try {
                string p = Path.Combine(versionDir, LauncherPaths.LocalManifestName);
                // This local copy is parsed without a signature check. A read or parse failure is
                // logged and returns null, the same as a missing file.
                return File.Exists(p) ? Parse(File.ReadAllBytes(p)) : null;
            } catch (Exception ex) {
                Log.Write("Khong doc duoc manifest cuc bo " + versionDir + ": " + ex.Message);
                return null;
            }
        }

        private static XmlReaderSettings SafeSettings() {
            // Prohibiting DTDs and clearing the resolver stops entity expansion and external
            // fetches. The character cap bounds memory, alongside the downloader's 32 MiB byte
            // limit.
            return new XmlReaderSettings {
                DtdProcessing = DtdProcessing.Prohibit,
                XmlResolver = null,
                MaxCharactersInDocument = 64L * 1024 * 1024
            };
        }

        internal static string Sha256Hex(Stream s) {
            using (SHA256 sha = SHA256.Create()) {
                return Hex(sha.ComputeHash(s));
            }
        }

        internal static string Sha256File(string path) {
            // The wide sharing flags let hashing proceed while another handle has the file open
            // for writing or deletion.
            using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete, 64 * 1024)) {
                return Sha256Hex(fs);
            }
        }

        /// <summary>
        /// Two lowercase digits per byte, so {0x0A, 0xFF} gives "0aff". That matches the lowercase
        /// hashes from ReadFile, which lets Finish compare with plain string inequality.
        /// </summary>
        internal static string Hex(byte[] b) {
            StringBuilder sb = new StringBuilder(b.Length * 2);
            foreach (byte x in b) sb.Append(x.ToString("x2"));
            return sb.ToString();
        }
    }
}

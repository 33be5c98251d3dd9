using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Threading;

namespace ZenvaLix {
    // Hosting is dumb storage: every path it serves is /Update/<channel>/... The
    // manifest lists each file's packed (.deploy) length and unpacked hash and length,
    // so an incompatible host is rejected before a byte is applied.
    //
    // Each blob has TWO sources tried in order (per pass):
    //   1. our packed copy, .gz    - small, verified by the unpacked hash+length;
    //   2. the *official* file, raw (manifest url/uh/us) for vendored downloads.
    //      Not a trust change: still a fixed file in the signed manifest, verified
    //      by its own hash+length, pinned to an https microsoft.com URL.
    // A partial file is kept, so interrupted downloads resume with HTTP Range
    // requests. Progress can be polled by the UI thread.
    internal sealed class Downloader {
        private readonly LauncherPaths paths;
        private volatile string preferredHost;
        private long done;

        internal Downloader(LauncherPaths paths) {
            this.paths = paths;
            try {
                // TLS 1.2 is added to the protocols already enabled, not set in place of them.
                // Platforms without it keep their defaults.
                ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
            } catch (NotSupportedException) { }
            // This is raised to at least 16 so that parallel workers hitting the same host are not
            // queued behind a smaller per-host limit.
            ServicePointManager.DefaultConnectionLimit = Math.Max(ServicePointManager.DefaultConnectionLimit, 16);
        }

        internal long Done { get { return Interlocked.Read(ref done); } }

        private IEnumerable<string> HostsInOrder() {
            string pref = preferredHost;
            if (pref != null) yield return pref;
            foreach (string h in paths.Hosts) if (h != pref) yield return h;
        }

        // /Update/<channel>/... relative path on a host.
        private string Url(string host, string relative) {
            return host + "/Update/" + paths.Channel + "/" + relative;
        }

        private static HttpWebRequest Request(string url, int timeoutMs) {
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
            req.Timeout = timeoutMs;
            // Reads never time out sooner than 30 s, even when the connect timeout is short.
            req.ReadWriteTimeout = Math.Max(timeoutMs, 30000);
            req.UserAgent = "TortaBex-Launcher/" + typeof(Downloader).Assembly.GetName().Version;
            // No automatic decompression, so .deploy bytes are stored exactly as served and Range
            // offsets count raw bytes.
            req.AutomaticDecompression = DecompressionMethods.None;
            req.CachePolicy = new System.Net.Cache.RequestCachePolicy(System.Net.Cache.RequestCacheLevel.NoCacheNoStore);
            req.Headers["Cache-Control"] = "no-cache";
            return req;
        }

        private static byte[] Get(string url, int timeoutMs, int maxBytes) {
            using (HttpWebResponse resp = (HttpWebResponse)Request(url, timeoutMs).GetResponse())
            using (Stream s = resp.GetResponseStream()) {
                using (MemoryStream ms = new MemoryStream()) {
                    byte[] buf = new byte[65536];
                    int n;
                    while ((n = s.Read(buf, 0, buf.Length)) > 0) {
                        ms.Write(buf, 0, n);
                        // The check runs after each chunk, so at most one 64 KiB buffer past
                        // maxBytes is held before the throw.
                        if (ms.Length > maxBytes) throw new InvalidDataException("Tep qua lon: " + url);
                    }
                    return ms.ToArray();
                }
            }
        }

        // Downloads and verifies the signed manifest from whichever host serves it.
        // maxHosts caps how many hosts a single poll may ask, so the update check
        // does not wait on unreachable hosts for a full timeout each.
        internal Manifest FetchManifest(int timeoutMs, int maxHosts = int.MaxValue) {
            string lastError = null;
            // The host order is taken once, before any request. maxHosts limits how many hosts are
            // asked.
            foreach (string host in HostsInOrder().Take(maxHosts).ToList()) {
                try {
                    // One cache-busting query is shared by the manifest and its signature, so both
                    // come from the same fetch round.
                    string cb = "?t=" + DateTime.UtcNow.Ticks;
                    byte[] bytes = Get(Url(host, LauncherPaths.ManifestName) + cb, timeoutMs, 32 * 1024 * 1024);
                    byte[] sig = Get(Url(host, LauncherPaths.SignatureName) + cb, timeoutMs, 64 * 1024);
                    // The signature is checked before parsing, so Parse only ever sees signed
                    // bytes.
                    if (!Manifest.VerifySignature(bytes, sig)) {
                        // A host serving a tampered manifest does not end the search.
                        lastError = "chu ky khong dung (" + host + ")";
                        Log.Write("Manifest " + host + ": chu ky khong dung - bo qua may chu nay.");
                        continue;
                    }
                    Manifest m = Manifest.Parse(bytes);
                    m.SignatureBytes = sig;
                    // The channel is read from the signed content. A signed manifest for another
                    // channel is skipped like a bad host.
                    if (!string.Equals(m.Channel, paths.Channel, StringComparison.OrdinalIgnoreCase)) {
                        lastError = "sai kenh " + m.Channel;
                        continue;
                    }
                    // Later polls and blob Sources try this host first.
                    preferredHost = host;
                    return m;
                } catch (WebException ex) {
                    lastError = host + ": " + ex.Message;
                    if (ex.Response != null) ex.Response.Close();
                } catch (IOException ex) {
                    lastError = host + ": " + ex.Message;
                } catch (Exception ex) {
                    lastError = host + ": " + ex.Message;
                    Log.Write("Manifest " + host + ": " + ex);
                }
            }
            if (lastError != null) Log.Write("Khong lay duoc manifest: " + lastError);
            return null;
        }

        private List<Source> Sources(ManifestFile f, string dest) {
            // Vendored files with an official mirror try that right after our own
            // packed copy from the first host.
            List<Source> src = HostsInOrder().Select(h => new Source {
                Key = h,
                Url = Url(h, "files/" + f.Hash + ".deploy"), Gzip = true,
                Part = dest + ".gz.part", Total = f.Packed, Hash = f.Hash, Size = f.Size }).ToList();
            if (f.HasAlt) {
                Uri u = new Uri(f.AltUrl);
                // Math.Min covers an empty host list: the official file then becomes the only
                // source. Otherwise it comes right after the first host.
                src.Insert(Math.Min(1, src.Count), new Source {
                    Key = u.Scheme + "://" + u.Host,
                    Url = f.AltUrl, Gzip = false,
                    Part = dest + ".alt.part", Total = f.AltSize, Hash = f.AltHash, Size = f.AltSize });
            }
            return src;
        }

        // Downloads one blob to dest: verified by its own hash and length, moved into
        // place atomically. Resumes a partial file. Throws OperationCanceledException.
        internal void DownloadBlob(ManifestFile f, string dest, CancellationToken ct) {
            Directory.CreateDirectory(Path.GetDirectoryName(dest));

            // Runs on the caller's worker thread only; no inner lambdas write it.
            long counted = 0;
            Action<long> setProgress = delegate(long now) {
                Interlocked.Add(ref done, now - counted);
                counted = now;
            };
            Action<Source, long> report = delegate(Source s, long len) {
                // Progress is scaled to the unpacked size. Example: packed Total 400, Size 1000,
                // 100 bytes fetched gives 250.
                setProgress(s.Total <= 0 ? 0 : (long)(Math.Min(len, s.Total) * (double)f.Size / s.Total));
            };
            try {
                if (File.Exists(dest)) {
                    long len = new FileInfo(dest).Length;
                    // An existing file is accepted under either size, because the official file
                    // may differ in length from the packed one. Either way the full f.Size is
                    // credited.
                    if ((len == f.Size || (f.HasAlt && len == f.AltSize)) && f.Accepts(Manifest.Sha256File(dest))) {
                        setProgress(f.Size);
                        return;
                    }
                }

                List<Source> candidates = Sources(f, dest);
                // A partial longer than its declared total cannot be a prefix of the file, so it
                // is discarded.
                foreach (Source s in candidates) if (FileLength(s.Part) > s.Total) TryDelete(s.Part);

                Dictionary<string, string> errors = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                int idle = 0, corrupt = 0;
                Source working = null;  // fetched a good prefix, then stalled: resume first

                while (true) {
                    bool progressed = false;
                    // A source that made progress is tried first on the next pass, ahead of the
                    // usual order.
                    foreach (Source s in working == null ? candidates :
                        new[] { working }.Concat(candidates.Where(x => !ReferenceEquals(x, working))).ToList()) {
                        ct.ThrowIfCancellationRequested();
                        long have = FileLength(s.Part);
                        if (have < s.Total) {
                            try {
                                // Any failure other than cancellation ends only this attempt. What
                                // was written is measured just below.
                                FetchRange(s, have, ct, delegate(long len) { report(s, len); });
                            } catch (OperationCanceledException) {
                                throw;
                            } catch (Exception ex) {
                                errors[s.Key] = ex.Message;
                                Log.Write("Tai " + f.Path + " tu " + s.Key + " (da co " + have + "/" + s.Total + " byte) loi: " + ex.Message);
                            }
                            long n = FileLength(s.Part);
                            report(s, n);
                            if (n > have) {
                                progressed = true;
                                working = s;
                                // Only our own hosts become preferred. The official source's key
                                // is not one of paths.Hosts.
                                if (s.Gzip) preferredHost = s.Key;
                            }
                            if (n < s.Total) {
                                // Breaking restarts the pass with this source first, and idle is
                                // reset.
                                if (n > have) break;   // good prefix kept: resume here next pass
                                continue;              // no progress: next source
                            }
                        }
                        // This is reached when the partial file is complete, either now or already
                        // from an earlier run.
                        try {
                            Finish(s, f.Path, dest);
                            if (s.Gzip) preferredHost = s.Key;
                            else Log.Write("Tai " + f.Path + " tu " + s.Key + " (ban chinh thuc).");
                            return;
                        } catch (InvalidDataException ex) {
                            errors[s.Key] = ex.Message;
                            Log.Write("Tai " + f.Path + " tu " + s.Key + ": " + ex.Message + " - tai lai tu dau.");
                            TryDelete(s.Part);
                            report(s, 0);
                            if (ReferenceEquals(working, s)) working = null;
                            // Three corrupt complete transfers, across all sources together, end
                            // this blob.
                            if (++corrupt >= 3) throw new IOException("Tệp " + f.Path + " tải về bị hỏng nhiều lần. Hãy thử lại sau.", ex);
                            progressed = true;
                            break;
                        }
                    }
                    if (progressed) idle = 0;
                    else if (++idle >= MaxIdlePasses) throw new IOException(DownloadError(f, errors));
                    else {
                        // Back off before retrying a misbehaving host.
                        if (ct.WaitHandle.WaitOne(Math.Min(15000, 2000 << (idle - 1)))) ct.ThrowIfCancellationRequested();
                    }
                }
            } catch {
                // Progress of this blob is withdrawn; the .part files are kept to resume.
                setProgress(0);
                throw;
            }
        }

        // Streams the missing tail of s.Url to s.Part. Returns with whatever it
        // managed; a stall or endpoint error simply ends the attempt (the caller
        // falls back to the other source or the next pass), cancellation propagates.
        private const int StallTimeoutMs = 60000;
        private const int MaxIdlePasses = 5;

        private static void FetchRange(Source s, long have, CancellationToken ct, Action<long> report) {
            HttpWebRequest req = Request(s.Url, 30000);
            // No new bytes at all for a minute means a dead peer.
            req.ReadWriteTimeout = StallTimeoutMs;
            // A resumed request asks for bytes from offset "have" to the end.
            if (have > 0) req.AddRange(have);
            HttpWebResponse resp;
            try {
                resp = (HttpWebResponse)req.GetResponse();
            } catch (WebException ex) {
                HttpWebResponse err = ex.Response as HttpWebResponse;
                // A 416 on a resume means the partial file does not fit the server's copy. It is
                // deleted so the next attempt starts from zero.
                if (have > 0 && err != null && err.StatusCode == HttpStatusCode.RequestedRangeNotSatisfiable) {
                    // The partial file does not fit the server's copy: start over.
                    TryDelete(s.Part);
                }
                // Any error response is closed, so its connection goes back to the pool.
                if (ex.Response != null) ex.Response.Close();
                throw;
            }
            using (resp) {
                bool ranged = have > 0 && resp.StatusCode == HttpStatusCode.PartialContent;
                // A 200 reply to a range request carries the whole file. FileMode.Create then
                // truncates the partial file and writes from the start.
                if (have > 0 && !ranged) have = 0;          // server ignored the range: wants a resend
                using (Stream net = resp.GetResponseStream()) {
                    using (FileStream fs = new FileStream(s.Part, ranged ? FileMode.Append : FileMode.Create, FileAccess.Write, FileShare.None, 65536)) {
                        byte[] buf = new byte[65536];
                        long total = have;
                        int n;
                        while ((n = net.Read(buf, 0, buf.Length)) > 0) {
                            ct.ThrowIfCancellationRequested();
                            // The check comes before writing, so a partial file never grows past
                            // s.Total.
                            if (total + n > s.Total) throw new InvalidDataException("Tep tai ve lon hon khai bao: " + s.Url);
                            fs.Write(buf, 0, n);
                            total += n;
                            report(total);
                        }
                    }
                }
            }
        }

        // Verifies a complete transfer of either source against the manifest, into
        // dest. Throws InvalidDataException on a hash or length mismatch; the
        // unpacked temporary file is removed.
        private static void Finish(Source s, string name, string dest) {
            // This temporary name differs from ".gz.part" and ".alt.part", so the downloaded data
            // survives a failed unpack.
            string tmp = dest + ".part";
            try {
                long size = 0;
                using (FileStream inFs = new FileStream(s.Part, FileMode.Open, FileAccess.Read, FileShare.Read, 65536))
                using (Stream src = s.Gzip ? (Stream)new GZipStream(inFs, CompressionMode.Decompress) : inFs)
                using (SHA256 sha = SHA256.Create())
                using (FileStream outFs = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None, 65536)) {
                    byte[] buf = new byte[65536];
                    int n;
                    while ((n = src.Read(buf, 0, buf.Length)) > 0) {
                        size += n;
                        // Output beyond the declared size stops the unpack at once, before it is
                        // written.
                        if (size > s.Size) throw new InvalidDataException("Tep tai ve lon hon khai bao: " + name);
                        outFs.Write(buf, 0, n);
                        sha.TransformBlock(buf, 0, n, null, 0);
                    }
                    sha.TransformFinalBlock(buf, 0, 0);
                    if (size != s.Size || Manifest.Hex(sha.Hash) != s.Hash) {
                        throw new InvalidDataException("Tep tai ve sai noi dung: " + name);
                    }
                }
                // File.Move will not overwrite an existing file, so any old copy is removed first.
                if (File.Exists(dest)) File.Delete(dest);
                File.Move(tmp, dest);
                // The downloaded partial is removed only after the verified file is in place.
                TryDelete(s.Part);
            } catch (InvalidDataException) {
                TryDelete(tmp);
                throw;
            }
        }

        private static long FileLength(string p) {
            try { return File.Exists(p) ? new FileInfo(p).Length : 0; } catch (IOException) { return 0; }
        }

        private string DownloadError(ManifestFile f, Dictionary<string, string> errors) {
            List<string> keys = new List<string>();
            // Errors from the first configured host and the official source are preferred.
            // Otherwise up to two others are shown.
            if (paths.Hosts.Count > 0) keys.Add(paths.Hosts[0]);
            if (f.HasAlt) {
                Uri u = new Uri(f.AltUrl);
                keys.Add(u.Scheme + "://" + u.Host);
            }
            List<KeyValuePair<string, string>> relevant = errors.Where(
                e => keys.Contains(e.Key, StringComparer.OrdinalIgnoreCase)).ToList();
            if (relevant.Count == 0) relevant = errors.Take(2).ToList();
            string detail = string.Join("; ", relevant.Select(e => new Uri(e.Key).Host + ": " + e.Value));
            return "Không tải được " + Path.GetFileName(f.Path) + " (mạng chậm hoặc bị ngắt). Phần đã tải được giữ lại, hãy chạy lại để tải tiếp." + (detail == "" ? "" : "\r\nChi tiết: " + detail);
        }

        // Downloads many blobs to their destinations with N worker threads draining
        // one queue (largest first).
        internal void DownloadMany(IList<KeyValuePair<ManifestFile, string>> jobs, int workers, CancellationToken ct) {
            if (jobs.Count == 0) return;
            // Largest files are queued first, so the longest transfers do not start last.
            Queue<KeyValuePair<ManifestFile, string>> queue = new Queue<KeyValuePair<ManifestFile, string>>(jobs.OrderByDescending(j => j.Key.Size));
            object gate = new object();
            Exception failure = null;
            List<Thread> threads = new List<Thread>();
            using (CancellationTokenSource net = CancellationTokenSource.CreateLinkedTokenSource(ct)) {
                // Between 1 and jobs.Count threads are used, whatever the workers value.
                for (int w = 0; w < Math.Max(1, Math.Min(workers, jobs.Count)); w++) {
                    Thread t = new Thread(delegate() {
                        while (true) {
                            KeyValuePair<ManifestFile, string> job;
                            lock (gate) {
                                // After the first failure, no new jobs are taken. Running ones end
                                // through the cancelled token.
                                if (failure != null || queue.Count == 0) return;
                                job = queue.Dequeue();
                            }
                            try {
                                DownloadBlob(job.Key, job.Value, net.Token);
                            } catch (Exception ex) {
                                // Only the first failure is kept. The cancellations it triggers in
                                // other workers do not replace it.
                                lock (gate) { if (failure == null) failure = ex; }
                                try { net.Cancel(); } catch (ObjectDisposedException) { }
                                return;
                            }
                        }
                    });
                    t.IsBackground = true;
                    t.Name = "TortaBex download " + w;
                    threads.Add(t);
                    t.Start();
                }
                // All workers are joined inside the using block, so the linked token is never used
                // after disposal.
                foreach (Thread t in threads) t.Join();
            }
            // Cancellation by the caller takes precedence over any worker error.
            ct.ThrowIfCancellationRequested();
            if (failure != null) {
                if (failure is OperationCanceledException) throw new OperationCanceledException();
                throw new IOException(failure.Message, failure);
            }
        }

        private static void TryDelete(string p) {
            try { if (File.Exists(p)) File.Delete(p); } catch (Exception) { }
        }

        // One place a file can come from, fully described by the manifest.
        private sealed class Source {
            internal string Key;     // our host, or scheme://host for alt sources
            internal string Url;
            internal bool Gzip;      // packed .deploy copy; false = raw original file
            internal string Part;
            internal long Total;     // bytes of the download (manifest z, or the alt file's own size)
            internal string Hash;    // of the final file
            internal long Size;      // of the final file
        }
    }
}

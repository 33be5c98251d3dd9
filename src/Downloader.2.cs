using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Threading;

namespace ZenvaLix
{
    /// <summary>
    /// Done counts decompressed bytes written by all threads. A failed attempt takes its bytes back
    /// out.
    /// </summary>
    sealed class Downloader
    {
        readonly LauncherPaths paths;
        /// <summary>
        /// Last host that succeeded is tried first next time. Volatile because download threads set
        /// it concurrently.
        /// </summary>
        volatile string preferredHost;
        long done;

        public Downloader(LauncherPaths paths)
        {
            this.paths = paths;
            // Adds TLS 1.2 to the enabled protocols. A stack that refuses it keeps its defaults.
            try { ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12; }
            catch (NotSupportedException) { }
            // Raises the per-host connection cap so parallel workers are not queued behind a
            // couple of connections.
            ServicePointManager.DefaultConnectionLimit = Math.Max(ServicePointManager.DefaultConnectionLimit, 16);
        }

        public long Done { get { return Interlocked.Read(ref done); } }

        /// <summary>
        /// Preferred host first, then the configured hosts in order, without repeating it.
        /// </summary>
        IEnumerable<string> HostsInOrder()
        {
            string pref = preferredHost;
            if (pref != null) yield return pref;
            foreach (var h in paths.Hosts)
                if (h != pref) yield return h;
        }

        string Url(string host, string relative)
        {
            return host + "/Update/" + paths.Channel + "/" + relative;
        }

        static HttpWebRequest Request(string url, int timeoutMs)
        {
            var req = (HttpWebRequest)WebRequest.Create(url);
            req.Timeout = timeoutMs;
            req.ReadWriteTimeout = Math.Max(timeoutMs, 30000);
            req.UserAgent = "TortaBex-Launcher/" + typeof(Downloader).Assembly.GetName().Version;
            // Blobs are gunzipped by GZipStream in DownloadBlob, so the response must arrive raw.
            req.AutomaticDecompression = DecompressionMethods.None;
            // Caches are bypassed so a stale manifest or signature is not served.
            req.CachePolicy = new System.Net.Cache.RequestCachePolicy(System.Net.Cache.RequestCacheLevel.NoCacheNoStore);
            req.Headers["Cache-Control"] = "no-cache";
            return req;
        }

        static byte[] Get(string url, int timeoutMs, int maxBytes)
        {
            using (var resp = (HttpWebResponse)Request(url, timeoutMs).GetResponse())
            using (var s = resp.GetResponseStream())
            using (var ms = new MemoryStream())
            {
                var buf = new byte[1 << 16];
                int n;
                // The size limit is checked while reading, so an oversized body is cut off early
                // instead of being held in memory whole.
                while ((n = s.Read(buf, 0, buf.Length)) > 0)
                {
                    ms.Write(buf, 0, n);
                    if (ms.Length > maxBytes) throw new InvalidDataException("Tep qua lon: " + url);
                }
                return ms.ToArray();
            }
        }

        // Manifest da duoc ky hop le; loi mang tra ve null - khong bao gio
        // tra manifest chua ky len.
        public Manifest FetchManifest(int timeoutMs, int maxHosts = int.MaxValue)
        {
            string lastErr = null;
            foreach (string host in HostsInOrder().Take(maxHosts).ToList())
            {
                try
                {
                    // One timestamp for both requests makes the URLs unique per attempt.
                    string q = "?t=" + DateTime.UtcNow.Ticks;
                    byte[] raw = Get(Url(host, "TortaBex.manifest.xml") + q, timeoutMs, 32 * 1024 * 1024);
                    byte[] sig = Get(Url(host, "TortaBex.manifest.sig.xml") + q, timeoutMs, 64 * 1024);
                    // Checked before Parse, so unsigned bytes are never parsed. A bad signature
                    // moves on to the next host.
                    if (!Manifest.VerifySignature(raw, sig))
                    {
                        lastErr = "chu ky khong dung (" + host + ")";
                        Log.Write("Manifest " + host + ": chu ky khong dung - bo qua may chu nay.");
                        continue;
                    }
                    var m = Manifest.Parse(raw);
                    m.SignatureBytes = sig;
                    // A validly signed manifest for another channel is skipped.
                    if (!string.Equals(m.Channel, paths.Channel, StringComparison.OrdinalIgnoreCase))
                    {
                        lastErr = "sai kenh " + m.Channel;
                        continue;
                    }
                    preferredHost = host;
                    return m;
                }
                catch (WebException ex) { lastErr = host + ": " + ex.Message; }
                catch (IOException ex) { lastErr = host + ": " + ex.Message; }
                catch (Exception ex) { lastErr = host + ": " + ex.Message; Log.Write("Manifest " + host + ": " + ex); }
            }
            if (lastErr != null) Log.Write("Khong lay duoc manifest: " + lastErr);
            return null;
        }

        // Tai file nen theo hash (.deploy), giai nen + kiem SHA + kich thuoc. Ghi .part roi rename.
        public void DownloadBlob(ManifestFile f, string dest, CancellationToken ct)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(dest));
            string part = dest + ".part";

            Exception last = null;
            // Up to three rounds over all hosts, pausing 1 s, 2 s and 3 s after each failed round.
            for (int attempt = 0; attempt < 3; attempt++)
            {
                foreach (string host in HostsInOrder().ToList())
                {
                    ct.ThrowIfCancellationRequested();
                    // Bytes this attempt added to Done, so exactly that many can be subtracted if
                    // it fails.
                    long creditedHere = 0;
                    try
                    {
                        using (var resp = (HttpWebResponse)Request(Url(host, "files/" + f.Hash + ".deploy"), 30000).GetResponse())
                        using (var s = resp.GetResponseStream())
                        using (var gz = new GZipStream(s, CompressionMode.Decompress))
                        using (var sha = SHA256.Create())
                        using (var outFs = new FileStream(part, FileMode.Create, FileAccess.Write, FileShare.None, 1 << 16))
                        {
                            var buf = new byte[1 << 16];
                            int n;
                            while ((n = gz.Read(buf, 0, buf.Length)) > 0)
                            {
                                ct.ThrowIfCancellationRequested();
                                outFs.Write(buf, 0, n);
                                sha.TransformBlock(buf, 0, n, null, 0);
                                creditedHere += n;
                                Interlocked.Add(ref done, n);
                                // Stops once more than the declared size has arrived, so an
                                // oversized stream cannot fill the disk.
                                if (creditedHere > f.Size) throw new InvalidDataException("Tep tai ve lon hon khai bao: " + f.Path);
                            }
                            sha.TransformFinalBlock(buf, 0, 0);
                            string got = Manifest.Hex(sha.Hash);
                            // Size and hash of the decompressed content must both match.
                            if (creditedHere != f.Size || got != f.Hash)
                                throw new InvalidDataException("Tep tai ve sai noi dung: " + f.Path);
                        }
                        // File.Move fails on an existing target. The .part is moved only after
                        // full verification, so dest never holds unchecked bytes.
                        if (File.Exists(dest)) File.Delete(dest);
                        File.Move(part, dest);
                        preferredHost = host;
                        return;
                    }
                    catch (OperationCanceledException)
                    {
                        TryDelete(part);
                        Interlocked.Add(ref done, -creditedHere);
                        throw;
                    }
                    catch (Exception ex)
                    {
                        Interlocked.Add(ref done, -creditedHere);
                        TryDelete(part);
                        last = ex;
                        Log.Write("Tai " + f.Path + " tu " + host + " loi: " + ex.Message);
                    }
                }
                Thread.Sleep(1000 * (attempt + 1));
            }
            throw new IOException("Khong tai duoc " + f.Path + ": " + (last == null ? "" : last.Message), last);
        }

        // Nhieu file song song, file lon truoc.
        public void DownloadMany(IList<KeyValuePair<ManifestFile, string>> jobs, int workers, CancellationToken ct)
        {
            if (jobs.Count == 0) return;
            var queue = new Queue<KeyValuePair<ManifestFile, string>>(jobs.OrderByDescending(j => j.Key.Size));
            var gate = new object();
            Exception failure = null;
            var threads = new List<Thread>();

            using (var linked = CancellationTokenSource.CreateLinkedTokenSource(ct))
            {
                for (int i = 0; i < Math.Max(1, Math.Min(workers, jobs.Count)); i++)
                {
                    var t = new Thread(() =>
                    {
                        while (true)
                        {
                            KeyValuePair<ManifestFile, string> job;
                            lock (gate)
                            {
                                // After the first failure no new job is taken.
                                if (failure != null || queue.Count == 0) return;
                                job = queue.Dequeue();
                            }
                            try { DownloadBlob(job.Key, job.Value, linked.Token); }
                            catch (Exception ex)
                            {
                                lock (gate) if (failure == null) failure = ex;
                                // Cancels the downloads still running in other threads.
                                try { linked.Cancel(); } catch (ObjectDisposedException) { }
                                return;
                            }
                        }
                    }) { IsBackground = true, Name = "TortaBex download " + i };
                    threads.Add(t);
                    t.Start();
                }
                foreach (var t in threads) t.Join();
            }
            // Caller cancellation wins over any worker error. Other errors are rethrown as
            // IOException with the original as inner.
            ct.ThrowIfCancellationRequested();
            if (failure != null)
            {
                if (failure is OperationCanceledException) throw new OperationCanceledException();
                throw new IOException(failure.Message, failure);
            }
        }

        static void TryDelete(string p)
        {
            try { if (File.Exists(p)) File.Delete(p); } catch (Exception) { }
        }
    }
}

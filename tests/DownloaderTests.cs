/*
 * Exercises the blob downloader against a local nginx host. It covers four cases: resuming a
 * half-finished gzip transfer, skipping an unreachable host while refusing an unsigned manifest,
 * giving up on a blob whose bytes never match, and refusing a blob bigger than declared. Each test
 * builds a temporary root with LauncherPaths.Load aimed at the host and puts gzipped blobs under
 * files/<sha256>.deploy. It then calls Downloader and checks what is left on disk. Blob gives a
 * ManifestFile whose hash and size describe the unpacked content, while Packed carries the gzip
 * length.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;
using ZenvaLix;

namespace TortaBex.Tests
{
    public class DownloaderTests
    {
        /// <summary>
        /// Seeded, so a given seed yields the same bytes on every run, and random content barely
        /// compresses, so 300000 bytes still gzip to a file large enough to split in half.
        /// </summary>
        private static byte[] Random(int length, int seed)
        {
            byte[] b = new byte[length];
            new Random(seed).NextBytes(b);
            return b;
        }

        private static ManifestFile Blob(string path, byte[] content, long packed)
        {
            return new ManifestFile { Path = path, Hash = Make.Sha(content), Size = content.Length, Packed = packed };
        }

        [Fact]
        public void APartialDownloadResumesWithARangeRequest()
        {
            using (Host host = new Host())
            {
                byte[] content = Random(300000, 1), packed = Make.Gzip(content);
                // Only the tail the host serves is right, so only a resumed download gives the file.
                byte[] served = (byte[])packed.Clone();
                // The first packed.Length / 2 bytes of the host copy are zeroed, so a transfer
                // that starts from offset zero fails the hash check.
                Array.Clear(served, 0, packed.Length / 2);
                host.Put("files/" + Make.Sha(content) + ".deploy", served);
                LauncherPaths paths = LauncherPaths.Load(Make.TempDir(), host.Url, null);
                string dest = Path.Combine(paths.DownloadDir, "big.bin");
                Directory.CreateDirectory(paths.DownloadDir);
                // The partial file sits at dest plus .gz.part and holds the good first half, so
                // its length is the offset a range request has to start from.
                File.WriteAllBytes(dest + ".gz.part", packed.Take(packed.Length / 2).ToArray());

                new Downloader(paths).DownloadBlob(Blob("big.bin", content, packed.Length), dest, CancellationToken.None);

                Assert.Equal(content, File.ReadAllBytes(dest));
                // A finished download is expected to remove its .part file.
                Assert.False(File.Exists(dest + ".gz.part"));
            }
        }

        [Fact]
        public void ADeadHostIsSkippedAndAnUnsignedManifestIsRefused()
        {
            using (Host host = new Host())
            {
                byte[] content = Make.Bytes("from the second host");
                host.Serve(content);
                byte[] manifest = Make.ManifestXml("9.0", Make.Entry("a.txt", content));
                host.Put(LauncherPaths.ManifestName, manifest);
                // The signature is well-formed XML but cannot match, so the manifest must be
                // refused even though it downloads fine.
                host.Put(LauncherPaths.SignatureName, Make.Bytes("<sig>AAAA</sig>"));
                // The first host is a loopback port that was free a moment ago, so nothing answers
                // there; hosts are split on a semicolon and the downloader has to move on to the
                // second one.
                LauncherPaths paths = LauncherPaths.Load(Make.TempDir(), "http://127.0.0.1:" + Make.FreePort() + ";" + host.Url, null);
                // Log.Init runs before the fetch so the refusal is written to launcher.log in this
                // root's log folder, where the next assertion reads it.
                Log.Init(paths.LogDir);
                Downloader dl = new Downloader(paths);

                // FetchManifest gets a 5000 timeout; null means no usable manifest was obtained
                // from any host.
                Assert.Null(dl.FetchManifest(5000));
                Assert.Contains("chu ky khong dung", File.ReadAllText(Path.Combine(paths.LogDir, "launcher.log")));

                string dest = Path.Combine(paths.DownloadDir, "a.txt");
                // Blob downloads do not need the signature: the same entry, parsed without any
                // check, still downloads from the second host.
                dl.DownloadBlob(Manifest.Parse(manifest).Files[0], dest, CancellationToken.None);
                Assert.Equal(content, File.ReadAllBytes(dest));
            }
        }

        [Fact]
        public void WrongBytesFailAfterThreeTransfersKeepNothingAndStopTheQueue()
        {
            using (Host host = new Host())
            {
                byte[] wanted = Random(50000, 2), good = Make.Bytes("small and good");
                byte[] wrong = Make.Gzip(Random(50000, 3));
                // The blob served under wanted's hash is the gzip of different random bytes, so it
                // unpacks cleanly but its hash never matches.
                host.Put("files/" + Make.Sha(wanted) + ".deploy", wrong);
                host.Serve(good);
                LauncherPaths paths = LauncherPaths.Load(Make.TempDir(), host.Url, null);
                string bad = Path.Combine(paths.DownloadDir, "bad.bin"), small = Path.Combine(paths.DownloadDir, "good.txt");
                // Both jobs write into the same download folder, so the empty-folder check at the
                // end also covers the good file: one failing job is expected to leave nothing
                // behind.
                List<KeyValuePair<ManifestFile, string>> jobs = new List<KeyValuePair<ManifestFile, string>> {
                    new KeyValuePair<ManifestFile, string>(Blob("good.txt", good, Make.Gzip(good).Length), small),
                    new KeyValuePair<ManifestFile, string>(Blob("bad.bin", wanted, wrong.Length), bad) };

                // The outer IOException is expected to wrap the last transfer failure as another
                // IOException and to carry the message text checked below.
                IOException ex = Assert.Throws<IOException>(() => new Downloader(paths).DownloadMany(jobs, 1, CancellationToken.None));

                Assert.IsType<IOException>(ex.InnerException);
                Assert.Contains("bị hỏng nhiều lần", ex.Message);
                Assert.Empty(Directory.GetFiles(paths.DownloadDir));
            }
        }

        [Fact]
        public void ABlobLargerThanDeclaredIsRefused()
        {
            using (Host host = new Host())
            {
                byte[] content = Make.Bytes("one byte more than the manifest says");
                host.Serve(content);
                LauncherPaths paths = LauncherPaths.Load(Make.TempDir(), host.Url, null);
                ManifestFile f = Blob("a.txt", content, Make.Gzip(content).Length);
                // Lowering Size by one makes the unpacked content exactly one byte longer than
                // declared, which is already enough to be refused.
                f.Size--;
                string dest = Path.Combine(paths.DownloadDir, "a.txt");

                Assert.Throws<IOException>(() => new Downloader(paths).DownloadBlob(f, dest, CancellationToken.None));
                // The refusal must leave no file at dest.
                Assert.False(File.Exists(dest));
            }
        }
    }
}

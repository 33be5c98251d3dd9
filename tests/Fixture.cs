/*
 * Shared helpers for the tests. Make builds temporary folders, SHA-256 hex strings, gzip blobs,
 * manifest XML and finished version folders. Host starts nginx on a free loopback port, serving a
 * temporary folder. Tests put blobs on a Host in the same gzip form that Entry records, so the
 * hash, size and packed size in a manifest always agree with what is served. A Host must be
 * disposed so its nginx process is killed.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Xunit;
using ZenvaLix;

// Registry values, the static log and the stand-in host are shared, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TortaBex.Tests
{
    /// <summary>Makes what the tests start from: folders, manifests and installed versions.</summary>
    internal static class Make
    {
        /// <summary>
        /// BaseDirectory is the test build output folder, and four levels up is taken as the
        /// repository root that holds stubs/.
        /// </summary>
        internal static readonly string RepoRoot =
            Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", ".."));

        internal static string TempDir()
        {
            // A GUID fragment per call keeps every test on its own folder; nothing here deletes
            // these folders afterwards.
            string dir = Path.Combine(Path.GetTempPath(), "tortabex-test-" + Guid.NewGuid().ToString("N").Substring(0, 10));
            Directory.CreateDirectory(dir);
            return dir;
        }

        internal static byte[] Bytes(string text) { return Encoding.UTF8.GetBytes(text); }

        /// <summary>
        /// Reads prebuilt executables from stubs/bin under the repository root, so the tests need
        /// that folder present.
        /// </summary>
        internal static byte[] StubApp(string name) { return File.ReadAllBytes(Path.Combine(RepoRoot, "stubs", "bin", name)); }

        internal static string Sha(byte[] b)
        {
            // Uses the program's own Manifest.Hex so test hashes are formatted exactly as the
            // parser stores and compares them.
            using (SHA256 sha = SHA256.Create()) { return ZenvaLix.Manifest.Hex(sha.ComputeHash(b)); }
        }

        internal static byte[] Gzip(byte[] b)
        {
            using (MemoryStream ms = new MemoryStream())
            {
                // The GZipStream is disposed before ToArray because disposal flushes the last
                // block and the gzip footer; reading ms earlier would give a truncated stream.
                using (GZipStream gz = new GZipStream(ms, CompressionMode.Compress)) { gz.Write(b, 0, b.Length); }
                return ms.ToArray();
            }
        }

        /// <summary>A manifest entry for content, packed with gzip as the hosts serve it.</summary>
        internal static string Entry(string path, byte[] content)
        {
            // s is the unpacked length and z the gzipped length, the two sizes a file entry
            // carries.
            return "<file p=\"" + path + "\" h=\"" + Sha(content) + "\" s=\"" + content.Length + "\" z=\"" + Gzip(content).Length + "\" />";
        }

        internal static byte[] ManifestXml(string version, string body)
        {
            // The channel is always LauncherPaths.DefaultChannel, which matches the folder
            // Host.ChannelDir serves from.
            return Bytes("<?xml version=\"1.0\" encoding=\"utf-8\"?>\n<tortabex version=\"" + version
                + "\" channel=\"" + LauncherPaths.DefaultChannel + "\">" + body + "</tortabex>");
        }

        internal static Manifest Manifest(string version, IDictionary<string, byte[]> files, string extra = "")
        {
            // extra is appended after the file entries so tests can add launcher or prereq
            // elements to the same manifest.
            return ZenvaLix.Manifest.Parse(ManifestXml(version, string.Concat(files.Select(f => Entry(f.Key, f.Value))) + extra));
        }

        /// <summary>Lays out a finished version folder, as Stager.Stage leaves it.</summary>
        internal static void Installed(LauncherPaths paths, string version, IDictionary<string, byte[]> files)
        {
            string dir = paths.VersionDir(version);
            foreach (KeyValuePair<string, byte[]> f in files)
            {
                string file = Path.Combine(dir, f.Key);
                Directory.CreateDirectory(Path.GetDirectoryName(file));
                File.WriteAllBytes(file, f.Value);
            }
            // The local manifest is written last; a version folder without it counts as unfinished
            // in Job4.
            File.WriteAllBytes(Path.Combine(dir, LauncherPaths.LocalManifestName), Manifest(version, files).RawBytes);
        }

        internal static Dictionary<string, byte[]> App()
        {
            return new Dictionary<string, byte[]> {
                { "TORTABEX_MANAGE.exe", StubApp("TORTABEX_MANAGE.exe") },
                { "TortabexRetail\\TORTABEX_RETAIL.exe", StubApp("TORTABEX_RETAIL.exe") } };
        }

        internal static int FreePort()
        {
            // Port 0 lets the OS pick any free loopback port, which is read back from the bound
            // endpoint before the listener stops.
            TcpListener l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        internal static object CallPrivate(Type type, string name, params object[] args)
        {
            // Only non-public static methods are searched, which is how tests reach Program's
            // private helpers; a wrong name makes GetMethod return null, and Invoke then throws
            // NullReferenceException.
            return type.GetMethod(name, BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, args);
        }

        internal static void WaitFor(Func<bool> done, int seconds)
        {
            // Polls every 100 ms for at most seconds * 10 rounds and returns quietly on timeout,
            // so callers must assert afterwards.
            for (int i = 0; i < seconds * 10 && !done(); i++) Thread.Sleep(100);
        }
    }

    /// <summary>The nginx stand-in update host (stubs/nginx.conf) serving its own folder.</summary>
    internal sealed class Host : IDisposable
    {
        internal readonly string Dir = Make.TempDir();
        internal readonly string Url;
        private readonly Process nginx;

        internal Host()
        {
            int port = Make.FreePort();
            Url = "http://127.0.0.1:" + port;
            Directory.CreateDirectory(Path.Combine(Dir, "www"));
            File.WriteAllText(Path.Combine(Dir, "nginx.conf"),
                File.ReadAllText(Path.Combine(Make.RepoRoot, "stubs", "nginx.conf")).Replace("@PORT@", port.ToString()));
            nginx = Process.Start(new ProcessStartInfo("/usr/sbin/nginx", "-p " + Dir + "/ -c " + Dir + "/nginx.conf") { UseShellExecute = false });
            // Waits up to 10 seconds for a TCP connection to succeed, so tests do not race nginx's
            // startup.
            Make.WaitFor(() => { try { using (new TcpClient("127.0.0.1", port)) return true; } catch (SocketException) { return false; } }, 10);
        }

        /// <summary>
        /// Everything the launcher requests lives under www/Update/&lt;channel&gt;, matching the
        /// host/Update/channel/name URLs that ChannelUrls builds.
        /// </summary>
        internal string ChannelDir { get { return Path.Combine(Dir, "www", "Update", LauncherPaths.DefaultChannel); } }

        /// <summary>Puts bytes at a path under Update/&lt;channel&gt;/.</summary>
        internal void Put(string relative, byte[] bytes)
        {
            string file = Path.Combine(ChannelDir, relative);
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.WriteAllBytes(file, bytes);
        }

        /// <summary>Serves content as the blob files/&lt;sha256&gt;.deploy, gzipped.</summary>
        internal void Serve(byte[] content) { Put("files/" + Make.Sha(content) + ".deploy", Make.Gzip(content)); }

        public void Dispose()
        {
            // Kill throws InvalidOperationException when the process has already exited; that case
            // is ignored so Dispose never fails.
            try { nginx.Kill(); nginx.WaitForExit(); } catch (InvalidOperationException) { }
        }
    }
}

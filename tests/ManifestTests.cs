/*
 * Checks Manifest.Parse and VerifySignature. Parse normalises paths and hashes, drops a bad
 * minVersion and fixes the launcher's file name. It rejects any manifest with an unsafe version or
 * path, a bad hash, paths that clash by case, a prereq in a subfolder, or no files. A prereq's
 * alternative download is kept only for https on the official host. Signature checks must refuse
 * forged, blank or non-XML signatures rather than throw.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Xunit;
using ZenvaLix;

namespace TortaBex.Tests
{
    public class ManifestTests
    {
        /// <summary>
        /// 64 hex digits, the length of a SHA-256 hex string.
        /// </summary>
        private static readonly string Hash = new string('a', 64);

        [Fact]
        public void ParseNormalisesPathsAndHashesAndDropsABadMinVersion()
        {
            // Forward slashes become backslashes, the uppercase hash is lowered, minVersion 1.x is
            // dropped as unsafe, and the launcher's own p attribute is ignored.
            Manifest m = Manifest.Parse(Make.Bytes("<tortabex version=\"2.0\" minVersion=\"1.x\" channel=\"c\">"
                + "<file p=\"Sub/A.dll\" h=\"" + Hash.ToUpperInvariant() + "\" s=\"10\" z=\"5\" />"
                + "<launcher p=\"elsewhere.exe\" version=\"3.1\" h=\"" + Hash + "\" s=\"4\" z=\"2\" /></tortabex>"));
            Assert.Equal("2.0", m.Version);
            Assert.Null(m.MinVersion);
            ManifestFile f = Assert.Single(m.Files);
            Assert.Equal("Sub\\A.dll", f.Path);
            Assert.Equal(Hash, f.Hash);
            Assert.Equal(10, m.TotalSize);
            Assert.Equal("TortaBex.exe", m.Launcher.Path);
            Assert.Equal("3.1", m.LauncherVersion);
        }

        /// <summary>
        /// Each case breaks one rule: wrong root element, unsafe version, parent, rooted or
        /// drive-relative path, trailing dot, short or non-hex hash, paths equal apart from case, a
        /// prereq file in a folder, and no files.
        /// </summary>
        [Theory]
        [InlineData("<other version=\"1.0\"><file p=\"a\" h=\"{h}\" s=\"1\" z=\"1\" /></other>")]
        [InlineData("<tortabex version=\"1.0/..\"><file p=\"a\" h=\"{h}\" s=\"1\" z=\"1\" /></tortabex>")]
        [InlineData("<tortabex version=\"1.0\"><file p=\"..\\a\" h=\"{h}\" s=\"1\" z=\"1\" /></tortabex>")]
        [InlineData("<tortabex version=\"1.0\"><file p=\"/etc/a\" h=\"{h}\" s=\"1\" z=\"1\" /></tortabex>")]
        [InlineData("<tortabex version=\"1.0\"><file p=\"C:a\" h=\"{h}\" s=\"1\" z=\"1\" /></tortabex>")]
        [InlineData("<tortabex version=\"1.0\"><file p=\"a.\" h=\"{h}\" s=\"1\" z=\"1\" /></tortabex>")]
        [InlineData("<tortabex version=\"1.0\"><file p=\"a\" h=\"abc\" s=\"1\" z=\"1\" /></tortabex>")]
        [InlineData("<tortabex version=\"1.0\"><file p=\"a\" h=\"{g}\" s=\"1\" z=\"1\" /></tortabex>")]
        [InlineData("<tortabex version=\"1.0\"><file p=\"A.dll\" h=\"{h}\" s=\"1\" z=\"1\" /><file p=\"a.DLL\" h=\"{h}\" s=\"1\" z=\"1\" /></tortabex>")]
        [InlineData("<tortabex version=\"1.0\"><prereq id=\"x\" file=\"sub\\x.exe\" h=\"{h}\" s=\"1\" z=\"1\" /><file p=\"a\" h=\"{h}\" s=\"1\" z=\"1\" /></tortabex>")]
        [InlineData("<tortabex version=\"1.0\"></tortabex>")]
        public void ParseRejectsUnsafeOrIncompleteManifests(string xml)
        {
            // {g} becomes 64 'g' characters, the right length but not hex.
            xml = xml.Replace("{h}", Hash).Replace("{g}", new string('g', 64));
            Assert.Throws<InvalidDataException>(() => Manifest.Parse(Make.Bytes(xml)));
        }

        [Fact]
        public void PrereqOfficialSourceIsKeptOnlyForHttpsOnMicrosoftCom()
        {
            string altHash = new string('b', 64);
            // Builds a manifest whose prereq also has a url with its own hash uh and size us, and
            // returns that prereq's blob.
            Func<string, ManifestFile> blob = url => Assert.Single(Manifest.Parse(Make.Bytes("<tortabex version=\"1.0\">"
                + "<prereq id=\"netfx48\" name=\"NET\" file=\"ndp48.exe\" args=\"/q\" h=\"" + Hash + "\" s=\"1\" z=\"1\" url=\"" + url
                + "\" uh=\"" + altHash + "\" us=\"7\" /><file p=\"a\" h=\"" + Hash + "\" s=\"1\" z=\"1\" /></tortabex>")).Prerequisites).Blob;

            ManifestFile official = blob("https://download.microsoft.com/ndp48.exe");
            Assert.True(official.HasAlt);
            Assert.Equal(7, official.AltSize);
            // For the official source, Accepts takes either hash and ignores case, but refuses any
            // other.
            Assert.True(official.Accepts(altHash.ToUpperInvariant()));
            Assert.True(official.Accepts(Hash));
            Assert.False(official.Accepts(new string('c', 64)));
            // Plain http, a look-alike domain, a host that only starts with the official name, and
            // a non-URL all lose the alternative entirely.
            foreach (string url in new[] { "http://download.microsoft.com/ndp48.exe", "https://evilmicrosoft.com/x.exe",
                                           "https://microsoft.com.evil.test/x.exe", "not a url" })
            {
                ManifestFile other = blob(url);
                Assert.False(other.HasAlt, url);
                Assert.False(other.Accepts(altHash), url);
            }
        }

        [Fact]
        public void VerifySignatureRefusesAnyOtherSignature()
        {
            byte[] manifest = Make.ManifestXml("1.0", "<file p=\"a\" h=\"" + Hash + "\" s=\"1\" z=\"1\" />");
            // Random bytes, a blank sig and non-XML input must all verify false.
            byte[] forged = new byte[384];
            new Random(1).NextBytes(forged);
            Assert.False(Manifest.VerifySignature(manifest, Make.Bytes("<sig>" + Convert.ToBase64String(forged) + "</sig>")));
            Assert.False(Manifest.VerifySignature(manifest, Make.Bytes("<sig> </sig>")));
            Assert.False(Manifest.VerifySignature(manifest, Make.Bytes("not xml")));
        }
    }
}

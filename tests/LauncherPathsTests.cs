/*
 * Checks how LauncherPaths.Load settles root, channel and hosts. Switches passed to Load win over
 * the ini file in the root, which wins over the defaults. An unsafe channel or a non-http host
 * falls back to the default. It also checks IsSafeVersion and that CurrentVersion only reports a
 * safe version whose folder exists.
 */
using System.IO;
using Xunit;
using ZenvaLix;

namespace TortaBex.Tests
{
    public class LauncherPathsTests
    {
        [Fact]
        public void SwitchesWinOverIniAndIniOverDefaults()
        {
            string root = Make.TempDir();
            // The ini mixes CRLF, a comment, spaces around '=', hosts split by semicolon, comma
            // and space, and a line without '='. The expected hosts lose their trailing slash, and
            // only the http and https ones are kept.
            File.WriteAllText(Path.Combine(root, "TortaBex.ini"),
                "; comment\r\nchannel = beta\r\nhosts=http://a.test/; https://b.test,ftp://c.test\r\nnoequals\r\n");

            LauncherPaths fromIni = LauncherPaths.Load(root, null, null);
            Assert.Equal("beta", fromIni.Channel);
            Assert.Equal(new[] { "http://a.test", "https://b.test" }, fromIni.Hosts);

            LauncherPaths fromSwitches = LauncherPaths.Load(root, "http://s.test", "gamma");
            Assert.Equal("gamma", fromSwitches.Channel);
            Assert.Equal(new[] { "http://s.test" }, fromSwitches.Hosts);
            // ChannelUrls joins each host with Update/<channel>/<name>, so one host gives one URL.
            Assert.Equal("http://s.test/Update/gamma/x.xml", Assert.Single(fromSwitches.ChannelUrls("x.xml")));

            // A folder that does not exist yet keeps its tail after the existing part.
            LauncherPaths fresh = LauncherPaths.Load(Path.Combine(root, "new", "..", "fresh"), null, null);
            // The path is normalised, so new\..\fresh resolves to fresh under root even though
            // neither folder exists.
            Assert.Equal(Path.Combine(root, "fresh"), fresh.Root);
            Assert.Equal(LauncherPaths.DefaultChannel, fresh.Channel);
            Assert.Equal(LauncherPaths.DefaultHosts, fresh.Hosts);
        }

        [Fact]
        public void UnsafeChannelAndNonHttpHostsFallBackToDefaults()
        {
            string root = Make.TempDir();
            // ../evil is not a safe channel and both hosts are not http, so nothing usable is left
            // and both fall back to the defaults.
            File.WriteAllText(Path.Combine(root, "TortaBex.ini"), "channel=../evil\nhosts=ftp://c.test file://d\n");
            LauncherPaths p = LauncherPaths.Load(root, null, null);
            Assert.Equal(LauncherPaths.DefaultChannel, p.Channel);
            Assert.Equal(LauncherPaths.DefaultHosts, p.Hosts);
            // A channel containing a space passed as a switch is refused the same way.
            Assert.Equal(LauncherPaths.DefaultChannel, LauncherPaths.Load(root, null, "a b").Channel);
        }

        /// <summary>
        /// The last case is all digits but very long, so length alone must also make a version
        /// unsafe.
        /// </summary>
        [Theory]
        [InlineData("1.2.10", true)]
        [InlineData("1.2.", false)]
        [InlineData(".1", false)]
        [InlineData("1.0-beta", false)]
        [InlineData("", false)]
        [InlineData("1.000000000000000000000000000000000000000", false)]
        public void IsSafeVersionAllowsOnlyDigitsAndInnerDots(string version, bool safe)
        {
            Assert.Equal(safe, LauncherPaths.IsSafeVersion(version));
        }

        [Fact]
        public void CurrentVersionIsNullWhenItsFolderIsGoneOrTheTextIsUnsafe()
        {
            LauncherPaths p = LauncherPaths.Load(Make.TempDir(), null, null);
            Assert.Null(p.CurrentVersion);
            Directory.CreateDirectory(p.VersionDir("1.0"));
            p.SetCurrentVersion("1.0");
            Assert.Equal("1.0", p.CurrentVersion);
            // .. is stored but must read back as null rather than name a folder outside the
            // version folders.
            p.SetCurrentVersion("..");
            Assert.Null(p.CurrentVersion);
            p.SetCurrentVersion("1.0");
            Directory.Delete(p.VersionDir("1.0"));
            // A safe version whose folder was deleted also reads as null.
            Assert.Null(p.CurrentVersion);
        }
    }
}

/*
 * Checks Scanner.Scan against live processes that Helpers makes by copying sleep under a chosen
 * name. One of them is named hl and runs in a fake game folder that holds a file, a cfg script and
 * a preloaded library for the scan to find. The tests also check NormalizeScript and
 * ScanResult.Flag on their own.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using Xunit;

namespace MiriTec.Tests
{
    public class ScannerTests
    {
        [Fact]
        public void ScanFlagsForbiddenProcessAndIsCleanWithEmptyBlacklist()
        {
            Assert.Equal(ScanStatus.Clean, Scanner.Scan(new Blacklist()).Status);

            Blacklist b = new Blacklist();
            // The mixed case is deliberate: the set compares ignoring case, so it still matches
            // the lower-case process name.
            b.Processes.Add("AimBotTest");
            Helpers.AssertScanFlags(b, "aimbottest");
        }

        [Fact]
        public void GameCheckFindsFilesScriptsAndModules()
        {
            string dir = Helpers.TempDir();
            Directory.CreateDirectory(Path.Combine(dir, "cstrike"));
            File.WriteAllText(Path.Combine(dir, "opengl32.dll"), "x");
            // NormalizeScript turns the alias line into alias +bhop +jump: lower case, quotes
            // removed, and the run of spaces cut to one.
            File.WriteAllText(Path.Combine(dir, "cstrike", "autoexec.cfg"), "bind space +jump\nalias \"+BHOP\"   \"+jump\"\n");
            string dll = Path.Combine(dir, "hook.dll");
            // Preloaded through LD_PRELOAD, this copy appears among the game's modules as
            // hook.dll.
            File.Copy(Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "libkernel32.so"), dll);

            Process hl = Helpers.StartAs(dir, "hl", dll);
            try
            {
                Blacklist b = new Blacklist();
                b.GameFiles.Add("opengl32.dll");
                b.Scripts.Add(Blacklist.NormalizeScript("alias +bhop +jump"));
                b.Modules.Add("HOOK.dll");
                ScanResult r = Scanner.Scan(b);
                Assert.True(r.GameRunning);
                Assert.Equal(ScanStatus.Cheat, r.Status);
                Assert.Contains("opengl32.dll", r.Evidence);
                Assert.Contains("cstrike/autoexec.cfg", r.Evidence);
                Assert.Contains("hook.dll", r.Evidence);

                // An allowed name outweighs the forbidden list.
                b.AllowedModules.Add("hook.dll");
                Assert.DoesNotContain("hook.dll", Scanner.Scan(b).Evidence);

                // Mono gives every module the game's own path as FileName, so the hash check reads hl itself
                Blacklist byHash = new Blacklist();
                using (SHA256 sha = SHA256.Create())
                    byHash.Hashes.Add(string.Concat(sha.ComputeHash(File.ReadAllBytes(Path.Combine(dir, "hl"))).Select(x => x.ToString("X2"))));
                r = Scanner.Scan(byHash);
                Assert.Equal(ScanStatus.Cheat, r.Status);
                Assert.Contains("hl", r.Reason);
            }
            finally { Helpers.Stop(hl); }
        }

        [Fact]
        public void NormalizeScriptIgnoresCaseQuotesAndSpacing()
        {
            Assert.Equal("alias +bhop +jump", Blacklist.NormalizeScript("  Alias \"+BHOP\" \t\r\n \"+jump\" "));
        }

        [Fact]
        public void FlagKeepsWorstStatusAndAllEvidence()
        {
            ScanResult r = new ScanResult();
            r.Flag(ScanStatus.Suspect, "a");
            r.Flag(ScanStatus.Cheat, "b");
            r.Flag(ScanStatus.Suspect, "c");
            Assert.Equal(ScanStatus.Cheat, r.Status);
            // The reason comes from the flag that raised the status to Cheat, and the later
            // Suspect flag leaves it in place, while every flag adds evidence.
            Assert.Equal("b", r.Reason);
            Assert.Equal(3, r.EvidenceCount);
            Assert.Equal("a | b | c", r.Evidence);
        }
    }
}

/*
 * Exercises Api against a Python stub of the panel. The fixture starts one stub speaking protocol
 * 2 for the whole class and points MIRITEC_API at it, which BaseUrl reads on every call. One test
 * starts a second stub with protocol 3, then stops it to see each call fail without throwing, and
 * restores the address afterwards.
 */
using System;
using System.Diagnostics;
using System.Threading;
using Xunit;

namespace MiriTec.Tests
{
    public sealed class PanelFixture : IDisposable
    {
        public readonly string Url;
        readonly Process panel;

        public PanelFixture()
        {
            panel = Helpers.StartPanel(2, out Url);
            Environment.SetEnvironmentVariable("MIRITEC_API", Url);
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("MIRITEC_API", null);
            Helpers.Stop(panel);
        }
    }

    public class ApiTests : IClassFixture<PanelFixture>
    {
        readonly PanelFixture fixture;

        public ApiTests(PanelFixture fixture)
        {
            this.fixture = fixture;
        }

        [Fact]
        public void HandshakeThenSignedCheatHeartbeatTouchesSession()
        {
            SessionManager s = new SessionManager();
            s.Apply(Api.Challenge());
            Assert.True(s.IsValid);

            DateTime expires = s.ExpiresUtc;
            // The pause lets the expiry set by Touch come out later than the one Apply set.
            Thread.Sleep(50);
            ScanResult r = new ScanResult { GameRunning = true };
            r.Flag(ScanStatus.Cheat, "Forbidden program: aimbot.exe");
            Assert.True(Api.Heartbeat(s, r));
            Assert.True(s.ExpiresUtc > expires);
        }

        [Fact]
        public void DownloadedBlacklistFlagsRunningProcess()
        {
            Blacklist b = Api.DownloadBlacklist();
            Assert.Contains("cheat engine", b.WindowWords);
            // Scripts pass through NormalizeScript on download, so they are matched in lower case,
            // without quotes and with single spaces.
            Assert.Contains("alias +duck +duck;wait;-duck", b.Scripts);

            Helpers.AssertScanFlags(b, "wallhack");
        }

        [Fact]
        public void WrongKeyIsRefusedAndInvalidatesSession()
        {
            ChallengeResult c = Api.Challenge();
            // Signing with another key must be refused; since Heartbeat invalidates only on 401,
            // the final assertion also pins that status.
            c.Key = "wrong";
            SessionManager s = new SessionManager();
            s.Apply(c);
            Assert.False(Api.Heartbeat(s, new ScanResult()));
            Assert.False(s.IsValid);
        }

        [Fact]
        public void WrongProtocolMarksOutdatedAndUnreachablePanelFailsQuietly()
        {
            string url;
            Process old = Helpers.StartPanel(3, out url);
            try
            {
                Environment.SetEnvironmentVariable("MIRITEC_API", url);
                Assert.Null(Api.Challenge());
                Assert.True(Api.Outdated);

                // The stopped stub leaves a closed port, so Call returns 0. Heartbeat then neither
                // touches nor invalidates, and the hand-made session stays valid.
                Helpers.Stop(old);
                SessionManager s = new SessionManager();
                s.Apply(new ChallengeResult { Session = "s", Nonce = "n", Key = "k" });
                Assert.Null(Api.Challenge());
                Assert.False(Api.Heartbeat(s, new ScanResult()));
                Assert.True(s.IsValid);
                Assert.Null(Api.DownloadBlacklist());
            }
            finally
            {
                // Stopping the stub a second time is harmless, because Stop swallows the error
                // from killing an exited process.
                Helpers.Stop(old);
                Environment.SetEnvironmentVariable("MIRITEC_API", fixture.Url);
            }
        }
    }
}

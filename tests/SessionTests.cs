/*
 * Tests SessionManager on its own, with hand-built challenge answers and no panel.
 */
using System;
using Xunit;

namespace MiriTec.Tests
{
    public class SessionTests
    {
        static ChallengeResult Answer(string session, string nonce, int ttl)
        {
            return new ChallengeResult { Session = session, Nonce = nonce, Key = "k", Ttl = ttl };
        }

        [Fact]
        public void ApplyIgnoresAnswerWithoutSessionOrNonce()
        {
            SessionManager s = new SessionManager();
            // Each of these answers lacks a usable session or nonce, so none of them is applied.
            s.Apply(null);
            s.Apply(Answer(null, "n", 300));
            s.Apply(Answer("s", "", 300));
            Assert.False(s.IsValid);
        }

        [Fact]
        public void ApplyClampsTtlAndRenewsNearExpiry()
        {
            SessionManager s = new SessionManager();
            s.Apply(Answer("s", "n", 300));
            Assert.True(s.IsValid);
            Assert.False(s.RenewSoon);

            // Worked: a ttl of 1 is raised to 30, and taking off the 15 s margin leaves about 15
            // s; the range allows for elapsed time.
            s.Apply(Answer("s", "n", 1));          // at least 30 s, minus the 15 s margin
            Assert.InRange((s.ExpiresUtc - DateTime.UtcNow).TotalSeconds, 10, 15);
            Assert.True(s.IsValid);
            Assert.True(s.RenewSoon);

            // A ttl of 100000 is cut to 3600, and taking off 15 leaves 3585, with 5 s allowed for
            // elapsed time.
            s.Apply(Answer("s", "n", 100000));     // at most an hour
            Assert.InRange((s.ExpiresUtc - DateTime.UtcNow).TotalSeconds, 3580, 3585);
        }

        [Fact]
        public void InvalidateDropsTheSession()
        {
            SessionManager s = new SessionManager();
            s.Apply(Answer("s", "n", 300));
            s.Invalidate();
            Assert.False(s.IsValid);
            // An invalidated session reports RenewSoon, so the next Beat in MainForm starts a new
            // challenge.
            Assert.True(s.RenewSoon);
            Assert.Null(s.Key);
        }
    }
}

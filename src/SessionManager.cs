using System;

namespace MiriTec
{
    /// <summary>
    /// Holds the HMAC session obtained from the challenge handshake.
    /// Tokens are only valid for a few minutes, so the session is kept alive
    /// by re-verifying as soon as it gets close to expiry.
    /// </summary>
    sealed class SessionManager
    {
        int _ttl = Config.SessionSeconds;

        public string SessionId { get; private set; }
        public string Nonce { get; private set; }
        public string Key { get; private set; }
        public DateTime ExpiresUtc { get; private set; }

        public bool IsValid
        {
            get { return !String.IsNullOrEmpty(SessionId) && DateTime.UtcNow < ExpiresUtc; }
        }

        /// <summary>True when we should verify before the session actually dies.</summary>
        public bool RenewSoon
        {
            get { return !IsValid || (ExpiresUtc - DateTime.UtcNow).TotalSeconds < 60; }
        }

        public void Apply(ChallengeResult c)
        {
            if (c == null || String.IsNullOrEmpty(c.Session) || String.IsNullOrEmpty(c.Nonce)) return;
            SessionId  = c.Session;
            Nonce      = c.Nonce;
            Key        = c.Key ?? string.Empty;
            _ttl       = Math.Max(30, Math.Min(c.Ttl, 3600));
            ExpiresUtc = DateTime.UtcNow.AddSeconds(_ttl - 15);
        }

        public void Touch()
        {
            if (!String.IsNullOrEmpty(SessionId))
                ExpiresUtc = DateTime.UtcNow.AddSeconds(_ttl - 15);
        }

        public void Invalidate()
        {
            SessionId  = null;
            Nonce      = null;
            Key        = null;
            ExpiresUtc = DateTime.MinValue;
        }
    }
}

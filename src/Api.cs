using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

namespace MiriTec
{
    /// <summary>The panel's answer to the challenge handshake.</summary>
    sealed class ChallengeResult
    {
        public string Session;
        public string Nonce;
        public string Key;
        public int Ttl = Config.SessionSeconds;
    }

    /// <summary>
    /// Client of the panel: challenge handshake, signed heartbeat, blacklist download.
    /// A network fault is never thrown: the call just fails.
    /// </summary>
    static class Api
    {
        /// <summary>Set when the panel refuses our protocol version: a newer client must be downloaded.</summary>
        public static bool Outdated;

        static readonly JavaScriptSerializer Json = new JavaScriptSerializer();

        static string BaseUrl
        {
            get { return Environment.GetEnvironmentVariable("MIRITEC_API") ?? Config.ApiUrl; }
        }

        public static ChallengeResult Challenge()
        {
            string answer;
            int code = Call("/challenge", new { Version = Config.Version, Protocol = Config.ProtocolVersion }, out answer);
            Outdated = code == 426;
            return code == 200 ? Json.Deserialize<ChallengeResult>(answer) : null;
        }

        /// <summary>Sends the last scan, signed with the session key. Accepted: the session is touched; refused: invalidated.</summary>
        public static bool Heartbeat(SessionManager session, ScanResult r)
        {
            string ts = ((long)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalSeconds).ToString();
            string data = string.Join("|", session.SessionId, session.Nonce, ts, r.StatusText, r.Reason,
                                      r.EvidenceCount, r.Evidence, r.GameRunning ? 1 : 0);
            string sig;
            using (HMACSHA256 hmac = new HMACSHA256(Encoding.UTF8.GetBytes(session.Key)))
                sig = string.Concat(hmac.ComputeHash(Encoding.UTF8.GetBytes(data)).Select(b => b.ToString("x2")));

            string answer;
            int code = Call("/heartbeat", new
            {
                Session = session.SessionId, Timestamp = ts, r.StatusText, r.Reason,
                r.EvidenceCount, r.Evidence, r.GameRunning, Signature = sig
            }, out answer);
            if (code == 200) session.Touch();
            else if (code == 401) session.Invalidate();
            return code == 200;
        }

        /// <summary>The panel's blacklist, or null when it can't be had.</summary>
        public static Blacklist DownloadBlacklist()
        {
            string answer;
            if (Call("/blacklist", null, out answer) != 200) return null;
            try
            {
                Dictionary<string, string[]> d = Json.Deserialize<Dictionary<string, string[]>>(answer);
                Func<string, IEnumerable<string>> list = k => d.ContainsKey(k) && d[k] != null ? d[k] : new string[0];
                Blacklist b = new Blacklist();
                b.Processes      = Blacklist.Set(list("Processes"));
                b.WindowWords    = Blacklist.Set(list("WindowWords").Select(w => w.ToLowerInvariant()));
                b.GameFiles      = Blacklist.Set(list("GameFiles"));
                b.Scripts        = Blacklist.Set(list("Scripts").Select(Blacklist.NormalizeScript));
                b.Modules        = Blacklist.Set(list("Modules"));
                b.AllowedModules = Blacklist.Set(list("AllowedModules"));
                b.Hashes         = Blacklist.Set(list("Hashes"));
                return b;
            }
            catch { return null; }
        }

        /// <summary>POSTs body as JSON (GET when null); returns the HTTP status, 0 when the panel can't be reached.</summary>
        static int Call(string path, object body, out string answer)
        {
            answer = null;
            try
            {
                using (WebClient wc = new WebClient())
                {
                    wc.Encoding = Encoding.UTF8;
                    wc.Headers[HttpRequestHeader.ContentType] = "application/json";
                    answer = body == null ? wc.DownloadString(BaseUrl + path) : wc.UploadString(BaseUrl + path, Json.Serialize(body));
                    return 200;
                }
            }
            catch (WebException ex)
            {
                HttpWebResponse res = ex.Response as HttpWebResponse;
                return res == null ? 0 : (int)res.StatusCode;
            }
            catch (Exception) { return 0; }
        }
    }
}

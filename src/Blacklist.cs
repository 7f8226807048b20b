using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace MiriTec
{
    /// <summary>
    /// What the scanner looks for; the lists come from the panel (Api.DownloadBlacklist).
    /// Names and hashes compare case-insensitively, as on Windows.
    /// </summary>
    sealed class Blacklist
    {
        public HashSet<string> Processes      = Set(null);   // process names without .exe
        public HashSet<string> WindowWords    = Set(null);   // lower-case words in window titles
        public HashSet<string> GameFiles      = Set(null);   // paths relative to the game folder
        public HashSet<string> Scripts        = Set(null);   // cheat script tokens, normalized
        public HashSet<string> Modules        = Set(null);   // forbidden DLL names
        public HashSet<string> AllowedModules = Set(null);   // DLL names never flagged
        public HashSet<string> Hashes         = Set(null);   // lower-case SHA-256 hex of known cheat files

        public static HashSet<string> Set(IEnumerable<string> items)
        {
            return new HashSet<string>(items ?? new string[0], StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>One comparable form for cfg text and script tokens: lower case, no quotes, single spaces.</summary>
        public static string NormalizeScript(string text)
        {
            return Regex.Replace((text ?? string.Empty).ToLowerInvariant().Replace("\"", string.Empty), @"\s+", " ").Trim();
        }
    }
}

/*
 * Scans running processes against a Blacklist and records each finding in a ScanResult whose
 * status can only rise, from clean to suspect to cheat. Scan walks the process list once, checking
 * names and window titles, and hands each game process to ScanGame. ScanGame checks the game
 * folder for banned files, its config files for banned scripts, and the loaded modules by name,
 * hash and location. File contents and hashes are cached in static dictionaries keyed by path,
 * size and write time, so unchanged files are read only once. GameNeedsAdmin is reset at the start
 * of each Scan and set when a game cannot be inspected.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

namespace MiriTec
{
    /// <summary>
    /// The values are ordered so that a numeric comparison picks the more serious status.
    /// </summary>
    enum ScanStatus { Clean = 0, Suspect = 1, Cheat = 2 }

    sealed class ScanResult
    {
        public ScanStatus Status;
        public string Reason = string.Empty;
        public bool GameRunning;
        public int EvidenceCount;
        public string Evidence = string.Empty;   // findings joined, capped at about 800 characters

        /// <summary>Records a finding; the worst status wins, all evidence is kept.</summary>
        public void Flag(ScanStatus status, string reason)
        {
            // Every call is counted, even after Evidence has stopped growing; text is appended
            // only while Evidence is under 800 characters, so the last reason added can push it
            // past that limit.
            EvidenceCount++;
            if (Evidence.Length < 800)
                Evidence += (Evidence.Length > 0 ? " | " : string.Empty) + reason;
            // The strict comparison keeps the first reason at the worst level: Suspect then Cheat
            // ends as Cheat with the cheat reason, while a second Cheat leaves the first reason in
            // place.
            if (status > Status) { Status = status; Reason = reason; }
        }

        public string StatusText
        {
            get { return Status == ScanStatus.Cheat ? "cheat" : (Status == ScanStatus.Suspect ? "suspect" : "clean"); }
        }
    }

    /// <summary>
    /// Detection engine (CS 1.6 game processes):
    ///  * banned programs: process names, window titles
    ///  * game integrity: banned files in the game folder, scripts in the configs,
    ///    injected DLLs inside the game, SHA-256 of known cheat files
    /// Everything uses plain .NET APIs + QueryFullProcessImageName (works on 32/64 bit targets).
    /// </summary>
    static class Scanner
    {
        [DllImport("kernel32.dll", SetLastError = true)]
        static extern IntPtr OpenProcess(uint access, bool inherit, int pid);
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern bool QueryFullProcessImageName(IntPtr hProcess, int flags, StringBuilder exeName, ref int size);
        [DllImport("kernel32.dll", SetLastError = true)]
        static extern bool CloseHandle(IntPtr h);
        /// <summary>
        /// Access right that is enough for QueryFullProcessImageName.
        /// </summary>
        const uint PROCESS_QUERY_LIMITED_INFORMATION = 0x1000;

        // independent caches keyed by path, size and timestamp
        static readonly Dictionary<string, string> CfgCache = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        static readonly Dictionary<string, string> HashCache = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Compared against the lower-cased process name, which carries no ".exe" extension.
        /// </summary>
        static readonly string[] GameProcessNames = new[] { "hl", "cstrike" };

        /// <summary>
        /// Set when a game process could not be inspected and the anticheat
        /// needs to run as Administrator.
        /// </summary>
        public static bool GameNeedsAdmin;

        public static ScanResult Scan(Blacklist blacklist)
        {
            ScanResult res = new ScanResult();
            // Reset on every pass, so the flag reflects only the current scan.
            GameNeedsAdmin = false;

            Process[] processes;
            try { processes = Process.GetProcesses(); }
            catch (Exception ex)
            {
                // If the process list itself cannot be read, the result holds a single Suspect
                // finding and no other check runs.
                res.Flag(ScanStatus.Suspect, Lang.T("Scanare procese esuata: ", "Process scan failed: ") + ex.Message);
                return res;
            }

            try
            {
                foreach (Process p in processes)
                {
                    string name;
                    // A process that exits or denies access while its name is read is skipped.
                    try { name = p.ProcessName; } catch { continue; }

                    // The match uses the name without its extension; the report adds ".exe" back.
                    if (blacklist.Processes.Contains(name))
                        res.Flag(ScanStatus.Cheat, Lang.T("Program interzis: ", "Forbidden program: ") + name + ".exe");

                    string title = string.Empty;
                    try { title = p.MainWindowTitle ?? string.Empty; } catch { }
                    if (title.Length > 0)
                    {
                        string low = title.ToLowerInvariant();
                        // Titles are lower-cased before matching, and the break means a window
                        // raises at most one finding however many listed words it contains.
                        foreach (string w in blacklist.WindowWords)
                        {
                            if (low.Contains(w))
                            {
                                res.Flag(ScanStatus.Cheat, Lang.T("Fereastra interzisa: ", "Forbidden window: ") + Short(title));
                                break;
                            }
                        }
                    }

                    // Several game processes can be running; each one is scanned and can add its
                    // own findings.
                    if (Array.IndexOf(GameProcessNames, name.ToLowerInvariant()) >= 0)
                    {
                        res.GameRunning = true;
                        ScanGame(p, blacklist, res);
                    }
                }
            }
            finally
            {
                // Disposal runs even if a check throws, so the objects from GetProcesses are
                // always released.
                foreach (Process p in processes)
                    try { p.Dispose(); } catch { }
            }
            return res;
        }

        /// <summary>
        /// Full image path of a process. QueryFullProcessImageName works even on 64-bit
        /// processes with 32-bit tooling; falls back to the .NET APIs.
        /// </summary>
        static string ImagePath(Process game)
        {
            IntPtr h = OpenProcess(PROCESS_QUERY_LIMITED_INFORMATION, false, game.Id);
            if (h != IntPtr.Zero)
            {
                try
                {
                    StringBuilder sb = new StringBuilder(1024);
                    // size goes in as the buffer capacity and comes back as the number of
                    // characters written, which is why the string is cut to that length.
                    int size = sb.Capacity;
                    if (QueryFullProcessImageName(h, 0, sb, ref size))
                        return sb.ToString(0, size);
                }
                finally { CloseHandle(h); }
            }
            // Reached when the process cannot be opened or the query fails; a null result makes
            // ScanGame report that the game cannot be checked.
            try { return game.MainModule.FileName; }
            catch { return null; }
        }

        static void ScanGame(Process game, Blacklist blacklist, ScanResult res)
        {
            string exe = ImagePath(game);
            if (string.IsNullOrEmpty(exe))
            {
                GameNeedsAdmin = true;
                res.Flag(ScanStatus.Suspect, Lang.T(
                    "Nu pot verifica jocul - porneste anticheat-ul ca Administrator",
                    "Cannot check the game - run the anticheat as Administrator"));
                return;
            }

            // The trailing backslash added by SafeFull keeps the later prefix test for
            // "C:\Games\cs\" from also matching "C:\Games\cs2\x.dll".
            string gameDir = SafeFull(Path.GetDirectoryName(exe));

            // 1. banned files placed in the game folder
            foreach (string rel in blacklist.GameFiles)
            {
                try
                {
                    // Each entry is a path relative to the game folder; an error on one entry is
                    // ignored and the loop moves on.
                    if (File.Exists(Path.Combine(gameDir, rel)))
                        res.Flag(ScanStatus.Cheat, Lang.T("Fisier interzis: ", "Forbidden file: ") + rel);
                }
                catch { }
            }

            // 2. configs (autoexec.cfg, userconfig.cfg, ...) with known cheat scripts
            if (blacklist.Scripts.Count > 0)
                ScanConfigs(gameDir, blacklist, res);

            // 3. DLLs loaded inside the game process
            ProcessModuleCollection mods;
            // A Win32Exception is taken as an elevation mismatch and ends the module checks with a
            // Suspect finding; any other failure also ends them.
            try { mods = game.Modules; }
            catch (Win32Exception)
            {
                GameNeedsAdmin = true;
                res.Flag(ScanStatus.Suspect, Lang.T(
                    "Jocul ruleaza ca Administrator - porneste si anticheat-ul ca Administrator",
                    "The game runs as Administrator - run the anticheat as Administrator too"));
                return;
            }
            catch { res.Flag(ScanStatus.Suspect, Lang.T("Nu pot citi modulele jocului", "Cannot read the game modules")); return; }

            // Folders used by the location test below, each ending in a backslash.
            string tempDir = SafeFull(Path.GetTempPath());
            string dlDir = SafeFull(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads"));
            string deskDir = SafeFull(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory));
            string winDir = SafeFull(Environment.GetFolderPath(Environment.SpecialFolder.Windows));

            foreach (ProcessModule m in mods)
            {
                string name, path;
                // Name and path are copied out before the module object is disposed in finally.
                try { name = m.ModuleName ?? string.Empty; path = SafeFile(m.FileName ?? string.Empty); }
                catch { continue; }
                finally { try { m.Dispose(); } catch { } }

                // The allow list is checked first, so an allowed name skips the banned-name, hash
                // and location tests.
                if (blacklist.AllowedModules.Contains(name)) continue;

                if (blacklist.Modules.Contains(name))
                {
                    res.Flag(ScanStatus.Cheat, Lang.T("DLL interzis in joc: ", "Forbidden DLL in game: ") + name);
                    continue;
                }

                // Modules under the Windows folder are left out of the hash check only.
                bool inSystem = StartsWith(path, winDir);

                // hash check (only when the list has hashes; skip system files)
                if (blacklist.Hashes.Count > 0 && !inSystem)
                {
                    string h = HashCached(path);
                    // An empty hash means the file is missing, larger than 64 MiB or unreadable,
                    // so it can never match.
                    if (h.Length > 0 && blacklist.Hashes.Contains(h))
                    {
                        res.Flag(ScanStatus.Cheat, Lang.T("Cheat cunoscut in joc: ", "Known cheat in game: ") + name);
                        continue;
                    }
                }

                // a DLL running inside the game but living outside the game folder
                // (Temp / Downloads / Desktop) is a strong injection signal
                if (path.EndsWith(".dll", StringComparison.OrdinalIgnoreCase) && !StartsWith(path, gameDir))
                {
                    // Only DLLs outside the game folder and inside Temp, Downloads or the Desktop
                    // are flagged, and only as Suspect.
                    if (StartsWith(path, tempDir) || StartsWith(path, dlDir) || StartsWith(path, deskDir))
                        res.Flag(ScanStatus.Suspect, Lang.T("DLL suspect in joc: ", "Suspicious DLL in game: ") + name);
                }
            }
        }

        /// <summary>Reads cfg files in the game mod folders and searches for known cheat scripts.</summary>
        static void ScanConfigs(string gameDir, Blacklist blacklist, ScanResult res)
        {
            foreach (string mod in new[] { "cstrike", "cstrike_downloads", "valve" })
            {
                string modDir = Path.Combine(gameDir, mod);
                string[] cfgs;
                try
                {
                    if (!Directory.Exists(modDir)) continue;
                    cfgs = Directory.GetFiles(modDir, "*.cfg", SearchOption.TopDirectoryOnly);
                }
                catch { continue; }

                int read = 0;
                foreach (string f in cfgs)
                {
                    // At most 60 cfg files are read per mod folder; any further files are ignored.
                    if (++read > 60) break;                       // a real config set has only a few files
                    string text = ReadCfg(f);
                    if (text.Length == 0) continue;
                    foreach (string token in blacklist.Scripts)
                    {
                        // One matching token is enough, and the break keeps each file to a single
                        // finding.
                        if (!text.Contains(token)) continue;
                        res.Flag(ScanStatus.Cheat, Lang.T("Script interzis in ", "Forbidden script in ") + mod + "/" + Path.GetFileName(f));
                        break;
                    }
                }
            }
        }

        static string ReadCfg(string f)
        {
            try
            {
                FileInfo fi = new FileInfo(f);
                // Files over 256 KiB return an empty string, which ScanConfigs treats as nothing
                // to check.
                if (fi.Length > 256 * 1024) return string.Empty;
                // A change in size or write time gives a new key and forces a fresh read; stale
                // keys stay until the cache is emptied.
                string key = f + "|" + fi.Length + "|" + fi.LastWriteTimeUtc.Ticks;
                string cached;
                if (CfgCache.TryGetValue(key, out cached)) return cached;

                cached = Blacklist.NormalizeScript(File.ReadAllText(f));
                // Instead of evicting single entries, the whole cache is emptied once it holds
                // more than 500 entries.
                if (CfgCache.Count > 500) CfgCache.Clear();
                CfgCache[key] = cached;
                return cached;
            }
            catch { return string.Empty; }
        }

        /// <summary>SHA-256 cached per (path, size, timestamp) - re-hash only when the file changes.</summary>
        static string HashCached(string path)
        {
            try
            {
                FileInfo fi = new FileInfo(path);
                // Files larger than 64 MiB are never hashed and yield an empty string.
                if (!fi.Exists || fi.Length > 64L * 1024 * 1024) return string.Empty;
                string key = path + "|" + fi.Length + "|" + fi.LastWriteTimeUtc.Ticks;
                string cached;
                if (HashCache.TryGetValue(key, out cached)) return cached;

                using (SHA256 sha = SHA256.Create())
                using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                {
                    byte[] hash = sha.ComputeHash(fs);
                    StringBuilder sb = new StringBuilder(64);
                    // Produces 64 lowercase hex characters, the form compared against
                    // blacklist.Hashes.
                    foreach (byte b in hash) sb.Append(b.ToString("x2"));
                    cached = sb.ToString();
                }
                if (HashCache.Count > 2000) HashCache.Clear();
                HashCache[key] = cached;
                return cached;
            }
            catch { return string.Empty; }
        }

        static string SafeFull(string p)
        {
            // On failure the input is returned without the added backslash, or as an empty string
            // for null.
            try { return Path.GetFullPath(p).TrimEnd('\\') + "\\"; }
            catch { return p ?? string.Empty; }
        }

        static string SafeFile(string p)
        {
            try { return Path.GetFullPath(p); }
            catch { return p ?? string.Empty; }
        }

        static bool StartsWith(string p, string folder)
        {
            // Folders of three characters or fewer, such as "C:\", never match, so a failed or
            // empty folder lookup cannot make every path count as inside it.
            return folder.Length > 3 && p.StartsWith(folder, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Keeps the first 60 characters of a window title for the evidence text.
        /// </summary>
        static string Short(string t) { return t.Length <= 60 ? t : t.Substring(0, 60); }
    }
}

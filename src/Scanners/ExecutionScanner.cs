/*
 * Collects evidence of which programs ran on this machine from Windows traces: the Prefetch
 * folder, BAM registry values, UserAssist, Compatibility Assistant and MuiCache values, the Run
 * dialog history and Recent shortcuts. Run queries each source in a fixed order, and every source
 * passes candidate names to ctx.AddIfMatch. Bam uses AddIfMatch's return value to skip entries
 * that already matched; Prefetch ignores it and applies its own checks to every file. Extra
 * findings go to ctx.Add with a severity, a category, a title, detail text and sometimes a score.
 * A missing registry key makes Bam, UserAssist, RegistryPaths and RunMru produce nothing for that
 * key.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Win32;

namespace FiveMScanner.Scanners
{
    static class ExecutionScanner
    {
        /// <summary>
        /// The sources are independent of one another; Prefetch and RecentFiles catch their own
        /// directory errors, and the registry-based ones stop at a null key.
        /// </summary>
        public static void Run(ScanContext ctx)
        {
            Prefetch(ctx);
            Bam(ctx);
            UserAssist(ctx);
            RegistryPaths(ctx, @"Software\Microsoft\Windows NT\CurrentVersion\AppCompatFlags\Compatibility Assistant\Store", "Compatibility Assistant");
            RegistryPaths(ctx, @"Software\Classes\Local Settings\Software\Microsoft\Windows\Shell\MuiCache", "MuiCache");
            RunMru(ctx);
            RecentFiles(ctx);
        }

        // ---------- Prefetch ----------

        static void Prefetch(ScanContext ctx)
        {
            string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "Prefetch");
            // k can be null when the key cannot be opened, so the value read uses ?. and the info
            // line falls back to "?".
            using (RegistryKey k = Util.HKLM(@"SYSTEM\CurrentControlSet\Control\Session Manager\Memory Management\PrefetchParameters"))
            {
                object v = k?.GetValue("EnablePrefetcher");
                ctx.Info("EnablePrefetcher", v?.ToString() ?? "?");
                // Only an int value of exactly 0 is flagged; a missing value or any other number
                // only produces the info line.
                if (v is int iv && iv == 0)
                    ctx.Add(Severity.Sospetto, "Esecuzioni", "Prefetch disattivato dal registro",
                        "EnablePrefetcher = 0: nasconde i programmi eseguiti", 25);
            }
            DirectoryInfo di;
            // Errors creating the DirectoryInfo or listing the files each add one Info finding and
            // end the Prefetch check.
            try { di = new DirectoryInfo(dir); }
            catch (Exception ex) { ctx.Add(Severity.Info, "Esecuzioni", "Prefetch non leggibile", ex.Message); return; }

            FileInfo[] files;
            try { files = di.GetFiles("*.pf"); }
            catch (Exception ex) { ctx.Add(Severity.Info, "Esecuzioni", "Prefetch non leggibile", ex.Message); return; }

            ctx.Info("File prefetch", files.Length.ToString());
            // Fewer than 30 .pf files, including none at all, is reported with score 25.
            if (files.Length < 30)
                ctx.Add(Severity.Sospetto, "Esecuzioni", "Cartella Prefetch quasi vuota (" + files.Length + " file)",
                    "Probabile pulizia manuale delle tracce", 25);

            // DateTime.Now is only a placeholder for an empty folder; the next two checks require
            // files.Length > 0, so it is never reported or compared.
            DateTime oldest = files.Length > 0 ? files.Min(f => f.CreationTime) : DateTime.Now;
            if (files.Length > 0) ctx.Info("Prefetch più vecchio", Util.Fmt(oldest));

            // Flags a folder whose oldest file was created less than 2 days ago while the boot
            // time is under 30 days old. For example, oldest created 1 day ago and boot 5 days ago
            // gives a finding with score 15.
            if (files.Length > 0 && (DateTime.Now - oldest).TotalDays < 2 && (DateTime.Now - ctx.BootTime).TotalDays < 30)
                ctx.Add(Severity.Sospetto, "Esecuzioni", "Prefetch ricreato di recente",
                    "File più vecchio: " + Util.Fmt(oldest), 15);

            int hidden = 0;
            var recent = new List<string>();
            foreach (FileInfo f in files)
            {
                string exe = f.Name;
                // Cuts the name at the last '-', so "NAME.EXE-1A2B3C4D.pf" becomes "NAME.EXE".
                // With no '-' or a leading one, the full file name including ".pf" is kept.
                int i = exe.LastIndexOf('-');
                if (i > 0) exe = exe.Substring(0, i);
                ctx.AddIfMatch(exe, "Esecuzioni", "Eseguito (Prefetch): " + exe,
                    "Ultima esecuzione: " + Util.Fmt(f.LastWriteTime) + " - Prima: " + Util.Fmt(f.CreationTime), f.LastWriteTime, true);
                // Counts files that have either the ReadOnly or the Hidden attribute set; a file
                // with both is counted once.
                if ((f.Attributes & (FileAttributes.ReadOnly | FileAttributes.Hidden)) != 0) hidden++;
                if ((DateTime.Now - f.LastWriteTime).TotalHours < 3)
                    recent.Add(Util.Fmt(f.LastWriteTime) + "  " + exe);
            }
            if (hidden > 0)
                ctx.Add(Severity.Sospetto, "Esecuzioni", hidden + " file Prefetch nascosti/sola lettura",
                    "Trucco usato per impedire l'aggiornamento del prefetch", 20);
            // Entries are sorted descending as strings, so the order follows the formatted
            // timestamp text, and at most 60 are listed.
            if (recent.Count > 0)
                ctx.Add(Severity.Info, "Esecuzioni", "Programmi eseguiti nelle ultime 3 ore (" + recent.Count + ")",
                    string.Join("\n", recent.OrderByDescending(x => x).Take(60)));
        }

        // ---------- BAM / DAM ----------

        static void Bam(ScanContext ctx)
        {
            var missing = new List<string>();
            var unsigned = new List<string>();
            // Both registry layouts are tried, and whichever roots exist are scanned.
            foreach (string root in new[] { @"SYSTEM\CurrentControlSet\Services\bam\State\UserSettings", @"SYSTEM\CurrentControlSet\Services\bam\UserSettings" })
            using (RegistryKey k = Util.HKLM(root))
            {
                if (k == null) continue;
                foreach (string sid in k.GetSubKeyNames())
                using (RegistryKey sk = k.OpenSubKey(sid))
                {
                    if (sk == null) continue;
                    foreach (string val in sk.GetValueNames())
                    {
                        // Each value name is a device-style path, and the first 8 bytes of its
                        // binary data are read as a FILETIME. Non-binary values and values shorter
                        // than 8 bytes are skipped.
                        byte[] b = sk.GetValue(val) as byte[];
                        if (b == null || b.Length < 8) continue;
                        DateTime? t = Util.FromFileTime(BitConverter.ToInt64(b, 0));
                        string path = Util.DevicePathToDos(val);
                        string name = Path.GetFileName(path);
                        // An entry that matched here is not checked again for deletion or
                        // signature.
                        if (ctx.AddIfMatch(name, "Esecuzioni", "Eseguito (BAM): " + name,
                            path + "\nUltima esecuzione: " + Util.Fmt(t), t, true)) continue;
                        // Further checks only cover entries with a timestamp from the last 7 days
                        // whose converted path contains a drive-letter separator ":\".
                        if (!t.HasValue || (DateTime.Now - t.Value).TotalDays > 7 || !path.Contains(":\\")) continue;
                        // A path that no longer exists goes to the deleted list. A path that still
                        // exists is listed only if it ran in the last 48 hours, lies outside
                        // system and program directories, and Util.IsSigned returns false.
                        if (!File.Exists(path))
                            missing.Add(Util.Fmt(t) + "  " + path);
                        else if ((DateTime.Now - t.Value).TotalHours < 48 && !Util.IsSystemOrProgramDir(path) && !Util.IsSigned(path))
                            unsigned.Add(Util.Fmt(t) + "  " + path);
                    }
                }
            }
            // The score grows by 4 per deleted program and is capped at 20, so 3 entries give 12
            // and 5 or more give 20.
            if (missing.Count > 0)
                ctx.Add(Severity.Sospetto, "Esecuzioni", "Programmi eseguiti negli ultimi 7 giorni e poi cancellati (" + missing.Count + ")",
                    string.Join("\n", missing.OrderByDescending(x => x).Take(40)), Math.Min(20, 4 * missing.Count));
            if (unsigned.Count > 0)
                ctx.Add(Severity.Info, "Esecuzioni", "Programmi NON firmati eseguiti nelle ultime 48h (" + unsigned.Count + ")",
                    string.Join("\n", unsigned.OrderByDescending(x => x).Take(40)));
        }

        // ---------- UserAssist ----------

        static void UserAssist(ScanContext ctx)
        {
            using (RegistryKey root = Util.HKCU(@"Software\Microsoft\Windows\CurrentVersion\Explorer\UserAssist"))
            {
                if (root == null) return;
                // Each subkey of UserAssist is expected to hold a Count subkey; subkeys without
                // one are skipped.
                foreach (string g in root.GetSubKeyNames())
                using (RegistryKey k = root.OpenSubKey(g + @"\Count"))
                {
                    if (k == null) continue;
                    foreach (string enc in k.GetValueNames())
                    {
                        // Value names are stored ROT13-encoded and are decoded before matching.
                        string name = Util.Rot13(enc);
                        DateTime? last = null;
                        byte[] b = k.GetValue(enc) as byte[];
                        // The timestamp is read from the 8 bytes at offset 60, and only when the
                        // data is at least 68 bytes long so those bytes exist. Otherwise last
                        // stays null.
                        if (b != null && b.Length >= 68) last = Util.FromFileTime(BitConverter.ToInt64(b, 60));
                        ctx.AddIfMatch(Path.GetFileName(name), "Esecuzioni", "Eseguito (UserAssist): " + Path.GetFileName(name),
                            name + "\nUltima esecuzione: " + Util.Fmt(last), last, true);
                    }
                }
            }
        }

        // ---------- RegistryPaths ----------

        static void RegistryPaths(ScanContext ctx, string sub, string label)
        {
            using (RegistryKey k = Util.HKCU(sub))
            {
                if (k == null) return;
                foreach (string val in k.GetValueNames())
                {
                    string nm = val;
                    // A ".FriendlyAppName" or ".ApplicationCompany" suffix is cut off to leave the
                    // executable path. A suffix at index 0 leaves the name unchanged.
                    int i = nm.IndexOf(".FriendlyAppName", StringComparison.OrdinalIgnoreCase);
                    if (i < 0) i = nm.IndexOf(".ApplicationCompany", StringComparison.OrdinalIgnoreCase);
                    if (i > 0) nm = nm.Substring(0, i);
                    string text = k.GetValue(val) as string;
                    // The match text joins the file name with the value's string data, which is
                    // empty when the data is not a string. The detail notes when the path no
                    // longer exists on disk.
                    ctx.AddIfMatch(Path.GetFileName(nm) + " " + text, "Esecuzioni", "Eseguito (" + label + "): " + Path.GetFileName(nm),
                        nm + (File.Exists(nm) ? "" : "\n(file non più presente)"), null, true);
                }
            }
        }

        // ---------- RunMRU ----------

        static void RunMru(ScanContext ctx)
        {
            using (RegistryKey k = Util.HKCU(@"Software\Microsoft\Windows\CurrentVersion\Explorer\RunMRU"))
            {
                if (k == null) return;
                foreach (string val in k.GetValueNames())
                {
                    // "MRUList" holds the ordering of the entries, not a command, so it is
                    // skipped.
                    if (val == "MRUList") continue;
                    string v = k.GetValue(val) as string;
                    if (v == null) continue;
                    // The title drops trailing '\' and '1' characters and is truncated to 60
                    // characters, so "notepad\1" shows as "notepad". The full command is kept in
                    // the detail.
                    ctx.AddIfMatch(v, "Esecuzioni", "Comando Esegui (Win+R): " + Util.Trunc(v.TrimEnd('\\', '1'), 60), v, null, true);
                }
            }
        }

        // ---------- Recent ----------

        static void RecentFiles(ScanContext ctx)
        {
            string recent = Environment.GetFolderPath(Environment.SpecialFolder.Recent);
            // Any error listing the Recent folder ends this check without a finding.
            try
            {
                foreach (FileInfo f in new DirectoryInfo(recent).GetFiles("*.lnk"))
                {
                    ctx.AddIfMatch(Path.GetFileNameWithoutExtension(f.Name), "File", "File/cartella aperta di recente: " + Path.GetFileNameWithoutExtension(f.Name),
                        "Collegamento in Recenti: " + Util.Fmt(f.LastWriteTime), f.LastWriteTime, true);
                }
            }
            catch { }
        }
    }
}

/*
 * Looks at firmware, boot settings and kernel drivers for signs that unsigned or known-vulnerable
 * drivers were loaded, and records what it finds on the shared ScanContext. Run calls seven checks
 * in a fixed order. Each check reads its own sources: the registry, WMI, bcdedit output, the
 * EnumDeviceDrivers list, the Code Integrity and System event logs, and the mounted EFI system
 * partition. Each reports weighted findings through ctx.Add and summary values through ctx.Info. A
 * driver file name is looked up first in Sig.VulnDrivers and then passed to ctx.AddIfMatch, and
 * the local heuristics run only when neither one reports. NormalizeKernelPath turns kernel-style
 * paths into Win32 paths so that file-existence and folder tests work on them.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.Eventing.Reader;
using System.IO;
using System.Linq;
using System.Management;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace FiveMScanner.Scanners
{
    /// <summary>
    /// Controlli su UEFI e driver kernel.
    /// Spoofer/bypass: registrano un driver nel kernel o scrivono nel firmware prima che
    /// Windows parta. Da qui non si vede quasi niente, ma si vedono:
    ///   - moduli kernel caricati in memoria ma non piu' su disco
    ///   - test signing / integrity check disattivati al boot
    ///   - Code Integrity che ha loggato il tentativo di caricare driver non firmati
    /// </summary>
    internal static class UefiScanner
    {
        /// <summary>
        /// XPath time filter spliced inside System[...]. timediff counts milliseconds, and 30 × 24
        /// × 3600 × 1000 = 2592000000, so only events from the last 30 days match.
        /// </summary>
        private const string Last30 = " and TimeCreated[timediff(@SystemTime) <= 2592000000]";

        /// <summary>
        /// The checks are independent of each other, so the order only sets the order in which
        /// their Info entries and findings are added.
        /// </summary>
        public static void Run(ScanContext ctx)
        {
            Firmware(ctx);
            BootOptions(ctx);
            Drivers(ctx);
            KernelModules(ctx);
            CodeIntegrity(ctx);
            KernelProtections(ctx);
            EfiPartition(ctx);
        }

        /// <summary>
        /// Returns "" for null or empty input, and any form not handled below comes back unchanged.
        /// </summary>
        private static string NormalizeKernelPath(string p)
        {
            if (string.IsNullOrEmpty(p)) return "";
            string win = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
            // Strips the \??\ prefix first so the tests below see the bare path, e.g.
            // "\??\C:\drv\a.sys" becomes "C:\drv\a.sys".
            if (p.StartsWith(@"\??\")) p = p.Substring(4);
            // "\SystemRoot\" is 12 characters, so Substring(11) keeps its closing backslash. With
            // Windows at C:\Windows, "\SystemRoot\System32\drivers\a.sys" becomes
            // "C:\Windows\System32\drivers\a.sys". The \Windows\ branch adds only the drive,
            // giving "C:" + "\Windows\...".
            if (p.StartsWith(@"\SystemRoot\", StringComparison.OrdinalIgnoreCase))
                p = win + p.Substring(11);
            else if (p.StartsWith(@"System32\", StringComparison.OrdinalIgnoreCase))
                p = Path.Combine(win, p);
            else if (p.StartsWith(@"\Windows\", StringComparison.OrdinalIgnoreCase))
                p = Path.GetPathRoot(win).TrimEnd('\\') + p;
            return p;
        }

        // ---- moduli kernel caricati in memoria in questo momento ----
        private static void KernelModules(ScanContext ctx)
        {
            uint needed;
            // Size probe: a one-slot buffer makes the call report in needed how many bytes the
            // full address list takes. A failed probe or a zero size ends the check with no Info
            // entry.
            if (!Native.EnumDeviceDrivers(new IntPtr[1], (uint)IntPtr.Size, out needed) || needed == 0) return;
            // needed is in bytes, so for 1600 bytes on a 64-bit process the array gets 1600 / 8 =
            // 200 slots.
            var arr = new IntPtr[needed / (uint)IntPtr.Size];
            if (!Native.EnumDeviceDrivers(arr, needed, out needed)) return;

            // servizi installati per nome file
            var services = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Builds the set of .sys file names that have a service entry, so the loop below can
            // tell modules with no service behind them.
            using (var key = Util.HKLM(@"SYSTEM\CurrentControlSet\Services"))
            {
                if (key != null) foreach (var name in key.GetSubKeyNames())
                    using (var sub = key.OpenSubKey(name))
                    {
                        var img = sub?.GetValue("ImagePath") as string;
                        // A service with no ImagePath is counted under its key name plus ".sys".
                        if (string.IsNullOrEmpty(img)) { services.Add(name + ".sys"); continue; }
                        // Takes the first path segment ending in .sys, with quotes and both slash
                        // kinds excluded, e.g. "\SystemRoot\System32\drivers\foo.sys" gives
                        // "foo.sys". An ImagePath with no .sys segment adds nothing.
                        var m = Regex.Match(img, @"([^\\/""]+\.sys)", RegexOptions.IgnoreCase);
                        if (m.Success) services.Add(m.Groups[1].Value);
                    }
            }

            string win = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
            int count = 0;
            foreach (var p in arr)
            {
                // Null addresses are skipped.
                if (p == IntPtr.Zero) continue;
                var sb = new System.Text.StringBuilder(1024);
                // A zero return means the name could not be read. count only includes modules
                // whose names resolved.
                if (Native.GetDeviceDriverFileNameW(p, sb, (uint)sb.Capacity) == 0) continue;
                count++;
                string plain = NormalizeKernelPath(sb.ToString());
                // Drops control characters and invalid path characters so that Path.GetFileName
                // and File.Exists get a string they accept.
                string path = new string(plain.Where(c => c >= 32 && Array.IndexOf(Path.GetInvalidPathChars(), c) < 0).ToArray());
                string fname;
                try { fname = Path.GetFileName(path); } catch { continue; }
                // Only .sys modules are judged. dump_ modules are skipped because they have no
                // file of their own on disk and would otherwise trip the deleted-file test.
                if (!fname.EndsWith(".sys", StringComparison.OrdinalIgnoreCase) ||
                    fname.StartsWith("dump_", StringComparison.OrdinalIgnoreCase)) continue;

                bool confirmed;
                // The dictionary value chooses the outcome: true gives Cheat with weight 100, and
                // false gives Sospetto with weight 20.
                if (Sig.VulnDrivers.TryGetValue(fname, out confirmed))
                    ctx.Add(confirmed ? Severity.Cheat : Severity.Sospetto, "UEFI / Driver",
                        "Modulo kernel vulnerabile in memoria: " + fname,
                        path + "\nDriver usato per mappare cheat/spoofer nel kernel", confirmed ? 100 : 20);
                else if (!ctx.AddIfMatch(fname, "UEFI / Driver", "Modulo kernel sospetto in memoria: " + fname, path))
                {
                    // The heuristics form an else-if chain, so each module gets at most one of
                    // them, tried in this order: file deleted (35), user folder (35), no service
                    // outside Windows (25), unsigned outside Windows (20).
                    bool inWin = path.StartsWith(win, StringComparison.OrdinalIgnoreCase);
                    bool exists = File.Exists(path);
                    // The ":\\" test limits the deleted-file verdict to drive-letter paths, so a
                    // path that stayed in kernel form is not reported just because File.Exists
                    // cannot resolve it.
                    if (!exists && path.Contains(":\\"))
                        ctx.Add(Severity.Sospetto, "UEFI / Driver", "Modulo kernel in memoria ma file cancellato: " + fname,
                            path + "\nTipico dei driver caricati per un attimo e poi rimossi", 35);
                    else if (Util.IsUserDir(path))
                        ctx.Add(Severity.Sospetto, "UEFI / Driver", "Modulo kernel caricato da cartella utente: " + fname, path, 35);
                    else if (!services.Contains(fname) && !inWin)
                        ctx.Add(Severity.Sospetto, "UEFI / Driver", "Modulo kernel senza servizio registrato: " + fname,
                            path + "\nCaricato senza una voce di servizio (o con la voce cancellata dopo il caricamento)", 25);
                    else if (!inWin && exists && !Util.IsSigned(path))
                        ctx.Add(Severity.Sospetto, "UEFI / Driver", "Modulo kernel non firmato fuori da Windows: " + fname, path, 20);
                }
            }
            // Reports how many loaded modules had a readable file name.
            ctx.Info("Moduli kernel in memoria", count.ToString());
        }

        // ---- lettura eventi da un registro eventi, dal piu' recente ----
        private static IEnumerable<EventRecord> Events(string log, string xpath, int max = 400)
        {
            // Records are read eagerly inside the try. If the log is missing, access is denied or
            // the query fails, the caller gets whatever was read so far and no exception.
            var list = new List<EventRecord>();
            try
            {
                // ReverseDirection reads newest first, so the max cap keeps the most recent
                // records.
                var q = new EventLogQuery(log, PathType.LogName, xpath) { ReverseDirection = true };
                using (var r = new EventLogReader(q))
                {
                    // n++ < max stops after max records, 400 by default.
                    EventRecord e; int n = 0;
                    while (n++ < max && (e = r.ReadEvent()) != null) list.Add(e);
                }
            }
            catch { }
            // Each record holds a native handle: it is released once the caller moves past it.
            foreach (var e in list) using (e) yield return e;
        }

        /// <summary>
        /// Two passes: Code Integrity events about .sys files, then System-log service installs
        /// between 7 and 30 days old.
        /// </summary>
        private static void CodeIntegrity(ScanContext ctx)
        {
            // eventi Code Integrity sui driver degli ultimi 30 giorni
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var e in Events("Microsoft-Windows-CodeIntegrity/Operational",
                "*[System[(EventID=3001 or EventID=3002 or EventID=3003 or EventID=3004 or EventID=3010 or EventID=3023 or EventID=3033 or EventID=3063 or EventID=3077)" + Last30 + "]]"))
            {
                string file = "";
                // The file path is taken from property 1, or from property 0 when property 1 is
                // absent or empty. A read error leaves "" and the .sys test below drops the event.
                try { file = e.Properties.Count > 1 ? (e.Properties[1].Value?.ToString() ?? "") : ""; } catch { }
                if (file.Length == 0) { try { file = e.Properties[0].Value?.ToString() ?? ""; } catch { } }
                string plain = NormalizeKernelPath(file);
                if (!plain.EndsWith(".sys", StringComparison.OrdinalIgnoreCase)) continue;
                // Deduplicates on file name plus event id. "a.sys|3033" and "a.sys|3077" are both
                // reported, while a second "a.sys|3033" is skipped. Because of the newest-first
                // order, the latest event of each pair is the one kept.
                string key = Path.GetFileName(plain) + "|" + e.Id;
                if (!seen.Add(key)) continue;
                string name = Path.GetFileName(plain);

                bool confirmed;
                if (Sig.VulnDrivers.TryGetValue(name, out confirmed))
                    ctx.Add(confirmed ? Severity.Cheat : Severity.Sospetto, "UEFI / Driver",
                        "Tentativo di caricare driver vulnerabile: " + name, plain + "\nCode Integrity, evento " + e.Id + " il " + Util.Fmt(e.TimeCreated),
                        confirmed ? 100 : 20, e.TimeCreated);
                else if (!ctx.AddIfMatch(name, "UEFI / Driver", "Driver sospetto nel registro Code Integrity: " + name, plain + "\nEvento " + e.Id + " il " + Util.Fmt(e.TimeCreated), e.TimeCreated))
                {
                    // Events 3077, 3033 and 3063 are worded as a blocked load with weight 20. All
                    // other ids count as a load that went through, with weight 35.
                    bool blocked = e.Id == 3077 || e.Id == 3033 || e.Id == 3063;
                    ctx.Add(Severity.Sospetto, "UEFI / Driver", (blocked ? "Driver non firmato bloccato da Windows: " : "Driver non firmato caricato: ") + name,
                        plain + "\nCode Integrity, evento " + e.Id + " il " + Util.Fmt(e.TimeCreated) +
                        (blocked ? "\nQualcuno ha provato a caricare nel kernel un driver senza firma valida" : "\nWindows ha caricato un driver senza firma valida"), blocked ? 20 : 35, e.TimeCreated);
                }
            }

            // driver kernel installati negli ultimi 30 giorni (evento 7045), esclusi gli ultimi 7 giorni
            var ins = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Each 7045 event is handled inside its own try, so one with too few properties is
            // skipped without stopping the loop.
            foreach (var e in Events("System", "*[System[(EventID=7045)" + Last30 + "]]", 400))
                try
                {
                    // The service name, image path and service type are read from properties 0, 1
                    // and 2 of the event.
                    string svc = e.Properties[0].Value?.ToString() ?? "";
                    string img = e.Properties[1].Value?.ToString() ?? "";
                    string type = e.Properties.Count > 2 ? (e.Properties[2].Value?.ToString() ?? "") : "";
                    // An entry is kept if its type mentions "kernel" or its image ends in .sys.
                    if (!type.ToLowerInvariant().Contains("kernel") && !img.EndsWith(".sys", StringComparison.OrdinalIgnoreCase)) continue;
                    // Installs from the last 7 days are skipped, and an event with no TimeCreated
                    // counts as now, so it is skipped too.
                    if ((DateTime.Now - (e.TimeCreated ?? DateTime.Now)).TotalDays <= 7) continue;
                    string path = NormalizeKernelPath(img.Trim('"'));
                    string fn = Path.GetFileName(path);
                    // Only the newest install event per file name is judged.
                    if (!ins.Add(fn)) continue;
                    bool confirmed;
                    // Unconfirmed matches weigh 15 here, below the 20 used for loaded modules.
                    if (Sig.VulnDrivers.TryGetValue(fn, out confirmed))
                        ctx.Add(confirmed ? Severity.Cheat : Severity.Sospetto, "UEFI / Driver",
                            "Driver vulnerabile installato (ultimi 30 giorni): " + fn,
                            svc + "\n" + path + "\nIl " + Util.Fmt(e.TimeCreated), confirmed ? 100 : 15, e.TimeCreated);
                    else if (!ctx.AddIfMatch(svc + " " + fn, "UEFI / Driver", "Driver sospetto installato: " + svc, path + "\nIl " + Util.Fmt(e.TimeCreated), e.TimeCreated))
                    {
                        // With no signature or pattern match, only a kernel driver installed from
                        // a user folder is reported.
                        if (Util.IsUserDir(path))
                            ctx.Add(Severity.Sospetto, "UEFI / Driver", "Driver kernel installato da cartella utente: " + svc, path + "\nIl " + Util.Fmt(e.TimeCreated), 25, e.TimeCreated);
                    }
                }
                catch { }
        }

        private static void KernelProtections(ScanContext ctx)
        {
            // blocklist driver vulnerabili (CVE usati dai mapper)
            using (var key = Util.HKLM(@"SYSTEM\CurrentControlSet\Control\CI\Config"))
            {
                // Only an explicit integer 0 counts as switched off. A missing value is shown as
                // "predefinita" below.
                object v = key?.GetValue("VulnerableDriverBlocklistEnable");
                if (v is int i && i == 0)
                    ctx.Add(Severity.Sospetto, "UEFI / Driver", "Blocklist dei driver vulnerabili disattivata a mano",
                        @"HKLM\SYSTEM\CurrentControlSet\Control\CI\Config\VulnerableDriverBlocklistEnable = 0" +
                        "\nPermette di caricare i driver usati dai mapper di cheat", 25);
                ctx.Info("Blocklist driver vulnerabili", v is int ? ((int)v == 0 ? "Disattivata" : "Attiva") : "predefinita");
            }

            // HVCI disattivata dopo essere stata attiva
            using (var key = Util.HKLM(@"SYSTEM\CurrentControlSet\Control\DeviceGuard\Scenarios\HypervisorEnforcedCodeIntegrity"))
            {
                object v = key?.GetValue("Enabled");
                // Flagged only when Enabled is 0 and WasEnabledBy exists, which is this check's
                // test for having been on before.
                if (v is int i && i == 0 && key?.GetValue("WasEnabledBy") != null)
                    ctx.Add(Severity.Sospetto, "UEFI / Driver", "Integrità della memoria (HVCI) disattivata dopo essere stata attiva",
                        @"HKLM\...\DeviceGuard\Scenarios\HypervisorEnforcedCodeIntegrity\Enabled = 0", 15);
            }

            using (var key = Util.HKLM(@"SYSTEM\CurrentControlSet\Control\Session Manager\Memory Management"))
            {
                object v = key?.GetValue("FeatureSettingsOverride");
                // Both low bits must be set: 3 or 7 match, 1 or 2 do not. This is recorded as Info
                // only.
                if (v is int i && (i & 3) == 3)
                    ctx.Info("Mitigazioni CPU", "Disattivate (FeatureSettingsOverride=" + i + ")");
            }
        }

        private static void Firmware(ScanContext ctx)
        {
            // t stays 0 if the call throws, which shows as "?". 1 means legacy BIOS and 2 means
            // UEFI.
            uint t = 0; try { Native.GetFirmwareType(out t); } catch { }
            ctx.Info("Firmware", t == 2 ? "UEFI" : t == 1 ? "BIOS Legacy" : "?");

            using (var key = Util.HKLM(@"SYSTEM\CurrentControlSet\Control\SecureBoot\State"))
            {
                object v = key?.GetValue("UEFISecureBootEnabled");
                // The cast to int? makes a missing or non-integer value compare as false.
                bool sb = (v as int?) == 1;
                ctx.Info("Secure Boot", v == null ? "non supportato" : (sb ? "Attivo" : "Disattivo"));
                // Flagged only on UEFI firmware with the value present, as an Info finding with
                // weight 5.
                if (t == 2 && v != null && !sb)
                    ctx.Add(Severity.Info, "UEFI / Driver", "Secure Boot disattivato", "Necessario per caricare cheat/spoofer UEFI; da solo non è una prova", 5);
            }

            // VBS e HVCI
            var dg = Util.Wmi("SELECT VirtualizationBasedSecurityStatus, SecurityServicesRunning FROM Win32_DeviceGuard",
                              @"root\Microsoft\Windows\DeviceGuard").FirstOrDefault();
            if (dg != null)
            {
                string vbs = Util.W(dg, "VirtualizationBasedSecurityStatus");
                bool hvci = false;
                // SecurityServicesRunning is a uint array in which 2 marks HVCI. A missing value
                // or a value of another type leaves hvci false.
                try { var r = dg["SecurityServicesRunning"] as uint[]; if (r != null) hvci = r.Contains(2u); } catch { }
                ctx.Info("VBS / HVCI", (vbs == "2" ? "VBS attivo" : "VBS non attivo") + (hvci ? ", HVCI attivo" : ", HVCI non attivo"));
            }
        }

        private static void BootOptions(ScanContext ctx)
        {
            // modalità di avvio: test signing / nointegritychecks permettono driver non firmati
            using (var key = Util.HKLM(@"SYSTEM\CurrentControlSet\Control"))
            {
                // Upper-casing makes the Contains tests case-insensitive, and a missing value
                // becomes "".
                string so = (key?.GetValue("SystemStartOptions") as string ?? "").ToUpperInvariant();
                ctx.Info("Opzioni di avvio", so.Trim());
                if (so.Contains("TESTSIGNING"))
                    ctx.Add(Severity.Sospetto, "UEFI / Driver", "Windows avviato in modalità TEST SIGNING",
                        "Permette di caricare driver non firmati (cheat kernel)", 40);
                if (so.Contains("DISABLE_INTEGRITY_CHECKS"))
                    ctx.Add(Severity.Sospetto, "UEFI / Driver", "Controllo integrità driver disattivato (nointegritychecks)", so, 40);
                // "NODEBUG" contains "DEBUG", so it has to be ruled out or every NODEBUG boot
                // would be flagged.
                if (so.Contains("DEBUG") && !so.Contains("NODEBUG"))
                    ctx.Add(Severity.Sospetto, "UEFI / Driver", "Debug del kernel attivo", so, 25);
            }

            // voci di avvio nel firmware
            string bcd = Util.Run("bcdedit", "/enum firmware");
            // Trim also removes the '\r' that is left after splitting Windows line endings on
            // '\n'.
            foreach (var line in bcd.Split('\n'))
            {
                string l = line.Trim();
                if (l.Length == 0) continue;
                string ll = l.ToLowerInvariant();
                // A line that AddIfMatch does not report, and that names an .efi file outside
                // \efi\microsoft\ and \efi\boot\, is added as an Info finding with no weight.
                if (!ctx.AddIfMatch(l, "UEFI / Driver", "Voce di avvio firmware sospetta", l))
                    if (ll.Contains(".efi") && !ll.Contains(@"\efi\microsoft\") && !ll.Contains(@"\efi\boot\"))
                        ctx.Add(Severity.Info, "UEFI / Driver", "Voce di avvio UEFI non Microsoft", l);
            }
        }

        private static void Drivers(ScanContext ctx)
        {
            var kernelDrivers = new List<string>();
            foreach (var d in Util.Wmi("SELECT Name, PathName, State FROM Win32_SystemDriver"))
            {
                // Quotes are trimmed before Path.GetFileName so quoted paths still give a plain
                // file name.
                string name = Util.W(d, "Name"), path = Util.W(d, "PathName").Trim('"'), state = Util.W(d, "State");
                string fn = Path.GetFileName(path);
                bool running = state.Equals("Running", StringComparison.OrdinalIgnoreCase);

                // \??\ is stripped after fn is taken. fn is the same either way, and the cleaned
                // path is what gets shown and tested below.
                if (path.StartsWith(@"\??\")) path = path.Substring(4);

                bool confirmed;
                if (Sig.VulnDrivers.TryGetValue(fn, out confirmed))
                {
                    // Severity matrix: confirmed and running gives Cheat (100), confirmed and not
                    // running gives Sospetto (20), unconfirmed and running gives Sospetto (20),
                    // unconfirmed and not running gives Info (0).
                    var sev = confirmed ? (running ? Severity.Cheat : Severity.Sospetto) : (running ? Severity.Sospetto : Severity.Info);
                    ctx.Add(sev, "UEFI / Driver", "Driver vulnerabile " + (running ? "CARICATO" : "registrato") + ": " + fn,
                        name + "\n" + path + "\nDriver usato per mappare cheat/spoofer nel kernel", sev == Severity.Cheat ? 100 : sev == Severity.Sospetto ? 20 : 0);
                    // A driver on the vulnerable list skips every other check.
                    continue;
                }

                if (!ctx.AddIfMatch(name + " " + fn, "UEFI / Driver", "Driver sospetto: " + name, path + " (" + state + ")")) {
                    if (Util.IsUserDir(path))
                        ctx.Add(Severity.Sospetto, "UEFI / Driver", "Driver registrato da cartella utente: " + name, path + " (" + state + ")", running ? 35 : 15);

                    // \SystemRoot\ is rewritten to %SystemRoot%\ and expanded so File.Exists gets
                    // a Win32 path. The ":\\" test limits the verdict to drive-letter paths.
                    if (running && !string.IsNullOrEmpty(path) && !File.Exists(Environment.ExpandEnvironmentVariables(path.Replace(@"\SystemRoot\", @"%SystemRoot%\")))
                        && path.Contains(":\\"))
                        ctx.Add(Severity.Sospetto, "UEFI / Driver", "Driver caricato ma file cancellato dal disco: " + name, path, 30);
                    // Only running drivers that reach this branch are counted. Drivers reported as
                    // vulnerable or by AddIfMatch are not included.
                    if (running) kernelDrivers.Add(name);
                }
            }

            ctx.Info("Driver kernel attivi", kernelDrivers.Count.ToString());
        }

        private static void EfiPartition(ScanContext ctx)
        {
            string letter = null;
            // Searches Z down to M and takes the first letter with no root directory as free. If
            // every letter is taken, the check ends with no Info entry.
            for (char c = 'Z'; c >= 'M'; c--)
            {
                string r = c + ":\\";
                if (!Directory.Exists(r)) { letter = c + ":"; break; }
            }
            if (letter == null) return;

            // mountvol /S mounts the EFI system partition at that letter. The finally block
            // removes the mount with /D, even after an early return or an exception.
            Util.Run("mountvol", letter + " /S");
            string efi = letter + "\\EFI";
            try
            {
                // Without an \EFI folder the partition counts as not mountable. The finally block
                // still runs.
                if (!Directory.Exists(efi)) { ctx.Info("Partizione EFI", "non montabile"); return; }
                ctx.Info("Partizione EFI", "controllata");

                // cartelle sconosciute
                foreach (var dir in Directory.GetDirectories(efi))
                {
                    string n = Path.GetFileName(dir);
                    // Folder names are lower-cased because KnownEfiDirs holds lowercase entries.
                    if (!KnownEfiDirs.Contains(n.ToLowerInvariant()))
                        ctx.Add(Severity.Info, "UEFI / Driver", "Cartella sconosciuta nella partizione EFI: " + n, dir.Replace(letter, "EFI:"));
                }

                // file .efi sospetti (bootkit UEFI / spoofer persistenti)
                foreach (var f in Util.SafeFiles(letter + "\\", 5, 3000))
                {
                    string name = Path.GetFileName(f);
                    string ln = name.ToLowerInvariant();
                    // The drive letter is replaced by "EFI:" in every path that is shown.
                    string shortPath = f.Replace(letter, "EFI:");
                    DateTime? wt = SafeTime(f);
                    // A file reported by AddIfMatch skips the name heuristics below.
                    if (ctx.AddIfMatch(name, "UEFI / Driver", "File sospetto nella partizione EFI: " + name, shortPath, wt)) continue;
                    // Name keywords give the strongest verdict: Cheat with weight 100.
                    if (ln.Contains("umap") || ln.Contains("voyager") || ln.Contains("efi-memory")
                        || ln.Contains("efimemory") || ln.Contains("mapper") || ln.Contains("bootkit") || ln.Contains("rootkit"))
                        ctx.Add(Severity.Cheat, "UEFI / Driver", "Bootkit/cheat UEFI nella partizione EFI: " + name, shortPath, 100, wt);
                    else if (ln.EndsWith(".efi"))
                    {
                        // Only .efi files outside \EFI\Microsoft\ can get the recent-change
                        // finding. The shell test applies wherever the file is.
                        bool micro = shortPath.IndexOf(@"\EFI\Microsoft\", StringComparison.OrdinalIgnoreCase) >= 0;
                        if (ln == "shellx64.efi" || ln == "shell.efi") ctx.Add(Severity.Sospetto, "UEFI / Driver", "Shell UEFI presente: " + name, shortPath + "\nUsata per avviare spoofer/cheat prima di Windows", 20, wt);
                        else if (!micro && wt != null && (DateTime.Now - wt.Value).TotalDays < 14)
                            ctx.Add(Severity.Sospetto, "UEFI / Driver", "File .efi non Microsoft modificato di recente: " + name, shortPath + "\nModificato: " + Util.Fmt(wt), 15, wt);
                    }
                }
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex)
            {
                // Any other error, such as access denied, becomes an Info entry.
                // OperationCanceledException is rethrown just above so that cancelling still stops
                // the scan.
                ctx.Add(Severity.Info, "UEFI / Driver", "Partizione EFI non leggibile", ex.Message);
            }
            finally
            {
                Util.Run("mountvol", letter + " /D");
            }
        }

        /// <summary>
        /// Returns null when the time cannot be read, so the recent-change test is skipped for that
        /// file.
        /// </summary>
        private static DateTime? SafeTime(string f)
        {
            try { return File.GetLastWriteTime(f); } catch { return null; }
        }

        /// <summary>
        /// Lowercase folder names accepted under \EFI without a report, compared against lowercased
        /// directory names.
        /// </summary>
        private static readonly string[] KnownEfiDirs = new[]
        {
            "microsoft", "boot", "oem", "dell", "hp", "lenovo", "asus", "acer", "msi", "gigabyte",
            "asrock", "ubuntu", "debian", "fedora", "opensuse", "arch", "refind", "grub", "systemd",
            "intel", "toshiba", "samsung", "huawei", "razer", "tools", "clover", "memtest86", "linux"
        };
    }
}

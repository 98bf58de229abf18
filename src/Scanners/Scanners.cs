/*
 * Scans the local machine for signs of cheating in FiveM and of hardware-ID spoofing, and records
 * each finding, info value or skip on a shared ScanContext. ProcessScanner checks running
 * processes, window titles and explorer's memory. When the player has enabled the option, it also
 * checks the modules and memory of the FiveM processes. Both memory passes use MemoryScanner,
 * which walks committed private pages of another process looking for signature strings and for PE
 * images that have no backing file. SpooferScanner reads hardware serials through WMI, the
 * registry and files on disk, and flags generic values, a recently rewritten MachineGuid, manual
 * MAC overrides and known serial-changing tools.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace FiveMScanner.Scanners {

    internal static class ProcessScanner {
        public static void Run(ScanContext ctx) {
            System.Diagnostics.Process explorer = null;
            foreach (var p in System.Diagnostics.Process.GetProcesses()) {
                ScanContext.CancelPoint();
                // A process that has exited, or whose name cannot be read, throws here and is
                // dropped from the scan.
                string name; try { name = p.ProcessName; } catch { continue; }
                string path = Util.ProcessPath(p.Id) ?? "";
                // Only the first process named explorer (in any letter case) in enumeration order
                // is kept for the memory scan below. It is captured before the self-skip, so our
                // own process cannot prevent it.
                if (name.ToLowerInvariant() == "explorer" && explorer == null) explorer = p;
                if (p.Id == System.Diagnostics.Process.GetCurrentProcess().Id) continue;
                // The match text joins the process name and its executable's file name, so a hit
                // on either one produces a finding. Path is empty when it could not be resolved.
                ctx.AddIfMatch(name + " " + System.IO.Path.GetFileName(path),
                    "Processi", "Processo attivo sospetto: " + name + ".exe", path, null);
                // Only processes with a known path are checked for a signature. A process that is
                // both in a user folder and unsigned is reported even if it did not match by name.
                if (path.Length > 0 && Util.IsUserDir(path) && !Util.IsSigned(path))
                    ctx.Add(Severity.Sospetto, "Processi",
                        "Processo non firmato da cartella utente: " + name + ".exe", path, 5);
            }
            // Finestre: un tool con titolo col nome del cheat è quasi certamente in uso.
            Native.EnumWindows((h, _) => {
                var sb = new System.Text.StringBuilder(256);
                if (Native.GetWindowText(h, sb, 256) > 0) {
                    string title = sb.ToString();
                    // The owner name stays empty if the process has already gone, but the PID is
                    // still reported.
                    Native.GetWindowThreadProcessId(h, out int pid);
                    string owner = "";
                    try { owner = System.Diagnostics.Process.GetProcessById(pid).ProcessName; } catch { }
                    ctx.AddIfMatch(title, "Processi", "Finestra sospetta: \"" + Util.Trunc(title, 60) + "\"",
                        "Processo: " + owner + " (PID " + pid + ")");
                }
                // Returning true tells EnumWindows to continue to the next top-level window.
                return true;
            }, IntPtr.Zero);

            // La memoria di explorer conserva i nomi di file e cartelle
            // aperti in questa sessione.
            if (explorer != null) {
                var explorerStart = Util.ProcessStart(explorer.Id);
                // An explorer that started more than 10 minutes after boot has been restarted
                // during this session. Example: boot at 10:00 and explorer at 10:25 gives 25
                // minutes, which is flagged.
                if (explorerStart != null && (explorerStart.Value - ctx.BootTime).TotalMinutes > 10)
                    ctx.Add(Severity.Sospetto, "Sistema", "Explorer riavviato dopo l'avvio del PC",
                        "Avvio PC: " + Util.Fmt(ctx.BootTime) + " - Explorer avviato: " + Util.Fmt(explorerStart), 5, explorerStart);
                ctx.Log("Scansione memoria di explorer.exe...");
                // The memory scan is capped at 768 MiB (768 << 20 bytes). The manual-map count is
                // discarded here and is used only for FiveM.
                var hits = MemoryScanner.ScanStrings(explorer.Id, 768L << 20, out _, out string memErr);
                if (memErr != null)
                    ctx.Add(Severity.Info, "Memoria", "Memoria explorer non leggibile", memErr);
                foreach (var h in hits)
                    ctx.Add(Severity.Sospetto, "Memoria", "Stringa cheat nella memoria di explorer: " + h,
                        "Indica file/cartelle con questo nome aperti in questa sessione", 30);
            }
        }

        // La memoria di FiveM si analizza solo se il giocatore lo ha autorizzato (opzione).
        public static void RunFiveM(ScanContext ctx) {
            // A process is collected when its lowercase name is exactly fivem, gta5 or citizenfx.
            // A process that throws while its name is read is ignored.
            var procs = new List<System.Diagnostics.Process>();
            foreach (var p in System.Diagnostics.Process.GetProcesses()) {
                try {
                    string n = p.ProcessName.ToLowerInvariant();
                    if (n == "fivem" || n == "gta5" || n == "citizenfx") procs.Add(p);
                } catch { }
            }
            if (procs.Count == 0) {
                ctx.Info("FiveM in esecuzione", "No");
                ctx.Skip("FiveM non era in esecuzione durante la scansione");
                return;
            }
            ctx.Info("FiveM in esecuzione", string.Join(", ", procs.Select(
                p => p.ProcessName + " (" + p.Id + ")")));

            // Memory and module analysis only runs when the player has enabled this option.
            // Otherwise the scan is recorded as skipped.
            if (!ctx.ScanGameMemory) {
                ctx.Log("Scansione memoria FiveM disattivata (opzione).");
                ctx.Skip("Analisi della memoria di FiveM non autorizzata dal giocatore (opzione disattivata)");
                return;
            }
            foreach (var p in procs) {
                ScanContext.CancelPoint();
                ctx.Log("Moduli caricati in " + p.ProcessName + "...");
                ScanModules(ctx, p);
                ctx.Log("Scansione memoria di " + p.ProcessName + " (può richiedere un minuto)...");
                // Each FiveM process may have up to 2 GiB (2048 << 20 bytes) scanned, more than
                // the cap for explorer.
                var hits = MemoryScanner.ScanStrings(p.Id, 2048L << 20, out int mapped, out string memErr);
                if (memErr != null)
                    ctx.Add(Severity.Info, "Memoria", "Memoria FiveM non leggibile", memErr);
                foreach (var h in hits)
                    ctx.Add(Severity.Sospetto, "Memoria", "Stringa cheat nella memoria di FiveM: " + h,
                        "Attenzione: anche alcune risorse anticheat dei server contengono questi nomi", 25);
                // One finding sums all the manually mapped regions found in this process, and it
                // is reported only when the count is non-zero.
                if (mapped > 0)
                    ctx.Add(Severity.Sospetto, "Memoria", "Codice eseguibile mappato manualmente in FiveM (" + mapped + " regioni)",
                        "Regioni di memoria private eseguibili con header PE (MZ): tipico dei cheat iniettati con manual-map", 30);
            }
        }

        private static void ScanModules(ScanContext ctx, System.Diagnostics.Process p) {
            try {
                foreach (System.Diagnostics.ProcessModule m in p.Modules) {
                    string f = m.FileName ?? "";
                    string low = f.ToLowerInvariant();
                    // When AddIfMatch returns true, the signature check is skipped, so one module
                    // produces at most one finding in this loop.
                    if (ctx.AddIfMatch(System.IO.Path.GetFileName(f), "FiveM",
                            "DLL sospetta caricata in FiveM: " + System.IO.Path.GetFileName(f), f)) continue;
                    // Paths under the FiveM or CitizenFX install folders count as game files and
                    // are exempt from the unsigned-DLL check, as are system and program folders.
                    bool inGame = low.Contains(@"\fivem\") || low.Contains(@"\fivem.app\") || low.Contains(@"\citizenfx");
                    if (!Util.IsSystemOrProgramDir(f) && !inGame && !Util.IsSigned(f))
                        ctx.Add(Severity.Warning, "FiveM", "DLL non firmata caricata in FiveM: " + System.IO.Path.GetFileName(f), f, 20);
                }
            } catch (Exception e) {
                // Any exception while the modules are enumerated ends the loop and produces a
                // single info finding. Modules handled before the failure keep their findings.
                ctx.Add(Severity.Info, "FiveM", "Moduli FiveM non leggibili", e.Message);
            }
        }
    }

    internal static class MemoryScanner {
        /// <summary>
        /// This is a byte-to-byte lowercase table that folds only ASCII A-Z. Every other byte,
        /// including non-ASCII, maps to itself.
        /// </summary>
        private static readonly byte[] Lower = BuildLower();
        private static byte[] BuildLower() {
            var t = new byte[256];
            for (int i = 0; i < 256; i++) t[i] = (i >= 'A' && i <= 'Z') ? (byte)(i + 32) : (byte)i;
            return t;
        }
        private static List<Pat>[] _buckets;
        private class Pat { public byte[] Bytes; public string Name; }

        /// <summary>
        /// The table is built lazily on first use and then cached in a static field. Each signature
        /// is stored twice, as lowercase ASCII bytes and as lowercase UTF-16LE bytes, in the bucket
        /// for its first byte. For example, "ab" gives 61 62 and 61 00 62 00, and both go into
        /// bucket 0x61.
        /// </summary>
        private static List<Pat>[] Buckets() {
            if (_buckets != null) return _buckets;
            var b = new List<Pat>[256];
            foreach (var s in Sig.MemoryStrings) {
                string low = s.ToLowerInvariant();
                var ascii = System.Text.Encoding.ASCII.GetBytes(low);
                var wide = System.Text.Encoding.Unicode.GetBytes(low);
                foreach (var bytes in new[] { ascii, wide }) {
                    int b0 = bytes[0];
                    (b[b0] ?? (b[b0] = new List<Pat>())).Add(new Pat { Bytes = bytes, Name = s });
                }
            }
            return _buckets = b;
        }

        // Scan delle pagine private (i cheat iniettati sono spesso manual-map
        // senza file su disco). Ritorna i nomi trovati.
        public static HashSet<string> ScanStrings(int pid, long maxBytes, out int manualMapped, out string error) {
            // The result is a set of signature names, so a string found many times, or in both
            // encodings, appears once.
            var hits = new HashSet<string>();
            manualMapped = 0; error = null;
            IntPtr h = Native.OpenProcess(Native.PROCESS_QUERY_INFORMATION | Native.PROCESS_VM_READ, false, pid);
            // If the process cannot be opened, the error text carries the Win32 code and the
            // result is empty. No handle is left to close.
            if (h == IntPtr.Zero) { error = "OpenProcess fallito (errore " + System.Runtime.InteropServices.Marshal.GetLastWin32Error() + ")"; return hits; }
            var buckets = Buckets();
            var buf = new byte[4 << 20];
            long scanned = 0;
            var sw = System.Diagnostics.Stopwatch.StartNew();
            try {
                long addr = 0;
                int miSize = System.Runtime.InteropServices.Marshal.SizeOf(typeof(Native.MEMORY_BASIC_INFORMATION));
                // The walk ends at the user-mode address limit, at the maxBytes cap, after 90
                // seconds, or when VirtualQueryEx fails past the last region.
                while (addr < 0x7FFFFFFFFFFFL && scanned < maxBytes && sw.Elapsed.TotalSeconds < 90) {
                    ScanContext.CancelPoint();
                    Native.MEMORY_BASIC_INFORMATION mi;
                    if (Native.VirtualQueryEx(h, (IntPtr)addr, out mi, (IntPtr)miSize) == IntPtr.Zero) break;
                    long baseA = mi.BaseAddress.ToInt64(), size = mi.RegionSize.ToInt64();
                    if (size <= 0) break;
                    // The address advances before any filtering, so a skipped region never causes
                    // the same region to be queried again.
                    addr = baseA + size;
                    // Reserved or free regions, guard pages and no-access pages are skipped
                    // because reading them would fail or fault. Image and file-mapped regions are
                    // skipped too, so only private memory is searched.
                    if (mi.State != Native.MEM_COMMIT || (mi.Protect & Native.PAGE_GUARD) != 0
                        || mi.Protect == Native.PAGE_NOACCESS || mi.Protect == 0) continue;
                    if (mi.Type != Native.MEM_PRIVATE) continue;
                    // Regione privata eseguibile che inizia con MZ: codice iniettato
                    // copiato (o mappato a mano) nel processo.
                    if ((mi.Protect & 0xF0u) != 0) {
                        var head = new byte[512];
                        if (Native.ReadProcessMemory(h, mi.BaseAddress, head, (IntPtr)head.Length, out IntPtr hn)
                            && hn.ToInt64() >= 64 && head[0] == 'M' && head[1] == 'Z') {
                            // The 4-byte value at offset 60 is the DOS header's pointer to the PE
                            // signature. Requiring at least 64 bytes read makes this value valid,
                            // and the limit of 0x1F0 keeps both signature bytes inside the
                            // 512-byte head.
                            int lfanew = System.BitConverter.ToInt32(head, 60);
                            if (lfanew > 0 && lfanew < 0x1F0 && head[lfanew] == 'P' && head[lfanew + 1] == 'E')
                                manualMapped++;
                        }
                    }
                    // Regions larger than 256 MiB get only the header check above. Their contents
                    // are not searched for strings.
                    if (size > 256 << 20) continue; // regioni enormi: solo l'header sopra
                    // Regions are read in 4 MiB chunks. The cap is checked before each chunk, so
                    // the total can pass maxBytes by less than one chunk.
                    for (long off = 0; off < size && scanned < maxBytes; off += buf.Length) {
                        int want = (int)Math.Min(buf.Length, size - off);
                        // An unreadable chunk is skipped and the next offset is tried. Only bytes
                        // actually read count toward the cap.
                        if (!Native.ReadProcessMemory(h, (IntPtr)(baseA + off), buf, (IntPtr)want, out IntPtr n)) continue;
                        int read = (int)n.ToInt64();
                        scanned += read;
                        Search(buf, read, buckets, hits);
                    }
                }
            } finally { Native.CloseHandle(h); }
            return hits;
        }

        /// <summary>
        /// For each position, the buffer byte is lowercased through the table to pick a bucket. The
        /// rest of each pattern in that bucket is then compared, again lowercasing the buffer side.
        /// The first byte is not compared again because the bucket index already guarantees it
        /// matches.
        /// </summary>
        private static void Search(byte[] buf, int len, List<Pat>[] buckets, HashSet<string> hits) {
            var lo = Lower;
            for (int i = 0; i < len; i++) {
                var list = buckets[lo[buf[i]]];
                if (list == null) continue;
                for (int p = 0; p < list.Count; p++) {
                    byte[] pat = list[p].Bytes;
                    // A pattern that would run past the valid data is not compared at this
                    // position.
                    if (i + pat.Length > len) continue;
                    int k = 1;
                    for (; k < pat.Length; k++)
                        if (lo[buf[i + k]] != pat[k]) break;
                    if (k == pat.Length) hits.Add(list[p].Name);
                }
            }
        }
    }

    internal static class SpooferScanner {
        private static readonly string[] Bogus = {
            "", "default string", "to be filled by o.e.m.", "to be filled by oem", "none",
            "system serial number", "0", "00000000", "0123456789", "123456789",
            "chassis serial number", "base board serial number", "not applicable", "n/a"
        };

        public static void Run(ScanContext ctx) {
            int bogus = 0;
            // This helper records the value as info and counts it as generic when it is in the
            // Bogus list, or when it is empty after trimming 0, - and f. For example,
            // "00000000-0000-0000-0000-000000000000" and "ffffffff" both count.
            Func<string, string, string> check = (label, value) => {
                ctx.Info(label, value);
                string v = (value ?? "").Trim().ToLowerInvariant();
                if (Array.IndexOf(Bogus, v) >= 0 || v.Trim(new[] { '0', '-', 'f' }) == "") bogus++;
                return value;
            };

            // Only the first result row is used for the board, the BIOS and the system product.
            // Every disk drive is checked.
            var bb = Util.Wmi("SELECT Manufacturer, Product, SerialNumber FROM Win32_BaseBoard").FirstOrDefault();
            if (bb != null) {
                ctx.Info("Scheda madre", Util.W(bb, "Manufacturer") + " " + Util.W(bb, "Product"));
                check("HWID seriale scheda madre", Util.W(bb, "SerialNumber"));
            }
            var bios = Util.Wmi("SELECT SerialNumber, SMBIOSBIOSVersion, ReleaseDate FROM Win32_BIOS").FirstOrDefault();
            if (bios != null) {
                check("HWID seriale BIOS", Util.W(bios, "SerialNumber"));
                ctx.Info("Versione BIOS", Util.W(bios, "SMBIOSBIOSVersion"));
            }
            var cs = Util.Wmi("SELECT UUID FROM Win32_ComputerSystemProduct").FirstOrDefault();
            if (cs != null) check("HWID UUID sistema", Util.W(cs, "UUID"));
            foreach (var d in Util.Wmi("SELECT Model, SerialNumber FROM Win32_DiskDrive")) {
                check("HWID disco " + Util.W(d, "Model"), Util.W(d, "SerialNumber"));
            }
            // MAC addresses are reported only as info. They do not count toward the generic-ID
            // total.
            foreach (var n in Util.Wmi("SELECT Name, MACAddress FROM Win32_NetworkAdapter WHERE PhysicalAdapter = TRUE AND MACAddress IS NOT NULL"))
                ctx.Info("MAC " + Util.W(n, "Name"), Util.W(n, "MACAddress"));

            using (var k = Util.HKLM(@"SOFTWARE\Microsoft\Cryptography")) {
                ctx.Info("HWID MachineGuid", k?.GetValue("MachineGuid") as string ?? "?");
                var dt = k != null ? Util.RegKeyLastWrite(k) : null;
                // A MachineGuid key last written less than 7 days ago is flagged, with the write
                // time attached to the finding.
                if (dt != null && (DateTime.Now - dt.Value).TotalDays < 7)
                    ctx.Add(Severity.Sospetto, "Spoofer / HWID", "MachineGuid modificato di recente",
                        "Chiave modificata il " + Util.Fmt(dt) + ": gli spoofer cambiano questo ID", 15, dt);
            }
            using (var k = Util.HKLM(@"SYSTEM\CurrentControlSet\Control\IDConfigDB\Hardware Profiles\0001"))
                ctx.Info("HWID HwProfileGuid", k?.GetValue("HwProfileGuid") as string ?? "?");
            try {
                string root = System.IO.Path.GetPathRoot(Environment.SystemDirectory);
                // This runs "vol" on the system drive with a 5-second limit and reports the last
                // non-empty line of its output. Any failure leaves the value out.
                var vol = Util.Run("cmd", "/c vol " + root.TrimEnd('\\'), 5000);
                ctx.Info("Seriale volume " + root, vol.Split('\n').LastOrDefault(l => l.Trim().Length > 0)?.Trim());
            } catch { }
            // A single generic identifier does not trigger this finding. Two or more are needed.
            if (bogus >= 2)
                ctx.Add(Severity.Info, "Spoofer / HWID", bogus + " identificativi hardware vuoti o generici",
                    "Comune su schede economiche, ma anche risultato tipico di uno spoofer", 5);

            // MAC cambiato a mano: NetworkAddress nelle proprietà dell'adattatore.
            using (var root = Util.HKLM(@"SYSTEM\CurrentControlSet\Control\Class\{4d36e972-e325-11ce-bfc1-08002be10318}")) {
                if (root != null) foreach (var sk in root.GetSubKeyNames()) {
                    // Only subkeys with four-character names are examined, such as 0000 or 0001.
                    // Other subkeys are skipped.
                    if (sk.Length != 4) continue;
                    using (var k = root.OpenSubKey(sk)) {
                        // A subkey that cannot be opened yields a null address and is skipped, so
                        // k is non-null on the lines below.
                        string addr = k?.GetValue("NetworkAddress") as string;
                        if (string.IsNullOrWhiteSpace(addr)) continue;
                        string desc = k.GetValue("DriverDesc") as string ?? "";
                        ctx.Add(Severity.Sospetto, "Spoofer / HWID", "MAC address cambiato manualmente",
                            desc + " -> " + addr, 15);
                    }
                }
            }
            // Tool noti per resettare seriali / cambiare volume serial.
            foreach (var dir in new[] { Environment.GetFolderPath(Environment.SpecialFolder.Windows), System.IO.Path.GetTempPath(), "C:\\" })
                foreach (var f in new[] { "AMIDEWINx64.EXE", "AMIDEWIN.EXE", "amifldrv64.sys", "AFUWINx64.EXE", "Volumeid64.exe", "Volumeid.exe" }) {
                    // Six fixed file names are checked in each of three folders: the Windows
                    // folder, the temp folder and the root of C:. Each file that exists is
                    // reported with its last-write time.
                    string full = System.IO.Path.Combine(dir, f);
                    if (System.IO.File.Exists(full))
                        ctx.Add(Severity.Sospetto, "Spoofer / HWID", "Tool per cambiare seriali hardware: " + f, full, 35, System.IO.File.GetLastWriteTime(full));
                }
        }
    }
}

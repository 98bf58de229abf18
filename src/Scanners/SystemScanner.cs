/*
 * Gathers facts about the local Windows machine and looks for signs that traces were wiped or
 * hidden: stopped services, cleared logs, clock changes, new drivers, virtual machines, cached
 * cheat domains, Defender exclusions and detections, and USB storage history. Run calls seven
 * private checks one after another. Each check reads WMI, the registry, the event logs or command
 * output. Plain facts go to ctx.Info, and findings go to ctx.Add with a severity, category, title,
 * detail, a number and an optional time. ctx.AddIfMatch runs the signature check first, and its
 * bool result decides whether a generic finding is still added. The only shared state is ctx,
 * whose BootTime several checks compare against.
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
    internal static class SystemScanner
    {
        /// <summary>
        /// XPath fragment for the System filter that keeps only events from the last 604800000 ms,
        /// which is 7 days. It begins with " and ", so it must follow another condition inside the
        /// same brackets.
        /// </summary>
        private const string Last7 = " and TimeCreated[timediff(@SystemTime) <= 604800000]";

        /// <summary>
        /// The checks are independent of each other and all report into the same ctx, in this fixed
        /// order.
        /// </summary>
        public static void Run(ScanContext ctx)
        {
            Info(ctx);
            Services(ctx);
            Events(ctx);
            VirtualMachine(ctx);
            Dns(ctx);
            Defender(ctx);
            UsbHistory(ctx);
        }

        /// <summary>
        /// Only the first WMI row is used for the OS, computer system and CPU, while every video
        /// controller adds its own GPU entry. Missing rows simply leave those entries out.
        /// </summary>
        private static void Info(ScanContext ctx)
        {
            ctx.Info("PC", Environment.MachineName);
            ctx.Info("Utente Windows", Environment.UserName);
            var os = Util.Wmi("SELECT Caption, Version, InstallDate FROM Win32_OperatingSystem").FirstOrDefault();
            if (os != null)
            {
                ctx.Info("Windows", Util.W(os, "Caption") + " " + Util.W(os, "Version"));
                // InstallDate is a WMI DMTF date string. If it can't be converted, the entry is
                // silently left out.
                try { ctx.Info("Windows installato", Util.Fmt(ManagementDateTimeConverter.ToDateTime(Util.W(os, "InstallDate")))); }
                catch { }
            }
            ctx.Info("Ultimo avvio PC", Util.Fmt(ctx.BootTime));
            ctx.Info("Fuso orario", TimeZoneInfo.Local.DisplayName);

            var cs = Util.Wmi("SELECT Manufacturer, Model FROM Win32_ComputerSystem").FirstOrDefault();
            if (cs != null) ctx.Info("Modello", Util.W(cs, "Manufacturer") + " " + Util.W(cs, "Model"));
            var cpu = Util.Wmi("SELECT Name FROM Win32_Processor").FirstOrDefault();
            if (cpu != null) ctx.Info("CPU", Util.W(cpu, "Name"));
            foreach (var gpu in Util.Wmi("SELECT Name FROM Win32_VideoController"))
                ctx.Info("GPU", Util.W(gpu, "Name"));
            ctx.Info("Monitor", System.Windows.Forms.Screen.AllScreens.Length.ToString());

            // Example: booted 10 minutes ago gives 10 < 15, so a finding with weight 10 stamped
            // with the boot time is added; at 20 minutes nothing is added.
            if ((DateTime.Now - ctx.BootTime).TotalMinutes < 15)
                ctx.Add(Severity.Sospetto, "Sistema", "PC riavviato da meno di 15 minuti",
                    "Il riavvio cancella le tracce in memoria. Avvio: " + Util.Fmt(ctx.BootTime), 10, ctx.BootTime);
        }

        /// <summary>Servizi che cheat/spoofer spengono per non lasciare tracce.</summary>
        private static readonly (string Name, string Human, bool Critical)[] Watched =
        {
            ("SysMain", "Prefetch/SysMain", true),
            ("EventLog", "Registro eventi", true),
            ("Dnscache", "Cache DNS", true),
            ("DPS", "Diagnostic Policy Service", true),
            ("PcaSvc", "Program Compatibility Assistant", false),
            ("Appinfo", "Application Information", false),
            ("DiagTrack", "Telemetria", false),
            ("WSearch", "Windows Search", false),
        };

        /// <summary>
        /// Services from Watched that don't exist on this machine are skipped. A critical service
        /// that is stopped or disabled is suspicious: weight 35 for EventLog, 25 for the others. A
        /// non-critical one is reported as Info only when disabled.
        /// </summary>
        private static void Services(ScanContext ctx)
        {
            // The lookup ignores case, so Watched names match WMI names regardless of
            // capitalisation.
            var byName = Util.Wmi("SELECT Name, ProcessId, State, StartMode FROM Win32_Service")
                .ToDictionary(o => Util.W(o, "Name"), o => o, StringComparer.OrdinalIgnoreCase);

            foreach (var w in Watched)
            {
                if (!byName.TryGetValue(w.Name, out var svc)) continue;
                var state = Util.W(svc, "State");
                var mode = Util.W(svc, "StartMode");
                ctx.Info("Servizio " + w.Name, state + " / " + mode);

                bool notRunning = !state.Equals("Running", StringComparison.OrdinalIgnoreCase);
                bool disabled = mode.Equals("Disabled", StringComparison.OrdinalIgnoreCase);

                if (w.Critical && (notRunning || disabled))
                {
                    ctx.Add(Severity.Sospetto, "Sistema", "Servizio " + w.Human + " (" + w.Name + ") fermo o disattivato",
                        "Stato: " + state + ", avvio: " + mode + ". Viene fermato per non lasciare tracce",
                        w.Name == "EventLog" ? 35 : 25);
                }
                else if (!w.Critical && disabled)
                {
                    ctx.Add(Severity.Info, "Sistema", "Servizio " + w.Human + " disattivato", "Avvio: " + mode);
                }

                // Servizio riavviato di recente: stato a runtime e PID creato dopo l'avvio del PC
                if (w.Critical && !notRunning)
                {
                    int pid;
                    // The PID must parse and be positive before the process start time is looked
                    // up; otherwise the restart check is skipped.
                    if (int.TryParse(Util.W(svc, "ProcessId"), out pid) && pid > 0)
                    {
                        var start = Util.ProcessStart(pid);
                        // Example: boot at 08:00 and service process started at 08:30 gives 30 >
                        // 10 minutes, so a restart finding with weight 20 is added, timed at the
                        // process start.
                        if (start.HasValue && (start.Value - ctx.BootTime).TotalMinutes > 10)
                            ctx.Add(Severity.Sospetto, "Sistema", "Servizio " + w.Human + " riavviato dopo l'avvio del PC",
                                "Avvio PC: " + Util.Fmt(ctx.BootTime) + " - servizio avviato: " + Util.Fmt(start) +
                                "\nRiavviare il servizio cancella le tracce in memoria", 20, start);
                    }
                }
            }

            // BAM disattivato
            using (var bam = Util.HKLM(@"SYSTEM\CurrentControlSet\Services\bam"))
            {
                // A missing bam key leaves v null and adds nothing. A Start value of 4 is the
                // registry start type for a disabled service.
                var v = bam?.GetValue("Start");
                if (v is int && (int)v == 4)
                    ctx.Add(Severity.Sospetto, "Sistema", "Driver BAM disattivato", "Nasconde le esecuzioni dei programmi", 25);
            }
        }

        /// <summary>
        /// Reads the named log newest-first and keeps at most 500 records. Any failure, such as a
        /// missing log or denied access, is swallowed, and the records read so far are still
        /// returned. Because this is an iterator, the query only runs when the caller starts
        /// enumerating.
        /// </summary>
        private static IEnumerable<EventRecord> Query(string log, string xpath)
        {
            var list = new List<EventRecord>();
            try
            {
                var q = new EventLogQuery(log, PathType.LogName, xpath) { ReverseDirection = true };
                using (var r = new EventLogReader(q))
                {
                    EventRecord rec;
                    int n = 0;
                    while (n++ < 500 && (rec = r.ReadEvent()) != null) list.Add(rec);
                }
            }
            catch { }
            // Each record holds a native handle: it is released once the caller moves past it.
            foreach (var rec in list) using (rec) yield return rec;
        }

        /// <summary>
        /// Runs five 7-day event log queries in turn, each turning matching events into timed
        /// findings. Events whose properties can't be read are skipped by the per-event catch
        /// blocks.
        /// </summary>
        private static void Events(ScanContext ctx)
        {
            // Registro di sicurezza cancellato
            foreach (var rec in Query("Security", "*[System[(EventID=1102)" + Last7 + "]]"))
                ctx.Add(Severity.Sospetto, "Registro eventi", "Registro Sicurezza cancellato", "Il " + Util.Fmt(rec.TimeCreated), 30, rec.TimeCreated);

            // Registro eventi cancellato
            foreach (var rec in Query("System", "*[System[(EventID=104)" + Last7 + "]]"))
            {
                string log = "";
                // Property 2 is used as the cleared log's name when present. It stays empty
                // otherwise, so the title gets no parenthesised part.
                try { log = rec.Properties.Count > 2 ? rec.Properties[2].Value?.ToString() : ""; } catch { }
                ctx.Add(Severity.Sospetto, "Registro eventi", "Registro eventi cancellato" + (log != "" ? " (" + log + ")" : ""),
                    "Il " + Util.Fmt(rec.TimeCreated), 25, rec.TimeCreated);
            }

            // Tipo di avvio di un servizio chiave modificato
            foreach (var rec in Query("System", "*[System[(EventID=7040)" + Last7 + "]]"))
            {
                string msg = "";
                // All event properties are joined, so the keyword checks below hit service names
                // and display names alike, in English or Italian. "dps" counts only as a whole word,
                // so the key name DPS matches and CDPSvc does not.
                try { msg = string.Join(" ", rec.Properties.Select(p => p.Value?.ToString())); } catch { }
                // Lower-casing once lets every keyword test below use plain Contains.
                string lm = msg.ToLowerInvariant();
                if (lm.Contains("sysmain") || lm.Contains("eventlog") || lm.Contains("event log") || lm.Contains("dnscache")
                    || lm.Contains("pcasvc") || lm.Contains("diagnostic policy") || Regex.IsMatch(lm, @"\bdps\b") || lm.Contains("registro eventi"))
                {
                    ctx.Add(Severity.Sospetto, "Registro eventi", "Tipo di avvio di un servizio chiave modificato",
                        Util.Fmt(rec.TimeCreated) + "  " + Util.Trunc(msg, 200), 15, rec.TimeCreated);
                }
            }

            // Orologio di sistema cambiato: data/ora falsata per "nascondere" file creati ora
            foreach (var rec in Query("System", "*[System[Provider[@Name='Microsoft-Windows-Kernel-General'] and (EventID=1)" + Last7 + "]]"))
            {
                try
                {
                    // Property 0 is read as the new time and property 1 as the old one. If either
                    // isn't a DateTime, the cast throws and the event is skipped.
                    var newTime = (DateTime)rec.Properties[0].Value;
                    var oldTime = (DateTime)rec.Properties[1].Value;
                    // Example: a clock moved back by 2 hours gives diff 120 > 5, so the title says
                    // 120 minutes. Shifts of 5 minutes or less are ignored.
                    double diff = Math.Abs((newTime - oldTime).TotalMinutes);
                    if (diff > 5)
                        ctx.Add(Severity.Sospetto, "Registro eventi", "Ora di sistema cambiata di " + Math.Round(diff) + " minuti",
                            "Da " + Util.Fmt(oldTime.ToLocalTime()) + " a " + Util.Fmt(newTime.ToLocalTime()) +
                            " (usato per falsare le date dei file)", 20, rec.TimeCreated);
                }
                catch { }
            }

            // Servizi/driver installati di recente: driver vulnerabili noti (BYOVD) + servizi da cartelle utente
            foreach (var rec in Query("System", "*[System[(EventID=7045)" + Last7 + "]]"))
            {
                try
                {
                    // Properties 0 and 1 are read as the service name and its image path; property
                    // 2, the type, is optional.
                    string name = rec.Properties[0].Value?.ToString() ?? "";
                    string file = rec.Properties[1].Value?.ToString() ?? "";
                    string type = rec.Properties.Count > 2 ? rec.Properties[2].Value?.ToString() ?? "" : "";
                    // Quotes around the image path are removed before taking the file name, so a
                    // quoted full path to drv.sys gives the key drv.sys used for the driver
                    // lookup.
                    string key = Path.GetFileName(file.Trim('"'));

                    bool isCheat;
                    if (Sig.VulnDrivers.TryGetValue(key, out isCheat))
                    {
                        // A driver listed in Sig.VulnDrivers is reported as Cheat with weight 100
                        // when its flag is true, otherwise as Sospetto with weight 15.
                        ctx.Add(isCheat ? Severity.Cheat : Severity.Sospetto, "UEFI / Driver",
                            "Driver vulnerabile installato: " + key,
                            name + "\n" + file + "\nIl " + Util.Fmt(rec.TimeCreated) + " (usato per caricare cheat/spoofer nel kernel)",
                            isCheat ? 100 : 15, rec.TimeCreated);
                        // Skips the signature and user-folder checks, so a listed driver is
                        // reported only once.
                        continue;
                    }

                    bool matched = ctx.AddIfMatch(name + " " + key, "UEFI / Driver", "Servizio/driver sospetto installato: " + name,
                        file + "\nIl " + Util.Fmt(rec.TimeCreated), rec.TimeCreated);
                    // Only when no signature matched is the user-folder rule applied. It gives
                    // weight 30 if the service type mentions kernel, otherwise 10.
                    if (!matched && Util.IsUserDir(file))
                        ctx.Add(Severity.Sospetto, "UEFI / Driver", "Servizio installato da cartella utente: " + name,
                            file + "\nTipo: " + type + "\nIl " + Util.Fmt(rec.TimeCreated), type.ToLowerInvariant().Contains("kernel") ? 30 : 10, rec.TimeCreated);
                }
                catch { }
            }
        }

        /// <summary>
        /// Manufacturer, model and BIOS text are joined in lower case and searched for known
        /// hypervisor keywords. The first keyword found is reported with weight 40 and the method
        /// returns, so there is at most one finding.
        /// </summary>
        private static void VirtualMachine(ScanContext ctx)
        {
            var cs = Util.Wmi("SELECT Manufacturer, Model FROM Win32_ComputerSystem").FirstOrDefault();
            var bios = Util.Wmi("SELECT Manufacturer, SMBIOSBIOSVersion FROM Win32_BIOS").FirstOrDefault();
            string info = ((cs != null ? Util.W(cs, "Manufacturer") + " " + Util.W(cs, "Model") : "") + " " +
                           (bios != null ? Util.W(bios, "Manufacturer") + " " + Util.W(bios, "SMBIOSBIOSVersion") : "")).ToLowerInvariant();
            foreach (var m in new[] { "vmware", "virtualbox", "vbox", "qemu", "kvm", "xen", "parallels", "virtual machine", "bochs" })
            {
                if (info.Contains(m))
                {
                    ctx.Add(Severity.Sospetto, "Sistema", "Lo scanner gira dentro una macchina virtuale (" + m + ")", info, 40);
                    return;
                }
            }
        }

        private static void Dns(ScanContext ctx)
        {
            // The whole cache listing is captured as text, with 20000 passed as the time limit to
            // Util.Run.
            string txt = Util.Run("ipconfig", "/displaydns", 20000);
            var seen = new HashSet<string>();
            foreach (var line in txt.Split('\n'))
            {
                var l = line.Trim();
                // Empty lines and lines without a dot can't hold a domain and are skipped.
                if (l.Length == 0 || !l.Contains(".")) continue;
                // For "label : value" lines only the text after the last colon is the domain. Each
                // domain is matched once, so the header and "Record Name" lines of one cache entry,
                // and repeated entries, give a single finding.
                string dom = l.Contains(":") ? l.Substring(l.LastIndexOf(':') + 1).Trim() : l;
                if (!seen.Add(dom)) continue;
                // The signature check is run on the whole trimmed line, while the title shows the
                // extracted domain.
                var sev = Sig.MatchDomain(l, out var kw);
                if (sev != null)
                {
                    // Cheat matches get weight 100 and other severities 15. A null result means no
                    // match and no finding.
                    ctx.Add(sev.Value, "Rete / DNS", "Sito di cheat visitato di recente: " + dom,
                        "Trovato nella cache DNS [" + kw + "]", sev.Value == Severity.Cheat ? 100 : 15);
                }
            }
        }

        private static void Defender(ScanContext ctx)
        {
            // Without a Defender preferences object, only an info entry is written and all
            // Defender checks are skipped.
            var pref = Util.Wmi("SELECT * FROM MSFT_MpPreference", @"root\Microsoft\Windows\Defender").FirstOrDefault();
            if (pref == null)
            {
                ctx.Info("Windows Defender", "non disponibile");
                return;
            }
            foreach (var prop in new[] { "ExclusionPath", "ExclusionProcess", "ExclusionExtension" })
            {
                try
                {
                    // Each non-blank exclusion not starting with "N/A" goes to the signature check
                    // first. If nothing matched, it becomes a generic suspicious finding with
                    // weight 10.
                    if (pref[prop] is string[] excl)
                        foreach (var e in excl)
                            if (!string.IsNullOrWhiteSpace(e) && !e.StartsWith("N/A"))
                                if (!ctx.AddIfMatch(e, "Antivirus", "Esclusione antivirus: " + e, prop))
                                    ctx.Add(Severity.Sospetto, "Antivirus", "Esclusione antivirus: " + e, prop + " - i cheat chiedono spesso di escludere la loro cartella", 10);
                }
                catch { }
            }
            try
            {
                // The setting must be a true bool to count as disabled; a missing or non-bool
                // value adds nothing.
                bool off = pref["DisableRealtimeMonitoring"] is bool && (bool)pref["DisableRealtimeMonitoring"];
                if (off) ctx.Add(Severity.Sospetto, "Antivirus", "Protezione in tempo reale di Defender disattivata", "", 10);
            }
            catch { }

            // Grouping by ThreatID before building the dictionary keeps only the first name for
            // each ID, so repeated IDs don't collide.
            var threats = Util.Wmi("SELECT ThreatID, ThreatName FROM MSFT_MpThreat", @"root\Microsoft\Windows\Defender")
                .GroupBy(t => Util.W(t, "ThreatID"))
                .ToDictionary(g => g.Key, g => Util.W(g.First(), "ThreatName"));

            var detections = Util.Wmi("SELECT ThreatID, Resources, InitialDetectionTime FROM MSFT_MpThreatDetection", @"root\Microsoft\Windows\Defender");
            foreach (var det in detections)
            {
                string tid = Util.W(det, "ThreatID");
                threats.TryGetValue(tid, out var name);
                // Detections whose ID has no known name are shown by the raw ID.
                name = name ?? tid;
                string res = "";
                try
                {
                    // At most 5 affected resources are listed.
                    if (det["Resources"] is string[] r) res = string.Join("\n", r.Take(5));
                }
                catch { }
                DateTime? when = null;
                try { when = ManagementDateTimeConverter.ToDateTime(Util.W(det, "InitialDetectionTime")); } catch { }
                // Example: a detection first seen 90 days ago is skipped. A detection whose time
                // couldn't be parsed keeps when null and is still reported.
                if (when.HasValue && (DateTime.Now - when.Value).TotalDays > 60) continue;

                string lower = name.ToLowerInvariant();
                // When no signature matches, names containing one of these words become Sospetto
                // with weight 20; all others are Info with weight 0.
                bool cheatName = lower.Contains("hacktool") || lower.Contains("gamehack") || lower.Contains("cheat") || lower.Contains("injector");
                if (!ctx.AddIfMatch(res, "Antivirus", "Defender ha rilevato: " + name, res + "\nIl " + Util.Fmt(when), when))
                    ctx.Add(cheatName ? Severity.Sospetto : Severity.Info, "Antivirus",
                        "Defender ha rilevato: " + name, res + "\nIl " + Util.Fmt(when), cheatName ? 20 : 0, when);
            }
        }

        /// <summary>
        /// Walks each device key under USBSTOR and each instance beneath it, one text line per
        /// instance. Each line is the key's last-write time followed by its FriendlyName, or the
        /// device key name when that value is missing.
        /// </summary>
        private static void UsbHistory(ScanContext ctx)
        {
            var devices = new List<string>();
            using (var usb = Util.HKLM(@"SYSTEM\CurrentControlSet\Enum\USBSTOR"))
            {
                // Without the USBSTOR key, nothing is reported.
                if (usb == null) return;
                foreach (var d in usb.GetSubKeyNames())
                {
                    using (var dk = usb.OpenSubKey(d))
                    {
                        if (dk == null) continue;
                        foreach (var inst in dk.GetSubKeyNames())
                        {
                            using (var ik = dk.OpenSubKey(inst))
                            {
                                string friendly = ik?.GetValue("FriendlyName") as string ?? d;
                                var last = ik == null ? null : Util.RegKeyLastWrite(ik);
                                devices.Add(Util.Fmt(last) + "  " + friendly);
                            }
                        }
                    }
                }
            }
            // The title counts every instance, while the detail shows 30 lines sorted in
            // descending text order. That order follows dates only as far as Util.Fmt's format
            // sorts as text.
            if (devices.Count > 0)
                ctx.Add(Severity.Info, "USB", "Dispositivi di archiviazione USB mai collegati (" + devices.Count + ")",
                    string.Join("\n", devices.OrderByDescending(x => x).Take(30)));
        }
    }
}

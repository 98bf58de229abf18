using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using FiveMScanner.Scanners;

namespace FiveMScanner
{
    // Livello di un risultato: i valori numerici decidono l'ordine del report e le classi .s0/.s1/.s2.
    public enum Severity { Info = 0, Sospetto = 1, Warning = 1, Cheat = 2 }

    public class Finding
    {
        public Severity Severity;
        public int Weight;
        public string Category, Title, Detail, RuleId, CheckId, Matched;
        public DateTime? When;
    }

    public class CheckResult
    {
        public string Id, Name, Status, Reason;
        public long DurationMs;
    }

    // Stato di una scansione: dati del giocatore, risultati, controlli eseguiti, informazioni di sistema e log.
    public class ScanContext
    {
        public string PlayerName, DiscordId, ReportId = Guid.NewGuid().ToString();
        public bool ScanGameMemory, Cancelled;
        public DateTime Started = DateTime.Now, Finished, BootTime = GetBootTime();
        public readonly List<Finding> Findings = new List<Finding>();
        public readonly List<CheckResult> Checks = new List<CheckResult>();
        public readonly List<KeyValuePair<string, string>> SystemInfo = new List<KeyValuePair<string, string>>();
        public readonly List<string> LogLines = new List<string>();
        /// <summary>Called on the scanning thread for every log line.</summary>
        public Action<string> OnLog;

        // I controlli, nell'ordine in cui vengono eseguiti.
        public static readonly (string Id, string Name, Action<ScanContext> Body)[] AllChecks =
        {
            ("processes", "Processi, finestre e memoria di explorer", ProcessScanner.Run),
            ("fivem-processes", "Processi, moduli e memoria di FiveM", ProcessScanner.RunFiveM),
            ("hwid", "ID hardware e tracce di spoofer", SpooferScanner.Run),
            ("files", "File: cestino, cartelle utente, unità rimovibili", FileScanner.Run),
            ("fivem-folder", "Cartella di FiveM", FiveMFolderScanner.Run),
            ("system", "Sistema, servizi e registri eventi", SystemScanner.Run),
            ("execution", "Tracce di esecuzione dei programmi", ExecutionScanner.Run),
            ("uefi", "UEFI e driver kernel", UefiScanner.Run),
        };

        [ThreadStatic] static ScanContext running;
        volatile bool cancelRequested;
        CheckResult current;

        static DateTime GetBootTime()
        {
            try { return DateTime.Now - TimeSpan.FromMilliseconds(Native.GetTickCount64()); }
            catch { return DateTime.Now - TimeSpan.FromMilliseconds((uint)Environment.TickCount); }
        }

        /// <summary>Asks the scan to stop at its next CancelPoint; safe from any thread.</summary>
        public void Cancel() { cancelRequested = true; }

        public static void CancelPoint()
        {
            if (running != null && running.cancelRequested) throw new OperationCanceledException();
        }

        // Esegue i controlli in ordine sul thread chiamante. Un controllo che lancia un'eccezione è "failed",
        // uno che chiama Skip è "skipped"; dopo l'annullamento il controllo in corso e i successivi sono "cancelled".
        public void Run((string Id, string Name, Action<ScanContext> Body)[] checks = null)
        {
            checks = checks ?? AllChecks;
            running = this;
            try
            {
                for (int i = 0; i < checks.Length; i++)
                {
                    current = new CheckResult { Id = checks[i].Id, Name = checks[i].Name, Status = "completed" };
                    Checks.Add(current);
                    var sw = Stopwatch.StartNew();
                    try
                    {
                        CancelPoint();
                        Log("[" + (i + 1) + "/" + checks.Length + "] " + current.Name + "...");
                        checks[i].Body(this);
                    }
                    catch (OperationCanceledException)
                    {
                        Cancelled = true;
                        current.Status = "cancelled";
                        current.Reason = "Scansione annullata dall'utente";
                    }
                    catch (Exception e)
                    {
                        current.Status = "failed";
                        current.Reason = e.Message;
                        Log("Errore in " + current.Name + ": " + e.Message);
                    }
                    current.DurationMs = sw.ElapsedMilliseconds;
                    if (Cancelled)
                    {
                        foreach (var c in checks.Skip(i + 1))
                            Checks.Add(new CheckResult { Id = c.Id, Name = c.Name, Status = "cancelled", Reason = "Scansione annullata dall'utente" });
                        Log("Scansione annullata.");
                        break;
                    }
                }
            }
            finally { running = null; current = null; }
        }

        public void Skip(string reason)
        {
            if (current == null) return;
            current.Status = "skipped";
            current.Reason = reason;
        }

        public void Log(string line)
        {
            line = DateTime.Now.ToString("HH:mm:ss") + "  " + line;
            lock (LogLines) LogLines.Add(line);
            OnLog?.Invoke(line);
        }

        public void Info(string key, string value)
        {
            lock (SystemInfo) SystemInfo.Add(new KeyValuePair<string, string>(key, value));
        }

        public void Add(Severity sev, string category, string title, string detail, int weight = 0, DateTime? when = null)
            => Add(sev, category, title, detail, weight, when, null);

        void Add(Severity sev, string category, string title, string detail, int weight, DateTime? when, string matched)
        {
            var f = new Finding
            {
                Severity = sev, Weight = weight, Category = category, Title = title, Detail = detail, When = when,
                Matched = matched, CheckId = current?.Id, RuleId = RuleIdOf(category, title)
            };
            lock (Findings) Findings.Add(f);
        }

        // Adds a finding when Sig.Match recognises the text; name says that the text is the name of a
        // file or program, whose generic hits weigh more than those in free text.
        public bool AddIfMatch(string text, string category, string title, string detail, DateTime? when = null, bool name = false)
        {
            var sev = Sig.Match(text, out string hit);
            if (sev == null) return false;
            Add(sev.Value, category, title, detail, sev == Severity.Cheat ? 100 : name ? 20 : 10, when, hit);
            return true;
        }

        /// <summary>
        /// A stable id from the category and the fixed head of the title (before ':' or '('),
        /// letters only, e.g. "processi.processo-attivo-sospetto".
        /// </summary>
        static string RuleIdOf(string category, string title)
        {
            string head = (title ?? "").Split(':', '(')[0];
            return Slug(category) + "." + Slug(head);
        }

        static string Slug(string s)
        {
            var b = new StringBuilder();
            foreach (char c in (s ?? "").ToLowerInvariant())
                if (char.IsLetter(c)) b.Append(c);
                else if (c == ' ' && b.Length > 0 && b[b.Length - 1] != '-') b.Append('-');
            return b.ToString().Trim('-');
        }

        // ------- esito -------
        public int Score => Findings.Sum(f => f.Weight);
        public int CheatCount => Findings.Count(f => f.Severity == Severity.Cheat);
        public int SuspectCount => Findings.Count(f => f.Severity == Severity.Sospetto);

        public string Verdict =>
            CheatCount > 0 ? "CHEAT RILEVATO" : Score >= 50 ? "SOSPETTO" : "NESSUN CHEAT RILEVATO";

        // Colori della palette del report: rosso cheat, arancione sospetto, grigio.
        public int VerdictColor => CheatCount > 0 ? 0xFF5252 : Score >= 50 ? 0xFFB74D : 0x8A8F98;

        public bool SpooferOrUefi => Findings.Any(f => f.Severity != Severity.Info
            && (f.Category == "Spoofer / HWID" || f.Category == "UEFI / Driver"));
    }
}

/*
 * Saves the scan report and removes the scanner after the run. Report saving probes the chosen
 * folder with a throwaway file, writes the report with `CreateNew`, and reads it back byte for
 * byte, deleting a file it created if anything fails. Removal collects the running executable, its
 * `.config` and identical `.exe` copies in Downloads, then embeds them in a PowerShell script
 * started hidden. That script waits for this process to exit, deletes the targets and `TempDir`,
 * and reports the outcome. If PowerShell can't start, the targets are queued for deletion at
 * reboot instead.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

namespace FiveMScanner
{
    // Pulizia dello scanner e salvataggio del report.
    //
    // Finito il lavoro, lo scanner si rimuove. Non può cancellare se stesso mentre è in esecuzione, perciò la
    // rimozione avviene in un processo separato dopo la chiusura. Vengono rimosse anche le copie identiche
    // presenti nella cartella Download.
    internal static class Session
    {
        public static string ExePath
        {
            // Reading `MainModule` can throw, for example when access to the process module is
            // denied; the assembly location is then used.
            get
            {
                try { return Process.GetCurrentProcess().MainModule.FileName; }
                catch { return typeof(Session).Assembly.Location; }
            }
        }

        // ------- scelta della cartella del report (Desktop -> Documenti) -------
        public static string DefaultReportFolder
        {
            // Falls back to the user's Documents folder when the Desktop folder does not exist.
            get
            {
                var desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
                return Directory.Exists(desktop) ? desktop : Environment.GetFolderPath(Environment.SpecialFolder.Personal);
            }
        }

        // Prova di scrittura REALE: la cartella viene provata scrivendo, rileggendo e cancellando un file.
        // La sonda usa FileMode.CreateNew: niente sostituzioni di file esistenti.
        public static string ProbeWritable(string dir)
        {
            if (string.IsNullOrWhiteSpace(dir)) return "Nessuna cartella selezionata";
            if (!Directory.Exists(dir)) return "La cartella non esiste: " + dir;
            // Eight random hex characters keep the probe name from clashing with existing files,
            // so `CreateNew` normally succeeds on a writable folder.
            var probe = Path.Combine(dir, ".fivemscanner-test-" + Guid.NewGuid().ToString("N").Substring(0, 8) + ".tmp");
            try
            {
                var bytes = Encoding.ASCII.GetBytes("probe");
                using (var fs = new FileStream(probe, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None))
                {
                    fs.Write(bytes, 0, bytes.Length);
                    // `Flush(true)` pushes the bytes to disk, so the read-back below checks what
                    // the folder stored, not a cached buffer.
                    fs.Flush(true);
                }
                // Only the length is compared here; `SaveReport` does the full byte comparison on
                // the real report.
                if (File.ReadAllBytes(probe).Length != bytes.Length) return "La cartella non conserva correttamente i file";
                // Null means writable; any non-null return is a message ready to show, and
                // `SaveReport` uses it as its error.
                return null;
            }
            catch (UnauthorizedAccessException)
            {
                return "Accesso negato: non hai i permessi per scrivere in " + dir;
            }
            catch (Exception ex)
            {
                return "Impossibile scrivere in " + dir + " (" + ex.Message + ")";
            }
            finally { try { if (File.Exists(probe)) File.Delete(probe); } catch { } }
        }

        // Cartella temporanea della sessione (nome casuale).
        public static readonly string TempDir = Path.Combine(Path.GetTempPath(), "FiveMScanner-" + Guid.NewGuid().ToString("N").Substring(0, 12));

        // Copia temporanea del report: UTF-8 senza BOM, stessi byte del salvataggio nella cartella scelta.
        public static void WriteTempCopy(string json)
        {
            // Best effort: any failure to create the folder or write the copy is swallowed and the
            // scan goes on.
            try
            {
                Directory.CreateDirectory(TempDir);
                File.WriteAllText(Path.Combine(TempDir, "report.json"), json, new UTF8Encoding(false));
            }
            catch { }
        }

        /// <summary>
        /// Builds the name without extension. A player name "Mr. X_1" keeps only letters, digits,
        /// '_' and '-', giving "MrX_1"; an empty result becomes "giocatore", and more than 32
        /// characters are cut to 32.
        /// </summary>
        public static string ReportFileName(ScanContext ctx)
        {
            string nick = new string((ctx.PlayerName ?? "").Where(c => char.IsLetterOrDigit(c) || c == '_' || c == '-').ToArray());
            if (nick.Length == 0) nick = "giocatore";
            if (nick.Length > 32) nick = nick.Substring(0, 32);
            return "FiveM-report_" + nick + "_" + ctx.Finished.ToString("yyyyMMdd_HHmmss") + (ctx.Cancelled ? "_ANNULLATA" : "");
        }

        // Salvataggio "qui e ora": il file scritto viene riletto e confrontato byte per byte con il report.
        // In caso di errore restituisce null e il messaggio completo in error.
        public static string SaveReport(string dir, ScanContext ctx, string json, out string error)
        {
            // The probe runs first, so a missing or read-only folder returns its message before
            // any report file is touched.
            error = ProbeWritable(dir);
            if (error != null) return null;
            // Same encoding as `WriteTempCopy`, so the temp copy and the saved report hold
            // identical bytes.
            var bytes = new UTF8Encoding(false).GetBytes(json);
            string baseName = ReportFileName(ctx);
            string path = Path.Combine(dir, baseName + ".json");
            // If the base name exists, "_2" to "_99" are tried in turn; once all are taken the
            // loop stops at "_99", and `CreateNew` then throws into the catch.
            for (int n = 2; File.Exists(path) && n < 100; n++) path = Path.Combine(dir, baseName + "_" + n + ".json");
            // Set only after `CreateNew` succeeds, so the catch deletes a file this call made and
            // never a pre-existing one.
            bool created = false;
            try
            {
                using (var fs = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                {
                    created = true;
                    fs.Write(bytes, 0, bytes.Length);
                    fs.Flush(true);
                }
                // A mismatch is thrown so the same catch removes the partial file and builds the
                // message.
                if (!File.ReadAllBytes(path).SequenceEqual(bytes)) throw new IOException("il file salvato non corrisponde al report");
                return path;
            }
            catch (Exception e)
            {
                error = (e is UnauthorizedAccessException ? "Accesso negato" : e.Message) + " (" + path + ")";
                if (created) { try { File.Delete(path); } catch { } }
                return null;
            }
        }

        // Rileggibilità del report salvato.
        public static bool VerifyReadable(string path, out string error)
        {
            // Succeeds only if the file contains the literal `"format": "` plus `Report.Format`,
            // with exactly one space after the colon; other spacing fails the check.
            error = null;
            try
            {
                var t = File.ReadAllText(path, Encoding.UTF8);
                if (t.IndexOf("\"format\": \"" + Report.Format + "\"", StringComparison.Ordinal) < 0) { error = "Il report salvato non è leggibile"; return false; }
                return true;
            }
            catch (Exception e) { error = e.Message; return false; }
        }

        // ------- cartelle reali (shell32) -------
        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        private static extern int SHGetKnownFolderPath([MarshalAs(UnmanagedType.LPStruct)] Guid rfid, uint flags, IntPtr token, out IntPtr path);
        /// <summary>
        /// With a null new name and `MOVEFILE_DELAY_UNTIL_REBOOT`, `MoveFileEx` queues the file for
        /// deletion at the next restart.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool MoveFileEx(string existing, string newName, int flags);
        private const int MOVEFILE_DELAY_UNTIL_REBOOT = 4;

        /// <summary>
        /// Asks shell32 for the known folder with that id; the returned buffer is freed with
        /// `FreeCoTaskMem`. A non-zero result or an exception falls back to UserProfile\Downloads.
        /// </summary>
        public static string DownloadsFolder
        {
            get
            {
                try
                {
                    IntPtr p;
                    if (SHGetKnownFolderPath(new Guid("374DE290-123F-4565-9164-39C4925E467B"), 0, IntPtr.Zero, out p) == 0)
                    {
                        var s = Marshal.PtrToStringUni(p); Marshal.FreeCoTaskMem(p); return s;
                    }
                }
                catch { }
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
            }
        }

        /// <summary>
        /// Sharing ReadWrite and Delete lets this hash the running executable and files other
        /// programs hold open.
        /// </summary>
        private static byte[] Sha256(string path)
        {
            using (var h = SHA256.Create())
            using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                return h.ComputeHash(fs);
        }

        // Eseguibile, relativo .config e copie identiche (stessa dimensione e SHA-256) nella cartella Download.
        public static List<string> CleanupTargets(string downloadsOverride = null)
        {
            // An unknown or missing executable path yields an empty list, so no Downloads file is
            // ever picked up on its own.
            var targets = new List<string>();
            string me = ExePath;
            if (string.IsNullOrEmpty(me) || !File.Exists(me)) return targets;
            targets.Add(me);
            if (File.Exists(me + ".config")) targets.Add(me + ".config");
            try
            {
                string dl = downloadsOverride ?? DownloadsFolder;
                if (Directory.Exists(dl))
                {
                    // Size is compared first, so only files of exactly the same length are hashed.
                    long len = new FileInfo(me).Length;
                    byte[] h = Sha256(me);
                    foreach (var f in Directory.GetFiles(dl, "*.exe", SearchOption.TopDirectoryOnly))
                    {
                        // Compared as full paths, ignoring case, so the running copy is not added
                        // twice when it sits in Downloads itself.
                        if (string.Equals(Path.GetFullPath(f), Path.GetFullPath(me), StringComparison.OrdinalIgnoreCase)) continue;
                        // A file that can't be read is skipped rather than aborting the scan of
                        // the folder.
                        try { if (new FileInfo(f).Length == len && Sha256(f).SequenceEqual(h)) targets.Add(f); } catch { }
                    }
                }
            }
            catch { }
            return targets;
        }

        /// <summary>
        /// Makes a PowerShell single-quoted literal. PowerShell also treats the typographic single
        /// quotes as quote marks, so each kind is doubled: a'b becomes 'a''b'. Null becomes '',
        /// which the script reads as "none".
        /// </summary>
        private static string Q(string s)
        {
            return "'" + (s ?? "").Replace("'", "''")
                .Replace("\u2018", "\u2018\u2018").Replace("\u2019", "\u2019\u2019")
                .Replace("\u201A", "\u201A\u201A").Replace("\u201B", "\u201B\u201B") + "'";
        }

        // Processo nascosto e separato: aspetta la chiusura, cancella i target (con qualche tentativo),
        // prova a rimuovere la cartella temporanea, scrive il risultato su resultFile e mostra il MessageBox.
        // powershell.exe è risolto con percorso assoluto in %System32%; lo script passa codificato in base64 UTF-16.
        public static string StartCleanup(string reportPath, string resultFile = null, bool quiet = false, string downloadsOverride = null)
        {
            // Mai il report; solo .exe e .exe.config.
            var targets = CleanupTargets(downloadsOverride)
                .Where(t => !string.Equals(t, reportPath, StringComparison.OrdinalIgnoreCase)
                         && (t.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) || t.EndsWith(".exe.config", StringComparison.OrdinalIgnoreCase)))
                .ToList();
            var ps = new StringBuilder();
            ps.AppendLine("$ErrorActionPreference = 'SilentlyContinue'");
            // The script waits on this PID, so deletion starts only after the scanner has exited,
            // or after 900 seconds.
            ps.AppendLine("$scannerPid = " + Process.GetCurrentProcess().Id);
            ps.AppendLine("$files = @(" + string.Join(",", targets.Select(Q)) + ")");
            ps.AppendLine("$tempDir = " + Q(TempDir));
            ps.AppendLine("$report = " + Q(reportPath));
            ps.AppendLine("$resultFile = " + Q(resultFile));
            ps.AppendLine("$quiet = " + (quiet ? "$true" : "$false"));
            // Each target gets up to 20 delete attempts 500 ms apart, about 10 seconds, and
            // `TempDir` up to 10. Whatever still exists is counted as remaining. The JSON result
            // is written only when a result file was given, and the message box shows only when
            // quiet is false. It uses the information icon on success and the warning icon
            // otherwise.
            ps.AppendLine(@"
Wait-Process -Id $scannerPid -Timeout 900
$deleted = @(); $remaining = @()
foreach ($f in $files) {
  for ($i = 0; $i -lt 20 -and (Test-Path -LiteralPath $f); $i++) {
    Remove-Item -LiteralPath $f -Force
    if (Test-Path -LiteralPath $f) { Start-Sleep -Milliseconds 500 }
  }
  if (Test-Path -LiteralPath $f) { $remaining += $f } else { $deleted += $f }
}
if (Test-Path -LiteralPath $tempDir) {
  for ($i = 0; $i -lt 10 -and (Test-Path -LiteralPath $tempDir); $i++) {
    Remove-Item -LiteralPath $tempDir -Recurse -Force
    if (Test-Path -LiteralPath $tempDir) { Start-Sleep -Milliseconds 500 }
  }
  if (Test-Path -LiteralPath $tempDir) { $remaining += $tempDir } else { $deleted += $tempDir }
}
$reportPresent = ($report -ne '') -and (Test-Path -LiteralPath $report)
$ok = ($remaining.Count -eq 0)
if ($resultFile -ne '') {
  [pscustomobject]@{ removed = $ok; deleted = @($deleted); remaining = @($remaining); reportPresent = $reportPresent; report = $report; checkedAt = (Get-Date).ToString('o') } |
    ConvertTo-Json | Set-Content -LiteralPath $resultFile -Encoding UTF8
}
if (-not $quiet) {
  Add-Type -AssemblyName System.Windows.Forms
  if ($ok) {
    $msg = ""Rimozione completata.`n`nLo scanner è stato eliminato e la verifica ha confermato che non è più presente:`n"" + ($deleted -join ""`n"")
    $icon = 64
  } else {
    $msg = ""Rimozione non completata: Windows non ha permesso di eliminare:`n`n"" + ($remaining -join ""`n"") +
           ""`n`nPer eliminarlo a mano: chiudi i programmi che potrebbero usarlo (ad esempio l'antivirus che lo sta analizzando), poi elimina il file da Esplora file. Se non si elimina, riavvia il PC e riprova.""
    $icon = 48
  }
  if ($reportPresent) { $msg += ""`n`nIl report è conservato in:`n"" + $report } elseif ($report -ne '') { $msg += ""`n`nATTENZIONE: il report non si trova più in "" + $report }
  [System.Windows.Forms.MessageBox]::Show($msg, 'FiveM Scanner', 0, $icon, 0, [System.Windows.Forms.MessageBoxOptions]::DefaultDesktopOnly) | Out-Null
}
");
            try
            {
                // `-EncodedCommand` takes base64 of UTF-16LE, which is what `Encoding.Unicode`
                // produces. Paths with quotes or spaces therefore never pass through command-line
                // parsing.
                string encoded = Convert.ToBase64String(Encoding.Unicode.GetBytes(ps.ToString()));
                // The absolute path under the system directory means PATH is not searched for
                // powershell.exe.
                string exe = Path.Combine(Environment.SystemDirectory, "WindowsPowerShell\\v1.0\\powershell.exe");
                var si = new ProcessStartInfo(exe, "-NoProfile -NonInteractive -WindowStyle Hidden -EncodedCommand " + encoded)
                {
                    UseShellExecute = false, CreateNoWindow = true,
                    WorkingDirectory = Path.GetTempPath(),
                };
                Process.Start(si);
                // Null means the cleanup process started; the outcome is known only from the
                // result file or message box.
                return null;
            }
            catch (Exception e)
            {
                // Fallback when PowerShell can't be started: the targets are queued for deletion
                // at reboot and their paths are listed in the message. Queuing needs administrator
                // rights; when it fails the message asks for deletion by hand instead.
                bool queued = true;
                // `&=` leaves `queued` false if any single target fails to queue; with no targets
                // it stays true.
                foreach (var t in targets) queued &= MoveFileEx(t, null, MOVEFILE_DELAY_UNTIL_REBOOT);
                return "Impossibile avviare la rimozione (" + e.Message + "). " + (queued ? "Lo scanner verrà eliminato al prossimo riavvio del PC: "
                    : "Non è stato possibile programmarne l'eliminazione: elimina a mano ") + string.Join(", ", targets);
            }
        }
    }
}

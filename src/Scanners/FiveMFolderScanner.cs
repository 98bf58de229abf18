/*
 * Inspects the FiveM installation under LocalApplicationData for signs of injected code. It checks
 * the plugins and mods folders, files directly in FiveM.app, the newest log files and recent crash
 * dumps, all reported through the shared ScanContext. If the folder is missing, it records an info
 * line and a skip reason and does nothing else. Log lines are streamed through ReadShared and
 * checked with Sig.Match, with periodic cancellation points so a long log can be interrupted.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace FiveMScanner.Scanners
{
    static class FiveMFolderScanner
    {
        public static void Run(ScanContext ctx)
        {
            string root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                                       "FiveM", "FiveM.app");
            if (!Directory.Exists(root))
            {
                ctx.Info("Cartella FiveM", "non trovata in " + root);
                ctx.Skip("Cartella FiveM non trovata in %LOCALAPPDATA%/FiveM/FiveM.app");
                return;
            }
            ctx.Info("Cartella FiveM", root);

            string plug = Path.Combine(root, "plugins");
            // Every plugin file produces a finding: a name match, or else a Sospetto entry scoring
            // 25 for executables and 5 for anything else.
            foreach (string f in Util.SafeFiles(plug, 3, 2000))
            {
                string nm = Path.GetFileName(f);
                if (ctx.AddIfMatch(nm, "FiveM", "File nella cartella plugins di FiveM: " + nm, f, null, true)) continue;
                ctx.Add(Severity.Sospetto, "FiveM", "File nella cartella plugins di FiveM: " + nm,
                    f + "\nLa cartella plugins viene usata per caricare DLL/ASI esterne",
                    Util.IsExecutable(f) ? 25 : 5, File.GetLastWriteTime(f));
            }

            string mods = Path.Combine(root, "mods");
            var modFiles = Util.SafeFiles(mods, 3, 2000).ToList();
            // Names are matched one by one, and then the folder is listed with at most 40 names.
            if (modFiles.Count > 0)
            {
                foreach (string f in modFiles)
                    ctx.AddIfMatch(Path.GetFileName(f), "FiveM", "Mod sospetta: " + Path.GetFileName(f), f, null, true);
                ctx.Add(Severity.Info, "FiveM", "Cartella mods di FiveM (" + modFiles.Count + " file)",
                    string.Join("\n", modFiles.Take(40).Select(Path.GetFileName)));
            }

            foreach (string f in Util.SafeFiles(root, 1, 3000))
            {
                string nm = Path.GetFileName(f);
                // A .asi file at this level is always flagged with score 25 without consulting
                // AddIfMatch.
                if (nm.EndsWith(".asi", StringComparison.OrdinalIgnoreCase))
                    ctx.Add(Severity.Sospetto, "FiveM", "File .asi dentro FiveM.app: " + nm, f, 25);
                else
                    ctx.AddIfMatch(nm, "FiveM", "File sospetto dentro FiveM.app: " + nm, f, null, true);
            }

            // log di FiveM
            string logs = Path.Combine(root, "logs");
            try
            {
                // Only the 8 most recently written logs are read, newest first, so lf[0] is the
                // latest one.
                var lf = new DirectoryInfo(logs).GetFiles("*.log").OrderByDescending(f => f.LastWriteTime).Take(8).ToList();
                if (lf.Count > 0) ctx.Info("Ultimo log FiveM", Util.Fmt(lf[0].LastWriteTime));
                foreach (FileInfo f in lf)
                {
                    int n = 0;
                    foreach (string line in ReadShared(f.FullName))
                    {
                        if ((n++ & 0xFFF) == 0) ScanContext.CancelPoint();
                        // Reading stops once n reaches 200001, so at most 200000 lines per log are
                        // matched.
                        if (n > 200000) break;
                        string hit;
                        // Only hits that Sig.Match rates as Severity.Cheat are reported, and they
                        // are recorded as Sospetto with score 20.
                        if (Sig.Match(line, out hit) == Severity.Cheat)
                            ctx.Add(Severity.Sospetto, "FiveM", "Nome cheat nel log FiveM [" + hit + "]", f.Name + ": " + Util.Trunc(line.Trim(), 300), 20, f.LastWriteTime);
                    }
                }
            }
            catch (OperationCanceledException) { throw; }
            catch { }

            string crashes = Path.Combine(root, "crashes");
            try
            {
                // Counts only .dmp files written in the last 7 days and lists at most 20 of them.
                var cr = new DirectoryInfo(crashes).GetFiles("*.dmp").Where(d => (DateTime.Now - d.LastWriteTime).TotalDays < 7).ToList();
                if (cr.Count > 0)
                    ctx.Add(Severity.Info, "FiveM", "Crash di FiveM negli ultimi 7 giorni: " + cr.Count,
                        string.Join("\n", cr.Take(20).Select(d => Util.Fmt(d.LastWriteTime) + "  " + d.Name)));
            }
            catch { }
        }

        /// <summary>
        /// Opens the file with ReadWrite and Delete sharing so a log another process still holds
        /// open can be read. Because this is an iterator, the file stays open until enumeration
        /// finishes or the caller's loop exits, including the break on the line limit.
        /// </summary>
        static IEnumerable<string> ReadShared(string path)
        {
            using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            using (var sr = new StreamReader(fs))
            {
                string line;
                while ((line = sr.ReadLine()) != null) yield return line;
            }
        }
    }
}

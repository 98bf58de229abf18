/*
 * Searches the file system for suspicious files in three places: the $Recycle.Bin of each fixed
 * drive, a set of user folders, and removable drives. File names go to ctx.AddIfMatch first. Only
 * files that did not match feed the extra heuristics, which collect entries into lists and report
 * each list as a single ctx.Add finding at the end. Read and parse errors on individual folders or
 * files are swallowed so one unreadable item does not stop the scan.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace FiveMScanner.Scanners
{
    static class FileScanner
    {
        public static void Run(ScanContext ctx)
        {
            RecycleBin(ctx);
            UserFolders(ctx);
            RemovableDrives(ctx);
        }

        static void RecycleBin(ScanContext ctx)
        {
            var binnedExe = new List<string>();
            foreach (DriveInfo d in DriveInfo.GetDrives().Where(d => d.IsReady && d.DriveType == DriveType.Fixed))
            {
                string bin = Path.Combine(d.RootDirectory.FullName, "$Recycle.Bin");
                string[] sids;
                try { sids = Directory.GetDirectories(bin); } catch { continue; }
                foreach (string sid in sids)
                {
                    string[] infos;
                    try { infos = Directory.GetFiles(sid, "$I*"); } catch { continue; }
                    foreach (string info in infos)
                    {
                        try
                        {
                            byte[] b = File.ReadAllBytes(info);
                            // Files shorter than 28 bytes are skipped because the header fields
                            // read below extend to offset 28.
                            if (b.Length < 28) continue;
                            long ver = BitConverter.ToInt64(b, 0);
                            long ft = BitConverter.ToInt64(b, 16);
                            DateTime? del = Util.FromFileTime(ft);
                            string orig;
                            // For version 2 the path length in UTF-16 characters is read at offset
                            // 24 and the text starts at offset 28, clipped to the bytes actually
                            // present. Other versions read up to 520 bytes (260 characters) from
                            // offset 24. Trailing NULs are trimmed in both cases.
                            if (ver == 2)
                            {
                                int len = BitConverter.ToInt32(b, 24);
                                orig = System.Text.Encoding.Unicode.GetString(b, 28, Math.Min(len * 2, b.Length - 28)).TrimEnd('\0');
                            }
                            else
                            {
                                orig = System.Text.Encoding.Unicode.GetString(b, 24, Math.Min(520, b.Length - 24)).TrimEnd('\0');
                            }
                            string nm = Path.GetFileName(orig);
                            if (ctx.AddIfMatch(nm, "File", "File nel cestino: " + nm, orig + "\nCancellato: " + Util.Fmt(del), del, true))
                                continue;
                            // Unmatched executables deleted in the last 3 days are collected in
                            // discovery order, and at most 40 are reported.
                            if (del.HasValue && (DateTime.Now - del.Value).TotalDays < 3 && Util.IsExecutable(orig))
                                binnedExe.Add(Util.Fmt(del) + "  " + orig);
                        }
                        catch { }
                    }
                    // cestino svuotato di recente
                    try
                    {
                        DateTime lastWrite = Directory.GetLastWriteTime(sid);
                        if ((DateTime.Now - lastWrite).TotalHours < 24 && infos.Length == 0)
                            ctx.Add(Severity.Info, "File", "Cestino svuotato nelle ultime 24h (" + d.Name + ")",
                                "Ultima modifica: " + Util.Fmt(lastWrite), 0, lastWrite);
                    }
                    catch { }
                }
            }
            if (binnedExe.Count > 0)
                ctx.Add(Severity.Info, "File", "Eseguibili cestinati negli ultimi 3 giorni (" + binnedExe.Count + ")",
                    string.Join("\n", binnedExe.Take(40)));
        }

        static void UserFolders(ScanContext ctx)
        {
            string user = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            // Downloads, Desktop, Documents, Temp, both AppData roots and the public profile
            // folder; Distinct removes case-insensitive duplicates.
            string[] targets = {
                Path.Combine(user, "Downloads"),
                Environment.GetFolderPath(Environment.SpecialFolder.Desktop),
                Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
                Path.GetTempPath(),
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                @"C:\Users\Public"
            };
            var loose = new List<string>();
            var dlExe = new List<string>();
            foreach (string t in targets.Distinct(StringComparer.OrdinalIgnoreCase))
            {
                // The two AppData roots get 2 instead of 4 as the second argument to
                // Util.SafeFiles, and every target passes 40000 as the third.
                bool deep = !t.EndsWith(@"AppData\Roaming", StringComparison.OrdinalIgnoreCase)
                         && !t.EndsWith(@"AppData\Local", StringComparison.OrdinalIgnoreCase);
                // Loose .lua scripts are only collected from Downloads and the Desktop.
                bool isLooseSpot = t.EndsWith("Downloads", StringComparison.OrdinalIgnoreCase)
                                 || t.Equals(Environment.GetFolderPath(Environment.SpecialFolder.Desktop), StringComparison.OrdinalIgnoreCase);
                foreach (string f in Util.SafeFiles(t, deep ? 4 : 2, 40000))
                {
                    // Files inside FiveM.app are skipped here because FiveMFolderScanner checks
                    // that folder.
                    if (f.IndexOf(@"\FiveM\FiveM.app\", StringComparison.OrdinalIgnoreCase) >= 0) continue;
                    string nm = Path.GetFileName(f);
                    string ext = Path.GetExtension(f).ToLowerInvariant();
                    // Only executables (per Util.IsExecutable) and .lua, .zip, .rar, .7z, .efi and
                    // .txt files are considered. For .txt files the last AddIfMatch argument is
                    // false.
                    if (!Util.IsExecutable(f) && ext != ".lua" && ext != ".zip" && ext != ".rar" && ext != ".7z" && ext != ".efi" && ext != ".txt") continue;
                    if (ctx.AddIfMatch(nm, "File", "File sospetto: " + nm, f, SafeTime(f), ext != ".txt")) continue;
                    if (ext == ".lua" && isLooseSpot) loose.Add(f);
                    if (ext == ".exe" || ext == ".dll")
                    {
                        // The check is a substring test, so any path containing a "\downloads\"
                        // segment qualifies, not only the profile's Downloads folder. A missing
                        // timestamp excludes the file.
                        if (f.IndexOf(@"\downloads\", StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            DateTime? w = SafeTime(f);
                            if (w.HasValue && (DateTime.Now - w.Value).TotalDays < 14 && !Util.IsSigned(f))
                                dlExe.Add(Util.Fmt(w) + "  " + f);
                        }
                    }
                    // An unmatched .efi file in any scanned user folder is reported at once with
                    // score 20.
                    if (ext == ".efi")
                        ctx.Add(Severity.Sospetto, "UEFI / Driver", "File .efi in cartella utente: " + nm, f, 20, SafeTime(f));
                }
            }
            if (loose.Count > 0)
                ctx.Add(Severity.Sospetto, "File", "Script .lua fuori da FiveM (" + loose.Count + ")",
                    "Possibili script per executor\n" + string.Join("\n", loose.Take(30)), Math.Min(10, loose.Count * 2));
            if (dlExe.Count > 0)
                ctx.Add(Severity.Info, "File", "Eseguibili non firmati scaricati negli ultimi 14 giorni (" + dlExe.Count + ")",
                    string.Join("\n", dlExe.Take(30)));
        }

        static void RemovableDrives(ScanContext ctx)
        {
            foreach (DriveInfo d in DriveInfo.GetDrives().Where(x => x.IsReady && x.DriveType == DriveType.Removable))
            {
                // Every ready removable drive is reported even when nothing suspicious is found.
                // The size uses integer division, so 16,000,000,000 bytes shows as 15258 MB.
                ctx.Add(Severity.Info, "USB", "Unità rimovibile collegata: " + d.Name + " " + d.VolumeLabel,
                    d.DriveFormat + ", " + (d.TotalSize / 1024 / 1024) + " MB");
                foreach (string f in Util.SafeFiles(d.RootDirectory.FullName, 3, 5000))
                    if (Util.IsExecutable(f) || f.EndsWith(".efi", StringComparison.OrdinalIgnoreCase))
                        ctx.AddIfMatch(Path.GetFileName(f), "USB", "File sospetto su chiavetta: " + Path.GetFileName(f), f, null, true);
            }
        }

        /// <summary>
        /// Returns null instead of throwing when the timestamp cannot be read.
        /// </summary>
        static DateTime? SafeTime(string f) { try { return File.GetLastWriteTime(f); } catch { return null; } }
    }
}

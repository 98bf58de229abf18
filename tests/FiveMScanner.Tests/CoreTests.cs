/*
 * Unit tests for the scanner core that need no machine state: signature matching, finding weights,
 * how ScanContext.Run records each check's status, cancellation, verdict and score, HTML and JSON
 * rendering, and report file naming and saving. Most tests build a context through Scanned. It
 * runs one synthetic check that adds the given findings, then pins Finished so names built from
 * the time are fixed. Only the save tests touch the disk, each in its own temporary folder that is
 * deleted afterwards.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace FiveMScanner.Tests
{
    public class CoreTests
    {
        /// <summary>
        /// Runs a single check named "check" that adds one finding per tuple, titled "Titolo " plus
        /// the category, so a test sets severity, weight and category directly. Finished is set
        /// after Run so that the report file name and timestamps stay constant.
        /// </summary>
        static ScanContext Scanned(params (Severity sev, int weight, string category)[] findings)
        {
            var ctx = new ScanContext { PlayerName = "Mario Rossi", DiscordId = "123" };
            ctx.Run(new (string, string, Action<ScanContext>)[] { ("check", "Controllo", c => {
                foreach (var f in findings) c.Add(f.sev, f.category, "Titolo " + f.category, "dettaglio", f.weight);
            }) });
            ctx.Finished = new DateTime(2026, 12, 14, 10, 30, 5);
            return ctx;
        }

        [Fact]
        public void Sig_tells_cheats_from_suspects_and_clean_names()
        {
            // A cheat name inside a longer file name gives Severity.Cheat, and the out parameter
            // reports the matched signature in lower case.
            Assert.Equal(Severity.Cheat, Sig.Match("RedEngine_Loader.exe", out var hit));
            Assert.Equal("redengine", hit);
            Assert.Equal(Severity.Sospetto, Sig.Match("silent-aim.dll", out hit));
            // Generic words only reach Sospetto. The next two names must give null, so a longer
            // word that merely contains "Cheat" is not matched.
            Assert.Equal(Severity.Sospetto, Sig.Match("Loader_v2.exe", out hit));
            Assert.Equal("loader", hit);
            Assert.Null(Sig.Match("EasyAntiCheat_x64.exe", out _));
            Assert.Null(Sig.Match("notepad.exe", out _));
            // A name spelled with digits in place of letters still counts as a cheat, and the hit
            // label says so.
            Assert.Equal(Severity.Cheat, Sig.Match("3ul3n.exe", out hit));
            Assert.Equal("eulen (scritto con cifre)", hit);
            // MatchDomain accepts a whole DNS cache line as well as a bare domain, with the same
            // Cheat, Sospetto or null tiers.
            Assert.Equal(Severity.Cheat, Sig.MatchDomain("Record Name . . . : www.eulen.cc", out _));
            Assert.Equal(Severity.Sospetto, Sig.MatchDomain("mpgh.net", out _));
            Assert.Null(Sig.MatchDomain("cfx.re", out _));
        }

        [Fact]
        public void AddIfMatch_adds_with_the_signature_and_weighs_names_above_text()
        {
            var ctx = new ScanContext();
            Assert.False(ctx.AddIfMatch("notepad.exe", "File", "t", "d"));
            // The trailing true marks the text as a file name. With it a suspect hit weighs 20,
            // while the same word in plain text on the next call weighs only 10.
            Assert.True(ctx.AddIfMatch("aimbot.exe", "File", "File sospetto: aimbot.exe", "d", null, true));
            Assert.True(ctx.AddIfMatch("aimbot tutorial", "File", "Testo", "d"));
            Assert.True(ctx.AddIfMatch("eulen.exe", "File", "File sospetto: eulen.exe", "d", null, true));
            // Three findings, not four, because the non-matching call added nothing and returned
            // false. The cheat hit weighs 100.
            Assert.Equal(new[] { 20, 10, 100 }, ctx.Findings.Select(f => f.Weight));
            Assert.Equal(new[] { "aimbot", "aimbot", "eulen" }, ctx.Findings.Select(f => f.Matched));
            Assert.Equal(Severity.Cheat, ctx.Findings[2].Severity);
        }

        [Fact]
        public void Run_records_completed_skipped_and_failed_checks_and_tags_findings()
        {
            var ctx = new ScanContext();
            ctx.Run(new (string, string, Action<ScanContext>)[] {
                ("a", "A", c => c.Add(Severity.Sospetto, "Sistema", "Ora di sistema cambiata di 30 minuti", "")),
                ("b", "B", c => { c.Skip("FiveM non era in esecuzione"); }),
                ("c", "C", c => throw new InvalidOperationException("WMI non disponibile")),
                ("d", "D", c => { }),
            });
            // Each check gets exactly one status. A check that returns normally is completed. Skip
            // gives skipped, with its message as Reason. A throw gives failed, with the exception
            // message as Reason. Run goes on to the last check after a failure.
            Assert.Equal(new[] { "completed", "skipped", "failed", "completed" }, ctx.Checks.Select(c => c.Status));
            Assert.Equal("FiveM non era in esecuzione", ctx.Checks[1].Reason);
            Assert.Equal("WMI non disponibile", ctx.Checks[2].Reason);
            Assert.False(ctx.Cancelled);
            var f = ctx.Findings.Single();
            Assert.Equal("a", f.CheckId);
            // Findings carry the id of the check that added them. RuleId is the category and title
            // in lower case joined by hyphens, and the digits of "30" drop out without leaving a
            // double hyphen.
            Assert.Equal("sistema.ora-di-sistema-cambiata-di-minuti", f.RuleId);
        }

        [Fact]
        public void Cancel_stops_at_the_next_CancelPoint_and_marks_the_rest_cancelled()
        {
            var ctx = new ScanContext { PlayerName = "Mario" };
            bool after = false, ranLast = false;
            // Cancel only sets a flag. The CancelPoint call in the same check stops it, so the
            // assignment after it never runs and check c is never started.
            ctx.Run(new (string, string, Action<ScanContext>)[] {
                ("a", "A", c => { }),
                ("b", "B", c => { c.Cancel(); ScanContext.CancelPoint(); after = true; }),
                ("c", "C", c => ranLast = true),
            });
            Assert.False(after || ranLast);
            Assert.True(ctx.Cancelled);
            // The interrupted check and every later one are recorded as cancelled. A cancelled
            // scan also changes the file name suffix and the JSON scanStatus.
            Assert.Equal(new[] { "completed", "cancelled", "cancelled" }, ctx.Checks.Select(c => c.Status));
            ctx.Finished = new DateTime(2026, 12, 14, 10, 30, 5);
            Assert.EndsWith("_ANNULLATA", Session.ReportFileName(ctx));
            Assert.Contains("\"scanStatus\": \"cancelled\"", Report.ToJson(ctx));
            ScanContext.CancelPoint(); // outside a run nothing is cancelled
        }

        [Fact]
        public void Verdict_follows_cheats_then_score()
        {
            // A score of 10 with no cheat stays below the SOSPETTO verdict, while 55 reaches it,
            // so the threshold lies between the two.
            var clean = Scanned((Severity.Sospetto, 10, "Sistema"));
            Assert.Equal("NESSUN CHEAT RILEVATO", clean.Verdict);
            Assert.False(clean.SpooferOrUefi);
            var suspect = Scanned((Severity.Sospetto, 30, "Spoofer / HWID"), (Severity.Sospetto, 25, "File"), (Severity.Info, 0, "UEFI / Driver"));
            // Score sums the weights, 30 + 25 + 0 = 55. SuspectCount counts only the two Sospetto
            // findings. SpooferOrUefi is true once a spoofer or UEFI category appears.
            Assert.Equal((55, 0, 2), (suspect.Score, suspect.CheatCount, suspect.SuspectCount));
            Assert.Equal("SOSPETTO", suspect.Verdict);
            Assert.Equal(0xFFB74D, suspect.VerdictColor);
            Assert.True(suspect.SpooferOrUefi);
            // One Cheat finding is enough for CHEAT RILEVATO and the red colour, the same hex
            // value the HTML uses.
            var cheat = Scanned((Severity.Cheat, 100, "Processi"));
            Assert.Equal(("CHEAT RILEVATO", 0xFF5252, 1), (cheat.Verdict, cheat.VerdictColor, cheat.CheatCount));
        }

        [Fact]
        public void CheckOutcome_judges_each_check_on_its_own_findings()
        {
            var ctx = Scanned((Severity.Cheat, 100, "Processi"));
            ctx.Run(new (string, string, Action<ScanContext>)[] {
                ("s", "S", c => c.Add(Severity.Warning, "FiveM", "DLL non firmata caricata in FiveM: x.dll", "", 20)),
                ("k", "K", c => c.Skip("no")),
                ("n", "N", c => c.Add(Severity.Info, "Sistema", "Info", "")),
            });
            // ctx already holds the check from Scanned, so there are four checks: the cheat one
            // gives match, the Warning-only one anomaly, the skipped one not_verifiable and the
            // Info-only one no_indicators. Each is judged on its own findings, not on the
            // scan-wide cheat.
            Assert.Equal(new[] { "match", "anomaly", "not_verifiable", "no_indicators" }, ctx.Checks.Select(c => Report.CheckOutcome(ctx, c)));
        }

        [Fact]
        public void ToHtml_shows_verdict_and_findings_with_text_encoded()
        {
            var ctx = Scanned((Severity.Cheat, 100, "Processi"), (Severity.Sospetto, 20, "File"));
            // The player name holds markup to prove that ToHtml encodes text. Cheat rows use class
            // s2 and must come before suspect rows with class s1.
            ctx.PlayerName = "<script>x</script>";
            string html = Report.ToHtml(ctx);
            Assert.Contains("CHEAT RILEVATO", html);
            Assert.Contains("background:#FF5252", html);
            Assert.Contains("<td class=s2>CHEAT (+100)</td>", html);
            Assert.True(html.IndexOf("class=s2>CHEAT") < html.IndexOf("class=s1>SOSPETTO"));
            Assert.Contains("&lt;script&gt;", html);
            Assert.DoesNotContain("<script>", html);
        }

        [Fact]
        public void Json_report_is_saved_and_read_back()
        {
            var ctx = Scanned((Severity.Cheat, 100, "Processi"));
            // This detail, with CRLF, backslash and quotes, tests escaping: CRLF becomes a single
            // \n, and backslash and quote are escaped. The two Info calls for the same key are
            // joined with " | ".
            ctx.Findings[0].Detail = "riga 1\r\nC:\\\"x\"";
            ctx.Info("Windows", "10");
            ctx.Info("Windows", "Pro");
            string json = Report.ToJson(ctx);
            Assert.Contains("\"observed\": \"riga 1\\nC:\\\\\\\"x\\\"\"", json);
            Assert.Contains("{\"key\": \"Windows\", \"value\": \"10 | Pro\"}", json);
            string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;
            try
            {
                // SaveReport returns the full path and a null error. A second save under the same
                // name gets _2 before the extension rather than overwriting. VerifyReadable
                // rejects a file holding only {}.
                string path = Session.SaveReport(dir, ctx, json, out var error);
                Assert.Null(error);
                Assert.Equal(Path.Combine(dir, "FiveM-report_MarioRossi_20261214_103005.json"), path);
                Assert.True(Session.VerifyReadable(path, out error));
                string second = Session.SaveReport(dir, ctx, json, out error);
                Assert.EndsWith("_103005_2.json", second);
                File.WriteAllText(path, "{}");
                Assert.False(Session.VerifyReadable(path, out error));
                Assert.Equal("Il report salvato non è leggibile", error);
            }
            finally { Directory.Delete(dir, true); }
        }

        [Fact]
        public void SaveReport_refuses_a_missing_or_unwritable_folder()
        {
            var ctx = Scanned();
            // A missing folder and /proc, which cannot be written to, both give null and an
            // Italian message. ProbeWritable treats a blank path as no folder chosen.
            Assert.Null(Session.SaveReport("/nonexistent-folder", ctx, "{}", out var error));
            Assert.Equal("La cartella non esiste: /nonexistent-folder", error);
            Assert.Null(Session.SaveReport("/proc", ctx, "{}", out error));
            Assert.StartsWith("Impossibile scrivere in /proc", error);
            Assert.Equal("Nessuna cartella selezionata", Session.ProbeWritable(" "));
        }

        [Fact]
        public void ReportFileName_keeps_safe_nick_characters()
        {
            var ctx = Scanned();
            // The space is dropped. A nick with nothing allowed left ("../!!") becomes giocatore,
            // and a 40-character nick is cut to 32.
            Assert.Equal("FiveM-report_MarioRossi_20261214_103005", Session.ReportFileName(ctx));
            ctx.PlayerName = "../!!";
            Assert.Equal("FiveM-report_giocatore_20261214_103005", Session.ReportFileName(ctx));
            ctx.PlayerName = new string('a', 40);
            Assert.Equal("FiveM-report_" + new string('a', 32) + "_20261214_103005", Session.ReportFileName(ctx));
        }
    }
}

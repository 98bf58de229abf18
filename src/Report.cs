/*
 * Turns the results held in a ScanContext into three report forms and sends them out: an HTML
 * page, a JSON document built by hand, and a Discord embed. ToHtml and ToJson both list findings
 * in the order given by Ordered. SendDiscord takes the HTML and JSON strings already rendered and
 * uploads them as attachments under an embed summary. SendApi and SendPortal post only the JSON,
 * and SaveLocal writes both strings to a folder on the Desktop. Every JSON string value passes
 * through J or Iso, so the output stays valid. The send and check methods return null on success
 * and a message text on failure.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace FiveMScanner
{
    /// <summary>
    /// Renderizza il report (HTML/JSON/Discord), lo invia a Discord, all'API e al
    /// portale e lo salva sul Desktop.
    /// </summary>
    static class Report
    {
        /// <summary>
        /// Written as the first two fields of every document that ToJson produces.
        /// </summary>
        public const string Format = "fivem-scanner-report";
        public const int SchemaVersion = 1;

        /// <summary>
        /// Wraps a string in quotes as a JSON string literal, while a null input gives the bare
        /// literal null. Because carriage returns are dropped, "a\r\nb" becomes "a\nb". Characters
        /// at 0x20 or above, non-ASCII included, are copied unescaped, so the output relies on
        /// being written as UTF-8.
        /// </summary>
        static string J(string s)
        {
            if (s == null) return "null";
            var b = new System.Text.StringBuilder("\"");
            foreach (var c in s)
            {
                switch (c)
                {
                    case '\\': b.Append("\\\\"); break;
                    case '"': b.Append("\\\""); break;
                    case '\n': b.Append("\\n"); break;
                    case '\r': break; // scartato
                    case '\t': b.Append("\\t"); break;
                    default:
                        if (c < 0x20) b.Append("\\u").Append(((int)c).ToString("x4"));
                        else b.Append(c);
                        break;
                }
            }
            return b.Append('"').ToString();
        }

        /// <summary>
        /// Ordina i finding per severità (i cheat per primi, poi sospetti, poi il resto),
        /// poi per peso decrescente e per categoria.
        /// </summary>
        public static IEnumerable<Finding> Ordered(ScanContext ctx)
        {
            // The ordering depends on the numeric values of Severity, the same numbers ToHtml uses
            // for the s0–s2 CSS classes. LINQ ordering is stable, so findings equal on all three
            // keys keep the order in which they were added. The query is lazy and runs again each
            // time it is enumerated.
            return ctx.Findings
                .OrderByDescending(f => f.Severity)
                .ThenByDescending(f => f.Weight)
                .ThenBy(f => f.Category);
        }

        /// <summary>
        /// Encoding runs first and newlines are swapped for &lt;br&gt; afterwards. This way the
        /// inserted tags are not themselves escaped. A null input renders as an empty string.
        /// </summary>
        static string H(string s) => WebUtility.HtmlEncode(s ?? "").Replace("\n", "<br>");

        public static string ToHtml(ScanContext ctx)
        {
            // VerdictColor is an integer shown as six hex digits, so 0xFF5252 becomes "#FF5252".
            // SendDiscord sends the same number as the embed color.
            string color = "#" + ctx.VerdictColor.ToString("X6");
            var b = new StringBuilder();
            // The styles are inline so the page renders on its own when opened as an attachment or
            // a local file.
            b.Append("<!DOCTYPE html><html lang=\"it\"><head><meta charset=\"utf-8\">")
             .Append("<title>Report scan - ").Append(H(ctx.PlayerName)).Append("</title>")
             .Append("<style>")
             .Append("body{background:#0f1115;color:#e6e6e6;font-family:Segoe UI,Arial,sans-serif;margin:0;padding:32px}\r\n")
             .Append("h1{margin:0 0 4px;font-size:22px}.sub{color:#8a8f98;margin-bottom:24px}\r\n")
             .Append(".verdict{display:inline-block;padding:10px 18px;border-radius:8px;font-weight:700;font-size:20px;color:#111}\r\n")
             .Append(".grid{display:grid;grid-template-columns:repeat(auto-fit,minmax(160px,1fr));gap:12px;margin:20px 0}\r\n")
             .Append(".card{background:#181b22;border:1px solid #262a33;border-radius:8px;padding:12px}.card b{display:block;font-size:22px}\r\n")
             .Append("table{width:100%;border-collapse:collapse;margin:8px 0 28px;font-size:13px}")
             .Append("th,td{padding:7px 9px;border-bottom:1px solid #262a33;text-align:left;vertical-align:top}\r\n")
             .Append("th{color:#8a8f98;font-weight:600}td.d{color:#aeb3bb;font-family:Consolas,monospace;font-size:12px;word-break:break-all}\r\n")
             .Append(".s2{color:#ff5252;font-weight:700}.s1{color:#ffb74d;font-weight:700}.s0{color:#8a8f98}")
             .Append("h2{font-size:16px;margin-top:28px}")
             .Append("</style></head><body>");

            b.Append("<h1>Report scansione - ").Append(H(Config.ServerName)).Append("</h1>");
            b.Append("<div class=sub>Giocatore: <b>").Append(H(ctx.PlayerName))
             .Append("</b> &middot; Discord: ").Append(H(ctx.DiscordId))
             .Append(" &middot; PC: ").Append(H(Environment.MachineName))
             .Append(" &middot; ").Append(ctx.Finished.ToString("dd/MM/yyyy HH:mm"))
             .Append("</div>");

            // The color needs no encoding because it holds only hex digits, but Verdict is text
            // and goes through H.
            b.Append("<span class=verdict style=\"background:").Append(color).Append("\">")
             .Append(H(ctx.Verdict)).Append("</span>");
            if (ctx.SpooferOrUefi) b.Append(" <span class=verdict style=\"background:#ab47bc\">SPOOFER / UEFI</span>");

            b.Append("<div class=grid>")
             .Append("<div class=card>Punteggio<b>").Append(ctx.Score).Append("</b></div>")
             .Append("<div class=card>Cheat<b class=s2>").Append(ctx.CheatCount).Append("</b></div>")
             .Append("<div class=card>Sospetti<b class=s1>").Append(ctx.SuspectCount).Append("</b></div>")
             .Append("<div class=card>Durata<b>").Append((int)(ctx.Finished - ctx.Started).TotalSeconds)
             .Append(" s</b></div>")
             .Append("</div>");

            b.Append("<h2>Risultati</h2><table><tr><th>Livello</th><th>Categoria</th><th>Risultato</th><th>Dettagli</th><th>Data</th></tr>");
            foreach (var f in Ordered(ctx))
            {
                // Any severity other than Cheat or Sospetto gets the label "info". The weight is
                // appended only when positive, so a cheat finding of weight 5 reads "CHEAT (+5)".
                string cat = f.Severity == Severity.Cheat ? "CHEAT" : f.Severity == Severity.Sospetto ? "SOSPETTO" : "info";
                b.Append("<tr><td class=s").Append((int)f.Severity).Append(">")
                 .Append(cat).Append(f.Weight > 0 ? " (+" + f.Weight + ")" : "").Append("</td>")
                 .Append("<td>").Append(H(f.Category)).Append("</td>")
                 .Append("<td>").Append(H(f.Title)).Append("</td>")
                 .Append("<td class=d>").Append(H(f.Detail)).Append("</td>")
                 .Append("<td>").Append(f.When.HasValue ? f.When.Value.ToString("dd/MM HH:mm") : "").Append("</td></tr>");
            }
            b.Append("</table>");

            b.Append("<h2>Sistema</h2><table>");
            // Each pair becomes its own row, so a duplicated key shows up twice here, while ToJson
            // merges such keys.
            foreach (var kv in ctx.SystemInfo)
                b.Append("<tr><th style=\"width:240px\">").Append(H(kv.Key)).Append("</th><td class=d>").Append(H(kv.Value)).Append("</td></tr>");
            b.Append("</table>");

            b.Append("<h2>Log</h2><table>");
            foreach (var l in ctx.LogLines)
                b.Append("<tr><td class=d>").Append(H(l)).Append("</td></tr>");
            b.Append("</table>");

            b.Append("</body></html>");
            return b.ToString();
        }

        // ------------------------------------------------------------ invio
        public static async Task<string> SendDiscord(ScanContext ctx, string html, string json)
        {
            // A missing webhook is reported as a message, whereas SendApi treats a missing
            // endpoint as nothing to do.
            if (string.IsNullOrWhiteSpace(Config.DiscordWebhook)) return "webhook non configurato";

            var fields = new List<string>();
            // F builds each field, putting "-" in place of an empty value and passing longer
            // values through Util.Trunc with a limit of 1020. The first five fields are inline.
            fields.Add(F("Codice verifica", ctx.PlayerName, true));
            fields.Add(F("PC", Environment.MachineName + " / " + Environment.UserName, true));
            fields.Add(F("Punteggio", ctx.Score + "  (cheat: " + ctx.CheatCount + ", sospetti: " + ctx.SuspectCount + ")", true));
            // U+FE0F is the Unicode variation selector that asks for the emoji form of the warning
            // sign.
            fields.Add(F("Spoofer / UEFI", ctx.SpooferOrUefi ? "⚠\uFE0F SÌ" : "No", true));
            fields.Add(F("Durata", (int)(ctx.Finished - ctx.Started).TotalSeconds + " s", true));
            fields.Add(F("🚨 Cheat", Findings(Severity.Cheat, ctx), false));
            fields.Add(F("⚠\uFE0F Sospetti", Findings(Severity.Sospetto, ctx), false));
            // S looks each value up by its exact key, so a key missing from SystemInfo shows as
            // "?".
            fields.Add(F("Sistema", "Windows: " + S("Windows", ctx) + "\nUltimo avvio: " + S("Ultimo avvio PC", ctx)
                + "\nSecure Boot: " + S("Secure Boot", ctx) + "\nFiveM aperto: " + S("FiveM in esecuzione", ctx)
                + "\nMachineGuid: " + S("HWID MachineGuid", ctx), false));

            // Text values go through J, while the color goes in as a raw number. The timestamp
            // uses the round-trip "o" format in UTC.
            string embed = "{\"title\":" + J("Scan: " + ctx.Verdict + (ctx.Cancelled ? " (SCANSIONE ANNULLATA)" : "")) +
                           ",\"color\":" + ctx.VerdictColor +
                           ",\"description\":" + J(Config.ServerName + " — report completo in allegato") +
                           ",\"fields\":[" + string.Join(",", fields) + "],\"footer\":{\"text\":\"FiveM Scanner\"}" +
                           ",\"timestamp\":" + J(ctx.Finished.ToUniversalTime().ToString("o")) + "}";
            // An empty allowed_mentions.parse list stops mention syntax inside report text from
            // notifying anyone on Discord.
            string payload = "{\"username\":\"FiveM Scanner\",\"embeds\":[" + embed + "],\"allowed_mentions\":{\"parse\":[]}}";

            // Only letters and digits stay in the attachment names, so "Mario_Rossi!" becomes
            // "MarioRossi". A name with nothing left falls back to "player".
            string name = new string((ctx.PlayerName ?? "player").Where(char.IsLetterOrDigit).ToArray());
            if (name.Length == 0) name = "player";
            // This stamp has minute precision, while the one in SaveLocal also includes seconds.
            string stamp = ctx.Finished.ToString("yyyyMMdd_HHmm");

            using (var http = new HttpClient { Timeout = TimeSpan.FromSeconds(60) })
            using (var form = new MultipartFormDataContent())
            {
                // Discord reads the message from the payload_json part and the attachments from
                // the files[n] parts.
                form.Add(new StringContent(payload, Encoding.UTF8, "application/json"), "payload_json");
                form.Add(new ByteArrayContent(Encoding.UTF8.GetBytes(html)), "files[0]", "scan_" + name + "_" + stamp + ".html");
                form.Add(new ByteArrayContent(Encoding.UTF8.GetBytes(json)), "files[1]", "scan_" + name + "_" + stamp + ".json");
                // Exceptions are not caught here, so a network failure or the 60 s timeout reaches
                // the caller as an exception.
                var r = await http.PostAsync(Config.DiscordWebhook, form);
                // On a failure the status code and the response body are both returned, so the
                // caller can show the reason Discord gave.
                return r.IsSuccessStatusCode ? null : "Discord ha risposto " + (int)r.StatusCode + " " + await r.Content.ReadAsStringAsync();
            }
        }


        /// <summary>Invia il report JSON all'endpoint API configurato.</summary>
        public static async Task<string> SendApi(string json)
        {
            // With no endpoint configured the call returns null, just as on success.
            if (string.IsNullOrWhiteSpace(Config.ApiEndpoint)) return null;
            using (var http = new HttpClient { Timeout = TimeSpan.FromSeconds(60) })
            {
                var req = new HttpRequestMessage(HttpMethod.Post, Config.ApiEndpoint);
                req.Content = new StringContent(json, Encoding.UTF8, "application/json");
                // The key header is sent only when a key is configured. As in SendDiscord,
                // exceptions propagate to the caller.
                if (!string.IsNullOrEmpty(Config.ApiKey)) req.Headers.Add("X-Api-Key", Config.ApiKey);
                var r = await http.SendAsync(req);
                return r.IsSuccessStatusCode ? null : "Il sito ha risposto " + (int)r.StatusCode;
            }
        }

        /// <summary>
        /// Verifica un codice caso contro il portale senza inviare il report.
        /// </summary>
        public static async Task<string> CheckCode(string caseCode)
        {
            // Uses the same path that SendPortal posts to, but with GET and no body. The case code
            // travels in a header, and any 2xx status means the code was accepted.
            if (string.IsNullOrWhiteSpace(Config.PortalUrl)) return "Portale non configurato.";
            string url = Config.PortalUrl.TrimEnd('/') + "/api/scanner/report";
            // Any exception, including the 20 s timeout, becomes the "not reachable" message
            // instead of propagating.
            try
            {
                using (var http = new HttpClient { Timeout = TimeSpan.FromSeconds(20) })
                {
                    var req = new HttpRequestMessage(HttpMethod.Get, url);
                    req.Headers.Add("X-Scanner-Key", Config.ScannerKey);
                    req.Headers.Add("X-Case-Code", caseCode);
                    var r = await http.SendAsync(req);
                    if (r.IsSuccessStatusCode) return null;
                    var body = await r.Content.ReadAsStringAsync();
                    // The "error" text is taken from the body with a regex rather than a JSON
                    // parser, and the pattern allows escaped characters inside the value. A body
                    // {"error":"Codice scaduto"} yields "Codice scaduto", while a 404 body without
                    // that field yields "Codice non valido (404).".
                    var em = Regex.Match(body, "\"error\"\\s*:\\s*\"((?:[^\"\\\\]|\\\\.)*)\"");
                    return em.Success ? Regex.Unescape(em.Groups[1].Value) : "Codice non valido (" + (int)r.StatusCode + ").";
                }
            }
            catch { return "Portale non raggiungibile: controlla la connessione a internet."; }
        }

        /// <summary>
        /// Invia il report JSON al portale con il codice caso; se il portale
        /// restituisce un codice caso lo passa a <paramref name="code"/>.
        /// </summary>
        public static async Task<string> SendPortal(string json, string caseCode, Action<string> code)
        {
            if (string.IsNullOrWhiteSpace(Config.PortalUrl)) return "portale non configurato";
            string url = Config.PortalUrl.TrimEnd('/') + "/api/scanner/report";

            // Fino a tre tentativi su errori di rete, 429 e 5xx.
            Exception last = null;
            // Attempts 0, 1 and 2 each wait 2, 4 and 6 s after a retryable failure. That adds up
            // to 12 s of delay when all three fail.
            for (int attempt = 0; attempt < 3; attempt++)
            {
                try
                {
                    using (var http = new HttpClient { Timeout = TimeSpan.FromSeconds(60) })
                    {
                        // The request message is built again on every attempt, because an
                        // HttpRequestMessage cannot be sent twice.
                        var req = new HttpRequestMessage(HttpMethod.Post, url);
                        req.Content = new StringContent(json, Encoding.UTF8, "application/json");
                        req.Headers.Add("X-Scanner-Key", Config.ScannerKey);
                        req.Headers.Add("X-Case-Code", caseCode);
                        var r = await http.SendAsync(req);
                        var body = await r.Content.ReadAsStringAsync();
                        if (r.IsSuccessStatusCode)
                        {
                            // The value is read up to the first quote, so escaped quotes are not
                            // handled. Success returns null even when the body holds no caseCode,
                            // and in that case the callback is not called.
                            var m = Regex.Match(body, "\"caseCode\"\\s*:\\s*\"([^\"]+)\"");
                            if (m.Success) code(m.Groups[1].Value); // codice caso ricevuto dal portale
                            return null;
                        }
                        int sc = (int)r.StatusCode;
                        // Any status below 500 other than 429 returns at once, so a 401 gives "il
                        // portale ha risposto 401". A 429 or a 5xx falls through to the delay and
                        // the next attempt.
                        if (sc < 500 && sc != 429) return "il portale ha risposto " + sc; // 4xx: non insistere
                    }
                }
                catch (Exception ex) { last = ex; }
                await Task.Delay(2000 * (attempt + 1));
            }
            // If every attempt got a 5xx or 429 without an exception, last stays null and the
            // generic message is returned.
            return last != null ? last.Message : "portale non raggiungibile";
        }

        public static string SaveLocal(ScanContext ctx, string html, string json)
        {
            // CreateDirectory does nothing when the folder already exists.
            string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Desktop), "FiveMScanner");
            Directory.CreateDirectory(dir);
            // The stamp uses the invariant culture and has second precision, so two saves within
            // the same second overwrite each other's files. Only the HTML path is returned.
            string stamp = ctx.Finished.ToString("yyyyMMdd_HHmmss", System.Globalization.CultureInfo.InvariantCulture);
            string path = Path.Combine(dir, "scan_" + stamp + ".html");
            File.WriteAllText(path, html, Encoding.UTF8);
            File.WriteAllText(Path.Combine(dir, "scan_" + stamp + ".json"), json, Encoding.UTF8);
            return path;
        }

        // =====================================================================
        // REPORT JSON — formato "fivem-scanner-report" v1.
        // =====================================================================

        public static string ScannerVersion
        {
            get { var v = typeof(Report).Assembly.GetName().Version; return v.Major + "." + v.Minor + "." + v.Build; }
        }

        /// <summary>Esito di un finding: match | anomaly | info.</summary>
        public static string Outcome(Severity s) =>
            s == Severity.Cheat ? "match" : s == Severity.Sospetto ? "anomaly" : "info";

        /// <summary>
        /// Un check giudica sulle PROPRIE evidenze: rilevazione => match,
        /// elemento sospetto => anomaly, non completato => not_verifiable,
        /// altrimenti no_indicators.
        /// </summary>
        public static string CheckOutcome(ScanContext ctx, CheckResult c)
        {
            // Only findings carrying this check's Id count. A cheat finding outranks a suspect
            // one, and Status matters only when neither is present. For example, a check whose
            // status is not "completed" (the comparison is case-sensitive) but which has a
            // Sospetto finding still reports "anomaly".
            var f = ctx.Findings.Where(x => x.CheckId == c.Id).ToList();
            if (f.Any(x => x.Severity == Severity.Cheat)) return "match";
            if (f.Any(x => x.Severity == Severity.Sospetto)) return "anomaly";
            if (c.Status != "completed") return "not_verifiable";
            return "no_indicators";
        }

        /// <summary>
        /// Gives local time with millisecond precision and the UTC offset, ending in "+02:00" for
        /// example. The result is already quoted, so callers append it directly.
        /// </summary>
        static string Iso(DateTime d) => J(d.ToString("yyyy-MM-ddTHH:mm:ss.fffzzz", System.Globalization.CultureInfo.InvariantCulture));

        public static string ToJson(ScanContext ctx)
        {
            var b = new StringBuilder();
            b.Append("{\n");
            b.Append("  \"format\": ").Append(J(Format)).Append(",\n");
            b.Append("  \"schemaVersion\": ").Append(SchemaVersion).Append(",\n");
            b.Append("  \"sample\": false,\n");
            b.Append("  \"reportId\": ").Append(J(ctx.ReportId)).Append(",\n");
            b.Append("  \"scanner\": {\"name\": \"FiveM Scanner\", \"version\": ").Append(J(ScannerVersion)).Append("},\n");
            b.Append("  \"scanStatus\": ").Append(J(ctx.Cancelled ? "cancelled" : "completed")).Append(",\n");
            b.Append("  \"serverName\": ").Append(J(Config.ServerName)).Append(",\n");
            // A null nickname or discordId is written as an empty string rather than as JSON null.
            b.Append("  \"player\": {\"nickname\": ").Append(J(ctx.PlayerName ?? "")).Append(", \"discordId\": ").Append(J(ctx.DiscordId ?? "")).Append("},\n");
            b.Append("  \"startedAt\": ").Append(Iso(ctx.Started)).Append(",\n");
            b.Append("  \"finishedAt\": ").Append(Iso(ctx.Finished)).Append(",\n");
            b.Append("  \"options\": {\"gameMemoryScan\": ").Append(ctx.ScanGameMemory ? "true" : "false").Append("},\n");
            b.Append("  \"system\": [");
            // Entries are grouped by key in the order each key first appears, and the values of a
            // repeated key are joined with " | ". So "GPU"→"A" and "GPU"→"B" become one entry
            // whose value is "A | B". At most 200 keys are written, each key passed through
            // Util.Trunc at 100 and each value at 1000.
            b.Append(string.Join(",", ctx.SystemInfo.GroupBy(k => k.Key).Take(200).Select(g =>
                "\n    {\"key\": " + J(Util.Trunc(g.Key, 100)) + ", \"value\": " + J(Util.Trunc(string.Join(" | ", g.Select(x => x.Value)), 1000)) + "}")));
            b.Append("\n  ],\n");
            b.Append("  \"checks\": [");
            // One entry is written per check, with its outcome taken from CheckOutcome and a null
            // Reason written as "".
            b.Append(string.Join(",", ctx.Checks.Select(c =>
                "\n    {\"id\": " + J(c.Id) + ", \"name\": " + J(c.Name) + ", \"status\": " + J(c.Status) +
                ", \"outcome\": " + J(CheckOutcome(ctx, c)) +
                ", \"reason\": " + J(c.Reason ?? "") + ", \"durationMs\": " + c.DurationMs + "}")));
            b.Append("\n  ],\n");
            // A null RuleId, CheckId or Matched comes out as JSON null, since J returns null for
            // null input. An absent When also gives null for observedAt.
            b.Append("  \"findings\": [");
            // ordinati per severità, peso e categoria, al massimo 2000
            b.Append(string.Join(",", Ordered(ctx).Take(2000).Select(f =>
                "\n    {\"ruleId\": " + J(f.RuleId) + ", \"checkId\": " + J(f.CheckId) + ", \"outcome\": " + J(Outcome(f.Severity)) +
                ", \"category\": " + J(f.Category) + ", \"title\": " + J(Util.Trunc(f.Title, 300)) +
                ", \"observed\": " + J(Util.Trunc(f.Detail, 4000)) + ", \"matchedSignature\": " + (f.Matched == null ? "null" : J(f.Matched)) +
                ", \"weight\": " + f.Weight + ", \"observedAt\": " + (f.When.HasValue ? Iso(f.When.Value) : "null") + "}")));
            // This array is the last member, so it closes without a trailing comma.
            b.Append("\n  ]\n");
            b.Append("}\n");
            return b.ToString();
        }

        // ---- helper Discord -------------------------------------------------
        static string F(string name, string value, bool inline) =>
            "{\"name\":" + J(name) + ",\"value\":" + J(string.IsNullOrEmpty(value) ? "-" : Util.Trunc(value, 1020)) + ",\"inline\":" + (inline ? "true" : "false") + "}";

        /// <summary>
        /// Lists the titles of one severity in Ordered order. It stops before the untruncated next
        /// line would push the text past 950 characters, and each line is passed through Util.Trunc
        /// at 180. With 60-character lines and two-character newlines, 15 lines fit (930
        /// characters), the 16th would reach 990, and so 30 findings end with "…e altri 15".
        /// </summary>
        static string Findings(Severity s, ScanContext ctx)
        {
            var list = Ordered(ctx).Where(f => f.Severity == s).Select(f => "• [" + f.Category + "] " + f.Title).ToList();
            if (list.Count == 0) return "Nessuno";
            var sb = new StringBuilder(); int shown = 0;
            foreach (var l in list) { if (sb.Length + l.Length > 950) break; sb.AppendLine(Util.Trunc(l, 180)); shown++; }
            if (shown < list.Count) sb.Append("…e altri " + (list.Count - shown));
            return sb.ToString();
        }

        /// <summary>
        /// When no pair has the key, FirstOrDefault returns the default pair whose Value is null,
        /// so both a missing key and a null value give "?".
        /// </summary>
        static string S(string k, ScanContext ctx) => ctx.SystemInfo.FirstOrDefault(x => x.Key == k).Value ?? "?";
    }
}

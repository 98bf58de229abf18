using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace FiveMScanner
{
    // Firme esplicite e pensate per limitare i falsi positivi.
    //
    // Regole:
    //  - una FORTE corrisponde solo a tool di cheat, bypass o loader noti: il match genera un CHEAT DETERMINATO;
    //  - le parole generiche ("hack", "cheat", "executor", ...) sono "sospette", mai cheat determinati;
    //  - i contesti puliti noti (Exclusions) vengono tolti dal testo prima del confronto;
    //  - le parole in leet (p4ssw0rd, c43t, 3ul3n...) sono riconosciute anche trasformando i numeri nelle
    //    lettere corrispondenti.
    public static class Sig
    {
        // parole che indicano da sole un cheat o un bypass
        public static readonly string[] Strong = {
            "eulen", "redengine", "red engine", "skript.gg", "skriptgg", "hxsoftware", "hx-software", "hxcheats",
            "tzproject", "tz-project", "lynxmenu", "lynx menu", "desudo", "absolutemenu",
            "absolute menu", "kiddion", "2take1", "cherax", "yimmenu", "stand.gg", "standlaunchpad", "stand launchpad",
            "brutan", "hammafia", "fivex", "susano", "keyser", "gosth",
            "phazemenu", "phaze menu", "luaexecutor", "lua executor", "fivemexecutor", "fivem executor",
            "fivemcheat", "fivem cheat", "fivemhack", "fivem hack", "fivemmenu", "fivem menu", "modmenu fivem",
            "rageexecutor", "kdmapper", "ksdumper", "dsefix", "dbk64", "amidewin", "amifldrv",
            "hwidspoofer", "hwid spoofer", "woofer spoofer", "efispoofer", "efi spoofer"
        };

        // parole generiche: sospette
        public static readonly string[] Generic = {
            "cheat", "hack", "inject", "executor", "aimbot", "triggerbot", "wallhack", "silentaim", "silent aim",
            "spoof", "hwid", "bypass", "modmenu", "mod menu", "macho", "dopamine", "cheatengine", "cheat engine",
            "processhacker", "process hacker", "systeminformer", "system informer",
            "xenos", "extremeinjector", "winject",
            "afuwin", "volumeid", "macchanger", "mac changer", "tmac",
            "unknowncheats", "guidedhacking", "elitepvpers", "mpgh"
        };

        // domini e nomi noti di cheat: cheat determinato
        public static readonly string[] Domains = {
            "eulen.cc", "eulen", "redengine", "skript.gg", "hx-software", "hxsoftware", "hxcheats", "tzproject", "lynxmenu",
            "desudo", "2take1", "cherax", "stand.gg", "yimmenu", "kiddion", "susano", "keyser", "gosth", "fivex",
            "brutan", "hammafia"
        };

        // domini generici: sospetti
        public static readonly string[] GenericDomains = {
            "unknowncheats", "guidedhacking", "elitepvpers", "mpgh.net", "cheat", "spoofer", "hwid"
        };

        // stringhe da cercare nella memoria dei processi in esecuzione
        public static readonly string[] MemoryStrings = {
            "eulen", "redengine", "red engine", "skript.gg", "hxsoftware", "hx-software", "tzproject", "desudo",
            "2take1", "cherax", "yimmenu", "kiddion", "susano", "brutan", "hammafia", "lynxmenu",
            "keyser", "gosth", "kdmapper", "lua executor", "luaexecutor",
            "hwid spoofer", "hwidspoofer"
        };

        // driver noti, abusabili (privilege escalation) o tipici dei cheat: valore = banned per Microsoft
        public static readonly Dictionary<string, bool> VulnDrivers = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase)
        {
            { "iqvw64e.sys", true }, { "gdrv.sys", true }, { "rtcore64.sys", true }, { "dbutil_2_3.sys", true },
            { "capcom.sys", true }, { "mhyprot2.sys", true }, { "mhyprot3.sys", true }, { "physmem.sys", true },
            { "ntiolib_x64.sys", true }, { "winio64.sys", true }, { "asio.sys", true }, { "asio2.sys", true },
            { "asio3.sys", true }, { "asrdrv101.sys", true }, { "atillk64.sys", true },
            { "dbk64.sys", true }, { "amifldrv64.sys", true },
            { "kprocesshacker.sys", false }, { "winring0x64.sys", false }, { "procexp152.sys", false },
            { "speedfan.sys", false }
        };

        public static readonly string[] StartsWith = {
            "loader", "injector", "spoofer", "executor"
        };

        // contesti notoriamente puliti: rimossi dal testo prima del confronto, anche nella variante leet
        public static readonly string[] Exclusions = {
            "easyanticheat", "anticheat", "anti-cheat", "battleye",
            "dependencyinjection", "webview2loader", "libraryloader", "runtime.loader", "downloader",
            "citizen-level-loader", "citizen-mod-loader", "handling-loader",
            "detect.ac", "cheatsheet", "fivemscanner", "spooferscanner"
        };

        /// <summary>
        /// Signatures are normalized the same way as the text, so "red engine" and "redengine"
        /// collapse into one entry.
        /// </summary>
        static readonly string[] StrongN = Strong.Select(Norm).Distinct().ToArray();
        static readonly string[] GenericN = Generic.Select(Norm).Distinct().ToArray();
        static readonly string[] StartsN = StartsWith.Select(Norm).ToArray();
        /// <summary>
        /// Longest first, so "easyanticheat" is removed whole before "anticheat" can take only part
        /// of it.
        /// </summary>
        static readonly string[] ExclN = Exclusions.Select(Norm).OrderByDescending(s => s.Length).ToArray();

        /// <summary>
        /// Leet is applied to the signatures too, so "2take1" becomes "2takei" and still lines up
        /// with converted text.
        /// </summary>
        static readonly string[] StrongL = StrongN.Select(Leet).Distinct().ToArray();
        static readonly string[] GenericL = GenericN.Select(Leet).Distinct().ToArray();
        static readonly string[] ExclL = ExclN.Select(Leet).OrderByDescending(s => s.Length).ToArray();

        // traduce i numeri che "significano" lettere (1337: p4ssw0rd, c43t, 3ul3n...)
        public static string Leet(string n)
        {
            // Example: "3ul3n" becomes "eulen" and "h4ck" becomes "hack".
            var c = n.ToCharArray();
            for (int i = 0; i < c.Length; i++)
            {
                switch (c[i])
                {
                    case '0': c[i] = 'o'; break;
                    case '1': c[i] = 'i'; break;
                    case '3': c[i] = 'e'; break;
                    case '4': c[i] = 'a'; break;
                    case '5': c[i] = 's'; break;
                    case '7': c[i] = 't'; break;
                    case '@': c[i] = 'a'; break;
                    case '$': c[i] = 's'; break;
                    case '2': case '6': break; // 2 o 6 non corrispondono a nessuna lettera: mai convertiti
                }
            }
            return new string(c);
        }

        // normalizza: minuscolo, nessun separatore (spazi, trattini, punti)
        public static string Norm(string s)
        {
            // Null or empty input gives "", which Match treats as no hit.
            if (string.IsNullOrEmpty(s)) return "";
            var sb = new StringBuilder(s.Length);
            var lower = s.ToLowerInvariant();
            for (int i = 0; i < lower.Length; i++)
            {
                char c = lower[i];
                // Only space, '-', '_' and '.' are removed; any other punctuation stays and can
                // break a match.
                if (c == ' ' || c == '-' || c == '_' || c == '.') continue;
                sb.Append(c);
            }
            return sb.ToString();
        }

        // testa match con eccezioni: prima forti (cheat determinato), poi generiche (sospetto)
        public static Severity? Match(string text, out string hit)
        {
            hit = null;
            if (string.IsNullOrEmpty(text)) return null;
            string t = Norm(text);
            // Each exclusion is replaced by "|" rather than deleted, so the text on either side
            // can't join into a new match. For example "EasyAntiCheat_x64.exe" becomes "|x64exe"
            // and no longer contains "cheat".
            foreach (var e in ExclN) if (t.Contains(e)) t = t.Replace(e, "|");
            // Strong signatures are tested before generic ones, so "fivem cheat" counts as a cheat
            // rather than only suspicious.
            foreach (var s in StrongN) if (t.Contains(s)) { hit = s; return Severity.Cheat; }
            foreach (var w in GenericN) if (t.Contains(w)) { hit = w; return Severity.Sospetto; }
            // The prefix test runs only on the plain pass and is checked after all the contains
            // tests.
            foreach (var p in StartsN) if (t.StartsWith(p)) { hit = p; return Severity.Sospetto; }
            // seconda passata: parole scritte in leet
            string tl = Leet(Norm(text));
            foreach (var e in ExclL) if (tl.Contains(e)) tl = tl.Replace(e, "|");
            foreach (var s in StrongL) if (tl.Contains(s)) { hit = s + " (scritto con cifre)"; return Severity.Cheat; }
            foreach (var w in GenericL) if (tl.Contains(w)) { hit = w + " (scritto con cifre)"; return Severity.Sospetto; }
            return null;
        }

        // variante per i dominii (riga prefetch / cache DNS): cheat determinato o sospetto
        public static Severity? MatchDomain(string line, out string hit)
        {
            hit = null;
            // Domains are only lowercased and not normalized, so separators must appear exactly as
            // listed. Strong domains are checked before generic ones.
            string t = line.ToLowerInvariant();
            foreach (var s in Domains) if (t.Contains(s)) { hit = s; return Severity.Cheat; }
            foreach (var g in GenericDomains) if (t.Contains(g)) { hit = g; return Severity.Sospetto; }
            return null;
        }
    }
}

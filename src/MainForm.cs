/*
 * Collects the player's nickname, Discord ID, case code and report folder, runs every ScanContext
 * check on a pool thread, then shows the verdict and sends the report out. StartScan drives the
 * whole flow in order: it probes the folder, checks the case code when a portal is configured,
 * runs the scan, saves the report locally, then sends it to the portal, Discord and the API. Each
 * send goes through Try, so one failure becomes a note and the remaining sends still run. The
 * fields ctx, reportPath and scanned carry one scan's state to the Cancel button and to the
 * FormClosing cleanup.
 */
using System;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace FiveMScanner
{
    static class Program
    {
        /// <summary>
        /// WinForms and the folder dialog opened by Sfoglia need a single-threaded apartment.
        /// </summary>
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            // This must run before any window is created, so it stays ahead of Application.Run.
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new MainForm());
        }
    }

    // Finestra principale: dati del giocatore, opzioni, avvio/annullamento della scansione ed esito.
    class MainForm : Form
    {
        readonly TextBox nick = new TextBox(), discord = new TextBox(), caseCode = new TextBox(), folder = new TextBox();
        readonly CheckBox gameMemory = new CheckBox { Text = "Analizza anche la memoria di FiveM (se è aperto)", AutoSize = true };
        readonly Button browse = new Button { Text = "Sfoglia..." }, start = new Button { Text = "Avvia scansione" },
                        cancel = new Button { Text = "Annulla", Enabled = false };
        readonly Label status = new Label { AutoSize = false }, verdict = new Label { AutoSize = false, TextAlign = ContentAlignment.MiddleCenter },
                       result = new Label { AutoSize = false };
        readonly TextBox log = new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical };
        /// <summary>
        /// Replaced on each scan and null until the first one, which is why the Cancel handler uses
        /// ?. on it.
        /// </summary>
        ScanContext ctx;
        /// <summary>
        /// Stays null when SaveReport fails, and is handed to cleanup as it is.
        /// </summary>
        string reportPath;
        bool scanned;

        public MainForm()
        {
            Text = "FiveM Scanner - " + Config.ServerName;
            ClientSize = new Size(640, 620);
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            int y = 12;
            // Each row is 32 px tall, so the four rows leave y at 12 + 4 × 32 = 140.
            foreach (var (label, box) in new[] { ("Nickname", nick), ("ID Discord", discord), ("Codice caso", caseCode), ("Cartella report", folder) })
            {
                Controls.Add(new Label { Text = label, Location = new Point(12, y + 3), AutoSize = true });
                // The folder box is 400 wide, ending at 530, so the browse button fits at 538 on
                // the same row, placed at y − 33 = 107.
                box.SetBounds(130, y, box == folder ? 400 : 498, 23);
                Controls.Add(box);
                y += 32;
            }
            folder.Text = Session.DefaultReportFolder;
            browse.SetBounds(538, y - 33, 90, 25);
            gameMemory.Location = new Point(130, y);
            y += 30;
            start.SetBounds(130, y, 150, 30);
            cancel.SetBounds(290, y, 100, 30);
            y += 40;
            status.SetBounds(12, y, 616, 36);
            verdict.SetBounds(12, y + 40, 616, 34);
            verdict.Font = new Font(Font.FontFamily, 13, FontStyle.Bold);
            result.SetBounds(12, y + 78, 616, 90);
            // At this point y is 210, so the log starts at 382 and is 620 − 210 − 184 = 226 tall,
            // ending 12 px above the bottom edge.
            log.SetBounds(12, y + 172, 616, ClientSize.Height - y - 184);
            Controls.AddRange(new Control[] { browse, gameMemory, start, cancel, status, verdict, result, log });

            browse.Click += (s, e) =>
            {
                using (var d = new FolderBrowserDialog { SelectedPath = folder.Text })
                    if (d.ShowDialog(this) == DialogResult.OK) folder.Text = d.SelectedPath;
            };
            start.Click += async (s, e) => await StartScan();
            // Only sets a flag: the scan stops at its next CancelPoint, and the running check and
            // all later ones are then marked cancelled.
            cancel.Click += (s, e) => { ctx?.Cancel(); status.Text = "Annullamento in corso..."; };
            FormClosing += (s, e) =>
            {
                // Closing before any scan has finished skips cleanup completely.
                if (!scanned) return;
                var msg = Session.StartCleanup(reportPath);
                if (msg != null) MessageBox.Show(msg, "FiveM Scanner", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            };
        }

        void Status(string text, bool error = false)
        {
            // Resets the colour so that an earlier error doesn't leave later messages red.
            status.ForeColor = error ? Color.Firebrick : SystemColors.ControlText;
            status.Text = text;
        }

        async Task StartScan()
        {
            string dir = folder.Text.Trim();
            string err = Session.ProbeWritable(dir);
            // Returns before start is disabled, so the button stays usable.
            if (err != null) { Status(err, true); return; }
            start.Enabled = false;
            if (!string.IsNullOrWhiteSpace(Config.PortalUrl))
            {
                Status("Verifica del codice caso...");
                err = await Report.CheckCode(caseCode.Text.Trim());
                // Start is re-enabled by hand here, because this path returns after disabling it.
                if (err != null) { Status(err, true); start.Enabled = true; return; }
            }

            ctx = new ScanContext { PlayerName = nick.Text.Trim(), DiscordId = discord.Text.Trim(), ScanGameMemory = gameMemory.Checked };
            // OnLog fires on the scanning thread, so BeginInvoke moves the update onto the UI
            // thread without making the scan wait for it.
            ctx.OnLog = line => BeginInvoke((Action)(() => { log.AppendText(line + Environment.NewLine); status.Text = line; }));
            cancel.Enabled = true;
            log.Clear(); verdict.Text = result.Text = ""; verdict.BackColor = BackColor;
            Status("Scansione in corso...");
            // Run catches each check's exceptions itself, so this await resumes on the UI thread
            // once every check has run or been cancelled.
            await Task.Run(() => ctx.Run());
            cancel.Enabled = false;
            // Set as soon as a scan has run, so that closing the window starts cleanup even if the
            // save or the sends fail.
            scanned = true;

            // Stamped before the HTML and JSON are built, so both report formats carry it.
            ctx.Finished = DateTime.Now;
            string html = Report.ToHtml(ctx), json = Report.ToJson(ctx);
            Session.WriteTempCopy(json);
            reportPath = Session.SaveReport(dir, ctx, json, out err);
            // When a path was returned, err is overwritten by VerifyReadable's result, so a saved
            // but unreadable file still shows as not saved.
            if (reportPath != null) Session.VerifyReadable(reportPath, out err);
            verdict.Text = ctx.Verdict + (ctx.Cancelled ? " (SCANSIONE ANNULLATA)" : "") + (ctx.SpooferOrUefi ? "  ·  SPOOFER / UEFI" : "");
            // VerdictColor is 24-bit RGB, and ORing in 0xFF000000 makes it opaque, e.g. 0xFF5252
            // becomes 0xFFFF5252; unchecked is needed because that constant exceeds int.
            verdict.BackColor = Color.FromArgb(unchecked((int)0xFF000000) | ctx.VerdictColor);
            string text = "Punteggio: " + ctx.Score + "   Cheat: " + ctx.CheatCount + "   Sospetti: " + ctx.SuspectCount + "\r\n" +
                          (reportPath != null && err == null ? "Report salvato in " + reportPath : "Report non salvato: " + err);
            result.Text = text;

            Status("Invio del report...");
            var notes = new System.Collections.Generic.List<string>();
            // The callback also appends the code to the captured text, so the final result.Text
            // built from text keeps the case-code line.
            string portalError = await Try(() => Report.SendPortal(json, caseCode.Text.Trim(),
                code => result.Text = text += "\r\nCodice caso: " + code));
            if (portalError != null) notes.Add("Portale: " + portalError);
            string discordError = await Try(() => Report.SendDiscord(ctx, html, json));
            if (discordError != null)
            {
                notes.Add("Discord: " + discordError);
                // SaveLocal runs outside Try, so its own failure is caught here and becomes a
                // note.
                try { notes.Add("Copia del report salvata in " + Report.SaveLocal(ctx, html, json)); }
                catch (Exception ex) { notes.Add("Copia locale non salvata: " + ex.Message); }
            }
            string apiError = await Try(() => Report.SendApi(json));
            if (apiError != null) notes.Add("API: " + apiError);
            // With no notes this leaves only a trailing line break.
            result.Text = text + "\r\n" + string.Join("\r\n", notes);
            Status(notes.Count == 0 ? "Report inviato. Puoi chiudere lo scanner." : "Scansione terminata. Puoi chiudere lo scanner.");
            start.Enabled = true;
        }

        /// <summary>
        /// Turns any exception into the innermost message, so a null result means the send
        /// succeeded and one failing channel doesn't stop the others.
        /// </summary>
        static async Task<string> Try(Func<Task<string>> send)
        {
            try { return await send(); }
            catch (Exception e) { return e.GetBaseException().Message; }
        }
    }
}

/*
 * Sends reports to a local FakeServer on a fixed port and checks both the return values and what
 * the server stored. Before each test the constructor starts the server and points the application
 * settings at it. Dispose stops the server and deletes its received folder, so each test sees only
 * its own requests. The keys and the one known case code set here must match those given to
 * FakeServer.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Xunit;

namespace FiveMScanner.Tests
{
    // Report's sends against the server stand-in (stubs/server), with the settings pointing at it.
    public class ServerTests : IDisposable
    {
        const int Port = 18561;
        readonly string dir = Path.Combine(Path.GetTempPath(), "fivem-received-" + Guid.NewGuid().ToString("N"));
        readonly FakeServer server;

        public ServerTests()
        {
            // The server compares case codes without regard to case, which the lower-case code in
            // SendPortal's test relies on.
            server = new FakeServer(Port, dir, "api-key", "scanner-key", new[] { "CASO-42" });
            server.Start();
            string url = "http://127.0.0.1:" + Port;
            Settings.Set("ServerName", "Server di prova");
            Settings.Set("DiscordWebhook", url + "/discord");
            Settings.Set("ApiEndpoint", url + "/api/report");
            Settings.Set("ApiKey", "api-key");
            Settings.Set("PortalUrl", url);
            Settings.Set("ScannerKey", "scanner-key");
        }

        public void Dispose()
        {
            server.Stop();
            Directory.Delete(dir, true);
        }

        static ScanContext Scanned()
        {
            var ctx = new ScanContext { PlayerName = "Mario", Finished = DateTime.Now };
            ctx.Run(new (string, string, Action<ScanContext>)[] { ("c", "C", c => c.AddIfMatch("eulen.exe", "Processi", "Processo attivo sospetto: eulen.exe", "")) });
            return ctx;
        }

        /// <summary>
        /// Reads the one file of that kind the server kept. Single fails if there are none or
        /// several.
        /// </summary>
        string Received(string kind) => File.ReadAllText(Directory.GetFiles(dir, "*-" + kind).Single());

        [Fact]
        public async Task CheckCode_accepts_a_known_code_and_shows_the_portal_error_otherwise()
        {
            Assert.Null(await Report.CheckCode("CASO-42"));
            // CheckCode returns null on success and otherwise the server's error text, as this 404
            // and the 401 below show.
            Assert.Equal("Codice caso non valido o scaduto", await Report.CheckCode("CASO-0"));
            Settings.Set("ScannerKey", "altra");
            Assert.Equal("Chiave dello scanner non valida", await Report.CheckCode("CASO-42"));
        }

        [Fact]
        public async Task SendPortal_hands_on_the_returned_case_code_and_stops_on_a_refusal()
        {
            var ctx = Scanned();
            string code = null, json = Report.ToJson(ctx);
            // The callback gets the code in the case it was sent in, because the server echoes the
            // header back. A refused code yields a message with the status.
            Assert.Null(await Report.SendPortal(json, "caso-42", c => code = c));
            Assert.Equal("caso-42", code);
            Assert.Equal(json, Received("portal.json"));
            Assert.Equal("il portale ha risposto 404", await Report.SendPortal(json, "CASO-0", c => code = c));
        }

        [Fact]
        public async Task SendDiscord_posts_the_embed_and_both_reports()
        {
            var ctx = Scanned();
            Assert.Null(await Report.SendDiscord(ctx, "<html>report</html>", "{\"format\": 1}"));
            string body = Received("discord.txt");
            Assert.Contains("\"title\":\"Scan: CHEAT RILEVATO\"", body);
            // 16732754 is 0xFF5252, the cheat verdict colour, written in decimal.
            Assert.Contains("\"color\":16732754", body);
            Assert.Contains("Server di prova — report completo in allegato", body);
            // Attachments are named scan_, the player, 8 digits and 4 digits, with the .html as
            // files[0] and the .json as files[1].
            Assert.Matches("name=\"?files\\[0\\]\"?; filename=\"?scan_Mario_\\d{8}_\\d{4}\\.html", body);
            Assert.Matches("name=\"?files\\[1\\]\"?; filename=\"?scan_Mario_\\d{8}_\\d{4}\\.json", body);
            Assert.Contains("<html>report</html>", body);
            Assert.Contains("{\"format\": 1}", body);
        }

        [Fact]
        public async Task SendApi_is_refused_with_a_wrong_key()
        {
            string json = Report.ToJson(Scanned());
            Assert.Null(await Report.SendApi(json));
            Assert.Equal(json, Received("api.json"));
            Settings.Set("ApiKey", "sbagliata");
            // With a wrong key the server answers 401, and SendApi returns a message carrying that
            // status instead of null.
            Assert.Equal("Il sito ha risposto 401", await Report.SendApi(json));
        }
    }
}

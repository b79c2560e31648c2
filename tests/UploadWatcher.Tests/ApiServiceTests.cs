/*
 * Checks ApiService's login, session fetch and upload against FakeServer, which answers one
 * request with a canned reply and hands back the method, raw path, content type and body it
 * received. The session and upload calls take no server address, so each test first saves settings
 * through SettingsManager; the saved URL, email and role show up in the requests they send. All
 * tests share one settings file in a temp folder, so they run one after another.
 * SettingsManagerTests checks that saved settings load back, and that a corrupt file or bad
 * ciphertext gives defaults.
 */
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Web;
using SyreNo;
using Xunit;

namespace UploadWatcher.Tests
{
    public class ApiServiceTests
    {
        [Fact]
        public async Task Login_PostsTheFormAndReadsRoleOrMessage()
        {
            // The server listens on a free loopback port, and each Exchange answers only one
            // request, so every ApiService call below gets its own Exchange.
            using var server = new FakeServer();

            var (result, request) = await server.Exchange(
                """{"status":"success","user":{"role":"gutachter"}}""",
                () => ApiService.LoginAsync(server.Url, "anna@example.de", "geheim"));
            // Path is the raw URL, so the action travels in the query string while the credentials
            // must travel in the body.
            Assert.Equal(("POST", "/api.php?action=pro_login"), (request.Method, request.Path));
            // The body is parsed as a URL-encoded form, so this passes only if LoginAsync posts
            // email and password as form fields.
            var form = HttpUtility.ParseQueryString(request.Body);
            Assert.Equal(("anna@example.de", "geheim"), (form["email"], form["password"]));
            // The tuple reads (Success, ErrorMessage, Role): on success the message is empty and
            // the role comes from user.role.
            Assert.Equal((true, "", "gutachter"), result);

            (result, _) = await server.Exchange("""{"status":"success","user":{}}""",
                () => ApiService.LoginAsync(server.Url, "anna@example.de", "geheim"));
            // A user object without a role gives "partner".
            Assert.Equal((true, "", "partner"), result);

            (result, _) = await server.Exchange("""{"status":"error","msg":"E-Mail oder Passwort falsch."}""",
                () => ApiService.LoginAsync(server.Url, "anna@example.de", "falsch"));
            // On an error reply the server's msg is passed through unchanged and the role stays
            // empty.
            Assert.Equal((false, "E-Mail oder Passwort falsch.", ""), result);

            (result, _) = await server.Exchange("<html>Fehler</html>",
                () => ApiService.LoginAsync(server.Url, "anna@example.de", "geheim"));
            // A reply that is not JSON gives a failed result with a prefixed message instead of
            // throwing.
            Assert.False(result.Success);
            Assert.StartsWith("Verbindungsfehler: ", result.ErrorMessage);
        }

        [Fact]
        public async Task GetSessions_AsksForTheSavedEmailAndReadsTheCases()
        {
            using var server = new FakeServer();
            // GetSessionsAsync reads the URL and email from these saved settings, so Save must run
            // before it.
            SettingsManager.Save(new UserSettings { SystemUrl = server.Url, Email = "anna+test@example.de" });

            var (sessions, request) = await server.Exchange(
                """
                {"status":"success","sessions":[
                  {"key":"A12","customer":"Meyer","plate":"B-XY 123","role":"gutachter"},
                  {"key":"B7","customer":"Schulz","plate":"HH-AB 9","role":"partner"}]}
                """,
                ApiService.GetSessionsAsync);
            // The email must be escaped: "+" becomes %2B and "@" becomes %40, since an unescaped
            // "+" in a query string reads as a space.
            Assert.Equal(("GET", "/api.php?action=get_pro_sessions&email=anna%2Btest%40example.de"), (request.Method, request.Path));
            Assert.Equal(2, sessions.Count);
            Assert.Equal(("A12", "Meyer", "B-XY 123", "gutachter"), (sessions[0].Key, sessions[0].Customer, sessions[0].Plate, sessions[0].Role));
            Assert.Equal(("B7", "Schulz", "HH-AB 9", "partner"), (sessions[1].Key, sessions[1].Customer, sessions[1].Plate, sessions[1].Role));
            // DisplayName is built as "Key - Customer (Plate)".
            Assert.Equal("A12 - Meyer (B-XY 123)", sessions[0].DisplayName);

            (sessions, _) = await server.Exchange("""{"status":"error","msg":"Unbekannt."}""", ApiService.GetSessionsAsync);
            // An error reply gives an empty list, not null or an exception.
            Assert.Empty(sessions);
        }

        [Fact]
        public async Task Upload_PostsTheFileWithItsFieldsAndReadsTheReply()
        {
            using var server = new FakeServer();
            // The role sent with the upload is taken from these saved settings, not passed to
            // UploadDocumentAsync.
            SettingsManager.Save(new UserSettings { SystemUrl = server.Url, Email = "anna@example.de", Role = "gutachter" });
            // The space in the file name checks that the name reaches the multipart header intact.
            string path = Path.Combine(Directory.CreateTempSubdirectory().FullName, "scan 1.pdf");
            File.WriteAllText(path, "%PDF-1.4 Testinhalt");

            var (result, request) = await server.Exchange("""{"status":"success"}""",
                () => ApiService.UploadDocumentAsync("A12", path, "Rechnung", true));
            Assert.Equal(("POST", "/api.php?action=upload_document"), (request.Method, request.Path));
            // Only the prefix is compared, because the boundary parameter follows it.
            Assert.StartsWith("multipart/form-data", request.ContentType);
            AssertPart(request.Body, "session_key", "A12");
            AssertPart(request.Body, "doc_type", "Rechnung");
            AssertPart(request.Body, "role", "gutachter");
            // The secret flag true is sent as "1".
            AssertPart(request.Body, "is_secret", "1");
            AssertPart(request.Body, "document", "%PDF-1.4 Testinhalt");
            // The quotes are optional in the pattern, so either quoted or unquoted name and
            // filename values in the part header pass.
            Assert.Matches("name=\"?document\"?; filename=\"?scan 1.pdf\"?", request.Body);
            Assert.Equal((true, ""), result);

            (result, _) = await server.Exchange("""{"status":"error","msg":"Akte nicht gefunden."}""",
                () => ApiService.UploadDocumentAsync("X1", path, "Rechnung", false));
            // Here the tuple reads (Success, Message), and the server's msg is returned as it
            // stands.
            Assert.Equal((false, "Akte nicht gefunden."), result);

            // A file that does not exist gives a failed result with a prefixed message instead of
            // throwing.
            result = await ApiService.UploadDocumentAsync("A12", path + ".fehlt", "Rechnung", false);
            Assert.False(result.Success);
            Assert.StartsWith("Fehler beim Upload: ", result.Message);
        }

        /// <summary>A multipart part: its name in the header, then its headers, a blank line and the value.</summary>
        private static void AssertPart(string body, string name, string value) =>
            Assert.Matches($"name=\"?{name}\"?[^\r]*\r\n([^\r]+\r\n)*\r\n{Regex.Escape(value)}\r\n", body);
    }

    public class SettingsManagerTests
    {
        [Fact]
        public void SettingsSurviveSaveAndLoad_CorruptFileAndBadPasswordGiveDefaults()
        {
            var saved = new UserSettings
            {
                SystemUrl = "https://akten.example.de", Email = "anna@example.de",
                EncryptedPassword = "AQID", Role = "gutachter", DeleteAfterUpload = true
            };
            SettingsManager.Save(saved);
            var loaded = SettingsManager.Load();
            Assert.Equal((saved.SystemUrl, saved.Email, saved.EncryptedPassword, saved.Role, saved.DeleteAfterUpload),
                (loaded.SystemUrl, loaded.Email, loaded.EncryptedPassword, loaded.Role, loaded.DeleteAfterUpload));

            // The module initializer set XDG_CONFIG_HOME to a fresh temp folder, so Single also
            // checks that exactly one settings file was written there.
            string file = Directory.GetFiles(System.Environment.GetEnvironmentVariable("XDG_CONFIG_HOME")!, "settings.json", SearchOption.AllDirectories).Single();
            File.WriteAllText(file, "{ kaputt");
            loaded = SettingsManager.Load();
            // A file that is not valid JSON makes Load return defaults, empty strings and false,
            // instead of throwing.
            Assert.Equal(("", "", "", "", false), (loaded.SystemUrl, loaded.Email, loaded.EncryptedPassword, loaded.Role, loaded.DeleteAfterUpload));

            // Input that is not Base64 makes Decrypt return an empty string instead of throwing.
            Assert.Equal("", SettingsManager.Decrypt("kein Base64!"));
        }
    }
}

// Stand-in for the document server, for trying the tray tool without it: a small working replacement
// of its api.php that answers pro_login, get_pro_sessions and upload_document from data.json and
// saves uploaded files under the Uploads folder (--Uploads DIR, default: <temp>/api-uploads).
using System.Text.Json;
using System.Text.Json.Serialization;

var app = WebApplication.CreateBuilder(args).Build();
string uploads = app.Configuration["Uploads"] ?? Path.Combine(Path.GetTempPath(), "api-uploads");
var json = new JsonSerializerOptions(JsonSerializerDefaults.Web) { DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull };
var users = JsonSerializer.Deserialize<List<User>>(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "data.json")), json)!;

IResult Reply(object body) => Results.Json(body, json);
IResult Error(string msg) => Reply(new { status = "error", msg });

app.MapMethods("/api.php", ["GET", "POST"], async (HttpRequest request) =>
{
    var form = request.HasFormContentType ? await request.ReadFormAsync() : FormCollection.Empty;
    switch (request.Query["action"].ToString())
    {
        case "pro_login":
            var user = users.FirstOrDefault(u => u.Email == form["email"] && u.Password == form["password"]);
            return user == null
                ? Error("E-Mail oder Passwort falsch.")
                : Reply(new { status = "success", user = new { email = user.Email, role = user.Role } });

        case "get_pro_sessions":
            var owner = users.FirstOrDefault(u => u.Email == request.Query["email"]);
            return owner == null ? Error("Unbekannter Benutzer.") : Reply(new { status = "success", sessions = owner.Cases });

        case "upload_document":
            string key = form["session_key"].ToString();
            var file = form.Files["document"];
            if (!users.Any(u => u.Cases.Any(c => c.Key == key))) return Error("Akte nicht gefunden.");
            if (file == null) return Error("Keine Datei empfangen.");
            string path = Path.Combine(uploads, key, form["doc_type"] + ".pdf");
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            using (var target = File.Create(path)) await file.CopyToAsync(target);
            Console.WriteLine($"Gespeichert: {path} (Rolle: {form["role"]}, vertraulich: {form["is_secret"]})");
            return Reply(new { status = "success" });

        default:
            return Error("Unbekannte Aktion.");
    }
});

app.Run();

record Case(string Key, string Customer, string Plate, string Role);
record User(string Email, string Password, string? Role, List<Case> Cases);

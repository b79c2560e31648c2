/*
 * Talks to a server endpoint named api.php over one shared HttpClient: it logs in with form-posted
 * credentials, lists sessions for the saved email, and uploads a PDF as multipart form data. Login
 * takes its URL as an argument. The other calls build their address from the saved settings
 * through GetBaseUrl, so a successful login must already have stored the URL, email and role. A
 * reply counts as a success only when its JSON status field equals "success". Failures come back
 * as a flag plus a message, or as an empty list, rather than as exceptions.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace SyreNo
{
    /// <summary>
    /// Holds one entry from the server's session list; each value is copied from the JSON as a
    /// string and is null when its key is missing.
    /// </summary>
    public class PrisatixSession
    {
        public string Key { get; set; }
        public string Customer { get; set; }
        public string Plate { get; set; }
        public string? Role { get; set; }

        /// <summary>
        /// Builds the label text: key "K1", customer "C", plate "P" gives "K1 - C (P)"; a null part
        /// shows as empty.
        /// </summary>
        public string DisplayName => $"{Key} - {Customer} ({Plate})";
    }

    public static class ApiService
    {
        /// <summary>
        /// One client is shared by every request, so each call reuses it instead of creating its
        /// own.
        /// </summary>
        private static readonly HttpClient client = new HttpClient();

        private static string GetBaseUrl()
        {
            var settings = SettingsManager.Load();
            string url = settings.SystemUrl.TrimEnd('/');
            if (!url.StartsWith("http")) url = "https://" + url;
            
            return url + "/api.php";
        }

        public static async Task<(bool Success, string ErrorMessage, string Role)> LoginAsync(string url, string email, string password)
        {
            try
            {
                // Applies the same normalization as GetBaseUrl to the typed URL, because that URL
                // is not saved until login succeeds.
                string cleanUrl = url.TrimEnd('/');
                if (!cleanUrl.StartsWith("http")) cleanUrl = "https://" + cleanUrl;
                string apiUrl = cleanUrl + "/api.php?action=pro_login";

                var content = new FormUrlEncodedContent(new[]
                {
                    new KeyValuePair<string, string>("email", email),
                    new KeyValuePair<string, string>("password", password)
                });

                var response = await client.PostAsync(apiUrl, content);
                var responseString = await response.Content.ReadAsStringAsync();

                // A reply that is not JSON makes Parse throw, and the catch below turns that into
                // a connection-error message.
                JObject json = JObject.Parse(responseString);
                if (json["status"]?.ToString() == "success")
                {
                    // A success reply without user.role falls back to the role "partner".
                    string role = json["user"]?["role"]?.ToString() ?? "partner";
                    return (true, "", role);
                }

                // Shows the server's msg field as it is, and uses a fixed fallback text when the
                // field is absent.
                return (false, json["msg"]?.ToString() ?? "Login fehlgeschlagen.", "");
            }
            catch (Exception ex)
            {
                return (false, "Verbindungsfehler: " + ex.Message, "");
            }
        }

        public static async Task<List<PrisatixSession>> GetSessionsAsync()
        {
            var settings = SettingsManager.Load();
            // The saved email is escaped so characters such as @ or + survive in the query string.
            string url = GetBaseUrl() + "?action=get_pro_sessions&email=" + Uri.EscapeDataString(settings.Email);
            
            var sessions = new List<PrisatixSession>();
            try
            {
                var response = await client.GetAsync(url);
                var responseString = await response.Content.ReadAsStringAsync();
                
                JObject json = JObject.Parse(responseString);
                if (json["status"]?.ToString() == "success")
                {
                    JArray? jsonSessions = json["sessions"] as JArray;
                    if (jsonSessions != null)
                    {
                        foreach (var s in jsonSessions)
                        {
                            sessions.Add(new PrisatixSession
                            {
                                Key = s["key"]?.ToString(),
                                Customer = s["customer"]?.ToString(),
                                Plate = s["plate"]?.ToString(),
                                Role = s["role"]?.ToString()
                            });
                        }
                    }
                }
            }
            catch { }
            
            // Network and parse failures are swallowed above, so callers get an empty list both
            // when there are no sessions and when something failed.
            return sessions;
        }

        public static async Task<(bool Success, string Message)> UploadDocumentAsync(string sessionKey, string filePath, string customFileName, bool isSecret)
        {
            var settings = SettingsManager.Load();
            string url = GetBaseUrl() + "?action=upload_document";

            try
            {
                // Disposing the form at the end of this block also disposes the contents added to
                // it, including the file stream.
                using (var form = new MultipartFormDataContent())
                {
                    form.Add(new StringContent(sessionKey), "session_key");
                    form.Add(new StringContent(customFileName), "doc_type");
                    // The role sent is the one saved at login, not the Role of the chosen session.
                    form.Add(new StringContent(settings.Role), "role");
                    // The secret flag travels as "1" or "0".
                    form.Add(new StringContent(isSecret ? "1" : "0"), "is_secret");

                    // The file is opened read-only as a stream and sent in the document field
                    // under its own file name, while doc_type carries the caller's chosen name;
                    // the content type is always set to application/pdf.
                    var fileContent = new StreamContent(new FileStream(filePath, FileMode.Open, FileAccess.Read));
                    fileContent.Headers.ContentType = new MediaTypeHeaderValue("application/pdf");
                    form.Add(fileContent, "document", Path.GetFileName(filePath));

                    var response = await client.PostAsync(url, form);
                    var responseString = await response.Content.ReadAsStringAsync();

                    JObject json = JObject.Parse(responseString);
                    if (json["status"]?.ToString() == "success")
                    {
                        return (true, "");
                    }

                    return (false, json["msg"]?.ToString() ?? "Upload fehlgeschlagen.");
                }
            }
            catch (Exception ex)
            {
                return (false, "Fehler beim Upload: " + ex.Message);
            }
        }
    }
}

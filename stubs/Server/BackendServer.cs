// Stand-in for the app's backend (the app store and licence server; not its code). Every answer
// is computed from data.json and the request. It answers unpaid: every licence in the data has
// ended, and only SetLicenceEnd, a call of a test's own, can change that.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace Server
{
    public sealed class BackendServer
    {
        class Data
        {
            public int apk_bytes_per_second;
            public List<User> users;
            public List<PlatformType> platform_types;
            public List<App> apps;
            public List<Item> items;
        }

        class User
        {
            public string username, password, endpoint_url, endpoint_username, endpoint_password, company;
            public int user_id, company_id;
            public List<Licence> licences;
        }

        class Licence
        {
            public int app;
            public DateTime ends;
        }

        class PlatformType
        {
            public int id;
            public string name, icon, date_updated;
            public bool is_android_compatible, is_gear_vr_compatible, is_ios_compatible, is_installable;
        }

        class App
        {
            public int id;
            public string name, icon, description, date_updated;
        }

        class Item
        {
            public int id, app, platform, apk_size;
            public string url, url_link, package_name, version, version_note;
        }

        readonly Data data;
        readonly byte[] icon;
        readonly Dictionary<string, User> tokens = new Dictionary<string, User>();
        readonly HttpListener listener = new HttpListener();

        public string BaseUrl { get; }

        public BackendServer(string baseUrl, string dataFile)
        {
            BaseUrl = baseUrl.TrimEnd('/');
            if (!new Uri(BaseUrl).IsLoopback) throw new ArgumentException("The stand-in listens on localhost only: " + baseUrl);
            data = JsonSerializer.Deserialize<Data>(File.ReadAllText(dataFile), new JsonSerializerOptions { IncludeFields = true });
            icon = File.ReadAllBytes(Path.Combine(Path.GetDirectoryName(Path.GetFullPath(dataFile)), "blank.png"));
            foreach (User user in data.users)
            {
                if (user.licences.Any(l => l.ends == default || l.ends >= DateTime.UtcNow))
                    throw new InvalidDataException(user.username + ": every licence in the data must have ended");
            }
            listener.Prefixes.Add(BaseUrl + "/");
        }

        public void Start()
        {
            listener.Start();
            Task.Run(async () =>
            {
                while (listener.IsListening)
                {
                    HttpListenerContext context;
                    try { context = await listener.GetContextAsync(); }
                    catch (Exception) { return; }
                    _ = Task.Run(() => Answer(context));
                }
            });
        }

        // Closes open connections too, so a running download breaks.
        public void Stop() => listener.Abort();

        // For a test's own use only: sets when a user's licence for an app ends.
        public void SetLicenceEnd(string username, int appId, DateTime ends)
        {
            lock (data) data.users.Single(u => u.username == username).licences.Single(l => l.app == appId).ends = ends;
        }

        void Answer(HttpListenerContext context)
        {
            HttpListenerRequest request = context.Request;
            string method = request.Headers["X-UNITY-METHOD"] ?? request.HttpMethod;
            string path = request.Url.AbsolutePath;
            string auth = request.Headers["Authorization"] ?? string.Empty;
            User user;
            lock (data) tokens.TryGetValue(auth.StartsWith("Token ") ? auth.Substring(6) : string.Empty, out user);
            try
            {
                if (method == "POST" && path == "/api/auth-token/") LogIn(context);
                else if (path.StartsWith("/api/") || path.StartsWith("/app/"))
                {
                    if (user == null) Send(context, 401, "text/plain", "Authentication credentials were not provided.");
                    else lock (data) Api(context, method, path, user);
                }
                else if (method == "GET" && FindFile(path, out byte[] file, out bool apk)) SendFile(context, file, apk);
                else Send(context, 404, "text/plain", "Not found");
            }
            catch (Exception)
            {
                context.Response.Abort();
            }
        }

        void LogIn(HttpListenerContext context)
        {
            JsonElement body;
            using (var reader = new StreamReader(context.Request.InputStream))
            {
                try { body = JsonDocument.Parse(reader.ReadToEnd()).RootElement.Clone(); }
                catch (JsonException) { body = default; }
            }
            string Field(string name) => body.ValueKind == JsonValueKind.Object && body.TryGetProperty(name, out JsonElement v) && v.ValueKind == JsonValueKind.String ? v.GetString() : string.Empty;
            User user = data.users.FirstOrDefault(u => u.username == Field("username") && u.password == Field("password"));
            if (user == null || Field("device_id") == string.Empty)
            {
                Send(context, 400, "text/plain", "Unable to log in with provided credentials.");
                return;
            }
            string token = Guid.NewGuid().ToString("N");
            lock (data) tokens[token] = user;
            Json(context, new { token });
        }

        void Api(HttpListenerContext context, string method, string path, User user)
        {
            HashSet<int> licensed = user.licences.Select(l => l.app).ToHashSet();
            string[] parts = path.Split('/');
            if (method == "POST" && path == "/api/xapi-details/")
            {
                Json(context, new
                {
                    endpoint_url = Absolute(user.endpoint_url), user.endpoint_username, user.endpoint_password,
                    user.user_id, user.company, user.company_id
                });
            }
            else if (method == "GET" && path == "/api/platform-types/")
            {
                Json(context, data.platform_types.Select(p => new
                {
                    p.id, p.name, icon_url = Absolute(p.icon), p.is_android_compatible, p.is_gear_vr_compatible,
                    p.is_ios_compatible, p.is_installable, p.date_updated
                }));
            }
            else if (method == "GET" && path == "/api/apps/")
            {
                Json(context, user.licences.Select(l => (licence: l, app: data.apps.Single(a => a.id == l.app))).Select(x => new
                {
                    app = x.app.id, x.app.name, icon_url = Absolute(x.app.icon), x.app.description,
                    expiry_datetime = x.licence.ends.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss.ffffff'Z'", CultureInfo.InvariantCulture),
                    x.app.date_updated
                }));
            }
            else if (method == "GET" && path == "/api/app-platform-items/")
            {
                Json(context, data.items.Where(i => licensed.Contains(i.app)).Select(i => new
                {
                    i.id, i.app, i.platform, url = Absolute(i.url), url_link = Absolute(i.url_link), i.package_name, i.version, i.version_note
                }));
            }
            else if (method == "GET" && parts.Length == 5 && parts[2] == "get_signed_apk" && parts[4] != string.Empty
                && data.items.Any(i => i.id.ToString() == parts[3] && licensed.Contains(i.app)))
            {
                // Nothing is built: the answer is where this device's signed APK is served.
                Send(context, 200, "text/plain", "/media/signed/" + parts[3] + "/" + Uri.EscapeDataString(parts[4]) + ".apk");
            }
            else Send(context, 404, "text/plain", "Not found");
        }

        // An icon that the data leaves out (null) stays null; an empty url stays empty.
        string Absolute(string path) => string.IsNullOrEmpty(path) ? path : BaseUrl + path;

        // Icons are one blank placeholder; an APK's bytes are made here, as many as the data says.
        bool FindFile(string path, out byte[] file, out bool apk)
        {
            string[] parts = path.Split('/');
            Item item = data.items.FirstOrDefault(i => i.url == path)
                ?? (parts.Length == 5 && parts[1] == "media" && parts[2] == "signed" ? data.items.FirstOrDefault(i => i.id.ToString() == parts[3]) : null);
            apk = item != null;
            file = apk ? Enumerable.Range(0, item.apk_size).Select(n => (byte)(n < 4 ? "PK\u0003\u0004"[n] : n * 31 + item.id)).ToArray()
                : data.platform_types.Any(p => p.icon == path) || data.apps.Any(a => a.icon == path) ? icon : null;
            return file != null;
        }

        // An APK goes out at the data's rate, so a download takes a few seconds.
        void SendFile(HttpListenerContext context, byte[] file, bool apk)
        {
            HttpListenerResponse response = context.Response;
            response.ContentType = apk ? "application/vnd.android.package-archive" : "image/png";
            response.ContentLength64 = file.Length;
            int chunk = apk ? Math.Max(1, data.apk_bytes_per_second / 10) : file.Length;
            for (int sent = 0; sent < file.Length; sent += chunk)
            {
                response.OutputStream.Write(file, sent, Math.Min(chunk, file.Length - sent));
                response.OutputStream.Flush();
                if (apk) Thread.Sleep(100);
            }
            response.Close();
        }

        static void Json(HttpListenerContext context, object value) => Send(context, 200, "application/json", JsonSerializer.Serialize(value));

        static void Send(HttpListenerContext context, int status, string type, string text)
        {
            byte[] body = Encoding.UTF8.GetBytes(text);
            context.Response.StatusCode = status;
            context.Response.ContentType = type;
            context.Response.ContentLength64 = body.Length;
            context.Response.OutputStream.Write(body, 0, body.Length);
            context.Response.Close();
        }
    }
}

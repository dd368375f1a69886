// Stand-in for the company-data web service (the portal), which cannot be had here. It serves, from
// portal.json beside it: a sign-in page without password that hands a user the connector key (a JWT,
// HS256 with the secret in portal.json), user info, one-time passwords, the login page for the
// plug-in's connector and otp, the current plug-in version, the company's exports and their
// companies, the block list, and named lists uploaded, which it keeps in memory.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Web;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Portal
{
    public class PortalServer
    {
        readonly JObject data;
        readonly HttpListener listener = new HttpListener();
        readonly Dictionary<string, JObject> otps = new Dictionary<string, JObject>();
        readonly HashSet<string> lists = new HashSet<string>();

        public static void Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 8765;
            new PortalServer(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "portal.json")).Start(port);
            Console.WriteLine("Portal stand-in on http://127.0.0.1:" + port + "/signin");
            System.Threading.Thread.Sleep(System.Threading.Timeout.Infinite);
        }

        public PortalServer(string dataFile)
        {
            data = JObject.Parse(File.ReadAllText(dataFile));
        }

        public void Start(int port)
        {
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            Task.Run(() =>
            {
                while (listener.IsListening)
                {
                    HttpListenerContext context;
                    try { context = listener.GetContext(); }
                    catch (HttpListenerException) { return; }
                    Task.Run(() => Handle(context));
                }
            });
        }

        public void Stop()
        {
            listener.Stop();
        }

        static string Base64Url(byte[] bytes)
        {
            return Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }

        static byte[] FromBase64Url(string text)
        {
            text = text.Replace('-', '+').Replace('_', '/');
            return Convert.FromBase64String(text + new string('=', (4 - text.Length % 4) % 4));
        }

        string Sign(string content)
        {
            using (HMACSHA256 hmac = new HMACSHA256(Encoding.UTF8.GetBytes((string)data["secret"])))
                return Base64Url(hmac.ComputeHash(Encoding.UTF8.GetBytes(content)));
        }

        IEnumerable<JObject> Companies { get { return data["companies"].Cast<JObject>(); } }

        JObject Company(string key)
        {
            return Companies.FirstOrDefault(c => (string)c["key"] == key);
        }

        /// <summary>The connector key of a user: a JWT naming the user and the company key.</summary>
        string ConnectorKey(JObject company, JObject user)
        {
            string header = Base64Url(Encoding.UTF8.GetBytes("{\"alg\":\"HS256\",\"typ\":\"JWT\"}"));
            string payload = Base64Url(Encoding.UTF8.GetBytes(new JObject
            {
                ["aud"] = "connector", ["sub"] = user["id"], ["iss"] = "portal-standin", ["jti"] = Guid.NewGuid().ToString("N"), ["exb"] = company["key"]
            }.ToString(Formatting.None)));
            return header + "." + payload + "." + Sign(header + "." + payload);
        }

        /// <summary>The user a bearer token names, when its signature is the portal's; else null.</summary>
        JObject Caller(HttpListenerRequest request, out JObject company)
        {
            company = null;
            string[] parts = (request.Headers["Authorization"] ?? "").Replace("Bearer ", "").Split('.');
            if (parts.Length != 3 || Sign(parts[0] + "." + parts[1]) != parts[2])
                return null;
            JObject claims = JObject.Parse(Encoding.UTF8.GetString(FromBase64Url(parts[1])));
            company = Company((string)claims["exb"]);
            return company?["users"].Cast<JObject>().FirstOrDefault(u => (string)u["id"] == (string)claims["sub"]);
        }

        void Handle(HttpListenerContext context)
        {
            HttpListenerRequest request = context.Request;
            string path = request.Url.AbsolutePath.TrimEnd('/');
            int status = 200;
            string body, type = "application/json";
            try
            {
                JObject company = null;
                JObject user = path.StartsWith("/api/") && path != "/api/version" ? Caller(request, out company) : null;
                if (path == "/signin" || path == "/login")
                {
                    type = "text/html; charset=utf-8";
                    body = path == "/signin" ? SignIn(request.QueryString["user"]) : Login(request.QueryString["connector"], request.QueryString["otp"]);
                }
                else if (path == "/api/version")
                    body = new JObject { ["version"] = data["version"] }.ToString();
                else if (user == null)
                {
                    status = 401;
                    body = "{\"error\":\"unauthorized\"}";
                }
                else if (path == "/api/user")
                    body = user.ToString();
                else if (path == "/api/otp")
                {
                    string otp = Guid.NewGuid().ToString("N");
                    lock (otps)
                        otps[otp] = user;
                    body = new JObject { ["otp"] = otp }.ToString();
                }
                else if (path == "/api/exports")
                    body = new JArray(company["exports"].Select(x => new JObject(((JObject)x).Properties().Where(p => p.Name != "companies")))).ToString();
                else if (path.StartsWith("/api/exports/") && path.EndsWith("/companies"))
                {
                    string id = Uri.UnescapeDataString(path.Split('/')[3]);
                    JToken export = company["exports"].FirstOrDefault(x => (string)x["id"] == id);
                    status = export == null ? 404 : 200;
                    body = export == null ? "{\"error\":\"no such export\"}" : export["companies"].ToString();
                }
                else if (path == "/api/blocks")
                    body = data["blocks"].ToString();
                else if (path == "/api/lists" && request.HttpMethod == "POST")
                {
                    JObject list = JObject.Parse(new StreamReader(request.InputStream, Encoding.UTF8).ReadToEnd());
                    bool added;
                    lock (lists)
                        added = lists.Add(company["key"] + "\n" + list["name"]);
                    status = added ? 201 : 409;
                    body = added ? new JObject { ["name"] = list["name"], ["count"] = ((JArray)list["data"]).Count }.ToString() : "{\"error\":\"name taken\"}";
                }
                else
                {
                    status = 404;
                    body = "{\"error\":\"not found\"}";
                }
            }
            catch (Exception ex)
            {
                status = 400;
                body = new JObject { ["error"] = ex.Message }.ToString();
            }
            byte[] bytes = Encoding.UTF8.GetBytes(body);
            context.Response.StatusCode = status;
            context.Response.ContentType = type;
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }

        string Page(string title, string content)
        {
            return "<!DOCTYPE html><html><head><meta charset=\"utf-8\"><title>" + title + "</title></head><body><h1>" + title + "</h1>" + content + "</body></html>";
        }

        /// <summary>Without a user, the users to sign in as; with one, that user's connector key to copy.</summary>
        string SignIn(string userId)
        {
            foreach (JObject company in Companies)
                foreach (JObject user in company["users"].Cast<JObject>().Where(u => (string)u["id"] == userId))
                    return Page("Konnektor-Schlüssel", "<p>" + HttpUtility.HtmlEncode(user["firstName"] + " " + user["lastName"] + ", " + company["name"])
                        + "</p><p>Kopieren Sie diesen Schlüssel in die Zwischenablage:</p><textarea id=\"connector\" cols=\"100\" rows=\"6\">" + ConnectorKey(company, user) + "</textarea>");
            return Page("Anmelden", string.Concat(Companies.SelectMany(c => c["users"].Cast<JObject>().Select(u => "<p><a href=\"/signin?user="
                + HttpUtility.UrlEncode((string)u["id"]) + "\">" + HttpUtility.HtmlEncode(u["firstName"] + " " + u["lastName"] + " (" + c["name"] + ")") + "</a></p>"))));
        }

        /// <summary>The page the plug-in opens: the company its connector names, and the user a valid one-time password signs in.</summary>
        string Login(string connector, string otp)
        {
            JObject app = JObject.Parse(Encoding.UTF8.GetString(FromBase64Url(connector ?? "")));
            JObject company = Company((string)app["exb"]);
            JObject user = null;
            lock (otps)
                if (otp != null && otps.TryGetValue(otp, out user))
                    otps.Remove(otp);
            return Page("OptiServer - Firmendaten", "<p id=\"company\">Firma: " + HttpUtility.HtmlEncode(company == null ? "unbekannt" : (string)company["name"]) + "</p>"
                + (user == null ? "<p id=\"user\">Bitte melden Sie sich an: <a href=\"/signin\">Anmelden</a></p>"
                    : "<p id=\"user\">Angemeldet: " + HttpUtility.HtmlEncode(user["firstName"] + " " + user["lastName"]) + "</p>"));
        }
    }
}

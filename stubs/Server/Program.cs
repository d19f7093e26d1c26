// Stand-in for the ship's server, written from the app's own calls: the UDP beacon on 4539, the
// API (POST /Ship/Services/API/index.php?handler=H&action=A, form field Parameters = JSON array)
// and webmail, on 127.0.0.1 only. Users, carriers, quotas, online devices and mailboxes come from
// server-data.json beside it; sessions, logins, hires and passwords live in memory.
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Web;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ShipServer;

public class Program
{
    public static void Main(string[] args)
    {
        var dataPath = args.Length > 0 ? args[0] : Path.Combine(AppContext.BaseDirectory, "server-data.json");
        var port = args.Length > 1 ? int.Parse(args[1]) : 8080;
        var server = new Ship(JObject.Parse(File.ReadAllText(dataPath)));
        new Thread(() => server.Beacon(4539)) { IsBackground = true }.Start();
        Console.WriteLine($"Ship server on http://127.0.0.1:{port}/ and udp 127.0.0.1:4539, data {dataPath}");
        server.Serve(port);
    }
}

class Login
{
    public string Id, IpAddress, Email;
    public long LogonTime, RenewedAt, LoggedOutTime;
    public string Status = "LoggedOn";
    public bool Online => Status == "LoggedOn";
}

public class ApiError : Exception
{
    public ApiError(string code) : base(code) { }
}

public class Ship
{
    readonly JObject data;
    readonly object gate = new();
    readonly Dictionary<string, string> sessions = new();          // token -> email
    readonly List<Login> logins = new();
    readonly Dictionary<string, JObject> hires = new();           // email -> hire
    readonly Dictionary<string, string> passwords = new();        // email -> changed password
    readonly Dictionary<string, string> webmailSessions = new();  // cookie -> email
    int nextLogin = 100;

    static long Now => DateTimeOffset.UtcNow.ToUnixTimeSeconds();

    public Ship(JObject data)
    {
        this.data = data;
        foreach (var user in Users)
        {
            if (user["Hire"] is JObject hire)
                hires[(string)user["Email"]] = HireFrom(hire);
            foreach (var device in user["OnlineDevices"] ?? new JArray())
                logins.Add(new Login
                {
                    Id = (nextLogin++).ToString(), IpAddress = (string)device["IpAddress"], Email = (string)user["Email"],
                    LogonTime = Now, RenewedAt = Now - (AutoLogout - (int)device["RemainingTimeSec"]),
                });
        }
    }

    IEnumerable<JObject> Users => data["Users"].Cast<JObject>();
    int AutoLogout => (int)data["AutoLogoutSec"];
    JObject User(string email) => Users.First(u => (string)u["Email"] == email);

    static JObject HireFrom(JObject hire)
    {
        var today = new DateTimeOffset(DateTime.UtcNow.Date, TimeSpan.Zero);
        return new JObject
        {
            ["Status"] = hire["Status"],
            ["FromDate"] = today.AddDays((int)hire["FromDays"]).ToUnixTimeSeconds(),
            ["ToDate"] = today.AddDays((int)hire["ToDays"]).ToUnixTimeSeconds(),
        };
    }

    public void Beacon(int port)
    {
        using var udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, port));
        while (true)
        {
            IPEndPoint from = null;
            var datagram = Encoding.ASCII.GetString(udp.Receive(ref from));
            if (datagram != "HelpINeedDatabaseConfigPlease!")
                continue;
            var reply = Encoding.ASCII.GetBytes("ShipServer " + data["ServerVersion"]);
            udp.Send(reply, reply.Length, from);
            Console.WriteLine($"beacon from {from} answered");
        }
    }

    public void Serve(int port)
    {
        var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        while (true)
        {
            var context = listener.GetContext();
            ThreadPool.QueueUserWorkItem(_ =>
            {
                try { Handle(context); }
                catch (Exception e) { Console.WriteLine("error: " + e.Message); context.Response.StatusCode = 500; }
                finally { context.Response.Close(); }
            });
        }
    }

    void Handle(HttpListenerContext context)
    {
        var request = context.Request;
        var path = request.Url.AbsolutePath;
        var form = request.HasEntityBody ? HttpUtility.ParseQueryString(new StreamReader(request.InputStream).ReadToEnd()) : new System.Collections.Specialized.NameValueCollection();
        if (path == "/Ship/Services/API/index.php" && request.HttpMethod == "POST")
        {
            var handler = request.QueryString["handler"];
            var action = request.QueryString["action"];
            var parameters = string.IsNullOrEmpty(form["Parameters"]) ? new JArray() : JArray.Parse(form["Parameters"]);
            var caller = request.RemoteEndPoint.Address.ToString();
            JObject reply;
            try
            {
                lock (gate)
                    reply = new JObject { ["Status"] = 0, ["Exception"] = null, ["Result"] = Api(handler, action, parameters, caller) };
            }
            catch (ApiError e)
            {
                reply = new JObject { ["Status"] = 1, ["Exception"] = e.Message, ["Result"] = false };
            }
            Console.WriteLine($"{handler}/{action} from {caller} -> Status {reply["Status"]}{(reply["Exception"].Type == JTokenType.Null ? "" : " " + reply["Exception"])}");
            Write(context.Response, reply.ToString(Formatting.None), "application/json");
        }
        else if (path.StartsWith("/Ship/Services/Webmail/"))
        {
            lock (gate)
                Webmail(context, form);
        }
        else
        {
            context.Response.StatusCode = 404;
            Write(context.Response, "<html><body>Not found</body></html>", "text/html");
        }
    }

    static void Write(HttpListenerResponse response, string body, string type)
    {
        var bytes = Encoding.UTF8.GetBytes(body);
        response.ContentType = type + "; charset=utf-8";
        response.ContentLength64 = bytes.Length;
        response.OutputStream.Write(bytes);
    }

    string Session(JArray parameters)
    {
        var token = parameters.Count > 0 ? (string)parameters[0] : null;
        if (token == null || !sessions.TryGetValue(token, out var email))
            throw new ApiError("SYSTEM_INVALID_SESSION_TOKEN");
        return email;
    }

    string Password(string email) => passwords.TryGetValue(email, out var changed) ? changed : (string)User(email)["Password"];

    bool HasApprovedHire(string email) => hires.TryGetValue(email, out var hire) && (int)hire["Status"] == 1;

    /// <summary>Seconds of the time quota spent, counting the time the user's devices were online.</summary>
    long TimeSpent(string email) => (long)(User(email)["TimeSpentSec"] ?? 0)
        + logins.Where(l => l.Email == email).Sum(l => (l.Online ? Now : l.LoggedOutTime) - l.LogonTime);

    /// <summary>Ends the logins whose auto-logout ran out, or whose user's time quota did.</summary>
    void Expire()
    {
        foreach (var login in logins.Where(l => l.Online).ToList())
        {
            var total = (int)(User(login.Email)["TimeQuotaSec"] ?? -1);
            if (Now >= login.RenewedAt + AutoLogout || (total != -1 && data["Overview"]["TimeQuotaEnabled"].Value<bool>() && TimeSpent(login.Email) >= total))
                End(login, "LoggedOff");
        }
    }

    static void End(Login login, string status)
    {
        login.Status = status;
        login.LoggedOutTime = Now;
    }

    Login Online(string email, string address) => logins.FirstOrDefault(l => l.Online && l.Email == email && l.IpAddress == address);

    JObject Describe(Login login) => new JObject
    {
        ["Id"] = login.Id,
        ["IpAddress"] = login.IpAddress,
        ["LogonTime"] = login.LogonTime,
        ["Status"] = login.Status,
        ["RemainingTimeSec"] = login.Online ? Math.Max(0, login.RenewedAt + AutoLogout - Now) : 0,
        ["LoggedOutTime"] = login.Online ? null : login.LoggedOutTime.ToString(),
    };

    JObject Carrier() => data["Carriers"].Cast<JObject>().First(c => (int)c["CarrierID"] == (int)data["CurrentCarrierId"]);

    JToken Api(string handler, string action, JArray p, string caller)
    {
        Expire();
        bool networkControl = (bool)data["NetworkControl"];
        switch (handler + " " + action)
        {
            case "Vessel/Info VersionInfo":
                return data["ServerVersion"];
            case "User/Session RegisterMe":
            {
                var user = Users.FirstOrDefault(u => string.Equals((string)u["Email"], (string)p[0], StringComparison.OrdinalIgnoreCase));
                if (user == null || Password((string)user["Email"]) != (string)p[1])
                    return false;
                if ((bool?)user["MustSetPassword"] == true && !passwords.ContainsKey((string)user["Email"]))
                    throw new ApiError("SYSTEM_SESSION_FIRST_TIME");
                var token = Guid.NewGuid().ToString("N");
                sessions[token] = (string)user["Email"];
                return token;
            }
            case "User/Session UserInfo":
            {
                var user = User(Session(p));
                return new JObject { ["DisplayName"] = user["Name"], ["Email"] = user["Email"] };
            }
            case "User/Session ForgetMe":
                Session(p);
                sessions.Remove((string)p[0]);
                return true;
            case "User ChangePassword":
            {
                var user = Users.FirstOrDefault(u => (string)u["Email"] == (string)p[0]);
                if (user == null || Password((string)user["Email"]) != (string)p[1])
                    return false;
                passwords[(string)user["Email"]] = (string)p[2];
                return true;
            }
            case "User AutoComplete":
            {
                var part = (string)p[0] ?? "";
                var found = Users.Where(u => ((string)u["Email"]).Contains(part, StringComparison.OrdinalIgnoreCase))
                    .Select(u => new JObject { ["Email"] = u["Email"], ["Name"] = u["Name"] }).ToList();
                return found.Count == 0 ? false : new JArray(found);
            }
            case "User/Webmail HasAccess":
            {
                var user = User(Session(p));
                var denied = (string)user["WebmailException"];
                if (denied == "NO_HIRE" && HasApprovedHire((string)user["Email"]))
                    denied = null;
                return new JObject { ["Access"] = denied == null, ["Exception"] = denied ?? "" };
            }
            case "User/Hire Create":
            {
                var email = Session(p);
                var hire = new JObject
                {
                    ["Status"] = (bool?)User(email)["HireAutoApprove"] == true ? 1 : 0,
                    ["FromDate"] = long.Parse((string)p[1]),
                    ["ToDate"] = long.Parse((string)p[2]),
                };
                hires[email] = hire;
                return hire;
            }
            case "User/Hire Status":
            {
                var email = Session(p);
                if ((bool?)User(email)["Stationary"] == true)
                    throw new ApiError("USER_IS_STATIONARY");
                return hires.TryGetValue(email, out var hire) ? hire : false;
            }
            case "Internet CurrentCarrier":
                return networkControl ? data["CurrentCarrierId"] : false;
            case "Internet ListCarriers":
            {
                var carriers = data["Carriers"].Select(c => new JObject { ["CarrierID"] = c["CarrierID"], ["CarrierName"] = c["CarrierName"], ["TypeName"] = c["TypeName"], ["Rank"] = c["Rank"] });
                return new JObject { ["NumberOfCarriers"] = data["Carriers"].Count(), ["Carriers"] = new JArray(carriers) };
            }
            case "Internet/Quota Overview":
                Session(p);
                return data["Overview"];
            case "Internet/Quota Carrier":
            {
                Session(p);
                if (!networkControl)
                    return false;
                var c = Carrier();
                return new JObject { ["CarrierId"] = c["CarrierID"], ["FreeQuota"] = c["FreeQuota"], ["PeriodName"] = c["PeriodName"], ["TopUpPrice"] = c["TopUpPrice"], ["TopUpAllowed"] = c["TopUpAllowed"] };
            }
            case "Internet/Quota IsEverythingOk":
            {
                var email = Session(p);
                if ((bool?)User(email)["HireRequired"] == true && !HasApprovedHire(email))
                    throw new ApiError("USER_HIRE_REQUIRED");
                return true;
            }
            case "Internet/Traffic Quota":
            {
                var user = User(Session(p));
                if (!networkControl)
                    return false;
                return new JObject { ["CarrierId"] = data["CurrentCarrierId"], ["UserBalance"] = user["Balance"] ?? 0, ["FreeQuotaUsed"] = user["FreeQuotaUsed"] ?? 0, ["PurchasedUsed"] = user["PurchasedUsed"] ?? 0 };
            }
            case "Internet/Traffic MegaByte":
            {
                var user = User(Session(p));
                var used = (float)(user["FreeQuotaUsed"] ?? 0) + (float)(user["PurchasedUsed"] ?? 0);
                return new JObject { ["CarrierId"] = data["CurrentCarrierId"], ["UsageInfo"] = new JObject { ["Used"] = used, ["Total"] = Carrier()["FreeQuota"] } };
            }
            case "Internet/Traffic Time":
            {
                var email = Session(p);
                var total = (int)(User(email)["TimeQuotaSec"] ?? -1);
                return new JObject { ["TotalTimeSec"] = total, ["SpentTimeSec"] = total == -1 ? 0 : TimeSpent(email) };
            }
            case "Internet/Login Login":
            {
                var email = Session(p);
                if ((bool?)User(email)["HireRequired"] == true && !HasApprovedHire(email))
                    throw new ApiError("USER_HIRE_REQUIRED");
                var login = Online(email, caller);
                if (login == null)
                    logins.Add(login = new Login { Id = (nextLogin++).ToString(), IpAddress = caller, Email = email, LogonTime = Now });
                login.RenewedAt = Now;
                return login.Id;
            }
            case "Internet/Login Check":
            {
                var email = Session(p);
                var login = logins.LastOrDefault(l => l.Email == email && l.Id == (string)p[1]) ?? throw new ApiError("LOGIN_NOT_FOUND");
                return Describe(login);
            }
            case "Internet/Login IsLoggedIn":
                return Online(Session(p), caller) != null;
            case "Internet/Login Renew":
            {
                var login = Online(Session(p), p.Count > 1 ? (string)p[1] : caller);
                if (login == null)
                    return false;
                login.RenewedAt = Now;
                return true;
            }
            case "Internet/Login ActiveLogins":
            {
                var email = Session(p);
                return new JArray(logins.Where(l => l.Online && l.Email == email).Select(Describe));
            }
            case "Internet/Login Logout":
            {
                var login = Online(Session(p), p.Count > 1 ? (string)p[1] : caller);
                if (login == null)
                    return false;
                End(login, p.Count > 1 && (string)p[1] != caller ? "RemoteLogout" : "ManualLogout");
                return true;
            }
            case "Internet/Login IsSomeoneLoggedIn":
            {
                var login = logins.LastOrDefault(l => l.Online && l.IpAddress == caller);
                if (login == null)
                    return false;
                var user = User(login.Email);
                var info = Describe(login);
                info.Remove("IpAddress");
                return new JObject { ["UserInfo"] = new JObject { ["DisplayName"] = user["Name"], ["Email"] = user["Email"] }, ["LoginInfo"] = info };
            }
        }
        if (!new[] { "Vessel/Info", "User/Session", "User", "User/Webmail", "User/Hire", "Internet", "Internet/Quota", "Internet/Traffic", "Internet/Login" }.Contains(handler))
            throw new ApiError("GARRATO_API_ERROR_INVALID_HANDLER");
        throw new ApiError("GARRATO_API_ERROR_INVALID_ACTION");
    }

    const string Base = "/Ship/Services/Webmail/";

    void Webmail(HttpListenerContext context, System.Collections.Specialized.NameValueCollection form)
    {
        var request = context.Request;
        var response = context.Response;
        string email = null;
        var cookie = request.Cookies["webmail_session"];
        if (cookie != null)
            webmailSessions.TryGetValue(cookie.Value, out email);

        if (request.HttpMethod == "POST" && form["_action"] == "login")
        {
            var user = Users.FirstOrDefault(u => (string)u["Email"] == form["_user"]);
            var ok = user != null && Password((string)user["Email"]) == form["_pass"] && !string.IsNullOrEmpty(form["_token"]);
            Console.WriteLine($"Webmail login {form["_user"]} from {request.RemoteEndPoint.Address} ({request.UserAgent}) -> {(ok ? "ok" : "refused")}");
            if (!ok)
            {
                Write(response, Page("Webmail login", "<p>Login failed.</p>"), "text/html");
                return;
            }
            var session = Guid.NewGuid().ToString("N");
            webmailSessions[session] = (string)user["Email"];
            response.AppendCookie(new Cookie("webmail_session", session, "/"));
            Write(response, Inbox((string)user["Email"]), "text/html");
            return;
        }

        Console.WriteLine($"Webmail {request.HttpMethod} {request.Url.PathAndQuery} from {request.RemoteEndPoint.Address} -> {(email == null ? "no session" : email)}");
        var query = request.QueryString;
        if (query["_err"] == "session")
        {
            Write(response, Page("Webmail", "<p>Your session is invalid or expired.</p>"), "text/html");
            return;
        }
        if (email == null)
        {
            response.Redirect(Base + "?_task=mail&_err=session");
            return;
        }
        var messages = (data["Mailboxes"]?[email] as JArray) ?? new JArray();
        if (query["_action"] == "get" && int.TryParse(query["_uid"], out var uid) && uid >= 1 && uid <= messages.Count && messages[uid - 1]["AttachmentName"] != null)
        {
            var message = messages[uid - 1];
            response.AddHeader("Content-Disposition", $"attachment; filename=\"{message["AttachmentName"]}\"");
            Write(response, (string)message["AttachmentText"], "application/octet-stream");
            return;
        }
        if (query["_action"] == "show" && int.TryParse(query["_uid"], out uid) && uid >= 1 && uid <= messages.Count)
        {
            var message = messages[uid - 1];
            Write(response, Page((string)message["Subject"], $"<p>From: {message["From"]}</p><p>{message["Body"]}</p>" + Attachment(message, uid)), "text/html");
            return;
        }
        Write(response, Inbox(email), "text/html");
    }

    static string Attachment(JToken message, int uid) => message["AttachmentName"] == null ? ""
        : $"<p><a href=\"{Base}?_task=mail&amp;_action=get&amp;_uid={uid}\">{message["AttachmentName"]}</a></p>";

    string Inbox(string email)
    {
        var messages = (data["Mailboxes"]?[email] as JArray) ?? new JArray();
        var rows = string.Concat(messages.Select((m, i) =>
            $"<li><a href=\"{Base}?_task=mail&amp;_action=show&amp;_uid={i + 1}\">{m["Subject"]}</a> from {m["From"]}</li>"));
        return Page("Inbox", $"<p>Inbox of {email}: {messages.Count} messages</p><ul>{rows}</ul>");
    }

    static string Page(string title, string body) => $"<html><head><title>{title}</title></head><body><h1>{title}</h1>{body}</body></html>";
}

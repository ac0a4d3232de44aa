// A stand-in of a HestiaCP panel's HTTP API: an in-memory server that does the real work of the
// commands the plug-in sends. It starts from panel.json (packages, IPs, shells, version, the admin
// user) and keeps what it is told in memory until it stops.
//   POST /api/  hash=ACCESS_KEY_ID:SECRET_KEY  cmd=v-...  arg1..argN  [returncode=yes]
// With returncode=yes it answers the bare return code; otherwise a listing answers its JSON, and a
// failing listing HTTP 400 with an "Error: ..." line. A hash other than the AccessKey setting is 401.
using System.Text.Json;
using System.Text.Json.Nodes;

const int Ok = 0, Args = 1, Invalid = 2, NotExist = 3, Exists = 4, Suspended = 5, Unsuspended = 6, InUse = 7, Limit = 8;

var app = WebApplication.CreateBuilder(args).Build();
var key = app.Configuration["AccessKey"] ?? throw new InvalidOperationException("The AccessKey setting is missing.");
var seed = JsonNode.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "panel.json")))!;
var version = (string)seed["version"]!;
var shells = seed["shells"]!.Deserialize<List<string>>()!;
var ips = seed["ips"]!.Deserialize<Dictionary<string, Dictionary<string, string>>>()!;
var packages = seed["packages"]!.Deserialize<Dictionary<string, Dictionary<string, string>>>()!;
var users = new Dictionary<string, User>
{
    ["admin"] = new((string)seed["admin"]!["password"]!, (string)seed["admin"]!["email"]!, (string)seed["admin"]!["package"]!, "Administrator") { Role = "admin" },
};

// Each command: the arguments it needs, and what it does with them: a return code, and the JSON of a listing.
var commands = new Dictionary<string, (int Needs, Func<string[], (int Code, object? Json)> Run)>
{
    // v-add-user here needs all four of user, password, email and package, and takes a display
    // name as a fifth argument; HestiaCP itself treats the package as optional.
    ["v-add-user"] = (4, a => users.ContainsKey(a[0]) ? (Exists, null)
        : !packages.ContainsKey(a[3]) ? (NotExist, null)
        : (Set(() => users[a[0]] = new User(a[1], a[2], a[3], a.ElementAtOrDefault(4) ?? "")), null)),
    ["v-add-domain"] = (2, a => !users.TryGetValue(a[0], out var user) ? (NotExist, null)
        : users.Values.Any(u => u.Domains.ContainsKey(a[1])) ? (Exists, null)
        : a.Length > 2 && !ips.ContainsKey(a[2]) ? (NotExist, null)
        : a.Length > 2 && ips[a[2]]["STATUS"] == "dedicated" && ips[a[2]]["OWNER"] != a[0] ? (InUse, null)
        : user.Domains.Count >= (int.TryParse(packages[user.Package]["WEB_DOMAINS"], out var most) ? most : int.MaxValue) ? (Limit, null)
        : (Set(() => user.Domains[a[1]] = new Site(a.Length > 2 ? a[2] : ips.Keys.First())), null)),
    ["v-suspend-user"] = (1, a => Change(a[0], user => user.Suspended ? Suspended : Set(() => user.Suspended = true))),
    ["v-unsuspend-user"] = (1, a => Change(a[0], user => !user.Suspended ? Unsuspended : Set(() => user.Suspended = false))),
    ["v-delete-user"] = (1, a => Change(a[0], _ => Set(() => users.Remove(a[0])))),
    ["v-change-user-package"] = (2, a => Change(a[0], user => !packages.ContainsKey(a[1]) ? NotExist : Set(() => user.Package = a[1]))),
    ["v-change-user-password"] = (2, a => Change(a[0], user => Set(() => user.Password = a[1]))),
    ["v-change-user-shell"] = (2, a => Change(a[0], user => !shells.Contains(a[1]) ? Invalid : Set(() => user.Shell = a[1]))),
    ["v-schedule-letsencrypt-domain"] = (2, a => Change(a[0], user =>
        !user.Domains.TryGetValue(a[1], out var site) ? NotExist : Set(() => site.LetsEncryptQueued = true))),
    ["v-list-user"] = (1, a => users.TryGetValue(a[0], out var user) ? (Ok, new Dictionary<string, object> { [a[0]] = Record(user) }) : (NotExist, null)),
    ["v-list-users"] = (0, _ => (Ok, users.ToDictionary(pair => pair.Key, pair => Record(pair.Value)))),
    ["v-list-web-domains"] = (1, a => users.TryGetValue(a[0], out var user)
        ? (Ok, user.Domains.ToDictionary(pair => pair.Key, pair => new { IP = pair.Value.Ip, LETSENCRYPT = pair.Value.LetsEncryptQueued ? "yes" : "no" }))
        : (NotExist, null)),
    ["v-list-user-packages"] = (0, _ => (Ok, packages)),
    ["v-list-sys-config"] = (0, _ => (Ok, new { config = new { VERSION = version } })),
    ["v-list-sys-ips"] = (0, _ => (Ok, ips)),
    ["v-list-sys-shells"] = (0, _ => (Ok, shells)),
};

app.MapPost("/api/", (HttpRequest request) =>
{
    var form = request.Form;
    if (form["hash"] != key)
    {
        return Results.Text("Error: authentication failed", statusCode: 401);
    }

    // A listing's trailing "json" asks for the JSON form; it is no argument of the command.
    var arguments = Enumerable.Range(1, form.Count).Select(n => (string?)form["arg" + n]).TakeWhile(value => value is not null)
        .Select(value => value!).ToArray();
    arguments = arguments.LastOrDefault() == "json" ? arguments[..^1] : arguments;
    (int Code, object? Json) answer;
    lock (users)
    {
        answer = !commands.TryGetValue(form["cmd"].ToString(), out var command) ? (Invalid, null)
            : arguments.Length < command.Needs || arguments.Any(string.IsNullOrEmpty) ? (Args, null)
            : command.Run(arguments);
    }

    return form["returncode"] == "yes" ? Results.Text(answer.Code.ToString())
        : answer is { Code: Ok, Json: { } json } ? Results.Json(json, JsonSerializerOptions.Default)
        : Results.Text($"Error: return code {answer.Code}", statusCode: 400);
});

app.Run();

int Set(Action action)
{
    action();
    return Ok;
}

(int, object?) Change(string name, Func<User, int> change) => (users.TryGetValue(name, out var user) ? change(user) : NotExist, null);

Dictionary<string, string> Record(User user)
{
    var package = packages[user.Package];
    return new()
    {
        ["NAME"] = user.Name, ["CONTACT"] = user.Email, ["PACKAGE"] = user.Package, ["ROLE"] = user.Role, ["SHELL"] = user.Shell,
        ["SUSPENDED"] = user.Suspended ? "yes" : "no",
        ["U_DISK"] = user.DiskMb.ToString(), ["DISK_QUOTA"] = package["DISK_QUOTA"],
        ["U_BANDWIDTH"] = user.BandwidthMb.ToString(), ["BANDWIDTH"] = package["BANDWIDTH"],
        ["U_WEB_DOMAINS"] = user.Domains.Count.ToString(), ["WEB_DOMAINS"] = package["WEB_DOMAINS"],
        ["U_MAIL_ACCOUNTS"] = user.Mailboxes.ToString(), ["MAIL_ACCOUNTS"] = package["MAIL_ACCOUNTS"],
        ["U_DATABASES"] = user.Databases.ToString(), ["DATABASES"] = package["DATABASES"],
    };
}

internal sealed record User(string Password, string Email, string Package, string Name)
{
    public string Password { get; set; } = Password;
    public string Package { get; set; } = Package;
    public string Role { get; init; } = "user";
    public string Shell { get; set; } = "nologin";
    public bool Suspended { get; set; }
    /// <summary>
    /// Usage counters start at zero and no command changes them, so every listing reports nothing
    /// in use, unlike a real panel, which measures disk and bandwidth.
    /// </summary>
    public int DiskMb { get; set; }
    public int BandwidthMb { get; set; }
    public int Mailboxes { get; set; }
    public int Databases { get; set; }
    public Dictionary<string, Site> Domains { get; } = new();
}

internal sealed record Site(string Ip)
{
    public bool LetsEncryptQueued { get; set; }
}

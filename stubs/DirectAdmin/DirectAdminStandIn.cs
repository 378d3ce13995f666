// Stand-in DirectAdmin server: answers the commands the plugin's client sends, from a starting state read from
// state.json beside it, keeping every change in memory. It is no DirectAdmin; it lets the plugin run and be tested.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace DirectAdmin.StandIn;

/// <summary>One account the stand-in holds.</summary>
public sealed class StandInAccount
{
    /// <summary>The account's name.</summary>
    public string Username { get; set; } = "";
    /// <summary>The account's password.</summary>
    public string Password { get; set; } = "";
    /// <summary>Whether the account is a reseller.</summary>
    public bool Reseller { get; set; }
    /// <summary>The account's main domain.</summary>
    public string Domain { get; set; } = "";
    /// <summary>The account's package.</summary>
    public string Package { get; set; } = "";
    /// <summary>Whether the account is suspended.</summary>
    public bool Suspended { get; set; }
    /// <summary>The address the account is served at.</summary>
    public string Ip { get; set; } = "";
    /// <summary>What the account uses, in the fields DirectAdmin names.</summary>
    public Dictionary<string, string> Usage { get; set; } = [];
}

/// <summary>The stand-in's whole state.</summary>
public sealed class StandInState
{
    /// <summary>The administrator's name.</summary>
    public string AdminUsername { get; set; } = "";
    /// <summary>The administrator's password.</summary>
    public string AdminPassword { get; set; } = "";
    /// <summary>Each package's limits, in the fields DirectAdmin names.</summary>
    public Dictionary<string, Dictionary<string, string>> Packages { get; set; } = [];
    /// <summary>The accounts.</summary>
    public List<StandInAccount> Accounts { get; set; } = [];
}

/// <summary>The stand-in DirectAdmin server.</summary>
public sealed class DirectAdminStandIn
{
    /// <summary>The commands an account signed in as itself may run.</summary>
    private static readonly string[] AccountCommands = ["CMD_API_LOGIN_TEST", "CMD_API_LOGIN_KEYS"];

    /// <summary>The state every request reads and changes.</summary>
    private readonly StandInState _state;

    /// <summary>The one-time sign-in links not yet opened: their account, target path and expiry.</summary>
    private readonly Dictionary<string, (string Account, string Path, DateTimeOffset Expires)> _logins = [];

    /// <summary>Creates the stand-in on its starting state.</summary>
    private DirectAdminStandIn(StandInState state)
    {
        _state = state;
    }

    /// <summary>Builds the server from its command line (for example <c>--urls</c>) and the state file beside it.</summary>
    public static WebApplication Build(string[] args)
    {
        var state = JsonSerializer.Deserialize<StandInState>(
            File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "state.json")),
            new JsonSerializerOptions(JsonSerializerDefaults.Web))!;
        var standIn = new DirectAdminStandIn(state);
        var app = WebApplication.CreateBuilder(args).Build();

        app.MapMethods("/{command}", ["GET", "POST"], standIn.HandleAsync);
        app.MapGet("/login/once/{token}", standIn.OpenLogin);

        return app;
    }

    /// <summary>Signs the request in and answers its command.</summary>
    private async Task<IResult> HandleAsync(string command, HttpRequest request)
    {
        var args = request.Query.ToDictionary(pair => pair.Key, pair => pair.Value.ToString());

        if (request.HasFormContentType)
        {
            foreach (var pair in await request.ReadFormAsync())
                args[pair.Key] = pair.Value.ToString();
        }

        // Answers are copies of the state, since they are written out after the lock is left.
        lock (_state)
        {
            var actor = SignIn(request.Headers.Authorization.ToString(), out var admin);

            if (actor == null)
                return Results.Unauthorized();

            if (!admin && !AccountCommands.Contains(command))
                return Results.StatusCode(StatusCodes.Status403Forbidden);

            return Answer(command, actor, args, request);
        }
    }

    /// <summary>
    /// The account the Basic credentials sign in: the administrator, an account the administrator acts as
    /// (<c>admin|name</c>), or an account with its own password; <see langword="null"/> when none.
    /// </summary>
    private string? SignIn(string header, out bool admin)
    {
        admin = false;

        if (!header.StartsWith("Basic ", StringComparison.Ordinal))
            return null;

        string credentials;

        try
        {
            credentials = Encoding.UTF8.GetString(Convert.FromBase64String(header["Basic ".Length..]));
        }
        catch (FormatException)
        {
            return null;
        }

        var colon = credentials.IndexOf(':');

        if (colon < 0)
            return null;

        var name = credentials[..colon];
        var password = credentials[(colon + 1)..];

        if (name == _state.AdminUsername && password == _state.AdminPassword)
        {
            admin = true;
            return name;
        }

        // "admin|name" with the administrator's password acts as that account.
        var actAs = _state.AdminUsername + "|";

        if (name.StartsWith(actAs, StringComparison.Ordinal) && password == _state.AdminPassword)
            return Find(name[actAs.Length..])?.Username;

        return Find(name) is { } account && account.Password == password ? account.Username : null;
    }

    /// <summary>Answers one signed-in command from the state.</summary>
    private IResult Answer(string command, string actor, Dictionary<string, string> args, HttpRequest request)
    {
        switch (command)
        {
            case "CMD_API_LOGIN_TEST":
                return Ok(new() { ["text"] = "Login OK" });
            case "CMD_API_SHOW_USERS":
            case "CMD_API_SHOW_RESELLERS":
                var resellers = command == "CMD_API_SHOW_RESELLERS";
                return Results.Json(_state.Accounts.Where(a => a.Reseller == resellers).Select(a => a.Username).ToList());
            case "CMD_API_PACKAGES_USER":
                if (!args.TryGetValue("package", out var packageName))
                    return Results.Json(_state.Packages.Keys.ToList());

                return _state.Packages.TryGetValue(packageName, out var limits)
                    ? Ok(new(limits))
                    : Fail("The package does not exist");
            case "CMD_API_SHOW_USER_CONFIG":
            case "CMD_API_SHOW_USER_USAGE":
                if (Find(Arg(args, "user")) is not { } shown)
                    return Fail("Unable to find that user");

                if (command == "CMD_API_SHOW_USER_USAGE")
                    return Ok(new(shown.Usage));

                return Ok(new(_state.Packages[shown.Package])
                {
                    ["domain"] = shown.Domain, ["package"] = shown.Package,
                    ["suspended"] = shown.Suspended ? "yes" : "no", ["ip"] = shown.Ip,
                });
            case "CMD_API_ACCOUNT_USER":
            case "CMD_API_ACCOUNT_RESELLER":
                return Create(args, command == "CMD_API_ACCOUNT_RESELLER", request);
            case "CMD_API_SELECT_USERS":
                return Select(args);
            case "CMD_API_MODIFY_USER":
                if (Arg(args, "action") != "package" || Find(Arg(args, "user")) is not { } moved)
                    return Fail("Unable to find that user");

                if (!_state.Packages.ContainsKey(Arg(args, "package")))
                    return Fail("The package does not exist");

                moved.Package = args["package"];
                return Ok(new() { ["text"] = "Package changed" });
            case "CMD_API_USER_PASSWD":
                if (Find(Arg(args, "username")) is not { } renewed)
                    return Fail("Unable to find that user");

                if (Arg(args, "passwd") == "" || Arg(args, "passwd") != Arg(args, "passwd2"))
                    return Fail("The passwords do not match");

                renewed.Password = args["passwd"];
                return Ok(new() { ["text"] = "Password changed" });
            case "CMD_API_LOGIN_KEYS":
                return CreateLogin(args, actor, request);
            default:
                return Results.NotFound();
        }
    }

    /// <summary>Creates a user or a reseller, refusing what DirectAdmin would.</summary>
    private IResult Create(Dictionary<string, string> args, bool reseller, HttpRequest request)
    {
        if (Arg(args, "action") != "create")
            return Fail("Unknown action");

        foreach (var field in new[] { "username", "email", "passwd", "passwd2", "domain", "package" })
        {
            if (Arg(args, field) == "")
                return Fail("A required field is missing", field);
        }

        var username = args["username"];

        if (args["passwd"] != args["passwd2"])
            return Fail("The passwords do not match");

        if (username == _state.AdminUsername || Find(username) != null)
            return Fail("That username is already taken");

        if (_state.Accounts.Any(a => string.Equals(a.Domain, args["domain"], StringComparison.OrdinalIgnoreCase)))
            return Fail("That domain is already in use by another account");

        if (!_state.Packages.ContainsKey(args["package"]))
            return Fail("The package does not exist");

        // "assign" takes the address the stand-in itself answers on.
        var ip = Arg(args, "ip") is "" or "assign" ? request.HttpContext.Connection.LocalIpAddress?.ToString() ?? "" : args["ip"];

        _state.Accounts.Add(new StandInAccount
        {
            Username = username, Password = args["passwd"], Reseller = reseller, Domain = args["domain"],
            Package = args["package"], Ip = ip,
            Usage = new() { ["quota"] = "0", ["bandwidth"] = "0", ["nemails"] = "0", ["mysql"] = "0", ["vdomains"] = "1" },
        });

        return Ok(new() { ["text"] = "Account created" });
    }

    /// <summary>Suspends, unsuspends or deletes the selected accounts.</summary>
    private IResult Select(Dictionary<string, string> args)
    {
        var selected = new List<StandInAccount>();

        for (var i = 0; args.TryGetValue($"select{i}", out var name); i++)
        {
            if (Find(name) is not { } account)
                return Fail("Unable to find that user");

            selected.Add(account);
        }

        if (Arg(args, "delete") == "yes" && Arg(args, "confirmed") == "Confirm")
            _state.Accounts.RemoveAll(selected.Contains);
        else if (Arg(args, "suspend") is "Suspend" or "Unsuspend")
            selected.ForEach(account => account.Suspended = args["suspend"] == "Suspend");
        else
            return Fail("Unknown action");

        return Ok(new() { ["text"] = "Done" });
    }

    /// <summary>Stores a one-time sign-in key for the signed-in account and answers the link that opens it.</summary>
    private IResult CreateLogin(Dictionary<string, string> args, string actor, HttpRequest request)
    {
        if (Arg(args, "action") != "create" || Arg(args, "type") != "one_time_url")
            return Fail("Unknown action");

        if (Arg(args, "key") == "" || Arg(args, "key") != Arg(args, "key2"))
            return Fail("The keys do not match");

        // The expiry is a count of minutes, hours or days: "5m", "2h", "1d".
        var expiry = Arg(args, "expiry");

        if (!int.TryParse(expiry.Length > 1 ? expiry[..^1] : "", out var count) || count <= 0
            || expiry[^1] is not ('m' or 'h' or 'd'))
            return Fail("The expiry is not valid");

        var lifetime = TimeSpan.FromMinutes(count * expiry[^1] switch { 'm' => 1, 'h' => 60, _ => 1440 });
        var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
        var redirect = Arg(args, "redirect-url") is "" ? "/" : args["redirect-url"];

        _logins[token] = (actor, redirect, DateTimeOffset.UtcNow + lifetime);

        return Ok(new() { ["url"] = $"{request.Scheme}://{request.Host}/login/once/{token}" });
    }

    /// <summary>Opens a one-time sign-in link: once, before its expiry, it redirects to its path.</summary>
    private IResult OpenLogin(string token)
    {
        lock (_state)
        {
            return _logins.Remove(token, out var login) && login.Expires > DateTimeOffset.UtcNow
                ? Results.Redirect(login.Path)
                : Results.Text("This sign-in link was used or has expired.", statusCode: StatusCodes.Status403Forbidden);
        }
    }

    /// <summary>The account of that name, or <see langword="null"/>.</summary>
    private StandInAccount? Find(string name) => _state.Accounts.FirstOrDefault(a => a.Username == name);

    /// <summary>An argument's value, or empty when it was not sent.</summary>
    private static string Arg(Dictionary<string, string> args, string name) => args.GetValueOrDefault(name) ?? "";

    /// <summary>A successful answer with its fields.</summary>
    private static IResult Ok(Dictionary<string, string> fields)
    {
        fields["error"] = "0";
        return Results.Json(fields);
    }

    /// <summary>A refusal with its reason.</summary>
    private static IResult Fail(string text, string details = "")
        => Results.Json(new Dictionary<string, string> { ["error"] = "1", ["text"] = text, ["details"] = details });
}

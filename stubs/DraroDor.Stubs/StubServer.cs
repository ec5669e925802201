/*
 * Stand-in for the outside services the client calls, all on one loopback address: Supabase auth
 * and REST (users and tokens in memory, subscriptions, the activation RPC, app_updates), the TMDB
 * API over the data file tmdb.json, and the OpenSubtitles search and download API serving
 * sample.ar.srt. The activation RPC refuses every code, and nothing here fills Subscriptions, so
 * every account stays unpaid; only test code adds rows, through the StubServer object it starts.
 * Test code can also set DownloadQuotaReached, so the download API refuses until it is cleared.
 */
using System.Collections.Concurrent;
using System.Text;
using System.Text.Json.Nodes;

namespace DraroDor.Stubs;

public sealed record SubscriptionRow(string UserId, bool IsActive, DateTimeOffset? ExpiresAt);

public sealed class StubServer
{
    /// <summary>
    /// Pages hold two items here, where TMDB pages hold twenty.
    /// </summary>
    private const int PageSize = 2;

    private sealed record User(string Id, string Email, string Password, string? NumericUsername);

    private readonly ConcurrentDictionary<string, User> _users = new(StringComparer.OrdinalIgnoreCase);
    private readonly ConcurrentDictionary<string, User> _refreshTokens = new();
    private readonly JsonObject _data = (JsonObject)JsonNode.Parse(ReadResource("tmdb.json"))!;

    public ConcurrentBag<SubscriptionRow> Subscriptions { get; } = new();

    public bool DownloadQuotaReached { get; set; }

    public WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        builder.Logging.ClearProviders();
        var app = builder.Build();

        // Any non-empty apikey header passes this filter, where Supabase answers an unknown key
        // with 401; the Authorization header is never read, so REST rows come back for any caller.
        var auth = app.MapGroup("/auth/v1").AddEndpointFilter(RequireHeader("apikey"));
        auth.MapPost("/signup", SignUp);
        auth.MapPost("/token", Token);

        var rest = app.MapGroup("/rest/v1").AddEndpointFilter(RequireHeader("apikey"));
        rest.MapGet("/subscriptions", GetSubscriptions);
        rest.MapPost("/rpc/redeem_activation_code", () =>
            Results.BadRequest(new { message = "كود التفعيل غير صالح أو مستخدم." }));
        rest.MapGet("/app_updates", (HttpRequest req) =>
            Results.Json(new[] { new { version = "1.1.0", download_url = BaseUrl(req) + "/files/DraroDorSetup.exe" } }));
        app.MapGet("/files/DraroDorSetup.exe", () =>
            Results.Bytes(Encoding.UTF8.GetBytes(string.Concat(Enumerable.Repeat("stand-in installer\n", 10000))), "application/octet-stream"));

        // Any non-empty api_key passes, where TMDB refuses an unknown key with 401; the language
        // parameter is ignored, so texts come back as stored.
        var tmdb = app.MapGroup("").AddEndpointFilter(async (ctx, next) =>
            string.IsNullOrWhiteSpace(ctx.HttpContext.Request.Query["api_key"])
                ? Results.Json(new { status_message = "Invalid API key." }, statusCode: 401)
                : await next(ctx));
        tmdb.MapGet("/discover/{kind}", (string kind, HttpRequest req) =>
        {
            var genre = req.Query["with_genres"].ToString();
            return Paged(Catalogue(kind).Where(i => genre.Length == 0
                || i!["genre_ids"]!.AsArray().Any(g => g!.ToString() == genre)), req);
        });
        tmdb.MapGet("/search/{kind}", (string kind, HttpRequest req) =>
        {
            var query = req.Query["query"].ToString();
            return Paged(Catalogue(kind).Where(i => query.Length > 0
                && (i!["title"] ?? i["name"])!.ToString().Contains(query, StringComparison.OrdinalIgnoreCase)), req);
        });
        tmdb.MapGet("/tv/{id:int}", (int id) => FindSeries(id) is { } s
            ? Results.Json(new
            {
                id,
                name = s["name"]!.ToString(),
                seasons = s["seasons"]!.AsArray().Select(x => new
                {
                    season_number = (int)x!["season_number"]!,
                    name = x["name"]!.ToString(),
                    episode_count = (int)x["episode_count"]!
                })
            })
            : NotFound());
        tmdb.MapGet("/tv/{id:int}/season/{n:int}", (int id, int n) =>
            FindSeries(id)?["seasons"]!.AsArray().FirstOrDefault(x => (int)x!["season_number"]! == n) is { } season
                ? Results.Json(new { season_number = n, episodes = season["episodes"]!.DeepClone() })
                : NotFound());

        // Any non-empty Api-Key passes, where OpenSubtitles refuses an unknown key.
        var subtitles = app.MapGroup("").AddEndpointFilter(RequireHeader("Api-Key"));
        subtitles.MapGet("/subtitles", SearchSubtitles);
        subtitles.MapPost("/download", async (HttpRequest req) =>
        {
            if (DownloadQuotaReached)
                return Results.Json(new { message = "Download quota reached." }, statusCode: 429);
            var body = await JsonNode.ParseAsync(req.Body);
            var fileId = body?["file_id"]?.GetValue<long>();
            return SubtitleFiles().Any(f => (long)f!["file_id"]! == fileId)
                ? Results.Json(new { link = $"{BaseUrl(req)}/files/subtitles/{fileId}.srt", file_name = $"{fileId}.srt" })
                : Results.NotFound(new { message = "File not found." });
        });
        // Every file id serves the same sample.ar.srt, unlike an OpenSubtitles link, which gives
        // the file that was asked for.
        app.MapGet("/files/subtitles/{fileId:long}.srt", () =>
            Results.Text(ReadResource("sample.ar.srt"), "application/x-subrip", Encoding.UTF8));

        return app;
    }

    private async Task<IResult> SignUp(HttpRequest req)
    {
        var body = await JsonNode.ParseAsync(req.Body);
        var email = body?["email"]?.ToString();
        var password = body?["password"]?.ToString();
        if (string.IsNullOrWhiteSpace(email) || string.IsNullOrWhiteSpace(password))
            return Results.BadRequest(new { msg = "Email and password are required." });

        var user = new User(Guid.NewGuid().ToString(), email, password, body?["data"]?["numeric_username"]?.ToString());
        return _users.TryAdd(email, user)
            ? Session(user)
            : Results.Json(new { msg = "User already registered" }, statusCode: 422);
    }

    /// <summary>
    /// A used refresh token is given up, so each one can be swapped once.
    /// </summary>
    private async Task<IResult> Token(HttpRequest req)
    {
        var body = await JsonNode.ParseAsync(req.Body);
        switch (req.Query["grant_type"].ToString())
        {
            case "password":
                var email = body?["email"]?.ToString() ?? string.Empty;
                return _users.TryGetValue(email, out var user) && user.Password == body?["password"]?.ToString()
                    ? Session(user)
                    : Results.BadRequest(new { error = "invalid_grant", error_description = "Invalid login credentials" });
            case "refresh_token":
                return _refreshTokens.TryRemove(body?["refresh_token"]?.ToString() ?? string.Empty, out var owner)
                    ? Session(owner)
                    : Results.BadRequest(new { error = "invalid_grant", error_description = "Invalid Refresh Token" });
            default:
                return Results.BadRequest(new { error = "unsupported_grant_type" });
        }
    }

    private IResult Session(User user)
    {
        var refreshToken = Guid.NewGuid().ToString("N");
        _refreshTokens[refreshToken] = user;
        // The access token is a random hex string, not a signed JWT as Supabase issues, so no
        // claims can be read from it.
        return Results.Json(new
        {
            access_token = Guid.NewGuid().ToString("N"),
            token_type = "bearer",
            expires_in = 3600,
            refresh_token = refreshToken,
            user = new { id = user.Id, email = user.Email, user_metadata = new { numeric_username = user.NumericUsername } }
        });
    }

    /// <summary>
    /// Answers user_id=eq.X with that user's rows, newest expiry first with open-ended rows ahead,
    /// cut to limit.
    /// </summary>
    private IResult GetSubscriptions(HttpRequest req)
    {
        // Only the eq. filter on user_id and the limit are read; select and any other PostgREST
        // parameters are ignored.
        var userId = req.Query["user_id"].ToString().Replace("eq.", string.Empty);
        var limit = int.TryParse(req.Query["limit"], out var l) ? l : int.MaxValue;
        var rows = Subscriptions.Where(s => s.UserId == userId)
            .OrderBy(s => s.ExpiresAt.HasValue)
            .ThenByDescending(s => s.ExpiresAt)
            .Take(limit)
            .Select(s => new { is_active = s.IsActive, expires_at = s.ExpiresAt?.ToString("O") });
        return Results.Json(rows);
    }

    private IResult SearchSubtitles(HttpRequest req)
    {
        var q = req.Query;
        var languages = q["languages"].ToString().Split(',');
        var files = SubtitleFiles().Where(f =>
            f!["tmdb_id"]!.ToString() == q["tmdb_id"].ToString()
            && languages.Contains(f["language"]!.ToString())
            && (f["season_number"]?.ToString() ?? string.Empty) == q["season_number"].ToString()
            && (f["episode_number"]?.ToString() ?? string.Empty) == q["episode_number"].ToString());
        return Results.Json(new
        {
            data = files.Select(f => new
            {
                id = f!["file_id"]!.ToString(),
                type = "subtitle",
                attributes = new { language = f["language"]!.ToString(), files = new[] { new { file_id = (long)f["file_id"]! } } }
            })
        });
    }

    private IResult Paged(IEnumerable<JsonNode?> items, HttpRequest req)
    {
        var all = items.ToList();
        var page = int.TryParse(req.Query["page"], out var p) && p > 0 ? p : 1;
        var results = new JsonArray();
        foreach (var item in all.Skip((page - 1) * PageSize).Take(PageSize))
        {
            var copy = item!.DeepClone().AsObject();
            copy.Remove("seasons");
            results.Add(copy);
        }

        return Results.Json(new
        {
            page,
            total_pages = Math.Max(1, (all.Count + PageSize - 1) / PageSize),
            total_results = all.Count,
            results
        });
    }

    private JsonArray Catalogue(string kind) => _data[kind == "tv" ? "tv" : "movie"]!.AsArray();

    private JsonNode? FindSeries(int id) => Catalogue("tv").FirstOrDefault(s => (int)s!["id"]! == id);

    private JsonArray SubtitleFiles() => _data["subtitles"]!.AsArray();

    private static IResult NotFound() => Results.Json(new { status_message = "The resource you requested could not be found." }, statusCode: 404);

    private static string BaseUrl(HttpRequest req) => $"{req.Scheme}://{req.Host}";

    private static Func<EndpointFilterInvocationContext, EndpointFilterDelegate, ValueTask<object?>> RequireHeader(string header)
        => async (ctx, next) => string.IsNullOrWhiteSpace(ctx.HttpContext.Request.Headers[header])
            ? Results.Json(new { message = $"No {header} found in request" }, statusCode: 401)
            : await next(ctx);

    private static string ReadResource(string name)
    {
        using var stream = typeof(StubServer).Assembly.GetManifestResourceStream(name)!;
        using var reader = new StreamReader(stream);
        return reader.ReadToEnd();
    }
}

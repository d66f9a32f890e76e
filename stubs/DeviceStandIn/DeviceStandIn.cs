// Stand-in for a multifunction device, which cannot be had here: a small web server on 127.0.0.1
// that serves one box from a folder, so the BoxScan clients run against something real. Each file
// of the folder is a document, numbered 1.. by name and registered at its last-write time.
// Options: --mode legacy|folderscan|boxapp, --box, --name, --password, --folder, --address.
// legacy and folderscan serve the CentreWare pages; boxapp serves the Box App interface.
using System.Net;
using System.Security.Cryptography;
using System.Text;

public static class DeviceStandIn
{
    private sealed class Box
    {
        public required int Number { get; init; }
        public required string Name { get; init; }
        public required string Password { get; init; }
        public required string Folder { get; init; }
        public string LegacyToken { get; set; } = "";
        public string Exclusive { get; set; } = "";
        public string Hash { get; set; } = "";
        public bool Protected => Password.Length > 0;

        public FileInfo[] Files() => new DirectoryInfo(Folder).GetFiles()
            .Where(file => !file.Name.StartsWith('.'))
            .OrderBy(file => file.Name, StringComparer.Ordinal)
            .ToArray();

        public FileInfo? File(int number) => Files().ElementAtOrDefault(number - 1);
    }

    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        builder.Logging.ClearProviders();
        // The device answers with the Models' own property names.
        builder.Services.ConfigureHttpJsonOptions(options => options.SerializerOptions.PropertyNamingPolicy = null);
        var config = builder.Configuration;
        builder.WebHost.UseUrls("http://" + (config["address"] ?? "127.0.0.1:5080"));
        var box = new Box
        {
            Number = int.Parse(config["box"] ?? "1"),
            Name = config["name"] ?? "스캔 박스",
            Password = config["password"] ?? "",
            Folder = Path.GetFullPath(config["folder"] ?? ".")
        };
        var mode = config["mode"] ?? "legacy";
        var app = builder.Build();
        if (mode == "boxapp") MapBoxApp(app, box);
        else MapCentreWare(app, box, mode == "folderscan");
        app.MapGet("/box/{number:int}/{file}", (int number, string file) =>
            number == box.Number && int.TryParse(Path.GetFileNameWithoutExtension(file), out var doc) && box.File(doc) is { } found
                ? Results.File(found.FullName, "application/octet-stream")
                : Results.NotFound());
        return app;
    }

    private static void MapCentreWare(WebApplication app, Box box, bool folderScan)
    {
        app.MapGet("/scan.htm", () => Html("<html><body>CentreWare Internet Services</body></html>"));
        if (folderScan) app.MapGet("/hdscan.htm", () => Html("<html><body>Folder scan</body></html>"));

        // The list page asks for the password while a protected box is listed without a valid token.
        app.MapMethods("/PBDOCLST.cmd", ["GET", "POST"], async (HttpRequest request) =>
        {
            var values = await ReadValuesAsync(request);
            if (values.GetValueOrDefault("BOX") != box.Number.ToString()) return Results.NotFound();
            if (box.Protected && (box.LegacyToken.Length == 0 || values.GetValueOrDefault("PWD") != box.LegacyToken))
                return Html("<html><body><form method=\"post\" action=\"PBPWD.cmd\"><input type=\"password\" name=\"PWD\"></form></body></html>");
            return Html(ListPage(box, ""));
        });

        app.MapPost("/PBPWD.cmd", async (HttpRequest request) =>
        {
            var values = await ReadValuesAsync(request);
            if (values.GetValueOrDefault("BOX") != box.Number.ToString()) return Results.NotFound();
            if (box.Protected && values.GetValueOrDefault("PWD") != box.Password) return PasswordError();
            box.LegacyToken = NewToken();
            return Html(ListPage(box, box.LegacyToken));
        });

        app.MapGet("/PBDOCLNK.cmd", (HttpRequest request) =>
        {
            var query = request.Query;
            if (query["BOX"] != box.Number.ToString()) return Results.NotFound();
            if (box.Protected && (box.LegacyToken.Length == 0 || query["PWD"] != box.LegacyToken)) return PasswordError();
            if (!int.TryParse(query["DOC"].ToString().TrimEnd('/'), out var doc) || box.File(doc) is null) return Results.NotFound();
            var link = $"/box/{box.Number}/{doc}.{Extension(query["FORM"].ToString())}";
            return Html($"<html><body><a href=\"{link}\">{doc}</a></body></html>");
        });
    }

    private static void MapBoxApp(WebApplication app, Box box)
    {
        app.MapPost("/boxapp/v1/session", (HttpResponse response) =>
        {
            // One exclusive session at a time: a new one ends the previous one and its box hash.
            box.Exclusive = NewToken();
            box.Hash = "";
            response.Headers["X-Wui-Exclusive"] = box.Exclusive;
            return Results.Json(new { Result = "OK" });
        });

        var boxes = app.MapGroup("/boxapp/v1/boxes/{number:int}").AddEndpointFilter(async (context, next) =>
        {
            var request = context.HttpContext.Request;
            if (request.Headers["X-Wui-Exclusive"] != box.Exclusive || box.Exclusive.Length == 0)
                return Results.Json(new { Result = "SESSION_EXPIRED" }, statusCode: 401);
            if (context.HttpContext.GetRouteValue("number")?.ToString() != box.Number.ToString()) return Results.NotFound();
            return await next(context);
        });

        boxes.MapPost("/auth", (BoxAuthBody body, HttpResponse response) =>
        {
            if (box.Protected && body.Password != box.Password) return Results.Json(new { Result = "NG" });
            box.Hash = NewToken();
            response.Headers["X-Hash-Value"] = box.Hash;
            return Results.Json(new { Result = "OK" });
        });

        boxes.MapGet("/files", (string? hashValue) => box.Protected && (box.Hash.Length == 0 || hashValue != box.Hash)
            ? Results.Json(new { Result = "AUTH_REQUIRED" }, statusCode: 401)
            : Results.Json(new
            {
                Supported = true,
                Result = "OK",
                DateTimeFormat = "yyyy-MM-dd HH:mm:ss",
                BoxFiles = box.Files().Select((file, index) => new
                {
                    FileNum = index + 1,
                    Type = "SCAN",
                    Name = Path.GetFileNameWithoutExtension(file.Name),
                    CreationDate = new DateTimeOffset(file.LastWriteTime),
                    PageCount = 1
                })
            }));

        boxes.MapPost("/links", (LinksBody body) =>
        {
            if (box.Protected && (box.Hash.Length == 0 || body.HashValue != box.Hash))
                return Results.Json(new { Result = "AUTH_REQUIRED" }, statusCode: 401);
            var files = box.Files();
            var links = body.FileNums.Where(doc => doc >= 1 && doc <= files.Length).Select(doc => new
            {
                FileName = files[doc - 1].Name,
                FileLink = $"/box/{box.Number}/{doc}.{Extension(body.Format)}"
            }).ToList();
            return links.Count == 0 ? Results.NotFound() : Results.Json(new { Result = "OK", RetrievalLinks = links });
        });
    }

    private sealed record BoxAuthBody(int BoxNum, string Password);

    private sealed record LinksBody(int[] FileNums, string Format, string HashValue);

    /// <summary>The list page's script arrays, as MailboxHtmlParser reads them.</summary>
    private static string ListPage(Box box, string token)
    {
        var files = box.Files();
        var rows = files.Select((file, index) =>
            $"[{index + 1},'{file.LastWriteTime:yyyy/MM/dd HH:mm}',0,1,0,'{WebUtility.HtmlEncode(Path.GetFileNameWithoutExtension(file.Name))}',0,0,0]");
        return "<html><head><meta charset=\"utf-8\"></head><body><script>\n"
            + $"var box=[{box.Number},'{token}','DD',{files.Length},'{WebUtility.HtmlEncode(box.Name)}'];\n"
            + "var cmp=['MH','MMR','JPEG'];\nvar job=['Scan','Fax'];\n"
            + "var fmt=[['PDF','PDF'],['TIFF / JPEG','TIFJPG'],['DocuWorks','XDW'],['XPS','XPS']];\n"
            + "var doc=[" + string.Join(",\n", rows) + "];\n</script></body></html>";
    }

    private static IResult PasswordError() => Results.Content(
        "<html><body>REQUEST: ERROR<br>비밀번호가 올바르지 않습니다.</body></html>", "text/html; charset=utf-8", Encoding.UTF8, 503);

    private static IResult Html(string html) => Results.Content(html, "text/html; charset=utf-8", Encoding.UTF8);

    private static async Task<Dictionary<string, string>> ReadValuesAsync(HttpRequest request)
    {
        var values = request.Query.ToDictionary(pair => pair.Key, pair => pair.Value.ToString());
        if (request.HasFormContentType)
            foreach (var pair in await request.ReadFormAsync()) values[pair.Key] = pair.Value.ToString();
        return values;
    }

    private static string Extension(string format) => format.ToUpperInvariant() switch
    {
        "TIFJPG" => "tif",
        var other => other.ToLowerInvariant()
    };

    private static string NewToken() => Convert.ToHexString(RandomNumberGenerator.GetBytes(8));
}

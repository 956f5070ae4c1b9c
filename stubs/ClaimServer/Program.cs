// Stand-in for the bot's claim server, which can't be had here. It holds the codes of the
// "codes" setting, all issued when it starts, and answers POST /api/desktop/claim as the
// client (src/SylphSetup.Core.cs) expects.
using System.Security.Cryptography;

var app = WebApplication.CreateBuilder(args).Build();
var issued = DateTime.UtcNow;
var life = TimeSpan.FromMinutes(app.Configuration.GetValue("CodeMinutes", 15.0));
var minBytes = app.Configuration.GetValue("HappMinBytes", 20000000L);
var open = new HashSet<string>((app.Configuration["codes"] ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));
var claimed = new HashSet<string>();
var wrong = new Queue<DateTime>();

app.MapPost("/api/desktop/claim", (HttpRequest request, ClaimRequest body) =>
{
    lock (open)
    {
        while (wrong.Count > 0 && wrong.Peek() < DateTime.UtcNow.AddHours(-1))
        {
            wrong.Dequeue();
        }
        if (wrong.Count >= 5)
        {
            return Results.Json(new { detail = "Слишком много неверных кодов. Подождите час и попробуйте снова." }, statusCode: 429);
        }
        if (claimed.Contains(body.Code))
        {
            return Results.StatusCode(409);
        }
        if (!open.Contains(body.Code))
        {
            wrong.Enqueue(DateTime.UtcNow);
            return Results.NotFound();
        }
        if (DateTime.UtcNow - issued >= life)
        {
            return Results.StatusCode(410);
        }
        open.Remove(body.Code);
        claimed.Add(body.Code);
        return Results.Json(new
        {
            sub_url = $"{request.Scheme}://{request.Host}/sub/{Convert.ToHexString(RandomNumberGenerator.GetBytes(16))}",
            device_name = $"Desktop {claimed.Count}",
            happ_min_bytes = minBytes,
        });
    }
});
app.Run();

record ClaimRequest(string Code);

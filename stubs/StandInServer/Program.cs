// Stand-in server for two outside services the program calls: the Inax bill/top-up/internet web service (POST /inax) and the province/city list (GET /city.json).
using StandInServer;

var builder = WebApplication.CreateBuilder(new WebApplicationOptions
{
    Args = args,
    // Data files are read from beside the built program, whatever the working directory.
    ContentRootPath = AppContext.BaseDirectory,
});

// http://127.0.0.1:5081 unless --urls or ASPNETCORE_URLS says otherwise.
if (string.IsNullOrEmpty(builder.Configuration["urls"]))
    builder.WebHost.UseUrls("http://127.0.0.1:5081");

builder.Services.AddSingleton<InaxStandIn>();

var app = builder.Build();

string cityFile = Path.Combine(app.Environment.ContentRootPath, "city.json");

// Iran's provinces, each with its capital and a few major cities:
// [ { "id", "name", "cities": [ { "id", "name" } ] } ], names in Persian.
app.MapGet("/city.json", () => Results.File(cityFile, "application/json; charset=utf-8"));

// The Inax web service: one address, the "method" field of the JSON body picks the action.
app.MapPost(InaxStandIn.Path, async (HttpRequest request, InaxStandIn inax, CancellationToken cancellationToken) =>
{
    var answer = await inax.HandleAsync(request.Body, cancellationToken);
    return Results.Json(answer);
});

app.MapGet("/", () => Results.Text(
    $"Stand-in server: GET /city.json (provinces and cities), POST {InaxStandIn.Path} (Inax web service).\n"));

app.Run();

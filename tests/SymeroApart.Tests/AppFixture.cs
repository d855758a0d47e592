using System.Diagnostics;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.RegularExpressions;
using Entities;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using Parbad.StandIn;
using Symero.Apart.Data.Repositories;
using Symero.Apart.Domain;
using Xunit;

namespace SymeroApart.Tests;

/// <summary>
/// The real program on a database of its own, with the stand-in server started beside it.
/// </summary>
public class AppFixture : WebApplicationFactory<Program>, IAsyncLifetime
{
    private const string StandInUrl = "http://127.0.0.1:5091";
    /// <summary>
    /// Goes five levels up from the test output folder,
    /// bin/&lt;configuration&gt;/&lt;framework&gt;, past the test project and tests folders to the
    /// repository root.
    /// </summary>
    private static readonly string RepositoryRoot = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../.."));
    private Process _standInServer;

    public async Task InitializeAsync()
    {
        // The parent of the framework folder is the build configuration folder, such as Debug, so
        // the server's built dll is looked up under the same configuration.
        var configuration = new DirectoryInfo(AppContext.BaseDirectory).Parent!.Name;
        _standInServer = Process.Start(new ProcessStartInfo("dotnet",
            $"\"{Path.Combine(RepositoryRoot, "stubs/StandInServer/bin", configuration, "net10.0/StandInServer.dll")}\" --urls {StandInUrl}")
        { RedirectStandardOutput = true });
        using var http = new HttpClient();
        // Any answer, even an error status, counts as ready. After 100 failed tries, 200 ms apart,
        // the next HttpRequestException is no longer caught and start-up fails.
        for (var i = 0; ; i++)
        {
            try { await http.GetAsync(StandInUrl + "/city.json"); break; }
            catch (HttpRequestException) when (i < 100) { await Task.Delay(200); }
        }

        // Npgsql reads the program's switches at its first use, so the database is dropped with psql.
        var drop = new ProcessStartInfo("psql", "-h 127.0.0.1 -U symero -d postgres -c \"DROP DATABASE IF EXISTS symeroapart_test WITH (FORCE)\"");
        drop.Environment["PGPASSWORD"] = "symero";
        // Awaited so that the database is gone before the host creates it again.
        await Process.Start(drop)!.WaitForExitAsync();

        // A double underscore maps to the ':' section separator in ASP.NET Core configuration.
        // These variables are process-wide, so they must be set before the host is built.
        Environment.SetEnvironmentVariable("ConnectionStrings__DefaultConnection", "Host=127.0.0.1;Port=5432;Username=symero;Password=symero;Database=symeroapart_test");
        Environment.SetEnvironmentVariable("CityListUrl", StandInUrl + "/city.json");
        Environment.SetEnvironmentVariable("SiteSettings__InaxSettings__Url", StandInUrl + "/inax");
        Environment.SetEnvironmentVariable("FcmSettings__ServiceAccountPath", Path.Combine(RepositoryRoot, "stubs/firebase-service-account.json"));
        // Touching Server builds and starts the host now, while the variables above are in place,
        // instead of at the first CreateClient.
        _ = Server;
    }

    async Task IAsyncLifetime.DisposeAsync()
    {
        // The host is disposed first, then the server process is killed together with its child
        // processes.
        await DisposeAsync();
        _standInServer?.Kill(true);
    }

    public HttpClient NoRedirects(HttpClient signedIn = null)
    {
        var client = CreateClient(new WebApplicationFactoryClientOptions { AllowAutoRedirect = false });
        // A null signedIn leaves the client without an Authorization header.
        client.DefaultRequestHeaders.Authorization = signedIn?.DefaultRequestHeaders.Authorization;
        return client;
    }

    /// <summary>The tracking number of the gateway payment the program asked for last.</summary>
    public async Task<long> LastTrackingNumberAsync()
    {
        using var scope = Services.CreateScope();
        // Takes the newest payment by creation time; FirstAsync throws when no payment exists yet.
        return (await Service<IRepository<InternalPayment>>(scope).TableNoTracking.OrderByDescending(p => p.CreatedAtUtc).FirstAsync()).TrackingNumber;
    }

    /// <summary>
    /// The buyer comes back from the stand-in gateway to the program's callback, having paid or not;
    /// gives where the program sends them.
    /// </summary>
    public async Task<string> ReturnFromGatewayAsync(string gatewayUrl, bool paid, string callback = "api/v1/Payment")
    {
        var trackingNumber = await LastTrackingNumberAsync();
        // The gateway URL ends with the tracking number, which ties the page the test followed to
        // the newest payment.
        Assert.EndsWith(trackingNumber.ToString(), gatewayUrl);
        if (paid)
            Assert.True(PaymentLedger.MarkPaid(trackingNumber));
        // Uses '&' when the callback already has a query string, so the tracking number field is
        // added as a further parameter.
        var returned = await NoRedirects().GetAsync($"{callback}{(callback.Contains('?') ? '&' : '?')}{PaymentLedger.TrackingNumberField}={trackingNumber}");
        // The callback must answer with a redirect; without a Location header this throws.
        return returned.Headers.Location!.ToString();
    }

    /// <summary>A browser for the admin panel: keeps its session cookie and shows redirects.</summary>
    public HttpClient Browser() =>
        CreateClient(new WebApplicationFactoryClientOptions { AllowAutoRedirect = false, HandleCookies = true });

    public static FormUrlEncodedContent Form(params (string Name, string Value)[] fields) =>
        new(fields.Select(f => KeyValuePair.Create(f.Name, f.Value)));

    public static Task<HttpResponseMessage> AdminSignInAsync(HttpClient browser, string password) =>
        browser.PostAsync("Admin/Login", Form(("username", "adminuser"), ("password", password)));

    /// <summary>A browser signed in to the admin panel.</summary>
    public async Task<HttpClient> PanelAsync()
    {
        var browser = Browser();
        // A successful sign-in redirects to "/".
        Assert.Equal("/", (await AdminSignInAsync(browser, "ADMIN_PASSWORD_PLACEHOLDER")).Headers.Location!.ToString());
        return browser;
    }

    public static async Task<string> PageAsync(HttpClient browser, string path)
    {
        var response = await browser.GetAsync(path);
        var body = await response.Content.ReadAsStringAsync();
        // On failure the assertion message carries the status code, the path and the body.
        Assert.True(response.StatusCode == HttpStatusCode.OK, $"{(int)response.StatusCode} {path}: {body}");
        return WebUtility.HtmlDecode(body);
    }

    /// <summary>The gateway address on the page that a pay link leads to.</summary>
    public static string GatewayUrlIn(string payPage) => Regex.Match(payPage, "url=([^'\"]+)").Groups[1].Value;

    /// <summary>Runs a scheduled job once, the way the scheduler does.</summary>
    public async Task InvokeAsync<TSchedule>() where TSchedule : Coravel.Invocable.IInvocable
    {
        using var scope = Services.CreateScope();
        // Resolves the invocable in a fresh scope, so scoped services such as repositories are new
        // for this run.
        await Service<TSchedule>(scope).Invoke();
    }

    public T Service<T>(IServiceScope scope) => scope.ServiceProvider.GetRequiredService<T>();

    /// <summary>The last text the SMS stand-in wrote for the mobile number.</summary>
    public static string LastSms(string mobile) =>
        File.ReadLines(Path.Combine(Directory.GetCurrentDirectory(), "outbox/sms.log"))
            .Last(line => line.StartsWith(mobile + "\t")).Split('\t')[1];

    /// <summary>
    /// Returns an empty string when the text holds no "L-" followed by six digits.
    /// </summary>
    public static string CodeIn(string sms) => Regex.Match(sms, @"L-\d{6}").Value;

    public async Task<HttpResponseMessage> GetTokenAsync(string mobile, string code, string action = "GetToken")
    {
        return await CreateClient().PostAsync("api/v1/Token/" + action, new FormUrlEncodedContent(
            new Dictionary<string, string> { ["username"] = mobile, ["password"] = code }));
    }

    /// <summary>Signs in the way the app does: a code by SMS, then the code for a token.</summary>
    public async Task<HttpClient> SignInAsync(string mobile)
    {
        // The mobile number is sent as a JSON string body. The code that GetTokenAsync uses next
        // is read back from the line this call writes to sms.log.
        var sent = await CreateClient().PostAsJsonAsync("api/v1/Token/SendOtp", mobile);
        sent.EnsureSuccessStatusCode();
        var response = await GetTokenAsync(mobile, CodeIn(LastSms(mobile)));
        var token = JObject.Parse(await response.Content.ReadAsStringAsync())["access_token"]!.ToString();
        var client = CreateClient();
        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
        return client;
    }

    public static async Task<int> UserIdAsync(HttpClient client) =>
        (int)(await JsonAsync(await client.GetAsync("api/v1/Profile")))["id"];

    public async Task<City> CityAsync(string provinceName)
    {
        using var scope = Services.CreateScope();
        // Takes the first city whose province has the given name.
        return await Service<IRepository<City>>(scope).TableNoTracking.FirstAsync(c => c.Province.Name == provinceName);
    }

    /// <summary>Creates a building managed by the client's user and gives its id.</summary>
    public async Task<Guid> CreateBuildingAsync(HttpClient manager, string name)
    {
        var city = await CityAsync("تهران");
        var created = await manager.PostAsJsonAsync("api/v1/Building", new
        {
            name, address = "تهران", meterage = 500, provinceId = city.ProvinceId, cityId = city.Id,
            geoLocation = new { lat = 35.7, lng = 51.4 }
        });
        Assert.Equal(HttpStatusCode.OK, created.StatusCode);
        var buildings = await JsonAsync(await manager.GetAsync("api/v1/Building"));
        // Single throws when two buildings share the name, so each test needs a unique name.
        return (Guid)buildings.Single(b => (string)b["name"] == name)["id"];
    }

    public static async Task<JToken> JsonAsync(HttpResponseMessage response)
    {
        var body = await response.Content.ReadAsStringAsync();
        Assert.True(response.IsSuccessStatusCode, $"{(int)response.StatusCode}: {body}");
        return JToken.Parse(body);
    }
}

/// <summary>
/// Every test class in the "App" collection shares one AppFixture, and so one server process, one
/// database and one host.
/// </summary>
[CollectionDefinition("App")]
public class AppCollection : ICollectionFixture<AppFixture>
{
}

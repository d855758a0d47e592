/*
 * Covers the messaging features around a building: buying SMS plans, the one-per-building SMS
 * allowance, in-app notifications, push delivery to registered devices, announcements with
 * attachments and expiry, tickets between residents and managers, and header banners. Most tests
 * start from BillingTests.BuildingWithResidentsAsync. It returns a signed-in manager, a building
 * id, and the unit ids and resident mobiles for the requested units, all numbered from the given
 * prefix. Push delivery is checked by reading the outbox log file, and announcement expiry by
 * invoking the schedule directly.
 */
using System.Net;
using System.Net.Http.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Symero.Apart.Data.Repositories;
using Symero.Apart.Domain.Settings;
using Symero.Apart.Presentation.Schedules;
using Xunit;

namespace SymeroApart.Tests;

[Collection("App")]
public class MessageTests(AppFixture app)
{
    [Fact]
    public async Task SmsPlanIsListedAndBoughtWithAPayLink()
    {
        var (manager, buildingId, _, _) = await BillingTests.BuildingWithResidentsAsync(app, "00989210000");
        var plans = await AppFixture.JsonAsync(await manager.GetAsync("api/v1/Sms/SmsPlan"));
        // The 500-message plan is picked by its count, and its name is then read back by id.
        var plan = plans.First(p => (int)p["count"] == 500);
        Assert.Equal("بسته پیامکی ۵۰۰ تایی", (string)(await AppFixture.JsonAsync(await manager.GetAsync($"api/v1/Sms/SmsPlan/{plan["id"]}")))["name"]);

        // Buying answers with a short pay link as plain text. The same link must appear in the SMS
        // sent to the number formed by the prefix plus "00".
        var bought = await manager.PostAsJsonAsync("api/v1/Sms/SmsPlan", new { buildingId, productId = (Guid)plan["id"] });
        var link = await bought.Content.ReadAsStringAsync();
        Assert.Contains("/sl/p/", link);
        Assert.Contains(link, AppFixture.LastSms("00989210000" + "00"));
        // The purchase creates one unpaid payment of 200000 for the manager.
        var debt = Assert.Single(await AppFixture.JsonAsync(await manager.GetAsync("api/v1/UserPayment/Own/Unpaid")));
        Assert.Equal(200000m, (decimal)debt["amount"]);
        // The building already shows 500 remaining messages while that payment is still unpaid,
        // and its plan list holds one entry.
        Assert.Equal(500, (int)(await AppFixture.JsonAsync(await manager.GetAsync($"api/v1/Sms/SmsPlan/Building/{buildingId}")))["remainsCount"]);
        Assert.Single(await AppFixture.JsonAsync(await manager.GetAsync($"api/v1/Sms/SmsPlan/Building/GetAll/{buildingId}")));
    }

    [Fact]
    public async Task SmsAllowanceIsOnePerManagedBuilding()
    {
        var (manager, buildingId, _, _) = await BillingTests.BuildingWithResidentsAsync(app, "00989210001");
        // The allowance endpoint takes form-encoded fields, not JSON.
        var form = new FormUrlEncodedContent(new Dictionary<string, string> { ["buildingId"] = buildingId.ToString(), ["action"] = "reminder" });

        // A user who does not manage the building is refused.
        Assert.Equal(HttpStatusCode.BadRequest, (await (await app.SignInAsync("00989210001099")).PostAsync("api/v1/SendSmsAllowance", form)).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await manager.PostAsync("api/v1/SendSmsAllowance", form)).StatusCode);
        // A second allowance for the same building is refused until the first one is deleted.
        Assert.Equal(HttpStatusCode.BadRequest, (await manager.PostAsync("api/v1/SendSmsAllowance", form)).StatusCode);
        Assert.Single(await AppFixture.JsonAsync(await manager.GetAsync("api/v1/SendSmsAllowance")));

        Assert.Equal(HttpStatusCode.OK, (await manager.DeleteAsync($"api/v1/SendSmsAllowance/{buildingId}")).StatusCode);
        Assert.Empty(await AppFixture.JsonAsync(await manager.GetAsync("api/v1/SendSmsAllowance")));
    }

    [Fact]
    public async Task NotificationsAreListedAndMarkedSeen()
    {
        var (manager, _, _, _) = await BillingTests.BuildingWithResidentsAsync(app, "00989210002");
        var list = await AppFixture.JsonAsync(await manager.GetAsync("api/v1/Notification/GetList"));
        // Setting up the building leaves exactly one active notification for the manager.
        var notification = Assert.Single(list["results"]!);
        Assert.True((bool)notification["isActive"]);

        // Marking a notification seen returns it with isActive false. An unknown id gives 404.
        Assert.False((bool)(await AppFixture.JsonAsync(await manager.PutAsync($"api/v1/Notification/Seen/{notification["id"]}", null)))["isActive"]);
        Assert.Equal(HttpStatusCode.NotFound, (await manager.PutAsync($"api/v1/Notification/Seen/{Guid.NewGuid()}", null)).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await manager.GetAsync("api/v1/Notification/Seen/notification/all")).StatusCode);
    }

    [Fact]
    public async Task PushReachesTheRegisteredTokenUntilTheDeviceIsRemoved()
    {
        var user = await app.SignInAsync("00989210003001");
        // A fresh token is used each run, so lines left in the log by earlier runs never match it.
        var token = "fcm-" + Guid.NewGuid();
        var device = new { deviceId = "device-1", token, type = "android", packageName = "app", appVersion = "1.0", deviceModel = "x", manufacturer = "y", operatingSystem = "android", operatingSystemVersion = "14" };
        Assert.Equal(token, (string)(await AppFixture.JsonAsync(await user.PostAsJsonAsync("api/v1/PushNotification", device)))["token"]);

        Assert.Equal(HttpStatusCode.OK, (await user.GetAsync("api/v1/PushNotification/SendMessageForUser")).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await user.GetAsync("api/v1/PushNotification/SendMessageForUserWithImage")).StatusCode);
        // Counts the log lines for this token. Each delivered push is one line that starts with
        // the token followed by a tab.
        string[] Pushes() => File.ReadLines("outbox/push.log").Where(l => l.StartsWith(token + "\t")).ToArray();
        Assert.Equal(2, Pushes().Length);

        // After the device is removed a send adds no line. Registering the same device again lets
        // the next send through, which makes three lines.
        Assert.Equal(HttpStatusCode.OK, (await user.DeleteAsync("api/v1/PushNotification/device/device-1")).StatusCode);
        await user.GetAsync("api/v1/PushNotification/SendMessageForUser");
        Assert.Equal(2, Pushes().Length);

        Assert.Equal(token, (string)(await AppFixture.JsonAsync(await user.PostAsJsonAsync("api/v1/PushNotification", device)))["token"]);
        await user.GetAsync("api/v1/PushNotification/SendMessageForUser");
        Assert.Equal(3, Pushes().Length);
    }

    [Fact]
    public async Task AnnouncementsReachResidentsAndExpire()
    {
        var (manager, buildingId, units, residents) = await BillingTests.BuildingWithResidentsAsync(app, "00989210004", (80, 1));
        // The announcement targets the first unit and starts unexpired.
        var announcement = new { buildingId, unitId = units[0], title = "قطعی آب", description = "فردا", expiredAtUtc = DateTime.Now.AddDays(1), isActive = true };
        var id = (Guid)(await AppFixture.JsonAsync(await manager.PostAsJsonAsync("api/v1/Announcement", announcement)))["newInsertedId"];
        // A generated 50 by 50 PNG is attached as the form field named file.
        using var form = new MultipartFormDataContent { { new ByteArrayContent(ProfileTests.Png(50, 50)), "file", "a.png" } };
        Assert.Equal(HttpStatusCode.OK, (await manager.PostAsync($"api/v1/Announcement/{id}/Upload", form)).StatusCode);
        // The update sets the expiry a minute in the past. Even so, the announcement stays listed
        // for both the manager and the resident until the schedule runs.
        Assert.Equal(HttpStatusCode.OK, (await manager.PutAsJsonAsync($"api/v1/Announcement/{id}", announcement with { title = "قطعی آب و برق", expiredAtUtc = DateTime.Now.AddMinutes(-1) })).StatusCode);

        Assert.Equal("قطعی آب و برق", (string)Assert.Single(await AppFixture.JsonAsync(await manager.GetAsync("api/v1/Announcement/Manager")))["title"]);
        var resident = await app.SignInAsync(residents[0]);
        Assert.Equal(id, (Guid)Assert.Single(await AppFixture.JsonAsync(await resident.GetAsync("api/v1/Announcement/User")))["id"]);
        Assert.EndsWith(".png", (string)(await AppFixture.JsonAsync(await manager.GetAsync($"api/v1/Announcement/{id}")))["attachment"]);

        // Running DeactivateAnnouncementsSchedule is what turns isActive off for the expired
        // announcement.
        await app.InvokeAsync<DeactivateAnnouncementsSchedule>();
        Assert.False((bool)(await AppFixture.JsonAsync(await manager.GetAsync($"api/v1/Announcement/{id}")))["isActive"]);
    }

    [Fact]
    public async Task UnitAnnouncementsKeepToTheirUnit()
    {
        var (manager, buildingId, units, residents) = await BillingTests.BuildingWithResidentsAsync(app, "00993560002", (80, 1), (60, 1));
        // A second building supplies a unit that does not belong to the first building.
        var (_, _, otherUnits, _) = await BillingTests.BuildingWithResidentsAsync(app, "00993560003", (70, 1));
        var announcement = new { buildingId, unitId = units[0], title = "بازدید کنتور", description = "", expiredAtUtc = DateTime.Now.AddDays(1), isActive = true };
        var id = (Guid)(await AppFixture.JsonAsync(await manager.PostAsJsonAsync("api/v1/Announcement", announcement)))["newInsertedId"];

        // Pointing the announcement at another building's unit is refused.
        Assert.Equal(HttpStatusCode.BadRequest, (await manager.PutAsJsonAsync($"api/v1/Announcement/{id}", announcement with { unitId = otherUnits[0] })).StatusCode);
        // Only the resident of the targeted unit sees the announcement; the other unit's resident
        // sees none.
        Assert.Single(await AppFixture.JsonAsync(await (await app.SignInAsync(residents[0])).GetAsync("api/v1/Announcement/User")));
        Assert.Empty(await AppFixture.JsonAsync(await (await app.SignInAsync(residents[1])).GetAsync("api/v1/Announcement/User")));
    }

    [Fact]
    public async Task TicketRepliesFlipTheManagersReadFlag()
    {
        var (manager, _, units, residents) = await BillingTests.BuildingWithResidentsAsync(app, "00989210005", (80, 1));
        var resident = await app.SignInAsync(residents[0]);
        // The ticket type is chosen by its title from the list of types.
        var type = (Guid)(await AppFixture.JsonAsync(await resident.GetAsync("api/v1/Ticket/Types"))).First(t => (string)t["title"] == "پشتیبانی فنی")["id"];
        Assert.Equal(HttpStatusCode.OK, (await resident.PostAsJsonAsync("api/v1/Ticket", new { unitId = units[0], ticketTypeId = type, title = "نشتی", description = "سقف چکه می کند" })).StatusCode);
        // A user who is not a resident of the unit cannot open a ticket on it.
        Assert.Equal(HttpStatusCode.BadRequest, (await (await app.SignInAsync("00993560001001")).PostAsJsonAsync("api/v1/Ticket", new { unitId = units[0], ticketTypeId = type, title = "نشتی", description = "" })).StatusCode);
        var id = (Guid)Assert.Single(await AppFixture.JsonAsync(await resident.GetAsync("api/v1/Ticket")))["id"];
        // Reads the manager's unread ticket count, which comes back as a bare number.
        async Task<int> UnreadAsync() => (int)await AppFixture.JsonAsync(await manager.GetAsync("api/v1/Ticket/Managers/GetTicketsUnreadCount"));

        Assert.Equal(1, await UnreadAsync());
        Assert.Single(await AppFixture.JsonAsync(await manager.GetAsync("api/v1/Ticket/Managers")));
        // Opening the ticket as manager marks it read, so the count drops from 1 to 0.
        Assert.Equal(id, (Guid)(await AppFixture.JsonAsync(await manager.GetAsync($"api/v1/Ticket/Managers/{id}")))["id"]);
        Assert.Equal(HttpStatusCode.NotFound, (await manager.GetAsync($"api/v1/Ticket/Managers/{Guid.NewGuid()}")).StatusCode);
        Assert.Equal(0, await UnreadAsync());
        // A resident reply makes the ticket unread for the manager again, while the manager's own
        // reply leaves it read.
        Assert.Equal(HttpStatusCode.OK, (await resident.PostAsJsonAsync($"api/v1/Ticket/{id}/reply", new { description = "هنوز ادامه دارد" })).StatusCode);
        Assert.Equal(1, await UnreadAsync());
        Assert.Equal(HttpStatusCode.OK, (await manager.PostAsJsonAsync($"api/v1/Ticket/Managers/{id}/reply", new { description = "لوله کش فرستادیم" })).StatusCode);
        Assert.Equal(0, await UnreadAsync());
        // The ticket shows two detail entries after the two replies.
        Assert.Equal(2, (await AppFixture.JsonAsync(await resident.GetAsync($"api/v1/Ticket/{id}")))["details"]!.Count());
    }

    [Fact]
    public async Task BannersAndBuildingDetailsAreServed()
    {
        var (manager, buildingId, _, _) = await BillingTests.BuildingWithResidentsAsync(app, "00989210006", (80, 1));
        // The banner is inserted directly under a category whose UniqWord is unique to this
        // building, so the lookup below finds only this banner.
        using (var scope = app.Services.CreateScope())
        {
            var category = new HeaderCategory { UniqWord = "home-" + buildingId };
            await app.Service<IRepository<Headers>>(scope).AddAsync(new Headers { Category = category, Title = "خوش آمدید", picture1 = "banner.jpg" });
        }

        var banner = Assert.Single(await AppFixture.JsonAsync(await manager.GetAsync($"api/v1/Setting/Header/home-{buildingId}")));
        // The stored file name comes back prefixed with the storage path for header content.
        Assert.Equal("https://localhost/storage/content/Setting/Header/banner.jpg", (string)banner["picture1"]);
        Assert.Contains(await AppFixture.JsonAsync(await manager.GetAsync("api/v1/Setting/Header")), h => (string)h["title"] == "خوش آمدید");
        var detail = Assert.Single(await AppFixture.JsonAsync(await manager.GetAsync("api/v1/Setting/detailBuilding")));
        // For a building set up with one unit, unitSet is "1".
        Assert.Equal((buildingId, "1"), ((Guid)detail["buildingId"], (string)detail["unitSet"]));
    }
}

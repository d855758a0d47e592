/*
 * Uses the admin panel through its HTML pages and form posts, the way a browser would, and
 * cross-checks the results in the database through repositories opened in fresh scopes. Most tests
 * seed data through the app's API clients or through helpers on AppFixture and BillingTests, then
 * look for that data in panel pages by matching fragments of the rendered markup. Changes answer
 * with JSON whose flag field is named success or status, depending on the page. Tests in the App
 * collection run one at a time, which the dashboard counts depend on.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Symero.Apart.Data.Repositories;
using Symero.Apart.Domain.Admin;
using Symero.Apart.Domain.Building;
using Symero.Apart.Domain.Notification;
using Symero.Apart.Domain.Order;
using Symero.Apart.Domain.Payments;
using Symero.Apart.Domain.Withdraw;
using Xunit;

namespace SymeroApart.Tests;

/// <summary>The admin panel, as a browser uses it: the sign-in form, then its pages and forms.</summary>
[Collection("App")]
public class AdminPanelTests(AppFixture app)
{
    [Fact]
    public async Task AdminSignsInThroughTheFormAndOut()
    {
        // The same browser client stays signed in between requests, and redirects come back
        // unfollowed so their Location header can be read.
        var browser = app.Browser();
        Assert.Contains("name=\"password\"", await AppFixture.PageAsync(browser, "Admin/Index"));
        // A wrong password answers with the error text as the whole body instead of a redirect.
        Assert.Equal("نام کاربری یا رمز عبور نادرست است", await (await AppFixture.AdminSignInAsync(browser, "wrong")).Content.ReadAsStringAsync());
        // The right password redirects to the dashboard, whose page then shows the sign-out link
        // with the admin's user name.
        Assert.Equal("/", (await AppFixture.AdminSignInAsync(browser, "ADMIN_PASSWORD_PLACEHOLDER")).Headers.Location!.ToString());
        Assert.Contains("خروج (adminuser)", await AppFixture.PageAsync(browser, "/"));

        await browser.GetAsync("Admin/Logout");
        // After logout, the dashboard redirects back to the sign-in page.
        Assert.Equal("/Admin/Index", (await browser.GetAsync("/")).Headers.Location!.ToString());
    }

    [Fact]
    public async Task DashboardCountsNewBuildingsAndUsers()
    {
        var panel = await app.PanelAsync();
        async Task<(int, int)> CountsAsync()
        {
            var page = await AppFixture.PageAsync(panel, "/");
            // Reads the digits rendered right after the element's id attribute up to the next '<'.
            // If the id is missing, the group is empty and int.Parse throws.
            int Count(string id) => int.Parse(Regex.Match(page, $"id=\"{id}\">(\\d+)<").Groups[1].Value);
            return (Count("totalBuilding"), Count("totalUser"));
        }
        var (buildings, users) = await CountsAsync();

        // A new phone number adds one user and the new building adds one building, so each counter
        // must rise by exactly one; no other test in the collection runs in between.
        await app.CreateBuildingAsync(await app.SignInAsync("00989370000001"), "برج شمارش");
        Assert.Equal((buildings + 1, users + 1), await CountsAsync());
    }

    [Fact]
    public async Task AdminOpensABuildingAndAddsAUnitWithItsOwnerAndTenant()
    {
        var panel = await app.PanelAsync();
        var manager = await app.SignInAsync("00989371000000");
        var buildingId = await app.CreateBuildingAsync(manager, "برج پنل");
        // Unit 1 is made by the manager through the API, and unit 2 is made below through the
        // panel.
        await manager.PostAsJsonAsync("api/v1/Unit", new { buildingId, name = "۱", meterage = 80, floor = 1 });
        Assert.Contains("برج پنل", await AppFixture.PageAsync(panel, "home/buildings"));
        Assert.Contains($"name=\"building_id\" value=\"{buildingId}\"", await AppFixture.PageAsync(panel, $"home/buildings/{buildingId}/create/unit"));

        // Phones are posted in local 09 form, and the pages afterwards show them as 0098 numbers,
        // for example 09371000002 as 00989371000002.
        var created = await AppFixture.JsonAsync(await panel.PostAsync("home/buildings/create/unit", AppFixture.Form(("building_id", buildingId.ToString()),
            ("name", "۲"), ("meterage_unit", "90"), ("floor_unit", "2"), ("count_resident", "3"), ("status", "0"),
            ("phone_owner", "09371000001"), ("phone_resident", "09371000002"))));
        Assert.True((bool)created["status"]);
        var show = await AppFixture.PageAsync(panel, $"home/buildings/{buildingId}/show");
        // The unit created first must be listed before the one the panel added.
        Assert.True(show.IndexOf("<td>۱</td>") < show.IndexOf("<td>۲</td>"));
        Assert.Contains("00989371000002", show);
        Assert.Contains("00989371000001", await AppFixture.PageAsync(panel, "home/buildings/Unit/Owners"));

        // Signing in with the owner's number yields the user the panel created, and a UnitOwner
        // row must tie that user to a unit of this building.
        var owner = await AppFixture.UserIdAsync(await app.SignInAsync("00989371000001"));
        using var scope = app.Services.CreateScope();
        Assert.True(await app.Service<IRepository<UnitOwner>>(scope).TableNoTracking.AnyAsync(o => o.UserId == owner && o.Unit.BuildingId == buildingId));

        async Task<(bool, string)> DeleteAsync(string path)
        {
            var answer = await AppFixture.JsonAsync(await panel.PostAsync(path, null));
            return ((bool)answer["status"], (string)answer["message"]);
        }
        // Unit ids are scraped from the delete links in page order, so index 0 is unit 1 and index
        // 1 is unit 2.
        var unitIds = Regex.Matches(show, "home/buildings/unit/([^/]+)/delete").Select(m => m.Groups[1].Value).ToArray();
        Assert.True((await DeleteAsync($"home/buildings/unit/{unitIds[1]}/delete")).Item1);
        // A building with a unit left is refused with status false and a message. Once its last
        // unit is gone, the delete succeeds and the building drops out of the list.
        Assert.Equal((false, "ساختمان دارای واحد است و امکان حذف آن وجود ندارد؛ ابتدا واحدها را حذف کنید"), await DeleteAsync($"home/buildings/{buildingId}/delete"));
        Assert.True((await DeleteAsync($"home/buildings/unit/{unitIds[0]}/delete")).Item1);
        Assert.True((await DeleteAsync($"home/buildings/{buildingId}/delete")).Item1);
        Assert.DoesNotContain("برج پنل", await AppFixture.PageAsync(panel, "home/buildings"));
    }

    [Fact]
    public async Task AdminListsChargesAndExtraCostsOfBuildings()
    {
        var panel = await app.PanelAsync();
        // Sets up one 80 m² unit with one resident. The manager's client is used to read cost
        // types and to add the extra cost.
        var (manager, buildingId, units, _) = await BillingTests.BuildingWithResidentsAsync(app, "00989372000", (80, 1));
        // The first cost type's id must be offered by the panel's charge form, and the charge is
        // posted with it.
        var costType = (string)(await AppFixture.JsonAsync(await manager.GetAsync("api/v1/ChargeInfo/CostType")))[0]["id"];
        Assert.Contains($"value=\"{costType}\"", await AppFixture.PageAsync(panel, $"home/buildings/{buildingId}/create/charge"));
        var created = await AppFixture.JsonAsync(await panel.PostAsync("home/buildings/create/charge", AppFixture.Form(("buildingId", buildingId.ToString()),
            ("title", "شارژ پنل"), ("amount", "500000"), ("periodOfTime", "1"), ("chargeShareType", "equal"), ("costTypes", costType),
            ("monthlyPaymentAtUtc", "1405-01-01"), ("deadlineAtUtc", "1405-01-10"))));
        Assert.True((bool)created["status"]);
        await AppFixture.JsonAsync(await manager.PostAsJsonAsync("api/v1/ExtraCost", new { buildingId, title = "لوله‌کشی پنل", amount = 300000, units, payBy = (int)PayBy.None, deadlineAtUtc = "1405-10-01" }));

        Assert.Contains("شارژ پنل", await AppFixture.PageAsync(panel, "home/buildings/Charges"));
        Assert.Contains("لوله‌کشی پنل", await AppFixture.PageAsync(panel, "home/buildings/ExtraCharges"));
        // The charge form must also list the building under the name BuildingWithResidentsAsync
        // gave it.
        Assert.Contains("برج 00989372000", await AppFixture.PageAsync(panel, $"home/buildings/{buildingId}/create/charge"));
    }

    [Fact]
    public async Task AdminReadsUsersWithTheirWalletAndDeletesOne()
    {
        var panel = await app.PanelAsync();
        var user = await app.SignInAsync("00989373000001");
        var id = await AppFixture.UserIdAsync(user);
        // The wallet top-up answers with the gateway URL as plain text. Returning from the gateway
        // as paid credits 50000 to the wallet.
        var gatewayUrl = await (await user.PostAsJsonAsync("api/v1/Payment/IncreaseBalance", new { amount = 50000 })).Content.ReadAsStringAsync();
        await app.ReturnFromGatewayAsync(gatewayUrl, paid: true, "api/v1/Payment?increaseBalance=true");

        Assert.Contains($"/home/users/{id}/show", await AppFixture.PageAsync(panel, "home/users"));
        Assert.Contains("00989373000001", await AppFixture.PageAsync(panel, "home/users/new"));
        Assert.Matches("<dd id=\"wallet\">50000", await AppFixture.PageAsync(panel, $"home/users/{id}/show"));

        // Deleting a user reports a message and moves the user to the deleted list rather than out
        // of the panel.
        var deleted = await AppFixture.JsonAsync(await panel.DeleteAsync($"home/users/{id}"));
        Assert.Equal("کاربر با موفقیت حذف شد.", (string)deleted["message"]);
        Assert.Contains("00989373000001", await AppFixture.PageAsync(panel, "home/users/deleted"));
    }

    [Fact]
    public async Task AdminReadsAccountingListsAndDeletesPayments()
    {
        var panel = await app.PanelAsync();
        // The building has two units, so the extra cost below yields one payment per unit carrying
        // this building id.
        var (manager, buildingId, units, _) = await BillingTests.BuildingWithResidentsAsync(app, "00989374000", (80, 1), (90, 1));
        await AppFixture.JsonAsync(await manager.PostAsJsonAsync("api/v1/ExtraCost", new { buildingId, title = "آسانسور پنل", amount = 600000, units, payBy = (int)PayBy.None, deadlineAtUtc = "1405-10-01" }));

        Assert.Contains("آسانسور پنل", await AppFixture.PageAsync(panel, "home/accounting/building/extracost"));
        // The manager's number is the prefix plus 00, and the trailing '<' requires the table cell
        // to end right after it.
        Assert.Contains("0098937400000<", await AppFixture.PageAsync(panel, "home/accounting/wallet"));
        using (var scope = app.Services.CreateScope())
        {
            // This order and payment for the PayBill product carry no building id, so they show on
            // the internet bill page but are not among the building's payments counted below.
            var product = await app.Service<IRepository<Symero.Apart.Domain.Product.Product>>(scope).TableNoTracking.FirstAsync(p => p.Name == "PayBill");
            var order = await app.Service<IRepository<Order>>(scope).AddAsync(new Order { UserId = await AppFixture.UserIdAsync(manager), ProductId = product.Id, Price = 12500 });
            await app.Service<IRepository<UserPayment>>(scope).AddAsync(new UserPayment { UserId = order.UserId, OrderId = order.Id, Amount = 12500 });
        }
        Assert.Contains("<td>PayBill</td>", await AppFixture.PageAsync(panel, "home/accounting/building/bill_charge_internet"));
        Guid[] payments;
        using (var scope = app.Services.CreateScope())
            payments = await app.Service<IRepository<UserPayment>>(scope).TableNoTracking.Where(p => p.BuildingId == buildingId).Select(p => p.Id).ToArrayAsync();
        Assert.Equal(2, payments.Length);

        // One payment is deleted on its own, then the rest are deleted by building. The final
        // check ignores query filters, so it proves the rows are gone, not just flagged.
        Assert.True((bool)(await AppFixture.JsonAsync(await panel.DeleteAsync($"home/payment/singledelete/{payments[0]}")))["success"]);
        Assert.True((bool)(await AppFixture.JsonAsync(await panel.DeleteAsync($"home/payment/delete/{buildingId}")))["success"]);
        using (var scope = app.Services.CreateScope())
            Assert.False(await app.Service<IRepository<UserPayment>>(scope).TableNoTracking.IgnoreQueryFilters().AnyAsync(p => p.BuildingId == buildingId));
    }

    [Fact]
    public async Task AdminPaysAWithdrawRequestAndApprovesABankCard()
    {
        var panel = await app.PanelAsync();
        var userId = await AppFixture.UserIdAsync(await app.SignInAsync("00989375000001"));
        WithdrawRequest request;
        WithdrawRequestInformation card;
        using (var scope = app.Services.CreateScope())
        {
            // Both rows are inserted directly for the user, so the panel sees them without any app
            // flow creating them.
            request = await app.Service<IRepository<WithdrawRequest>>(scope).AddAsync(new WithdrawRequest { UserId = userId, Price = 45678 });
            card = await app.Service<IRepository<WithdrawRequestInformation>>(scope).AddAsync(new WithdrawRequestInformation { UserId = userId, CardNumber = "6037991234567893" });
        }

        Assert.Contains("45678", await AppFixture.PageAsync(panel, "home/withdraw"));
        Assert.Contains($"value=\"{request.Id}\"", await AppFixture.PageAsync(panel, $"home/withdraw/{request.Id}/show"));
        // Marking the request as paid is a form post carrying its Id and IsPaid.
        Assert.True((bool)(await AppFixture.JsonAsync(await panel.PostAsync("home/withdraw", AppFixture.Form(("Id", request.Id.ToString()), ("IsPaid", "true")))))["success"]);

        Assert.Contains("6037991234567893", await AppFixture.PageAsync(panel, "home/withdraw/information"));
        Assert.Contains("name=\"CurrentStep\"", await AppFixture.PageAsync(panel, $"home/withdraw/information/{card.Id}/edit"));
        // Setting CurrentStep to 1 approves the card. Besides storing the step, this writes a
        // notification to the card's user, which is checked below by its title.
        var approved = await panel.PostAsync($"home/withdraw/information/{card.Id}", AppFixture.Form(("Id", card.Id.ToString()), ("CurrentStep", "1")));
        Assert.True((bool)(await AppFixture.JsonAsync(approved))["success"]);

        using (var scope = app.Services.CreateScope())
        {
            Assert.True((await app.Service<IRepository<WithdrawRequest>>(scope).TableNoTracking.FirstAsync(r => r.Id == request.Id)).IsPaid);
            Assert.Equal(1, (await app.Service<IRepository<WithdrawRequestInformation>>(scope).TableNoTracking.FirstAsync(c => c.Id == card.Id)).CurrentStep);
            Assert.True(await app.Service<IRepository<Notification>>(scope).TableNoTracking.AnyAsync(n => n.UserId == userId && n.Title == "تایید کارت بانکی"));
        }
    }

    [Fact]
    public async Task AdminCreatesEditsAndDeletesASupportTeamMember()
    {
        var panel = await app.PanelAsync();
        Assert.Contains("name=\"Claims\"", await AppFixture.PageAsync(panel, "home/supportteam/create"));
        var member = AppFixture.Form(("FirstName", "مریم"), ("LastName", "احمدی"), ("PhoneNumber", "09121112233"), ("UserName", "maryam"),
            ("Password", "secret1"), ("Status", "1"), ("Claims", "buildings"));
        // Posting the same form a second time must fail, so a member cannot be created twice with
        // the same details.
        Assert.True((bool)(await AppFixture.JsonAsync(await panel.PostAsync("home/supportteam/create", member)))["success"]);
        Assert.False((bool)(await AppFixture.JsonAsync(await panel.PostAsync("home/supportteam/create", member)))["success"]);
        Assert.Contains("maryam", await AppFixture.PageAsync(panel, "home/supportteam/members"));

        Guid id;
        using (var scope = app.Services.CreateScope())
            id = (await app.Service<IRepository<Admin>>(scope).TableNoTracking.FirstAsync(a => a.UserName == "maryam")).Id;
        Assert.Contains("value=\"احمدی\"", await AppFixture.PageAsync(panel, $"home/supportteam/member/{id}"));
        // The update is posted as JSON rather than as a form, and its Password is empty.
        var updated = await panel.PostAsJsonAsync($"home/supportteam/update/{id}", new
        {
            Id = id, FirstName = "مریم", LastName = "کریمی", PhoneNumber = "09121112233", UserName = "maryam", Password = "", Status = "2", Claims = "all"
        });
        Assert.True((bool)(await AppFixture.JsonAsync(updated))["success"]);
        Assert.True((bool)(await AppFixture.JsonAsync(await panel.DeleteAsync($"home/supportteam/delete/{id}")))["success"]);

        using (var scope = app.Services.CreateScope())
        {
            var stored = await app.Service<IRepository<Admin>>(scope).TableNoTracking.IgnoreQueryFilters().FirstAsync(a => a.Id == id);
            // The stored hash still verifies against the original secret1, so an empty password on
            // update leaves it untouched. The member is soft-deleted and is visible only with
            // query filters ignored.
            Assert.Equal(("کریمی", (short)2, PasswordVerificationResult.Success, true),
                (stored.LastName, stored.Status, new PasswordHasher<Admin>().VerifyHashedPassword(stored, stored.Password, "secret1"), stored.IsDeleted));
        }
    }
}

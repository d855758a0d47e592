/*
 * Drives the billing API end to end through AppFixture clients for a manager, unit owners, a
 * resident and a stranger, then checks results over HTTP and also straight through repositories in
 * a fresh DI scope. The first test follows one extra cost from creation through per-unit bills,
 * SMS, notifications and an attachment, then through gateway payment, to deletion. The second
 * seeds UserPayment rows directly and checks which of them each own, unit, manager and accountant
 * listing counts. Each test builds its own building under its own mobile numbers, so their data
 * stays apart inside the shared fixture.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.RegularExpressions;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Symero.Apart.Data.Repositories;
using Symero.Apart.Domain.Charge;
using Symero.Apart.Domain.Notification;
using Symero.Apart.Domain.Payments;
using Xunit;

namespace SymeroApart.Tests;

/// <summary>
/// Belongs to the "App" xUnit collection, so one AppFixture instance is shared with the other
/// classes in that collection, and their tests do not run in parallel with these.
/// </summary>
[Collection("App")]
public class PaymentRecordTests(AppFixture app)
{
    /// <summary>
    /// The cost is billed with PayBy.Owner, so owners are set on both units first. Its 900000
    /// amount split over the two units gives each owner a 450000 bill, which is what the second
    /// owner's unpaid list must show.
    /// </summary>
    [Fact]
    public async Task ExtraCostIsSplitBilledTextedAndDeletableOncePaid()
    {
        var (manager, buildingId, units, _) = await BillingTests.BuildingWithResidentsAsync(app, "00989180000", (80, 1), (90, 2));
        string[] owners = ["00989181000001", "00989181000002"];
        // Zip pairs the owners with the units in order, so the first mobile owns the first unit
        // and the second mobile owns the second.
        foreach (var (owner, unit) in owners.Zip(units))
            await manager.PutAsync($"api/v1/Unit/SetUnitOwner/{unit}/{owner}", null);
        var cost = new { buildingId, title = "نقاشی", amount = 900000, units, payBy = (int)PayBy.Owner, deadlineAtUtc = "1405-10-01" };

        // The newInsertedId is the ExtraCost id used below by the upload, get and delete calls.
        var id = (Guid)(await AppFixture.JsonAsync(await manager.PostAsJsonAsync("api/v1/ExtraCost", cost)))["newInsertedId"];
        var sms = AppFixture.LastSms(owners[1]);
        Assert.Contains("نقاشی", sms);
        // The SMS carries a link ending in /sl/p/ and a number. That number must equal the
        // displayId of the owner's bill, which ties the text to the bill.
        var displayId = long.Parse(Regex.Match(sms, @"/sl/p/(\d+)").Groups[1].Value);
        var owner1 = await app.SignInAsync(owners[1]);
        var bill = Assert.Single(await AppFixture.JsonAsync(await owner1.GetAsync("api/v1/UserPayment/Own/Unpaid")));
        Assert.Equal((displayId, 450000m), ((long)bill["displayId"], (decimal)bill["amount"]));
        // Counts notifications for this building whose description holds the cost title, through
        // its own scope with no tracking: one per unit, so two.
        using (var scope = app.Services.CreateScope())
            Assert.Equal(2, await app.Service<IRepository<Notification>>(scope).TableNoTracking.CountAsync(n => n.BuildingId == buildingId && n.Description.Contains("نقاشی")));

        using var form = new MultipartFormDataContent { { new ByteArrayContent(ProfileTests.Png(100, 100)), "file", "f.png" } };
        Assert.Equal(HttpStatusCode.OK, (await manager.PostAsync($"api/v1/ExtraCost/{id}/Upload", form)).StatusCode);
        var extraCost = (await AppFixture.JsonAsync(await manager.GetAsync($"api/v1/ExtraCost/{id}")))["extraCost"]!;
        // The deadline string posted with the cost comes back as this DateTime, so the API
        // converts the posted date instead of storing it as given.
        Assert.Equal(new DateTime(2026, 12, 22), (DateTime)extraCost["deadlineAtUtc"]);
        Assert.EndsWith(".png", (string)extraCost["attachment"]);
        // The manager's list of registered costs holds just this cost, and that cost carries both
        // units.
        Assert.Equal(2, Assert.Single(await AppFixture.JsonAsync(await manager.GetAsync("api/v1/ExtraCost/GetExtraCostRegisteredByUser")))["units"]!.Count());

        // Deletion is refused while bills are unpaid; the same call succeeds after the loop below.
        Assert.Equal(HttpStatusCode.BadRequest, (await manager.DeleteAsync($"api/v1/ExtraCost/{id}")).StatusCode);
        foreach (var (mobile, unit) in owners.Zip(units))
        {
            var client = await app.SignInAsync(mobile);
            // Each owner has exactly one unpaid bill, the one for this cost. Posting it to
            // UserPayment/Pay with an arbitrary tracking number is refused.
            var payment = new { paymentId = (Guid)Assert.Single(await AppFixture.JsonAsync(await client.GetAsync("api/v1/UserPayment/Own/Unpaid")))["id"], extraCostId = id, unitId = unit, trackingNumber = 12345L };
            Assert.Equal(HttpStatusCode.BadRequest, (await client.PostAsJsonAsync("api/v1/UserPayment/Pay", payment)).StatusCode);
            // The real payment: the body returned by Payment/Pay goes to ReturnFromGatewayAsync
            // with paid: true.
            await app.ReturnFromGatewayAsync(await (await client.PostAsJsonAsync("api/v1/Payment/Pay", new { payment.paymentId })).Content.ReadAsStringAsync(), paid: true);
            // The tracking number from that real payment, sent again with the other unit's id, is
            // refused, so a settled tracking number cannot mark another unit's bill paid.
            var otherUnit = payment with { unitId = units.Single(u => u != unit), trackingNumber = await app.LastTrackingNumberAsync() };
            Assert.Equal(HttpStatusCode.BadRequest, (await client.PostAsJsonAsync("api/v1/UserPayment/Pay", otherUnit)).StatusCode);
        }
        Assert.Equal(HttpStatusCode.OK, (await manager.DeleteAsync($"api/v1/ExtraCost/{id}")).StatusCode);
    }

    /// <summary>
    /// Seeds three payments for one resident: 1000 unpaid, 4000 unpaid but soft-deleted, 2000 paid.
    /// Every listing must leave out the deleted row, so All gives 2 rows, Unpaid gives the 1000
    /// row, Paid gives the 2000 row and the unit's sumAmountDebts is 1000.
    /// </summary>
    [Fact]
    public async Task UserSeesOwnPaymentsAndManagerTheDebts()
    {
        var (manager, buildingId, units, residents) = await BillingTests.BuildingWithResidentsAsync(app, "00989180001", (80, 1));
        var resident = await app.SignInAsync(residents[0]);
        var residentId = await AppFixture.UserIdAsync(resident);
        UserPayment unpaid, paid;
        // The rows are added in a scope that is disposed before any request is sent.
        using (var scope = app.Services.CreateScope())
        {
            var payments = app.Service<IRepository<UserPayment>>(scope);
            unpaid = await payments.AddAsync(new UserPayment { UserId = residentId, BuildingId = buildingId, UnitId = units[0], Amount = 1000 });
            await payments.AddAsync(new UserPayment { UserId = residentId, BuildingId = buildingId, UnitId = units[0], Amount = 4000, IsDeleted = true });
            paid = await payments.AddAsync(new UserPayment { UserId = residentId, BuildingId = buildingId, UnitId = units[0], Amount = 2000, IsPaid = true });
        }

        Assert.Equal(2, (await AppFixture.JsonAsync(await resident.GetAsync("api/v1/UserPayment/Own/All"))).Count());
        Assert.Equal(unpaid.Id, (Guid)Assert.Single(await AppFixture.JsonAsync(await resident.GetAsync("api/v1/UserPayment/Own/Unpaid")))["id"]);
        Assert.Equal(paid.Id, (Guid)Assert.Single(await AppFixture.JsonAsync(await resident.GetAsync("api/v1/UserPayment/Own/Paid")))["id"]);
        Assert.Equal(2000m, (decimal)(await AppFixture.JsonAsync(await resident.GetAsync($"api/v1/UserPayment/Own/{paid.Id}")))["amount"]);
        Assert.Equal(1000m, (decimal)(await AppFixture.JsonAsync(await manager.GetAsync($"api/v1/UserPayment/Unit/{units[0]}")))["sumAmountDebts"]);
        Assert.Equal(1000m, (decimal)(await AppFixture.JsonAsync(await resident.GetAsync($"api/v1/UserPayment/Unit/{units[0]}")))["sumAmountDebts"]);
        var stranger = await app.SignInAsync("00993550000001");
        // A user with no link to the building is refused the unit's debts, while both the manager
        // and the resident get them.
        Assert.Equal(HttpStatusCode.BadRequest, (await stranger.GetAsync($"api/v1/UserPayment/Unit/{units[0]}")).StatusCode);
        Assert.Equal(1, (int)(await AppFixture.JsonAsync(await manager.GetAsync("api/v1/UserPayment/Manager/UnitsWithTotalDebts")))["unitsCount"]);

        // The accountant views make the same split: debts are the unpaid row and deposits are the
        // paid row, both per user and for the whole building.
        Assert.Equal(unpaid.Id, (Guid)Assert.Single(await AppFixture.JsonAsync(await resident.GetAsync("api/v1/ManagerAccountant/User/Debts")))["id"]);
        Assert.Equal(paid.Id, (Guid)Assert.Single(await AppFixture.JsonAsync(await resident.GetAsync("api/v1/ManagerAccountant/User/Deposits")))["id"]);
        Assert.Equal(unpaid.Id, (Guid)Assert.Single(await AppFixture.JsonAsync(await manager.GetAsync("api/v1/ManagerAccountant/Building/Debts")))["id"]);
        Assert.Equal(paid.Id, (Guid)Assert.Single(await AppFixture.JsonAsync(await manager.GetAsync("api/v1/ManagerAccountant/Building/Deposits")))["id"]);
        // The paid 2000 row does not count as a transaction. Only after a paid WalletTransfer row
        // with no unit exists do the user and building transaction lists each hold one entry.
        Assert.Empty(await AppFixture.JsonAsync(await resident.GetAsync("api/v1/ManagerAccountant/User/Transactions")));

        using (var scope = app.Services.CreateScope())
            await app.Service<IRepository<UserPayment>>(scope).AddAsync(new UserPayment
            {
                UserId = residentId, BuildingId = buildingId, Amount = 3000, IsPaid = true, UserPaymentSource = UserPaymentSource.WalletTransfer
            });
        Assert.Single(await AppFixture.JsonAsync(await resident.GetAsync("api/v1/ManagerAccountant/User/Transactions")));
        Assert.Single(await AppFixture.JsonAsync(await manager.GetAsync("api/v1/ManagerAccountant/Building/Transactions")));

        // Adds two unpaid rows of 100 and 200 on the same unit, both linked to a new
        // BuildingChargeInfo.
        using (var scope = app.Services.CreateScope())
        {
            var charge = await app.Service<IRepository<BuildingChargeInfo>>(scope).AddAsync(new BuildingChargeInfo { BuildingId = buildingId, Title = "شارژ", ChargeShareType = "equal" });
            var managerId = await AppFixture.UserIdAsync(manager);
            foreach (var amount in new[] { 100m, 200m })
                await app.Service<IRepository<UserPayment>>(scope).AddAsync(new UserPayment { UserId = managerId, BuildingId = buildingId, UnitId = units[0], BuildingChargeInfoId = charge.Id, Amount = amount });
        }
        var debts = await AppFixture.JsonAsync(await manager.GetAsync("api/v1/UserPayment/Manager/UnitsWithTotalDebts"));
        // totalDebts is 100 + 200 = 300. The resident's unpaid 1000 row has no charge link and is
        // not counted, and unitWithDebtsCount is 1 because both rows sit on the same unit.
        Assert.Equal((300m, 1), ((decimal)debts["totalDebts"], (int)debts["unitWithDebtsCount"]));
    }
}

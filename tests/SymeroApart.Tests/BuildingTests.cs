/*
 * Exercises the building endpoints end to end through clients signed in by the shared AppFixture.
 * It covers creating, editing and reading a building, the province, city and meterage checks, the
 * manager summary totals and the rules for deleting a building. Where the API offers no direct way
 * to set up state, a test opens a DI scope, writes rows through IRepository and then checks how
 * the endpoints react. Each test signs in with its own mobile number, so buildings and debts left
 * by other tests in the shared app do not change its counts.
 */
using System.Net;
using System.Net.Http.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Symero.Apart.Data.Repositories;
using Symero.Apart.Domain.Building;
using Symero.Apart.Domain.Notification;
using Symero.Apart.Domain.Payments;
using Xunit;

namespace SymeroApart.Tests;

/// <summary>
/// All classes in the "App" xUnit collection share one AppFixture instance and run one after
/// another, so they also share one database.
/// </summary>
[Collection("App")]
public class BuildingTests(AppFixture app)
{
    [Fact]
    public async Task ManagerCreatesEditsAndReadsBuildings()
    {
        var manager = await app.SignInAsync("00989130000001");
        var id = await app.CreateBuildingAsync(manager, "برج یک");
        // Creating a building must also write a Notification tied to it. The scope resolves the
        // repository and is disposed right after the check.
        using (var scope = app.Services.CreateScope())
            Assert.True(await app.Service<IRepository<Notification>>(scope).TableNoTracking.AnyAsync(n => n.BuildingId == id));

        var city = await app.CityAsync("فارس");
        // The update moves the building to the city that CityAsync returned for that province, so
        // provinceId and cityId stay consistent with each other.
        var update = await manager.PutAsJsonAsync($"api/v1/Building/{id}", new
        {
            name = "برج یک شیراز", address = "شیراز", meterage = 700, provinceId = city.ProvinceId, cityId = city.Id,
            geoLocation = new { lat = 29.6, lng = 52.5 }
        });
        Assert.Equal(HttpStatusCode.OK, update.StatusCode);

        var building = await AppFixture.JsonAsync(await manager.GetAsync($"api/v1/Building/{id}"));
        Assert.Equal("برج یک شیراز", (string)building["name"]);
        // geoLocation comes back as a nested object, which is why a second indexer is needed.
        Assert.Equal(29.6, (double)building["geoLocation"]!["lat"]);
        var other = await app.SignInAsync("00989130000002");
        // A user who does not manage the building gets 204 No Content rather than the building or
        // an error code.
        Assert.Equal(HttpStatusCode.NoContent, (await other.GetAsync($"api/v1/Building/{id}")).StatusCode);
    }

    [Fact]
    public async Task BuildingCreationChecksProvinceCityAndMeterage()
    {
        var manager = await app.SignInAsync("00989130000003");
        var tehran = await app.CityAsync("تهران");
        var shiraz = await app.CityAsync("فارس");
        // Local factory for a create request. Only province, city and meterage vary between the
        // three cases below.
        object Building(Guid province, Guid city, int meterage) => new { name = "x", address = "x", meterage, provinceId = province, cityId = city, geoLocation = new { lat = 35.7, lng = 51.4 } };

        // An unknown province id is refused.
        Assert.Equal(HttpStatusCode.BadRequest, (await manager.PostAsJsonAsync("api/v1/Building", Building(Guid.NewGuid(), tehran.Id, 100))).StatusCode);
        // A province and a city that both exist but do not belong together (Tehran's province with
        // the city found for فارس) are refused.
        Assert.Equal(HttpStatusCode.BadRequest, (await manager.PostAsJsonAsync("api/v1/Building", Building(tehran.ProvinceId, shiraz.Id, 100))).StatusCode);
        // Zero meterage is refused.
        Assert.Equal(HttpStatusCode.BadRequest, (await manager.PostAsJsonAsync("api/v1/Building", Building(tehran.ProvinceId, tehran.Id, 0))).StatusCode);
        // None of the three refused requests may leave a building behind for this manager.
        Assert.Empty(await AppFixture.JsonAsync(await manager.GetAsync("api/v1/Building")));
    }

    [Fact]
    public async Task ManagerSummariesAddUpDebts()
    {
        var manager = await app.SignInAsync("00989130000004");
        var id = await app.CreateBuildingAsync(manager, "برج دو");
        // Adds exactly one unit, so unitsCount must be 1.
        await manager.PostAsJsonAsync("api/v1/Unit", new { buildingId = id, name = "۱", meterage = 80, floor = 1 });
        // An unpaid UserPayment of 300000 is inserted directly. totalDebts must equal it, because
        // it is the only debt on the building.
        using (var scope = app.Services.CreateScope())
            await app.Service<IRepository<UserPayment>>(scope).AddAsync(new UserPayment { UserId = await AppFixture.UserIdAsync(manager), BuildingId = id, Amount = 300000 });

        var all = await AppFixture.JsonAsync(await manager.GetAsync("api/v1/Building/Manager"));
        Assert.Equal(1, (int)all["buildingCount"]);
        Assert.Equal(1, (int)all["unitsCount"]);
        Assert.Equal(300000m, (decimal)all["totalDebts"]);
        var one = await AppFixture.JsonAsync(await manager.GetAsync($"api/v1/Building/Manager/{id}"));
        Assert.Equal("برج دو", (string)one["name"]);

        // The second user becomes a co-manager only through a BuildingManager row inserted
        // directly, with no API call.
        var second = await app.SignInAsync("00993540000005");
        using (var scope = app.Services.CreateScope())
            await app.Service<IRepository<BuildingManager>>(scope).AddAsync(new BuildingManager { UserId = await AppFixture.UserIdAsync(second), BuildingId = id, CreatedAtUtc = DateTime.Now });
        // The original manager and the added manager must each see exactly this building in the
        // detail listing.
        foreach (var client in new[] { manager, second })
            Assert.Equal(id, (Guid)Assert.Single(await AppFixture.JsonAsync(await client.GetAsync("api/v1/Setting/detailBuilding")))["buildingId"]);
    }

    [Fact]
    public async Task AUnitWithTwoDebtsCountsAsOneUnitWithDebts()
    {
        var manager = await app.SignInAsync("00993540000006");
        var buildingId = await app.CreateBuildingAsync(manager, "برج بدهکار");
        // The new unit's id is read from createdUnitId, so the resident and both costs can target
        // that unit.
        var unitId = (Guid)(await AppFixture.JsonAsync(await manager.PostAsJsonAsync("api/v1/Unit", new { buildingId, name = "۱", meterage = 80, floor = 1 })))["createdUnitId"];
        await manager.PutAsJsonAsync($"api/v1/Unit/SetUnitResident/{unitId}/", new { mobile = "00993540000007", totalResidentsInUnit = 1 });
        // Two extra costs land on the same single unit. The summary must count that unit once, not
        // once per debt.
        foreach (var title in new[] { "آسانسور", "نما" })
            await AppFixture.JsonAsync(await manager.PostAsJsonAsync("api/v1/ExtraCost", new { buildingId, title, amount = 100000, units = new[] { unitId }, deadlineAtUtc = "1405-10-01" }));

        Assert.Equal(1, (int)(await AppFixture.JsonAsync(await manager.GetAsync("api/v1/Building/Manager")))["unitsWithDebtsCount"]);
    }

    [Fact]
    public async Task BuildingDeleteIsRefusedWhileItHasUnpaidPaymentsOrUnits()
    {
        var manager = await app.SignInAsync("00989130000005");
        var id = await app.CreateBuildingAsync(manager, "برج سه");
        var unit = await AppFixture.JsonAsync(await manager.PostAsJsonAsync("api/v1/Unit", new { buildingId = id, name = "۱", meterage = 80, floor = 1 }));
        Guid paymentId;
        // An unpaid payment of 1000 is added directly, and its id is kept so the payment can be
        // marked paid later.
        using (var scope = app.Services.CreateScope())
            paymentId = (await app.Service<IRepository<UserPayment>>(scope).AddAsync(new UserPayment { UserId = await AppFixture.UserIdAsync(manager), BuildingId = id, Amount = 1000 })).Id;

        // First refusal: the building still has both an unpaid payment and a unit.
        Assert.Equal(HttpStatusCode.BadRequest, (await manager.DeleteAsync($"api/v1/Building/Manager/{id}")).StatusCode);
        using (var scope = app.Services.CreateScope())
        {
            var payments = app.Service<IRepository<UserPayment>>(scope);
            // The payment is loaded through Table rather than TableNoTracking because it is
            // changed and then written back with UpdateAsync.
            var payment = await payments.Table.FirstAsync(p => p.Id == paymentId);
            payment.IsPaid = true;
            await payments.UpdateAsync(payment);
        }
        // The delete is still refused after the payment is paid, because the unit remains.
        Assert.Equal(HttpStatusCode.BadRequest, (await manager.DeleteAsync($"api/v1/Building/Manager/{id}")).StatusCode);

        // Deleting the unit removes the last blocker, so the building delete then succeeds and the
        // building drops out of the list.
        Assert.Equal(HttpStatusCode.OK, (await manager.DeleteAsync($"api/v1/Unit/Manager/{unit["createdUnitId"]}")).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await manager.DeleteAsync($"api/v1/Building/Manager/{id}")).StatusCode);
        Assert.Empty(await AppFixture.JsonAsync(await manager.GetAsync("api/v1/Building")));
    }
}

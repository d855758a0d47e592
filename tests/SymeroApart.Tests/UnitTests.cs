/*
 * Tests of units in a building. A signed-in manager creates a building through the fixture, then
 * adds units and drives the owner, resident, contract and cost endpoints. Package credit and extra
 * managers are set up by writing Packages, PackageManager, BuildingManager and CostType rows
 * directly through repositories in a fresh scope. Stored rows are read back to confirm what the
 * API changed. Owners and residents receive an SMS naming the building and then sign in with their
 * own numbers, to check they see only their unit.
 */
using System.Net;
using System.Net.Http.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using Symero.Apart.Data.Repositories;
using Symero.Apart.Domain.Building;
using Symero.Apart.Domain.Enums;
using Symero.Apart.Domain.Package;
using Xunit;

namespace SymeroApart.Tests;

[Collection("App")]
public class UnitTests(AppFixture app)
{
    /// <summary>The new unit's id, or null when the answer is a refusal message.</summary>
    private static async Task<Guid?> CreateUnitAsync(HttpClient manager, Guid buildingId, string name)
    {
        // A refusal comes back as a body that does not start with '{', and then null is returned.
        // Any body that does start with '{' is parsed for createdUnitId. The status code itself is
        // never checked here.
        var body = await (await manager.PostAsJsonAsync("api/v1/Unit", new { buildingId, name, meterage = 80, floor = 2 })).Content.ReadAsStringAsync();
        return body.StartsWith('{') ? (Guid)JObject.Parse(body)["createdUnitId"] : null;
    }

    [Fact]
    public async Task ManagerCreatesEditsListsAndDeletesUnits()
    {
        var manager = await app.SignInAsync("00989140000001");
        var buildingId = await app.CreateBuildingAsync(manager, "برج واحدها");
        // Value throws when creation was refused, so the test stops at once instead of going on
        // without a unit.
        var unitId = (await CreateUnitAsync(manager, buildingId, "۱")).Value;

        var update = await manager.PutAsJsonAsync($"api/v1/Unit/{unitId}", new { name = "۱ الف", meterage = 95, floor = 3, hasParking = true });
        Assert.Equal(unitId, (Guid)(await AppFixture.JsonAsync(update))["updatedUnitId"]);
        var unit = await AppFixture.JsonAsync(await manager.GetAsync($"api/v1/Unit/{unitId}"));
        // One tuple compare checks the updated name, meterage and parking together. The floor is
        // not read back.
        Assert.Equal(("۱ الف", 95, true), ((string)unit["name"], (int)unit["meterage"], (bool)unit["hasParking"]));
        // This manager has one building with one unit, so the list holds exactly that unit.
        Assert.Single(await AppFixture.JsonAsync(await manager.GetAsync("api/v1/Unit")));

        // The unit is deleted through the Manager route, and the empty list afterwards shows it is
        // no longer listed.
        Assert.Equal(HttpStatusCode.OK, (await manager.DeleteAsync($"api/v1/Unit/Manager/{unitId}")).StatusCode);
        Assert.Empty(await AppFixture.JsonAsync(await manager.GetAsync("api/v1/Unit")));
    }

    [Fact]
    public async Task TenUnitsAreFreeThenAnActivePackagesCreditIsUsed()
    {
        var manager = await app.SignInAsync("00989140000002");
        var buildingId = await app.CreateBuildingAsync(manager, "برج بسته");
        // Ten units are created with no package. The eleventh gets a refusal body, so
        // CreateUnitAsync returns null.
        for (var i = 0; i < 10; i++)
            Assert.NotNull(await CreateUnitAsync(manager, buildingId, $"{i}"));
        Assert.Null(await CreateUnitAsync(manager, buildingId, "10"));
        // The same refusal is seen through the status code when the eleventh unit is posted
        // without meterage or floor.
        Assert.Equal(HttpStatusCode.BadRequest, (await manager.PostAsJsonAsync("api/v1/Unit", new { buildingId, name = "10" })).StatusCode);

        Guid packageManagerId;
        using (var scope = app.Services.CreateScope())
        {
            // A package bought for this building is inserted directly. It is active, expires in 30
            // days and has UnitCount 1, meaning credit for one more unit.
            var package = await app.Service<IRepository<Packages>>(scope).AddAsync(new Packages { Name = "پایه", Price = 100000, PeriodOfTime = 12 });
            packageManagerId = (await app.Service<IRepository<PackageManager>>(scope).AddAsync(new PackageManager
            {
                UserId = await AppFixture.UserIdAsync(manager), BuildingId = buildingId, PackageId = package.Id, UnitCount = 1,
                IsPackageActive = (int)PackageActive.Actived, ExpiredOfTimeAtUtc = DateTime.Now.AddDays(30)
            })).Id;
        }

        // With that one credit the eleventh unit now succeeds and the twelfth is refused again.
        Assert.NotNull(await CreateUnitAsync(manager, buildingId, "10"));
        Assert.Null(await CreateUnitAsync(manager, buildingId, "11"));
        using (var scope = app.Services.CreateScope())
        {
            var used = await app.Service<IRepository<PackageManager>>(scope).TableNoTracking.FirstAsync(p => p.Id == packageManagerId);
            // After the credit is spent, the stored row has UnitCount 0 and is DeActived. So using
            // the last unit of credit also turns the package off.
            Assert.Equal((0, (int)PackageActive.DeActived), (used.UnitCount, used.IsPackageActive));
        }
    }

    [Fact]
    public async Task OwnerAndResidentAreTextedAndSeeOnlyTheirUnit()
    {
        var manager = await app.SignInAsync("00989140000003");
        var buildingId = await app.CreateBuildingAsync(manager, "برج ساکنان");
        var unitId = (await CreateUnitAsync(manager, buildingId, "۱")).Value;
        await CreateUnitAsync(manager, buildingId, "۲");

        // The owner's mobile goes in the route. The SMS they receive must name the building.
        Assert.Equal(HttpStatusCode.OK, (await manager.PutAsync($"api/v1/Unit/SetUnitOwner/{unitId}/00989140000004", null)).StatusCode);
        Assert.Contains("برج ساکنان", AppFixture.LastSms("00989140000004"));
        // The resident's mobile and head count go in the JSON body, and the resident is also
        // texted the building's name.
        var resident = await manager.PutAsJsonAsync($"api/v1/Unit/SetUnitResident/{unitId}/", new { mobile = "00989140000005", totalResidentsInUnit = 3 });
        Assert.Equal(HttpStatusCode.OK, resident.StatusCode);
        Assert.Contains("برج ساکنان", AppFixture.LastSms("00989140000005"));
        // Mobiles containing a space are refused for both the owner and the resident.
        Assert.Equal(HttpStatusCode.BadRequest, (await manager.PutAsync($"api/v1/Unit/SetUnitOwner/{unitId}/0099354 0000002", null)).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await manager.PutAsJsonAsync($"api/v1/Unit/SetUnitResident/{unitId}/", new { mobile = "0099354 0000003", totalResidentsInUnit = 3 })).StatusCode);

        // Owner and resident each sign in. Both the owned-or-resided list and the list that adds
        // managed units hold only unit 1, and unit 2 never appears.
        foreach (var mobile in new[] { "00989140000004", "00989140000005" })
        {
            var user = await app.SignInAsync(mobile);
            var owned = await AppFixture.JsonAsync(await user.GetAsync("api/v1/Unit/UnitOwnedOrResidentedByUser"));
            Assert.Equal(unitId, (Guid)Assert.Single(owned)["id"]);
            var all = await AppFixture.JsonAsync(await user.GetAsync("api/v1/Unit/UnitOwnedOrResidentedOrManagerByUser"));
            Assert.Equal(unitId, (Guid)Assert.Single(all)["id"]);
        }
        // The manager sees both units through the managed side of the same list.
        Assert.Equal(2, (await AppFixture.JsonAsync(await manager.GetAsync("api/v1/Unit/UnitOwnedOrResidentedOrManagerByUser"))).Count());
        // A resident count of 0 is refused even for a mobile that was accepted before.
        Assert.Equal(HttpStatusCode.BadRequest, (await manager.PutAsJsonAsync($"api/v1/Unit/SetUnitResident/{unitId}/", new { mobile = "00989140000005", totalResidentsInUnit = 0 })).StatusCode);
    }

    [Fact]
    public async Task ManagerSetsAndReadsTheUnitContract()
    {
        var manager = await app.SignInAsync("00989140000006");
        var buildingId = await app.CreateBuildingAsync(manager, "برج قرارداد");
        var unitId = (await CreateUnitAsync(manager, buildingId, "۱")).Value;
        // A second user becomes a manager of the building by a BuildingManager row inserted
        // directly, without any API call.
        var second = await app.SignInAsync("00993540000004");
        using (var scope = app.Services.CreateScope())
            await app.Service<IRepository<BuildingManager>>(scope).AddAsync(new BuildingManager { UserId = await AppFixture.UserIdAsync(second), BuildingId = buildingId, CreatedAtUtc = DateTime.Now });

        // Dates are sent as ISO date strings and amounts in toman. The rent and contractPaymentAt
        // 5 are read back unchanged.
        var set = await manager.PutAsJsonAsync($"api/v1/Unit/SetUnitContract/{unitId}", new
        {
            contractStartDateAtUtc = "2026-01-01", contractFinishDateAtUtc = "2027-01-01", contractPaymentAt = 5,
            rentPaymentInToman = 12000000, stayPaymentInToman = 300000000
        });
        Assert.Equal(HttpStatusCode.OK, set.StatusCode);

        var contract = await AppFixture.JsonAsync(await manager.GetAsync($"api/v1/Unit/GetUnitContract/{unitId}"));
        Assert.Equal((12000000m, 5), ((decimal)contract["rentPaymentInToman"], (int)contract["contractPaymentAt"]));
        // The second manager sends only contractPaymentAt. The request is accepted and 6 is read
        // back.
        Assert.Equal(HttpStatusCode.OK, (await second.PutAsJsonAsync($"api/v1/Unit/SetUnitContract/{unitId}", new { contractPaymentAt = 6 })).StatusCode);
        Assert.Equal(6, (int)(await AppFixture.JsonAsync(await second.GetAsync($"api/v1/Unit/GetUnitContract/{unitId}")))["contractPaymentAt"]);
    }

    [Fact]
    public async Task ResidentRecordsACostThatBecomesADebt()
    {
        var manager = await app.SignInAsync("00989140000007");
        var buildingId = await app.CreateBuildingAsync(manager, "برج هزینه");
        var unitId = (await CreateUnitAsync(manager, buildingId, "۱")).Value;
        await manager.PutAsJsonAsync($"api/v1/Unit/SetUnitResident/{unitId}/", new { mobile = "00989140000008", totalResidentsInUnit = 2 });
        var resident = await app.SignInAsync("00989140000008");
        Guid costTypeId;
        using (var scope = app.Services.CreateScope())
            costTypeId = (await app.Service<IRepository<CostType>>(scope).AddAsync(new CostType { Title = "تعمیرات", masterKey = "repair" })).Id;
        var cost = new { price = 150000, costTypeId, description = "لوله", deadlineAtUtc = "2027-01-10", paymentAtUtc = "2027-01-01" };

        // The manager is refused. The cost is recorded only when the unit's resident posts it.
        Assert.Equal(HttpStatusCode.BadRequest, (await manager.PostAsJsonAsync($"api/v1/Unit/SetResidentCostForUnit/{unitId}", cost)).StatusCode);
        // The answer is the new cost's id as a bare JSON value, not an object.
        var id = (Guid)await AppFixture.JsonAsync(await resident.PostAsJsonAsync($"api/v1/Unit/SetResidentCostForUnit/{unitId}", cost));
        using var form = new MultipartFormDataContent { { new ByteArrayContent([137, 80, 78, 71]), "file", "bill.png" } };
        // A form carrying only a note and no file answers false, not an error status.
        Assert.False((bool)await AppFixture.JsonAsync(await resident.PostAsync($"api/v1/Unit/SetResidentCostForUnit/{id}/Upload", new MultipartFormDataContent { { new StringContent(""), "note" } })));
        Assert.Equal(HttpStatusCode.OK, (await resident.PostAsync($"api/v1/Unit/SetResidentCostForUnit/{id}/Upload", form)).StatusCode);

        // The resident's cost list holds this one cost.
        Assert.Single(await AppFixture.JsonAsync(await resident.GetAsync("api/v1/Unit/GetResidentCostForUnit")));
        // The manager is refused when reading the resident's cost by id.
        Assert.Equal(HttpStatusCode.BadRequest, (await manager.GetAsync($"api/v1/Unit/GetResidentCostForUnit/{id}")).StatusCode);
        var one = await AppFixture.JsonAsync(await resident.GetAsync($"api/v1/Unit/GetResidentCostForUnit/{id}"));
        // attachmentAddress is relative, so a leading slash is added. The OK status shows the
        // uploaded file is served back.
        Assert.Equal(HttpStatusCode.OK, (await resident.GetAsync("/" + one["attachmentAddress"])).StatusCode);
        // The profile's totalDebts equals the 150000 cost, so the recorded cost counts as the
        // resident's debt.
        Assert.Equal(150000m, (decimal)(await AppFixture.JsonAsync(await resident.GetAsync("api/v1/Profile")))["totalDebts"]);
    }
}

/*
 * Follows a building handover. The current manager names a new mobile number, a code of the form
 * B- followed by six digits is texted to that number, and only that user can redeem the code,
 * once, to become the building's sole manager. The second test covers the address book: adding,
 * moving and deleting a user's addresses, with a check that the city belongs to the province.
 * Managed buildings stay listed separately and survive the deletion.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.RegularExpressions;
using Xunit;

namespace SymeroApart.Tests;

[Collection("App")]
public class ManagerChangeAndAddressTests(AppFixture app)
{
    [Fact]
    public async Task BuildingIsHandedOverWithTheTextedCode()
    {
        var manager = await app.SignInAsync("00989150000001");
        var buildingId = await app.CreateBuildingAsync(manager, "برج انتقال");
        // Mobile numbers carry the 0098 prefix. The with-expressions below change only the number.
        var request = new { buildingId, newUserMobileNumber = "00989150000002" };

        // The number without the 0098 prefix is refused.
        Assert.Equal(HttpStatusCode.BadRequest, (await manager.PostAsJsonAsync("api/v1/ChangeBuildingManager/SetAnotherUserAsManager", request with { newUserMobileNumber = "09150000002" })).StatusCode);
        // A number containing a space is refused.
        Assert.Equal(HttpStatusCode.BadRequest, (await manager.PostAsJsonAsync("api/v1/ChangeBuildingManager/SetAnotherUserAsManager", request with { newUserMobileNumber = "0098935 400001" })).StatusCode);
        var stranger = await app.SignInAsync("00993540000001");
        // Only the building's manager can start a handover.
        Assert.Equal(HttpStatusCode.BadRequest, (await stranger.PostAsJsonAsync("api/v1/ChangeBuildingManager/SetAnotherUserAsManager", request)).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await manager.PostAsJsonAsync("api/v1/ChangeBuildingManager/SetAnotherUserAsManager", request)).StatusCode);
        // A second request while one is still pending is refused.
        Assert.Equal(HttpStatusCode.BadRequest, (await manager.PostAsJsonAsync("api/v1/ChangeBuildingManager/SetAnotherUserAsManager", request)).StatusCode);
        // The code is taken from the last SMS sent to the new number.
        var code = Regex.Match(AppFixture.LastSms("00989150000002"), @"B-\d{6}").Value;

        var newManager = await app.SignInAsync("00989150000002");
        // The code is bound to the new number, so the old manager cannot redeem it.
        Assert.Equal(HttpStatusCode.BadRequest, (await manager.PutAsJsonAsync("api/v1/ChangeBuildingManager/PutNewUserAsManager", new { otp = code })).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await newManager.PutAsJsonAsync("api/v1/ChangeBuildingManager/PutNewUserAsManager", new { otp = code })).StatusCode);
        // A code works only once.
        Assert.Equal(HttpStatusCode.BadRequest, (await newManager.PutAsJsonAsync("api/v1/ChangeBuildingManager/PutNewUserAsManager", new { otp = code })).StatusCode);

        // After the handover the building belongs to the new manager alone.
        Assert.Equal(buildingId, (Guid)Assert.Single(await AppFixture.JsonAsync(await newManager.GetAsync("api/v1/Building")))["id"]);
        Assert.Empty(await AppFixture.JsonAsync(await manager.GetAsync("api/v1/Building")));
    }

    [Fact]
    public async Task AddressBookKeepsAddressesAndManagedBuildings()
    {
        var user = await app.SignInAsync("00989150000003");
        var buildingId = await app.CreateBuildingAsync(user, "برج نشانی");
        var tehran = await app.CityAsync("تهران");
        var shiraz = await app.CityAsync("فارس");
        var home = new { addressName = "خانه", address = "تهران", provinceId = tehran.ProvinceId, cityId = tehran.Id, geoLocation = new { lat = 35.7, lng = 51.4 } };

        // Tehran's province paired with the city found for فارس is refused.
        Assert.Equal(HttpStatusCode.BadRequest, (await user.PostAsJsonAsync("api/v1/UserAccountant/address", home with { cityId = shiraz.Id })).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await user.PostAsJsonAsync("api/v1/UserAccountant/address", home)).StatusCode);
        var id = (Guid)Assert.Single(await AppFixture.JsonAsync(await user.GetAsync("api/v1/UserAccountant/address")))["id"];

        // Moving the address to Shiraz changes the province and city ids together.
        await AppFixture.JsonAsync(await user.PutAsJsonAsync($"api/v1/UserAccountant/address/{id}", home with { provinceId = shiraz.ProvinceId, cityId = shiraz.Id }));
        var moved = Assert.Single(await AppFixture.JsonAsync(await user.GetAsync("api/v1/UserAccountant/address")));
        Assert.Equal((shiraz.ProvinceId, shiraz.Id), ((Guid)moved["provinceId"], (Guid)moved["cityId"]));
        // Updating an address id that does not exist gives 400.
        Assert.Equal(HttpStatusCode.BadRequest, (await user.PutAsJsonAsync($"api/v1/UserAccountant/address/{Guid.NewGuid()}", home)).StatusCode);

        Assert.Equal(HttpStatusCode.OK, (await user.DeleteAsync($"api/v1/UserAccountant/address/{id}")).StatusCode);
        Assert.Empty(await AppFixture.JsonAsync(await user.GetAsync("api/v1/UserAccountant/address")));
        // Deleting the address leaves the managed building still listed under UserAccountant.
        Assert.Equal(buildingId, (Guid)Assert.Single(await AppFixture.JsonAsync(await user.GetAsync("api/v1/UserAccountant")))["id"]);
    }
}

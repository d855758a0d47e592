/*
 * Integration tests run against the app through the shared "App" fixture. They sign in with a
 * mobile number, read JSON from API endpoints, and cross-check the answers against repositories
 * resolved in a fresh DI scope. They cover the start data returned by Init, the seeded province
 * and city lists, and the Swagger document.
 */
using System.Net;
using Entities;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Symero.Apart.Data.Repositories;
using Symero.Apart.Domain.Payments;
using Xunit;

namespace SymeroApart.Tests;

/// <summary>
/// Every class in the "App" collection shares one fixture instance, so rows written by one test
/// stay visible to the others. Each test signs in with its own mobile number to keep its data
/// apart.
/// </summary>
[Collection("App")]
public class StartTests(AppFixture app)
{
    [Fact]
    public async Task InitGivesTheSignedInUsersStartData()
    {
        var client = await app.SignInAsync("00989120000021");
        var id = (int)(await AppFixture.JsonAsync(await client.GetAsync("api/v1/Profile")))["id"];
        // The payment is written straight through the repository in its own scope. It is saved
        // before Init is called and never goes through the payment API.
        using (var scope = app.Services.CreateScope())
            await app.Service<IRepository<UserPayment>>(scope).AddAsync(new UserPayment { UserId = id, Amount = 1000 });

        var init = await AppFixture.JsonAsync(await client.GetAsync("api/v1/Init"));
        // This user has exactly one unpaid payment, so countUnpaid is 1. The anonymous call below
        // gets 0, which shows the count belongs to the signed-in user.
        Assert.Equal(1, (int)init["countUnpaid"]);
        Assert.False((bool)init["workerValidate"]);
        Assert.Empty(init["buildingAddress"]!);
        Assert.Equal(0, (int)(await AppFixture.JsonAsync(await app.CreateClient().GetAsync("api/v1/Init")))["countUnpaid"]);
    }

    [Fact]
    public async Task ProvincesAndCitiesAreSeededFromTheList()
    {
        Province tehran;
        using (var scope = app.Services.CreateScope())
        {
            var provinces = app.Service<IRepository<Province>>(scope);
            // The seed must give exactly 31 provinces. SingleAsync also fails if the name "تهران"
            // is stored twice.
            Assert.Equal(31, await provinces.TableNoTracking.CountAsync());
            tehran = await provinces.TableNoTracking.SingleAsync(p => p.Name == "تهران");
        }
        var client = await app.SignInAsync("00989120000022");

        var cities = await AppFixture.JsonAsync(await client.GetAsync($"api/v1/City/province/{tehran.Id}"));
        Assert.Contains(cities, c => (string)c["name"] == "تهران");
        Assert.Contains(cities, c => (string)c["name"] == "سایر");

        // The first listed city is fetched again by its id. The endpoint answers with an array
        // that must hold exactly that city.
        var city = await AppFixture.JsonAsync(await client.GetAsync($"api/v1/City/{cities[0]!["id"]}"));
        Assert.Equal((string)cities[0]!["name"], (string)Assert.Single(city)["name"]);
    }

    [Fact]
    public async Task SwaggerListsTheApi()
    {
        // No one is signed in, so this shows the Swagger document is served without a token and
        // lists the Bearer scheme.
        var document = await AppFixture.JsonAsync(await app.CreateClient().GetAsync("/swagger/v1/swagger.json"));
        Assert.NotNull(document["paths"]!["/api/v1/Token/SendOtp"]);
        Assert.NotNull(document["components"]!["securitySchemes"]!["Bearer"]);
    }
}

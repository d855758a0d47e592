/*
 * Tests of payments and wallets. Bills are inserted as UserPayment rows and paid through the
 * fixture's simulated gateway return. The results are checked in the stored payment, its
 * InternalPayment row, and the building and user balances. Building money is moved into the
 * manager's wallet and withdrawn as requests, and bank cards are validated and verified by setting
 * a stored step. A bought package is paid the same way and is found active only after its
 * scheduled job is run by hand.
 */
using System.Net;
using System.Net.Http.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Symero.Apart.Data.Repositories;
using Symero.Apart.Domain;
using Symero.Apart.Domain.Package;
using Symero.Apart.Domain.Payments;
using Symero.Apart.Presentation.Schedules;
using Xunit;

namespace SymeroApart.Tests;

[Collection("App")]
public class WalletTests(AppFixture app)
{
    /// <summary>
    /// A fresh scope and TableNoTracking make this read what was saved, not an entity kept in
    /// memory by an earlier context.
    /// </summary>
    private async Task<UserPayment> PaymentAsync(Guid id)
    {
        using var scope = app.Services.CreateScope();
        return await app.Service<IRepository<UserPayment>>(scope).TableNoTracking.FirstAsync(p => p.Id == id);
    }

    /// <summary>
    /// Inserts an unpaid bill for the signed-in user. A null buildingId gives a bill tied to no
    /// building. The saved row is returned so that its Id and DisplayId can be used.
    /// </summary>
    private async Task<UserPayment> BillAsync(HttpClient user, Guid? buildingId, decimal amount)
    {
        using var scope = app.Services.CreateScope();
        return await app.Service<IRepository<UserPayment>>(scope).AddAsync(new UserPayment
        {
            UserId = await AppFixture.UserIdAsync(user), BuildingId = buildingId, Amount = amount
        });
    }

    [Fact]
    public async Task BillPaidThroughTheShortLinkCountsInTheBuildingBalance()
    {
        var (manager, buildingId, _, residents) = await BillingTests.BuildingWithResidentsAsync(app, "00989190000", (80, 1));
        var bill = await BillAsync(await app.SignInAsync(residents[0]), buildingId, 120000);

        // Redirects are not followed, so the short link's Location header itself can be checked
        // against the Pay route for the same display id.
        var shortLink = await app.NoRedirects().GetAsync($"/sl/p/{bill.DisplayId}");
        Assert.EndsWith($"/api/v1/Payment/Pay/{bill.DisplayId}", shortLink.Headers.Location!.ToString());
        // The Pay page is fetched by display id without signing in. The gateway url is taken from
        // its content, and a paid return must land on the success page.
        var page = await app.NoRedirects().GetStringAsync($"/api/v1/Payment/Pay/{bill.DisplayId}");
        Assert.Equal("http://127.0.0.1:5080/payment/success", await app.ReturnFromGatewayAsync(AppFixture.GatewayUrlIn(page), paid: true));
        var paid = await PaymentAsync(bill.Id);
        Assert.True(paid.IsPaid);
        using (var scope = app.Services.CreateScope())
        {
            var internalPayment = await app.Service<IRepository<InternalPayment>>(scope).TableNoTracking.SingleAsync(p => p.UserPaymentId == bill.Id);
            // The expected verified price is 1200000, ten times the 120000 bill. The tracking
            // number must equal the one on the paid bill.
            Assert.Equal((true, paid.TrackingNumber, 1200000m), (internalPayment.IsVerified, internalPayment.TrackingNumber, internalPayment.VerifiedPrice));
        }
        var balance = Assert.Single(await AppFixture.JsonAsync(await manager.GetAsync("api/v1/Wallet/Building/Balance")));
        // The building's balance and its online total both equal the single paid bill of 120000.
        Assert.Equal((120000m, 120000m), ((decimal)balance["balance"], (decimal)balance["balanceForTotalOnline"]));
    }

    [Fact]
    public async Task UnpaidGatewayReturnGoesToTheFailPage()
    {
        var user = await app.SignInAsync("00989190001001");
        var bill = await BillAsync(user, null, 5000);

        // Paying by payment id answers with the gateway url as plain text.
        var gatewayUrl = await (await user.PostAsJsonAsync("api/v1/Payment/Pay", new { paymentId = bill.Id })).Content.ReadAsStringAsync();
        // An unpaid return goes to the fail page and leaves the bill unpaid.
        Assert.Equal("http://127.0.0.1:5080/payment/fail", await app.ReturnFromGatewayAsync(gatewayUrl, paid: false));
        Assert.False((await PaymentAsync(bill.Id)).IsPaid);

        // The form endpoint answers with a redirect. Its Location ends with the newest tracking
        // number, which the fixture reads back.
        var form = await app.NoRedirects().PostAsync("api/v1/Payment/PayByFormData", new FormUrlEncodedContent(
            new Dictionary<string, string> { ["price"] = "5000", ["gateway"] = "ZarinPal", ["paymentId"] = bill.Id.ToString() }));
        Assert.Equal(HttpStatusCode.Redirect, form.StatusCode);
        Assert.EndsWith((await app.LastTrackingNumberAsync()).ToString(), form.Headers.Location!.ToString());
    }

    [Fact]
    public async Task ConfirmedTopUpShowsInTheUserBalance()
    {
        var user = await app.SignInAsync("00989190002001");
        var gatewayUrl = await (await user.PostAsJsonAsync("api/v1/Payment/IncreaseBalance", new { amount = 50000 })).Content.ReadAsStringAsync();

        // The return path carries increaseBalance=true, and that flag reappears on the success
        // page. This user is new, so the 50000 top-up is the whole wallet balance.
        Assert.Equal("http://127.0.0.1:5080/payment/success?increaseBalance=true", await app.ReturnFromGatewayAsync(gatewayUrl, paid: true, "api/v1/Payment?increaseBalance=true"));
        Assert.Equal(50000m, (decimal)await AppFixture.JsonAsync(await user.GetAsync("api/v1/Wallet/User/Balance")));
    }

    [Fact]
    public async Task BuildingBalanceMovesToTheManagersWalletAndIsWithdrawnAboveTheFloor()
    {
        var (manager, buildingId, _, residents) = await BillingTests.BuildingWithResidentsAsync(app, "00989190003", (80, 1));
        var bill = await BillAsync(await app.SignInAsync(residents[0]), buildingId, 100000);
        var gatewayUrl = await (await manager.PostAsJsonAsync("api/v1/Payment/Pay", new { paymentId = bill.Id })).Content.ReadAsStringAsync();
        await app.ReturnFromGatewayAsync(gatewayUrl, paid: true);

        // The building holds 100000, so 100001 is refused and 70000 is moved. That leaves 30000 in
        // the building, 70000 counted as transferred, and 70000 in the manager's wallet.
        Assert.Equal(HttpStatusCode.BadRequest, (await manager.PostAsJsonAsync("api/v1/Wallet/wallet/Transfer", new { buildingId, price = 100001 })).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await manager.PostAsJsonAsync("api/v1/Wallet/wallet/Transfer", new { buildingId, price = 70000 })).StatusCode);
        var building = Assert.Single(await AppFixture.JsonAsync(await manager.GetAsync("api/v1/Wallet/Building/Balance")));
        Assert.Equal((30000m, 70000m), ((decimal)building["balance"], (decimal)building["balanceForTotalTransfer"]));
        Assert.Equal(70000m, (decimal)await AppFixture.JsonAsync(await manager.GetAsync("api/v1/Wallet/User/Balance")));

        // From the 70000 wallet, 60001 would leave 9999 and is refused, while 20000 is accepted.
        // The withdraw-all call then answers 70000 and sends an SMS naming 40000, which leaves
        // 10000 of the remaining 50000.
        Assert.Equal(HttpStatusCode.BadRequest, (await manager.PostAsJsonAsync("api/v1/Wallet/wallet/Withdraw", new { price = 60001 })).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await manager.PostAsJsonAsync("api/v1/Wallet/wallet/Withdraw", new { price = 20000 })).StatusCode);
        Assert.Equal(70000m, (decimal)await AppFixture.JsonAsync(await manager.PostAsync("api/v1/Wallet/Withdraw", null)));
        Assert.Contains("40000", AppFixture.LastSms("00989120000000"));
        var requests = await AppFixture.JsonAsync(await manager.GetAsync("api/v1/Wallet/WithdrawRequestsList"));
        // Both requests are listed, and sorting the prices makes the check independent of list
        // order.
        Assert.Equal(new[] { 20000m, 40000m }, requests.Select(r => (decimal)r["price"]).Order());
        // A second withdraw-all is refused after the first one has run.
        Assert.Equal(HttpStatusCode.BadRequest, (await manager.PostAsync("api/v1/Wallet/Withdraw", null)).StatusCode);
    }

    [Fact]
    public async Task BankCardsAreCheckedKeptAndUsedForWithdrawRequests()
    {
        var user = await app.SignInAsync("00989190004001");
        // A card the API accepts. The three posts below each change one digit of the card number,
        // the IBAN or the national code, and each is refused.
        var card = new { title = "ملت", firstName = "رضا", lastName = "کریمی", iBan = "170170000000110123456789", cardNumber = "6037991234567893", phoneNumnber = "09190004001", nationalCode = "0012345679", reason = "" };

        Assert.Equal(HttpStatusCode.BadRequest, (await user.PostAsJsonAsync("api/v1/Withdraw/Information", card with { cardNumber = "6037991234567894" })).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await user.PostAsJsonAsync("api/v1/Withdraw/Information", card with { iBan = "180170000000110123456789" })).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await user.PostAsJsonAsync("api/v1/Withdraw/Information", card with { nationalCode = "0012345678" })).StatusCode);
        var id = (Guid)(await AppFixture.JsonAsync(await user.PostAsJsonAsync("api/v1/Withdraw/Information", card)))["newInsertedId"];

        // Updating the title keeps a single card, and the list shows the new title.
        Assert.Equal(HttpStatusCode.OK, (await user.PutAsJsonAsync($"api/v1/Withdraw/Information/{id}", card with { title = "ملت ۲" })).StatusCode);
        Assert.Equal("ملت ۲", (string)Assert.Single(await AppFixture.JsonAsync(await user.GetAsync("api/v1/Withdraw/Information")))["title"]);
        using var form = new MultipartFormDataContent { { new ByteArrayContent(ProfileTests.Png(100, 100)), "file", "card.png" } };
        Assert.Equal(HttpStatusCode.OK, (await user.PostAsync($"api/v1/Withdraw/Information/{id}/upload", form)).StatusCode);
        // After the upload the card is still not verified, and a withdrawal against it is refused.
        Assert.False((bool)await AppFixture.JsonAsync(await user.GetAsync("api/v1/Withdraw/Information/verified")));
        Assert.Equal(HttpStatusCode.BadRequest, (await user.PostAsJsonAsync("api/v1/Withdraw/amounts", new { cardId = id.ToString(), price = 1000 })).StatusCode);

        using (var scope = app.Services.CreateScope())
        {
            var cards = app.Service<IRepository<Symero.Apart.Domain.Withdraw.WithdrawRequestInformation>>(scope);
            var stored = await cards.Table.FirstAsync(c => c.Id == id);
            // Setting CurrentStep to 1 on the stored card makes the verified endpoint answer true.
            // It also lets a 1000 withdrawal through, which becomes the user's only request.
            stored.CurrentStep = 1;
            await cards.UpdateAsync(stored);
        }
        Assert.True((bool)await AppFixture.JsonAsync(await user.GetAsync("api/v1/Withdraw/Information/verified")));
        Assert.Equal(HttpStatusCode.OK, (await user.PostAsJsonAsync("api/v1/Withdraw/amounts", new { cardId = id.ToString(), price = 1000 })).StatusCode);
        Assert.Equal(1000m, (decimal)Assert.Single(await AppFixture.JsonAsync(await user.GetAsync("api/v1/Wallet/WithdrawRequestsList")))["price"]);
        // Changing the IBAN in an update makes the card unverified again.
        Assert.Equal(HttpStatusCode.OK, (await user.PutAsJsonAsync($"api/v1/Withdraw/Information/{id}", card with { iBan = "660170000000110987654321" })).StatusCode);
        Assert.False((bool)await AppFixture.JsonAsync(await user.GetAsync("api/v1/Withdraw/Information/verified")));

        // Deleting the card leaves the user with no cards.
        Assert.Equal(HttpStatusCode.OK, (await user.DeleteAsync($"api/v1/Withdraw/Information/{id}")).StatusCode);
        Assert.Empty(await AppFixture.JsonAsync(await user.GetAsync("api/v1/Withdraw/Information")));
    }

    [Fact]
    public async Task PaidPackageIsActivatedByTheJob()
    {
        var (manager, buildingId, _, _) = await BillingTests.BuildingWithResidentsAsync(app, "00989190005");
        // The package is picked by name from the list the API serves.
        var package = (await AppFixture.JsonAsync(await manager.GetAsync("api/v1/Package"))).First(p => (string)p["name"] == "پکیج سه ماهه");

        // Buying for two units creates a 40000 UserPayment. Its direct link is texted to the
        // number formed by the prefix followed by 00.
        var created = await AppFixture.JsonAsync(await manager.PostAsJsonAsync("api/v1/Package/Manager", new { buildingId, packageId = (Guid)package["id"], unitCount = 2 }));
        Assert.Contains((string)created["directLink"], AppFixture.LastSms("00989190005" + "00"));
        Assert.Equal(40000m, (await PaymentAsync((Guid)created["userPaymentId"])).Amount);
        // A second purchase of the same package for the same building is refused.
        Assert.Equal(HttpStatusCode.BadRequest, (await manager.PostAsJsonAsync("api/v1/Package/Manager", new { buildingId, packageId = (Guid)package["id"], unitCount = 1 })).StatusCode);

        var displayId = (await PaymentAsync((Guid)created["userPaymentId"])).DisplayId;
        var page = await app.NoRedirects().GetStringAsync($"/api/v1/Payment/Pay/{displayId}");
        await app.ReturnFromGatewayAsync(AppFixture.GatewayUrlIn(page), paid: true);
        // The UpdatePackageManagerFromUserPayment job is run once through the fixture after the
        // paid return. The checks below expect the package active, paid and for 2 units.
        await app.InvokeAsync<UpdatePackageManagerFromUserPayment>();

        var bought = Assert.Single(await AppFixture.JsonAsync(await manager.GetAsync($"api/v1/Package/Manager/{buildingId}")));
        Assert.Equal((1, true, 2), ((int)bought["isPackageActive"], (bool)bought["isPaid"], (int)bought["unitCount"]));
    }
}

/*
 * Covers the product catalogue and the Inax purchase flows: internet packages, direct charges and
 * bill payments. These are paid either from the user's wallet or through a payment gateway.
 * TopUpAsync funds a wallet by starting an IncreaseBalance payment and having the fixture complete
 * the gateway round trip as paid. The wallet test then compares the final balance and the order
 * statuses with the purchases that went through. Gateway purchases follow the same round trip
 * through ReturnFromGatewayAsync, whose result is the address the user is sent back to.
 */
using System.Net;
using System.Net.Http.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using Symero.Apart.Data.Repositories;
using Symero.Apart.Domain.Order;
using Xunit;

namespace SymeroApart.Tests;

[Collection("App")]
public class InaxTests(AppFixture app)
{
    /// <summary>
    /// Looks up a product's id by its type name, because every purchase request must carry that id.
    /// </summary>
    private async Task<Guid> ProductIdAsync(HttpClient client, string name) =>
        (Guid)(await AppFixture.JsonAsync(await client.GetAsync($"api/v1/Product/Types/{name}")))["id"];

    /// <summary>
    /// The balance endpoint returns a bare number, so the whole JSON value is cast.
    /// </summary>
    private async Task<decimal> BalanceAsync(HttpClient client) =>
        (decimal)await AppFixture.JsonAsync(await client.GetAsync("api/v1/Wallet/User/Balance"));

    private async Task TopUpAsync(HttpClient client, int amount)
    {
        // IncreaseBalance answers with the gateway address as plain text. Returning from it as
        // paid credits the wallet with amount.
        var gatewayUrl = await (await client.PostAsJsonAsync("api/v1/Payment/IncreaseBalance", new { amount })).Content.ReadAsStringAsync();
        await app.ReturnFromGatewayAsync(gatewayUrl, paid: true, "api/v1/Payment?increaseBalance=true");
    }

    [Fact]
    public async Task ProductsAreListedByIdTypeAndCategory()
    {
        var client = await app.SignInAsync("00989200000001");
        var products = await AppFixture.JsonAsync(await client.GetAsync("api/v1/Product"));
        Assert.Contains(products, p => (string)p["name"] == "PayBill");
        // Exactly three listed products have type 0.
        Assert.Equal(3, products.Count(p => (int)p["type"] == 0));
        var id = await ProductIdAsync(client, "BuyInterneCharge");
        Assert.Equal("BuyInterneCharge", (string)(await AppFixture.JsonAsync(await client.GetAsync($"api/v1/Product/{id}")))["name"]);
        // An unknown product id and an unknown type name both give 404.
        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync($"api/v1/Product/{Guid.NewGuid()}")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync("api/v1/Product/Types/NoSuchProduct")).StatusCode);
        Assert.Equal(2, (await AppFixture.JsonAsync(await client.GetAsync("api/v1/Product/category"))).Count());
        Assert.NotEmpty((await AppFixture.JsonAsync(await client.GetAsync("api/v1/Inax/products")))["products"]!["internet"]!);
    }

    [Fact]
    public async Task BillInquiryGivesAmountAndType()
    {
        var client = await app.SignInAsync("00989200000002");
        var bill = await AppFixture.JsonAsync(await client.PutAsJsonAsync("api/v1/Inax/bill", new { billId = "555123434", payId = "237040305" }));
        // For this bill id and pay id pair, the inquiry must give amount 237000 and this Persian
        // type name.
        Assert.Equal((237000, "گاز"), ((int)bill["amount"], (string)bill["type_fa"]));
    }

    [Fact]
    public async Task WalletPurchasesDebitCompleteOrRefundAndNeedEnoughBalance()
    {
        var client = await app.SignInAsync("00989200000003");
        var internet = new { amount = 6000, inaxProductId = 1001, mobile = "09120000003", internetType = "daily", operatorName = "MTN", simType = "credit", productId = await ProductIdAsync(client, "BuyInterneCharge") };
        // With an empty wallet the purchase fails with a 500. As the order count below shows, it
        // leaves no order behind.
        Assert.Equal(HttpStatusCode.InternalServerError, (await client.PostAsJsonAsync("api/v1/Inax/internet", internet)).StatusCode);
        await TopUpAsync(client, 50000);

        // A code of 1 marks a successful purchase.
        Assert.Equal(1, (int)(await AppFixture.JsonAsync(await client.PostAsJsonAsync("api/v1/Inax/internet", internet)))["code"]);
        var bill = new { amount = 12500, mobile = "09120000003", billId = "123456726", payId = "12540305", productId = await ProductIdAsync(client, "PayBill") };
        Assert.Equal(1, (int)(await AppFixture.JsonAsync(await client.PostAsJsonAsync("api/v1/Inax/bill", bill)))["code"]);
        // Paying the same bill a second time does not succeed. Its order ends Failed and its
        // amount is not kept from the wallet.
        Assert.NotEqual(1, (int)(await AppFixture.JsonAsync(await client.PostAsJsonAsync("api/v1/Inax/bill", bill)))["code"]);
        var charge = new { amount = 10000, mobile = "09120000003", chargeType = "normal", operatorName = "MCI", productId = await ProductIdAsync(client, "BuyDirectCharge") };
        Assert.Equal(1, (int)(await AppFixture.JsonAsync(await client.PostAsJsonAsync("api/v1/Inax/directCharge", charge)))["code"]);

        // 50000 − 6000 − 12500 − 10000 = 21500. Only the three successful purchases are debited,
        // so the refused duplicate bill costs nothing.
        Assert.Equal(50000m - 6000 - 12500 - 10000, await BalanceAsync(client));
        var orders = await AppFixture.JsonAsync(await client.GetAsync("api/v1/Order"));
        // Statuses are sorted before the comparison, so the order in which the API lists orders
        // does not matter.
        Assert.Equal(new[] { OrderStatus.Completed, OrderStatus.Completed, OrderStatus.Completed, OrderStatus.Failed },
            orders.Select(o => (OrderStatus)(int)o["status"]).Order());
        // The only failed order is the duplicate bill, so its price is 12500.
        var failed = orders.First(o => (int)o["status"] == (int)OrderStatus.Failed);
        Assert.Equal(12500m, (decimal)(await AppFixture.JsonAsync(await client.GetAsync($"api/v1/Order/{failed["id"]}")))["price"]);
    }

    [Fact]
    public async Task GatewayPurchaseCompletesWhenPaidAndOtherwiseFails()
    {
        var client = await app.SignInAsync("00989200000004");
        // payAmount equals amount, so the gateway is asked for the full price.
        var bill = new { amount = 4800, payAmount = 4800, mobile = "09120000004", billId = "987654317", payId = "4840324", productId = await ProductIdAsync(client, "PayBill") };

        var gatewayUrl = await (await client.PostAsJsonAsync("api/v1/Inax/bill/gateway", bill)).Content.ReadAsStringAsync();
        // An unpaid return sends the user to the failure page, and a paid return sends the user to
        // the success page.
        Assert.Equal("http://127.0.0.1:5080/payment/fail", await app.ReturnFromGatewayAsync(gatewayUrl, paid: false, "api/v1/Inax"));
        gatewayUrl = await (await client.PostAsJsonAsync("api/v1/Inax/bill/gateway", bill)).Content.ReadAsStringAsync();
        Assert.Equal("http://127.0.0.1:5080/payment/success", await app.ReturnFromGatewayAsync(gatewayUrl, paid: true, "api/v1/Inax"));
        var internet = new { amount = 6000, payAmount = 6000, inaxProductId = 1001, mobile = "09120000004", internetType = "daily", operatorName = "MTN", simType = "credit", productId = await ProductIdAsync(client, "BuyInterneCharge") };
        gatewayUrl = await (await client.PostAsJsonAsync("api/v1/Inax/internet/gateway", internet)).Content.ReadAsStringAsync();
        Assert.Equal("http://127.0.0.1:5080/payment/success", await app.ReturnFromGatewayAsync(gatewayUrl, paid: true, "api/v1/Inax"));

        var orders = await AppFixture.JsonAsync(await client.GetAsync("api/v1/Order"));
        // The unpaid gateway order stays InProgress rather than Failed, while the two paid orders
        // complete.
        Assert.Equal(new[] { OrderStatus.InProgress, OrderStatus.Completed, OrderStatus.Completed }, orders.Select(o => (OrderStatus)(int)o["status"]).Order());
        // Gateway purchases leave the wallet untouched, so the balance stays at 0.
        Assert.Equal(0m, await BalanceAsync(client));
    }
}

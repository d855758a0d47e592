/*
 * Drives the admin panel and the user API through HTTP clients from the shared AppFixture. Each
 * test checks its outcome in the returned pages or JSON, and where a page can't show it, directly
 * in the database through repositories resolved from a fresh scope. The cases cover service
 * requests an admin writes, edits and deletes, and a user's request placed at a building. They
 * also cover the message lists and an emergency push broadcast, and banners with pictures,
 * including refused ones. Each test signs in with its own mobile number and uses distinct titles,
 * since title lookups and the fixture's data are shared across the collection.
 */
using System.Net;
using System.Net.Http.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Symero.Apart.Data.Repositories;
using Symero.Apart.Domain.KYC;
using Symero.Apart.Domain.PushNotification;
using Symero.Apart.Domain.services;
using Symero.Apart.Domain.Settings;
using Xunit;

namespace SymeroApart.Tests;

/// <summary>The admin panel's service requests, messages and app banners, as a browser uses them.</summary>
[Collection("App")]
public class AdminPanelMessagesTests(AppFixture app)
{
    /// <summary>A signed-in user with a saved address, and a skill to ask for.</summary>
    private async Task<(HttpClient User, int UserId, Guid AddressId, Guid SkillId)> RequesterAsync(string mobile)
    {
        // Builds a fresh sign-in with one saved address in the city the fixture looks up by name.
        // It also adds an expert skill directly through its repository, so both the panel form and
        // the user API can refer to it by id.
        var user = await app.SignInAsync(mobile);
        var city = await app.CityAsync("تهران");
        await user.PostAsJsonAsync("api/v1/UserAccountant/address", new { addressName = "خانه", address = "تهران، کوچه پنل", provinceId = city.ProvinceId, cityId = city.Id, geoLocation = new { lat = 35.7, lng = 51.4 } });
        // Index 0 is the address just posted only because this mobile is new, so the user has no
        // other address.
        var addressId = (Guid)(await AppFixture.JsonAsync(await user.GetAsync("api/v1/UserAccountant/address")))[0]!["id"];
        using var scope = app.Services.CreateScope();
        var skill = await app.Service<IRepository<ExpertSkill>>(scope).AddAsync(new ExpertSkill { Name = "لوله‌کشی پنل", Logo = "logo.png" });
        return (user, await AppFixture.UserIdAsync(user), addressId, skill.Id);
    }

    [Fact]
    public async Task AdminWritesAServiceRequestForAUserEditsAndDeletesIt()
    {
        var panel = await app.PanelAsync();
        var (_, userId, addressId, skillId) = await RequesterAsync("00989398100001");
        Assert.Contains("action=\"/Factor/SaveFactor\"", await AppFixture.PageAsync(panel, "Factor/CreateFactor"));
        // Every save sends the same user, skill, address and totals (700000 original, 650000
        // final). Only the description and the items list vary.
        FormUrlEncodedContent Request(string description, string items) => AppFixture.Form(("UserId", userId.ToString()), ("CategoryId", skillId.ToString()),
            ("AddressId", addressId.ToString()), ("Description", description), ("TotalOriginal", "700000"), ("TotalFinal", "650000"), ("Items", items));

        // SaveFactor answers with the new request's id as a bare JSON string, which the edit,
        // detail and delete URLs reuse.
        var id = (Guid)await AppFixture.JsonAsync(await panel.PostAsync("Factor/SaveFactor", Request("نشت لوله", "[\"شیر\"]")));
        Assert.Contains($"/home/factors/{id}", await AppFixture.PageAsync(panel, "home/factors"));
        await AppFixture.JsonAsync(await panel.PostAsync($"Factor/UpdateFactor/{id}", Request("نشت دوباره", "[\"لوله\"]")));
        await AppFixture.JsonAsync(await panel.PostAsync($"Factor/UpdateFactor/{id}", Request("نشت سوم", "[\"زانو\"]")));
        var detail = await AppFixture.PageAsync(panel, $"home/factors/{id}");
        // The detail page must carry the saved address text, the skill name, the third
        // description, and the script that builds the delete URL from this id.
        foreach (var text in new[] { "تهران، کوچه پنل", "لوله‌کشی پنل", "نشت سوم", $"var factorId = \"{id}\", url = \"/Factor/DeleteFactor/\" + factorId" })
            Assert.Contains(text, detail);

        Assert.True((bool)(await AppFixture.JsonAsync(await panel.DeleteAsync($"Factor/DeleteFactor/{id}")))["success"]);
        using var scope = app.Services.CreateScope();
        var factor = await app.Service<IRepository<ServiceFactor>>(scope).TableNoTracking.Include(f => f.FactorItems).FirstAsync(f => f.Id == id);
        // The row survives the delete, soft-deleted, with one item row per save: create plus two
        // edits gives 3. Its status is expected to read "-1".
        Assert.Equal(("-1", true, 3), (factor.Status, factor.IsDeleted, factor.FactorItems.Count));
        // Exactly one item row is marked IsLast, and it holds the items sent by the third save.
        Assert.Equal("[\"زانو\"]", Assert.Single(factor.FactorItems, i => i.IsLast).Items);
    }

    [Fact]
    public async Task ServiceRequestAtABuildingShowsTheBuildingsAddress()
    {
        var panel = await app.PanelAsync();
        var (user, _, _, skillId) = await RequesterAsync("00989398100002");
        var buildingId = await app.CreateBuildingAsync(user, "برج درخواست پنل");
        // The user API accepts the building's id where an address id is expected.
        var id = (Guid)await AppFixture.JsonAsync(await user.PostAsJsonAsync("api/v1/ServiceFactor/CreateFactor", new
        {
            categoryId = skillId, addressId = buildingId, totalOriginal = 100000, totalFinal = 100000, items = "[]"
        }));

        // The address block must hold just the city name, with only whitespace around it, not the
        // user's saved street address.
        Assert.Matches(@"آدرس</label>\s*<div[^>]*>\s*تهران\s*</div>", await AppFixture.PageAsync(panel, $"home/factors/{id}"));
    }

    [Fact]
    public async Task AdminReadsMessagesAndBroadcastsAPushWithAPicture()
    {
        var panel = await app.PanelAsync();
        var user = await app.SignInAsync("00989398100003");
        var token = "fcm-" + Guid.NewGuid();
        await AppFixture.JsonAsync(await user.PostAsJsonAsync("api/v1/PushNotification", new
        {
            deviceId = "panel-1", token, type = "android", packageName = "app", appVersion = "1.0", deviceModel = "x", manufacturer = "y",
            operatingSystem = "android", operatingSystemVersion = "14"
        }));
        Assert.Contains("00989398100003", await AppFixture.PageAsync(panel, "home/sms"));
        // pageSize=100000 puts every row on one page, so the new number is found however many rows
        // other tests added.
        Assert.Contains("00989398100003", await AppFixture.PageAsync(panel, "home/notification/sms?pageSize=100000"));
        // The push token list shows the number in its short 09 form, not the 0098 form the sms
        // pages show.
        Assert.Contains("09398100003", await AppFixture.PageAsync(panel, "home/notification/pushnotification?pageSize=100000"));
        Assert.Contains("name=\"notification_file\"", await AppFixture.PageAsync(panel, "home/notification/broadcast"));

        // Every broadcast carries the same title, text and 1000x700 PNG; only the emergency key
        // differs.
        MultipartFormDataContent Broadcast(string key) => new()
        {
            { new StringContent("خبر پنل"), "title_notification" }, { new StringContent("متن همگانی"), "text_notification" },
            { new StringContent(key), "key_emergency" }, { new ByteArrayContent(ProfileTests.Png(1000, 700)), "notification_file", "news.png" }
        };
        var supportToken = "fcm-" + Guid.NewGuid();
        // A second token is stored directly for user 2959, so the broadcast has a token other than
        // the signed-in user's to reach.
        using (var scope = app.Services.CreateScope())
            await app.Service<IRepository<PushNotificationToken>>(scope).AddAsync(new PushNotificationToken { UserId = 2959, DeviceId = "support-1", Token = supportToken });
        // Rereads the whole push log on each call and keeps one token's lines. A sent push is one
        // line of token, title and text joined by tabs.
        string[] Pushes(string to) => File.ReadLines("outbox/push.log").Where(line => line.StartsWith(to + "\t")).ToArray();
        Assert.True((bool)(await AppFixture.JsonAsync(await panel.PostAsync("home/notification/broadcast", Broadcast("EMERGENCY_KEY_PLACEHOLDER"))))["result"]);
        Assert.Equal($"{supportToken}\tخبر پنل\tمتن همگانی", Assert.Single(Pushes(supportToken)));
        Assert.Single(Pushes(token));
        // A wrong key gives result false, and supportToken still has one line, so nothing further
        // was sent to it.
        Assert.False((bool)(await AppFixture.JsonAsync(await panel.PostAsync("home/notification/broadcast", Broadcast("wrong"))))["result"]);
        Assert.Single(Pushes(supportToken));
        Assert.Matches("support</td>\\s*<td>خبر پنل</td>", await AppFixture.PageAsync(panel, "home/notification?pageSize=100000"));
    }

    /// <summary>The banner group seeded at the start.</summary>
    private async Task<Guid> HomeBannerGroupAsync()
    {
        using var scope = app.Services.CreateScope();
        return (await app.Service<IRepository<HeaderCategory>>(scope).TableNoTracking.SingleAsync(c => c.UniqWord == "home")).Id;
    }

    /// <summary>
    /// Adds one file part per picture under the field name given. With no pictures the form carries
    /// no file at all, which the refusal test relies on.
    /// </summary>
    private static MultipartFormDataContent Banner(Guid categoryId, string title, params (string Field, string Name, byte[] Bytes)[] pictures)
    {
        var form = new MultipartFormDataContent
        {
            { new StringContent(title), "cat_title" }, { new StringContent("تخفیف پاییزه"), "cat_description" },
            { new StringContent(categoryId.ToString()), "cat_category" }, { new StringContent("1"), "cat_isactive" }
        };
        foreach (var picture in pictures)
            form.Add(new ByteArrayContent(picture.Bytes), picture.Field, picture.Name);
        return form;
    }

    /// <summary>
    /// Reads untracked and without filtering IsDeleted, so a deleted banner is still found; null
    /// when no banner has this title.
    /// </summary>
    private async Task<Headers> StoredBannerAsync(string title)
    {
        using var scope = app.Services.CreateScope();
        return await app.Service<IRepository<Headers>>(scope).TableNoTracking.FirstOrDefaultAsync(h => h.Title == title);
    }

    [Fact]
    public async Task AdminPutsUpABannerWithPicturesEditsAndTakesItDown()
    {
        var panel = await app.PanelAsync();
        var categoryId = await HomeBannerGroupAsync();
        Assert.Contains($"<option value=\"{categoryId}\">home</option>", await AppFixture.PageAsync(panel, "home/settings/banner/create"));
        var created = await panel.PostAsync("home/settings/banner/create", Banner(categoryId, "بنر پنل",
            ("cat_file1", "wide.png", ProfileTests.Png(1000, 700)), ("cat_file2", "small.png", ProfileTests.Png(40, 30))));
        Assert.Equal("/home/settings/banner", created.Headers.Location!.ToString());
        var banner = await StoredBannerAsync("بنر پنل");
        var user = await app.SignInAsync("00989230000001");
        Assert.Contains(await AppFixture.JsonAsync(await user.GetAsync("api/v1/Setting/Header/home")), h => (string)h["title"] == "بنر پنل");
        Assert.Contains($"/storage/Content/Setting/Header/{banner.picture1}", await AppFixture.PageAsync(panel, "home/settings/banner"));
        // The stored first picture is expected at 800x560: the 1000x700 upload scaled by 0.8 with
        // its ratio kept.
        using (var picture = System.Drawing.Image.FromStream(await panel.GetStreamAsync($"storage/Content/Setting/Header/{banner.picture1}")))
            Assert.Equal((800, 560), (picture.Width, picture.Height));

        Assert.Contains("value=\"بنر پنل\"", await AppFixture.PageAsync(panel, $"home/settings/banner/{banner.Id}/edit"));
        // The update sends only a third picture, so the first picture must survive unchanged.
        var updated = await panel.PostAsync($"home/settings/banner/{banner.Id}/update", Banner(categoryId, "بنر تازه", ("cat_file3", "third.png", ProfileTests.Png(50, 50))));
        Assert.Equal("/home/settings/banner", updated.Headers.Location!.ToString());
        // Posting to picture2 with no body clears the second picture and redirects to the banner
        // list.
        Assert.Equal("/home/settings/banner", (await panel.PostAsync($"home/settings/banner/{banner.Id}/picture2", null)).Headers.Location!.ToString());
        Assert.Equal("بنر با موفقیت حذف شد.", (string)(await AppFixture.JsonAsync(await panel.DeleteAsync($"home/settings/banner/{banner.Id}")))["data"]);

        Assert.DoesNotContain("بنر تازه", await AppFixture.PageAsync(panel, "home/settings/banner"));
        var stored = await StoredBannerAsync("بنر تازه");
        // After update, picture removal and delete, picture1 keeps its original name, picture2 is
        // an empty string and the row is soft-deleted.
        Assert.Equal((banner.picture1, "", true), (stored.picture1, stored.picture2, stored.IsDeleted));
        Assert.EndsWith(".png", stored.picture3);
    }

    [Fact]
    public async Task ABannerIsRefusedWithoutAFirstPictureOfAnImageType()
    {
        var panel = await app.PanelAsync();
        var categoryId = await HomeBannerGroupAsync();
        // With no picture parts the create is refused. Razor HTML-encodes non-Latin text by
        // default, so the Persian message is only found after decoding.
        Assert.Contains("وارد کردن تصویر شماره یک ضرورری است", WebUtility.HtmlDecode(await (await panel.PostAsync("home/settings/banner/create", Banner(categoryId, "بنر بی‌تصویر"))).Content.ReadAsStringAsync()));
        // The bytes are a real PNG, so this refusal comes from the .gif file name, not the
        // contents.
        var gif = await panel.PostAsync("home/settings/banner/create", Banner(categoryId, "بنر گیف", ("cat_file1", "moving.gif", ProfileTests.Png(40, 30))));
        Assert.Contains("نوع فایل مجاز نمی باشد", WebUtility.HtmlDecode(await gif.Content.ReadAsStringAsync()));
        Assert.Null(await StoredBannerAsync("بنر گیف"));
    }
}

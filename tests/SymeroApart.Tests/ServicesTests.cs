/*
 * Covers the expert services: the skill catalogue, expert KYC registration, service requests
 * (factors) that move through statuses as experts and users act and as two schedules run, comments
 * with their score average, item history and work samples. Private helpers seed a skill through
 * the repository, register an expert and approve it by setting Status to 1 directly, and create a
 * user's address plus a factor, returning the ids the tests then drive over HTTP. Schedules run
 * only when a test calls app.InvokeAsync, so each test decides when factors go to experts and when
 * paid payments advance factors. ListAsync reads an expert's list for one status.
 */
using System.Net;
using System.Net.Http.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using Symero.Apart.Data.Repositories;
using Symero.Apart.Domain.KYC;
using Symero.Apart.Domain.services;
using Symero.Apart.Domain.Worker;
using Symero.Apart.Presentation.Schedules;
using Xunit;

namespace SymeroApart.Tests;

[Collection("App")]
public class ServicesTests(AppFixture app)
{
    /// <summary>
    /// Each test seeds its own skill name, so searches and offers by skill do not pick up experts
    /// from other tests.
    /// </summary>
    private async Task<Guid> SkillAsync(string name, Guid? parentId = null)
    {
        using var scope = app.Services.CreateScope();
        return (await app.Service<IRepository<ExpertSkill>>(scope).AddAsync(new ExpertSkill { Name = name, ParentId = parentId, Logo = "logo.png" })).Id;
    }

    /// <summary>An approved expert with the skill, living in Tehran.</summary>
    private async Task<(HttpClient Client, Guid WorkerId)> ExpertAsync(string mobile, Guid skillId)
    {
        // Registration alone leaves the worker unapproved. The helper then loads the row through
        // the tracked Table and sets Status to 1, so that UpdateAsync saves the change.
        var client = await app.SignInAsync(mobile);
        var city = await app.CityAsync("تهران");
        var created = await client.PostAsJsonAsync("api/v1/Kyc/Expert", new
        {
            firstName = "حسن", lastName = "کاری", gender = 1, marriageStatus = 1, type = 1, provinceId = city.ProvinceId, cityId = city.Id,
            address = "تهران", geoLocation = new { lat = 35.7, lng = 51.4 }, skills = new[] { skillId }
        });
        var workerId = (Guid)(await AppFixture.JsonAsync(created))["newInsertedId"];
        using var scope = app.Services.CreateScope();
        var workers = app.Service<IRepository<Workers>>(scope);
        var worker = await workers.Table.FirstAsync(w => w.Id == workerId);
        worker.Status = 1;
        await workers.UpdateAsync(worker);
        return (client, workerId);
    }

    /// <summary>A user with a saved address in Tehran asks for the skill; gives the factor's id and tracking id.</summary>
    private async Task<(HttpClient Client, Guid FactorId, string TrackingId)> RequestAsync(string mobile, Guid skillId)
    {
        var client = await app.SignInAsync(mobile);
        var city = await app.CityAsync("تهران");
        // Saves one address, then takes the first address in the list. That only works while this
        // user has just the one address.
        await client.PostAsJsonAsync("api/v1/UserAccountant/address", new { addressName = "خانه", address = "تهران", provinceId = city.ProvinceId, cityId = city.Id, geoLocation = new { lat = 35.7, lng = 51.4 } });
        var addressId = (Guid)(await AppFixture.JsonAsync(await client.GetAsync("api/v1/UserAccountant/address")))[0]!["id"];
        // The CreateFactor response body is the factor id itself, not an object holding it.
        var factorId = (Guid)await AppFixture.JsonAsync(await client.PostAsJsonAsync("api/v1/ServiceFactor/CreateFactor", new
        {
            categoryId = skillId, addressId, description = "تعمیر کولر", totalOriginal = 500000, totalFinal = 450000, items = "[\"کولر\"]"
        }));
        // The tracking id is not returned on creation, so it is read from the user's factor list
        // by matching the id.
        var factor = (await AppFixture.JsonAsync(await client.GetAsync("api/v1/ServiceFactor/User/ListFactors"))).Single(f => (Guid)f["id"] == factorId);
        return (client, factorId, (string)factor["trackingId"]);
    }

    /// <summary>
    /// status is a path suffix such as "/StatusOne", appended to the All route.
    /// </summary>
    private static async Task<JToken> ListAsync(HttpClient worker, string status) =>
        await AppFixture.JsonAsync(await worker.GetAsync("api/v1/ServiceFactor/Worker/Request/All" + status));

    /// <summary>
    /// Updating through PUT drops the worker's status back to 0, as Me shows. A category search in
    /// the city then finds nobody until a second approved expert registers, so the search lists
    /// only approved workers. The one hit shares its first name because ExpertAsync sends the same
    /// name for every expert.
    /// </summary>
    [Fact]
    public async Task ExpertRegistersUpdatesAndIsFound()
    {
        var skillId = await SkillAsync("لوله کشی");
        var (expert, workerId) = await ExpertAsync("00989220000001", skillId);
        // A second KYC post from an already registered user, sending only skills, is refused.
        Assert.Equal(HttpStatusCode.BadRequest, (await expert.PostAsJsonAsync("api/v1/Kyc/Expert", new { skills = new[] { skillId } })).StatusCode);

        Assert.Equal(HttpStatusCode.OK, (await expert.PutAsJsonAsync($"api/v1/Kyc/{workerId}", new { lastName = "لوله کش", gender = 1, type = 1, skills = new[] { skillId } })).StatusCode);
        var me = await AppFixture.JsonAsync(await expert.GetAsync("api/v1/Kyc/Expert/Me"));
        // The first name survives from registration although the PUT did not send it; the last
        // name shows the update.
        Assert.Equal(("حسن", "لوله کش", 0, "لوله کشی"), ((string)me["firstName"], (string)me["lastName"], (int)me["status"], (string)me["skills"]![0]!["name"]));
        using var form = new MultipartFormDataContent { { new ByteArrayContent(ProfileTests.Png(100, 100)), "file", "id.png" } };
        Assert.EndsWith(".png", (string)(await AppFixture.JsonAsync(await expert.PostAsync("api/v1/Kyc/Upload", form)))["fileName"]);

        var city = await app.CityAsync("تهران");
        Assert.Empty(await AppFixture.JsonAsync(await expert.GetAsync($"api/v1/Kyc/Worker/All/Category/{skillId}?cityId={city.Id}")));
        await ExpertAsync("00989220000002", skillId);
        Assert.Equal("حسن", (string)Assert.Single(await AppFixture.JsonAsync(await expert.GetAsync($"api/v1/Kyc/Worker/All/Category/{skillId}?cityId={city.Id}")))["firstName"]);
        Assert.Equal("لوله کش", (string)Assert.Single(await AppFixture.JsonAsync(await expert.GetAsync($"api/v1/Kyc/Worker/Information/{workerId}")))["lastName"]);
    }

    /// <summary>
    /// Builds a root skill with one child skill and one question category under the child.
    /// </summary>
    [Fact]
    public async Task CatalogueShowsTheSkillTreeAndItsQuestions()
    {
        var root = await SkillAsync("تاسیسات");
        var child = await SkillAsync("کولر", root);
        using (var scope = app.Services.CreateScope())
            await app.Service<IRepository<ServiceCategories>>(scope).AddAsync(new ServiceCategories { ExpertSkillId = child, Name = "نوع کولر", Pages = "1", Image = "q.png" });
        var client = await app.SignInAsync("00989220000011");

        var tree = await AppFixture.JsonAsync(await client.GetAsync("api/v1/Services/Skills"));
        Assert.Equal("کولر", (string)tree.Single(s => (Guid)s["id"] == root)["children"]!.Single()["name"]);
        // category/{root} returns the root holding exactly the child, while category/{child}
        // returns the child itself.
        Assert.Equal(child, (Guid)Assert.Single(Assert.Single(await AppFixture.JsonAsync(await client.GetAsync($"api/v1/Services/Skills/category/{root}")))["children"]!)["id"]);
        Assert.Equal(child, (Guid)Assert.Single(await AppFixture.JsonAsync(await client.GetAsync($"api/v1/Services/Skills/category/{child}")))["id"]);
        // The same parent link is visible through the repository as the child in the root's Skills
        // navigation.
        using (var scope = app.Services.CreateScope())
            Assert.Equal(child, Assert.Single((await app.Service<IRepository<ExpertSkill>>(scope).TableNoTracking.Include(s => s.Skills).FirstAsync(s => s.Id == root)).Skills).Id);
        Assert.Equal("کولر", (string)(await AppFixture.JsonAsync(await client.GetAsync($"api/v1/Services/Skills/{child}")))["name"]);
        var question = Assert.Single(await AppFixture.JsonAsync(await client.GetAsync($"api/v1/Services/Service/Question/{child}")));
        // The question image comes back as a URL built from the child id and the stored Image
        // value.
        Assert.EndsWith($"/storage/content/Setting/Questions/{child}/q.png", (string)question["image"]);

        using var form = new MultipartFormDataContent { { new ByteArrayContent(ProfileTests.Png(100, 100)), "file", "photo.png" } };
        Assert.EndsWith(".png", (string)(await AppFixture.JsonAsync(await client.PostAsync("api/v1/Services/Service/Question/Upload", form)))["fileName"]);
    }

    /// <summary>
    /// The expert's lists follow the factor: StatusOne once offered, StatusTwo after the expert
    /// accepts, StatusThree once the user picks that expert, StatusFour after closing, StatusFive
    /// after payment and the second schedule. A second approved expert with the same skill exists,
    /// so more than one worker is a candidate.
    /// </summary>
    [Fact]
    public async Task RequestGoesFromNewToPaidThroughBothJobs()
    {
        var skillId = await SkillAsync("برق کاری");
        var (expert, workerId) = await ExpertAsync("00989220000021", skillId);
        await ExpertAsync("00989220000023", skillId);
        var (user, factorId, trackingId) = await RequestAsync("00989220000022", skillId);

        // Only after this run does the factor show in the expert's StatusOne list.
        await app.InvokeAsync<SendFactorsToExpertsSchedule>();
        Assert.Equal(factorId, (Guid)Assert.Single(await ListAsync(expert, "/StatusOne"))["id"]);
        await expert.PostAsync($"api/v1/ServiceFactor/Worker/AcceptRequest/{factorId}", null);
        // Accepting the same factor twice is refused.
        Assert.Equal(HttpStatusCode.BadRequest, (await expert.PostAsync($"api/v1/ServiceFactor/Worker/AcceptRequest/{factorId}", null)).StatusCode);
        Assert.Single(await ListAsync(expert, "/StatusTwo"));
        Assert.Equal(workerId, (Guid)Assert.Single(await AppFixture.JsonAsync(await user.GetAsync($"api/v1/ServiceFactor/User/ListAcceptedFromWorker/{factorId}")))["workerId"]);
        var stranger = await app.SignInAsync("00993520000001");
        // A user who does not own the factor gets an empty list and cannot choose a worker for it.
        Assert.Empty(await AppFixture.JsonAsync(await stranger.GetAsync($"api/v1/ServiceFactor/User/ListAcceptedFromWorker/{factorId}")));
        Assert.Equal(HttpStatusCode.BadRequest, (await stranger.PostAsJsonAsync("api/v1/ServiceFactor/User/AcceptOneOFWorkerFromUser", new { factorId, workerId })).StatusCode);

        await user.PostAsJsonAsync("api/v1/ServiceFactor/User/AcceptOneOFWorkerFromUser", new { factorId, workerId });
        // Choosing a worker twice is refused.
        Assert.Equal(HttpStatusCode.BadRequest, (await user.PostAsJsonAsync("api/v1/ServiceFactor/User/AcceptOneOFWorkerFromUser", new { factorId, workerId })).StatusCode);
        Assert.Single(await ListAsync(expert, "/StatusThree"));
        // After the choice, the expert's newest notification must carry this fixed title.
        Assert.Equal("قبول درخواست توسط کارفرما", (string)(await AppFixture.JsonAsync(await expert.GetAsync("api/v1/Notification/GetList")))["results"]![0]!["title"]);
        // Once a worker is chosen the user can no longer cancel, but the expert can still change
        // the amounts and items.
        Assert.Equal(HttpStatusCode.BadRequest, (await user.DeleteAsync($"api/v1/ServiceFactor/CancelFactor/{factorId}")).StatusCode);
        var addressId = (Guid)(await AppFixture.JsonAsync(await user.GetAsync("api/v1/UserAccountant/address")))[0]!["id"];
        var update = new { categoryId = skillId, addressId, totalOriginal = 600000, totalFinal = 550000, items = "[\"کولر\",\"گاز\"]" };
        Assert.Equal(HttpStatusCode.OK, (await expert.PutAsJsonAsync($"api/v1/ServiceFactor/UpdateFactor/{factorId}", update)).StatusCode);

        // A factor can be closed only once.
        Assert.Equal(HttpStatusCode.OK, (await expert.PostAsJsonAsync("api/v1/ServiceFactor/Worker/ClosedFactor", new { factorId })).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await expert.PostAsJsonAsync("api/v1/ServiceFactor/Worker/ClosedFactor", new { factorId })).StatusCode);
        Assert.Single(await ListAsync(expert, "/StatusFour"));
        Assert.Equal(HttpStatusCode.BadRequest, (await user.DeleteAsync($"api/v1/ServiceFactor/CancelFactor/{factorId}")).StatusCode);
        // The payment link returned to the user is the same one sent to them by SMS.
        var link = await user.GetStringAsync($"api/v1/ServiceFactor/User/Request/Payment/{factorId}");
        Assert.Contains(link, AppFixture.LastSms("00989220000022"));
        // The amount to pay is 550000, the totalFinal from the expert's update, not the 450000
        // from creation.
        Assert.Equal(550000m, (decimal)(await AppFixture.JsonAsync(await user.GetAsync($"api/v1/ServiceFactor/Request/Payment/{factorId}")))["amount"]);
        Assert.Equal(HttpStatusCode.BadRequest, (await stranger.GetAsync($"api/v1/ServiceFactor/Request/Payment/{factorId}")).StatusCode);

        // The link's /sl/p/ path is rewritten to the Payment/Pay route and fetched without
        // following redirects. GatewayUrlIn takes the page, and its result is returned from the
        // gateway as paid.
        var page = await app.NoRedirects().GetStringAsync(new Uri(link).AbsolutePath.Replace("/sl/p/", "/api/v1/Payment/Pay/"));
        await app.ReturnFromGatewayAsync(AppFixture.GatewayUrlIn(page), paid: true);
        // Paying alone leaves the factor where it is; this schedule run moves it on, and the
        // user's wallet balance stays at zero.
        await app.InvokeAsync<GetFactorsFromPaidPaymentsSchedule>();
        Assert.Equal(0m, (decimal)await AppFixture.JsonAsync(await user.GetAsync("api/v1/Wallet/User/Balance")));

        Assert.Single(await ListAsync(expert, "/StatusFive"));
        Assert.Equal("5", (string)(await AppFixture.JsonAsync(await user.GetAsync($"api/v1/ServiceFactor/User/Factor/{trackingId}")))["status"]);
        var service = Assert.Single(await AppFixture.JsonAsync(await user.GetAsync($"api/v1/ServiceFactor/GetListService?trackingId={trackingId}")));
        Assert.Equal("حسن", (string)service["worker"]![0]!["user"]!["firstName"]);
        // A stranger gets an empty service list rather than an error.
        Assert.Empty(await AppFixture.JsonAsync(await stranger.GetAsync($"api/v1/ServiceFactor/GetListService?trackingId={trackingId}")));
        Assert.Single(await AppFixture.JsonAsync(await user.GetAsync("api/v1/ServiceFactor/GetServiceFactorForCurrentWorker")));
        await user.PostAsJsonAsync("api/v1/Comment/Comment", new { workId = factorId, description = "عالی", score = 5 });
        Assert.Single(await AppFixture.JsonAsync(await user.GetAsync($"api/v1/Comment/Comment/Worker/{workerId}")));
    }

    /// <summary>
    /// A manager posts a factor with a building id as its address and then deletes the building. It
    /// must not block the requests made before and after it, and two schedule runs must not notify
    /// the manager about it.
    /// </summary>
    [Fact]
    public async Task RequestForADeletedBuildingNeitherStopsTheOfferNorRepeatsItsNotice()
    {
        var skillId = await SkillAsync("کلید سازی");
        var (expert, _) = await ExpertAsync("00993520000011", skillId);
        var (_, first, _) = await RequestAsync("00993520000012", skillId);
        var manager = await app.SignInAsync("00993520000013");
        var buildingId = await app.CreateBuildingAsync(manager, "برج کلید");
        await manager.PostAsJsonAsync("api/v1/ServiceFactor/CreateFactor", new { categoryId = skillId, addressId = buildingId, totalOriginal = 1, totalFinal = 1, items = "[]" });
        Assert.Equal(HttpStatusCode.OK, (await manager.DeleteAsync($"api/v1/Building/Manager/{buildingId}")).StatusCode);
        var (_, last, _) = await RequestAsync("00993520000014", skillId);

        // Running the schedule twice shows whether a notice would be sent again.
        await app.InvokeAsync<SendFactorsToExpertsSchedule>();
        await app.InvokeAsync<SendFactorsToExpertsSchedule>();
        // The expert is offered exactly the first and last requests, and not the factor tied to
        // the deleted building.
        Assert.Equal(new[] { first, last }.Order(), (await ListAsync(expert, "/StatusOne")).Select(f => (Guid)f["id"]).Order());
        Assert.DoesNotContain("ثبت درخواست برای متخصص", (await AppFixture.JsonAsync(await manager.GetAsync("api/v1/Notification/GetList")))["results"]!.Select(n => (string)n["title"]));
    }

    /// <summary>
    /// A worker other than the chosen one cannot reject the factor. After the chosen expert rejects
    /// it, the factor returns to status "0", and the next schedule run offers it to the other
    /// expert. From there the user may cancel, giving status "-1".
    /// </summary>
    [Fact]
    public async Task RejectedRequestIsOfferedAgainAndANewOneCanBeCancelled()
    {
        var skillId = await SkillAsync("نقاشی");
        var (expert, workerId) = await ExpertAsync("00989220000031", skillId);
        var (otherExpert, _) = await ExpertAsync("00989220000033", skillId);
        var (user, factorId, _) = await RequestAsync("00989220000032", skillId);
        await app.InvokeAsync<SendFactorsToExpertsSchedule>();
        await expert.PostAsync($"api/v1/ServiceFactor/Worker/AcceptRequest/{factorId}", null);
        await user.PostAsJsonAsync("api/v1/ServiceFactor/User/AcceptOneOFWorkerFromUser", new { factorId, workerId });

        Assert.Equal(HttpStatusCode.BadRequest, (await otherExpert.PostAsync($"api/v1/ServiceFactor/Worker/RejectFactorFromWorker?factorId={factorId}", null)).StatusCode);
        await expert.PostAsync($"api/v1/ServiceFactor/Worker/RejectFactorFromWorker?factorId={factorId}", null);
        Assert.Equal("0", (string)(await AppFixture.JsonAsync(await user.GetAsync("api/v1/ServiceFactor/User/ListFactors"))).Single(f => (Guid)f["id"] == factorId)["status"]);
        await app.InvokeAsync<SendFactorsToExpertsSchedule>();
        Assert.Single(await ListAsync(otherExpert, "/StatusOne"));
        Assert.Equal(HttpStatusCode.OK, (await user.DeleteAsync($"api/v1/ServiceFactor/CancelFactor/{factorId}")).StatusCode);
        Assert.Equal("-1", (string)(await AppFixture.JsonAsync(await user.GetAsync("api/v1/ServiceFactor/User/ListFactors"))).Single(f => (Guid)f["id"] == factorId)["status"]);
    }

    /// <summary>
    /// Each change to a factor's items adds a row, and GetLastItems returns only the newest.
    /// </summary>
    [Fact]
    public async Task RequestItemsKeepOneLatestRow()
    {
        var (user, factorId, _) = await RequestAsync("00989220000041", await SkillAsync("نظافت"));
        Assert.Equal(HttpStatusCode.OK, (await user.PutAsJsonAsync($"api/v1/ServiceFactorItems/UpdateFactor/{factorId}", new { factorId, items = "[\"شیشه\"]" })).StatusCode);

        var last = Assert.Single(await AppFixture.JsonAsync(await user.GetAsync($"api/v1/ServiceFactorItems/GetLastItems/{factorId}")));
        Assert.Equal("[\"شیشه\"]", (string)last["items"]);
        // Two rows: the one from CreateFactor and the one from the update.
        Assert.Equal(2, (await AppFixture.JsonAsync(await user.GetAsync($"api/v1/ServiceFactorItems/GetItems/{factorId}"))).Count());
        Assert.Equal(HttpStatusCode.OK, (await user.PostAsJsonAsync("api/v1/ServiceFactorItems/CreateFactorItems", new { factorId, items = "[\"فرش\"]" })).StatusCode);
        // CreateFactorItems adds a third row, and it becomes the newest.
        Assert.Equal("[\"فرش\"]", (string)Assert.Single(await AppFixture.JsonAsync(await user.GetAsync($"api/v1/ServiceFactorItems/GetLastItems/{factorId}")))["items"]);
        Assert.Equal(HttpStatusCode.OK, (await user.DeleteAsync($"api/v1/ServiceFactorItems/DeleteFactor/{last["id"]}")).StatusCode);
        // After deleting the update row, the test expects four rows from GetItems.
        Assert.Equal(4, (await AppFixture.JsonAsync(await user.GetAsync($"api/v1/ServiceFactorItems/GetItems/{factorId}"))).Count());
    }

    /// <summary>
    /// ScoreAverage follows the comments: 4 after the first, (4 + 2) / 2 = 3 after the second, (5 +
    /// 2) / 2 = 3.5 after the first is edited to 5, and 0 once all are deleted.
    /// </summary>
    [Fact]
    public async Task CommentsKeepTheWorkersAverageScore()
    {
        var skillId = await SkillAsync("باغبانی");
        var (expert, workerId) = await ExpertAsync("00989220000051", skillId);
        var (user, factorId, _) = await RequestAsync("00989220000052", skillId);
        // Commenting on a factor that no schedule has sent to experts yet is refused.
        Assert.Equal(HttpStatusCode.BadRequest, (await user.PostAsJsonAsync("api/v1/Comment/Comment", new { workId = factorId, description = "زود", score = 1 })).StatusCode);
        await app.InvokeAsync<SendFactorsToExpertsSchedule>();
        // Reads ScoreAverage through a new scope with no tracking, so each call sees the latest
        // saved value.
        async Task<float> AverageAsync()
        {
            using var scope = app.Services.CreateScope();
            return (await app.Service<IRepository<Workers>>(scope).TableNoTracking.FirstAsync(w => w.Id == workerId)).ScoreAverage;
        }

        var first = (Guid)(await AppFixture.JsonAsync(await user.PostAsJsonAsync("api/v1/Comment/Comment", new { workId = factorId, description = "خوب", score = 4 })))["id"];
        Assert.Equal(4f, await AverageAsync());
        await user.PostAsJsonAsync("api/v1/Comment/Comment", new { workId = factorId, description = "عالی", score = 2 });
        Assert.Equal(3f, await AverageAsync());
        await user.PutAsJsonAsync("api/v1/Comment/Comment", new { id = first, description = "بهتر شد", score = 5 });
        Assert.Equal(3.5f, await AverageAsync());

        Assert.Equal(2, (await AppFixture.JsonAsync(await user.GetAsync($"api/v1/Comment/Comment/Worker/{workerId}"))).Count());
        Assert.Equal(2, (await AppFixture.JsonAsync(await user.GetAsync($"api/v1/Comment/Comment/Work/{factorId}"))).Count());
        Assert.Equal(2, (await AppFixture.JsonAsync(await user.GetAsync($"api/v1/Comment/Comment/User/{await AppFixture.UserIdAsync(user)}"))).Count());
        Assert.Equal("بهتر شد", (string)Assert.Single(await AppFixture.JsonAsync(await user.GetAsync($"api/v1/Comment/Comment/{first}")))["description"]);
        // The comment's author can set its status to 2; a stranger is refused.
        Assert.Equal(2, (int)(await AppFixture.JsonAsync(await user.PostAsync($"api/v1/Comment/Comment/Status/{first}/2", null)))["status"]);
        var stranger = await app.SignInAsync("00993530000001");
        Assert.Equal(HttpStatusCode.BadRequest, (await stranger.PostAsync($"api/v1/Comment/Comment/Status/{first}/3", null)).StatusCode);

        foreach (var comment in await AppFixture.JsonAsync(await user.GetAsync($"api/v1/Comment/Comment/Work/{factorId}")))
            Assert.Equal(HttpStatusCode.OK, (await user.DeleteAsync($"api/v1/Comment/Comment/{comment["id"]}")).StatusCode);
        Assert.Equal(0f, await AverageAsync());
        // The expert cannot comment on a factor they serve.
        Assert.Equal(HttpStatusCode.BadRequest, (await expert.PostAsJsonAsync("api/v1/Comment/Comment", new { workId = factorId, description = "x", score = 1 })).StatusCode);
    }

    /// <summary>
    /// Only the expert who owns a sample may update it, change its status or delete it; another
    /// user may only read it.
    /// </summary>
    [Fact]
    public async Task WorkSamplesAreUploadedListedChangedAndDeleted()
    {
        var expert = await app.SignInAsync("00989220000061");
        var userId = await AppFixture.UserIdAsync(expert);
        // Both files go in the "files" field: the PNG lands in picture1 and the clip in video1.
        using var form = new MultipartFormDataContent
        {
            { new StringContent("کار نمونه"), "Description" },
            { new ByteArrayContent(ProfileTests.Png(100, 100)), "files", "one.png" },
            { new ByteArrayContent("video"u8.ToArray()), "files", "clip.mp4" }
        };
        Assert.Equal(HttpStatusCode.OK, (await expert.PostAsync("api/v1/WorkSamples", form)).StatusCode);
        var sample = Assert.Single(await AppFixture.JsonAsync(await expert.GetAsync($"api/v1/WorkSamples/GetAll/{userId}")));
        Assert.Contains($"/storage/content/WorkSample/{userId}/", (string)sample["picture1"]);
        // picture1 is an absolute URL; only its path is fetched through the test client.
        Assert.Equal(HttpStatusCode.OK, (await expert.GetAsync(new Uri((string)sample["picture1"]).AbsolutePath)).StatusCode);
        Assert.EndsWith(".mp4", (string)sample["video1"]);

        // picPosition 2 puts the uploaded file in picture2, and the Description is replaced as
        // well.
        using var update = new MultipartFormDataContent
        {
            { new StringContent(sample["id"]!.ToString()), "Id" }, { new StringContent("2"), "picPosition" },
            { new StringContent("کار بهتر"), "Description" }, { new ByteArrayContent(ProfileTests.Png(80, 80)), "file", "two.png" }
        };
        Assert.Equal(HttpStatusCode.OK, (await expert.PutAsync("api/v1/WorkSamples", update)).StatusCode);
        using var gif = new MultipartFormDataContent { { new StringContent(sample["id"]!.ToString()), "Id" }, { new StringContent("3"), "picPosition" },
            { new StringContent("کار بهتر"), "Description" }, { new ByteArrayContent("GIF89a"u8.ToArray()), "file", "three.gif" } };
        // A GIF file is refused.
        Assert.Equal(HttpStatusCode.BadRequest, (await expert.PutAsync("api/v1/WorkSamples", gif)).StatusCode);
        var customer = await app.SignInAsync("00989220000062");
        var changed = Assert.Single(await AppFixture.JsonAsync(await customer.GetAsync($"api/v1/WorkSamples/{sample["id"]}")));
        Assert.Equal("کار بهتر", (string)changed["description"]);
        Assert.Equal(HttpStatusCode.OK, (await customer.GetAsync(new Uri((string)changed["picture2"]).AbsolutePath)).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await customer.PutAsync("api/v1/WorkSamples", update)).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await customer.GetAsync($"api/v1/WorkSamples/Status?id={sample["id"]}&status=1")).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await customer.DeleteAsync($"api/v1/WorkSamples/{sample["id"]}")).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await expert.GetAsync($"api/v1/WorkSamples/Status?id={sample["id"]}&status=1")).StatusCode);

        // After deletion the owner's sample list is empty.
        Assert.Equal(HttpStatusCode.OK, (await expert.DeleteAsync($"api/v1/WorkSamples/{sample["id"]}")).StatusCode);
        Assert.Empty(await AppFixture.JsonAsync(await expert.GetAsync($"api/v1/WorkSamples/GetAll/{userId}")));
    }
}

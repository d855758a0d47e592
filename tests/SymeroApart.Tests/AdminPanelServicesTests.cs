/*
 * Drives the admin panel's service pages over HTTP with a signed-in panel client, then checks the
 * rows those pages wrote by reading the repositories directly. Categories and skills are both
 * ExpertSkill rows, so SkillAsync seeds either one, and passing a parentId nests it under another.
 * StoredAsync reads rows back with query filters ignored, so soft-deleted rows still show their
 * IsDeleted flag. Every seeding or reading step opens its own DI scope, so the repository it uses
 * is a separate instance from the ones serving the panel's requests.
 */
using System.Net;
using Entities;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Symero.Apart.Data.Repositories;
using Symero.Apart.Domain.KYC;
using Symero.Apart.Domain.services;
using Symero.Apart.Domain.Worker;
using Xunit;

namespace SymeroApart.Tests;

/// <summary>The admin panel's services pages: categories and skills (one table), questions and experts.</summary>
[Collection("App")]
public class AdminPanelServicesTests(AppFixture app)
{
    /// <summary>
    /// Builds a multipart body with one text part per pair. An empty value is still sent as its own
    /// part, which is how the tests post an empty parent or subscription field.
    /// </summary>
    private static MultipartFormDataContent Form(params (string Name, string Value)[] fields)
    {
        var form = new MultipartFormDataContent();
        foreach (var (name, value) in fields)
            form.Add(new StringContent(value), name);
        return form;
    }

    /// <summary>
    /// Attaches a 1000 by 700 PNG from ProfileTests.Png under the given field, with the field name
    /// plus .png as the file name; this is the upload the pages accept.
    /// </summary>
    private static void AddPng(MultipartFormDataContent form, string name) =>
        form.Add(new ByteArrayContent(ProfileTests.Png(1000, 700)), name, name + ".png");

    /// <summary>
    /// Inserts the row straight through the repository, bypassing the panel, and returns its new
    /// Id. Passing that Id as parentId to the next call builds a tree.
    /// </summary>
    private async Task<Guid> SkillAsync(string name, Guid? parentId = null)
    {
        using var scope = app.Services.CreateScope();
        return (await app.Service<IRepository<ExpertSkill>>(scope).AddAsync(new ExpertSkill { Name = name, ParentId = parentId })).Id;
    }

    /// <summary>
    /// IgnoreQueryFilters keeps soft-deleted rows visible, which the delete assertions need in
    /// order to see IsDeleted set. TableNoTracking makes each call read the stored values rather
    /// than a cached entity.
    /// </summary>
    private async Task<T> StoredAsync<T>(Func<IQueryable<T>, Task<T>> query) where T : class
    {
        using var scope = app.Services.CreateScope();
        return await query(app.Service<IRepository<T>>(scope).TableNoTracking.IgnoreQueryFilters());
    }

    [Fact]
    public async Task AdminCreatesEditsAndDeletesACategoryWithItsLogo()
    {
        var panel = await app.PanelAsync();
        Assert.Contains("name=\"cat_subscribe\"", await AppFixture.PageAsync(panel, "home/categories/create"));
        using var form = Form(("cat_name", "تاسیسات پنل"), ("cat_code", "P1"), ("cat_subscribe", ""), ("cat_statusServices", "1"), ("cat_statusResident", "0"));
        AddPng(form, "cat_file");
        // A successful create answers with a redirect to the list rather than JSON, so the
        // Location header is what the test checks.
        Assert.Equal("/home/categories", (await panel.PostAsync("home/categories/create", form)).Headers.Location!.ToString());
        using var gif = Form(("cat_name", "دسته گیف پنل"), ("cat_code", "G1"), ("cat_subscribe", ""), ("cat_statusServices", "1"), ("cat_statusResident", "0"));
        // The fields are the same as before, but the file part is named .gif and the image is
        // smaller. The page must answer 400 and store no row, which the next assertion checks by
        // name.
        gif.Add(new ByteArrayContent(ProfileTests.Png(40, 30)), "cat_file", "moving.gif");
        Assert.Equal(HttpStatusCode.BadRequest, (await panel.PostAsync("home/categories/create", gif)).StatusCode);
        Assert.Null(await StoredAsync<ExpertSkill>(q => q.FirstOrDefaultAsync(c => c.Name == "دسته گیف پنل")));

        var category = await StoredAsync<ExpertSkill>(q => q.FirstAsync(c => c.Name == "تاسیسات پنل"));
        // Logo holds only the file name. The public URL is the storage folder plus that name, and
        // both the list page and a GET of that URL must find it.
        var logo = "/storage/Content/Setting/Categories/" + category.Logo;
        Assert.Contains(logo, await AppFixture.PageAsync(panel, "home/categories"));
        Assert.Equal(HttpStatusCode.OK, (await panel.GetAsync(logo)).StatusCode);
        Assert.Contains("value=\"P1\"", await AppFixture.PageAsync(panel, $"home/categories/{category.Id}/edit"));

        using var update = Form(("cat_name", "تاسیسات ساختمان"), ("cat_code", "P2"), ("cat_subscribe", ""), ("cat_statusServices", "0"), ("cat_statusResident", "1"));
        // Update answers with the edit page itself. The page may write Persian letters as HTML
        // character references, so the body is decoded before looking for the new name.
        Assert.Contains("value=\"تاسیسات ساختمان\"", WebUtility.HtmlDecode(await (await panel.PostAsync($"home/categories/{category.Id}/update", update)).Content.ReadAsStringAsync()));
        // Removing the photo returns a page that must no longer reference the old logo URL.
        Assert.DoesNotContain(logo, await (await panel.PostAsync($"home/categories/{category.Id}/photo/delete", null)).Content.ReadAsStringAsync());
        // On this route, delete answers with JSON whose success field holds a message string, not
        // a bool.
        Assert.Equal("دسته‌بندی با موفقیت حذف شد.", (string)(await AppFixture.JsonAsync(await panel.DeleteAsync($"home/categories/{category.Id}")))["success"]);

        var stored = await StoredAsync<ExpertSkill>(q => q.FirstAsync(c => c.Id == category.Id));
        // The final row keeps the updated code and service flag. Its Logo is empty rather than
        // null after the photo delete, and the row is only soft-deleted.
        Assert.Equal(("P2", "0", "", true), (stored.Code, stored.statusServices, stored.Logo, stored.IsDeleted));
    }

    [Fact]
    public async Task ACategoryWithChildrenIsNotDeleted()
    {
        var panel = await app.PanelAsync();
        // Seeds a three-level tree: a root, a child of the root, and a grandchild of the child.
        var root = await SkillAsync("لوازم خانگی پنل");
        var child = await SkillAsync("یخچال پنل", root);
        var grandchild = await SkillAsync("کمپرسور پنل", child);

        // The refusal also comes back in the success field as a message string, and the root row
        // stays undeleted.
        var refused = await AppFixture.JsonAsync(await panel.DeleteAsync($"home/categories/{root}"));
        Assert.Equal("این دسته بندی دارای تعدادی زیر مجموعه است ، باید ابتدا آنها را حذف کنید", (string)refused["success"]);
        Assert.False((await StoredAsync<ExpertSkill>(q => q.FirstAsync(c => c.Id == root))).IsDeleted);
        // The skills page's delete also refuses a row that has children, but it answers with a
        // false bool instead of a message.
        Assert.False((bool)(await AppFixture.JsonAsync(await panel.PostAsync($"home/services/skills/{child}/delete", null)))["success"]);
        Assert.Equal((string)refused["success"], (string)(await AppFixture.JsonAsync(await panel.DeleteAsync($"home/categories/{child}")))["success"]);

        // Leaves must go first. The grandchild has no children, so it is deleted, and that frees
        // the child and then the root; soft-deleted children therefore no longer block their
        // parent.
        await AppFixture.JsonAsync(await panel.DeleteAsync($"home/categories/{grandchild}"));

        await AppFixture.JsonAsync(await panel.DeleteAsync($"home/categories/{child}"));
        await AppFixture.JsonAsync(await panel.DeleteAsync($"home/categories/{root}"));
        Assert.True((await StoredAsync<ExpertSkill>(q => q.FirstAsync(c => c.Id == root))).IsDeleted);
    }

    [Fact]
    public async Task AdminCreatesEditsAndDeletesASkill()
    {
        var panel = await app.PanelAsync();
        Assert.Contains("name=\"skill_status_services\"", await AppFixture.PageAsync(panel, "home/services/skills/create"));
        // Checkboxes post "on" when ticked and nothing at all when unticked. The create ticks
        // services, while the update below ticks only resident.
        using var form = Form(("skill_name", "نقاشی پنل"), ("skill_code", "S1"), ("skill_category", ""), ("skill_status_services", "on"));
        AddPng(form, "skill_file");
        Assert.True((bool)(await AppFixture.JsonAsync(await panel.PostAsync("home/services/skills/create", form)))["success"]);

        var id = (await StoredAsync<ExpertSkill>(q => q.FirstAsync(c => c.Name == "نقاشی پنل"))).Id;
        Assert.Contains($"/home/services/skills/{id}/edit", await AppFixture.PageAsync(panel, "home/services/skills"));
        Assert.Contains("value=\"S1\"", await AppFixture.PageAsync(panel, $"home/services/skills/{id}/edit"));
        // The update sends no file, so the earlier logo must survive it.
        using var update = Form(("skill_name", "نقاشی ساختمان"), ("skill_code", "S1"), ("skill_category", ""), ("skill_status_resident", "on"));
        Assert.True((bool)(await AppFixture.JsonAsync(await panel.PostAsync($"home/services/skills/{id}/update", update)))["success"]);
        Assert.True((bool)(await AppFixture.JsonAsync(await panel.PostAsync($"home/services/skills/{id}/delete", null)))["success"]);

        var stored = await StoredAsync<ExpertSkill>(q => q.FirstAsync(c => c.Id == id));
        // The expected flags follow from the update's checkboxes: the absent services box stores
        // "0" and the ticked resident box stores "1".
        Assert.Equal(("نقاشی ساختمان", "0", "1", true), (stored.Name, stored.statusServices, stored.statusResident, stored.IsDeleted));
        Assert.NotNull(stored.Logo);
    }

    [Fact]
    public async Task AdminWritesTheQuestionsOfASkill()
    {
        var panel = await app.PanelAsync();
        // The question hangs on a child skill, and the child's parent is seeded inline.
        var skill = await SkillAsync("آبگرمکن پنل", await SkillAsync("تعمیرات پنل"));
        Assert.Contains($"value=\"{skill}\"", await AppFixture.PageAsync(panel, "home/services/questions/create"));
        using var form = Form(("question_skillId", skill.ToString()), ("question_name", "نوع آبگرمکن؟"), ("question_name_short", "نوع"), ("question_option", "single"));
        AddPng(form, "question_file");
        Assert.True((bool)(await AppFixture.JsonAsync(await panel.PostAsync("home/services/questions/create", form)))["success"]);
        Assert.Contains($"/home/services/questions/{skill}/add", await AppFixture.PageAsync(panel, "home/services/questions"));

        var question = await StoredAsync<ServiceCategories>(q => q.FirstAsync(c => c.ExpertSkillId == skill));
        // A signed-in app user reads the skill's questions through the API, which must return
        // exactly one entry carrying an absolute image URL.
        var image = (string)Assert.Single(await AppFixture.JsonAsync(await (await app.SignInAsync("00989230000011")).GetAsync($"api/v1/Services/Service/Question/{skill}")))["image"];
        // Only the path of that URL is requested, through a client that has not signed in, so the
        // image must be served to anonymous callers.
        Assert.Equal(HttpStatusCode.OK, (await app.CreateClient().GetAsync(new Uri(image).AbsolutePath)).StatusCode);
        Assert.Contains($"<option value=\"{question.Id}\">", await AppFixture.PageAsync(panel, $"home/services/questions/{skill}/add"));
        // An answer is a ServiceCategories row whose ParentId is the question. With price select
        // 0, the typed 250000 is what the edit page shows afterwards.
        using var answer = Form(("question_parentId", question.Id.ToString()), ("question_name", "دیواری"), ("question_price_select", "0"), ("question_price", "250000"));
        Assert.True((bool)(await AppFixture.JsonAsync(await panel.PostAsync($"home/services/questions/{skill}/create", answer)))["success"]);
        var answerId = (await StoredAsync<ServiceCategories>(q => q.FirstAsync(c => c.ParentId == question.Id))).Id;

        Assert.Contains("value=\"250000\"", await AppFixture.PageAsync(panel, $"home/services/questions/{answerId}/edit"));
        // Here the select is -2 and the typed price is 0, and the stored Price becomes -2; a
        // non-zero select value is therefore what gets saved in place of the typed amount.
        using var update = Form(("question_name", "دیواری گازی"), ("question_price_select", "-2"), ("question_price", "0"));
        Assert.True((bool)(await AppFixture.JsonAsync(await panel.PostAsync($"home/services/questions/{answerId}/update", update)))["success"]);
        Assert.True((bool)(await AppFixture.JsonAsync(await panel.PostAsync($"home/services/questions/{answerId}/delete", null)))["success"]);

        var stored = await StoredAsync<ServiceCategories>(q => q.FirstAsync(c => c.Id == answerId));
        Assert.Equal(("دیواری گازی", -2m, true), (stored.Name, stored.Price, stored.IsDeleted));
        // question was read before the answer was added, and its Image shows that the question's
        // upload was stored.
        Assert.NotNull(question.Image);
    }

    [Fact]
    public async Task AdminRegistersAnExpertWithDocumentsAndSkills()
    {
        var panel = await app.PanelAsync();
        // Signing in through the API creates the user. The name is then written directly, because
        // the workers form lists users by first and last name.
        var userId = await AppFixture.UserIdAsync(await app.SignInAsync("00989380000001"));
        using (var scope = app.Services.CreateScope())
        {
            var users = app.Service<IRepository<User>>(scope);
            var user = await users.Table.FirstAsync(u => u.Id == userId);
            (user.FirstName, user.LastName) = ("مهدی", "کاظمی");
            await users.UpdateAsync(user);
        }
        var skill = await SkillAsync("کاشی‌کاری پنل", await SkillAsync("ساختمانی پنل"));
        var page = await AppFixture.PageAsync(panel, "home/services/workers/create");
        Assert.Contains($"<option value=\"{userId}\">مهدی کاظمی</option>", page);
        Assert.Contains($"value=\"{skill}\"", page);

        var city = await app.CityAsync("تهران");
        // worker_skills is a JSON array of {value, id} pairs, and only the id is matched against
        // the stored expertise below.
        using var form = Form(("worker_userId", userId.ToString()), ("worker_fathername", "حسن"), ("worker_date_birth", "1990-05-01"),
            ("worker_marriage", "1"), ("worker_gender", "0"), ("worker_address", "تهران"),
            ("worker_residence_province_id", city.ProvinceId.ToString()), ("worker_residence_city_id", city.Id.ToString()),
            ("worker_birth_province_id", city.ProvinceId.ToString()), ("worker_birth_city_id", city.Id.ToString()),
            ("worker_skills", $"[{{\"value\":\"کاشی‌کاری پنل\",\"id\":\"{skill}\"}}]"));
        // Adds one PNG for each worker_image_ field the form expects.
        foreach (var document in new[] { "personal", "card_meli", "shenasname", "mahal_sokonat", "ghabz_ab", "kasbkar", "sana", "emza" })
            AddPng(form, "worker_image_" + document);
        Assert.True((bool)(await AppFixture.JsonAsync(await panel.PostAsync("home/services/workers/create", form)))["success"]);

        var worker = await StoredAsync<Workers>(q => q.Include(w => w.WorkerExpertise).FirstAsync(w => w.UserId == userId));
        // Marriage status and gender come back as the posted numbers, and exactly one expertise
        // row links the worker to the skill.
        Assert.Equal((1, 0, skill), (worker.MarriageStatus, worker.Gender, Assert.Single(worker.WorkerExpertise).WorkerSkillId));
        Assert.Contains("مهدی کاظمی", await AppFixture.PageAsync(panel, "home/services/workers"));
        var show = await AppFixture.PageAsync(panel, $"home/services/workers/{worker.Id}/show");
        Assert.Contains("<li>کاشی‌کاری پنل</li>", show);
        // SignImageUrl is a bare file name under the KYC attachments folder. The show page must
        // link to it, and the file must be served.
        Assert.Contains("/storage/Content/KycAttachments/" + worker.SignImageUrl, show);
        Assert.Equal(HttpStatusCode.OK, (await panel.GetAsync("/storage/Content/KycAttachments/" + worker.SignImageUrl)).StatusCode);

        Assert.Contains("value=\"حسن\"", await AppFixture.PageAsync(panel, $"home/services/workers/{worker.Id}/edit"));
        // The update posts to the worker's own URL and carries no image or skill fields.
        using var update = Form(("worker_userId", userId.ToString()), ("worker_fathername", "حسین"), ("worker_date_birth", "1990-05-01"),
            ("worker_marriage", "0"), ("worker_gender", "1"), ("worker_address", "کرج"),
            ("worker_residence_province_id", city.ProvinceId.ToString()), ("worker_residence_city_id", city.Id.ToString()),
            ("worker_birth_province_id", city.ProvinceId.ToString()), ("worker_birth_city_id", city.Id.ToString()));
        Assert.True((bool)(await AppFixture.JsonAsync(await panel.PostAsync($"home/services/workers/{worker.Id}", update)))["success"]);
        var updated = await StoredAsync<Workers>(q => q.FirstAsync(w => w.Id == worker.Id));
        // SignImageUrl must equal its value from before the update, so an update posted without
        // files keeps the stored documents.
        Assert.Equal(("حسین", 0, 1, worker.SignImageUrl), (updated.FatherName, updated.MarriageStatus, updated.Gender, updated.SignImageUrl));
    }

    [Fact]
    public async Task AnExpertIsRejectedOnlyWithAReason()
    {
        var panel = await app.PanelAsync();
        var userId = await AppFixture.UserIdAsync(await app.SignInAsync("00989380000002"));
        var city = await app.CityAsync("تهران");
        Workers worker;
        using (var scope = app.Services.CreateScope())
            worker = await app.Service<IRepository<Workers>>(scope).AddAsync(new Workers { UserId = userId, FirstName = "رضا", ProvinceId = city.ProvinceId, CityId = city.Id });

        // Status 2 with an empty reason is refused with success false and a message, and the
        // stored status must not change.
        var refused = await AppFixture.JsonAsync(await panel.PostAsync($"home/services/workers/{worker.Id}/Status", AppFixture.Form(("worker_status", "2"), ("worker_reason", ""))));
        Assert.Equal((false, "لطفا دلیل رد شدن یا تایید نکردن را بنویسید"), ((bool)refused["success"], (string)refused["message"]));
        Assert.Equal(0, (await StoredAsync<Workers>(q => q.FirstAsync(w => w.Id == worker.Id))).Status);

        // With a reason given, the rejection succeeds, the show page labels the new status, and
        // the reason is stored on the row.
        var rejected = await panel.PostAsync($"home/services/workers/{worker.Id}/Status", AppFixture.Form(("worker_status", "2"), ("worker_reason", "مدارک ناخوانا")));
        Assert.True((bool)(await AppFixture.JsonAsync(rejected))["success"]);
        Assert.Contains("<dd id=\"status\">ردشده</dd>", await AppFixture.PageAsync(panel, $"home/services/workers/{worker.Id}/show"));
        var stored = await StoredAsync<Workers>(q => q.FirstAsync(w => w.Id == worker.Id));
        Assert.Equal((2, "مدارک ناخوانا"), (stored.Status, stored.RejectionReason));

        // Accepting with status 1 needs no reason: the same empty reason that was refused for
        // status 2 is accepted here.
        var accepted = await panel.PostAsync($"home/services/workers/{worker.Id}/Status", AppFixture.Form(("worker_status", "1"), ("worker_reason", "")));
        Assert.True((bool)(await AppFixture.JsonAsync(accepted))["success"]);
        Assert.Equal(1, (await StoredAsync<Workers>(q => q.FirstAsync(w => w.Id == worker.Id))).Status);
    }
}

/*
 * Checks how building charges turn into unit bills. Charges are created and edited through the
 * manager API, the scheduled jobs are run on demand with app.InvokeAsync, and the resulting
 * UserPayment rows are read straight from the repository. BuildingWithResidentsAsync builds a
 * building whose units each have a resident, and other test classes reuse it. Dates are anchored
 * to today in Tehran so the jobs treat the charges as due, and PersianDate sends that day in the
 * Persian calendar where it can. Rows the API cannot create, such as paid bills or old bills, are
 * inserted directly.
 */
using System.Globalization;
using System.Net;
using System.Net.Http.Json;
using System.Text.RegularExpressions;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using Symero.Apart.Data.Repositories;
using Symero.Apart.Domain.Building;
using Symero.Apart.Domain.Charge;
using Symero.Apart.Domain.Notification;
using Symero.Apart.Domain.Payments;
using Symero.Apart.Domain.Sms;
using Symero.Apart.Presentation.Schedules;
using Xunit;

namespace SymeroApart.Tests;

/// <summary>
/// Shares the App collection's host and database with the admin tests, so state carries over
/// between tests; that is why each test uses its own phone prefix.
/// </summary>
[Collection("App")]
public class BillingTests(AppFixture app)
{
    /// <summary>
    /// Computed once per run from UtcNow in the Asia/Tehran zone, so every expectation in this
    /// class works from the same calendar day.
    /// </summary>
    private static readonly DateTime TehranToday =
        TimeZoneInfo.ConvertTimeFromUtc(DateTime.UtcNow, TimeZoneInfo.FindSystemTimeZoneById("Asia/Tehran")).Date;

    /// <summary>The date as the app sends a Persian one, where the day also exists in the Gregorian month.</summary>
    private static string PersianDate(DateTime date)
    {
        var calendar = new PersianCalendar();
        var persian = $"{calendar.GetYear(date):0000}-{calendar.GetMonth(date):00}-{calendar.GetDayOfMonth(date):00}";
        // For a Persian month 02 with day 30, the text ends in -02-30, which TryParse rejects, so
        // the Gregorian yyyy-MM-dd form is sent instead.
        return DateTime.TryParse(persian, out _) ? persian : date.ToString("yyyy-MM-dd");
    }

    /// <summary>A building with one unit per (meterage, people) pair, each with its own resident.</summary>
    internal static async Task<(HttpClient Manager, Guid BuildingId, Guid[] Units, string[] Residents)> BuildingWithResidentsAsync(AppFixture app,
        string prefix, params (int Meterage, int People)[] units)
    {
        // The manager's number is the prefix plus 00, and residents get the prefix plus 01, 02 and
        // so on; an eleven-digit prefix thus yields thirteen-digit numbers.
        var manager = await app.SignInAsync(prefix + "00");
        var buildingId = await app.CreateBuildingAsync(manager, "برج " + prefix);
        var unitIds = new List<Guid>();
        var residents = new List<string>();
        for (var i = 0; i < units.Length; i++)
        {
            // Units are named from 1 upward and placed on floor i, and the API answers with
            // createdUnitId.
            var created = await AppFixture.JsonAsync(await manager.PostAsJsonAsync("api/v1/Unit",
                new { buildingId, name = $"{i + 1}", meterage = units[i].Meterage, floor = i }));
            unitIds.Add((Guid)created["createdUnitId"]);
            residents.Add($"{prefix}{i + 1:00}");
            // Records the unit's head count, which the person share multiplies by.
            await manager.PutAsJsonAsync($"api/v1/Unit/SetUnitResident/{unitIds[i]}/", new { mobile = residents[i], totalResidentsInUnit = units[i].People });
        }
        return (manager, buildingId, unitIds.ToArray(), residents.ToArray());
    }

    /// <summary>
    /// Returns the id of every cost type the API lists.
    /// </summary>
    private async Task<Guid[]> CostTypesAsync(HttpClient client) =>
        (await AppFixture.JsonAsync(await client.GetAsync("api/v1/ChargeInfo/CostType"))).Select(c => (Guid)c["id"]).ToArray();

    private async Task<List<UserPayment>> PaymentsAsync(Guid buildingId)
    {
        using var scope = app.Services.CreateScope();
        // Reads all of the building's payments, smallest amount first.
        return await app.Service<IRepository<UserPayment>>(scope).TableNoTracking.Where(p => p.BuildingId == buildingId).OrderBy(p => p.Amount).ToListAsync();
    }

    [Fact]
    public async Task MonthlyChargeIsCreatedFromPersianDatesUpdatedAndDeletedUntilPaid()
    {
        var (manager, buildingId, _, _) = await BuildingWithResidentsAsync(app, "00989170000", (80, 1));
        var costTypes = await CostTypesAsync(manager);
        // At least one real cost type must exist, because charges are posted with the first two.
        Assert.Contains(costTypes, c => c != Guid.Empty);
        var charge = new
        {
            title = "شارژ", buildingId, amount = 500000, periodOfTime = 1, chargeShareType = "equal", costTypes = costTypes.Take(2),
            monthlyPaymentAtUtc = "1405-01-01", deadlineAtUtc = "1405-01-10"
        };

        // Dates are posted in the Persian calendar and stored in Gregorian form. The deadline
        // falls nine days after the start, which differentOfTimeDay records.
        var id = (Guid)(await AppFixture.JsonAsync(await manager.PostAsJsonAsync("api/v1/ChargeInfo", charge)))["insertedId"];
        BuildingChargeInfo stored;
        using (var scope = app.Services.CreateScope())
            stored = await app.Service<IRepository<BuildingChargeInfo>>(scope).TableNoTracking.FirstAsync(c => c.Id == id);
        Assert.Equal((new DateTime(2026, 3, 21), new DateTime(2026, 3, 21), new DateTime(2026, 3, 30), 9),
            (stored.MonthlyPaymentAtUtc, stored.periodOfTimeAtUtc, stored.DeadlineAtUtc, stored.differentOfTimeDay));

        // with copies the anonymous object and changes only the listed properties; this time the
        // dates are sent in Gregorian form.
        var updated = await manager.PutAsJsonAsync($"api/v1/ChargeInfo/{id}", charge with { title = "شارژ نو", amount = 600000, monthlyPaymentAtUtc = "2026-04-01", deadlineAtUtc = "2026-04-05" });
        Assert.Equal(id, (Guid)(await AppFixture.JsonAsync(updated))["insertedId"]);
        var charges = (await AppFixture.JsonAsync(await manager.GetAsync($"api/v1/Building/{buildingId}")))["buildingChargeInfos"]!;
        // periodOfTimeAtUtc follows the new start date, and both cost types survive the update.
        Assert.Equal(("شارژ نو", 600000m, new DateTime(2026, 4, 1)), ((string)Assert.Single(charges)["title"], (decimal)charges[0]!["amount"], (DateTime)charges[0]!["periodOfTimeAtUtc"]));
        Assert.Equal(2, charges[0]!["costTypeBuildingCharge"]!.Count());

        using (var scope = app.Services.CreateScope())
        {
            var payments = app.Service<IRepository<UserPayment>>(scope);
            // A paid payment on the charge, inserted directly, makes its delete answer 400.
            // Removing that payment lets the delete through.
            await payments.AddAsync(new UserPayment { UserId = await AppFixture.UserIdAsync(manager), BuildingChargeInfoId = id, BuildingId = buildingId, Amount = 600000, IsPaid = true });
        }
        Assert.Equal(HttpStatusCode.BadRequest, (await manager.DeleteAsync($"api/v1/ChargeInfo/{id}")).StatusCode);
        using (var scope = app.Services.CreateScope())
            await app.Service<IRepository<UserPayment>>(scope).Table.Where(p => p.BuildingChargeInfoId == id).ExecuteDeleteAsync();
        Assert.Equal(HttpStatusCode.OK, (await manager.DeleteAsync($"api/v1/ChargeInfo/{id}")).StatusCode);
    }

    [Fact]
    public async Task BillingJobSharesTheChargeAsItSaysAndMovesItsDateOn()
    {
        // Unit 0 is 80 m² with three people, and unit 1 is 120 m² with one person.
        var (manager, buildingId, units, residents) = await BuildingWithResidentsAsync(app, "00989170001", (80, 3), (120, 1));
        var costTypes = await CostTypesAsync(manager);
        // Each charge starts today in Tehran with a deadline ten days later, so the job bills it
        // on this run.
        async Task<Guid> ChargeAsync(string share, int amount, int months) => (Guid)(await AppFixture.JsonAsync(await manager.PostAsJsonAsync("api/v1/ChargeInfo", new
        {
            title = share, buildingId, amount, periodOfTime = months, chargeShareType = share, costTypes = costTypes.Take(1),
            monthlyPaymentAtUtc = PersianDate(TehranToday), deadlineAtUtc = PersianDate(TehranToday.AddDays(10))
        })))["insertedId"];
        var equal = await ChargeAsync("equal", 1000000, 1);
        var person = await ChargeAsync("person", 100000, 1);
        var square = await ChargeAsync("square", 1000, 2);
        var none = await ChargeAsync("private", 999, 1);
        var large = await ChargeAsync("square", 30000000, 1);

        // Running the job twice checks that it does not bill the same period again: each Bill
        // lookup below uses Single and would throw on a duplicate.
        await app.InvokeAsync<CreateUnpaidUserPaymentFromChargeInfoSchedule>();
        await app.InvokeAsync<CreateUnpaidUserPaymentFromChargeInfoSchedule>();

        var payments = await PaymentsAsync(buildingId);
        // The equal charge splits 1,000,000 into 500,000 per unit. The person charge multiplies
        // 100,000 by the head counts 3 and 1. The square charge multiplies by meterage and by the
        // two-month period: 80×1000×2 = 160,000 and 120×1000×2 = 240,000.
        decimal Bill(Guid charge, int unit) => payments.Single(p => p.BuildingChargeInfoId == charge && p.UnitId == units[unit]).Amount;
        Assert.Equal((500000m, 500000m), (Bill(equal, 0), Bill(equal, 1)));
        Assert.Equal((300000m, 100000m), (Bill(person, 0), Bill(person, 1)));
        Assert.Equal((160000m, 240000m), (Bill(square, 0), Bill(square, 1)));
        // 30,000,000 × 80 = 2,400,000,000, which is above Int32.MaxValue, so this amount comes out
        // right only if the share is not computed in 32-bit integers.
        Assert.Equal(2400000000m, Bill(large, 0));
        // A private charge bills no unit.
        Assert.DoesNotContain(payments, p => p.BuildingChargeInfoId == none);
        // Every bill takes its deadline from its charge, ten days after today.
        Assert.All(payments, p => Assert.Equal(TehranToday.AddDays(10), p.DeadlineAtUtc!.Value.Date));

        // The last SMS to the second resident carries a short link, and the number in that link
        // must be one of the bills' DisplayId values.
        var link = Regex.Match(AppFixture.LastSms(residents[1]), @"/sl/p/(\d+)").Groups[1].Value;
        Assert.Contains(payments, p => p.DisplayId.ToString() == link);
        using var scope = app.Services.CreateScope();
        var charges = app.Service<IRepository<BuildingChargeInfo>>(scope).TableNoTracking;
        // After billing, each charge's period date moves on by its own length: two months for the
        // square charge, and one month for the private one even though it billed nothing.
        Assert.Equal(TehranToday.AddMonths(2), (await charges.FirstAsync(c => c.Id == square)).periodOfTimeAtUtc);
        Assert.Equal(TehranToday.AddMonths(1), (await charges.FirstAsync(c => c.Id == none)).periodOfTimeAtUtc);
    }

    [Fact]
    public async Task CustomChargeBillsEachUnitItsOwnAmount()
    {
        var (manager, buildingId, units, residents) = await BuildingWithResidentsAsync(app, "00989170002", (80, 1), (90, 1));
        // An ordinary equal charge of 100,000 starting today, so the ordinary job later bills each
        // of the two units 50,000.
        await AppFixture.JsonAsync(await manager.PostAsJsonAsync("api/v1/ChargeInfo", new
        {
            title = "شارژ", buildingId, amount = 100000, periodOfTime = 1, chargeShareType = "equal", costTypes = (await CostTypesAsync(manager)).Take(1),
            monthlyPaymentAtUtc = TehranToday.ToString("yyyy-MM-dd"), deadlineAtUtc = TehranToday.AddDays(5).ToString("yyyy-MM-dd")
        }));
        // A custom charge carries per-unit amounts instead of one shared amount.
        var charge = new
        {
            title = "پارکینگ", buildingId, amount = 0, periodOfTime = 1, chargeShareType = "private", costTypes = Array.Empty<Guid>(),
            monthlyPaymentAtUtc = "1405-01-01", deadlineAtUtc = "1405-01-10",
            units = new[] { new { unitId = units[0], amount = 50000 }, new { unitId = units[1], amount = 70000 } }
        };
        Assert.Equal(HttpStatusCode.OK, (await manager.PostAsJsonAsync("api/v1/ChargeInfo/CustomCharge", charge)).StatusCode);
        var id = (Guid)(await AppFixture.JsonAsync(await manager.GetAsync($"api/v1/Building/{buildingId}")))["buildingChargeInfos"]!.Single(c => (string)c["title"] == "پارکینگ")["id"];

        // The update moves the charge to today and lists only unit 1 at 75,000, so unit 0's entry
        // must disappear rather than keep its 50,000.
        var update = charge with
        {
            monthlyPaymentAtUtc = TehranToday.ToString("yyyy-MM-dd"), deadlineAtUtc = TehranToday.AddDays(5).ToString("yyyy-MM-dd"),
            units = new[] { new { unitId = units[1], amount = 75000 } }
        };
        Assert.Equal(HttpStatusCode.OK, (await manager.PutAsJsonAsync($"api/v1/ChargeInfo/CustomCharge/{id}", update)).StatusCode);
        // Only the custom job runs at this point, so the single bill shows it billed neither unit
        // 0 nor the ordinary charge.
        await app.InvokeAsync<CreateUnpaidUserPaymentFromCustomChargeInfoSchedule>();

        var bill = Assert.Single(await PaymentsAsync(buildingId));
        Assert.Equal((units[1], 75000m, false, id), (bill.UnitId!.Value, bill.Amount, bill.IsPaid, bill.BuildingChargeInfoId));
        Assert.Contains($"/sl/p/{bill.DisplayId}", AppFixture.LastSms(residents[1]));
        // The ordinary job then adds its two 50,000 bills beside the 75,000 one.
        await app.InvokeAsync<CreateUnpaidUserPaymentFromChargeInfoSchedule>();
        Assert.Equal(2, (await PaymentsAsync(buildingId)).Count(p => p.Amount == 50000m));

        using var scope = app.Services.CreateScope();
        var bills = app.Service<IRepository<UserPayment>>(scope).Table.Where(p => p.Id == bill.Id);
        // While the custom bill is marked paid, the charge cannot be deleted and its per-unit rows
        // stay. Once that one bill is removed, the delete succeeds and takes the per-unit rows
        // with it.
        await bills.ExecuteUpdateAsync(p => p.SetProperty(b => b.IsPaid, true));
        Assert.Equal(HttpStatusCode.BadRequest, (await manager.DeleteAsync($"api/v1/ChargeInfo/{id}")).StatusCode);
        Assert.True(await app.Service<IRepository<CustomBuildingUnitsChargeInfo>>(scope).TableNoTracking.AnyAsync(c => c.BuildingId == buildingId));
        Assert.Equal(1, await bills.ExecuteDeleteAsync());
        Assert.Equal(HttpStatusCode.OK, (await manager.DeleteAsync($"api/v1/ChargeInfo/{id}")).StatusCode);
        Assert.False(await app.Service<IRepository<CustomBuildingUnitsChargeInfo>>(scope).TableNoTracking.AnyAsync(c => c.BuildingId == buildingId));
    }

    [Fact]
    public async Task CustomChargeJobPassesARowNoChargeOwnsAndALastYearBill()
    {
        var (manager, buildingId, units, residents) = await BuildingWithResidentsAsync(app, "00993550030", (80, 1));
        // Builds a custom charge with one unit at 60,000, starting on the given day, with a
        // deadline five days later.
        object Custom(string share, DateTime date) => new
        {
            title = share, buildingId, amount = 0, periodOfTime = 1, chargeShareType = share, costTypes = Array.Empty<Guid>(),
            monthlyPaymentAtUtc = date.ToString("yyyy-MM-dd"), deadlineAtUtc = date.AddDays(5).ToString("yyyy-MM-dd"),
            units = new[] { new { unitId = units[0], amount = 60000 } }
        };
        // An equal-share custom charge dated a month back sits beside a private one dated today.
        Assert.Equal(HttpStatusCode.OK, (await manager.PostAsJsonAsync("api/v1/ChargeInfo/CustomCharge", Custom("equal", TehranToday.AddMonths(-1)))).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await manager.PostAsJsonAsync("api/v1/ChargeInfo/CustomCharge", Custom("private", TehranToday))).StatusCode);
        var id = (Guid)(await AppFixture.JsonAsync(await manager.GetAsync($"api/v1/Building/{buildingId}")))["buildingChargeInfos"]!.Single(c => (string)c["title"] == "private")["id"];
        var residentId = await AppFixture.UserIdAsync(await app.SignInAsync(residents[0]));
        // A paid bill for the private charge, created a year ago, must not count as this period's
        // bill.
        using (var scope = app.Services.CreateScope())
            await app.Service<IRepository<UserPayment>>(scope).AddAsync(new UserPayment
            {
                UserId = residentId, BuildingId = buildingId, UnitId = units[0], BuildingChargeInfoId = id, Amount = 60000, IsPaid = true, CreatedAtUtc = TehranToday.AddYears(-1)
            });

        await app.InvokeAsync<CreateUnpaidUserPaymentFromCustomChargeInfoSchedule>();

        // The job must produce exactly one unpaid bill for the private charge.
        Assert.Single(await PaymentsAsync(buildingId), p => !p.IsPaid && p.BuildingChargeInfoId == id);
    }

    [Fact]
    public async Task ReminderJobRemindsUnpaidChargesByNotificationAndAllowedSms()
    {
        var (manager, buildingId, units, residents) = await BuildingWithResidentsAsync(app, "00989170003", (80, 1));
        var resident = await app.SignInAsync(residents[0]);
        var residentId = await AppFixture.UserIdAsync(resident);
        // The old charge's start and deadline both lie a month back.
        var chargeId = (Guid)(await AppFixture.JsonAsync(await manager.PostAsJsonAsync("api/v1/ChargeInfo", new
        {
            title = "شارژ قدیم", buildingId, amount = 1000, periodOfTime = 1, chargeShareType = "equal", costTypes = (await CostTypesAsync(manager)).Take(1),
            monthlyPaymentAtUtc = TehranToday.AddMonths(-1).ToString("yyyy-MM-dd"), deadlineAtUtc = TehranToday.AddMonths(-1).ToString("yyyy-MM-dd")
        })))["insertedId"];
        using (var scope = app.Services.CreateScope())
        {
            // This payment has no deadline of its own; only its charge's deadline is past.
            await app.Service<IRepository<UserPayment>>(scope).AddAsync(new UserPayment
            {
                UserId = residentId, BuildingId = buildingId, UnitId = units[0], BuildingChargeInfoId = chargeId, Amount = 1000, CreatedAtUtc = DateTime.Now
            });
            // The allowance lets the reminder for this user and building go out by SMS.
            await app.Service<IRepository<SendSmsAllowance>>(scope).AddAsync(new SendSmsAllowance { UserId = residentId, BuildingId = buildingId });
            // A second charge whose payment is due five days from now is not yet due, so it must
            // get no reminder.
            var notDue = await app.Service<IRepository<BuildingChargeInfo>>(scope).AddAsync(new BuildingChargeInfo { BuildingId = buildingId, Title = "شارژ تازه", ChargeShareType = "equal" });
            await app.Service<IRepository<UserPayment>>(scope).AddAsync(new UserPayment
            {
                UserId = residentId, BuildingId = buildingId, UnitId = units[0], BuildingChargeInfoId = notDue.Id, Amount = 2000, DeadlineAtUtc = TehranToday.AddDays(5)
            });
        }

        await app.InvokeAsync<SendNotificationForDelayedUserPaymentSchedule>();

        // Both the SMS and the notification must name the overdue charge's title.
        Assert.Contains("شارژ قدیم", AppFixture.LastSms(residents[0]));
        using (var scope = app.Services.CreateScope())
        {
            var notifications = app.Service<IRepository<Notification>>(scope).TableNoTracking.Where(n => n.UserId == residentId);
            Assert.True(await notifications.AnyAsync(n => n.Description.Contains("شارژ قدیم")));
            Assert.False(await notifications.AnyAsync(n => n.Description.Contains("شارژ تازه")));
        }
    }
}

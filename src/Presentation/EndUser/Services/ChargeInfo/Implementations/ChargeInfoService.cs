using Common;
using Microsoft.EntityFrameworkCore;
using Symero.Apart.Domain.Building;
using Symero.Apart.Domain.Charge;
using Symero.Apart.Presentation.EndUser.Services.ChargeInfo.Contracts;
using Symero.Apart.Presentation.Models.ChargeInfo;
using Symero.Apart.WebInfra.CustomConverterFactory;

namespace Symero.Apart.Presentation.EndUser.Services.ChargeInfo.Implementations;

public class ChargeInfoService : IChargeInfoService, IScopedDependency
{
    private readonly IRepository<BuildingChargeInfo> _buildingChargeInfoRepository;
    private readonly IRepository<CostType> _costTypeRepository;
    private readonly IRepository<Domain.Building.Building> _buildingRepository;

    public ChargeInfoService(IRepository<BuildingChargeInfo> buildingChargeInfoRepository,
        IRepository<CostType> costTypeRepository,
        IRepository<Domain.Building.Building> buildingRepository)
    {
        _buildingChargeInfoRepository = buildingChargeInfoRepository;
        _costTypeRepository = costTypeRepository;
        _buildingRepository = buildingRepository;
    }

    public async Task<Guid> CreateAsync(ChargeInfoCreateApiRequestModel model, string managerUserId,
        CancellationToken cancellationToken)
    {
        // The building must exist and a manager caller must be one of its managers. Otherwise, or if
        // the building is not found, the request fails with invalid_building, so non-managers cannot
        // tell whether a building exists.
        var building = (await _buildingRepository.Table
                .Include(p => p.Managers)
                .Include(p => p.Units)
                .FirstOrDefaultAsync(
                    p => p.Id == model.BuildingId &&
                         (managerUserId == null || p.Managers.Any(p => p.UserId.ToString() == managerUserId)),
                    cancellationToken))
            ?? throw new BadRequestException(Translate.invalid_building);

        // At least one cost type id is required, but the ids are not checked until the loop below.
        if (model.CostTypes.Count == 0)
            throw new BadRequestException(Translate.reason_for_register_sharje);

        string? deadlineAtUtc = null;
        string? monthlyPaymentAtUtc = null;

        // Only the deadline string is checked for the Persian calendar, and the answer then
        // applies to both dates. A Persian deadline paired with a Gregorian payment date would
        // send a Gregorian string to the Persian converter.
        var isPersian = GregorianDateConvert.IsPersianDate(model.DeadlineAtUtc.ToString());

        // The flag is a string compared to the exact literal "perisan". Any other value, including
        // a different spelling, falls through to the Gregorian branch.
        if (isPersian == "perisan")
        {
            deadlineAtUtc = GregorianDateConvert.ToGregorianDateString(model.DeadlineAtUtc.ToString());
            monthlyPaymentAtUtc = GregorianDateConvert.ToGregorianDateString(model.MonthlyPaymentAtUtc.ToString());

        }
        else
        {
            deadlineAtUtc = model.DeadlineAtUtc.ToString();
            monthlyPaymentAtUtc = model.MonthlyPaymentAtUtc.ToString();

        }

        // DateTime.Parse uses the server's current culture and throws FormatException on text it
        // cannot read, so a bad date fails the request rather than returning a validation error.
        var deadlineAt = DateTime.Parse(deadlineAtUtc);
        var monthlyPaymentAt = DateTime.Parse(monthlyPaymentAtUtc);

        // Only whole dates are compared, so times of day are ignored. For example, a deadline of
        // 2024-03-20 and a payment date of 2024-03-05 give 15. A deadline before the payment date
        // gives a negative number, which is stored as is.
        TimeSpan differenceOfTime = deadlineAt.Date - monthlyPaymentAt.Date;
        int differenceOfTimeDay = differenceOfTime.Days;
        var buildingChargeInfo = new BuildingChargeInfo
        {
            Title = model.Title,
            Amount = model.Amount,
            BuildingId = building.Id,
            MonthlyPaymentAtUtc = monthlyPaymentAt,
            periodOfTime = model.periodOfTime,
            periodOfTimeAtUtc = monthlyPaymentAt,
            ChargeShareType = model.ChargeShareType,
            DeadlineAtUtc = deadlineAt,
            differentOfTimeDay = differenceOfTimeDay,

        };
        buildingChargeInfo.CostTypeBuildingCharge = new List<CostTypeBuildingCharge>();

        // Ids with no matching cost type are skipped. If every id is unknown, the charge is still
        // saved with no cost types, even though an empty list was rejected earlier. A repeated id
        // adds the same cost type twice.
        foreach (var costTypeId in model.CostTypes)
        {
            var costType = await _costTypeRepository.Table
                .FirstOrDefaultAsync(p => p.Id == costTypeId);
            if (costType != null)
            {
                buildingChargeInfo.CostTypeBuildingCharge.Add(new()
                {
                    CostType = costType,
                });
            }
                
        }
        // The charge and its cost-type links are saved together in one add, through the navigation
        // collection.
        await _buildingChargeInfoRepository.AddAsync(buildingChargeInfo);

        return buildingChargeInfo.Id;
    }
}

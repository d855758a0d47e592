/*
 * Records a new payment as unpaid from a request model and returns the new row's Id. The service
 * takes its repository from the constructor and holds no other state between calls.
 */
using Common;
using Symero.Apart.Domain.Payments;
using Symero.Apart.Presentation.EndUser.Services.Unit.Contracts;
using Symero.Apart.Presentation.EndUser.Services.Unit.Models.UserPayment;

namespace Symero.Apart.Presentation.EndUser.Services.Unit.Implementations;

public class UserPaymentService : IUserPaymentService, IScopedDependency
{
    private readonly IRepository<UserPayment> _userPaymentRepository;

    public UserPaymentService(IRepository<UserPayment> userPaymentRepository)
    {
        _userPaymentRepository = userPaymentRepository;
    }

    public async Task<Guid> CreateUserPaymentAsync(CreateUserPaymentServiceRequestModel model,

        CancellationToken cancellationToken)
    {
        // IsPaid is always false here, whatever the request says. Every other field is copied from
        // the model as given, with no null or range checks.
        var userPayment = new UserPayment
        {
            IsPaid = false,
            Amount = model.Amount,
            PayBy = model.PayBy,
            UnitId = model.UnitId,
            BuildingId = model.BuildingId,
            ResidentCostForUnitId = model.ResidentCostForUnitId,
            BuildingChargeInfoId = model.BuildingChargeInfoId,
            CustomBuildingUnitsChargeInfoId = model.CustomBuildingUnitsChargeInfoId,
            UserId = model.UserId,
            UserPaymentSource = model.UserPaymentSource
        };
        await
            _userPaymentRepository.AddAsync(userPayment);

        // The Id is read only after AddAsync completes, so it is whatever the entity holds once
        // the repository has added it.
        return userPayment.Id;


    }
}

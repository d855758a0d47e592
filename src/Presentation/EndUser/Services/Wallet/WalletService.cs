/*
 * Computes wallet balances and totals by summing UserPayment amounts, and creates withdraw
 * requests from what a user has left. Building figures filter payments by building, type, source
 * and paid state. A user's balance is deposits and received transfers, minus automatic order
 * withdrawals and paid withdraw requests. SetTotalWalletOutgoingAsync builds on
 * GetWalletUserBalanceAsync, subtracts unpaid requests so those funds are not requested again, and
 * records a request for everything above a 10000 reserve. Most payment queries read without
 * tracking, bypass global query filters and then exclude soft-deleted rows by hand.
 */
using Microsoft.EntityFrameworkCore;
using Common;
using Common.Exceptions;
using Symero.Apart.Data.Repositories;
using Symero.Apart.Domain.Payments;
using Symero.Apart.Domain.Withdraw;
using Symero.Apart.Presentation.EndUser.Services.Wallet.Models;

namespace Symero.Apart.Presentation.EndUser.Services.Wallet;

public class WalletService : IWalletService, IScopedDependency
{
    private readonly IRepository<UserPayment> _userPaymentRepository;
    private readonly IRepository<WithdrawRequest> _withdrawRequestRepository;
    private readonly IRepository<Entities.User> _userRepository;

    public WalletService(IRepository<UserPayment> userPaymentRepository, IRepository<WithdrawRequest> withdrawRequestRepository, IRepository<Entities.User> userRepository)
    {
        _userPaymentRepository = userPaymentRepository;
        _withdrawRequestRepository = withdrawRequestRepository;
        _userRepository = userRepository;
    }

    /// <summary>
    /// Building balance is paid deposits minus paid settled transfers, excluding soft-deleted rows
    /// explicitly because query filters are ignored.
    /// </summary>
    public async Task<decimal> GetWalletBuildingBalanceAsync(Guid BuildingId)
    {
        // Sum is the synchronous LINQ operator, so the query runs in the database before the
        // method returns.
        var totalWalletIncoming = _userPaymentRepository
            .TableNoTracking
            .IgnoreQueryFilters()
            .Where(p => p.IsPaid && p.UserPaymentType == UserPaymentType.Deposit && p.BuildingId == BuildingId && p.IsDeleted == false)
            .Sum(p => p.Amount);

        // When no row matches, the decimal Sum yields 0, so a building with no payments reports a
        // balance of 0.
        var totalWalletOutGoing = _userPaymentRepository
            .TableNoTracking
            .IgnoreQueryFilters()
            .Where(p => p.IsPaid && p.TransferPaymentId != null && p.UserPaymentType == UserPaymentType.Transfer && p.BuildingId == BuildingId && p.IsDeleted == false)
            .Sum(p => p.Amount);

        return totalWalletIncoming - totalWalletOutGoing;
    }

    /// <summary>
    /// Counts only paid deposits for the building and, unlike GetWalletBuildingBalanceAsync,
    /// subtracts nothing.
    /// </summary>
    public async Task<decimal> GetWalletBuildingBalanceForTotalOnlineAsync(Guid BuildingId)
    {
        return _userPaymentRepository
            .TableNoTracking
            .IgnoreQueryFilters()
            .Where(p => p.IsPaid == true && p.UserPaymentType == UserPaymentType.Deposit)
            .Where(p => p.BuildingId == BuildingId)
            .Where(p => p.IsDeleted == false)
            .Sum(p => p.Amount);
    }

    /// <summary>
    /// Has the same shape as the online total, but selects the Cash payment type instead of
    /// Deposit.
    /// </summary>
    public async Task<decimal> GetWalletBuildingBalanceForTotalCashAsync(Guid BuildingId)
    {
        return _userPaymentRepository
              .TableNoTracking
              .IgnoreQueryFilters()
              .Where(p => p.IsPaid == true && p.UserPaymentType == UserPaymentType.Cash)
              .Where(p => p.BuildingId == BuildingId)
              .Where(p => p.IsDeleted == false)
              .Sum(p => p.Amount);
    }


    /// <summary>
    /// Debit means amounts still owed: rows that are unpaid and have no PaymentAtUtc, of any type
    /// or source.
    /// </summary>
    public async Task<decimal> GetWalletBuildingBalanceForTotalDebitAsync(Guid BuildingId) =>
        _userPaymentRepository
            .TableNoTracking
            .IgnoreQueryFilters()
            .Where(p => p.IsPaid == false && p.PaymentAtUtc == null)
            .Where(p => p.BuildingId == BuildingId)
            .Where(p=>p.IsDeleted==false)
            .Sum(p => p.Amount);

    /// <summary>
    /// Selects by source Settlement rather than by type Transfer, and also needs a linked
    /// TransferPaymentId.
    /// </summary>
    public async Task<decimal> GetWalletBuildingBalanceForTotalTransferAsync(Guid BuildingId) =>
        _userPaymentRepository
            .TableNoTracking
            .IgnoreQueryFilters()
            .Where(p => p.IsPaid == true && p.UserPaymentSource == UserPaymentSource.Settlement)
            .Where(p => p.BuildingId == BuildingId)
            .Where(p => p.TransferPaymentId != null)
            .Where(p=>p.IsDeleted==false)
            .Sum(p => p.Amount);
    /// <summary>
    /// The two totals are queried separately and then subtracted; for example, incoming 120000 and
    /// outgoing 45000 give a balance of 75000.
    /// </summary>
    public async Task<decimal> GetWalletUserBalanceAsync(int userId)
    {
        var totalWalletIncoming = await TotalIncomingForUserAsync(userId);
        var totalWalletOutGoing = await TotalOutGoingForUserAsync(userId);

        return totalWalletIncoming - totalWalletOutGoing;
    }

    /// <summary>
    /// Incoming for a user is order deposits and top-ups not tied to a building plus paid settled
    /// transfers received.
    /// </summary>
    public async Task<decimal> TotalIncomingForUserAsync(int userId)
    {
        var totalUserIncoming = _userPaymentRepository
            .TableNoTracking
            .IgnoreQueryFilters()
            .Where(p => p.IsPaid)
            .Where(p => p.UserId == userId)
            .Where(p => p.UserPaymentType == UserPaymentType.Deposit)
            .Where(p => p.BuildingId == null)
            .Where(p => p.OrderId != null || p.UserPaymentSource == UserPaymentSource.PanelIncreaseBalance)
            .Where(p => p.IsDeleted == false)
            .Sum(p => p.Amount);

        // This query leaves the global query filters in place and has no BuildingId condition, so
        // the user's paid transfers with a TransferPaymentId count whatever building they carry.
        var totalWalletIncoming = _userPaymentRepository
                    .TableNoTracking
                    .Where(p => p.IsPaid)
                    .Where(p => p.UserId == userId)
                    .Where(p => p.TransferPaymentId != null)
                    .Where(p => p.UserPaymentType == UserPaymentType.Transfer)
                    .Sum(p => p.Amount);
        return totalUserIncoming + totalWalletIncoming;
    }

    public async Task<decimal> TotalOutGoingForUserAsync(int userId)
    {
        // Only automatic withdrawals made from order payments count here; Order != null checks the
        // navigation rather than a key column.
        var totalWalletOutGoingFromPayment = _userPaymentRepository
            .TableNoTracking
            .IgnoreQueryFilters()
            .Where(p => p.IsPaid)
            .Where(p => p.Order != null)
            .Where(p => p.UserPaymentType == UserPaymentType.withdraw && p.PayBy == PayBy.Automatic && p.UserPaymentSource == UserPaymentSource.Payment && p.UserId == userId && p.IsDeleted == false)
            .Sum(p => p.Amount);


        // Only paid withdraw requests are summed here. Unpaid ones are subtracted separately by
        // SetTotalWalletOutgoingAsync.
        var totalWalletOutGoingFromWithdrawRequest = _withdrawRequestRepository.Table
            .Where(p => p.UserId == userId && p.IsPaid)
            .Sum(p => p.Price);

        return totalWalletOutGoingFromPayment + totalWalletOutGoingFromWithdrawRequest;
    }

    /// <summary>
    /// Loads all of the user's requests into memory and maps each one; an empty list is returned
    /// when there are none.
    /// </summary>
    public async Task<List<GetWithdrawRequestsListServiceResponseModel>> GetWithdrawRequestsListAsync (int UserId)
    {
        var items = _withdrawRequestRepository
            .Table
            .Where(p => p.UserId == UserId).ToList();


        List<GetWithdrawRequestsListServiceResponseModel> list = [];

        foreach (var item in items)
        {
            list.Add(new()
            {
                Id = item.Id,
                IsPaid = item.IsPaid,
                Price = item.Price,
                CreatedAtUtc = item.CreatedAtUtc,
                UpdatedAtUtc = item.UpdatedAtUtc.GetValueOrDefault()
            });
        }  
        return list;
    }

    public async Task<decimal> SetTotalWalletOutgoingAsync(SetTotalWalletOutgoingServiceRequestModel model)
    {
        var balance = await GetWalletUserBalanceAsync(model.UserId);

        // Unpaid requests are not yet part of the outgoing total, so they must be subtracted here
        // to find what is still free to withdraw.
        var pendingWithdrawRequests = await _withdrawRequestRepository
            .TableNoTracking
            .Where(p => p.UserId == model.UserId && !p.IsPaid)
            .SumAsync(p => p.Price);

        balance -= pendingWithdrawRequests;

        // Worked example: a balance of 50000 with 15000 pending leaves 35000, which passes, and a
        // request for 25000 is stored and returned. A remainder of 10000 or less throws and stores
        // nothing.
        if (balance <= 10000)
        {
            throw new BadRequestException("مقدار دارایی کمتر از حد مجاز برای برداشت می باشد");
        }

        // The user row supplies the IBan and CardNumber that are copied onto the request.
        var user = await _userRepository.Table.Where(p => p.Id == model.UserId).FirstOrDefaultAsync();

        // The request is created unpaid, so a later call counts it as pending. Only once it is
        // paid does it reduce the balance through TotalOutGoingForUserAsync.
        await _withdrawRequestRepository.AddAsync(new WithdrawRequest
        {
            IsPaid = false,
            Price = balance - 10000,
            UserId = model.UserId,
            IBan = user.IBan,
            CardNumber = user.CardNumber
        });

        return balance - 10000;
    }
}

/*
 * Provides wallet endpoints for the signed-in user: it lists withdraw requests, totals a
 * withdrawal and texts the admins, reads user and per-building balances, files a withdraw request,
 * and moves building funds into a cash payment. Every action first loads the caller's User row by
 * matching the identity's user id string. It then passes balance work to the wallet service and
 * writes rows through the repositories. Only the transfer action opens a transaction on the shared
 * context, so that its balance check and its two inserts commit or roll back together.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Asp.Versioning;
using Common;
using Common.Exceptions;
using Data;
using Entities;
using Symero.Apart.Presentation.EndUser.Services.Wallet;
using Symero.Apart.Presentation.EndUser.Services.Wallet.Models;
using Symero.Apart.Presentation.Models.Wallet;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Swashbuckle.AspNetCore.Annotations;
using WebFramework.Api;
using Symero.Apart.Domain.Building;
using Symero.Apart.Domain.Payments;
using Symero.Apart.Domain.Withdraw;
using Symero.Apart.Services.Services.ShortMessageService;

namespace Symero.Apart.Presentation.Controllers.v1;

[ApiVersion("1")]
public class WalletController(IRepository<User> userRepository,
    IRepository<TransferPayment> transferPaymentRepository,
    IRepository<BuildingManager> buildingManagerRepository,
    IRepository<UserPayment> userPaymentRepository,
    IRepository<WithdrawRequest> withdrawRequestRepository,
    IWalletService walletService,
    IConfiguration configuration,
    ISmsSender smsSender,
    ApplicationDbContext dbContext) : BaseController
{
    /// <summary>
    /// Used only by the transfer action to turn the current UTC time into Tehran local time.
    /// FindSystemTimeZoneById throws when the controller is built if the host has no zone with this
    /// id.
    /// </summary>
    private readonly TimeZoneInfo _iranTimeZone = TimeZoneInfo.FindSystemTimeZoneById("Asia/Tehran");
    private readonly IRepository<User> _userRepository = userRepository;
    private readonly IRepository<BuildingManager> _buildingManagerRepository = buildingManagerRepository;
    private readonly IRepository<TransferPayment> _transferPaymentRepository = transferPaymentRepository;
    private readonly IRepository<UserPayment> _userPaymentRepository = userPaymentRepository;
    private readonly IWalletService _walletService = walletService;
    private readonly IConfiguration _configuration = configuration;
    private readonly ISmsSender _smsSender = smsSender;
    private readonly ApplicationDbContext _dbContext = dbContext;
    /// <summary>
    /// Read from the SiteSettings section each time the controller is built. The Withdraw action
    /// sends one text to each number in this array.
    /// </summary>
    private readonly string[] _adminMobileNumbers = configuration.GetSection("SiteSettings").Get<SiteSettings>().AdminMobileNumbers;
    private readonly IRepository<WithdrawRequest> _withdrawRequestRepository = withdrawRequestRepository;

    [HttpGet("WithdrawRequestsList")]
    public async Task<IActionResult> GetWithdrawRequestsListAsync(CancellationToken cancellationToken)
    {
        var userId = HttpContext.User.Identity.GetUserId();
        // FirstAsync throws when no user matches, so a caller with no stored user gets an error
        // rather than a null. Each action here starts with this same lookup.
        var user = await _userRepository.Table.FirstAsync(p => p.Id.ToString() == userId, cancellationToken);
        // The user's id goes to the service without the request's cancellation token.
        var transactions = await _walletService.GetWithdrawRequestsListAsync(user.Id);

        var response = new List<GetWithdrawRequestsListResponseModel>();

        foreach (var transaction in transactions)
        {
            // Copies only the id, paid flag, price and timestamps into the response. An empty
            // service result gives an empty array.
            response.Add(new GetWithdrawRequestsListResponseModel
            {
                Id = transaction.Id,
                IsPaid = transaction.IsPaid,
                Price = transaction.Price,
                CreatedAtUtc = transaction.CreatedAtUtc,
                UpdatedAtUtc = transaction.UpdatedAtUtc
            });
        }

        return Ok(response);
    }

    [HttpPost("Withdraw")]
    public async Task<IActionResult> SetTotalWalletOutgoingAsync(CancellationToken cancellationToken)
    {
        var userId = HttpContext.User.Identity.GetUserId();
        var user = await _userRepository.Table.FirstAsync(p => p.Id.ToString() == userId, cancellationToken);
        // The service records a withdrawal for the whole wallet and returns the price that goes
        // into the admin text.
        var price = await _walletService.SetTotalWalletOutgoingAsync(new SetTotalWalletOutgoingServiceRequestModel
        {
            UserId = user.Id
        });
        // The texts are sent after the service call. If a send throws, the action stops even
        // though the withdrawal call has already run. With no numbers configured, no text is sent.
        foreach (var mobile in _adminMobileNumbers)
        {
            // The loop sends once per configured admin number.
            await _smsSender.SendAsync(2959, "createWithdraw", mobile, $"یک درخواست برداشت به مبلغ {price} ثبت شد");
        }

        // The balance is read after the withdrawal, so the response shows the wallet after it.
        var balance = await _walletService.GetWalletUserBalanceAsync(user.Id);
        return Ok(balance);
    }

    [HttpGet("User/Balance")]
    public async Task<IActionResult> GetUserBalanceAsync(CancellationToken cancellationToken)
    {
        var userId = HttpContext.User.Identity.GetUserId();
        var user = await _userRepository.Table.FirstAsync(p => p.Id.ToString() == userId, cancellationToken);
        var balance = await _walletService.GetWalletUserBalanceAsync(user.Id);
        return Ok(balance);
    }

    [HttpGet("Building/Balance")]
    public async Task<IActionResult> GetBuildingBalanceAsync(CancellationToken cancellationToken)
    {
        var userId = HttpContext.User.Identity.GetUserId();
        var user = await _userRepository.Table.FirstAsync(p => p.Id.ToString() == userId, cancellationToken);
        // Loads only the buildings this user manages. Include brings in Building so that its Name
        // can go into the result.
        var buildingManagers = await _buildingManagerRepository.TableNoTracking.Include(p => p.Building)
            .Where(p => p.UserId == user.Id).ToListAsync();

        // Makes one entry for each managed building, with five balance figures awaited one after
        // another inside each lambda. Task.WhenAll starts the lambdas for all buildings and
        // returns them in list order. A user who manages no building gets an empty array.
        var result = await Task.WhenAll(buildingManagers.Select(async (p) =>
        {
            return new
            {
                p.Id,
                p.UserId,
                p.BuildingId,
                p.Building.Name,
                balance = await _walletService.GetWalletBuildingBalanceAsync(p.BuildingId),
                balanceForTotalOnline = await _walletService.GetWalletBuildingBalanceForTotalOnlineAsync(p.BuildingId),
                balanceForTotalCache = await _walletService.GetWalletBuildingBalanceForTotalCashAsync(p.BuildingId),
                balanceForTotalDebit = await _walletService.GetWalletBuildingBalanceForTotalDebitAsync(p.BuildingId),
                balanceForTotalTransfer =
                    await _walletService.GetWalletBuildingBalanceForTotalTransferAsync(p.BuildingId)
            };
        }));
        return Ok(result);
    }

    [HttpPost("wallet/Withdraw")]
    public async Task<IActionResult> SetRequestForWithdrawApi(SetRequestForWithdrawApiRequestModel model,
        CancellationToken cancellationToken)
    {
        var userId = HttpContext.User.Identity.GetUserId();
        var user = await _userRepository.Table.FirstAsync(p => p.Id.ToString() == userId, cancellationToken);

        // The price is checked before any balance is read, so zero or negative amounts never reach
        // the service.
        if (model.Price <= 0)
        {
            throw new BadRequestException("مبلغ درخواستی نامعتبر است.");
        }

        var userBalance = await _walletService.GetWalletUserBalanceAsync(user.Id);
        // Keeps 10000 in the wallet. With a balance of 25000 the limit is 15000, so 15000 passes
        // and 15001 is refused. A balance under 10000 makes the limit negative, so any positive
        // price is refused.
        var controlPrice = userBalance - 10000;
        if (model.Price > controlPrice)
        {
            throw new BadRequestException("برای فعال بودن کاربری نیاز است 10,000 در انتهای حساب موجود باشد.");
        }

        // Only records the request, and saveNow writes it at once. Nothing is taken off the
        // balance in this action.
        await _withdrawRequestRepository.AddAsync(new WithdrawRequest
        {
            UserId = user.Id,
            Price = model.Price,
            CardNumber = model.CardNumber,
            IBan = model.IBan
        }, cancellationToken, saveNow: true);

        return Ok();
    }

    [HttpPost("wallet/Transfer")]
    public async Task<IActionResult> TransferWalletAsync(TransferApiRequestModel model,
        CancellationToken cancellationToken)
    {
        // Taken once at the start and later stored as the payment time of the cash record.
        var currentUtcDateTime = DateTime.UtcNow;
        var currentIranTime = TimeZoneInfo.ConvertTimeFromUtc(currentUtcDateTime, _iranTimeZone);

        var userId = HttpContext.User.Identity.GetUserId();
        var user = await _userRepository.Table.FirstAsync(p => p.Id.ToString() == userId, cancellationToken);
        // Confirms that the caller manages the requested building. FirstOrDefaultAsync yields null
        // when there is no such pair.
        var buildingManager = await _buildingManagerRepository.TableNoTracking
            .Where(p => p.BuildingId == model.BuildingId)
            .Where(p => p.UserId == user.Id)
            .FirstOrDefaultAsync();

        // A record with a default Id is treated the same as a missing one.
        if (buildingManager is null || buildingManager.Id == default)
            throw new BadRequestException("اطلاعات مدیر ساختمان با ساختمان متناسب نیست.");

        if (model.Price <= 0)
            throw new BadRequestException("مبلغ درخواستی نامعتبر است.");

        // Serializable, so two transfers from one building cannot both pass the balance check.
        await using var transaction = await _dbContext.Database.BeginTransactionAsync(IsolationLevel.Serializable, cancellationToken);
        // Read inside the transaction so that the check and the inserts below see the same
        // balance.
        var balanceBuilding = await _walletService.GetWalletBuildingBalanceAsync(buildingManager.BuildingId);

        // A price equal to the balance is allowed. With 5000 in the building, 5000 passes and 5001
        // is refused.
        if (model.Price > balanceBuilding)
            throw new BadRequestException("مبلغ درخواستی بیشتر از  موجودی ساختمان است.");

        // Stored as already paid. saveNow writes it at once so its Id is set for the cash payment
        // below.
        var transferEntity = await _transferPaymentRepository.AddAsync(new TransferPayment
        {
            UserId = user.Id,
            Price = model.Price,
            BuildingId = model.BuildingId,
            IsPaid = true
        }, cancellationToken, saveNow: true);

        // Records the matching cash payment and points it at the transfer through
        // TransferPaymentId, so the transfer row has to be saved first for its Id to be set. Both
        // saves are in the transaction, so if this one fails the transfer row is rolled back too.
        await _userPaymentRepository.AddAsync(new UserPayment
        {
            UserId = user.Id,
            Amount = model.Price,
            BuildingId = model.BuildingId,
            TransferPaymentId = transferEntity.Id,
            UserPaymentSource = UserPaymentSource.WalletTransfer,
            UserPaymentType = UserPaymentType.TransferToCash,
            PaymentAtUtc = currentIranTime,
            PayBy = PayBy.Credit,
            IsPaid = true
        }, cancellationToken, saveNow: true);
        // Commits only after both rows are saved. If anything throws earlier, the await using
        // disposes the uncommitted transaction, which rolls both inserts back.
        await transaction.CommitAsync(cancellationToken);

        return Ok();
    }
}

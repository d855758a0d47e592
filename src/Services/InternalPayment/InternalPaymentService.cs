/*
 * Records gateway payments and later confirms them. PayAsync stores a new internal payment linked
 * to a user payment through UserPaymentId and returns its Id. UpdateRequestResultAsync adds the
 * gateway's request outcome and tracking number to that record. The verify methods then find the
 * record by tracking number and price, mark it verified and mark the linked user payment paid, so
 * they depend on the tracking number having been stored first. GetVerifiedPaymentAsync only reads,
 * and returns the user payment once both flags are set.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Symero.Apart.Data.Repositories;
using Symero.Apart.Domain;
using Symero.Apart.Domain.Payments;
using Symero.Apart.Services.Common;
using Symero.Apart.Services.Models.InternalPayment;

namespace Symero.Apart.Services.InternalPayment;

public class InternalPaymentService : IInternalPaymentService, IScopedDependency
{
    private IRepository<Domain.InternalPayment> _internalPaymentRepository;
    public IRepository<UserPayment> _userPaymentRepository;

    public InternalPaymentService()
    {
    }

    public InternalPaymentService(IRepository<Domain.InternalPayment> internalPaymentRepository,
        IRepository<UserPayment> userPaymentRepository) : this()
    {
        _internalPaymentRepository = internalPaymentRepository;
        _userPaymentRepository = userPaymentRepository;
    }


    public async Task<InternalPaymentPayResponseDto> PayAsync(InternalPaymentPayRequestDto requestDto,
        CancellationToken cancellationToken)
    {
        var internalPayment = new Domain.InternalPayment()
        {
            User = requestDto.User,
            Price = requestDto.Price,
            Gateway = requestDto.Gateway,
            UserPaymentId = requestDto.UserPaymentId,
        };

        await _internalPaymentRepository.AddAsync(internalPayment, cancellationToken);

        // The Id is read only after AddAsync completes, so the caller gets whatever key the entity
        // holds once it has been added.
        return new InternalPaymentPayResponseDto()
        {
            InternalPaymentId = internalPayment.Id
        };
    }

    public async Task UpdateRequestResultAsync(Guid internalPaymentId, bool success, long trackingNumber, string status,
        string message,
        CancellationToken cancellationToken)
    {
        // Looks the record up by its primary key. The tracking number stored here is the value the
        // verify methods later search on.
        var internalPayment =
            await _internalPaymentRepository.Table.FirstOrDefaultAsync(p => p.Id == internalPaymentId);

        internalPayment.TrackingNumber = trackingNumber;
        internalPayment.RequestResultMessage = message;
        internalPayment.RequestResultStatus = status;
        internalPayment.RequestResultIsSucceed = success;

        await _internalPaymentRepository.UpdateAsync(internalPayment, cancellationToken);
    }


    public async Task<bool> VerifyPaymentAsync(long trackingNumber, string transactionCode,
        decimal verifiedPrice, CancellationToken cancellationToken)
    {
        // Computed once per call from UtcNow. FindSystemTimeZoneById throws
        // TimeZoneNotFoundException if the host does not know the zone id.
        var iranTime = TimeZoneInfo.ConvertTimeFromUtc(DateTime.UtcNow, TimeZoneInfo.FindSystemTimeZoneById("Asia/Tehran"));

        // A match needs both the tracking number and verifiedPrice divided by ten to equal the
        // stored Price cast to int. For example, 250000 matches a stored Price of 25000, while
        // 250005 gives 25000.5 and matches nothing.
        var internalPayment = await _internalPaymentRepository.Table
            .FirstOrDefaultAsync(p =>
                p.TrackingNumber == trackingNumber &&
                (int)p.Price == verifiedPrice / 10);

        if (internalPayment is null)
            return false;

        // به‌روزرسانی internal payment
        internalPayment.IsVerified = true;
        internalPayment.TransactionCode = transactionCode;
        internalPayment.VerifiedPrice = verifiedPrice;
        // This save happens before the user payment is checked. If that lookup then fails, the
        // method returns false but the internal payment stays verified.
        await _internalPaymentRepository.UpdateAsync(internalPayment);

        // به‌روزرسانی user payment
        var userPayment = await _userPaymentRepository.Table
            .FirstOrDefaultAsync(p => p.Id == internalPayment.UserPaymentId && !p.IsPaid);

        // The !IsPaid filter makes a repeat call for an already paid user payment return false.
        // The first payment time is kept.
        if (userPayment is null)
            return false;

        userPayment.IsPaid = true;
        // This field receives Tehran local time, not UTC.
        userPayment.PaymentAtUtc = iranTime;
        userPayment.TrackingNumber = trackingNumber;
        userPayment.UserPaymentType = UserPaymentType.Virtual;
        await _userPaymentRepository.UpdateAsync(userPayment);

        return true;
    }

    /// <summary>
    /// Follows the same steps and order as VerifyPaymentAsync but also returns the updated user
    /// payment. Either failed lookup yields (false, null).
    /// </summary>
    public async Task<(bool IsVerified, UserPayment UserPayment)> VerifyPaymentWithResponseAsync(long trackingNumber,
        string transactionCode,
        decimal verifiedPrice, CancellationToken cancellationToken)
    {
        var iranTime = TimeZoneInfo.ConvertTimeFromUtc(DateTime.UtcNow, TimeZoneInfo.FindSystemTimeZoneById("Asia/Tehran"));

        var internalPayment = await _internalPaymentRepository.Table
            .FirstOrDefaultAsync(p =>
                p.TrackingNumber == trackingNumber &&
                (int)p.Price == verifiedPrice / 10);

        if (internalPayment is null)
            return (false, null);

        // به‌روزرسانی internal payment
        internalPayment.IsVerified = true;
        internalPayment.TransactionCode = transactionCode;
        internalPayment.VerifiedPrice = verifiedPrice;
        await _internalPaymentRepository.UpdateAsync(internalPayment);

        // به‌روزرسانی user payment
        var userPayment = await _userPaymentRepository.Table
            .FirstOrDefaultAsync(p => p.Id == internalPayment.UserPaymentId && !p.IsPaid);

        if (userPayment is null)
            return (false, null);

        userPayment.IsPaid = true;
        userPayment.PaymentAtUtc = iranTime;
        userPayment.TrackingNumber = trackingNumber;
        userPayment.UserPaymentType = UserPaymentType.Virtual;
        await _userPaymentRepository.UpdateAsync(userPayment);

        return (true, userPayment);
    }

    /// <summary>
    /// Read-only: it writes nothing. It succeeds only after a verify call has set IsVerified on the
    /// internal payment and IsPaid on the linked user payment, using the same tracking-number and
    /// price-divided-by-ten match.
    /// </summary>
    public async Task<(bool IsVerified, UserPayment UserPayment)> GetVerifiedPaymentAsync(long trackingNumber, decimal verifiedPrice)
    {
        var internalPayment = await _internalPaymentRepository.Table
            .FirstOrDefaultAsync(p =>
                p.TrackingNumber == trackingNumber && 
                (int)p.Price == verifiedPrice / 10 &&
                p.IsVerified);

        if (internalPayment is null)
            return (false, null);

        var userPayment = await _userPaymentRepository.Table
            .FirstOrDefaultAsync(p => p.Id == internalPayment.UserPaymentId && p.IsPaid);

        return userPayment is null ? (false, null) : (true, userPayment);
    }
}

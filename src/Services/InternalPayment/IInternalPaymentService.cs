/*
 * Contract for internal payments. A pay call returns a response DTO, and the result is then
 * recorded by payment id together with a tracking number, status and message. Verification matches
 * a tracking number against a verified price. The two tuple-returning calls also hand back the
 * matched UserPayment, and GetVerifiedPaymentAsync takes no transaction code or cancellation
 * token.
 */
using Symero.Apart.Domain.Payments;
using Symero.Apart.Services.Models.InternalPayment;

namespace Symero.Apart.Services.InternalPayment
{
    public interface IInternalPaymentService
    {
        Task<InternalPaymentPayResponseDto> PayAsync(InternalPaymentPayRequestDto requestDto, CancellationToken cancellationToken);
        Task UpdateRequestResultAsync(Guid internalPaymentId, bool success, long trackingNumber, string status, string message, CancellationToken cancellationToken);
        Task<bool> VerifyPaymentAsync(long trackingNumber, string transactionCode, decimal verifiedPrice, CancellationToken cancellationToken);
        Task<(bool IsVerified, UserPayment UserPayment)> VerifyPaymentWithResponseAsync(long trackingNumber, string transactionCode, decimal verifiedPrice, CancellationToken cancellationToken);
        Task<(bool IsVerified, UserPayment UserPayment)> GetVerifiedPaymentAsync(long trackingNumber, decimal verifiedPrice);
    }
}

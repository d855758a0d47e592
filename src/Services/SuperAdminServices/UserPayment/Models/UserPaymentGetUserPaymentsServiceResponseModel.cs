/*
 * Holds one page of payments for a listing, with the payer's full name, building name, amount,
 * paid flag and an optional transaction code, plus a separately set PaymentsCount.
 */
namespace Symero.Apart.Services.SuperAdminServices.UserPayment.Models;

public class UserPaymentGetUserPaymentsServiceResponseModel
{
    public UserPaymentGetUserPaymentsServiceResponseModel()
    {
        Payments = [];
    }
    public int PaymentsCount { get; set; }
    public List<Payment> Payments { get; set; }

    public class Payment
    {
        public Guid Id { get; set; }
        public string FullName { get; set; }
        public string BuildingName { get; set; }
        public decimal Amount { get; set; }
        public DateTime CreatedAtUtc { get; set; }
        public bool IsPaid { get; set; }
        /// <summary>
        /// Can be empty, null or a code, depending on whether the payment was paid and verified.
        /// </summary>
        public string? TransactionCode { get; set; }
    }
}

/*
 * Response shape for the user payment listing that PaymentService builds. The constructor starts
 * Payments as an empty list that the service appends to. PaymentCount holds the total number of
 * matches, which can exceed the list length.
 */
namespace Symero.Apart.Services.SuperAdminServices.Payment.Models;

public class PaymentGetUserPaymentsByUserIdServiceResponseModel
{
    public PaymentGetUserPaymentsByUserIdServiceResponseModel()
    {
        Payments = new List<Payment>();
    }
    public class Payment
    {
        public string? Title { get; set; }
        public decimal Amount { get; set; }
        public string? UnitName { get; set; }
        public string? BuildingName { get; set; }
        public bool IsSuccess { get; set; }
        public string? TransactionCode { get; set; }
        public DateTime PaymentAtUtc { get; set; }

    }

    public int PaymentCount { get; set; }
    public List<Payment> Payments { get; set; }
}

namespace Symero.Apart.Domain.Payments;

/// <summary>
/// Where a payment came from. ManagerAccountantController matches the raw values 3 (Android,
/// wallet purchases) and 6 (WalletTransfer), so those two numbers are fixed.
/// </summary>
public enum UserPaymentSource
{
    Manual = 0,
    Unit = 1,
    ExtraCost = 2,
    Android = 3,
    ScheduleChargeInfo = 4,
    Payment = 5,
    WalletTransfer = 6,
    Settlement = 7,
    PanelIncreaseBalance = 8,
    CreatePackage = 9,
    SmsPurchase = 10,
    ServicePayment = 11
}

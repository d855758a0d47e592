namespace Symero.Apart.Domain.Payments;

/// <summary>
/// Where a payment came from. Android marks wallet purchases; the wallet reads Android and
/// WalletTransfer as Payment and Settlement.
/// </summary>
public enum UserPaymentSource
{
    Manual = 0,
    Unit = 1,
    ExtraCost = 2,
    Android = 3,
    Payment = Android,
    ScheduleChargeInfo = 4,
    WalletTransfer = 6,
    Settlement = WalletTransfer,
    PanelIncreaseBalance = 7,
    CreatePackage = 8,
    SmsPurchase = 9,
    ServicePayment = 10
}

namespace Symero.Apart.Domain.Payments;

public enum UserPaymentType
{
    Online = 0,
    Cash = 1,
    Deposit = 2,
    Transfer = 3,
    TransferToCash = 4,
    Virtual = 5,
    Wallet = 6,
    ZarinPalOnline = 7,
    IncreaseBalance = 8,
    withdraw = 9
}

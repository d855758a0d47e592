namespace Symero.Apart.Domain.Payments;

/// <summary>
/// The writers and the readers of the wallet name some kinds twice: money paid in through the
/// gateway (Virtual, read as Deposit), moved from a building to a wallet (TransferToCash, read as
/// Transfer) and spent from a wallet (Wallet, read as withdraw) each have one value.
/// </summary>
public enum UserPaymentType
{
    Online = 0,
    Cash = 1,
    Deposit = 2,
    Virtual = Deposit,
    Transfer = 3,
    TransferToCash = Transfer,
    withdraw = 4,
    Wallet = withdraw,
    ZarinPalOnline = 5,
    IncreaseBalance = 6
}

namespace Symero.Apart.Presentation.Models.AdminVM;

/// <summary>
/// A building manager's wallet balance, as the panel lists it.
/// </summary>
public class PanelAdminUserBalance
{
    public string FullName { get; set; }
    public string PhoneNumber { get; set; }
    public string BuildingName { get; set; }
    public decimal WalletBalance { get; set; }
}

namespace Symero.Apart.Domain.Enums;

/// <summary>
/// Values of PackageManager.IsPackageActive past the unpaid state 0.
/// </summary>
public enum PackageActive
{
    Actived = 1,
    DeActived = 2
}

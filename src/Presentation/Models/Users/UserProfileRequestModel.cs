/*
 * Holds a user's profile with every scalar, even the creation date, last login and active flag, as
 * a string, plus lists of buildings and units.
 */
namespace Symero.Apart.Presentation.Models.Users;
public class UserProfileRequestModel
{
    public string FirstName { get; set; }
    public string LastName { get; set; }
    public string CreatedAtUtc { get; set; }
    public string  isActive { get; set; }
    public string  lastLoginAtUtc { get; set; }
    public string profilePicture { get; set; }
    public string nationalCode { get; set; }
        
    public List<BuildingModelForBuildingUser> Buildings { get; set; } = new List<BuildingModelForBuildingUser>();
    /// <summary>
    /// Units nests lists of units; both collections start empty rather than null, so entries can be
    /// added to them directly.
    /// </summary>
    public List<List<UnitModelForUnitUser>> Units { get; set; } = new List<List<UnitModelForUnitUser>>();
}

/// <summary>
/// Building summary whose UnitsCount is kept as a string.
/// </summary>
public class BuildingModelForBuildingUser
{
    public string Name { get; set; }
    public string Address { get; set; }
    public string UnitsCount { get; set; }
}

/// <summary>
/// Unit summary whose Meterage and Floor are strings rather than numbers.
/// </summary>
public class UnitModelForUnitUser
{
    public string Name { get; set; }
    public string Meterage { get; set; }
    public string Floor { get; set; }
}

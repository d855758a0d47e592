/*
 * Holds one page of units for a listing, with each unit flattened to its own fields plus its
 * building's id and name and optional owner contact details. Count is set separately from Units,
 * so the two need not match.
 */
namespace Symero.Apart.Services.SuperAdminServices.Unit.Models;

public class UnitGetUnitsServiceResponseModel
{
    public UnitGetUnitsServiceResponseModel()
    {
        // Starts with an empty list so a caller can add rows straight away without a null check.
        Units = [];
    }
    public int Count { get; set; }
    public List<Unit> Units { get; set; }

    public class Unit
    {
        public Guid Id { get; set; }
        public string Name { get; set; } = null!;
        public Guid BuildingId { get; set; }
        public string BuildingName { get; set; } = null!;
        public int Meterage { get; set; }
        /// <summary>
        /// The owner fields are nullable, so a unit can be listed with no owner details.
        /// </summary>
        public string? OwnerFirstName { get; set; }
        public string? OwnerLastName { get; set; }
        public string? OwnerPhoneNumber { get; set; }
        public bool HasParking { get; set; }
        public bool HasLobby { get; set; }
        public int Floor { get; set; }
        public bool HasElevator { get; set; }
        public DateTime CreatedAtUtc { get; set; }
    }
}

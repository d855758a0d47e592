/*
 * Holds one page of unit contracts in which each row joins owner, resident, unit and building
 * details into flat fields. Owners and residents are identified by int ids while units and
 * buildings use Guids. Count is set apart from Data and can differ from the number of rows it
 * holds.
 */
namespace Symero.Apart.Services.SuperAdminServices.UnitContract.Models;

public class UnitContractGetUnitContractServiceResponseModel
{
    public UnitContractGetUnitContractServiceResponseModel()
    {
        // Starts empty so a service can add rows without creating the list first.
        Data = [];
    }
    public int Count { get; set; }
    public List<UnitContract> Data { get; set; }

    public class UnitContract
    {
        public int OwnerId { get; set; }
        public string? OwnerFirstName { get; set; }
        public string? OwnerLastName { get; set; }
        /// <summary>
        /// Filled from the users' UserName.
        /// </summary>
        public string? OwnerPhoneNumber { get; set; }
        public string? OwnerNationalCode { get; set; }
        
        /// <summary>
        /// Resident fields mirror the owner fields, including a phone number and a national code
        /// that may each be null.
        /// </summary>
        public int ResidentId { get; set; }
        public string? ResidentFirstName { get; set; }
        public string? ResidentLastName { get; set; }
        public string? ResidentPhoneNumber { get; set; }
        public string? ResidentNationalCode { get; set; }
        
        public Guid UnitId { get; set; }
        public string UnitName { get; set; }
        
        public Guid BuildingId { get; set; }
        public string BuildingName { get; set; }

        /// <summary>
        /// Nullable, so a contract can be stored without a start or a finish date.
        /// </summary>
        public DateTime? ContractStartDateAtUtc { get; set; }
        public DateTime? ContractFinishDateAtUtc { get; set; }

        /// <summary>
        /// Both amounts are decimals in toman and carry no currency field of their own.
        /// </summary>
        public decimal RentPaymentInToman { get; set; }
        public decimal StayPaymentInToman { get; set; }
    }
}

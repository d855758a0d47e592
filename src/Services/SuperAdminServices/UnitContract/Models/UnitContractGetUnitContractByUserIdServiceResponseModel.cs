/*
 * Holds a list of unit contracts, each reduced to owner and resident names and national codes,
 * contract dates and the two payment amounts in toman, along with a separately set ContractsCount.
 */
namespace Symero.Apart.Services.SuperAdminServices.UnitContract.Models;

public class UnitContractGetUnitContractByUserIdServiceResponseModel
{
    public UnitContractGetUnitContractByUserIdServiceResponseModel()
    {
        // Empty by default, so a result with no contracts serialises as an empty list rather than
        // null.
        Contracts = [];
    }
    public int ContractsCount { get; set; }
    public List<UnitContract> Contracts { get; set; }

    public class UnitContract
    {
        public string? OwnerFullName { get; set; }
        public string? OwnerNationalCode { get; set; }

        public string? ResidentFullName { get; set; }
        public string? ResidentNationalCode { get; set; }

        /// <summary>
        /// Either date may be null, so a contract need not have a start or a finish.
        /// </summary>
        public DateTime? ContractStartDateAtUtc { get; set; }
        public DateTime? ContractFinishDateAtUtc { get; set; }

        public decimal RentPaymentInToman { get; set; }
        public decimal StayPaymentInToman { get; set; }
    }
}

/*
 * Contract for the purchase, bill and account-query calls below; BuySimSharjePin and
 * InaxCommunication return no result, and every other call returns its own response object.
 */
namespace Symero.Apart.Services.Inax
{
    public interface IInaxService
    {
        Task BuySimSharjePin(BuySimSharjePinInput input);

        Task<BuyDirectChargeResponse> BuyDirectCharge(BuyDirectChargeInput input);

        Task<BuyInternetResponse> BuyInternet(BuyInternetInput input);

        Task<CheckBillResponse> CheckBill(CheckInaxBillInput input);

        Task<PayBillResponse> PayBill(PayInaxBillInput input);

        Task InaxCommunication(InaxCommunicationInput input);

        Task<GetInaxCreditResponse> GetInaxCredit();

        Task<GetProductsResponse> GetProducts();
    }
}

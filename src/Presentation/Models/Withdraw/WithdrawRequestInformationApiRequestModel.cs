/*
 * Details collected for a withdrawal request: title, first and last name, IBan, card number,
 * phone, national code and reason; CurrentStep carries the caller's position as a plain integer.
 */
namespace Symero.Apart.Presentation.Models.Withdraw
{
    public class WithdrawRequestInformationApiRequestModel
    {
        public string Title { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string IBan { get; set; }
        public string CardNumber { get; set; }
        public string PhoneNumnber { get; set; }
        public string NationalCode { get; set; }
        public string Reason { get; set; }
        public int CurrentStep { get; set; }
    }
}

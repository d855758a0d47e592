namespace Symero.Apart.Presentation.Models.Token;

public class TokenRequest
{
    public string username { get; set; }
    public string password { get; set; }
}

public class SendKycOtpRequestModel
{
    public string username { get; set; }
    public string nationalCode { get; set; }
}

namespace Symero.Apart.Presentation.Models.Kyc;

public class UploadResponseModel
{
    public string fileName { get; set; }
}

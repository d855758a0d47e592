// Stand-in for the Parbad.Storage.Abstractions package: the Payment model, named by InternalPaymentPayRequestDto only.
namespace Parbad.Storage.Abstractions.Models;

/// <summary>A stored payment. The program only names the type; it reads no member.</summary>
public class Payment
{
}

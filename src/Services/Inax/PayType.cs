/*
 * Payment source choice; with no explicit values, Online is 0 and Credit is 1.
 */
namespace Symero.Apart.Services.Inax;

public enum PayType
{
    Online,
    Credit
}

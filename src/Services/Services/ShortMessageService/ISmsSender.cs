/*
 * Contract for sending one message to a destination, with success reported as a bool.
 */
namespace Symero.Apart.Services.Services.ShortMessageService
{
    public interface ISmsSender
    {
        Task<bool> SendAsync(int user_id, string action, string destination, string message, string buildingId = null);
    }
}

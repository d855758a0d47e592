namespace Symero.Apart.Utilities.Utilities;

/// <summary>An answer of the admin panel's forms: whether the job was done, and the message to show.</summary>
public class MessageModel<TSuccess, TMessage>
{
    public MessageModel(TSuccess success, TMessage message)
    {
        Success = success;
        Message = message;
    }

    public TSuccess Success { get; }
    public TMessage Message { get; }
}

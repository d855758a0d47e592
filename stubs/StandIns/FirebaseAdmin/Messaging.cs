// Stand-in for the FirebaseAdmin package (FCM push), namespace FirebaseAdmin.Messaging: SendAsync appends each message to outbox/push.log and returns a new id.
using StandIns.Outbox;

namespace FirebaseAdmin.Messaging;

public sealed class FirebaseMessaging
{
    private FirebaseMessaging(FirebaseApp app)
    {
        App = app;
    }

    internal FirebaseApp App { get; }

    /// <summary>
    /// The messaging instance of the default app. Throws when FirebaseApp.Create has not run.
    /// </summary>
    public static FirebaseMessaging DefaultInstance
    {
        get
        {
            FirebaseApp app = FirebaseApp.DefaultInstance
                ?? throw new InvalidOperationException("FirebaseApp.Create must be called before FirebaseMessaging.DefaultInstance.");
            return new FirebaseMessaging(app);
        }
    }

    /// <summary>
    /// Appends one line "token&lt;TAB&gt;title&lt;TAB&gt;body" to outbox/push.log under the working
    /// directory (tab, CR, LF and backslash in the values are escaped) and returns a new message id.
    /// A message without a token fails with MessagingErrorCode.InvalidArgument.
    /// </summary>
    public Task<string> SendAsync(Message message, CancellationToken cancellationToken = default)
    {
        if (message == null)
            throw new ArgumentNullException(nameof(message));
        cancellationToken.ThrowIfCancellationRequested();

        if (string.IsNullOrWhiteSpace(message.Token))
            throw new FirebaseMessagingException(MessagingErrorCode.InvalidArgument,
                "The message has no registration token.");

        string title = message.Notification?.Title ?? message.Apns?.Aps?.Alert?.Title;
        string body = message.Notification?.Body ?? message.Apns?.Aps?.Alert?.Body;
        OutboxWriter.Append("push.log", message.Token, title, body);

        return Task.FromResult($"projects/stand-in/messages/{Guid.NewGuid():N}");
    }
}

public sealed class Message
{
    public string Token { get; set; }
    public Notification Notification { get; set; }
    public AndroidConfig Android { get; set; }
    public WebpushConfig Webpush { get; set; }
    public ApnsConfig Apns { get; set; }
    public IReadOnlyDictionary<string, string> Data { get; set; }
}

public sealed class Notification
{
    public string Title { get; set; }
    public string Body { get; set; }
}

public sealed class AndroidConfig
{
    public AndroidNotification Notification { get; set; }
}

public sealed class AndroidNotification
{
    public string ImageUrl { get; set; }
}

public sealed class WebpushConfig
{
    public WebpushNotification Notification { get; set; }
}

public sealed class WebpushNotification
{
    public string Image { get; set; }
}

public sealed class ApnsConfig
{
    public Aps Aps { get; set; }
    public ApnsFcmOptions FcmOptions { get; set; }
}

public sealed class Aps
{
    public ApsAlert Alert { get; set; }
    public bool MutableContent { get; set; }
}

public sealed class ApsAlert
{
    public string Title { get; set; }
    public string Body { get; set; }
}

public sealed class ApnsFcmOptions
{
    public string ImageUrl { get; set; }
}

public enum MessagingErrorCode
{
    InvalidArgument,
    Unregistered,
}

public sealed class FirebaseMessagingException : Exception
{
    public FirebaseMessagingException(MessagingErrorCode code, string message)
        : base(message)
    {
        MessagingErrorCode = code;
    }

    public MessagingErrorCode? MessagingErrorCode { get; }
}

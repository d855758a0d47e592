// Stand-in for the FirebaseAdmin package (FCM push): FirebaseApp and AppOptions, holding the real Google credential.
using Google.Apis.Auth.OAuth2;

namespace FirebaseAdmin;

public sealed class AppOptions
{
    /// <summary>The real Google.Apis.Auth credential; the stand-in keeps it and never calls Google with it.</summary>
    public GoogleCredential Credential { get; set; }
}

public sealed class FirebaseApp
{
    private static readonly object Gate = new();
    private static FirebaseApp _defaultInstance;

    private FirebaseApp(AppOptions options)
    {
        Options = options;
    }

    public AppOptions Options { get; }

    /// <summary>The app made by the last <see cref="Create(AppOptions)"/>, or null before any.</summary>
    public static FirebaseApp DefaultInstance
    {
        get
        {
            lock (Gate)
                return _defaultInstance;
        }
    }

    /// <summary>
    /// Makes the default app. Unlike the real package, a second call in the same process replaces
    /// the default app instead of throwing, so that several hosts (e.g. test servers) can start in
    /// one process.
    /// </summary>
    public static FirebaseApp Create(AppOptions options)
    {
        if (options == null)
            throw new ArgumentNullException(nameof(options));
        if (options.Credential == null)
            throw new ArgumentException("AppOptions.Credential is required.", nameof(options));

        var app = new FirebaseApp(options);
        lock (Gate)
            _defaultInstance = app;
        return app;
    }
}

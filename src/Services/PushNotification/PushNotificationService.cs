/*
 * Sends push notifications through Firebase Cloud Messaging to each distinct non-deleted token
 * stored for a user. A message is either plain title and body, or also carries an image set for
 * Android, web push and APNs. Both public methods load the tokens, build one message per token and
 * send them one after another. Send failures are not thrown to the caller. Instead they are
 * recorded through the notification service as in-app notifications for a fixed user id, so a
 * failed push is only visible there.
 */
using FirebaseAdmin.Messaging;
using Microsoft.EntityFrameworkCore;
using Symero.Apart.Data.Repositories;
using Symero.Apart.Domain.PushNotification;
using Symero.Apart.Presentation.EndUser.Services.Notification;

namespace Symero.Apart.Services.PushNotification;

public class PushNotificationService : IPushNotificationService, IScopedDependency
{
    #region Fields

    private readonly INotificationService _notificationService;
    private readonly FirebaseMessaging _firebaseMessaging;
    private readonly IRepository<PushNotificationToken> _pushNotificationTokenRepository;

    #endregion

    #region Ctor

    public PushNotificationService(
        FirebaseMessaging firebaseMessaging,
        INotificationService notificationService,
        IRepository<PushNotificationToken> pushNotificationTokenRepository)
    {
        _notificationService = notificationService;
        _firebaseMessaging = firebaseMessaging;
        _pushNotificationTokenRepository = pushNotificationTokenRepository;
    }

    #endregion

    #region Methods

    /// <summary>
    /// If the user has no live tokens, the method returns without sending anything. A Firebase send
    /// error on one token is recorded and the loop moves on to the next token.
    /// </summary>
    public async Task SendNotificationToUserAsync(int userId,
        string title,
        string body,
        Dictionary<string, string>? data = null)
    {
        try
        {
            // Grouping by token and user collapses duplicate rows, so a token stored three times
            // for user 7 gives one group and one message instead of three. The filter already
            // fixes the user id, so the key's UserId is the same in every group.
            var query = _pushNotificationTokenRepository.Table
                .Where(e => e.UserId == userId && !e.IsDeleted)
                .GroupBy(e => new { e.Token, e.UserId });

            // The grouped query runs here in one round trip, and all sends then work from this
            // materialized list.
            var groupedTokens = await query.ToListAsync();

            foreach (var group in groupedTokens)
            {
                // Kept in a local so the error record below can name the token that failed.
                var currentToken = group.Key.Token;
                var message = new Message
                {
                    Token = currentToken,
                    Notification = new FirebaseAdmin.Messaging.Notification
                    {
                        Title = title,
                        Body = body
                    },
                    Data = data,
                };

                // Only FirebaseMessagingException is caught here, which keeps one bad token from
                // stopping the others. Any other exception leaves the loop for the outer catch,
                // and tokens after it are not attempted.
                try
                {
                    await FirebaseMessaging.DefaultInstance.SendAsync(message);
                }
                catch (FirebaseMessagingException messagingException)
                {
                    // For these two error codes a record that includes the token is written first.
                    // The general record below is still written as well, so such a failure
                    // produces two records.
                    if (messagingException.MessagingErrorCode == MessagingErrorCode.Unregistered ||
                        messagingException.MessagingErrorCode == MessagingErrorCode.InvalidArgument)
                    {
                        await _notificationService.CreateNotificationAsync(
                            user_id: 2959,
                            title: nameof(FirebaseMessagingException),
                            description: $"{messagingException.Message} - Code: {messagingException.MessagingErrorCode} - Token: {currentToken}");
                    }

                    await _notificationService.CreateNotificationAsync(
                        user_id: 2959,
                        title: nameof(FirebaseMessagingException),
                        description: $"{messagingException.Message} - Code: {messagingException.MessagingErrorCode}");
                }
            }
        }
        catch (Exception ex)
        {
            // Catches failures of the token query and of the error recording above. Nothing is
            // rethrown, so callers see the call complete either way, unless this call throws too.
            await _notificationService.CreateNotificationAsync(
                user_id: 2959,
                title: "master-خطا در پوش نوتیفیکیشن",
                description: $"Message: {ex.Message}\nDetails: {ex.InnerException?.Message}");
        }
    }

    /// <summary>
    /// Works like SendNotificationToUserAsync, with the same token lookup, per-token sending and
    /// error recording, but each message also carries an image URL.
    /// </summary>
    public async Task SendNotificationWithImageToUserAsync(int userId,
        string title,
        string body,
        string imageNotif,
        Dictionary<string, string>? data = null)
    {
        try
        {
            var query = _pushNotificationTokenRepository.Table
                .Where(e => e.UserId == userId && !e.IsDeleted)
                .GroupBy(e => new { e.Token, e.UserId });

            var groupedTokens = await query.ToListAsync();

            foreach (var group in groupedTokens)
            {
                // Each platform reads the image from its own field: Android from its notification
                // ImageUrl, web push from Image, and APNs from FcmOptions.ImageUrl. For APNs, the
                // alert repeats the title and body, and MutableContent lets iOS hand the
                // notification to the app's notification service extension, which is what fetches
                // and attaches the image.
                var message = new Message
                {
                    Token = group.Key.Token,
                    Notification = new FirebaseAdmin.Messaging.Notification
                    {
                        Title = title,
                        Body = body
                    },
                    Android = new AndroidConfig
                    {
                        Notification = new AndroidNotification
                        {
                            ImageUrl = imageNotif
                        }
                    },
                    Webpush = new WebpushConfig
                    {
                        Notification = new WebpushNotification
                        {
                            Image = imageNotif
                        }
                    },
                    Apns = new ApnsConfig
                    {
                        Aps = new Aps
                        {
                            Alert = new ApsAlert
                            {
                                Title = title,
                                Body = body
                            },
                            MutableContent = true
                        },
                        FcmOptions = new ApnsFcmOptions
                        {
                            ImageUrl = imageNotif
                        }
                    },
                    Data = data,
                };

                try
                {
                    await FirebaseMessaging.DefaultInstance.SendAsync(message);
                }
                catch (FirebaseMessagingException messagingException)
                {
                    // As in the plain method, these two codes produce a record with the token
                    // followed by the general record.
                    if (messagingException.MessagingErrorCode == MessagingErrorCode.Unregistered ||
                        messagingException.MessagingErrorCode == MessagingErrorCode.InvalidArgument)
                    {
                        await _notificationService.CreateNotificationAsync(
                            user_id: 2959,
                            title: nameof(FirebaseMessagingException),
                            description: $"{messagingException.Message} - Code: {messagingException.MessagingErrorCode} - Token: {group.Key.Token}");
                    }

                    await _notificationService.CreateNotificationAsync(
                        user_id: 2959,
                        title: nameof(FirebaseMessagingException),
                        description: $"{messagingException.Message} - Code: {messagingException.MessagingErrorCode}");
                }
            }
        }
        catch (Exception ex)
        {
            // This is the final fallback for the image variant, and it writes the same fixed title
            // and message details as the plain method.
            await _notificationService.CreateNotificationAsync(
                user_id: 2959,
                title: "master-خطا در پوش نوتیفیکیشن",
                description: $"Message: {ex.Message}\nDetails: {ex.InnerException?.Message}");
        }
    }

    #endregion
}

/*
 * Contract for a notification list whose filtering, sorting and paging come from a GridifyQuery
 * carrying the FromQuery binding attribute.
 */
using Gridify;
using Microsoft.AspNetCore.Mvc;
using Symero.Apart.Services.SuperAdminServices.Notification.Models;

namespace Symero.Apart.Services.SuperAdminServices.Notification.Contracts;

public interface INotificationService
{
    Task<NotificationGetNotificationsServiceResponseModel> GetNotificationsAsync([FromQuery] GridifyQuery query, CancellationToken cancellationToken);
}

/*
 * Returns a filtered, sorted, paged list of notifications with a total count. It reads the
 * injected repository without change tracking, eagerly loads each notification's building and
 * creator, lets Gridify apply the query, then flattens each entity into a response item carrying
 * building and creator names.
 */
using Gridify;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using System;
using System.Threading;
using System.Threading.Tasks;
using Symero.Apart.Data.Repositories;
using Symero.Apart.Domain.Notification;
using Symero.Apart.Services.SuperAdminServices.Notification.Contracts;
using Symero.Apart.Services.SuperAdminServices.Notification.Models;

namespace Symero.Apart.Services.SuperAdminServices.Notification.Implementations;

public class NotificationService: INotificationService, Common.IScopedDependency
{
    private readonly IRepository<Domain.Notification.Notification> _notificationRepository;
    public NotificationService(IRepository<Domain.Notification.Notification> notificationRepository)
    {
        _notificationRepository = notificationRepository;
    }

    public async Task<NotificationGetNotificationsServiceResponseModel> GetNotificationsAsync([FromQuery] GridifyQuery query, CancellationToken cancellationToken)
    {
        // Building and Creator are included so the mapping below can read their names from this
        // one query; GridifyAsync yields the current page in Data and the total match count in
        // Count.
        var res = await _notificationRepository.TableNoTracking
           .Include(p => p.Building)
           .Include(p => p.Creator).GridifyAsync(query, cancellationToken);
        var result = new NotificationGetNotificationsServiceResponseModel();
        // Count covers all matches, not just this page: 45 matches at page size 20 give Count 45
        // with 20 items.
        result.Count = res.Count;
        foreach (var item in res.Data)
        {
            result.Notifications.Add(new NotificationGetNotificationsServiceResponseModel.Notification
            {
                BuidingName=item.Building.Name,
                BuildingId=item.BuildingId,
                CreatedAtUtc=item.CreatedAtUtc,
                ExpiredAtUtc=item.ExpiredAtUtc,
                CreatorFirstName=item.Creator.FirstName,
                CreatorLastName=item.Creator.LastName,
                UserId=item.CreatorId,
                Description=item.Description,
                Id=item.Id,
                Title=item.Title
                
            });
        }

        return result;
    }


}

/*
 * Serves the signed-in user's notifications over a versioned API: a paged list with the newest
 * first, marking one notification as seen, and marking all of them as seen. Each action first
 * loads the caller's user record from the identity's user id, then filters notifications by that
 * record's Id, so a caller only reaches their own rows. Being seen is recorded by setting IsActive
 * to false and saving through the notification repository.
 */
using Entities;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Asp.Versioning;
using Symero.Apart.Domain.Building;
using Symero.Apart.Domain.Notification;
using Symero.Apart.Presentation.EndUser.Services.Notification;
using WebFramework.Api;
using Common;


namespace Symero.Apart.Presentation.Controllers.v1
{
    [ApiVersion("1")]
    public class NotificationController : BaseController
    {
        private readonly IRepository<Notification> _notificationRepository;
        private readonly IRepository<User> _userRepository;
        private readonly IRepository<Building> _buildingRepository;
        private readonly IRepository<Unit> _unitRepository;
        private readonly INotificationService _notificationService;

        public NotificationController(IRepository<Notification> notificationRepository,
           INotificationService notificationService
            , IRepository<User> userRepository
            , IRepository<Building> buildingRepository
            , IRepository<Unit> unitRepository
            )
        {
            _notificationRepository = notificationRepository;
            _userRepository = userRepository;
            _buildingRepository = buildingRepository;
            _unitRepository = unitRepository;
            _notificationService = notificationService;
        }

        [HttpGet("GetList")]
        public async Task<IActionResult> GetListNotificationsAsync(int page = 1,
            int pageSize = 10,
            CancellationToken cancellationToken = default)
        {
            var userId = HttpContext.User.Identity!.GetUserId();

            // FirstAsync throws if no user matches, and the key is compared as a string against
            // the claim value.
            var user = await _userRepository.Table.FirstAsync(p => p.Id.ToString() == userId, cancellationToken);

            var query = _notificationRepository.TableNoTracking
                                        .Where(p => p.UserId == user.Id)
                                        .OrderByDescending(p => p.CreatedAtUtc);

            var totalCount = await query.CountAsync(cancellationToken);
            // For example, 25 notifications with pageSize 10 gives 2.5, which rounds up to 3
            // pages.
            var totalPages = (int)Math.Ceiling(totalCount / (double)pageSize);

            // Page 2 with pageSize 10 skips 10 rows and takes the next 10, while a page past
            // totalPages returns an empty results list with the counts still filled in.
            var results = await query
                .Skip((page - 1) * pageSize)
                .Take(pageSize)
                .ToListAsync(cancellationToken);

            return Ok(new { page, pageSize, totalCount, totalPages, results });

        }

        [HttpPut("Seen/{notificationId}")]
        public async Task<IActionResult> GetUpdateNotificationsAsync([FromRoute] Guid notificationId,
            CancellationToken cancellationToken)
        {
            var userId = HttpContext.User.Identity!.GetUserId();

            var user = await _userRepository.Table.FirstAsync(p => p.Id.ToString() == userId, cancellationToken);

            // Matching on UserId as well as Id makes another user's notification id return 404,
            // the same as an unknown id.
            var notification = await _notificationRepository.TableNoTracking.Where(p => p.Id == notificationId && p.UserId == user.Id).FirstOrDefaultAsync(cancellationToken);

            if (notification == null)
                return NotFound();

            notification.IsActive = false;
            // The entity was loaded without tracking, so the change is saved only through this
            // UpdateAsync call.
            await _notificationRepository.UpdateAsync(notification, cancellationToken);

            return Ok(notification);
        }


        [HttpGet("Seen/notification/all")]
        public async Task<IActionResult> GetUpdateAllNotificationsAsync(
            CancellationToken cancellationToken)
        {
            var userId = HttpContext.User.Identity!.GetUserId();

            var user = await _userRepository.Table.FirstAsync(p => p.Id.ToString() == userId, cancellationToken);

            var notifications = await _notificationRepository.TableNoTracking.Where(p => p.UserId == user.Id).ToListAsync(cancellationToken);
            // Every notification, including ones already inactive, is updated with its own
            // UpdateAsync call, and an empty list just returns an empty array.
            foreach (var item in notifications)
            {
                item.IsActive = false;
                await _notificationRepository.UpdateAsync(item, cancellationToken);

            }
            return Ok(notifications);
        }

        
    }
}

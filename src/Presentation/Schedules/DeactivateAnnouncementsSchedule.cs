/*
 * A Coravel invocable job that finds announcements still marked active whose ExpiredAtUtc lies
 * before the current time converted into the injected time zone, sets IsActive to false on each,
 * and saves them in one range update. The converted time is computed once per run, so every
 * announcement in a run is judged against the same moment.
 */
using Coravel.Invocable;
using Common.Exceptions;
using Symero.Apart.Domain.Announcement;
using Symero.Apart.Domain.services;
using Symero.Apart.Domain.Translation;
using Entities;
using Microsoft.EntityFrameworkCore;

namespace Symero.Apart.Presentation.Schedules
{
    public class DeactivateAnnouncementsSchedule : IInvocable
    {
        
        /// <summary>
        /// The time zone is injected rather than looked up by id as in the other jobs.
        /// </summary>
        private readonly TimeZoneInfo _iranTimeZone;
        private readonly IRepository<Symero.Apart.Domain.Announcement.Announcement> _announcementRepository;
        private readonly IRepository<User> _userRepository;

        public DeactivateAnnouncementsSchedule(
            TimeZoneInfo iranTimeZone,
            IRepository<Symero.Apart.Domain.Announcement.Announcement> announcementRepository,
            IRepository<User> userRepository)
        {
            
            _iranTimeZone = iranTimeZone;
            _announcementRepository = announcementRepository;
            _userRepository = userRepository;
        }

        /// <summary>
        /// Active announcements whose expiry time (Tehran time) has passed become inactive.
        /// </summary>
        public async Task Invoke()
        {
            var iranTime = TimeZoneInfo.ConvertTimeFromUtc(DateTime.UtcNow, _iranTimeZone);
            // Filtering on IsActive keeps already deactivated rows out, so repeated runs only
            // touch newly expired ones.
            var expiredAnnouncements = await _announcementRepository.Table
                .Where(p => p.IsActive && p.ExpiredAtUtc < iranTime)
                .ToListAsync();
            foreach (var announcement in expiredAnnouncements)
            {
                announcement.IsActive = false;
            }
            // With no expired announcements the list is empty, and the range update is still
            // called with it.
            await _announcementRepository.UpdateRangeAsync(expiredAnnouncements);
        }
    }
}

using Coravel.Invocable;
using Common.Exceptions;
using Data.Repositories;
using Symero.Apart.Domain.Announcement;
using Symero.Apart.Domain.services;
using Symero.Apart.Domain.Translation;
using Entities;
using Microsoft.EntityFrameworkCore;

namespace Symero.Apart.Presentation.Schedules
{
    public partial class DeActiveAnnouncementsSchedule : IInvocable
    {
        
        /// <summary>
        /// Partial class: only the constructor is here, so the time zone is injected rather than
        /// looked up by id as in the other two jobs.
        /// </summary>
        private readonly TimeZoneInfo _iranTimeZone;
        private readonly IRepository<Symero.Apart.Domain.Announcement.Announcement> _announcementRepository;
        private readonly IRepository<User> _userRepository;

        /// <summary>
        /// All three dependencies are stored as given; nothing is checked for null here.
        /// </summary>
        public DeActiveAnnouncementsSchedule(
            TimeZoneInfo iranTimeZone,
            IRepository<Symero.Apart.Domain.Announcement.Announcement> announcementRepository,
            IRepository<User> userRepository)
        {
            
            _iranTimeZone = iranTimeZone;
            _announcementRepository = announcementRepository;
            _userRepository = userRepository;
        }
    }
}

/*
 * Carries a page of notifications for the super-admin view. Count is kept apart from the list.
 * Each row combines the notice text, its creator's names and int UserId, its building, and its
 * creation and expiry times in UTC.
 */
using System;
using System.Collections.Generic;

namespace Symero.Apart.Services.SuperAdminServices.Notification.Models
{
    public class NotificationGetNotificationsServiceResponseModel
    {
        public NotificationGetNotificationsServiceResponseModel()
        {
            // Starts as an empty list rather than null, so a page with no notifications still
            // serializes as a list.
            Notifications = new List<Notification>();
        }
        public int Count { get; set; }
        public List<Notification> Notifications { get; set; }
        public class Notification
        {
            public Guid Id { get; set; }
            public string Title { get; set; }
            public string Description { get; set; }
            public int UserId { get; set; }
            public string CreatorFirstName { get; set; }
            public string CreatorLastName { get; set; }
            /// <summary>
            /// Non-nullable, so every row carries a building Guid rather than null.
            /// </summary>
            public Guid BuildingId { get; set; }
            public string BuidingName { get; set; }
            public DateTime CreatedAtUtc { get; set; }
            public DateTime ExpiredAtUtc { get; set; }
          
        }
    }
    
}

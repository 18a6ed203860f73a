/*
 * Keeps one app-wide INotificationService. It is built on the first read of Current by the
 * delegate in NotificationFactory.Create. That delegate must be assigned before the first read, or
 * Service stays null for the rest of the process.
 */
using EltaTo.Interfaces;
using System;

namespace EltaTo.Managers
{
    public class NotificationManager
    {
        private static readonly Lazy<NotificationManager> _instance = new Lazy<NotificationManager>(() => new NotificationManager());
        public static NotificationManager Current => _instance.Value;
        public readonly INotificationService Service;

        private NotificationManager()
        {
            if (NotificationFactory.Create != null)
            {
                Service = NotificationFactory.Create();
            }
        }
    }

    public static class NotificationFactory
    {
        public static Func<INotificationService> Create { get; set; }
    }
}

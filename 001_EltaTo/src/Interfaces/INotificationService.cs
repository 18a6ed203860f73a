using System;

using EltaTo.Models;

namespace EltaTo.Interfaces
{
    /// <summary>
    /// Notification service.
    /// </summary>
    public interface INotificationService
    {
        /// <summary>
        /// Creates local notification.
        /// </summary>
        /// <param name="title">Title.</param>
        /// <param name="description">Description.</param>
        /// <param name="notificationDate">Notification date.</param>
        /// <param name="category">Category.</param>
        void CreateLocalNotification(string title, string description, DateTime notificationDate, string category);
        /// <summary>
        /// Creates local notification from a transaction receipt.
        /// </summary>
        /// <param name="receipt">Receipt.</param>
        void CreateLocalNotification(TransactionReceipt receipt);
        /// <summary>
        /// Removes local notification.
        /// </summary>
        /// <param name="title">Title.</param>
        /// <param name="notificationDate">Notification date.</param>
        void RemoveLocalNotification(string title, DateTime notificationDate);
        /// <summary>
        /// Removes local notification from a transaction receipt.
        /// </summary>
        /// <param name="receipt">Receipt.</param>
        void RemoveLocalNotification(TransactionReceipt receipt);
        /// <summary>
        /// Removes all local notifications.
        /// </summary>
        void RemoveAllLocalNotifications();
    }
}

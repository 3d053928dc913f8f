/*
 * Message model that NotificationDataAccess flattens into one Notification row, storing the
 * channel and content type by enum name and recipients by address only. The constructor sets only
 * the channel. Recipients starts as null and must be assigned before sending.
 */
using System.Collections.Generic;

namespace Dorrevio.Net.Models.Notification
{
    public enum NotificationChannel
    {
        Email
    }

    public enum ContentType
    {
        HTML
    }

    public class NotificationAddressee
    {
        public NotificationAddressee(string address, string name)
        {
            Address = address;
            Name = name;
        }

        public string Address { get; set; }
        public string Name { get; set; }
    }

    public class NotificationMessage
    {
        public NotificationMessage(NotificationChannel channel)
        {
            Channel = channel;
        }

        public NotificationChannel Channel { get; set; }
        public List<NotificationAddressee> Recipients { get; set; }
        public ContentType ContentType { get; set; }
        public string Subject { get; set; }
        public string Body { get; set; }
    }
}

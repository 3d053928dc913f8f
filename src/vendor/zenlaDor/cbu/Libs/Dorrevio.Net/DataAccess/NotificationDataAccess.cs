/*
 * Database.Open builds a connection from the appSetting ConnectionString of the loaded YAML config
 * and returns it already opened. The caller disposes it. SendNotification writes one Notification
 * row for each message through such a connection.
 */
using System;
using System.Linq;
using Microsoft.Data.Sqlite;
using Dorrevio.Net.Models.Notification;
using Dorrevio.Net.Settings;
using Dorrevio.Net.Utility;

namespace Dorrevio.Net.DataAccess
{
    public static class Database
    {
        ///<summary>
        /// Opens the database that appSetting:ConnectionString names.
        ///</summary>
        public static SqliteConnection Open()
        {
            // The YAML config must be loaded before this call, because the connection string is
            // read from it.
            SqliteConnection connection = new SqliteConnection(AppSetting.Settings["ConnectionString"]);
            connection.Open();
            return connection;
        }
    }

    public static class NotificationDataAccess
    {
        ///<summary>
        /// Queues message in the database for the mailer.
        ///</summary>
        public static void SendNotification(NotificationMessage message)
        {
            using (ScopeLog Scope = new ScopeLog())
            using (SqliteConnection connection = Database.Open())
            using (SqliteCommand command = connection.CreateCommand())
            {
                command.CommandText = "INSERT INTO Notification (Channel, Recipients, ContentType, Subject, Body) " +
                    "VALUES ($channel, $recipients, $contentType, $subject, $body)";
                // Enums are stored by name, e.g. "Email" and "HTML".
                command.Parameters.AddWithValue("$channel", message.Channel.ToString());
                command.Parameters.AddWithValue("$recipients", String.Join(", ", message.Recipients.Select(r => r.Address)));
                command.Parameters.AddWithValue("$contentType", message.ContentType.ToString());
                command.Parameters.AddWithValue("$subject", message.Subject);
                command.Parameters.AddWithValue("$body", message.Body);
                command.ExecuteNonQuery();
            }
        }
    }
}

/*
 * Writes one billing event row per call through a new connection from Database.Open, with ScopeLog
 * logging entry and exit.
 */
using System;
using Microsoft.Data.Sqlite;
using Dorrevio.Net.Core.Modeling;
using Dorrevio.Net.DataAccess;
using Dorrevio.Net.Models.Billing;
using Dorrevio.Net.Utility;

namespace Dorrevio.Net.Billing
{
    public static class BillingManager
    {
        ///<summary>
        /// Queues a license billing event for agent on billingDate (default today).
        ///</summary>
        public static void RaiseLicenseBillingEvent(MachineAgent agent, BillingEventTriggers trigger, DateTime? billingDate = null)
        {
            using (ScopeLog Scope = new ScopeLog())
            using (SqliteConnection connection = Database.Open())
            using (SqliteCommand command = connection.CreateCommand())
            {
                command.CommandText = "INSERT INTO BillingEvent (AgentID, CloudAccountId, EventTrigger, BillingDate) " +
                    "VALUES ($agent, $account, $trigger, $date)";
                command.Parameters.AddWithValue("$agent", agent.ID);
                command.Parameters.AddWithValue("$account", agent.CloudAccountId);
                // Stored by enum name, e.g. "LicenseEnableCron".
                command.Parameters.AddWithValue("$trigger", trigger.ToString());
                // Stored as yyyy-MM-dd text; a given 2026-12-01 is kept as is, and null uses the
                // current UTC date.
                command.Parameters.AddWithValue("$date", (billingDate ?? DateTime.UtcNow).ToString("yyyy-MM-dd"));
                command.ExecuteNonQuery();
            }
        }
    }
}

/*
 * Reads the configured machine agents into MachineAgent objects, opening a new connection per
 * call.
 */
using System.Collections.Generic;
using Microsoft.Data.Sqlite;
using Dorrevio.Net.Core.Modeling;
using Dorrevio.Net.DataAccess;
using Dorrevio.Net.Utility;

namespace Dorrevio.Net.Managers.Agent
{
    public static class AgentManager
    {
        ///<summary>
        /// Every machine agent that has a configuration.
        ///</summary>
        public static List<MachineAgent> GetMachineAgentsWithConfigurations()
        {
            using (ScopeLog Scope = new ScopeLog())
            using (SqliteConnection connection = Database.Open())
            using (SqliteCommand command = connection.CreateCommand())
            {
                // IFNULL treats NULL and empty configurations alike and excludes both, as with
                // test agent 3. Ordering by ID keeps results stable for callers that number agents
                // in sequence.
                command.CommandText = "SELECT ID, CloudAccountId, Datacenter FROM MachineAgent " +
                    "WHERE IFNULL(Configuration, '') <> '' ORDER BY ID";
                List<MachineAgent> agents = new List<MachineAgent>();
                using (SqliteDataReader reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        agents.Add(new MachineAgent
                        {
                            ID = reader.GetInt32(0),
                            CloudAccountId = reader.GetInt32(1),
                            Datacenter = reader.GetString(2)
                        });
                    }
                }
                return agents;
            }
        }
    }
}

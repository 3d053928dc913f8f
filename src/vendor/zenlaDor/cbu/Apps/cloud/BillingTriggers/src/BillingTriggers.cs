/*
 * Queues a license billing event for each machine agent that has configurations, then sends a
 * summary of the counts per datacenter. RunScan drives the whole flow. It authenticates the
 * service account through the injected authentication manager, loads the agents, and may ask the
 * user to confirm. It then raises one event per agent and hands the datacenter tallies to the
 * injected billing triggers manager. The run mode decides whether the prompt appears and whether
 * events and the summary are really sent.
 */
using log4net;
using System;
using System.Linq;
using System.Collections.Generic;
using Dorrevio.Net.Core.Modeling;
using Dorrevio.Net.Core.Security;
using Dorrevio.Net.Core.Security.Authentication;
using Dorrevio.Net.Managers.Security;
using Dorrevio.Net.Models;
using Dorrevio.Net.Billing;
using Dorrevio.Net.Utility;
using Dorrevio.Net.Settings;
using Dorrevio.Net.Managers.BillingTriggers;
using Dorrevio.Net.Managers.Agent;
using Dorrevio.Net.Models.Security.Authentication;
using Dorrevio.Net.Models.Billing;

namespace Dorrevio.Service.BillingTriggers
{
    public class BillingTriggers
    {
        private static readonly ILog log = LogManager.GetLogger(typeof(BillingTriggers));
        private IBillingTriggersManager mBillingTriggersManager = null;
        private IAuthenticationManager mAuthenticationManager = null;

        /// <summary>
        /// The authentication manager is used by AuthenticateServiceUser at the start of RunScan;
        /// the billing triggers manager is used only for the summary at the end, which dry run
        /// skips.
        /// </summary>
        public BillingTriggers(IAuthenticationManager authMgr, IBillingTriggersManager billMgr)
        {
            mAuthenticationManager = authMgr;
            mBillingTriggersManager = billMgr;
        }

        /// <summary>
        /// _billingDate goes to each billing event and into the log lines. Interactive mode prompts
        /// first, DryRun only logs, and any other mode (Force) queues without asking.
        /// </summary>
        public void RunScan(DateTime? _billingDate = null, RunMode mode = RunMode.Interactive)
        {
            using (ScopeLog Scope = new ScopeLog())
            {
                // Auth
                DorrevioUtil.RetryOnException(() => { AuthenticateServiceUser(); });
                log.Debug($"Executing in mode: {mode}");

                log.Info("Scanning configured agents");
                List<MachineAgent> billable = DorrevioUtil.Retry(AgentManager.GetMachineAgentsWithConfigurations);
                log.Info($"Found {billable.Count} billable agents");

                // Only Interactive mode prompts; answering no ends the process with exit code 1
                // before any event is raised.
                if (mode == RunMode.Interactive)
                {
                    string question =
                        $"Found {billable.Count} billable " +
                        $"agents. Queue billing events?";
                    if (DorrevioUtil.confirm(question))
                    { log.Debug("Continuing per user confirmation"); }
                    else
                    {
                        string notq = "User didn't confirm; aborting";
                        log.Info(notq);
                        Console.Error.WriteLine(notq);
                        Environment.Exit(1);
                    }
                }

                // Tallies are keyed by the agent's Datacenter string. Both dictionaries get the
                // key together the first time a datacenter is seen, so the indexing below never
                // misses. For example, agents in east, east and west give agentTotals {east: 2,
                // west: 1}.
                Dictionary<string, int> agentTotals = new Dictionary<string, int>();
                Dictionary<string, int> eventTotals = new Dictionary<string, int>();
                int count = 0;
                foreach (MachineAgent a in billable)
                {
                    if (!agentTotals.ContainsKey(a.Datacenter))
                    {
                        agentTotals.Add(a.Datacenter, 0);
                        eventTotals.Add(a.Datacenter, 0);
                    }

                    agentTotals[a.Datacenter]++;
                    count++;

                    string progress = $"({count}/{billable.Count})";

                    // Raise a billing event for this agent
                    string what = $"billing account {a.CloudAccountId} " +
                        $"for agent {a.ID} on {_billingDate:yyyy-MM-dd}";
                    // Dry run logs the same line with "(not)" markers. eventTotals is still
                    // incremented below, so in that mode the totals count events that would have
                    // been queued.
                    if (mode == RunMode.DryRun)
                    { log.Info(progress+" (not) "+what+" (dry run)"); }
                    else
                    {
                        log.Info(progress+" "+what);
                        BillingManager.RaiseLicenseBillingEvent(a, BillingEventTriggers.LicenseEnableCron, _billingDate);
                    }
                    eventTotals[a.Datacenter]++;
                }
                // For the example above this logs "3 events over 3 agents in 2 datacenters (east,
                // west)".
                log.Info(
                    $"Totals: {eventTotals.Sum(x => x.Value)} events " +
                    $"over {agentTotals.Sum(x => x.Value)} agents " +
                    $"in {agentTotals.Count} datacenters " +
                    $"({String.Join(", ", agentTotals.Keys)})"
                );

                // The summary goes out in Interactive and Force modes alike; dry run only logs
                // that it was skipped.
                if (mode == RunMode.DryRun)
                { log.Info("(not) emailing billing summary to ops (dry run)"); }
                else
                {
                    log.Info("Emailing billing summary to ops");
                    mBillingTriggersManager.NotifyConfiguredAgentCount(
                        agentTotals, eventTotals
                    );
                }
            }
        }

        /// <summary>
        /// Reads the service account name and password from AppSetting. The ?. check makes a null
        /// login and a false IsAuthenticated both throw DorrevioException.
        /// </summary>
        private void AuthenticateServiceUser()
        {
            using (ScopeLog Scope = new ScopeLog())
            {
                log.Debug("Authenticating BillingTriggers user...");
                AppUserCredentials appUserCredentials =
                    new AppUserCredentials()
                    {
                        Username = AppSetting.Settings[WEBSITE_SETTING.DorrevioServiceAccount.ToString()],
                        Password = AppSetting.Settings[WEBSITE_SETTING.DorrevioServicePassword.ToString()]
                    };

                LoginTicket.LoginTicketData login = mAuthenticationManager.Authenticate(appUserCredentials);

                if (login?.IsAuthenticated != true)
                    throw new DorrevioException("Couldn't authenticate BillingTriggers user.");
                log.Debug("BillingTriggers user successfully authenticated.");
            }
        }

    } //end class BillingTriggers

} // end namespace 

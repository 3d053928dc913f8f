using System;
using System.Collections.Generic;
using System.Linq;
using Dorrevio.Net.Utility;
using Dorrevio.Net.Models.Notification;
using Dorrevio.Net.DataAccess;

namespace Dorrevio.Net.Managers.BillingTriggers
{
    public interface IBillingTriggersManager
    {
        ///<summary>
        /// Dispatch configured agent report.
        ///</summary>
        void NotifyConfiguredAgentCount(Dictionary<string, int> agentTotals, Dictionary<string, int> eventTotals);
    }

    /// <summary>
    /// Builds one HTML email to SummaryEmailDestination, which serves as both the address and the
    /// display name.
    /// </summary>
    public class BillingTriggersManager : IBillingTriggersManager
    {
        /// <summary>
        /// Dispatches a summary report of configured agents and the billing
        /// events queued for them.
        /// </summary>
        /// <param name="agentTotals"> one or more key/value pairs.
        ///    The key is a datacenter, the value is the number
        ///    of configured agents in that datacenter.
        /// </param>
        /// <param name="eventTotals"> one or more key/value pairs.
        ///    The key is a datacenter, the value is the number
        ///    of billing events queued in that datacenter.
        /// </param>
        public void NotifyConfiguredAgentCount(Dictionary<string, int> agentTotals, Dictionary<string, int> eventTotals)
        {
            using (ScopeLog Scope = new ScopeLog())
            {
                NotificationMessage rEmail = new NotificationMessage(NotificationChannel.Email);
                string summaryEmailDestination = YamlConfManager.GetScalarValue("appSetting", "SummaryEmailDestination");

                rEmail.Recipients = new List<NotificationAddressee> { new NotificationAddressee(summaryEmailDestination, summaryEmailDestination) };
                rEmail.ContentType = ContentType.HTML;

                int agentCount = agentTotals.Values.Sum();
                int eventCount = eventTotals.Values.Sum();

                string whereAmI = YamlConfManager.GetScalarValue("appSetting", "WhereAmI");
                // A total of zero on either side is reported as a run that did not happen, even
                // when the other total is not zero.
                if (agentCount == 0 || eventCount == 0)
                {
                    rEmail.Subject = String.Format("ALERT: BillingTriggers Did Not Run ({0})", whereAmI);
                }
                else if ((agentCount - eventCount) >= 5)
                {
                    // A gap of five or more agents without events is flagged. For example, 100
                    // agents with 95 events raises the alert, while 96 events does not.
                    rEmail.Subject = String.Format("ALERT: Possible BillingTriggers Failures ({0})", whereAmI);
                }
                else
                {
                    rEmail.Subject = String.Format("BillingTriggers Service Summary ({0})", whereAmI);
                }

                // Each agentTotals key is looked up in eventTotals, which throws if that
                // datacenter is missing there.
                foreach (string datacenter in agentTotals.Keys)
                {
                    rEmail.Body +=
                        String.Format(
                            "{0}: {1} of {2} events successfully queued for billing.<br />",
                            datacenter, eventTotals[datacenter], agentTotals[datacenter]
                        );
                }
                // With no datacenters the loop adds no lines, so a placeholder body is sent.
                if (String.IsNullOrWhiteSpace(rEmail.Body))
                {
                    rEmail.Body = "No events queued for billing.";
                }
                NotificationDataAccess.SendNotification(rEmail);
            }
        }
    }
}

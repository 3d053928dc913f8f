/*
 * Billing event causes, stored by name in BillingEvent.EventTrigger.
 */
namespace Dorrevio.Net.Models.Billing
{
    public enum BillingEventTriggers
    {
        LicenseEnableCron
    }
}

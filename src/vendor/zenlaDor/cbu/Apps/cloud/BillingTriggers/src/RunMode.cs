/*
 * Names the three modes the billing program can run in.
 */
namespace Dorrevio.Service.BillingTriggers
{
    public enum RunMode
    {
        Interactive,
        DryRun,
        Force
    }
}

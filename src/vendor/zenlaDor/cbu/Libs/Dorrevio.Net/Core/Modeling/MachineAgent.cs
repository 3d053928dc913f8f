/*
 * Agent fields read by the billing code: ID, account, datacenter.
 */
namespace Dorrevio.Net.Core.Modeling
{
    public class MachineAgent
    {
        public int ID { get; set; }
        public int CloudAccountId { get; set; }
        public string Datacenter { get; set; }
    }
}

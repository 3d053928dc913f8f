/*
 * Sign-in result carrying only whether authentication succeeded.
 */
namespace Dorrevio.Net.Core.Security.Authentication
{
    public class LoginTicket
    {
        public class LoginTicketData
        {
            public bool IsAuthenticated { get; set; }
        }
    }
}

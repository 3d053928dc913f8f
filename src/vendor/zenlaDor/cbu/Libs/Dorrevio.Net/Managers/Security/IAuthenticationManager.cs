/*
 * Sign-in contract: credentials go in, and ticket data saying whether authentication succeeded
 * comes out.
 */
using Dorrevio.Net.Core.Security.Authentication;
using Dorrevio.Net.Models.Security.Authentication;

namespace Dorrevio.Net.Managers.Security
{
    public interface IAuthenticationManager
    {
        ///<summary>
        /// Signs in with credentials.
        ///</summary>
        LoginTicket.LoginTicketData Authenticate(AppUserCredentials credentials);
    }
}

// Stand-in for Dorrevio's sign-in service, which is not part of this program and
// is not rebuilt here: it signs in an account only when it has both a username
// and a password, and checks nothing else.
using System;
using Dorrevio.Net.Core.Security.Authentication;
using Dorrevio.Net.Managers.Security;
using Dorrevio.Net.Models.Security.Authentication;

namespace Dorrevio.Net.Managers.Authentication
{
    public class AuthenticationManager : IAuthenticationManager
    {
        public LoginTicket.LoginTicketData Authenticate(AppUserCredentials credentials)
        {
            return new LoginTicket.LoginTicketData
            {
                IsAuthenticated = !String.IsNullOrEmpty(credentials.Username) &&
                    !String.IsNullOrEmpty(credentials.Password)
            };
        }
    }
}

using Microsoft.Identity.Client;

namespace NeoBeat.Settings.User
{
    /// <summary>The signed-in user, read from the claims of the B2C token.</summary>
    public class LivebornUser
    {
        public string UserName { get; }
        public string Email { get; }
        public string Id { get; }

        public LivebornUser(AuthenticationResult result)
        {
            var claims = result.ClaimsPrincipal;
            // B2C sends the addresses as "emails"; the account's user name is the fallback.
            Email = claims?.FindFirst("emails")?.Value ?? claims?.FindFirst("email")?.Value ?? result.Account?.Username;
            UserName = claims?.FindFirst("name")?.Value ?? Email;
            Id = claims?.FindFirst("oid")?.Value ?? claims?.FindFirst("sub")?.Value ?? result.UniqueId;
        }
    }
}

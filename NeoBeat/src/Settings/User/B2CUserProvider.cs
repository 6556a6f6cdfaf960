using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Identity.Client;
using Microsoft.Identity.Client.Extensibility;
using Xamarin.Forms;

namespace NeoBeat.Settings.User
{
    /// <summary>
    /// Azure AD B2C sign-in through MSAL. One client application (and so one account cache) serves
    /// every instance. A platform may register an IMsalHttpClientFactory and an ICustomWebUi in the
    /// DependencyService; MSAL then uses them.
    /// </summary>
    public class B2CUserProvider
    {
        private static IPublicClientApplication _application;
        private static string[] _scopes;
        private static readonly object ApplicationLock = new object();
        private static event EventHandler<bool> UserStatusChanged;

        private static IPublicClientApplication Application
        {
            get
            {
                lock (ApplicationLock)
                {
                    if (_application == null)
                    {
                        var configuration = DependencyService.Get<B2CConfigurationProvider>() ?? new B2CConfigurationProvider();
                        var builder = PublicClientApplicationBuilder.Create(configuration.ClientId)
                            .WithB2CAuthority(configuration.Authority)
                            .WithRedirectUri(configuration.RedirectUri);
                        var httpClientFactory = DependencyService.Get<IMsalHttpClientFactory>();
                        if (httpClientFactory != null)
                        {
                            builder = builder.WithHttpClientFactory(httpClientFactory);
                        }

                        _scopes = configuration.Scopes;
                        _application = builder.Build();
                    }

                    return _application;
                }
            }
        }

        public async Task<bool> IsUserLoggedIn()
        {
            return (await Application.GetAccountsAsync()).Any();
        }

        /// <summary>The token from the account cache (refreshed if needed), or null when nobody is signed in.</summary>
        public async Task<AuthenticationResult> GetAuthenticationResultSilentAsync()
        {
            var application = Application;
            var account = (await application.GetAccountsAsync()).FirstOrDefault();
            if (account == null)
            {
                return null;
            }

            try
            {
                return await application.AcquireTokenSilent(_scopes, account).ExecuteAsync();
            }
            catch (MsalUiRequiredException)
            {
                return null;
            }
        }

        public async Task<AuthenticationResult> GetAuthenticationResultOrLoginAsync()
        {
            var result = await GetAuthenticationResultSilentAsync();
            if (result != null)
            {
                return result;
            }

            var builder = Application.AcquireTokenInteractive(_scopes).WithParentActivityOrWindow(App.ParentWindow);
            var webUi = DependencyService.Get<ICustomWebUi>();
            if (webUi != null)
            {
                builder = builder.WithCustomWebUi(webUi);
            }

            result = await builder.ExecuteAsync();
            UserStatusChanged?.Invoke(this, true);
            return result;
        }

        public async Task LogoutAsync()
        {
            foreach (var account in (await Application.GetAccountsAsync()).ToList())
            {
                await Application.RemoveAsync(account);
            }

            // App caches the user; clearing it makes the next login tap sign in again.
            App.LoggedInUser = null;
            UserStatusChanged?.Invoke(this, false);
        }

        /// <summary>The callback gets the provider and whether a user is now signed in.</summary>
        public void SubscribeUserStatusChanged(EventHandler<bool> callback)
        {
            UserStatusChanged += callback;
        }
    }
}

using Plugin.Settings;
using Plugin.Settings.Abstractions;

namespace NeoBeat.Settings.User
{
    /// <summary>
    /// The Azure AD B2C sign-in settings and the cloud's upload address. Each value is a setting
    /// with a default, so it can be pointed elsewhere (e.g. at this machine); the test set, chosen
    /// by NeoBeatSettings.IsInDebugMode when this provider is made, reads the keys prefixed "Test".
    /// </summary>
    public class B2CConfigurationProvider
    {
        private ISettings AppSettings => CrossSettings.Current;
        private readonly bool _isTest = new NeoBeatSettings().IsInDebugMode;

        // No tenant, client or server is named here: these defaults are placeholders.
        public string Authority => Get("B2CAuthority", "https://neobeat.b2clogin.com/tfp/neobeat.onmicrosoft.com/B2C_1_SignUpSignIn", "https://neobeattest.b2clogin.com/tfp/neobeattest.onmicrosoft.com/B2C_1_SignUpSignIn");

        public string ClientId => Get("B2CClientId", "00000000-0000-0000-0000-000000000000", "00000000-0000-0000-0000-000000000000");

        public string RedirectUri => Get("B2CRedirectUri", "msal" + ClientId + "://auth", "msal" + ClientId + "://auth");

        /// <summary>Space-separated.</summary>
        public string[] Scopes => Get("B2CScopes", "https://neobeat.onmicrosoft.com/api/episodes.upload", "https://neobeattest.onmicrosoft.com/api/episodes.upload").Split(' ');

        public string UploadAddress => Get("UploadAddress", "https://cloud.neobeat.invalid/api/episodes", "https://cloud-test.neobeat.invalid/api/episodes");

        private string Get(string key, string defaultValue, string testDefaultValue)
        {
            return _isTest ? AppSettings.GetValueOrDefault("Test" + key, testDefaultValue) : AppSettings.GetValueOrDefault(key, defaultValue);
        }
    }
}

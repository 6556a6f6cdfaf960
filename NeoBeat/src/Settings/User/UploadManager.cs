using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using NeoBeat.Models.Db;
using Newtonsoft.Json;
using Xamarin.Forms;

namespace NeoBeat.Settings.User
{
    /// <summary>
    /// Uploads the episodes that are not uploaded yet to the cloud, one JSON document per episode,
    /// with the signed-in user's access token. App starts each run on a new instance, so the
    /// failure channel and the run lock are static.
    /// </summary>
    public class UploadManager
    {
        private static readonly UploadManager Instance = new UploadManager();
        private static readonly HttpClient HttpClient = new HttpClient();
        private static readonly SemaphoreSlim RunLock = new SemaphoreSlim(1, 1);
        private static event EventHandler<Tuple<bool, string>> UploadFailed;

        private static B2CUserProvider UserProvider => DependencyService.Get<B2CUserProvider>() ?? new B2CUserProvider();

        public static UploadManager GetInstance()
        {
            return Instance;
        }

        /// <summary>Item1 is true with the HTTP answer when an upload failed, false after a successful one.</summary>
        public void SubscribeToUploadFailed(EventHandler<Tuple<bool, string>> callback)
        {
            UploadFailed += callback;
        }

        public async Task<LivebornUser> GetLoggedInUserAsync()
        {
            var result = await UserProvider.GetAuthenticationResultSilentAsync();
            return result == null ? null : new LivebornUser(result);
        }

        public async Task UploadCompleteEpisodesInBackgroundIfLoggedInAsync()
        {
            if (!App.IsConnectedToInternet())
            {
                return;
            }

            // One run at a time; a run that waited here still reads the list afresh.
            await RunLock.WaitAsync();
            try
            {
                var authentication = await UserProvider.GetAuthenticationResultSilentAsync();
                if (authentication == null)
                {
                    return;
                }

                App.IsUploading = true;
                new NeoBeatSettings().CompletedFirstLogin = true;
                var address = (DependencyService.Get<B2CConfigurationProvider>() ?? new B2CConfigurationProvider()).UploadAddress;
                var database = EpisodeDatabaseProvider.Database;

                foreach (var episode in await database.GetNotUploadedEpisodesAsync())
                {
                    var request = new HttpRequestMessage(HttpMethod.Post, address)
                    {
                        Content = new StringContent(JsonConvert.SerializeObject(episode), Encoding.UTF8, "application/json")
                    };
                    request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", authentication.AccessToken);

                    string answer;
                    try
                    {
                        using (var response = await HttpClient.SendAsync(request))
                        {
                            answer = ((int)response.StatusCode).ToString();
                            if (!response.IsSuccessStatusCode)
                            {
                                UploadFailed?.Invoke(this, Tuple.Create(true, answer));
                                return;
                            }
                        }
                    }
                    catch (Exception ex) when (ex is HttpRequestException || ex is TaskCanceledException)
                    {
                        // No HTTP answer at all (the server is unreachable or timed out).
                        UploadFailed?.Invoke(this, Tuple.Create(true, ex.Message));
                        return;
                    }

                    await database.MarkEpisodeAsUploadedAsync(episode.Id);
                    database.GetRecentlyUploadedEpisodeAndPublish(episode.Id);
                    UploadFailed?.Invoke(this, Tuple.Create(false, answer));
                }
            }
            finally
            {
                App.IsUploading = false;
                RunLock.Release();
            }
        }
    }
}

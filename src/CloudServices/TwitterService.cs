/*
 * Posts a tweet, optionally with one image, using Tweetinvi with the access and client credentials
 * passed in Options on each call. Nothing is stored on disk, so the authorization methods do
 * nothing and Connect always succeeds. Provides reports only "Post", and the other operations
 * print an error.
 */
using System.IO;
using System.Linq;
using static CloudCom.Common;
using Tweetinvi;

namespace CloudCom.CloudServices
{
    public class TwitterService : ICloudService
    {
        private readonly Options _options;

        public TwitterService(Options options)
        {
            _options = options;
        }

        /// <summary>
        /// Always prints YES, because credentials arrive with each call rather than from a stored
        /// token.
        /// </summary>
        public void IsAuthorized()
        {
            Show.Yes();
        }

        public void RequestAuthenticationCode()
        {
        }

        public void SetAuthenticationCode()
        {
        }

        public void ResetConnection()
        {
        }

        public string Connect()
        {
            return string.Empty;
        }

        public bool Provides()
        {
            var provided = new[]
            {
                "Post",
            };
            return provided.Contains(_options.Provided);
        }

        public void List()
        {
            Show.Error("List not provided for Twitter!");
        }

        public void FileSize()
        {
            Show.Error("FileSize not provided for Twitter!");
        }

        public void Delete()
        {
            Show.Error("Delete not provided for Twitter!");
        }

        public void Upload()
        {
            Show.Error("Upload not provided for Twitter!");
        }

        public void MakeDir()
        {
            Show.Error("MakeDir not provided for Twitter!");
        }

        public void Download()
        {
            Show.Error("Download not provided for Twitter!");
        }

        public void Post()
        {
            // Sets the credentials statically in Tweetinvi before the tweet is built.
            TwitterCredentials.SetCredentials(_options.AccessToken, _options.AccessSecret, _options.ClientId, _options.ClientSecret);
            var tweet = Tweet.CreateTweet(_options.Message);
            if (_options.FileNames.Any())
            {
                // Only the first listed file is attached; any others are ignored.
                var file = _options.FileNames.First();
                tweet.AddMedia(File.ReadAllBytes(file));
            }

            Tweet.PublishTweet(tweet);
            Show.Success();
        }
    }
}

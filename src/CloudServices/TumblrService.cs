/*
 * Connects to Tumblr with OAuth 1.0a through TumblrSharp and stores each user's tokens in a
 * key=value file joined with '&'. RequestAuthenticationCode saves a request token after sending
 * the user to the authorize page. SetAuthenticationCode trades that token and the verifier for an
 * access token. Connect loads the access pair into the client that Post uses to publish a photo,
 * so the steps must run in that order with Connect succeeding before Post. The other data
 * operations only print an error.
 */
using System;
using System.IO;
using System.Linq;
using static CloudCom.Common;
using DontPanic.TumblrSharp;
using DontPanic.TumblrSharp.Client;
using DontPanic.TumblrSharp.OAuth;

namespace CloudCom.CloudServices
{
    public class TumblrService : ICloudService
    {
        private readonly Options _options;
        /// <summary>
        /// Assigned only by a successful Connect, and Post needs it.
        /// </summary>
        private TumblrClient _tumblr;

        public TumblrService(Options options)
        {
            _options = options;
        }

        /// <summary>
        /// The content is read but not inspected, so any existing token file prints YES, even one
        /// without an access token. A file that cannot be read throws.
        /// </summary>
        public void IsAuthorized()
        {
            var fileName = GetTokenFileName();

            if (!System.IO.File.Exists(fileName))
            {
                Show.No();
                return;
            }

            File.ReadAllText(GetTokenFileName());
            Show.Yes();
        }

        public void RequestAuthenticationCode()
        {
            var factory = new OAuthClientFactory();
            var client = factory.Create(_options.ClientId, _options.ClientSecret);
            // .Result blocks until the request token arrives, and failures surface wrapped in an
            // AggregateException.
            var requestTokenTask = client.GetRequestTokenAsync("localhost");
            var requestToken = requestTokenTask.Result;
            
            // An invalid token stops the method here, before the file is touched, so any earlier
            // token file is kept.
            if (requestToken.IsValid)
            {
                string url = client.GetAuthorizeUrl(requestToken).ToString();

                if (_options.Url)
                {
                    Show.ShowUrl(url);
                }
                else
                {
                    System.Diagnostics.Process.Start(url);
                }
            }
            else
            {
                Show.Error("No valid request token received!");
                return;
            }

            var tokenResult = new[]
            {
                string.Format("request_token={0}", requestToken.Key),
                string.Format("request_token_secret={0}", requestToken.Secret)
            };

            // Replaces the whole file and drops any earlier access token. Example content:
            // "request_token=abc&request_token_secret=xyz".
            File.WriteAllText(GetTokenFileName(), string.Join("&", tokenResult));
        }

        public void SetAuthenticationCode()
        {
            string requestToken;
            string requestTokenSecret;
            var fileName = GetTokenFileName();

            try
            {
                using (var streamReader = new StreamReader(fileName))
                {
                    var result = streamReader.ReadToEnd();
                    var pairs = result.Split('&');
                    // Keys and values come from the first and last parts of a split on '=', so a
                    // value containing '=' keeps only its last segment. A duplicate key throws and
                    // is reported by the catch.
                    var tokenData = pairs.ToDictionary(c => c.Split('=').First(), c => c.Split('=').Last());
                    if (!tokenData.TryGetValue("request_token", out requestToken) || !tokenData.TryGetValue("request_token_secret", out requestTokenSecret))
                    {
                        Show.Error("Please request an authentication code first!");
                        return;
                    }
                }
            }
            catch (Exception e)
            {
                Show.Error(e.Message);
                return;
            }

            var factory = new OAuthClientFactory();
            var client = factory.Create(_options.ClientId, _options.ClientSecret);
            var accessTokenRequest = new Token(requestToken, requestTokenSecret);
            // Exchanges the stored request pair and the verifier from AuthenticationCode. .Result
            // blocks, and any failure propagates uncaught, leaving the file unchanged.
            var accesstokenResult = client.GetAccessTokenAsync(accessTokenRequest, _options.AuthenticationCode).Result;

            // The request pair is written back next to the access pair, so both
            // SetAuthenticationCode and Connect can still read the file.
            var tokenResult = new[]
            {
                string.Format("request_token={0}", requestToken),
                string.Format("request_token_secret={0}", requestTokenSecret),
                string.Format("access_token={0}", accesstokenResult.Key),
                string.Format("access_token_secret={0}", accesstokenResult.Secret)
            };
           
            File.WriteAllText(GetTokenFileName(), string.Join("&", tokenResult));
        }

        public void ResetConnection()
        {
            var fileName = GetTokenFileName();

            if (File.Exists(fileName))
            {
                File.Delete(fileName);
            }
        }

        /// <summary>
        /// Returns an empty string once the access pair is found and the client is built. It
        /// returns "User is not authorized" when the file is missing, unreadable, has duplicate
        /// keys or is incomplete.
        /// </summary>
        public string Connect()
        {
            var tokenFile = GetTokenFileName();

            try
            {
                string accessToken;
                string accessTokenSecret;
                using (var streamReader = new StreamReader(tokenFile))
                {
                    var result = streamReader.ReadToEnd();
                    var pairs = result.Split('&');
                    var tokenData = pairs.ToDictionary(c => c.Split('=').First(), c => c.Split('=').Last());
                    if (!tokenData.TryGetValue("access_token", out accessToken) || !tokenData.TryGetValue("access_token_secret", out accessTokenSecret))
                    {
                        return "User is not authorized";
                    }
                }

                var factory = new TumblrClientFactory();
                _tumblr = factory.Create<TumblrClient>(_options.ClientId, _options.ClientSecret, new Token(accessToken, accessTokenSecret));
            }
            catch (Exception)
            {
                return "User is not authorized";
            }

            return string.Empty;
        }

        public bool Provides()
        {
            var provided = new[]
            {
                "IsAuthorized",
                "RequestAuthenticationCode",
                "SetAuthenticationCode",
                "TestConnect",
                "ResetConnection",
                "Post"
            };
            return provided.Contains(_options.Provided);
        }

        public void List()
        {
            Show.Error("List not provided for Tumblr!");
        }

        public void FileSize()
        {
            Show.Error("FileSize not provided for Tumblr!");
        }

        public void Delete()
        {
            Show.Error("Delete not provided for Tumblr!");
        }

        public void Upload()
        {
            Show.Error("Upload not provided for Tumblr!");
        }

        public void MakeDir()
        {
            Show.Error("MakeDir not provided for Tumblr!");
        }

        public void Download()
        {
            Show.Error("Download not provided for Tumblr!");
        }

        /// <summary>
        /// Publishes the first listed file as a photo post with Message as its caption, on the blog
        /// named by Blog. Wait blocks and rethrows a failure wrapped in an AggregateException. With
        /// no file nothing is posted, but OK is still printed.
        /// </summary>
        public void Post()
        {
            if (_options.FileNames.Any())
            {
                var contents = File.ReadAllBytes(_options.FileNames.First());
                // The name and content type are left null, so only the bytes are sent.
                var file = new BinaryFile(contents, null, null);
                var request = PostData.CreatePhoto(file, _options.Message);
                var result = _tumblr.CreatePostAsync(_options.Blog, request);
                result.Wait();
            }

            Show.Success();
        }

        /// <summary>
        /// Uses one file per user, for example ...\TumblrCloudCom\Tumblr.TokenResponse-u1, and
        /// creates the folder when needed.
        /// </summary>
        private string GetTokenFileName()
        {
            var tokenId = string.Format("Tumblr.TokenResponse-{0}", _options.User);
            return Path.Combine(Files.EnsureAppDataSubDir("TumblrCloudCom"), tokenId);
        }
    }
}

/*
 * Connects commands to Flickr through OAuth 1.0a and keeps each user's tokens in a small key=value
 * file joined with '&'. RequestAuthenticationCode gets a request token, sends the user to the
 * authorization page and saves the token pair. SetAuthenticationCode reads that pair back and
 * trades it, with the user's verifier, for an access token, then rewrites the file. Connect loads
 * the access pair into the client that Post uses, so the calls must run in that order and Connect
 * must succeed before Post. The other data operations only print an error.
 */
using System;
using System.IO;
using System.Linq;
using static CloudCom.Common;
using FlickrNet;

namespace CloudCom.CloudServices
{
    public class FlickrService : ICloudService
    {
        private readonly Options _options;
        /// <summary>
        /// Assigned only by a successful Connect, and Post dereferences it, so it stays null until
        /// then.
        /// </summary>
        private Flickr _flickr;

        public FlickrService(Options options)
        {
            _options = options;
        }

        /// <summary>
        /// Prints YES as soon as the token file exists. The content is read but not inspected, so a
        /// file holding only a request token still counts. A file that exists but cannot be read
        /// throws instead of printing.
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
            var flickr = new Flickr(_options.ClientId, _options.ClientSecret);
            // "oob" asks for out-of-band verification: no callback is used, and the user instead
            // gets a code to pass back later as AuthenticationCode.
            var authrequest = flickr.OAuthGetRequestToken("oob");

            var url = flickr.OAuthCalculateAuthorizationUrl(authrequest.Token, AuthLevel.Write);

            // With the Url option the link is only printed for the user to open; otherwise it is
            // handed to the shell, which opens it in the default browser.
            if (_options.Url)
            {
                Show.ShowUrl(url);
            }
            else
            {
                System.Diagnostics.Process.Start(url);                
            }

            var tokenResult = new[]
            {
                string.Format("request_token={0}", authrequest.Token),
                string.Format("request_token_secret={0}", authrequest.TokenSecret)
            };

            // Replaces any earlier file, including a previous access token, so the user stays
            // unauthorized until SetAuthenticationCode completes. Example content:
            // "request_token=abc&request_token_secret=xyz".
            File.WriteAllText(GetTokenFileName(), string.Join("&", tokenResult));
        }

        public void SetAuthenticationCode()
        {
            string requestToken;
            string requestTokenSecret;
            var fileName = GetTokenFileName();

            // A missing file, an unreadable file and a key that appears twice (ToDictionary
            // throws) all land in the catch below, which prints the exception message.
            try
            {
                using (var streamReader = new StreamReader(fileName))
                {
                    var result = streamReader.ReadToEnd();
                    var pairs = result.Split('&');
                    // Each pair is split on '=' and the first part becomes the key, the last the
                    // value, so a value containing '=' keeps only its last segment. An empty file
                    // yields a single empty key, and the check below then reports that no code was
                    // requested.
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

            var flickr = new Flickr(_options.ClientId, _options.ClientSecret);
            // The stored request pair and the verifier from AuthenticationCode are exchanged for a
            // lasting access token; failures here are not caught and reach the caller.
            var accesstokenResult = flickr.OAuthGetAccessToken(requestToken, requestTokenSecret, _options.AuthenticationCode);

            // The request pair is written back next to the access data, so both
            // SetAuthenticationCode and Connect can still read the file.
            var tokenResult = new[]
            {
                string.Format("request_token={0}", requestToken),
                string.Format("request_token_secret={0}", requestTokenSecret),
                string.Format("access_token_name={0}", accesstokenResult.FullName),
                string.Format("access_token={0}", accesstokenResult.Token),
                string.Format("access_token_secret={0}", accesstokenResult.TokenSecret),
                string.Format("access_token_user_id={0}", accesstokenResult.UserId),
                string.Format("access_token_user_name={0}", accesstokenResult.Username),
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
        /// Returns an empty string on success, or "User is not authorized" when the file is
        /// missing, unreadable or holds duplicate keys, or lacks either access key. It only builds
        /// the client from the stored pair.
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

                _flickr = new Flickr(_options.ClientId, _options.ClientSecret) { OAuthAccessToken = accessToken, OAuthAccessTokenSecret = accessTokenSecret };
            }
            catch (Exception)
            {
                return "User is not authorized";
            }

            return string.Empty;
        }

        /// <summary>
        /// Checks the operation name in Options.Provided against the names this service handles,
        /// using an exact, case-sensitive match.
        /// </summary>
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
            Show.Error("List not provided for Flickr!");
        }

        public void FileSize()
        {
            Show.Error("FileSize not provided for Flickr!");
        }

        public void Delete()
        {
            Show.Error("Delete not provided for Flickr!");
        }

        public void Upload()
        {
            Show.Error("Upload not provided for Flickr!");
        }

        public void MakeDir()
        {
            Show.Error("MakeDir not provided for Flickr!");
        }

        public void Download()
        {
            Show.Error("Download not provided for Flickr!");
        }

        /// <summary>
        /// Uploads only the first listed file, with Message as the photo title. When no file is
        /// listed nothing is sent, yet OK is still printed.
        /// </summary>
        public void Post()
        {
            if (_options.FileNames.Any())
            {
                var fileName = _options.FileNames.First();               
                _flickr.UploadPicture(fileName, _options.Message);
            }

            Show.Success();
        }

        /// <summary>
        /// Uses one file per user under application data, for example User "u1" gives
        /// ...\FlickrCloudCom\Flickr.TokenResponse-u1. The folder is created on first use.
        /// </summary>
        private string GetTokenFileName()
        {
            var tokenId = string.Format("Flickr.TokenResponse-{0}", _options.User);
            return Path.Combine(Files.EnsureAppDataSubDir("FlickrCloudCom"), tokenId);
        }
    }
}

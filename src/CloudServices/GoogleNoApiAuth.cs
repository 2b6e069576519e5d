/*
 * Runs the Google OAuth 2.0 installed-app flow by hand. It builds the consent URL, exchanges the
 * pasted code at the token endpoint and saves the raw JSON reply under the file name that the
 * Drive client's FileDataStore reads for the same user. ResetConnection deletes that file, so the
 * next use needs a new authorization.
 */
using System.Collections.Generic;
using System.IO;
using static CloudCom.Common;

namespace CloudCom.CloudServices
{
    public class GoogleNoApiAuth
    {
        private readonly Options _options;

        public GoogleNoApiAuth(Options options)
        {
            _options = options;
        }

        /// <summary>
        /// Prints YES as soon as the token file exists; its content is read but not checked.
        /// </summary>
        public void IsAuthorized()
        {
            var fileName = GetJsonFileName();

            if (!File.Exists(fileName))
            {
                Show.No();
                return;
            }

            File.ReadAllText(GetJsonFileName());
            Show.Yes();
        }

        public void RequestAuthenticationCode()
        {
            // With Url set the link is only printed. Otherwise the link is opened in the default
            // browser and OK follows.
            if (_options.Url)
            {
                Show.ShowUrl(GetAutenticationUri());
                return;
            }

            System.Diagnostics.Process.Start(GetAutenticationUri());
            Show.Success();
        }

        public void SetAuthenticationCode()
        {
            // The redirect_uri must equal the one sent in the consent URL or the token endpoint
            // rejects the code. Values are joined as given, without URL encoding.
            var data = new List<string>
            {
                "code=" + _options.AuthenticationCode,
                "client_id=" + _options.ClientId,
                "client_secret=" + _options.ClientSecret,
                "redirect_uri=urn:ietf:wg:oauth:2.0:oob",
                "grant_type=authorization_code"
            };
            var result = Common.Web.Post("https://accounts.google.com/o/oauth2/token", data);
            // The reply is stored without parsing. An HTTP error makes Web.Post throw, and nothing
            // is written in that case.
            File.WriteAllText(GetJsonFileName(), result);
            Show.Success();
        }

        public void ResetConnection()
        {
            var fileName = GetJsonFileName();

            if (File.Exists(fileName))
            {
                File.Delete(fileName);
            }
        }

        private string GetJsonFileName()
        {
            var tokenId = string.Format("Google.Apis.Auth.OAuth2.Responses.TokenResponse-{0}", _options.User);
            // For example, User "u1" gives
            // ...\Google.Apis.Auth\Google.Apis.Auth.OAuth2.Responses.TokenResponse-u1.
            return Path.Combine(Files.EnsureAppDataSubDir("Google.Apis.Auth"), tokenId);
        }

        private string GetAutenticationUri()
        {
            // login_hint fills in User as the suggested account on the consent page.
            var data = new List<string>
            {
                string.Format("client_id={0}", _options.ClientId),
                "redirect_uri=urn:ietf:wg:oauth:2.0:oob",
                "scope=https://www.googleapis.com/auth/drive",
                "response_type=code",
                string.Format("login_hint={0}", _options.User)
            };

            return "https://accounts.google.com/o/oauth2/auth?" + string.Join("&", data.ToArray());
        }
    }
}

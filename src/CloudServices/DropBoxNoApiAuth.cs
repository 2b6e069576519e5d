/*
 * Runs the Dropbox OAuth2 authorization-code flow with plain web calls. It builds the authorize
 * URL, exchanges the code the user pastes for a token response through a form POST, and keeps that
 * response in a per-user file inside an app-data subfolder. DropBoxService reads the file to
 * connect, and ResetConnection removes it.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using static CloudCom.Common;

namespace CloudCom.CloudServices
{
    public class DropBoxNoApiAuth
    {
        private readonly Options _options;

        public DropBoxNoApiAuth (Options options)
        {
            _options = options;
        }

        public void IsAuthorized()
        {
            var fileName = GetJsonFileName();
            // Being authorized here only means the token file exists; its contents are not
            // checked.
            if (!File.Exists(fileName))
            {
                Show.No();
            }
            else
            {
                File.ReadAllText(GetJsonFileName());
                Show.Yes();
            }
        }

        public void RequestAuthenticationCode()
        {
            // With the Url option the link is printed for the user to open. Otherwise
            // Process.Start hands it to the system's default handler.
            if (_options.Url)
            {
                Show.ShowUrl(GetAutenticationUri());
            }
            else
            {
                Process.Start(GetAutenticationUri());
            }
        }

        public void SetAuthenticationCode()
        {
            var parameters = new List<string>
            {
                $"code={_options.AuthenticationCode}",
                $"client_id={_options.ClientId}",
                $"client_secret={_options.ClientSecret}",
                $"grant_type=authorization_code"
            };
            var result = Web.Post("https://api.dropbox.com/1/oauth2/token", parameters);
            // The raw response body is stored as is and overwrites any earlier token for this
            // user.
            File.WriteAllText(GetJsonFileName(), result);
        }
     
        public void ResetConnection()
        {
            var fileName = GetJsonFileName();
            if (File.Exists(fileName))
            {
                File.Delete(fileName);
            }
        }

        public string GetJsonFileName()
        {
            // The file name includes the user name, so several accounts can be authorized side by
            // side.
            return Path.Combine(Files.EnsureAppDataSubDir("DropBoxCloudCom"), string.Format("DropBox.TokenResponse-{0}", _options.User));
        }

        private string GetAutenticationUri()
        {
            var parameters = new List<string>
            {
                $"client_id={_options.ClientId}",
                "response_type=code"
            };
            return "https://www.dropbox.com/1/oauth2/authorize?" + string.Join("&", parameters.ToArray());
        }
    }
}

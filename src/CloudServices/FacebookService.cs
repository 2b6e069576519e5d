/*
 * Runs the Facebook commands through the Facebook Graph client. Only authorization and posting do
 * real work; the file commands just report an error. The OAuth code is exchanged for a token
 * response that is saved in a per-user file. Connect parses that file as key=value pairs, builds
 * the client and looks up the id of "me", which Post then targets. Post therefore needs a
 * successful Connect first.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Dynamic;
using System.IO;
using System.Linq;
using static CloudCom.Common;
using Facebook;

namespace CloudCom.CloudServices
{
    public class FacebookService : ICloudService
    {
        private readonly Options _options;
        private FacebookClient _client;
        /// <summary>
        /// Id returned by the "me" request; Post sends to the photos edge under it.
        /// </summary>
        private string _pageId;
        public FacebookService(Options options)
        {
            _options = options;
        }

        public void IsAuthorized()
        {
            var fileName = GetTokenFileName();
            // Being authorized here only means the token file exists.
            if (!File.Exists(fileName))
            {
                Show.No();
            }
            else
            {
                File.ReadAllText(GetTokenFileName());
                Show.Yes();
            }
        }

        public void RequestAuthenticationCode()
        {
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
                "redirect_uri=https://www.facebook.com/connect/login_success.html"
            };
            // The redirect_uri must match the one used in the authorize URL for the code exchange
            // to be accepted.
            var result = Web.Post("https://graph.facebook.com/oauth/access_token", parameters);
            // The body is saved unparsed. Connect expects it in the form
            // access_token=...&key=value.
            File.WriteAllText(GetTokenFileName(), result);
            Show.Success();
        }

        public void ResetConnection()
        {
            var fileName = GetTokenFileName();
            if (File.Exists(fileName))
            {
                File.Delete(fileName);
            }
        }

        public string Connect()
        {
            var fileName = GetTokenFileName();
            try
            {
                using (var reader = new StreamReader(fileName))
                {
                    var result = reader.ReadToEnd();
                    var pairs = result.Split(new[] { '&' });
                    // Each pair is split on '='. The first piece becomes the key and the last
                    // piece the value, so "access_token=abc" maps access_token to abc. A value
                    // that contains '=' keeps only the text after its last '='. A duplicate key
                    // makes ToDictionary throw, and the catch below reports that as not
                    // authorized.
                    var dict = pairs.ToDictionary(c => c.Split(new[] { '=' }).First(), c => c.Split(new[] { '=' }).Last());
                    string accessToken;
                    if (!dict.TryGetValue("access_token", out accessToken))
                        return "User is not authorized";
                    _client = new FacebookClient(accessToken);
                    // This network request also checks that the token works. Any failure is
                    // reported through the catch as not authorized.
                    dynamic data = _client.Get("me");
                    _pageId = data.id;
                }
            }
            catch (Exception)
            {
                return "User is not authorized";
            }
            return string.Empty;
        }

        public bool Provides()
        {
            var provides = new[]
                               {
                                   "IsAuthorized",
                                   "RequestAuthenticationCode",
                                   "SetAuthenticationCode",
                                   "TestConnect",
                                   "ResetConnection",
                                   "Post"
                               };
            return provides.Contains(_options.Provided);
        }

        public void List()
        {
            Show.Error("List not provided for Facebook!");
        }

        public void FileSize()
        {
            Show.Error("FileSize not provided for Facebook!");
        }

        public void Delete()
        {
            Show.Error("Delete not provided for Facebook!");
        }

        public void Upload()
        {
            Show.Error("Upload not provided for Facebook!");
        }

        public void MakeDir()
        {
            Show.Error("MakeDir not provided for Facebook!");
        }

        public void Download()
        {
            Show.Error("Download not provided for Facebook!");
        }

        public void Post()
        {
            dynamic parameters = new ExpandoObject();

            parameters.title = "Good News";
            parameters.message = _options.Message;

            // Only the first file is attached; any further names are ignored.
            if (_options.FileNames.Any())
            {
                var fileName = _options.FileNames.First();
                var mimeType = MimeTypes.FromFileName(fileName);
                // The upload name is built from the MIME subtype rather than the local name, so
                // image/png gives content.png.
                var extension = string.Format("content.{0}", mimeType.Split(new [] {'/'}).Last());
                parameters.source = new FacebookMediaObject { ContentType = mimeType, FileName = extension }.SetValue(File.ReadAllBytes(fileName));
            }

            // The request goes to the photos edge of the connected id, whether or not a file was
            // attached.
            _client.Post(_pageId + "/photos", parameters);
            Show.Success();
        }

        private string GetTokenFileName()
        {
            return Path.Combine(Files.EnsureAppDataSubDir("FacebookCloudCom"),
                                        string.Format("Facebook.TokenResponse-{0}", _options.User));
        }

        private string GetAutenticationUri()
        {
            var parameters = new List<string>
            {
                $"client_id={_options.ClientId}",
                "scope=publish_actions",
                "redirect_uri=https://www.facebook.com/connect/login_success.html",
                "response_type=code"
            };
            // The scope asks for permission to publish. response_type=code returns a code that the
            // user later passes to SetAuthenticationCode.
            return "https://www.facebook.com/dialog/oauth?" + string.Join("&", parameters.ToArray());
        }
    }
}

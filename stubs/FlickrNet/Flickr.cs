// Stand-in for the FlickrNet client library, which the package registry does not serve.
// Only the members that FlickrService calls. Request tokens are made fresh for each request, the
// verifier names the account that signed in and the access token names it; an uploaded picture is
// recorded as files under ApplicationData/Stubs/FlickrNet/<account>/<number of the picture>.
using System;
using System.IO;

namespace FlickrNet
{
    public enum AuthLevel
    {
        Write
    }

    public class OAuthRequestToken
    {
        public string Token { get; set; }
        public string TokenSecret { get; set; }
    }

    public class OAuthAccessToken
    {
        public string FullName { get; set; }
        public string Token { get; set; }
        public string TokenSecret { get; set; }
        public string UserId { get; set; }
        public string Username { get; set; }
    }

    public class Flickr
    {
        public Flickr(string apiKey, string sharedSecret)
        {
        }

        public string OAuthAccessToken { get; set; }
        public string OAuthAccessTokenSecret { get; set; }

        public OAuthRequestToken OAuthGetRequestToken(string callbackUrl)
        {
            return new OAuthRequestToken { Token = Guid.NewGuid().ToString("N"), TokenSecret = Guid.NewGuid().ToString("N") };
        }

        public string OAuthCalculateAuthorizationUrl(string requestToken, AuthLevel perms)
        {
            return $"https://www.flickr.com/services/oauth/authorize?oauth_token={requestToken}&perms={perms.ToString().ToLower()}";
        }

        public OAuthAccessToken OAuthGetAccessToken(string requestToken, string requestTokenSecret, string verifier)
        {
            if (string.IsNullOrEmpty(requestToken) || string.IsNullOrEmpty(verifier))
            {
                throw new Exception("oauth_problem=token_rejected");
            }

            return new OAuthAccessToken { FullName = verifier, Token = verifier, TokenSecret = Guid.NewGuid().ToString("N"), UserId = verifier, Username = verifier };
        }

        public string UploadPicture(string fileName, string title)
        {
            var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Stubs", "FlickrNet", OAuthAccessToken);
            var picture = Directory.CreateDirectory(Path.Combine(folder, (Directory.CreateDirectory(folder).GetDirectories().Length + 1).ToString())).FullName;
            File.Copy(fileName, Path.Combine(picture, Path.GetFileName(fileName)));
            File.WriteAllText(Path.Combine(picture, "title"), title);
            return Path.GetFileName(picture);
        }
    }
}

// Stand-in for the TumblrSharp client library, which the package registry does not serve.
// Only the members that TumblrService calls. Request tokens are made fresh for each request, the
// verifier names the account that signed in and the access token names it; a photo post is
// recorded as files under ApplicationData/Stubs/TumblrSharp/<blog>/<number of the post>.
using System;
using System.IO;
using System.Threading.Tasks;
using DontPanic.TumblrSharp.Client;
using DontPanic.TumblrSharp.OAuth;

namespace DontPanic.TumblrSharp
{
    public class BinaryFile
    {
        public BinaryFile(byte[] data, string fileName, string contentType)
        {
            Data = data;
            FileName = fileName;
        }

        public byte[] Data { get; }
        public string FileName { get; }
    }

    public class TumblrClientFactory
    {
        public T Create<T>(string consumerKey, string consumerSecret, Token oAuthToken) where T : TumblrClient
        {
            // The consumer key and secret are dropped and the client ignores the token;
            // TumblrSharp signs each request with them.
            return (T)new TumblrClient(oAuthToken);
        }
    }
}

namespace DontPanic.TumblrSharp.OAuth
{
    public class Token
    {
        public Token(string key, string secret)
        {
            Key = key;
            Secret = secret;
        }

        public string Key { get; }
        public string Secret { get; }
        public bool IsValid => !string.IsNullOrEmpty(Key) && !string.IsNullOrEmpty(Secret);
    }

    public class OAuthClientFactory
    {
        public OAuthClient Create(string consumerKey, string consumerSecret)
        {
            return new OAuthClient();
        }
    }

    public class OAuthClient
    {
        public Task<Token> GetRequestTokenAsync(string callbackUrl)
        {
            return Task.FromResult(new Token(Guid.NewGuid().ToString("N"), Guid.NewGuid().ToString("N")));
        }

        public Uri GetAuthorizeUrl(Token requestToken)
        {
            return new Uri($"https://www.tumblr.com/oauth/authorize?oauth_token={requestToken.Key}");
        }

        public Task<Token> GetAccessTokenAsync(Token requestToken, string verifierUrl)
        {
            if (!requestToken.IsValid || string.IsNullOrEmpty(verifierUrl))
            {
                throw new Exception("oauth_problem=token_rejected");
            }

            // The whole verifierUrl string becomes the token's key, whereas TumblrSharp reads
            // oauth_verifier out of that URL and asks Tumblr for the token.
            return Task.FromResult(new Token(verifierUrl, Guid.NewGuid().ToString("N")));
        }
    }
}

namespace DontPanic.TumblrSharp.Client
{
    public class PostData
    {
        public BinaryFile Photo { get; private set; }
        public string Caption { get; private set; }

        public static PostData CreatePhoto(BinaryFile photo, string caption)
        {
            return new PostData { Photo = photo, Caption = caption };
        }
    }

    public class TumblrClient
    {
        public TumblrClient(Token oAuthToken)
        {
        }

        public Task CreatePostAsync(string blogName, PostData postData)
        {
            return Task.Run(() =>
            {
                var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Stubs", "TumblrSharp", blogName);
                var post = Directory.CreateDirectory(Path.Combine(folder, (Directory.CreateDirectory(folder).GetDirectories().Length + 1).ToString())).FullName;
                File.WriteAllBytes(Path.Combine(post, postData.Photo.FileName ?? "photo"), postData.Photo.Data);
                File.WriteAllText(Path.Combine(post, "caption"), postData.Caption);
            });
        }
    }
}

/*
 * Takes each posting service from sign-in through to a post with a file, against the sign-in
 * server shared by the class fixture. xUnit builds a new SocialTests for each test, so each test
 * gets its own config folder but the same server. The checks then read what the post left under
 * the Stubs folder inside that config folder.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace CloudCom.Tests
{
    // Posting services: a post is recorded by the stand-in under ApplicationData/Stubs/<library>/<account or blog>/<number>.
    public class SocialTests : IClassFixture<SignInServer>
    {
        private readonly User _user;

        /// <summary>
        /// xUnit injects the same SignInServer into every test of this class and disposes it after
        /// the last one.
        /// </summary>
        public SocialTests(SignInServer server)
        {
            _user = new User(server.Url);
        }

        [Fact]
        public void Facebook_SignsInAndPostsMessageWithPhoto()
        {
            // The array ends with "-command", so Args appends the command name and its own options
            // straight after it.
            string[] facebook = { "-provider", "Facebook", "-user", "ann", "-clientid", "cid", "-clientsecret", "secret", "-command" };
            Assert.StartsWith("https://www.facebook.com/dialog/oauth?client_id=cid&", Assert.Single(_user.Run(Args(facebook, "RequestAuthenticationCode", "-url"))));
            Assert.Equal(new[] { "ERROR User is not authorized" }, _user.Run(Args(facebook, "TestConnect")));
            // Facebook answers OK here, while the OAuth1 services below print nothing for the same
            // step.
            Assert.Equal(new[] { "OK" }, _user.Run(Args(facebook, "SetAuthenticationCode", "-code", "ann")));
            Assert.Equal(new[] { "OK" }, _user.Run(Args(facebook, "TestConnect")));
            // "Good" and "morning" reach CloudCom as two separate arguments, because Run quotes
            // each one. The check below expects them joined with one space.
            Assert.Equal(new[] { "OK" }, _user.Run(Args(facebook, "Post", "-message", "Good", "morning", "-files", _user.MakeFile("photo.png", "PNG bytes"))));
            Assert.Equal("Good morning", File.ReadAllText(_user.AppData("Stubs", "Facebook", "ann", "photos", "1", "message")));
            // The content file's extension is not fixed, hence the pattern. Assert.Single also
            // requires that exactly one such file exists.
            Assert.Equal("PNG bytes", File.ReadAllText(Assert.Single(Directory.GetFiles(_user.AppData("Stubs", "Facebook", "ann", "photos", "1"), "content.*"))));
        }

        /// <summary>
        /// The two rows differ in the library folder, the account folder (Flickr uses the user ann,
        /// Tumblr uses the blog annsblog), and the name of the file that holds the message.
        /// </summary>
        [Theory]
        [InlineData("Flickr", "https://www.flickr.com/services/oauth/authorize?oauth_token=", "FlickrNet", "ann", "title")]
        [InlineData("Tumblr", "https://www.tumblr.com/oauth/authorize?oauth_token=", "TumblrSharp", "annsblog", "caption")]
        public void OAuth1Service_SignsInWithTheVerifierAndPostsPhoto(string provider, string authorizeUrl, string library, string account, string textFile)
        {
            // "-blog" is passed to both providers, but only the Tumblr row expects it as the
            // account folder.
            string[] service = { "-provider", provider, "-user", "ann", "-clientid", "cid", "-clientsecret", "secret", "-blog", "annsblog", "-command" };
            var tokenFile = _user.AppData(provider + "CloudCom", provider + ".TokenResponse-ann");
            Assert.StartsWith(authorizeUrl, Assert.Single(_user.Run(Args(service, "RequestAuthenticationCode", "-url"))));
            // The request token saved by this step must still be in the same config folder when
            // SetAuthenticationCode runs, so the steps must run in this order.
            Assert.StartsWith("request_token=", File.ReadAllText(tokenFile));
            Assert.Equal(new[] { "ERROR User is not authorized" }, _user.Run(Args(service, "TestConnect")));
            Assert.Empty(_user.Run(Args(service, "SetAuthenticationCode", "-code", "ann")));
            // After the code is set, the token file holds access_token=ann with other fields on
            // both sides of it.
            Assert.Contains("&access_token=ann&", File.ReadAllText(tokenFile));
            Assert.Equal(new[] { "OK" }, _user.Run(Args(service, "TestConnect")));
            Assert.Equal(new[] { "OK" }, _user.Run(Args(service, "Post", "-message", "At", "sea", "-files", _user.MakeFile("sea.png", "PNG bytes"))));
            Assert.Equal("At sea", File.ReadAllText(_user.AppData("Stubs", library, account, "1", textFile)));
            // Two files are expected: the message file and the uploaded photo.
            Assert.Equal(2, Directory.GetFiles(_user.AppData("Stubs", library, account, "1")).Length);
        }

        [Fact]
        public void Twitter_PostsTweetWithMedia()
        {
            // Sign-in is skipped here because the access token and secret are given on the command
            // line. The posts folder is named after the access token "ann".
            Assert.Equal(new[] { "OK" }, _user.Run("-provider", "Twitter", "-command", "Post", "-accesstoken", "ann", "-accesssecret", "s", "-clientid", "cid", "-clientsecret", "secret", "-message", "Hello", "-files", _user.MakeFile("sea.png", "PNG bytes")));
            Assert.Equal("Hello", File.ReadAllText(_user.AppData("Stubs", "Tweetinvi", "ann", "1", "text")));
            Assert.Equal("PNG bytes", File.ReadAllText(_user.AppData("Stubs", "Tweetinvi", "ann", "1", "media1")));
        }

        /// <summary>
        /// Returns the service's arguments followed by the command and its options, e.g. [...,
        /// "-command"] + ["TestConnect"].
        /// </summary>
        private static string[] Args(string[] service, params string[] command)
        {
            return service.Concat(command).ToArray();
        }
    }
}

// Stand-in for the Tweetinvi client library (Twitter), which the package registry does not serve.
// Only the members that TwitterService calls. The access token names the account; a published
// tweet is recorded as files under ApplicationData/Stubs/Tweetinvi/<account>/<number of the tweet>.
using System;
using System.Collections.Generic;
using System.IO;

namespace Tweetinvi
{
    public static class TwitterCredentials
    {
        internal static string AccessToken { get; private set; }

        public static void SetCredentials(string accessToken, string accessTokenSecret, string consumerKey, string consumerSecret)
        {
            AccessToken = accessToken;
        }
    }

    public class Tweet
    {
        private readonly List<byte[]> _media = new List<byte[]>();
        private string _text;

        public static Tweet CreateTweet(string text)
        {
            return new Tweet { _text = text };
        }

        public void AddMedia(byte[] data)
        {
            _media.Add(data);
        }

        public static bool PublishTweet(Tweet tweet)
        {
            if (string.IsNullOrEmpty(TwitterCredentials.AccessToken))
            {
                throw new Exception("(401) Could not authenticate you");
            }

            var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Stubs", "Tweetinvi", TwitterCredentials.AccessToken);
            var post = Directory.CreateDirectory(Path.Combine(folder, (Directory.CreateDirectory(folder).GetDirectories().Length + 1).ToString())).FullName;
            File.WriteAllText(Path.Combine(post, "text"), tweet._text);
            for (var i = 0; i < tweet._media.Count; i++)
            {
                File.WriteAllBytes(Path.Combine(post, $"media{i + 1}"), tweet._media[i]);
            }

            return true;
        }
    }
}

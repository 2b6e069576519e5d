// Stand-in for the Facebook client library, which the package registry does not serve.
// Only the members that FacebookService calls. The access token names the account ("me");
// a post is recorded as files under ApplicationData/Stubs/Facebook/<path>/<number of the post>.
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.IO;

namespace Facebook
{
    public class FacebookClient
    {
        private readonly string _accessToken;

        public FacebookClient(string accessToken)
        {
            _accessToken = accessToken;
        }

        public object Get(string path)
        {
            // Only "me" is answered, with the access token as its id; the real client fetches any
            // Graph API path.
            if (path != "me" || string.IsNullOrEmpty(_accessToken))
            {
                throw new Exception($"(OAuthException) Cannot get {path}");
            }

            IDictionary<string, object> result = new ExpandoObject();
            result["id"] = _accessToken;
            return result;
        }

        public object Post(string path, object parameters)
        {
            var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Stubs", "Facebook", path);
            var post = Directory.CreateDirectory(Path.Combine(folder, (Directory.CreateDirectory(folder).GetDirectories().Length + 1).ToString())).FullName;
            foreach (var parameter in (IDictionary<string, object>)parameters)
            {
                var media = parameter.Value as FacebookMediaObject;
                if (media != null)
                {
                    File.WriteAllBytes(Path.Combine(post, media.FileName), media.GetValue());
                }
                else
                {
                    File.WriteAllText(Path.Combine(post, parameter.Key), Convert.ToString(parameter.Value));
                }
            }

            // The real client returns Facebook's parsed answer; here the answer is just the number
            // of the recorded post.
            return Path.GetFileName(post);
        }
    }

    public class FacebookMediaObject
    {
        private byte[] _value;

        public string ContentType { get; set; }
        public string FileName { get; set; }

        public FacebookMediaObject SetValue(byte[] value)
        {
            _value = value;
            return this;
        }

        public byte[] GetValue()
        {
            return _value;
        }
    }
}

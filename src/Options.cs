/*
 * Turns the program's command-line arguments into read-only settings, all computed once in the
 * constructor. -provider and -command are matched case-insensitively against the Provider and
 * CommandType names, and Valid is true only if both succeed; each failure is reported through
 * Show.Error. Every other key is read as its first value, as all its values, or only as present or
 * absent. Absent keys give null, an empty list, an empty message or false. -path values are also
 * split into folder and file names.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using static CloudCom.Common;

namespace CloudCom
{
    public enum Provider
    {
        GoogleDrive,
        DropBox,
        Facebook,
        Twitter,
        Flickr,
        Tumblr
    }

    public enum CommandType
    {
        IsAuthorized,
        RequestAuthenticationCode,
        SetAuthenticationCode,
        Provides,
        ResetConnection,
        TestConnect,
        List,
        FileSize,
        Delete,
        Upload,
        MakeDir,
        Download,
        Post
    }

    public class Options
    {
        private readonly Arguments _arguments;

        public Options(string[] args)
        {
            _arguments = new Arguments(args);
            Provider provider;
            var commandType = default(CommandType);
            // && stops at the first failure: a bad -provider leaves -command unparsed, so only one
            // error shows and CommandType keeps its default, IsAuthorized.
            Valid = TryParse("-provider", out provider) && TryParse("-command", out commandType);
            Provider = provider;
            CommandType = commandType;
            User = GetValue("-user");
            ClientId = GetValue("-clientid");
            ClientSecret = GetValue("-clientsecret");
            AuthenticationCode = GetValue("-code");
            Url = _arguments.HasKey("-url");
            Provided = GetValue("-provided");
            // Each -path value is split on '/' with empty pieces dropped, so "-path docs/sub" and
            // "-path docs sub" both give [docs, sub], and "/" alone gives an empty list.
            ItemPath = GetValues("-path").SelectMany(v => v.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries)).ToList();
            WorkOnFolders = _arguments.HasKey("-folders");
            FileNames = GetValues("-files");
            TargetFile = GetValue("-target");
            Message = string.Join(" ", GetValues("-message"));
            AccessToken = GetValue("-accesstoken");
            AccessSecret = GetValue("-accesssecret");
            Blog = GetValue("-blog");
        }

        public bool Valid { get; }
        public Provider Provider { get; }
        public CommandType CommandType { get; }
        public string User { get; }
        public string ClientId { get; }
        public string ClientSecret { get; }
        public string AuthenticationCode { get; }
        public bool Url { get; }
        public string Provided { get; }
        public IList<string> ItemPath { get; }
        public bool WorkOnFolders { get; }
        public IList<string> FileNames { get; }
        public string TargetFile { get; }
        public string Message { get; }
        public string AccessToken { get; }
        public string AccessSecret { get; }
        public string Blog { get; }

        private IList<string> GetValues(string key)
        {
            // A missing key gives an empty list rather than null, so callers can enumerate the
            // result without checks.
            return _arguments.GetValues(key) ?? new List<string>();
        }

        private string GetValue(string key)
        {
            return GetValues(key).FirstOrDefault();
        }

        private bool TryParse<T>(string key, out T value) where T : struct
        {
            value = default(T);
            var given = GetValue(key);
            if (given == null)
            {
                Show.Error($"Option {key} is missing!");
                return false;
            }

            // Only enum names count: "dropbox" matches DropBox, while a number such as "1", which
            // Enum.Parse alone would accept, is reported as unknown.
            var name = Enum.GetNames(typeof(T)).FirstOrDefault(n => string.Equals(n, given, StringComparison.OrdinalIgnoreCase));
            if (name == null)
            {
                Show.Error($"Unknown value {given} for option {key}!");
                return false;
            }

            value = (T)Enum.Parse(typeof(T), name);
            return true;
        }
    }
}

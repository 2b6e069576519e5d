// Stand-in for the DropNet client library (Dropbox), which the package registry does not serve.
// Only the members that DropBoxService calls. The account is the one that the access token names;
// its files are a real folder tree under ApplicationData/Stubs/DropNet/<account>.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DropNet.Models;

namespace DropNet
{
    public class DropNetClient
    {
        public enum AuthenticationMethod
        {
            OAuth2
        }

        /// <summary>
        /// The key and secret are ignored here; DropNet keeps them to authorize its requests to
        /// Dropbox.
        /// </summary>
        public DropNetClient(string apiKey, string appSecret, AuthenticationMethod authenticationMethod)
        {
        }

        public UserLogin UserLogin { get; set; }

        public AccountInfo AccountInfo()
        {
            // The email is simply the access token, where DropNet asks Dropbox for the account's
            // details.
            return new AccountInfo { email = UserLogin.Token };
        }

        public MetaData GetMetaData(string path)
        {
            var fullPath = Resolve(path);
            if (Directory.Exists(fullPath))
            {
                return ToMetaData(new DirectoryInfo(fullPath), true);
            }

            if (File.Exists(fullPath))
            {
                return ToMetaData(new FileInfo(fullPath), false);
            }

            throw NotFound(path);
        }

        public MetaData CreateFolder(string path)
        {
            var fullPath = Resolve(path);
            if (!Directory.Exists(Path.GetDirectoryName(fullPath)))
            {
                throw NotFound(path);
            }

            if (Directory.Exists(fullPath) || File.Exists(fullPath))
            {
                throw new Exception($"(403) Forbidden: {path} already exists");
            }

            return ToMetaData(Directory.CreateDirectory(fullPath), false);
        }

        public MetaData UploadFile(string path, string fileName, Stream stream)
        {
            var folder = Resolve(path);
            if (!Directory.Exists(folder))
            {
                throw NotFound(path);
            }

            var target = Path.Combine(folder, fileName);
            using (var file = File.Create(target))
            {
                stream.CopyTo(file);
            }

            return ToMetaData(new FileInfo(target), false);
        }

        public byte[] GetFile(string path)
        {
            var fullPath = Resolve(path);
            if (!File.Exists(fullPath))
            {
                throw NotFound(path);
            }

            return File.ReadAllBytes(fullPath);
        }

        public MetaData Delete(string path)
        {
            var metaData = GetMetaData(path);
            if (metaData.Is_Dir)
            {
                Directory.Delete(Resolve(path), true);
            }
            else
            {
                File.Delete(Resolve(path));
            }

            metaData.Is_Deleted = true;
            return metaData;
        }

        private string Resolve(string path)
        {
            var root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Stubs", "DropNet", UserLogin.Token);
            var parts = path.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Any(part => part == "." || part == ".."))
            {
                throw NotFound(path);
            }

            return Path.Combine(new[] { Directory.CreateDirectory(root).FullName }.Concat(parts).ToArray());
        }

        private static MetaData ToMetaData(FileSystemInfo info, bool withContents)
        {
            var directory = info as DirectoryInfo;
            return new MetaData
            {
                Name = info.Name,
                Is_Dir = directory != null,
                Bytes = directory == null ? ((FileInfo)info).Length : 0,
                Contents = withContents ? directory.GetFileSystemInfos().Select(item => ToMetaData(item, false)).ToList() : new List<MetaData>()
            };
        }

        private static Exception NotFound(string path)
        {
            return new Exception($"(404) Not Found: {path}");
        }
    }
}

/*
 * Runs the Dropbox file commands through the DropNet client. Connect must succeed first: it reads
 * the access token from the JSON file kept by DropBoxNoApiAuth and creates the client that every
 * file command uses. Cloud paths arrive in ItemPath as a list of names. GetFolderPath checks them
 * one level at a time against server metadata and returns a slash-joined path, or null if any
 * level is missing. Most commands take the last element as the target name and the rest as its
 * parent folder.
 */
using DropNet;
using DropNet.Models;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using static CloudCom.Common;
using Newtonsoft.Json.Linq;

namespace CloudCom.CloudServices
{
    public class DropBoxService : ICloudService
    {
        private readonly Options _options;
        /// <summary>
        /// Null until Connect succeeds; every file operation below dereferences it.
        /// </summary>
        private DropNetClient _client;
        public DropBoxService(Options options)
        {
            _options = options;
        }

        public void IsAuthorized()
        {
            new DropBoxNoApiAuth(_options).IsAuthorized();
        }

        public void RequestAuthenticationCode()
        {
            new DropBoxNoApiAuth(_options).RequestAuthenticationCode();
        }

        public void SetAuthenticationCode()
        {
            var auth = new DropBoxNoApiAuth(_options);
            auth.SetAuthenticationCode();
            // After the token is saved, the code connects and compares the account email with the
            // User option. On a mismatch the token file is deleted, so the wrong account is not
            // kept. If Connect fails, nothing is shown.
            if (string.IsNullOrEmpty(Connect()))
            {
                var account = _client.AccountInfo();
                if (account.email != _options.User)
                {
                    Show.Error($"Please connect to the Drop Box Account of {_options.User}");
                    File.Delete(auth.GetJsonFileName());
                }
                else
                {
                    Show.Success();
                }
            }
        }

        public void ResetConnection()
        {
            new DropBoxNoApiAuth(_options).ResetConnection();
        }

        public string Connect()
        {
            string accessToken;
            var fileName = new DropBoxNoApiAuth(_options).GetJsonFileName();
            try
            {
                using (var reader = new StreamReader(fileName))
                {
                    var jsonString = reader.ReadToEnd();
                    // A missing file, invalid JSON or an absent access_token all end in the catch
                    // below and are reported as not authorized.
                    var obj = (JObject)Newtonsoft.Json.JsonConvert.DeserializeObject(jsonString);
                    var token = obj.GetValue("access_token");
                    accessToken = token.Value<string>();
                }
            }
            catch (Exception)
            {
                return "User is not authorized";
            }

            _client = new DropNetClient(_options.ClientId, _options.ClientSecret, DropNetClient.AuthenticationMethod.OAuth2) { UserLogin = new UserLogin { Token = accessToken } };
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
                                   "Upload",
                                   "MakeDir",
                                   "List",
                                   "FileSize",
                                   "Delete",
                                   "Download"
                               };
            // The requested command name is matched exactly against this list. Post is not in it.
            return provides.Contains(_options.Provided);
        }

        public void List()
        {
            var folderPath = GetFolderPath(_options.ItemPath);
            if (folderPath == null)
            {
                Show.Error("Specified parent folder does not exist!");
            }
            else
            {
                var metaData = _client.GetMetaData(folderPath);
                // Keeps live entries whose kind matches WorkOnFolders: folders when true, files
                // when false. Here ItemPath is the folder being listed, not a parent plus a name.
                var models = metaData.Contents.Where(md => !md.Is_Deleted && md.Is_Dir == _options.WorkOnFolders);
                foreach (var item in models.Select(it => it.Name))
                {
                    Show.ShowItem(item);
                }
            }
        }

        public void FileSize()
        {
            // The parent is every element except the last. For example, [docs, a.txt] resolves
            // /docs and then looks for a file named a.txt directly inside it.
            var folderPath = GetFolderPath(_options.ItemPath.Take(_options.ItemPath.Count - 1));
            if (folderPath == null)
            {
                Show.Error("Specified parent folder does not exist!");
            }
            else
            {
                var metaData = _client.GetMetaData(folderPath);
                var models = metaData.Contents.Where(md => !md.Is_Deleted && !md.Is_Dir && md.Name == _options.ItemPath.Last());
                var model = models.FirstOrDefault();
                if (model == null)
                {
                    Show.Error("Specified file does not exist!");
                }
                else
                {
                    Show.ShowFileSize(model.Bytes);
                }
            }
        }

        public void Delete()
        {
            var folderPath = GetFolderPath(_options.ItemPath.Take(_options.ItemPath.Count - 1));
            if (folderPath == null)
            {
                Show.Error("Specified parent folder does not exist!");
            }
            else
            {
                // For example, /docs plus a.txt gives /docs/a.txt.
                var toDelete = folderPath + "/" + _options.ItemPath.Last();
                // A folder is deleted only if it has no live entries. A file is deleted without
                // any further check.
                if (_options.WorkOnFolders)
                {
                    var metaData = _client.GetMetaData(toDelete);
                    if (metaData.Contents.Any(md => !md.Is_Deleted))
                    {
                        Show.Error($"The folder {toDelete} is not empty!");
                        return;
                    }
                }

                _client.Delete(toDelete);
                Show.ShowItem(_options.ItemPath.Last());
            }
        }

        public void Upload()
        {
            // The whole ItemPath names the destination folder, and each local file is uploaded
            // into it.
            var folderPath = GetFolderPath(_options.ItemPath);
            if (folderPath == null)
            {
                Show.Error("Specified parent folder does not exist!");
            }
            else
            {
                foreach (var fileName in _options.FileNames)
                {
                    var bytes = File.ReadAllBytes(fileName);
                    var stream = new MemoryStream(bytes);
                    // Path.GetFileName drops the local directory, so C:\x\a.png is uploaded as
                    // a.png.
                    var md = _client.UploadFile(folderPath + "/", Path.GetFileName(fileName), stream);
                    Show.ShowItem(md.Name);
                }
            }
        }

        public void MakeDir()
        {
            var folderPath = GetFolderPath(_options.ItemPath.Take(_options.ItemPath.Count - 1));
            if (folderPath == null)
            {
                Show.Error("Specified parent folder does not exist!");
            }
            else
            {
                var metaData = _client.CreateFolder(folderPath + "/" + _options.ItemPath.Last());
                Show.ShowItem(metaData.Name);
            }
        }

        public void Download()
        {
            var folderPath = GetFolderPath(_options.ItemPath.Take(_options.ItemPath.Count - 1));

            if (folderPath == null)
            {
                Show.Error("Specified cloud parent folder does not exist!");
                return;
            }
            
            var name = _options.ItemPath.Last();
            // The whole file is held in memory and then written to TargetFile, which File.Create
            // overwrites if it already exists.
            var bytes = _client.GetFile(folderPath + "/" + name);
            using (var fileStream = File.Create(_options.TargetFile))
            {
                fileStream.Write(bytes, 0, bytes.Length);
            }

            Show.ShowItem(name);
        }

        public void Post()
        {
            Show.Error("Post not provided for Drop Box!");
        }

        private string GetFolderPath(IEnumerable<string> path)
        {
            // The root is represented by the empty string, so an empty path returns the root.
            // Example: [docs, img] checks the root for docs, then /docs for img, and returns
            // /docs/img. Each level costs one metadata request.
            var folderPath = string.Empty;
            foreach (var part in path)
            {
                var metaData = _client.GetMetaData(folderPath);
                if (!metaData.Contents.Any(md => md.Is_Dir && !md.Is_Deleted && md.Name == part))
                {
                    return null;
                }
                folderPath += "/" + part;
            }

            return folderPath;
        }
    }
}

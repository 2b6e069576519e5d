/*
 * Runs file operations on Google Drive through the v2 API, addressing items by a path of folder
 * titles that starts at the Drive root. The authorization steps are passed to GoogleNoApiAuth,
 * which stores the token JSON where Connect's FileDataStore looks for it. Connect turns that
 * stored token into the DriveService that every data operation uses, so it must run first. Each
 * operation finds its parent folder with GetFolderId and then runs a title query in that folder,
 * escaping values with EscapeQueryValue. Results and errors are printed through Show.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using static CloudCom.Common;
using Google.Apis.Auth.OAuth2;
using Google.Apis.Drive.v2;
using Google.Apis.Drive.v2.Data;
using Google.Apis.Services;
using Google.Apis.Upload;
using Google.Apis.Util.Store;
using File = Google.Apis.Drive.v2.Data.File;
using Files = CloudCom.Common.Files;

namespace CloudCom.CloudServices
{
    public class GoogleDriveService : ICloudService
    {
        private readonly Options _options;
        /// <summary>
        /// Built by Connect and used by List, FileSize, Delete, Upload, MakeDir and GetFolderId, so
        /// Connect must have succeeded before any of them.
        /// </summary>
        private DriveService _service;
        private BaseClientService.Initializer _initializer;

        public GoogleDriveService(Options options)
        {
            _options = options;
        }

        public void IsAuthorized()
        {
            new GoogleNoApiAuth(_options).IsAuthorized();
        }

        public void RequestAuthenticationCode()
        {
            new GoogleNoApiAuth(_options).RequestAuthenticationCode();
        }

        public void SetAuthenticationCode()
        {
            new GoogleNoApiAuth(_options).SetAuthenticationCode();
        }

        public void ResetConnection()
        {
            new GoogleNoApiAuth(_options).ResetConnection();
        }

        /// <summary>
        /// Returns an empty string on success; otherwise returns the exception message, or "Unknown
        /// error!" when that message is empty.
        /// </summary>
        public string Connect()
        {
            try
            {
                ClientSecrets secrets = new ClientSecrets {ClientId = _options.ClientId, ClientSecret = _options.ClientSecret};
                // With true as the second argument, FileDataStore takes the folder as a full path
                // and names its entries "<type full name>-<key>". Passing _options.User as the key
                // therefore finds the file GoogleNoApiAuth wrote. .Result blocks until
                // authorization finishes, and failures arrive wrapped in an AggregateException
                // whose message the catch reports.
                var credential = GoogleWebAuthorizationBroker.AuthorizeAsync(
                    secrets, new[] { DriveService.Scope.Drive }, _options.User, CancellationToken.None, new FileDataStore(Files.EnsureAppDataSubDir("Google.Apis.Auth"), true)).Result;

                _initializer = new BaseClientService.Initializer
                {
                    HttpClientInitializer = credential,
                    ApplicationName = "Mivenia CloudCom"
                };
                _service = new DriveService(_initializer);
                return string.Empty;
            }
            catch (Exception e)
            {
                return string.IsNullOrEmpty(e.Message) ? "Unknown error!" : e.Message;
            }
        }

        public bool Provides()
        {
            var provided = new[]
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
                "Delete"
                
            };
            return provided.Contains(_options.Provided);
        }

        /// <summary>
        /// Prints the titles of the items directly inside the folder named by the full ItemPath.
        /// Only folders are listed when WorkOnFolders is set, and only non-folders otherwise. An
        /// empty path lists the root.
        /// </summary>
        public void List()
        {
            var id = GetFolderId(_options.ItemPath);
            if (string.IsNullOrEmpty(id))
            {
                Show.Error("Specified parent folder does not exist!");
                return;
            }

            FilesResource.ListRequest request = _service.Files.List();
            // Example: with WorkOnFolders false and parent id P this gives "mimeType !=
            // 'application/vnd.google-apps.folder' and trashed=false and 'P' in parents".
            request.Q = "mimeType " + (_options.WorkOnFolders ? "=" : "!=") + " 'application/vnd.google-apps.folder' and trashed=false and '" + EscapeQueryValue(id) + "' in parents";
            // Results come in pages. NextPageToken is fed back into the same request until the
            // service returns none, so every page gets printed.
            do
            {
                var all = request.Execute();
                var files = all.Items.Select(item => item.Title);
                foreach (var file in files)
                {
                    Show.ShowItem(file);
                }

                request.PageToken = all.NextPageToken;
            } while (!string.IsNullOrEmpty(request.PageToken));
        }

        /// <summary>
        /// All ItemPath segments but the last name the parent folder, and the last names the file,
        /// so ItemPath needs at least one segment. When several files share the title the first one
        /// returned is reported, and a missing size prints 0.
        /// </summary>
        public void FileSize()
        {
            var id = GetFolderId(_options.ItemPath.Take(_options.ItemPath.Count - 1));
            if (string.IsNullOrEmpty(id))
            {
                Show.Error("Specified parent folder does not exist!");
                return;
            }

            FilesResource.ListRequest request = _service.Files.List();
            request.Q = "mimeType != 'application/vnd.google-apps.folder' and title='" + EscapeQueryValue(_options.ItemPath.Last()) + "'and trashed=false and '" + EscapeQueryValue(id) + "' in parents";
            var all = request.Execute();
            if (!all.Items.Any())
            {
                Show.Error("Specified file does not exist!");
                return;
            }

            Show.ShowFileSize(all.Items.First().FileSize);
        }

        /// <summary>
        /// Deletes one file, or one folder when WorkOnFolders is set, using the same parent and
        /// last-segment split as FileSize. When several items share the title, only the first one
        /// returned is deleted.
        /// </summary>
        public void Delete()
        {
            var id = GetFolderId(_options.ItemPath.Take(_options.ItemPath.Count - 1));
            if (string.IsNullOrEmpty(id))
            {
                Show.Error("Specified parent folder does not exist!");
                return;
            }

            FilesResource.ListRequest request = _service.Files.List();
            request.Q = "mimeType " + (_options.WorkOnFolders ? "=" : "!=") + " 'application/vnd.google-apps.folder' and title='" + EscapeQueryValue(_options.ItemPath.Last()) + "'and trashed=false and '" + EscapeQueryValue(id) + "' in parents";

            var all = request.Execute();
            if (!all.Items.Any())
            {
                Show.Error("Specified item to delete does not exist!");
                return;
            }

            var fileId = all.Items.First().Id;
            var fileName = all.Items.First().Title;

            // A folder is deleted only when it has no untrashed children of any kind, so a delete
            // never removes a whole subtree.
            if (_options.WorkOnFolders)
            {
                FilesResource.ListRequest emptyRequest = _service.Files.List();
                emptyRequest.Q = "trashed=false and '" + EscapeQueryValue(fileId) + "' in parents";

                var emptyCheck = emptyRequest.Execute();
                if (emptyCheck.Items.Any())
                {
                    Show.Error(string.Format("The folder {0} is not empty!", fileName));
                    return;
                }
            }

            // Deletes by id, then prints the title as confirmation.
            var delete = _service.Files.Delete(fileId);
            delete.Execute();
            Show.ShowItem(fileName);
        }

        /// <summary>
        /// Uploads each listed local file into the folder named by the full ItemPath and prints
        /// each title once it is stored.
        /// </summary>
        public void Upload()
        {
            var id = GetFolderId(_options.ItemPath);
            if (string.IsNullOrEmpty(id))
            {
                Show.Error("Specified parent folder does not exist!");
                return;
            }

            foreach (var item in _options.FileNames)
            {
                var body = new File
                    {
                        Title = Path.GetFileName(item),
                        Description = "CloudCom uploaded document",
                        MimeType = MimeTypes.FromFileName(item),
                        Parents = new List<ParentReference>()
                        {
                             new ParentReference() { Id = id },
                        }
                    };
                // The whole file is read into memory before upload, so memory use grows with the
                // file's size.
                var contents = System.IO.File.ReadAllBytes(item);
                var ms = new MemoryStream(contents);
                FilesResource.InsertMediaUpload request = _service.Files.Insert(body, ms, body.MimeType);
                // Upload reports errors through the returned progress rather than by throwing. The
                // first failure prints its message and stops the loop, and files uploaded before
                // it stay in place.
                var progress = request.Upload();
                if (progress.Exception != null)
                {
                    Show.Error(progress.Exception.Message);
                    return;
                }

                File file = request.ResponseBody;
                Show.ShowItem(file.Title);
            }
        }

        /// <summary>
        /// Creates a folder titled with the last ItemPath segment inside the folder named by the
        /// other segments. Existing titles are not checked, so running it twice creates two
        /// folders.
        /// </summary>
        public void MakeDir()
        {
            var id = GetFolderId(_options.ItemPath.Take(_options.ItemPath.Count - 1));
            if (string.IsNullOrEmpty(id))
            {
                Show.Error("Specified parent folder does not exist!");
                return;
            }

            File file = new File
                            {
                                Title = _options.ItemPath.Last(),
                                Description = "CloudCom created folder",
                                MimeType = "application/vnd.google-apps.folder",
                                Parents = new List<ParentReference>()
                                {
                                    new ParentReference() { Id = id },
                                }
                            };

            FilesResource.InsertRequest request = _service.Files.Insert(file);
            file = request.Execute();
            Show.ShowItem(file.Title);
        }

        public void Download()
        {
            Show.Error("Download not yet implemented!");
        }

        public void Post()
        {
            Show.Error("Post not provided for Google Drive!");
        }

        /// <summary>
        /// Walks the path one title at a time from the "root" alias, each step listing untrashed
        /// folders with that title under the current id. It returns the last id found, "root" for
        /// an empty path, or an empty string as soon as a segment is missing. With duplicate titles
        /// the first folder returned is followed. Example: ["A","B"] goes root, then the id of A,
        /// then the id of B.
        /// </summary>
        private string GetFolderId(IEnumerable<string> path)
        {
            const string inRootFolder = "root";
            var current = inRootFolder;

            foreach (string folder in path)
            {
                FilesResource.ListRequest request = _service.Files.List();
                request.Q = "mimeType='application/vnd.google-apps.folder' and title='" + EscapeQueryValue(folder) + "'and trashed=false and '" + EscapeQueryValue(current) + "' in parents";
                var folders = request.Execute();
                if (!folders.Items.Any())
                {
                    current = string.Empty;
                    break;
                }

                current = folders.Items.First().Id;
            }

            return current;
        }

        /// <summary>
        /// Query values sit inside single quotes, so backslashes are doubled first and quotes
        /// escaped after; the reverse order would double the backslash added before each quote.
        /// Example: it's becomes it\'s, and null becomes empty.
        /// </summary>
        private static string EscapeQueryValue(string value)
        {
            return (value ?? string.Empty).Replace("\\", "\\\\").Replace("'", "\\'");
        }
    }
}

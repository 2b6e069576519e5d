// Stand-in for the Google Drive v2 client library, which the package registry does not serve.
// Only the members that GoogleDriveService calls. The account is the UserId of the UserCredential in
// the initializer; its files are a real folder tree under ApplicationData/Stubs/GoogleDrive/<user>.
// A list answers in pages of PageSize items, as the service does.
// The root's id is "root", any other item's id is its path below the root, starting with "/".
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Google.Apis.Auth.OAuth2;
using Google.Apis.Drive.v2.Data;
using Google.Apis.Services;
using Google.Apis.Upload;
using File = Google.Apis.Drive.v2.Data.File;

namespace Google.Apis.Drive.v2
{
    public class DriveService
    {
        public DriveService(BaseClientService.Initializer initializer)
        {
            var user = ((UserCredential)initializer.HttpClientInitializer).UserId;
            var root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Stubs", "GoogleDrive", user);
            Files = new FilesResource(Directory.CreateDirectory(root).FullName);
        }

        public FilesResource Files { get; }

        public static class Scope
        {
            public const string Drive = "https://www.googleapis.com/auth/drive";
        }
    }

    public class FilesResource
    {
        public const string FolderMimeType = "application/vnd.google-apps.folder";
        public const int PageSize = 100;
        private static readonly Regex Clause = new Regex(@"\G\s*(?:(?<field>mimeType|title)\s*(?<op>!?=)\s*'(?<value>(?:[^'\\]|\\.)*)'|trashed\s*=\s*false|'(?<parent>(?:[^'\\]|\\.)*)'\s+in\s+parents)\s*(?:and\b|$)");
        private readonly string _root;

        public FilesResource(string root)
        {
            _root = root;
        }

        public ListRequest List()
        {
            return new ListRequest(this);
        }

        public Request<string> Delete(string fileId)
        {
            return new Request<string>(() =>
            {
                var path = Resolve(fileId);
                if (Directory.Exists(path))
                {
                    Directory.Delete(path, true);
                }
                else if (System.IO.File.Exists(path))
                {
                    System.IO.File.Delete(path);
                }
                else
                {
                    throw NotFound(fileId);
                }

                return string.Empty;
            });
        }

        public InsertRequest Insert(File body)
        {
            return new InsertRequest(() =>
            {
                if (body.MimeType != FolderMimeType)
                {
                    throw new Exception("Only folders are inserted without content [400]");
                }

                // Drive also inserts metadata-only files that are not folders, which fail here. An
                // existing folder with the same title is reused rather than a second one being
                // made, as Drive would do.
                return ToFile(Directory.CreateDirectory(CreatePath(body)));
            });
        }

        public InsertMediaUpload Insert(File body, Stream stream, string contentType)
        {
            // The content type is ignored, and every uploaded file later reads as
            // application/octet-stream, whereas Drive keeps the type it is given.
            return new InsertMediaUpload(this, body, stream);
        }

        private string Resolve(string id)
        {
            var parts = (id ?? string.Empty).Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
            if (id != "root" && (!id.StartsWith("/") || parts.Length == 0 || parts.Any(part => part == "." || part == "..")))
            {
                throw NotFound(id);
            }

            return Path.Combine(new[] { _root }.Concat(id == "root" ? new string[0] : parts).ToArray());
        }

        private File ToFile(FileSystemInfo info)
        {
            var file = info as FileInfo;
            var parent = Path.GetDirectoryName(info.FullName);
            return new File
            {
                Id = info.FullName.Substring(_root.Length).Replace(Path.DirectorySeparatorChar, '/'),
                Title = info.Name,
                MimeType = file == null ? FolderMimeType : "application/octet-stream",
                FileSize = file?.Length,
                Parents = new List<ParentReference> { new ParentReference { Id = parent == _root ? "root" : parent.Substring(_root.Length).Replace(Path.DirectorySeparatorChar, '/') } }
            };
        }

        private string CreatePath(File body)
        {
            var folder = Resolve(body.Parents.First().Id);
            if (!Directory.Exists(folder))
            {
                throw NotFound(body.Parents.First().Id);
            }

            return Path.Combine(folder, body.Title);
        }

        private static Exception NotFound(string id)
        {
            return new Exception($"File not found: {id} [404]");
        }

        private static string Unescape(Group group)
        {
            return Regex.Replace(group.Value, @"\\(.)", "$1");
        }

        public class ListRequest
        {
            private readonly FilesResource _resource;

            public ListRequest(FilesResource resource)
            {
                _resource = resource;
            }

            public string Q { get; set; }

            public string PageToken { get; set; }

            public FileList Execute()
            {
                // Only mimeType and title with = or !=, trashed = false and 'id' in parents,
                // joined by and, are understood. Any other query, such as one using or, contains
                // or not, is rejected as invalid, though Drive accepts it.
                var matches = Clause.Matches(Q ?? string.Empty).Cast<Match>().ToList();
                if (matches.Sum(match => match.Length) != (Q ?? string.Empty).Length)
                {
                    throw new Exception($"Invalid query: {Q} [400]");
                }

                IEnumerable<File> items = new[] { new DirectoryInfo(_resource._root) }
                    .Concat(new DirectoryInfo(_resource._root).GetDirectories("*", SearchOption.AllDirectories))
                    .SelectMany(directory => directory.GetFileSystemInfos())
                    .Select(_resource.ToFile);
                // A trashed clause filters nothing, since nothing is ever trashed here.
                foreach (var match in matches)
                {
                    var value = Unescape(match.Groups["value"]);
                    var parent = Unescape(match.Groups["parent"]);
                    if (match.Groups["parent"].Success)
                    {
                        items = items.Where(item => item.Parents.First().Id == parent);
                    }
                    else if (match.Groups["field"].Success)
                    {
                        var equal = match.Groups["op"].Value == "=";
                        var field = match.Groups["field"].Value;
                        items = items.Where(item => ((field == "title" ? item.Title : item.MimeType) == value) == equal);
                    }
                }

                // A page token here is just the index of the first item, such as "100" for the
                // second page; Drive's tokens are opaque strings.
                var start = string.IsNullOrEmpty(PageToken) ? 0 : int.Parse(PageToken);
                var all = items.ToList();
                return new FileList
                {
                    Items = all.Skip(start).Take(PageSize).ToList(),
                    NextPageToken = all.Count > start + PageSize ? (start + PageSize).ToString() : null
                };
            }
        }

        public class Request<TResponse>
        {
            private readonly Func<TResponse> _execute;

            public Request(Func<TResponse> execute)
            {
                _execute = execute;
            }

            public TResponse Execute()
            {
                return _execute();
            }
        }

        public class InsertRequest : Request<File>
        {
            public InsertRequest(Func<File> execute) : base(execute)
            {
            }
        }

        public class InsertMediaUpload
        {
            private readonly FilesResource _resource;
            private readonly File _body;
            private readonly Stream _stream;

            public InsertMediaUpload(FilesResource resource, File body, Stream stream)
            {
                _resource = resource;
                _body = body;
                _stream = stream;
            }

            public File ResponseBody { get; private set; }

            public IUploadProgress Upload()
            {
                try
                {
                    var path = _resource.CreatePath(_body);
                    // File.Create overwrites a file that has the same title, where Drive would add
                    // a second file beside it.
                    using (var file = System.IO.File.Create(path))
                    {
                        _stream.CopyTo(file);
                    }

                    ResponseBody = _resource.ToFile(new FileInfo(path));
                    return new UploadProgress { Status = UploadStatus.Completed, BytesSent = _stream.Length };
                }
                catch (Exception e)
                {
                    return new UploadProgress { Status = UploadStatus.Failed, Exception = e };
                }
            }
        }

        public class UploadProgress : IUploadProgress
        {
            public UploadStatus Status { get; set; }
            public long BytesSent { get; set; }
            public Exception Exception { get; set; }
        }
    }
}

using System.IO;
using System.Linq;
using Xunit;

namespace CloudCom.Tests
{
    // The jobs that Dropbox and Google Drive share, each run through the service's own code and its
    // stand-in, whose account is a folder tree under ApplicationData/Stubs/<library>/<user>.
    public abstract class FileServiceTests
    {
        protected const string Account = "ann@example.com";
        private readonly string _provider;
        private readonly string _library;

        protected FileServiceTests(SignInServer server, string provider, string library)
        {
            _provider = provider;
            _library = library;
            User = new User(server.Url);
        }

        protected User User { get; }

        protected string[] Run(string command, params string[] args)
        {
            return User.Run(new[] { "-provider", _provider, "-command", command, "-user", Account, "-clientid", "cid", "-clientsecret", "secret" }.Concat(args).ToArray()).ToArray();
        }

        protected string Cloud(params string[] parts)
        {
            return User.AppData(new[] { "Stubs", _library, Account }.Concat(parts).ToArray());
        }

        protected void SignIn()
        {
            // A sign-in counts as successful only if the single line printed is exactly OK.
            Assert.Equal(new[] { "OK" }, Run("SetAuthenticationCode", "-code", Account));
        }

        [Fact]
        public void TestConnect_IsOkOnlyOnceTheCodeIsSet()
        {
            // Before any code is set, connecting gives a single line starting with ERROR.
            Assert.StartsWith("ERROR", Assert.Single(Run("TestConnect")));
            SignIn();
            Assert.Equal(new[] { "YES" }, Run("IsAuthorized"));
            Assert.Equal(new[] { "OK" }, Run("TestConnect"));
        }

        [Fact]
        public void MakeDir_CreatesTheFolderInItsParent()
        {
            SignIn();
            Assert.Equal(new[] { "docs" }, Run("MakeDir", "-path", "docs"));
            Assert.Equal(new[] { "it's" }, Run("MakeDir", "-path", "docs/it's"));
            Assert.True(Directory.Exists(Cloud("docs", "it's")));
            // "nothing" and "new" are two -path values that Options joins into nothing/new, and
            // the folder nothing does not exist.
            Assert.Equal(new[] { "ERROR Specified parent folder does not exist!" }, Run("MakeDir", "-path", "nothing", "new"));
        }

        [Fact]
        public void UploadAndList_ShowFilesOrFolders()
        {
            SignIn();
            Run("MakeDir", "-path", "docs");
            // This is the same as "docs/sub", the split form of the path.
            Run("MakeDir", "-path", "docs", "sub");
            var one = User.MakeFile("one.txt", "one");
            var two = User.MakeFile("two.txt", "second");
            // Upload prints each file's own name in the order given, not the local path passed in
            // -files.
            Assert.Equal(new[] { "one.txt", "two.txt" }, Run("Upload", "-path", "docs", "-files", one, two));
            Assert.Equal("second", File.ReadAllText(Cloud("docs", "two.txt")));
            // The listing order is not fixed, so it is sorted first; without -folders only the
            // files are listed, and with it only the folder sub.
            Assert.Equal(new[] { "one.txt", "two.txt" }, Run("List", "-path", "docs").OrderBy(name => name));
            Assert.Equal(new[] { "sub" }, Run("List", "-path", "docs", "-folders"));
            Assert.Equal(new[] { "ERROR Specified parent folder does not exist!" }, Run("Upload", "-path", "nothing", "-files", one));
        }

        [Fact]
        public void FileSize_IsTheFilesBytes()
        {
            SignIn();
            // With no -path the file goes to the root; the content "12345" is 5 bytes.
            Run("Upload", "-files", User.MakeFile("one.txt", "12345"));
            Assert.Equal(new[] { "5" }, Run("FileSize", "-path", "one.txt"));
            Assert.Equal(new[] { "ERROR Specified file does not exist!" }, Run("FileSize", "-path", "two.txt"));
        }

        [Fact]
        public void Delete_RemovesFilesAndOnlyEmptyFolders()
        {
            SignIn();
            Run("MakeDir", "-path", "docs");
            Run("MakeDir", "-path", "docs/sub");
            Run("Upload", "-path", "docs", "-files", User.MakeFile("one.txt", "one"));
            // A folder that still holds items is refused, so its contents are removed first, and
            // at the end the account's root is left empty.
            Assert.StartsWith("ERROR The folder ", Assert.Single(Run("Delete", "-path", "docs", "-folders")));
            Assert.Equal(new[] { "one.txt" }, Run("Delete", "-path", "docs/one.txt"));
            Assert.Equal(new[] { "sub" }, Run("Delete", "-path", "docs/sub", "-folders"));
            Assert.Equal(new[] { "docs" }, Run("Delete", "-path", "docs", "-folders"));
            Assert.Empty(Directory.GetFileSystemEntries(Cloud()));
        }
    }

    public class DropBoxTests : FileServiceTests, IClassFixture<SignInServer>
    {
        public DropBoxTests(SignInServer server) : base(server, "DropBox", "DropNet")
        {
        }

        [Fact]
        public void RequestAuthenticationCode_PrintsTheAuthorizeUrl()
        {
            // The URL has to carry the -clientid value, which is cid here.
            Assert.Equal(new[] { "https://www.dropbox.com/1/oauth2/authorize?client_id=cid&response_type=code" }, Run("RequestAuthenticationCode", "-url"));
        }

        [Fact]
        public void SetAuthenticationCode_KeepsTheTokenOnlyForTheUsersOwnAccount()
        {
            // The token is stored per account, in a file named after the user.
            var tokenFile = User.AppData("DropBoxCloudCom", "DropBox.TokenResponse-" + Account);
            Assert.StartsWith("ERROR", Assert.Single(Run("SetAuthenticationCode")));
            // A code that names another account is refused and nothing is stored, so the next
            // TestConnect still reports that the user is not authorized.
            Assert.Equal(new[] { "ERROR Please connect to the Drop Box Account of " + Account }, Run("SetAuthenticationCode", "-code", "bob@example.com"));
            Assert.False(File.Exists(tokenFile));
            Assert.Equal(new[] { "ERROR User is not authorized" }, Run("TestConnect"));
            SignIn();
            Assert.True(File.Exists(tokenFile));
        }

        [Fact]
        public void Download_WritesTheFileToTheTarget()
        {
            SignIn();
            Run("Upload", "-files", User.MakeFile("one.txt", "the content"));
            var target = User.AppData("local", "copy.txt");
            Assert.Equal(new[] { "one.txt" }, Run("Download", "-path", "one.txt", "-target", target));
            Assert.Equal("the content", File.ReadAllText(target));
        }
    }

    public class GoogleDriveTests : FileServiceTests, IClassFixture<SignInServer>
    {
        public GoogleDriveTests(SignInServer server) : base(server, "GoogleDrive", "GoogleDrive")
        {
        }

        [Fact]
        public void RequestAuthenticationCode_PrintsTheSignInUrl()
        {
            var url = Assert.Single(Run("RequestAuthenticationCode", "-url"));
            // The sign-in URL must begin with the client id and end with a login hint for the
            // account.
            Assert.StartsWith("https://accounts.google.com/o/oauth2/auth?client_id=cid&", url);
            Assert.EndsWith("&login_hint=" + Account, url);
        }

        [Fact]
        public void SetAuthenticationCode_WritesTheTokenWhereConnectReadsIt()
        {
            SignIn();
            // The refresh_token comes from the sign-in server's Google answer, in which it equals
            // the code.
            Assert.Contains("\"refresh_token\"", File.ReadAllText(User.AppData("Google.Apis.Auth", "Google.Apis.Auth.OAuth2.Responses.TokenResponse-" + Account)));
            Assert.Equal(new[] { "ERROR Download not yet implemented!" }, Run("Download", "-path", "one.txt", "-target", "copy.txt"));
        }

        [Fact]
        public void List_ShowsEveryPage()
        {
            SignIn();
            var files = Enumerable.Range(1, 101).Select(number => User.MakeFile("f" + number + ".txt", "")).ToArray();
            Run("Upload", new[] { "-files" }.Concat(files).ToArray());
            Assert.Equal(101, Run("List").Length);
        }
    }
}

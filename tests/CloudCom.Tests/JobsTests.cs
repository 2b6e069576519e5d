/*
 * Tests the CloudCom jobs that need no sign-in: rejecting bad arguments, answering which actions a
 * provider offers, reporting authorization from the saved token file, and removing that file on
 * reset. Each test makes a new User, so every run starts from an empty config folder. The tests
 * write or check token files in that folder directly, between runs.
 */
using System.IO;
using Xunit;

namespace CloudCom.Tests
{
    public class JobsTests
    {
        [Fact]
        public void OptionsChecked_MissingOrUnknownProviderOrCommand_PrintsOnlyAnError()
        {
            var user = new User();
            // Assert.Single means the error must be the only printed line. The four calls cover a
            // missing provider, an unknown provider, a missing command and an unknown command.
            Assert.StartsWith("ERROR", Assert.Single(user.Run("-command", "List")));
            Assert.StartsWith("ERROR", Assert.Single(user.Run("-provider", "Nowhere", "-command", "List")));
            Assert.StartsWith("ERROR", Assert.Single(user.Run("-provider", "DropBox")));
            Assert.StartsWith("ERROR", Assert.Single(user.Run("-provider", "DropBox", "-command", "Fly")));
        }

        [Fact]
        public void Provides_AnswersFromEachServicesOwnList()
        {
            var user = new User();
            // Both the provider and the command are given in lower case here, and the answer is
            // still YES.
            Assert.Equal(new[] { "YES" }, user.Run("-provider", "dropbox", "-command", "provides", "-provided", "Download"));
            Assert.Equal(new[] { "NO" }, user.Run("-provider", "GoogleDrive", "-command", "Provides", "-provided", "Download"));
            Assert.Equal(new[] { "YES" }, user.Run("-provider", "Twitter", "-command", "Provides", "-provided", "Post"));
            // IsAuthorized is a command in its own right, yet Twitter answers NO, so the answer
            // comes from the provider's own list and not from the set of commands.
            Assert.Equal(new[] { "NO" }, user.Run("-provider", "Twitter", "-command", "Provides", "-provided", "IsAuthorized"));
        }

        [Fact]
        public void IsAuthorized_SaysYesOnceTheTokenFileExists()
        {
            var user = new User();
            Assert.Equal(new[] { "NO" }, user.Run("-provider", "Facebook", "-command", "IsAuthorized", "-user", "ann"));
            // File.WriteAllText does not create folders, so this only succeeds because the run
            // above has already created the FacebookCloudCom folder.
            File.WriteAllText(user.AppData("FacebookCloudCom", "Facebook.TokenResponse-ann"), "access_token=ann");
            Assert.Equal(new[] { "YES" }, user.Run("-provider", "Facebook", "-command", "IsAuthorized", "-user", "ann"));
            // No Twitter token file was written for ann, but the expected answer is still YES.
            Assert.Equal(new[] { "YES" }, user.Run("-provider", "Twitter", "-command", "IsAuthorized", "-user", "ann"));
        }

        [Fact]
        public void ResetConnection_RemovesTheTokenFile()
        {
            var user = new User();
            // Resetting when there is no token file prints nothing, not an error. This run also
            // creates the FlickrCloudCom folder that the write below needs.
            Assert.Empty(user.Run("-provider", "Flickr", "-command", "ResetConnection", "-user", "ann"));
            var tokenFile = user.AppData("FlickrCloudCom", "Flickr.TokenResponse-ann");
            File.WriteAllText(tokenFile, "access_token=ann&access_token_secret=s");
            Assert.Empty(user.Run("-provider", "Flickr", "-command", "ResetConnection", "-user", "ann"));
            Assert.False(File.Exists(tokenFile));
            Assert.Equal(new[] { "NO" }, user.Run("-provider", "Flickr", "-command", "IsAuthorized", "-user", "ann"));
        }
    }
}

/*
 * Entry point that parses the options, builds the service for the chosen provider and dispatches
 * one command. Authorization commands, Provides and ResetConnection run without connecting. Every
 * other command first calls Connect, where an empty string means success. Service actions run
 * through TryExecute, so an exception they throw is shown as an error message and does not end the
 * process with an unhandled exception.
 */
using System;
using CloudCom.CloudServices;
using static CloudCom.Common;

namespace CloudCom
{
    internal class CloudCom
    {
        private static void Main (string[] args)
        {
            var options = new Options (args);
            // Invalid options end the run here with nothing further done.
            if (!options.Valid)
                return;

            // For an unknown provider CreateService throws ArgumentOutOfRangeException, and this
            // call is not wrapped by TryExecute.
            var service = CreateService (options);
            if (options.CommandType == CommandType.IsAuthorized)
            {
                TryExecute (service.IsAuthorized);
                return;
            }
            if (options.CommandType == CommandType.RequestAuthenticationCode)
            {
                TryExecute (service.RequestAuthenticationCode);
                return;
            }
            if (options.CommandType == CommandType.SetAuthenticationCode)
            {
                TryExecute (service.SetAuthenticationCode);
                return;
            }
            if (options.CommandType== CommandType.Provides)
            {
                // Called directly rather than through TryExecute. It tells whether the provider
                // supports the command named by options.Provided.
                if (service.Provides())
                {
                    Show.Yes();
                }
                else
                {
                    Show.No();
                }
                return;
            }

            if (options.CommandType == CommandType.ResetConnection)
            {
                TryExecute (service.ResetConnection);
                return;
            }

            // An empty status means the client is ready. Otherwise it holds a message; the shown
            // services catch their own token-read failures and return "User is not authorized".
            var status = service.Connect();
            // The command branch runs only when connected and the command is not TestConnect.
            // TestConnect, and any failed connection, fall to the else branch, which shows either
            // Success or the status text. A connected command that matches none of the types below
            // prints nothing.
            if (string.IsNullOrEmpty(status) && options.CommandType != CommandType.TestConnect)
            {
                if (options.CommandType == CommandType.List)
                {
                    TryExecute(service.List);
                    return;
                }

                if (options.CommandType == CommandType.FileSize)
                {
                    TryExecute(service.FileSize);
                    return;
                }

                if (options.CommandType == CommandType.Delete)
                {
                    TryExecute(service.Delete);
                    return;
                }

                if (options.CommandType == CommandType.Upload)
                {
                    TryExecute(service.Upload);
                    return;
                }

                if (options.CommandType == CommandType.MakeDir)
                {
                    TryExecute(service.MakeDir);
                    return;
                }

                if (options.CommandType == CommandType.Download)
                {
                    TryExecute(service.Download);
                    return;
                }

                if (options.CommandType == CommandType.Post)
                {
                    TryExecute(service.Post);
                    return;
                }
            }
            else
            {
                if (string.IsNullOrEmpty(status))
                {
                    Show.Success();
                }
                else
                {
                    Show.Error(status);
                }
            }
        }

        /// <summary>
        /// Catches every exception type and reports only its Message.
        /// </summary>
        private static void TryExecute (Action action)
        {
            try
            {
                action.Invoke();
            }
            catch (Exception ex)
            {
                Show.Error(ex.Message);
            }
        }

        /// <summary>
        /// Each provider's service receives the same Options instance.
        /// </summary>
        private static CloudServices.ICloudService CreateService (Options options)
        {
            switch (options.Provider)
            {
            case Provider.GoogleDrive:
                return new GoogleDriveService (options);
            case Provider.DropBox:
                return new DropBoxService (options);
            case Provider.Facebook:
                return new FacebookService (options);
            case Provider.Twitter:
                return new TwitterService (options);
                    case Provider.Flickr:
                    return new FlickrService (options);
            case Provider.Tumblr:
                return new TumblrService (options);
            default:
                throw new ArgumentOutOfRangeException(nameof(options));
            }
        }
    }
}

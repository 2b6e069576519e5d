/*
 * Shared helpers for the services. Show writes every result to standard output as one line: OK,
 * YES, NO, ERROR followed by a message, or a plain value. Web sends simple form POST and GET
 * requests, and its target host can be swapped through the CLOUDCOM_SERVER environment variable.
 * Files prepares per-service folders under the user's application data directory.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;

namespace CloudCom
{
    public static class Common
    {
        public static class Show
        {
            public static void Success()
            {
                Console.WriteLine("OK");
            }

            public static void Yes()
            {
                Console.WriteLine("YES");
            }

            public static void No()
            {
                Console.WriteLine("NO");
            }

            public static void ShowItem(string item)
            {
                Console.WriteLine(item);
            }

            public static void ShowUrl(string url)
            {
                Console.WriteLine(url);
            }

            public static void ShowFileSize(long? size)
            {
                // A missing size prints 0. The invariant culture keeps the output independent of
                // the machine's locale.
                var fileSize = size.HasValue ? size.Value.ToString(CultureInfo.InvariantCulture) : "0";
                Console.WriteLine(fileSize);
            }

            public static void Error(string message)
            {
                Console.WriteLine("ERROR " + message);
            }
        }

        public static class Web
        {
            /// <summary>
            /// The data entries are joined with '&amp;' exactly as given, so callers must pass them
            /// as key=value and encode them themselves. A non-success HTTP status makes GetResponse
            /// throw a WebException, which is not caught here.
            /// </summary>
            public static string Post(string url, List<string> data)
            {
                var request = WebRequest.Create(Redirect(url));
                var requestData = string.Join("&", data.ToArray());
                var bytes = Encoding.UTF8.GetBytes(requestData);
                request.Method = "POST";
                request.ContentType = "application/x-www-form-urlencoded";
                // The length must be set before the body is written to the request stream.
                request.ContentLength = bytes.Length;
                var requestStream = request.GetRequestStream();
                requestStream.Write(bytes, 0, bytes.Length);
                requestStream.Close();
                var response = request.GetResponse();
                requestStream = response.GetResponseStream();
                // A null response stream becomes an exception, so callers never get a null result.
                if (requestStream == null)
                {
                    throw new ApplicationException("Web Request stated no response!");
                }

                var reader = new StreamReader(requestStream);
                string result = reader.ReadToEnd();
                reader.Close();
                requestStream.Close();
                response.Close();

                return result;
            }

            /// <summary>
            /// Works like Post but sends no body and declares a zero length.
            /// </summary>
            public static string Get(string url)
            {
                var request = WebRequest.Create(Redirect(url));
                request.Method = "GET";
                request.ContentType = "application/x-www-form-urlencoded";
                request.ContentLength = 0;
                
                var response = request.GetResponse();
                var responseStream = response.GetResponseStream();
                if (responseStream == null)
                {
                    throw new ApplicationException("Web Request stated no response!");
                }

                var reader = new StreamReader(responseStream);
                string result = reader.ReadToEnd();
                reader.Close();
                responseStream.Close();
                response.Close();

                return result;
            }

            private static string Redirect(string url)
            {
                var server = Environment.GetEnvironmentVariable("CLOUDCOM_SERVER");
                return string.IsNullOrEmpty(server) ? url : server.TrimEnd('/') + new Uri(url).PathAndQuery;
            }
        }

        public static class Files
        {
            /// <summary>
            /// Creates the folder under ApplicationData if it is missing and returns its full path
            /// either way.
            /// </summary>
            public static string EnsureAppDataSubDir(string subFolder)
            {
                var propertyFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), subFolder);
                if (!Directory.Exists(propertyFolder))
                {
                    Directory.CreateDirectory(propertyFolder);
                }

                return propertyFolder;
            }
        }
    }
}

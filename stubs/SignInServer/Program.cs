// Stand-in for the OAuth token endpoints of Dropbox, Google and Facebook, which cannot be reached
// from here; Common.Web posts to it when CLOUDCOM_SERVER names it. Start: SignInServer.exe PORT.
// It takes the posted code as the name of the account that signed in, and hands out that code as
// the access token.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using Newtonsoft.Json;

namespace SignInServer
{
    internal class Program
    {
        private static void Main(string[] args)
        {
            var listener = new HttpListener();
            listener.Prefixes.Add($"http://127.0.0.1:{args[0]}/");
            listener.Start();
            Console.WriteLine($"Listening on http://127.0.0.1:{args[0]}");
            while (true)
            {
                var context = listener.GetContext();
                string status;
                var body = Answer(context.Request, out status);
                context.Response.StatusCode = int.Parse(status);
                var bytes = Encoding.UTF8.GetBytes(body);
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
            }
        }

        private static string Answer(HttpListenerRequest request, out string status)
        {
            var form = new Dictionary<string, string>();
            using (var reader = new StreamReader(request.InputStream))
            {
                foreach (var pair in reader.ReadToEnd().Split('&'))
                {
                    var parts = pair.Split(new[] { '=' }, 2);
                    form[Uri.UnescapeDataString(parts[0])] = parts.Length == 2 ? Uri.UnescapeDataString(parts[1]) : string.Empty;
                }
            }

            string code;
            string clientId;
            status = "400";
            // Only code and client_id are checked; client_secret, grant_type and redirect_uri are
            // not, unlike the real token endpoints.
            if (!form.TryGetValue("code", out code) || !form.TryGetValue("client_id", out clientId) || code == string.Empty || clientId == string.Empty)
            {
                return JsonConvert.SerializeObject(new { error = "invalid_request", error_description = "code and client_id are required" });
            }

            status = "200";
            switch (request.Url.AbsolutePath)
            {
            case "/1/oauth2/token":
                return JsonConvert.SerializeObject(new { access_token = code, token_type = "bearer" });
            case "/o/oauth2/token":
                // The refresh token is the code itself and the lifetime is fixed, where Google
                // issues fresh tokens.
                return JsonConvert.SerializeObject(new { access_token = code, refresh_token = code, expires_in = 3600, token_type = "Bearer" });
            case "/oauth/access_token":
                return $"access_token={code}&expires=5183999";
            default:
                status = "404";
                return JsonConvert.SerializeObject(new { error = "not_found" });
            }
        }
    }
}

using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;

namespace Stubs
{
    /// <summary>
    /// SharePoint サイトのスタンドイン (SharePoint サーバーはここにない)。
    /// Stand-in for a SharePoint site. With a user given, a request without that user's Basic
    /// credentials gets 401 and a Basic challenge. PUT keeps the body under the request's path and
    /// answers 201 Created; GET returns a kept file's bytes, or any other path as a site or folder
    /// page, with 200 OK. Paths are compared decoded, with repeated slashes folded.
    /// </summary>
    public class SharePointServer : StubServer
    {
        private readonly string authorization;
        private readonly Dictionary<string, byte[]> files = new Dictionary<string, byte[]>();

        public SharePointServer(int port, string user, string password) : base(port)
        {
            // Mono は NetworkCredential を DOMAIN\user:password として送る
            // Mono answers the challenge with DOMAIN\user:password.
            authorization = user == null ? null : "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(user + ":" + password));
        }

        protected override void Handle(HttpListenerRequest request, HttpListenerResponse response)
        {
            string path = Regex.Replace(Uri.UnescapeDataString(request.Url.AbsolutePath), "/+", "/");
            byte[] body;
            if (authorization != null && request.Headers["Authorization"] != authorization)
            {
                response.AddHeader("WWW-Authenticate", "Basic realm=\"SharePoint\"");
                Reply(response, 401, "Unauthorized", "");
            }
            else if (request.HttpMethod == "PUT")
            {
                using (MemoryStream stream = new MemoryStream())
                {
                    request.InputStream.CopyTo(stream);
                    files[path] = stream.ToArray();
                }
                Reply(response, 201, "Created", "");
            }
            else if (files.TryGetValue(path, out body))
            {
                Reply(response, 200, "OK", body);
            }
            else
            {
                Reply(response, 200, "OK", "<html><body>" + WebUtility.HtmlEncode(path) + "</body></html>");
            }
        }
    }
}

// Stand-in for a SharePoint site and its sign-in: a small REST server (HttpListener) keeping its files in a folder.
// It answers what the plug-in assembly calls: _api/contextinfo, GetFolderByServerRelativeUrl, folders/add, Files/add,
// GetFileByServerRelativeUrl (X-HTTP-Method DELETE, refused at any other address; $value) and plain file GETs, behind three sign-ins:
// user and password (Basic), the claims sign-in (extSTS.srf token -> _forms/default.aspx?wa=wsignin1.0 -> FedAuth/rtFa
// cookies) and app-only (oauth2/token for a client id and secret, announced in a Bearer 401 challenge).
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using System.Security;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Web;
using System.Xml.Linq;

namespace SharePointStandIn
{
    public class SharePointServer : IDisposable
    {
        private const string Realm = "6e2e0a4d-0000-4000-8000-5b0a1c2d3e4f";
        /// <summary>A quoted string literal of a REST address, where an apostrophe is written twice.</summary>
        private const string Literal = @"'((?:[^']|'')*)'";
        private readonly HttpListener _listener = new HttpListener();
        private readonly ConcurrentDictionary<string, bool> _tokens = new ConcurrentDictionary<string, bool>();

        public SharePointServer(int port, string folder, string user, string password, string clientId, string clientSecret)
        {
            Url = $"http://127.0.0.1:{port}";
            Folder = Path.GetFullPath(folder);
            User = user; Password = password; ClientId = clientId; ClientSecret = clientSecret;
            Directory.CreateDirectory(Folder);
            _listener.Prefixes.Add(Url + "/");
        }

        public string Url { get; }
        public string Folder { get; }
        public string User { get; }
        public string Password { get; }
        public string ClientId { get; }
        public string ClientSecret { get; }

        public void Start()
        {
            _listener.Start();
            Task.Run(async () =>
            {
                while (_listener.IsListening)
                {
                    HttpListenerContext context;
                    try { context = await _listener.GetContextAsync(); }
                    catch (Exception) { break; }
                    _ = Task.Run(() => Answer(context));
                }
            });
        }

        public void Dispose()
        {
            _listener.Close();
        }

        /// <summary>
        /// Errors go out as plain text here, where SharePoint's REST answers carry an OData error
        /// body.
        /// </summary>
        private void Answer(HttpListenerContext context)
        {
            try
            {
                Route(context.Request, context.Response);
            }
            catch (FileNotFoundException e) { Send(context.Response, 404, "text/plain", e.Message); }
            catch (DirectoryNotFoundException e) { Send(context.Response, 404, "text/plain", e.Message); }
            catch (Exception e) { Send(context.Response, 500, "text/plain", e.Message); }
        }

        private void Route(HttpListenerRequest request, HttpListenerResponse response)
        {
            var path = Uri.UnescapeDataString(request.RawUrl.Split('?')[0]);
            var body = ReadBody(request);
            var deleting = request.HttpMethod == "POST" && string.Equals(request.Headers["X-HTTP-Method"], "DELETE", StringComparison.OrdinalIgnoreCase);
            if (deleting && !Regex.IsMatch(path, @"/_api/web/GetFileByServerRelativeUrl\('.*'\)$", RegexOptions.IgnoreCase))
            {
                Send(response, 405, "text/plain", "The HTTP method 'DELETE' cannot be used on " + path);
                return;
            }

            if (path.EndsWith("/extSTS.srf", StringComparison.OrdinalIgnoreCase))
            {
                IssueSamlToken(response, Encoding.UTF8.GetString(body));
                return;
            }
            if (path.EndsWith("/oauth2/token", StringComparison.OrdinalIgnoreCase))
            {
                var form = HttpUtility.ParseQueryString(Encoding.UTF8.GetString(body));
                if (form["grant_type"] != "client_credentials" || form["client_id"] != ClientId || form["client_secret"] != ClientSecret)
                {
                    Send(response, 401, "application/json", "{\"error\":\"invalid_client\"}");
                    return;
                }
                // Issued tokens never expire here, even though expires_in announces 3599 seconds,
                // while SharePoint's access tokens and cookies do lapse.
                Send(response, 200, "application/json", $"{{\"token_type\":\"Bearer\",\"expires_in\":\"3599\",\"access_token\":\"{NewToken()}\"}}");
                return;
            }
            if (path.Equals("/_forms/default.aspx", StringComparison.OrdinalIgnoreCase) && request.QueryString["wa"] == "wsignin1.0")
            {
                if (!_tokens.ContainsKey(Encoding.UTF8.GetString(body)))
                {
                    Send(response, 403, "text/plain", "The sign-in token is not valid");
                    return;
                }
                response.AddHeader("Set-Cookie", $"FedAuth={NewToken()}; path=/; HttpOnly, rtFa={NewToken()}; path=/; HttpOnly");
                Send(response, 200, "text/html", "<html>signed in</html>");
                return;
            }
            if (path.EndsWith("/_api/contextinfo", StringComparison.OrdinalIgnoreCase))
            {
                ContextInfo(request, response);
                return;
            }
            // No X-RequestDigest header is checked on POST requests here, while SharePoint refuses
            // a cookie-signed POST without a valid form digest.
            if (!SignedIn(request))
            {
                response.AddHeader("WWW-Authenticate", $"Basic realm=\"SharePoint\", Bearer realm=\"{Realm}\",client_id=\"00000003-0000-0ff1-ce00-000000000000\",authorization_uri=\"{Url}/{Realm}/oauth2/authorize\"");
                Send(response, 401, "text/plain", "401 UNAUTHORIZED");
                return;
            }

            Match match;
            // A GET without /$value returns the file's bytes here, where SharePoint returns the
            // file's properties and only /$value gives the content.
            if ((match = Regex.Match(path, @"/_api/web/GetFileByServerRelativeUrl\(" + Literal + @"\)(/\$value)?$", RegexOptions.IgnoreCase)).Success)
            {
                var file = Resolve(Unquote(match.Groups[1]));
                if (deleting)
                {
                    if (!File.Exists(file)) throw new FileNotFoundException("File Not Found.");
                    File.Delete(file);
                    Send(response, 200, "application/json", string.Empty);
                    return;
                }
                Send(response, 200, "application/octet-stream", File.ReadAllBytes(file));
                return;
            }
            // The overwrite argument after the name is not read, and an existing file is always
            // replaced; SharePoint refuses to replace the file when overwrite is false.
            if ((match = Regex.Match(path, @"/_api/web/GetFolderByServerRelativeUrl\(" + Literal + @"\)(?:/Files)+/add\(url=" + Literal, RegexOptions.IgnoreCase)).Success)
            {
                string folderPath = Unquote(match.Groups[1]), name = Unquote(match.Groups[2]);
                var folder = Resolve(folderPath);
                if (!Directory.Exists(folder)) throw new DirectoryNotFoundException("Folder Not Found.");
                File.WriteAllBytes(Path.Combine(folder, name), body);
                var relative = "/" + folderPath.Trim('/') + "/" + name;
                Send(response, 200, "application/json", $"{{\"d\":{{\"Name\":\"{name}\",\"ServerRelativeUrl\":\"{relative}\"}}}}");
                return;
            }
            if ((match = Regex.Match(path, @"/_api/web/GetFolderByServerRelativeUrl\(" + Literal + @"\)$", RegexOptions.IgnoreCase)).Success)
            {
                var relative = Unquote(match.Groups[1]);
                if (!Directory.Exists(Resolve(relative))) throw new DirectoryNotFoundException("Folder Not Found.");
                SendFolder(response, relative);
                return;
            }
            if ((match = Regex.Match(path, @"/_api/web/folders/add\(url=" + Literal + @"\)$", RegexOptions.IgnoreCase)).Success)
            {
                var relative = Unquote(match.Groups[1]);
                Directory.CreateDirectory(Resolve(relative));
                SendFolder(response, relative);
                return;
            }
            if (path == "/_vti_bin/client.svc")
            {
                Send(response, 200, "text/plain", string.Empty);
                return;
            }
            Send(response, 200, "application/octet-stream", File.ReadAllBytes(Resolve(path)));
        }

        private bool SignedIn(HttpListenerRequest request)
        {
            var authorization = request.Headers["Authorization"] ?? string.Empty;
            if (authorization.StartsWith("Basic ", StringComparison.OrdinalIgnoreCase))
            {
                return Encoding.UTF8.GetString(Convert.FromBase64String(authorization.Substring(6).Trim())) == User + ":" + Password;
            }
            if (authorization.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase))
            {
                return _tokens.ContainsKey(authorization.Substring(7).Trim());
            }
            var fedAuth = request.Cookies["FedAuth"]?.Value;
            return fedAuth != null && _tokens.ContainsKey(fedAuth);
        }

        /// <summary>The STS: a SAML answer with a compact token for the right user and password, else a SOAP fault.</summary>
        private void IssueSamlToken(HttpListenerResponse response, string envelope)
        {
            var document = XDocument.Parse(envelope);
            string Value(string name) => document.Descendants().FirstOrDefault(e => e.Name.LocalName == name)?.Value;
            // Only the user name and password are read here, not the address the token is
            // requested for, while the real STS issues the token for that address.
            if (Value("Username") != User || Value("Password") != Password)
            {
                Send(response, 500, "application/soap+xml", "<S:Envelope xmlns:S='http://www.w3.org/2003/05/soap-envelope'><S:Body><S:Fault><S:Code><S:Value>S:Sender</S:Value></S:Code>"
                    + "<S:Reason><S:Text xml:lang='en-US'>Authentication Failure: invalid user name or password</S:Text></S:Reason></S:Fault></S:Body></S:Envelope>");
                return;
            }
            Send(response, 200, "application/soap+xml", "<S:Envelope xmlns:S='http://www.w3.org/2003/05/soap-envelope' xmlns:wst='http://schemas.xmlsoap.org/ws/2005/02/trust' "
                + "xmlns:wsse='http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-secext-1.0.xsd'><S:Body><wst:RequestSecurityTokenResponse><wst:RequestedSecurityToken>"
                + $"<wsse:BinarySecurityToken Id='Compact0'>{SecurityElement.Escape(NewToken())}</wsse:BinarySecurityToken></wst:RequestedSecurityToken></wst:RequestSecurityTokenResponse></S:Body></S:Envelope>");
        }

        private void ContextInfo(HttpListenerRequest request, HttpListenerResponse response)
        {
            var digest = "0x" + Guid.NewGuid().ToString("N").ToUpperInvariant() + "," + DateTime.UtcNow.ToString("R");
            if ((request.AcceptTypes ?? new string[0]).Any(a => a.Contains("json")))
            {
                Send(response, 200, "application/json;odata=verbose", "{\"d\":{\"GetContextWebInformation\":{\"__metadata\":{\"type\":\"SP.ContextWebInformation\"},"
                    + $"\"FormDigestTimeoutSeconds\":1800,\"FormDigestValue\":\"{digest}\",\"LibraryVersion\":\"16.0.0.0\",\"SiteFullUrl\":\"{Url}\","
                    + $"\"SupportedSchemaVersions\":{{\"__metadata\":{{\"type\":\"Collection(Edm.String)\"}},\"results\":[\"14.0.0.0\",\"15.0.0.0\"]}},\"WebFullUrl\":\"{Url}\"}}}}}}");
                return;
            }
            Send(response, 200, "application/xml", "<d:GetContextWebInformation xmlns:d='http://schemas.microsoft.com/ado/2007/08/dataservices' "
                + "xmlns:m='http://schemas.microsoft.com/ado/2007/08/dataservices/metadata' m:type='SP.ContextWebInformation'>"
                + $"<d:FormDigestTimeoutSeconds m:type='Edm.Int32'>1800</d:FormDigestTimeoutSeconds><d:FormDigestValue>{digest}</d:FormDigestValue>"
                + $"<d:LibraryVersion>16.0.0.0</d:LibraryVersion><d:SiteFullUrl>{Url}</d:SiteFullUrl><d:WebFullUrl>{Url}</d:WebFullUrl></d:GetContextWebInformation>");
        }

        private void SendFolder(HttpListenerResponse response, string relative)
        {
            relative = "/" + relative.Trim('/');
            Send(response, 200, "application/json;odata=verbose", $"{{\"d\":{{\"Name\":\"{Path.GetFileName(relative)}\",\"ServerRelativeUrl\":\"{relative}\","
                + $"\"Files\":{{\"__deferred\":{{\"uri\":\"{Url}/_api/web/GetFolderByServerRelativeUrl('{Uri.EscapeDataString(relative.Replace("'", "''")).Replace("%2F", "/")}')/Files\"}}}}}}}}");
        }

        private static string Unquote(Group literal) => literal.Value.Replace("''", "'");

        /// <summary>A server-relative path as a path in the folder; SharePoint's addresses are not case-sensitive.</summary>
        private string Resolve(string relative)
        {
            var current = Folder;
            foreach (var segment in relative.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries))
            {
                if (segment == "." || segment == "..") throw new FileNotFoundException("Not a server-relative path: " + relative);
                var existing = Directory.Exists(current)
                    ? Directory.EnumerateFileSystemEntries(current).FirstOrDefault(e => string.Equals(Path.GetFileName(e), segment, StringComparison.OrdinalIgnoreCase))
                    : null;
                current = existing ?? Path.Combine(current, segment);
            }
            return current;
        }

        /// <summary>
        /// All tokens go into one set, so at each check any issued value is accepted, whether a
        /// SAML token, a FedAuth or rtFa value or an access token. It may act as the sign-in token,
        /// a Bearer token or the FedAuth cookie, whereas SharePoint keeps these kinds apart.
        /// </summary>
        private string NewToken()
        {
            var token = Convert.ToBase64String(Guid.NewGuid().ToByteArray()).TrimEnd('=').Replace('+', '-').Replace('/', '_');
            _tokens[token] = true;
            return token;
        }

        private static byte[] ReadBody(HttpListenerRequest request)
        {
            using (var memory = new MemoryStream())
            {
                request.InputStream.CopyTo(memory);
                return memory.ToArray();
            }
        }

        private static void Send(HttpListenerResponse response, int status, string contentType, string body)
        {
            Send(response, status, contentType, Encoding.UTF8.GetBytes(body));
        }

        private static void Send(HttpListenerResponse response, int status, string contentType, byte[] body)
        {
            response.StatusCode = status;
            response.ContentType = contentType;
            response.ContentLength64 = body.Length;
            response.OutputStream.Write(body, 0, body.Length);
            response.Close();
        }
    }
}

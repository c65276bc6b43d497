/*
 * Downloads, deletes and uploads SharePoint files, and reads or creates folders, through HTTP and
 * the SharePoint REST API inside a Dynamics plugin that reports failures as
 * InvalidPluginExecutionException. The constructors fill in the server, user, password, client id
 * and ADFS settings either from one encoded configuration string or from separate arguments. A
 * non-empty client id selects app access, where ClientSecret is sent as the X-RequestDigest
 * header. Otherwise network credentials and a form digest are used, plus ManualADFS cookies when
 * the server name contains microsoftonline.com. GetPluginWebClient builds the client that the
 * folder, context and upload calls share, and trace messages, including those raised by
 * ManualADFS, are passed out through the OnTrace event.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using Microsoft.Xrm.Sdk;

namespace ALVORIA.PluginSharepoint
{
    public class SharepointManager
    {
        /// <summary>
        /// Signature for trace callbacks: a short label naming the operation, then the message
        /// text.
        /// </summary>
        public delegate void TraceDelegate(string inMethod, string inMessage);
        #region Protected Fields

        private string _sharePointConfiguration;
        private string _serverName;
        private string _userName;
        private string _passWord;
        private string _authADFS;
        private string _homeRealmADFS;
        private string _relyingPartyTrustIdentifiersSP;
        /// <summary>
        /// Compared with "true" ignoring case: "true" picks the plain authenticated GET in
        /// RetrieveFileFromSharepoint, and the raw text is also passed to every _adfs.GetToken
        /// call.
        /// </summary>
        private string _envelope;
        /// <summary>
        /// Shared state between downloads: DownloadWithCertificate stores the server-relative path
        /// of the URL it fetched, and a later client-id download on the same instance reads it as
        /// the site path.
        /// </summary>
        private string _sitePath;
        private string _clientId;
        private string _clientSecret;
        private bool throwOnDeleteError;
        private bool enableCascadeDelete;
        private bool throwOnCascadeDeleteFailure;
        private List<string> _relyingPartyTrustIdentifierList;
        /// <summary>
        /// Maps a URL prefix to its replacement, applied in RetrieveFileFromSharepoint before any
        /// download; the instance is replaced, not merged, by SetSharepointRedirects.
        /// </summary>
        private Dictionary<string, string> _sharepointRedirects = new Dictionary<string, string>();
        /// <summary>
        /// Obtains the login cookies and fetches files for the certificate path; its own trace
        /// events are forwarded by the subscription made in the constructor.
        /// </summary>
        private ManualADFS _adfs = new ManualADFS();
        #endregion

        #region Public Constructors
        /// <summary>
        /// Builds from an encoded configuration string; server, user and password are passed as
        /// null so that the shared constructor takes the ParseConfigV2 branch.
        /// </summary>
        public SharepointManager(string inSharePointConfiguration, 
            string inAuthADFS, string inHomeRealmADFS, string inRelyingPartyTrustIdentifiersSP, 
            string inEnvelope,string inJWT, string inThrowOnDeleteError, string inEnableCascadeDelete, string inThrowOnCascadeDeleteFailure)
            : this (inSharePointConfiguration, null, null, null, inAuthADFS, inHomeRealmADFS, inRelyingPartyTrustIdentifiersSP, inEnvelope, inJWT, inThrowOnDeleteError, inEnableCascadeDelete, inThrowOnCascadeDeleteFailure)
        {            
        }
        /// <summary>
        /// Builds from explicit server, user and password; the null configuration makes the shared
        /// constructor store these three and skip ParseConfigV2.
        /// </summary>
        public SharepointManager(string inServerName, string inUserName, string inPassWord, 
            string inAuthADFS, string inHomeRealmADFS, string inRelyingPartyTrustIdentifiersSP, 
            string inEnvelope, string inJWT, string inThrowOnDeleteError, string inEnableCascadeDelete, string inThrowOnCascadeDeleteFailure)
            : this (null, inServerName, inUserName, inPassWord, inAuthADFS, inHomeRealmADFS, inRelyingPartyTrustIdentifiersSP, inEnvelope, inJWT, inThrowOnDeleteError, inEnableCascadeDelete, inThrowOnCascadeDeleteFailure)
        {
        }

        internal SharepointManager(string inSharePointConfiguration, string inServerName, string inUserName, string inPassWord, 
            string inAuthADFS, string inHomeRealmADFS, string inRelyingPartyTrustIdentifiersSP, 
            string inEnvelope, string inJWT, string inThrowOnDeleteError, string inEnableCascadeDelete, string inThrowOnCascadeDeleteFailure)
        {
            // Subscribing first means that anything ManualADFS traces from here on reaches
            // OnTrace. No outside handler can be attached before the constructor returns, so the
            // trace calls made during construction have no listener.
            _adfs.OnTrace += OnAdfsTrace;
            OnTraceDelegate("SharepointManager Constructor", "Started");

            this.SharePointConfiguration = inSharePointConfiguration;
            this.AuthADFS = inAuthADFS;
            this.HomeRealmADFS = inHomeRealmADFS;
            this.RelyingPartyTrustIdentifiers = inRelyingPartyTrustIdentifiersSP;
            this.Envelope = inEnvelope;
            OnTraceDelegate("SharepointManager Constructor", "Parameters loaded");
            var secret = inJWT;

            // The JWT argument is base64-decoded as UTF-8 and the characters are reversed to give
            // ClientSecret; for example, a decoded text of "cba" yields "abc". Invalid base64
            // throws FormatException out of the constructor.
            if (!string.IsNullOrEmpty(secret))
            {
                byte[] bResult = Convert.FromBase64String(secret);
                secret = Encoding.UTF8.GetString(bResult);
                secret = new string(secret.Reverse().ToArray());
                this.ClientSecret = secret;

            }
            // Each flag is true only when the text equals "true" ignoring case, so "TRUE" gives
            // true while "yes" or null gives false.
            this.throwOnDeleteError = inThrowOnDeleteError?.ToLower() == "true";
            this.enableCascadeDelete = inEnableCascadeDelete?.ToLower() == "true";
            this.throwOnCascadeDeleteFailure = inThrowOnCascadeDeleteFailure?.ToLower() == "true";
            OnTraceDelegate("SharepointManager Constructor", "Config");

            // When a configuration string is given, ParseConfigV2 sets the connection fields and
            // the constructor returns early. With five or six fields present, it also overwrites
            // the AuthADFS and HomeRealmADFS values assigned above.
            if (inSharePointConfiguration != null)
            {
                ParseConfigV2();
                return;
            }
            this.ServerName = inServerName;
            this.UserName = inUserName;
            // Only the explicit-argument path passes the password through FromBase64; a password
            // read from the configuration string is stored as it appears there.
            this.PassWord = System.Extensions.FromBase64(inPassWord, null);
        }
        #endregion

        /// <summary>
        /// Receives every message sent through OnTraceDelegate, including those forwarded from
        /// ManualADFS and those handed to the ADAL download helper.
        /// </summary>
        public event TraceDelegate OnTrace;

        public Dictionary<string, string> SharepointRedirects => _sharepointRedirects;

        /// <summary>
        /// Stores the caller's dictionary itself, so later changes the caller makes to it are seen
        /// here; null is allowed and simply disables redirects.
        /// </summary>
        internal void SetSharepointRedirects(Dictionary<string, string> value)
        {
            _sharepointRedirects = value;
        }

        internal void SetSTS(string value)
        {
            _adfs.STS = value;
        }

        #region Internal Properties
		private string SharePointConfiguration
        {
            get { return this._sharePointConfiguration; }
            set { this._sharePointConfiguration = value; }
        }
        private string ServerName
        {
            get { return this._serverName; }
            set { this._serverName = value; }
        }
        private string UserName
        {
            get { return this._userName; }
            set { this._userName = value; }
        }
        private string PassWord
        {
            get { return this._passWord; }
            set { this._passWord = value; }
        }
        private string AuthADFS
        {
            get { return this._authADFS; }
            set { this._authADFS = value; }
        }
        private string HomeRealmADFS
        {
            get { return this._homeRealmADFS; }
            set { this._homeRealmADFS = value; }
        }
        private string RelyingPartyTrustIdentifiers
        {
            get { return this._relyingPartyTrustIdentifiersSP; }
            set { this._relyingPartyTrustIdentifiersSP = value; }
        }
        private string Envelope
        {
            get { return this._envelope; }
            set { this._envelope = value; }
        }
        private string SitePath
        {
            get { return this._sitePath; }
            set { this._sitePath = value; }
        }
        private string ClientId
        {
            get { return this._clientId; }
            set { this._clientId = value; }
        }
        private string ClientSecret
        {
            get { return this._clientSecret; }
            set { this._clientSecret = value; }
        }
        private bool ThrowOnDeleteError
        {
            get { return this.throwOnDeleteError; }
            set { this.throwOnDeleteError = value; }
        }
        private bool EnableCascadeDelete
        {
            get { return this.enableCascadeDelete; }
            set { this.enableCascadeDelete = value; }
        }
        private bool ThrowOnCascadeDeleteFailure
        {
            get { return this.throwOnCascadeDeleteFailure; }
            set { this.throwOnCascadeDeleteFailure = value; }
        }
        /// <summary>
        /// Splits RelyingPartyTrustIdentifiers on ';' and drops empty entries, so "a;;b;" becomes
        /// ["a", "b"]. The list is built on first read and cached, so later changes to the source
        /// string are not reflected.
        /// </summary>
        private List<string> RelyingPartyTrustIdentifierList
        {
            get
            {
                if (this._relyingPartyTrustIdentifierList == null)
                {
                    this._relyingPartyTrustIdentifierList = new List<string>();

                    if (!string.IsNullOrEmpty(this.RelyingPartyTrustIdentifiers))
                    {
                        this._relyingPartyTrustIdentifierList = new List<string>(this.RelyingPartyTrustIdentifiers.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries));
                    }
                }

                return this._relyingPartyTrustIdentifierList;
            }
        }
        #endregion


        #region Private Methods
        /// <summary>
        /// The configuration is reversed, base64-decoded as ASCII and split on '^'. The fields, in
        /// order, are server, user, password, client id, ADFS auth and home realm. For example,
        /// decoded text "s^u" sets ServerName "s" and UserName "u" and leaves the rest unchanged.
        /// Fields after the sixth are ignored. A decoding error is only traced, so the instance
        /// keeps whatever was set before it.
        /// </summary>
        private void ParseConfigV2()
        {
            try
            {
                if (!String.IsNullOrEmpty(this.SharePointConfiguration))
                {
                    string inSharePointConfiguration = new String(this.SharePointConfiguration.Reverse().ToArray());
                    OnTraceDelegate("Config", $"Base64 length:{inSharePointConfiguration.Length}");

                    byte[] bResult = Convert.FromBase64String(inSharePointConfiguration); 
                    string[] result = Encoding.ASCII.GetString(bResult).Split("^".ToCharArray());

                    // Split always returns at least one element, so index 0 is present even when
                    // no '^' occurs.
                    this.ServerName = result[0];
                    if (result.Length >= 2)
                        this.UserName = result[1];
                    if (result.Length >= 3)
                        this.PassWord = result[2];
                    if (result.Length >= 4)
                        this.ClientId = result[3];
                    if (result.Length >= 5)
                        this.AuthADFS = result[4];
                    if (result.Length >= 6)
                        this.HomeRealmADFS = result[5];
                }
            }
            catch(Exception e)
            {
                OnTraceDelegate($"Config", "Error on parsing"+e.Message);
            }
        }

        private void OnAdfsTrace(string inMethod, string inMessage)
        {
            OnTraceDelegate(inMethod, inMessage);
        }

        private void OnTraceDelegate(string inMethod, string inMessage)
        {
            OnTrace?.Invoke(inMethod, inMessage);
        }

        /// <summary>
        /// Decodes the base64 link as UTF-16 text, takes the second non-empty piece between "-----"
        /// separators, cuts it at "Content-Type" and trims CR/LF. For example,
        /// "head-----\r\nU\r\nContent-Type: t" yields "U". Text with fewer than two non-empty
        /// pieces throws IndexOutOfRangeException.
        /// </summary>
        internal string GetLinkUrlFromResponse(string item)
        {
            var itemWorked = item;
            byte[] bResult = Convert.FromBase64String(itemWorked);
            itemWorked = (new UnicodeEncoding()).GetString(bResult);
            itemWorked = itemWorked.Split(new string[] { "-----" }, StringSplitOptions.RemoveEmptyEntries)[1];
            itemWorked = itemWorked.Split(new string[] { "Content-Type" }, StringSplitOptions.RemoveEmptyEntries)[0];
            itemWorked = itemWorked.Trim(new char[] { '\r', '\n' });
            OnTraceDelegate("ExecutePlugin", "Url of the file to download: " + itemWorked);
            return itemWorked;
        }

        #endregion

        #region Public Methods
        /// <summary>
        /// Resolves the real file URL, applies redirects, then downloads by one of three paths. If
        /// Envelope is "true", it runs a plain GET with network credentials. Otherwise a client id
        /// selects the ADAL download through the site's context info, and without one
        /// DownloadWithCertificate runs. The non-envelope paths throw
        /// InvalidPluginExecutionException when no bytes come back.
        /// </summary>
        public byte[] RetrieveFileFromSharepoint(string inUrlEncodedLink, PluginBase.PluginManagement inPM)
        {
            string fileUrl;
            byte[] resBytes = null;

            //Descodifica para conseguir el link desde donde se tiene que bajar el fichero
            fileUrl = GetLinkUrlFromResponse(inUrlEncodedLink);

            // Every pair is tried in order, so later pairs see earlier results. On a
            // case-insensitive prefix match, the whole URL is lowercased and every occurrence of
            // the key is replaced. For example, key "Ab", value "Z" and URL "ab/Ab/F" give
            // "Z/Z/f".
            if (SharepointRedirects?.Count > 0)
            {
                foreach (KeyValuePair<string, string> pair in SharepointRedirects)
                {
                    if (fileUrl.ToLower().StartsWith(pair.Key.ToLower()))
                    {
                        fileUrl = fileUrl.ToLower().Replace(pair.Key.ToLower(), pair.Value);
                    }
                }
            }

            if (this.Envelope?.ToLower() != "true")
            {
                try
                {
                    if (!string.IsNullOrEmpty(this.ClientId))
                    {
                        OnTraceDelegate("ExecutePlugin", $"ClientId: {this.ClientId?.Length} Secret: {this.ClientSecret?.Length}");

                        ContextResponse contextResponse = null;
                        // Holds a path only if DownloadWithCertificate ran earlier on this
                        // instance; otherwise the URL's own path is used below.
                        string site = this.SitePath;
                        OnTraceDelegate("ExecutePlugin", $"Site - Param: {site}");

                        try
                        {
                            // Drops the last segment to get the folder used for the context-info
                            // call, so "A/B/f.docx" gives "A/B". A URL without '/' makes Substring
                            // throw, and that is wrapped below.
                            string filePath = fileUrl.Substring(0, fileUrl.LastIndexOf('/'));
                            OnTraceDelegate("ExecutePlugin", $"FilePath: {filePath}");

                            contextResponse = GetContextUri(filePath);
                            OnTraceDelegate("ExecutePlugin", $"FullUrl: {contextResponse.Details.ContextWebInformation.SiteFullUrl}");
                            OnTraceDelegate("ExecutePlugin", $"WebFullUrl: {contextResponse.Details.ContextWebInformation.WebFullUrl}");
                            // Without a stored site path, the server-relative path of the file URL
                            // is used as the site argument for the ADAL download.
                            if (string.IsNullOrEmpty(site))
                            {
                                Uri uri = new Uri(fileUrl);
                                site = uri.AbsolutePath;
                            }
                        }
                        catch (Exception e)
                        {
                            // Wrapping is needed because the outer handler catches only
                            // InvalidPluginExecutionException; other exception types would skip
                            // its tracing.
                            throw new InvalidPluginExecutionException($"Error interno: {e.Message}", e);
                        }
                        OnTraceDelegate("ExecutePlugin", $"Site: {site}");

                        string errorMsg = string.Empty;
                        // The helper reports failure through errorMsg rather than by throwing, so
                        // an empty errorMsg is treated as success and the stream is copied out.
                        MemoryStream ms = AdalSharepointPlugin.DownloadFileWithAdal(this.ClientId, this.ClientSecret, contextResponse?.Details.ContextWebInformation.SiteFullUrl, site, out errorMsg, null, OnTraceDelegate);
                        if (string.IsNullOrEmpty(errorMsg))
                        {
                            resBytes = ms.ToArray();
                        }
                        else
                        {
                            OnTraceDelegate("ExecutePlugin", errorMsg);
                            throw new InvalidPluginExecutionException($"Error interno: {errorMsg}");
                        }
                    }
                    else
                    {
                        OnTraceDelegate("ExecutePlugin", $"Downloading from azure with certificate");
                        resBytes = DownloadWithCertificate(fileUrl);
                    }
                    // Mainly reached from the certificate path, where DownloadWithCertificate
                    // returns null for an empty URL or a failed fetch.
                    if (resBytes == null)
                    {
                        throw new InvalidPluginExecutionException("El fichero no se ha encontrado en el SharePoint configurado");
                    }
                }
                catch (InvalidPluginExecutionException icee)
                {
                    // Traces the message and one level of inner message, then rethrows with the
                    // original stack; exceptions of other types pass through this block untraced.
                    OnTraceDelegate("ExecutePlugin", $"Error: {icee.Message}");
                    if (icee.InnerException != null)
                    {
                        OnTraceDelegate("ExecutePlugin", $"Error: {icee.InnerException.Message}");
                    }
                    throw;
                }
            }
            else
            {
                OnTraceDelegate("ExecutePlugin", "File name to download: " + fileUrl);
                // These two query fragments are removed before requesting; the same stripping
                // happens in DownloadWithCertificate and DeleteItemOnSharepoint.
                fileUrl = fileUrl.Replace("&Version=1", string.Empty);
                fileUrl = fileUrl.Replace("&Source=%2FContributionFolders%2FDefault.aspx", string.Empty);

                // Authenticates with UserName and PassWord as a NetworkCredential; unlike the
                // other paths, no ADFS cookies or client id are involved.
                var req = WebRequest.Create(fileUrl) as HttpWebRequest;
                req.Method = "GET";

                NetworkCredential credentials = new NetworkCredential(this.UserName, PassWord);
                req.Credentials = credentials;

                req.UserAgent = "Dynamics";

                //Get the response handle, we have no true response yet! 
                using (WebResponse wr = req.GetResponse())
                //Let's read the response! 
                using (Stream respStreamResponse = wr.GetResponseStream())
                {
                    // Copies the response in 1024-byte chunks until Read returns 0. The
                    // ContentLength traced afterwards comes from the response headers and can be
                    // -1 when the server sends none.
                    byte[] buffer1 = new byte[1024];
                    MemoryStream ms = new MemoryStream();
                    Int32 bytesReadResponse;

                    while ((bytesReadResponse = respStreamResponse.Read(buffer1, 0, buffer1.Length)) != 0)
                    {
                        ms.Write(buffer1, 0, bytesReadResponse);
                    }

                    OnTraceDelegate("ExecutePlugin", "Bytes Downloaded: " + wr.ContentLength + " bytes");
                    respStreamResponse.Close();
                    ms.Seek(0, SeekOrigin.Begin);

                    resBytes = ms.ToArray();
                }
            }
            OnTraceDelegate("ExecutePlugin", "Arquivo Length: " + resBytes?.Length);
            return resBytes;
        }

        /// <summary>
        /// Returns null for an empty URL. Otherwise it records the URL's path in SitePath, gets
        /// ADFS cookies and fetches the file with them. Failures inside the fetch, including a web
        /// error whose status and body are traced, also end in null. Failures before it, such as an
        /// invalid URI or a failed token request, are traced with their whole inner-exception chain
        /// and rethrown.
        /// </summary>
        private byte[] DownloadWithCertificate(string inUrlEncodedLink)
        {
            try
            {
                if (string.IsNullOrEmpty(inUrlEncodedLink))
                {
                    return null;
                }

                OnTraceDelegate("DownloadWithCertificate", "Download file");
                Uri uri = new Uri(inUrlEncodedLink);
                this.SitePath = uri.AbsolutePath;
                OnTraceDelegate("DownloadWithCertificate", "Using CSOM");

                OnTraceDelegate("DownloadWithCertificate", "User: " + this.UserName);
                OnTraceDelegate("DownloadWithCertificate", "Server: " + this.ServerName);
                OnTraceDelegate("DownloadWithCertificate", "Envelope: " + this.Envelope);
                OnTraceDelegate("DownloadWithCertificate", "Password set: " + !string.IsNullOrEmpty(this._passWord));
                OnTraceDelegate("DownloadWithCertificate", "Password set: " + !string.IsNullOrEmpty(this.PassWord));
                // GetLeftPart(UriPartial.Authority) keeps only scheme, host and port of
                // ServerName, dropping any path, as the target passed for the token request.
                MsoCookies cookies = _adfs.GetToken(this.UserName, this._passWord, (new Uri(this.ServerName)).GetLeftPart(UriPartial.Authority), this.Envelope);
                inUrlEncodedLink = inUrlEncodedLink.Replace("&Version=1", string.Empty);
                inUrlEncodedLink = inUrlEncodedLink.Replace("&Source=%2FContributionFolders%2FDefault.aspx", string.Empty);
                OnTraceDelegate("DownloadWithCertificate", "Url: " + inUrlEncodedLink);

                try
                {
                    MemoryStream ms1 = _adfs.GetFile(inUrlEncodedLink, cookies);
                    OnTraceDelegate("DownloadWithCertificate", inUrlEncodedLink + " Length: " + ms1?.Length);
                    // If GetFile returns null, ToArray throws NullReferenceException; the general
                    // catch below traces it, and the method returns null.
                    return ms1.ToArray();
                }
                catch (WebException wex)
                {
                    using (WebResponse response = wex.Response)
                    if (response != null)
                    {
                        var httpResponse = (HttpWebResponse)response;
                        OnTraceDelegate("DownloadWithCertificate", "Status code: " + httpResponse.StatusCode);

                        using (Stream data = response.GetResponseStream())
                        using (var reader = new StreamReader(data))
                        {
                            string text = reader.ReadToEnd();
                            OnTraceDelegate("DownloadWithCertificate", text);
                        }
                    }
                }
                catch (Exception ex)
                {
                    OnTraceDelegate("DownloadWithCertificate", "Error downloading file");
                    OnTraceDelegate("DownloadWithCertificate", "Error: " + ex.Message);
                    if (ex.InnerException != null)
                    {
                        OnTraceDelegate("DownloadWithCertificate", "Error: " + ex.InnerException.Message);
                    }
                }

                return null;
            }
            catch (Exception e)
            {
                OnTraceDelegate("DownloadWithCertificate", e.ToString());
                Exception inner = e.InnerException;
                while (inner != null)
                {
                    OnTraceDelegate("DownloadWithCertificate", inner.ToString());
                    inner = inner.InnerException;
                }
                throw;
            }
        }

        /// <summary>
        /// Turns the encoded link into a file URL, builds a GetFileByServerRelativeUrl REST address
        /// from it and sends the request with a DELETE method override. An empty decoded URL
        /// returns without a request. Any exception is traced with its full inner chain and
        /// rethrown.
        /// </summary>
        public void DeleteItemOnSharepoint(string inUrlEncodedLink)
        {
            try
            {
                string inUrl = GetLinkUrlFromResponse(inUrlEncodedLink);

                if (String.IsNullOrEmpty(inUrl)) { return; }

                OnTraceDelegate("DeleteItem", "Using CSOM");

                MsoCookies cookies = null;

                NetworkCredential credentialsForSP = null;
                string digest = null;

                string arrayToken = null;

                // Without a client id, requests use network credentials and a form digest, with
                // ADFS cookies for microsoftonline.com servers; with one, ClientSecret is sent as
                // the digest header and no credentials are attached.
                if (string.IsNullOrEmpty(this.ClientId))
                {
                    credentialsForSP = new NetworkCredential(this.UserName, PassWord);
                    if ((this.ServerName ?? string.Empty).ToLower().Contains("microsoftonline.com"))
                    {
                        cookies = _adfs.GetToken(this.UserName, this.PassWord, (new Uri(this.ServerName)).GetLeftPart(UriPartial.Authority), this.Envelope);
                        var _cookies = new CookieContainer();
                        Cookie fedAuth = new Cookie("FedAuth", cookies.FedAuth)
                        {
                            Expires = cookies.Expires,
                            Path = "/",
                            Secure = cookies.Host.Scheme == "https",
                            HttpOnly = true,
                            Domain = cookies.Host.Host,
                        };
                        _cookies.Add(fedAuth);

                        Cookie rtfa = new Cookie("rtFa", cookies.rtFa)
                        {
                            Expires = cookies.Expires,
                            Path = "/",
                            Secure = cookies.Host.Scheme == "https",
                            HttpOnly = true,
                            Domain = cookies.Host.Host,
                        };
                        _cookies.Add(rtfa);
                    }
                }
                else
                {
                    arrayToken = this.ClientSecret;
                }

                if (credentialsForSP != null)
                {
                    // The form digest is only fetched on the credential path; on the client-id
                    // path digest stays null and is not used.
                    digest = SPRestOperations.GetFormDigest(credentialsForSP, this.ServerName, cookies);
                }

                //deleting item
                string check = this.ServerName.TrimEnd(new[] { '/' }) + @"/_api/web/GetFileByServerRelativeUrl('{0}')";
                // Assumes the file URL begins with ServerName and cuts off exactly that many
                // characters, then forces one leading slash. For example, ServerName "ab" and URL
                // "ab/x/f" give "/x/f". A URL shorter than ServerName makes Substring throw.
                string relativeUrlToDelete = @"/" + inUrl.Substring(this.ServerName.Length).TrimStart(new[] { '/' });
                // Single quotes are doubled so the path stays inside the quoted REST literal, so
                // "a'b" becomes "a''b".
                check = string.Format(check, relativeUrlToDelete.Replace("'", "''"));
                Uri restUrl = new Uri(check.Replace("&Version=1", string.Empty).Replace("&Source=%2FContributionFolders%2FDefault.aspx", string.Empty));

                var pluginWP = new PluginWebClient(new StringBuilder(), cookies, credentialsForSP, null);
                // The request is sent through UploadString with an empty body; this header and
                // IF-MATCH "*" ask the server to delete the file whatever its current version.
                pluginWP.SetHeader("X-HTTP-Method", "DELETE");
                if (!string.IsNullOrEmpty(this.ClientId))
                {
                    pluginWP.SetHeader("X-RequestDigest", arrayToken);
                    pluginWP.ContentType = "application/xml";
                }
                else
                {
                    pluginWP.SetHeader("X-RequestDigest", digest);
                    pluginWP.ContentType = "application/json;odata=verbose";
                }
                pluginWP.Accept = "application/json;odata=verbose";
                pluginWP.SetHeader("Content-Length", "0");
                pluginWP.SetHeader("IF-MATCH", "*");

                string res = pluginWP.UploadString(restUrl, string.Empty);

                // Only the response text decides which message is traced; neither branch throws.
                if (string.IsNullOrEmpty(res))
                {
                    OnTraceDelegate("DeleteItem", "Not found for deleting, file '" + inUrl + "'. Response: " + res);
                }
                else
                {
                    OnTraceDelegate("DeleteItem", "Deleted file '" + inUrl + "'. Response: " + res);
                }
            }
            catch (Exception exception)
            {
                OnTraceDelegate("DeleteItem", exception.ToString());
                Exception inner = exception.InnerException;
                while (inner != null)
                {
                    OnTraceDelegate("DeleteItem", inner.ToString());
                    inner = inner.InnerException;
                }
                throw;
            }
        }

        /// <summary>
        /// Builds a fresh client with the same authentication choice as DeleteItemOnSharepoint.
        /// Each call therefore fetches a new ADFS token and form digest where they apply. Callers
        /// add request-specific headers such as Content-Length before sending.
        /// </summary>
        private PluginWebClient GetPluginWebClient()
        {
            OnTraceDelegate("GetPluginClient", "Using CSOM");

            MsoCookies cookies = null;

            NetworkCredential credentialsForSP = null;
            string digest = null;

            string arrayToken = null;

            if (string.IsNullOrEmpty(this.ClientId))
            {
                credentialsForSP = new NetworkCredential(this.UserName, PassWord);
                if ((this.ServerName ?? string.Empty).ToLower().Contains("microsoftonline.com"))
                {
                    cookies = _adfs.GetToken(this.UserName, this.PassWord, (new Uri(this.ServerName)).GetLeftPart(UriPartial.Authority), this.Envelope);
                    var _cookies = new CookieContainer();
                    Cookie fedAuth = new Cookie("FedAuth", cookies.FedAuth)
                    {
                        Expires = cookies.Expires,
                        Path = "/",
                        Secure = cookies.Host.Scheme == "https",
                        HttpOnly = true,
                        Domain = cookies.Host.Host,
                    };
                    _cookies.Add(fedAuth);

                    Cookie rtfa = new Cookie("rtFa", cookies.rtFa)
                    {
                        Expires = cookies.Expires,
                        Path = "/",
                        Secure = cookies.Host.Scheme == "https",
                        HttpOnly = true,
                        Domain = cookies.Host.Host,
                    };
                    _cookies.Add(rtfa);
                }
            }
            else
            {
                arrayToken = this.ClientSecret;
            }

            if (credentialsForSP != null)
            {
                digest = SPRestOperations.GetFormDigest(credentialsForSP, this.ServerName, cookies);
            }

            var pluginWP = new PluginWebClient(new StringBuilder(), cookies, credentialsForSP, null);
            if (!string.IsNullOrEmpty(this.ClientId))
            {
                pluginWP.SetHeader("X-RequestDigest", arrayToken);
                pluginWP.ContentType = "application/xml";
            }
            else
            {
                pluginWP.SetHeader("X-RequestDigest", digest);
                pluginWP.ContentType = "application/json;odata=verbose";
            }
            pluginWP.Accept = "application/json;odata=verbose";
            return pluginWP;
        }

        /// <summary>
        /// If the URL starts with ServerName, ignoring case, the server part (without its trailing
        /// slash) and any leading slashes are removed; otherwise the URL is returned unchanged. For
        /// example, ServerName "ab/" and "AB/x/y" give "x/y".
        /// </summary>
        private string getFolderRelativeUrl(string url)
        {
            if(!string.IsNullOrWhiteSpace(url) && url.StartsWith(this.ServerName, System.StringComparison.OrdinalIgnoreCase))
            {
	            return url.Substring(this.ServerName.TrimEnd(new[] { '/' }).Length).TrimStart(new[] { '/' });
	        }
	        return url;
        }

        /// <summary>
        /// Reads the folder with its files, subfolders and list item fields expanded, and converts
        /// the response text to FolderItem by cast. Any WebException, including a missing folder,
        /// becomes (false, null) after the error body is read and discarded. Other exceptions are
        /// traced and rethrown.
        /// </summary>
        internal Tuple<bool, FolderItem> GetFolderOnSharepoint(string inFolderUri)
        {
            string responseText = string.Empty;
            try
            {
                PluginWebClient pluginWP = GetPluginWebClient();

                string check = string.Format(this.ServerName.TrimEnd(new[] { '/' }) + @"/_api/web/GetFolderByServerRelativeUrl('{0}')?$expand=Files,Folders,ListItemAllFields", SPRestOperations.EscapeLiteral(getFolderRelativeUrl(inFolderUri)));
                responseText = pluginWP.DownloadString(check);

                return new Tuple<bool, FolderItem>(true, (FolderItem)responseText);
            }
            catch (WebException wex)
            {
                using (WebResponse response = wex.Response)
                {
                    if (response != null)
                    using (Stream data = response.GetResponseStream())
                    using (var reader = new StreamReader(data))
                    {
                        reader.ReadToEnd();
                    }
                }
                return new Tuple<bool, FolderItem>(false, null);
            }
            catch (Exception ex)
            {
                OnTraceDelegate("GetFolderOnSharepoint", "Exception found: " + ex.Message);
                throw;
            }
        }
        /// <summary>
        /// An empty relative path returns (false, null) without a request. Otherwise it posts to
        /// folders/add and converts the reply to FolderItem. Unlike GetFolderOnSharepoint, web
        /// errors are rethrown, and the outer handler traces the full inner-exception chain.
        /// </summary>
        public Tuple<bool, FolderItem> CreateFolderOnSharepoint(string inNewFolderUri)
        {
            try
            {
                string relURl = getFolderRelativeUrl(inNewFolderUri);
                if(string.IsNullOrEmpty(relURl))
                    return new Tuple<bool, FolderItem> (false, null);
                string text = string.Empty;

                try
                {
                    PluginWebClient pluginWP = GetPluginWebClient();

                    //Aqui tem que criar a propria pasta
                    pluginWP.SetHeader("Content-Length", "0");
                    // The folder path is made relative to ServerName and escaped before it is
                    // placed in the quoted url parameter.
                    string check = string.Format(this.ServerName.TrimEnd(new[] { '/' }) + @"/_api/web/folders/add(url='" + SPRestOperations.EscapeLiteral(relURl) + "')");
                    text = pluginWP.UploadString(check, string.Empty);

                    return new Tuple<bool, FolderItem>(true, (FolderItem)text);
                }
                catch (WebException wex)
                {
                    using (WebResponse response = wex.Response)
                    {
                        if (response != null)
                        using (Stream data = response.GetResponseStream())
                        using (var reader = new StreamReader(data))
                        {
                            reader.ReadToEnd();
                        }
                    }
                    throw;
                }
                catch (Exception ex)
                {
                    OnTraceDelegate("CreateFolderOnSharepoint", "Exception found: " + ex.Message);
                    throw;
                }
            }
            catch (Exception exception)
            {
                OnTraceDelegate("DeleteItem", exception.ToString());
                Exception inner = exception.InnerException;
                while (inner != null)
                {
                    OnTraceDelegate("DeleteItem", inner.ToString());
                    inner = inner.InnerException;
                }
                throw;
            }
        }

        /// <summary>
        /// Splits the path into a file name and a directory, turning the backslashes that
        /// Path.GetDirectoryName produces into '/', so "a/b/f.txt" gives folder "a/b" and name
        /// "f.txt". If the folder lookup fails, it returns (false, null) without uploading.
        /// </summary>
        public Tuple<bool, FileItem> UploadFileToSharepoint(string inServerRelativeUri, byte[] data)
        {
            string fileName = System.IO.Path.GetFileName(inServerRelativeUri);
            inServerRelativeUri = System.IO.Path.GetDirectoryName(inServerRelativeUri).Replace('\\', '/'); //path normalize --> forward slash

            Tuple<bool, FolderItem> folder = GetFolderOnSharepoint(inServerRelativeUri);
            if(folder.Item1)
                return UploadFileToSharepoint(folder.Item2, fileName, data);
            else
                return new Tuple<bool, FileItem>(false, null);
        }

        /// <summary>
        /// Posts an empty body to the given URL plus /_api/contextinfo and converts the reply to
        /// ContextResponse. RetrieveFileFromSharepoint uses it to learn the site's full URL.
        /// Authentication still comes from the configured ServerName, whatever URL is passed.
        /// </summary>
        public ContextResponse GetContextUri(string inFullUrl)
        {
            string text = string.Empty;
            try
            {
                PluginWebClient pluginWP = GetPluginWebClient();
                pluginWP.SetHeader("Content-Length", "0");
                string checkInfo = string.Format(inFullUrl.TrimEnd(new[] { '/' }) + @"/_api/contextinfo");
                OnTraceDelegate("GetContextUri", "DownloadFile url: " + checkInfo);

                text = pluginWP.UploadString(checkInfo, string.Empty);

                return (ContextResponse)text;
            }
            catch (WebException wex)
            {
                using (WebResponse response = wex.Response)
                {
                    if (response != null)
                    using (Stream data = response.GetResponseStream())
                    using (var reader = new StreamReader(data))
                    {
                        reader.ReadToEnd();
                    }
                }
                throw;
            }
            catch (Exception ex)
            {
                OnTraceDelegate("CreateFolderOnSharepoint", "Exception found: " + ex.Message);
                throw;
            }
        }

        /// <summary>
        /// Builds the upload address from the parent folder's Files link and posts the bytes to
        /// Files/add with overwrite=true. A file of the same name in that folder is therefore
        /// replaced. The reply bytes are read as ASCII text and cast to FileItem.
        /// </summary>
        public Tuple<bool, FileItem> UploadFileToSharepoint(FolderItem inParent, string inFileName, byte[] data)
        {
            try
            {
                try
                {

                    PluginWebClient pluginWP = GetPluginWebClient();
                    pluginWP.SetHeader("Content-Length", "0");
                    pluginWP.SetHeader("binaryStringRequestBody", "true");

                    string check = inParent.Details.Files.Action.uri.TrimEnd(new[] { '/' }) + @"/Files/add(url='" + SPRestOperations.EscapeLiteral(inFileName) + @"',overwrite=true)";

                    byte[] res = pluginWP.UploadData(check, data);

                    return new Tuple<bool, FileItem>(true, (FileItem)Encoding.ASCII.GetString(res));
                }
                catch (WebException wex)
                {
                    using (WebResponse response = wex.Response)
                    {
                        if (response != null)
                        using (Stream responseData = response.GetResponseStream())
                        using (var reader = new StreamReader(responseData))
                        {
                            reader.ReadToEnd();
                        }
                    }
                    throw;
                }
                catch (Exception ex)
                {
                    OnTraceDelegate("CreateFolderOnSharepoint", "Exception found: " + ex.Message);
                    throw;
                }
            }
            catch (Exception exception)
            {
                OnTraceDelegate("DeleteItem", exception.ToString());
                Exception inner = exception.InnerException;
                while (inner != null)
                {
                    OnTraceDelegate("DeleteItem", inner.ToString());
                    inner = inner.InnerException;
                }
                throw;
            }
        }

        #endregion
    }
}

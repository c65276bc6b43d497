/*
 * Signs in to a SharePoint site through a claims flow and reuses the resulting cookies.
 * CreateSAMLTokenRequest builds a WS-Trust envelope, RetrieveToken posts it to the security token
 * service, RetrieveLogon posts the reply to the site's sign-in form and returns the cookies
 * gathered, and GetFile downloads with them. Every request passes through GetWebRequest, which
 * adds the stored FedAuth/rtFa cookies or else the credentials. Every response passes through
 * GetWebResponse, which records a 301 redirect or copies the auth cookies into the instance's
 * Cookies state, so later calls on the same client carry them.
 */
using System;
using System.Linq;
using System.Net;
using System.Security;
using System.Security.Authentication;
using System.Text;

namespace ALVORIA.PluginSharepoint
{
    public class PluginWebClient : WebClient
    {
        /// <summary>
        /// Default token service address, used by RetrieveToken when no other is passed.
        /// </summary>
        public const string office365STS = "https://login.microsoftonline.com/extSTS.srf";

        /// <summary>
        /// A single container shared by every request this instance makes, so cookies set by one
        /// response go out with the next.
        /// </summary>
        private CookieContainer _cookieContainer = new CookieContainer();

        /// <summary>
        /// Stays null unless a tracer is passed in; every write uses ?. so tracing is then skipped.
        /// </summary>
        private StringBuilder _tracer;
        public CookieContainer CookieContainer
        {
            get { return _cookieContainer; }
            private set { _cookieContainer = value; }
        }
        /// <summary>
        /// Holds the FedAuth and rtFa values, either passed in or filled by GetWebResponse;
        /// GetWebRequest replays them whenever Host is set.
        /// </summary>
        private MsoCookies _msoCookies;
        private MsoCookies Cookies
        {
            get { return _msoCookies; }
            set { _msoCookies = value; }
        }
        /// <summary>
        /// Used only as a fallback, when no cookie host is known.
        /// </summary>
        private ICredentials _credentials;
        private ICredentials Credentials
        {
            get { return _credentials; }
            set { _credentials = value; }
        }
        /// <summary>
        /// Copied to each request by GetWebRequest, but only when non-empty.
        /// </summary>
        private string _accept;
        public string Accept
        {
            get { return _accept; }
            set { _accept = value; }
        }

        /// <summary>
        /// The form content type is the default for posts; RetrieveToken replaces it with XML. Both
        /// defaults go through SetHeader into Headers.
        /// </summary>
        public PluginWebClient(StringBuilder tracer = null, MsoCookies inCookies = null, ICredentials inCredentials = null, string inBearerToken = null)
        {
            if (tracer != null)
                _tracer = tracer;
            UserAgent = "Sample Plug-in Client 1.0";
            ContentType = "application/x-www-form-urlencoded";
            Cookies = inCookies;
            Credentials = inCredentials;
        }

        /// <summary>
        /// Only builds the request and sends nothing. Each of the three inputs passes through
        /// SecurityElement.Escape, so "a&amp;b" becomes "a&amp;amp;b" and the XML stays
        /// well-formed. The site address goes into AppliesTo, which names the site the token is
        /// issued for.
        /// </summary>
        public static string CreateSAMLTokenRequest(string inUserName, string inPassWord, string inSPUrl)
        {
            string result = @"<?xml version='1.0' encoding='UTF-8'?>
                <s:Envelope 
		            xmlns:s='http://www.w3.org/2003/05/soap-envelope' 
		            xmlns:wsse='http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-secext-1.0.xsd' 
		            xmlns:wsp='http://schemas.xmlsoap.org/ws/2004/09/policy' 
		            xmlns:wsu='http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-utility-1.0.xsd' 
		            xmlns:wsa='http://www.w3.org/2005/08/addressing' xmlns:wst='http://schemas.xmlsoap.org/ws/2005/02/trust'>
                    <s:Header>
                        <wsa:Action s:mustUnderstand='1'>http://schemas.xmlsoap.org/ws/2005/02/trust/RST/Issue</wsa:Action>
                        <wsa:ReplyTo>
                            <wsa:Address>http://www.w3.org/2005/08/addressing/anonymous</wsa:Address>
                        </wsa:ReplyTo>
                        <wsa:To s:mustUnderstand='1'>https://login.microsoftonline.com/extSTS.srf</wsa:To>
                        <wsse:Security s:mustUnderstand='1'>
                            <wsse:UsernameToken>
                                <wsse:Username>" + SecurityElement.Escape(inUserName) + @"</wsse:Username>
                                <wsse:Password>" + SecurityElement.Escape(inPassWord) + @"</wsse:Password>
                            </wsse:UsernameToken>
                        </wsse:Security>
                    </s:Header>
                    <s:Body>
                        <wst:RequestSecurityToken Id='RST0'>
                            <wst:RequestType>http://schemas.xmlsoap.org/ws/2005/02/trust/Issue</wst:RequestType>
                            <wsp:AppliesTo>
                                <wsa:EndpointReference>
                                    <wsa:Address>" + SecurityElement.Escape(inSPUrl)
                                    + @"</wsa:Address>
                                </wsa:EndpointReference>
                            </wsp:AppliesTo>
                            <wst:KeyType>http://schemas.xmlsoap.org/ws/2005/05/identity/NoProofKey</wst:KeyType>
                        </wst:RequestSecurityToken>
                    </s:Body>
                </s:Envelope>";
            return result;
        }

        /// <summary>
        /// Returns the whole raw response body, not an extracted token. Returns null after any
        /// exception, with the message and any inner message written to tracer.
        /// </summary>
        public static string RetrieveToken(string envelope, StringBuilder tracer, string inSTS = office365STS)
        {
            tracer?.AppendLine("RetrieveToken");
            try
            {
                tracer?.AppendLine("RetrieveToken 1");
                // A fresh client per call, so no cookies or headers carry over from other calls.
                using (PluginWebClient spoWebClient = new PluginWebClient(tracer))
                {
                    // The body is a SOAP envelope, so the form content type set by the constructor
                    // is replaced.
                    spoWebClient.ContentType = "text/xml; charset=utf-8";
                    var resultString = spoWebClient.UploadString(inSTS, envelope);
                    tracer?.AppendLine("RetrieveToken Length: " + resultString.Length);
                    return resultString;
                }
            }
            catch (Exception e)
            {
                tracer?.AppendLine("Error: " + e.Message);
                if (e.InnerException != null)
                    tracer?.AppendLine("Error: " + e.InnerException.Message);
            }
            return null;
        }

        /// <summary>
        /// inSharepoint is joined to the path as is, so it needs a trailing slash. For example,
        /// "…/sites/a/" becomes "…/sites/a/_forms/default.aspx?wa=wsignin1.0". Returns the body
        /// with the harvested cookies, or null on failure.
        /// </summary>
        public static Tuple<string, MsoCookies> RetrieveLogon(StringBuilder tracer, string inSharepoint, string inToken)
        {
            tracer?.AppendLine("RetrieveLogon");
            using (PluginWebClient spoWebClient = new PluginWebClient(tracer))
            {
                // With auto-redirect off, a 301 comes back as a response and GetWebResponse
                // records it in Redirected and RedirectedTo.
                spoWebClient.AllowRedirect = false;
                try
                {
                    var resultString = spoWebClient.UploadString(inSharepoint + "_forms/default.aspx?wa=wsignin1.0", inToken);
                    tracer?.AppendLine("RetrieveLogon Length: " + resultString.Length);
                    // Only one redirect is followed. The 301 response itself yields no cookies,
                    // because GetWebResponse returns before harvesting on 301, so the cookies come
                    // from the repeated post.
                    if (spoWebClient.Redirected)
                    {
                        tracer?.AppendLine("Redirect... " + spoWebClient.RedirectedTo);
                        resultString = spoWebClient.UploadString(spoWebClient.RedirectedTo, inToken);
                    }
                    // Cookies here is the MsoCookies that GetWebResponse created or filled during
                    // the uploads above.
                    return new Tuple<string, MsoCookies>(resultString, spoWebClient.Cookies);
                }
                catch (Exception e)
                {
                    tracer?.AppendLine("Error: " + e.Message);
                    if (e.InnerException != null)
                        tracer?.AppendLine("Error: " + e.InnerException.Message);
                    return null;
                }
            }
        }

        /// <summary>
        /// inFile must be a full address. Returns the bytes as a stream at position 0, or null
        /// after an exception. Redirects are not followed.
        /// </summary>
        public static System.IO.MemoryStream GetFile(StringBuilder tracer, MsoCookies cookies, string inFile)
        {
            tracer?.AppendLine("GetFile");
            using (PluginWebClient spoWebClient = new PluginWebClient(tracer))
            {
                // GetWebRequest turns these into FedAuth and rtFa cookies on the download request.
                spoWebClient.Cookies = cookies;
                spoWebClient.AllowRedirect = false;
                try
                {
                    tracer?.AppendLine("GetFile: " + inFile);
                    var resultByte = spoWebClient.DownloadData(inFile);
                    tracer?.AppendLine("GetFile Length: " + resultByte.Length);
                    var ms = new System.IO.MemoryStream(resultByte);
                    if (ms.CanSeek)
                    {
                        ms.Seek(0, System.IO.SeekOrigin.Begin);
                    }
                    return ms;
                }
                catch (Exception e)
                {
                    tracer?.AppendLine("Error: " + e.Message);
                    if (e.InnerException != null)
                        tracer?.AppendLine("Error: " + e.InnerException.Message);
                }
            }
            return null;
        }

        public void SetHeader(string inKey, string inValue)
        {
            if (string.Equals(inKey, "Content-Length", StringComparison.OrdinalIgnoreCase))
                return; // restricted: WebClient sets it from the body, and the request refuses it as a header
            // When the key is present, the indexer replaces its value; Add is used only for a new
            // key.
            if (Headers.AllKeys.Contains(inKey))
                Headers[inKey] = inValue;
            else
                Headers.Add(inKey, inValue);
        }
        /// <summary>
        /// Returns null when the header is absent.
        /// </summary>
        public string GetHeader(string inKey)
        {
            if (Headers.AllKeys.Contains(inKey))
                return Headers[inKey];
            return null;
        }

        /// <summary>
        /// False by default and copied to each request's AllowAutoRedirect, so this client follows
        /// no redirects unless the flag is set.
        /// </summary>
        private bool _allowRedirect;
        public bool AllowRedirect
        {
            get { return _allowRedirect; }
            set { _allowRedirect = value; }
        }

        /// <summary>
        /// Stored in Headers, so WebClient sends it with every request.
        /// </summary>
        public string UserAgent
        {
            get { return GetHeader("User-Agent"); }
            set { SetHeader("User-Agent", value); }
        }
        public string ContentType
        {
            get { return GetHeader("Content-Type"); }
            set { SetHeader("Content-Type", value); }
        }

        /// <summary>
        /// WebClient calls this for each request. It attaches the shared container, then
        /// authenticates with cookies when Cookies.Host is known, else with credentials, else with
        /// neither.
        /// </summary>
        protected override WebRequest GetWebRequest(Uri address)
        {
            HttpWebRequest webRequest = base.GetWebRequest(address) as HttpWebRequest;
            if (webRequest != null)
            {
                webRequest.CookieContainer = this.CookieContainer;
            }

            // Host is set by a caller's MsoCookies or by GetWebResponse after a response that
            // carried cookies.
            if (Cookies?.Host != null)
            {
                _tracer?.AppendLine("Using FedAuth");
                // Any failure while building or adding the two cookies is swallowed, and the
                // request goes out without them.
                try
                {
                    // Scoped to the host where the cookies were received, with path "/". For
                    // example, a Host with scheme https and host name h gives Domain h and Secure
                    // true.
                    Cookie fedAuthCookie = new Cookie("FedAuth", Cookies.FedAuth)
                    {
                        Expires = Cookies.Expires,
                        Path = "/",
                        Secure = Cookies.Host.Scheme == "https",
                        HttpOnly = true,
                        Domain = Cookies.Host.Host
                    };
                    webRequest.CookieContainer.Add(fedAuthCookie);

                    Cookie rtFaCookie = new Cookie("rtFa", Cookies.rtFa)
                    {
                        Expires = Cookies.Expires,
                        Path = "/",
                        Secure = Cookies.Host.Scheme == "https",
                        HttpOnly = true,
                        Domain = Cookies.Host.Host
                    };
                    webRequest.CookieContainer.Add(rtFaCookie);
                }
                catch
                { }
            }
            else if (Credentials != null)
            {
                _tracer?.AppendLine("Using Credentials");
                webRequest.UseDefaultCredentials = false;
                webRequest.Credentials = Credentials;
            }

            // Keeps the request body in memory while the request is sent.
            webRequest.AllowWriteStreamBuffering = true;
            webRequest.AllowAutoRedirect = AllowRedirect;
            // Thirty seconds, in milliseconds.
            webRequest.Timeout = 30 * 1000;
            if (!string.IsNullOrEmpty(Accept))
            {
                webRequest.Accept = Accept;
            }
            // Each request closes its connection instead of reusing it.
            if (webRequest != null) { webRequest.KeepAlive = false; }
            return webRequest;
        }


        /// <summary>
        /// Both are reset at the start of every response, so they describe only the latest one.
        /// </summary>
        public bool Redirected { get; set; }
        public string RedirectedTo { get; set; }
        /// <summary>
        /// A 301 is recorded and returned early without harvesting cookies. Any other response has
        /// its FedAuth and rtFa values copied into Cookies.
        /// </summary>
        protected override WebResponse GetWebResponse(WebRequest request)
        {
            _tracer?.Append("GetWebResponse...");
            Redirected = false;
            RedirectedTo = null;
            var response = base.GetWebResponse(request);
            var httpResponse = response as HttpWebResponse;
            if (httpResponse != null)
            {
                _tracer?.AppendLine("Status Code: " + httpResponse.StatusCode);
                // Only 301 is flagged; a 302 or other status falls through to cookie harvesting.
                if (httpResponse.StatusCode == HttpStatusCode.MovedPermanently)
                {
                    Redirected = true;
                    RedirectedTo = httpResponse.Headers["Location"];
                    _tracer?.AppendLine("Redirected: " + httpResponse.Headers["Location"]);
                    return response;
                }
            }

            // Failures while harvesting are only logged, and the response is still returned.
            try
            {
                // Created lazily, so after any non-301 response Cookies is non-null, even if no
                // auth cookies came back.
                if (Cookies == null)
                    Cookies = new MsoCookies();
                var collection = httpResponse.Cookies;
                // When the response set any cookie, both values are overwritten and a missing one
                // becomes null. Host becomes this request's URI, the target for later cookie
                // replay.
                if (collection != null && collection.Count > 0)
                {
                    Cookies.FedAuth = collection["FedAuth"]?.Value;
                    Cookies.rtFa = collection["rtFa"]?.Value;
                    Cookies.Host = request.RequestUri;
                    // Logs only the two value lengths and the host, not the cookie values.
                    _tracer?.AppendLine($"Cookie: {Cookies.FedAuth?.Length}/{Cookies.rtFa?.Length}{Cookies.Host}");
                }
            }
            catch (Exception ex)
            {
                _tracer?.AppendLine("Ex: " + ex.Message);
                _tracer?.AppendLine("Inner: " + ex.InnerException?.Message);
            }

            return response;
        }

    }
}

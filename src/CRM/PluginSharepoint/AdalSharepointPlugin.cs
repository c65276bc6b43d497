using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.Serialization;

namespace ALVORIA.PluginSharepoint
{
    /// <summary>
    /// App-only access to SharePoint: a client id and secret signed in at the authority, then the file through the REST API.
    /// </summary>
    public static class AdalSharepointPlugin
    {
        [DataContract]
        private class TokenAnswer
        {
            [DataMember]
            public string access_token { get; set; }
        }

        /// <summary>
        /// Returns the file as a stream, or null with errorMessage set. Every failure, including an
        /// empty site or path, is reported that way rather than thrown. A null authority is read
        /// from the site's Bearer challenge.
        /// </summary>
        public static MemoryStream DownloadFileWithAdal(string clientId, string clientSecret, string siteFullUrl, string serverRelativePath, out string errorMessage, string authority, Action<string, string> trace)
        {
            errorMessage = null;
            try
            {
                if (string.IsNullOrEmpty(siteFullUrl) || string.IsNullOrEmpty(serverRelativePath))
                {
                    throw new ArgumentException("No site or file to download");
                }
                authority = authority ?? GetAuthorityFromChallenge(siteFullUrl);
                trace?.Invoke("DownloadFileWithAdal", "Authority: " + authority);

                string token;
                using (var client = new PluginWebClient())
                {
                    var site = new Uri(siteFullUrl);
                    var form = "grant_type=client_credentials&client_id=" + Uri.EscapeDataString(clientId) + "&client_secret=" + Uri.EscapeDataString(clientSecret ?? string.Empty)
                        + "&resource=" + Uri.EscapeDataString(site.GetLeftPart(UriPartial.Authority));
                    token = JsonDeserializer<TokenAnswer>.Deserialize(client.UploadString(authority.TrimEnd('/') + "/oauth2/token", form)).access_token;
                }

                using (var client = new PluginWebClient())
                {
                    client.SetHeader("Authorization", "Bearer " + token);
                    // The path sits inside a quoted OData literal, so it goes through
                    // EscapeLiteral first.
                    var fileUrl = siteFullUrl.TrimEnd('/') + "/_api/web/GetFileByServerRelativeUrl('" + SPRestOperations.EscapeLiteral(serverRelativePath) + "')/$value";
                    trace?.Invoke("DownloadFileWithAdal", "File: " + fileUrl);
                    return new MemoryStream(client.DownloadData(fileUrl));
                }
            }
            catch (Exception e)
            {
                errorMessage = e.Message + (e.InnerException != null ? " " + e.InnerException.Message : string.Empty);
                return null;
            }
        }

        /// <summary>
        /// The authority SharePoint names (authorization_uri) in the Bearer challenge it answers an empty bearer token with.
        /// </summary>
        private static string GetAuthorityFromChallenge(string siteFullUrl)
        {
            try
            {
                using (var client = new PluginWebClient())
                {
                    // The scheme name with no token makes SharePoint answer 401 with its
                    // challenge. Any other outcome ends in the exception below.
                    client.SetHeader("Authorization", "Bearer");
                    client.DownloadData(siteFullUrl.TrimEnd('/') + "/_vti_bin/client.svc");
                }
            }
            catch (WebException wex) when ((wex.Response as HttpWebResponse)?.StatusCode == HttpStatusCode.Unauthorized)
            {
                using (var response = wex.Response)
                {
                    var challenge = response.Headers["WWW-Authenticate"] ?? string.Empty;
                    var uri = challenge.Split(',').Select(p => p.Trim()).FirstOrDefault(p => p.StartsWith("authorization_uri=", StringComparison.OrdinalIgnoreCase));
                    if (uri != null)
                    {
                        uri = uri.Substring("authorization_uri=".Length).Trim('"');
                        // Only the base is kept, e.g. .../tenant/oauth2/authorize becomes
                        // .../tenant, because /oauth2/token is appended to it later.
                        var end = uri.IndexOf("/oauth2/", StringComparison.OrdinalIgnoreCase);
                        return end > 0 ? uri.Substring(0, end) : uri;
                    }
                }
            }
            throw new InvalidOperationException(siteFullUrl + " named no authority in a Bearer challenge");
        }
    }
}

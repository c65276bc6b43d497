using System;
using System.Linq;
using System.Net;
using System.Security.Authentication;
using System.Text;
using System.Xml.Linq;

namespace ALVORIA.PluginSharepoint
{
    public class SPRestOperations
    {
        public static string GetFormDigest(ICredentials inCredentials, string inSPSiteUrl, MsoCookies inCookies)
        {
            // TrimEnd keeps the path free of a double slash when the site address ends with '/'.
            Uri fileInfoUri = new Uri(inSPSiteUrl.TrimEnd('/') + "/_api/contextinfo");
            PluginWebClient webClient = new PluginWebClient(new StringBuilder(), inCookies, inCredentials);
            // The Atom response is XML, which is what the parse below expects. First throws when
            // FormDigestValue is missing.
            webClient.SetHeader("Accept", "application/atom+xml");

            XDocument responseDoc = XDocument.Parse(webClient.UploadString(fileInfoUri, string.Empty));
            XNamespace ns = "http://schemas.microsoft.com/ado/2007/08/dataservices";

            var digest = responseDoc.Descendants(ns + "FormDigestValue").First();
            return digest.Value;
        }

        /// <summary>
        /// A path or name as the content of a quoted literal in a REST address: its apostrophes doubled and the rest escaped, keeping the slashes.
        /// </summary>
        public static string EscapeLiteral(string inValue)
        {
            // Unescaping first keeps escaped input from being escaped twice. Apostrophes are
            // doubled before escaping, and "%2F" is turned back into '/' afterwards.
            return Uri.EscapeDataString(Uri.UnescapeDataString(inValue).Replace("'", "''")).Replace("%2F", "/");
        }
    }
}

/*
 * Signs in to SharePoint in two steps through PluginWebClient. First the STS answers a SAML token
 * request with a BinarySecurityToken. Then the SharePoint authority exchanges that token for the
 * sign-in cookies, which GetFile uses to download. Each call collects PluginWebClient's trace text
 * in its own StringBuilder and hands it to OnTrace in finally, so the trace is reported even when
 * the call throws.
 */
using Microsoft.Xrm.Sdk;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Linq;

namespace ALVORIA.PluginSharepoint
{
    /// <summary>
    /// The claims sign-in to SharePoint Online: a SAML token from the STS, turned into FedAuth/rtFa cookies by SharePoint.
    /// </summary>
    public class ManualADFS
    {
        public delegate void TraceDelegate(string inMethod, string inMessage);
        public event TraceDelegate OnTrace;

        /// <summary>The STS the token is asked of.</summary>
        public string STS { get; set; } = PluginWebClient.office365STS;

        public MsoCookies GetToken(string inUserName, string inPassWord, string inSharePointAuthority, string inEnvelope)
        {
            var tracer = new StringBuilder();
            try
            {
                var answer = PluginWebClient.RetrieveToken(PluginWebClient.CreateSAMLTokenRequest(inUserName, inPassWord, inSharePointAuthority), tracer, STS);
                // A null answer gives no token. Otherwise the element is found by its local name
                // whatever its namespace prefix, and the first one wins; an answer that is not XML
                // makes XDocument.Parse throw.
                var token = answer == null ? null : XDocument.Parse(answer).Descendants().FirstOrDefault(e => e.Name.LocalName == "BinarySecurityToken")?.Value;
                if (string.IsNullOrEmpty(token))
                {
                    throw new InvalidPluginExecutionException($"Sign-in of {inUserName} at {STS} gave no token");
                }
                // TrimEnd followed by one "/" leaves exactly one trailing slash: an authority
                // "A//" and an authority "A" both become "A/".
                var logon = PluginWebClient.RetrieveLogon(tracer, inSharePointAuthority.TrimEnd('/') + "/", token);
                // A null logon, a null cookie set and an empty FedAuth all count as a failed
                // sign-in.
                if (string.IsNullOrEmpty(logon?.Item2?.FedAuth))
                {
                    throw new InvalidPluginExecutionException($"{inSharePointAuthority} gave no FedAuth cookie for the sign-in token");
                }
                return logon.Item2;
            }
            finally
            {
                OnTrace?.Invoke("GetToken", tracer.ToString());
            }
        }

        public MemoryStream GetFile(string inUrl, MsoCookies inCookies)
        {
            var tracer = new StringBuilder();
            try
            {
                return PluginWebClient.GetFile(tracer, inCookies, inUrl);
            }
            finally
            {
                OnTrace?.Invoke("GetFile", tracer.ToString());
            }
        }
    }
}

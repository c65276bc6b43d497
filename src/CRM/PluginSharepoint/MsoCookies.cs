using System;

namespace ALVORIA.PluginSharepoint
{
    /// <summary>The SharePoint Online sign-in cookies PluginWebClient collects and sends.</summary>
    public class MsoCookies
    {
        public string FedAuth { get; set; }
        public string rtFa { get; set; }
        public Uri Host { get; set; }
        public DateTime Expires { get; set; }
    }
}

using CrmHost;
using Microsoft.Xrm.Sdk;
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.Net;

namespace ALVORIA.Tests
{
    /// <summary>A CRM of the host stand-in on a fresh store, with the plug-ins' and the workflow's settings pointing at Azurite.</summary>
    public class Crm : IDisposable
    {
        public const string Endpoint = "http://127.0.0.1:10000/devstoreaccount1";
        public const string Sas = "?sv=2019-12-12&ss=b&srt=sco&sp=rwdlacup&se=2099-01-01T00%3A00%3A00Z&spr=https%2Chttp&sig=1Rm5wThYJ%2B9O3reZjoD96zOFKbXWPdcwqjm3DfVxYAQ%3D";
        /// <summary>
        /// GetTempFileName creates an empty file at this path. The constructor deletes it, so the
        /// store always starts where no file exists.
        /// </summary>
        private readonly string _path = Path.GetTempFileName();

        /// <param name="settings">Name=value pairs beside (or in place of) the Azurite ones, for both products</param>
        public Crm(params string[] settings)
        {
            // Removes the empty file GetTempFileName made, so RecordStore never opens an existing
            // file.
            File.Delete(_path);
            Store = new RecordStore(_path);
            Service = new PipelineService(Store, new TextTracingService(Trace));
            // Both products get the same defaults and the same overrides, whichever product a
            // test's manager reads.
            foreach (var product in new[] { "RTB.Configuration", "AEP" })
            {
                var id = Store.Create(new Entity("alvoria_product") { ["alvoria_name"] = product, ["statecode"] = new OptionSetValue(0) });
                var values = new Dictionary<string, string>
                {
                    ["ABSAccountName"] = "devstoreaccount1", ["ABSSasKey"] = Sas, ["ABSEndPoint"] = Endpoint, ["BlobContainerNotes"] = "account=notes",
                    ["BlobContainerAttachments"] = "account=attachments", ["DefaultBlobContainer"] = "notes", ["EnableCascadeDelete"] = "true",
                };
                // The name ends at the first '=' and the value is the rest, so values may hold
                // '=':
                // "BlobContainerAttachments=activitypointer=attachments;emailbody=attachments"
                // sets BlobContainerAttachments to
                // "activitypointer=attachments;emailbody=attachments". A later entry with the same
                // name wins. An entry with no '=' uses the whole text as both name and value.
                foreach (var setting in settings) values[setting.Split('=')[0]] = setting.Substring(setting.IndexOf('=') + 1);
                foreach (var value in values) Setting(id, value.Key, value.Value);
            }
            Account = Store.Create(new Entity("account") { ["name"] = "Contoso" });
            // Every test creates both containers against the same emulator. A 409 Conflict means
            // the container already exists and is ignored. Any other failure still throws.
            foreach (var container in new[] { "notes", "attachments" })
            {
                // Sas already begins with '?', so the container flag follows with '&'. The empty
                // body sends Content-Length 0 on the PUT.
                try { Send("PUT", Endpoint + "/" + container + Sas + "&restype=container", new byte[0]); }
                catch (WebException e) when ((e.Response as HttpWebResponse)?.StatusCode == HttpStatusCode.Conflict) { }
            }
        }

        public StringWriter Trace { get; } = new StringWriter();
        public RecordStore Store { get; }
        public PipelineService Service { get; }
        public Guid Account { get; }

        public Guid Setting(Guid product, string name, string value)
        {
            return Store.Create(new Entity("alvoria_pluginsettings") { ["alvoria_name"] = name, ["alvoria_value"] = value, ["alvoria_product"] = new EntityReference("alvoria_product", product) });
        }

        /// <summary>A note whose file was extracted to the notes container under ABSRestManager.GetBlobName's name.</summary>
        public Guid ExtractedNote(byte[] file, string filename = "report.txt.identifier")
        {
            // The blob name is the note id (hyphenated Guid) plus "-" and the escaped file name.
            // "report.txt.identifier" escapes to itself; "report x.txt" would become
            // "report%20x.txt".
            var note = Store.Create(new Entity("annotation") { ["subject"] = "Report", ["filename"] = filename, ["objectid"] = new EntityReference("account", Account) });
            PutBlob("notes", note + "-" + Uri.EscapeDataString(filename), file);
            return note;
        }

        /// <summary>An e-mail regarding the account, with one attachment whose file was extracted to the attachments container.</summary>
        public Guid ExtractedAttachment(byte[] file, out Guid email)
        {
            email = Store.Create(new Entity("email") { ["subject"] = "Offer", ["regardingobjectid"] = new EntityReference("account", Account) });
            var attachment = Store.Create(new Entity("activitymimeattachment") { ["filename"] = "offer.pdf.identifier", ["objectid"] = new EntityReference("email", email) });
            // The suffix must match the filename set on the attachment record above, or the
            // plug-ins look up another blob.
            PutBlob("attachments", attachment + "-offer.pdf.identifier", file);
            return attachment;
        }

        /// <summary>The manager the plug-ins get, for a product of this CRM.</summary>
        public ExtractionManagement.ExtractionPluginManagement Manager(string product = "RTB.Configuration")
        {
            // Depth 1 is a top-level call. The nested test in PluginTests builds a service with
            // depth 2, and the plug-ins leave that one alone.
            var manager = new ExtractionManagement.ExtractionPluginManagement(Provider(new RemoteExecutionContext { Depth = 1 }));
            manager.ProductName = product;
            return manager;
        }

        /// <summary>What CRM hands a plug-in: the context, tracing to Trace, and this CRM's services.</summary>
        public PluginServiceProvider Provider(IPluginExecutionContext context)
        {
            // One tracing service feeds both the provider and the factory, so everything lands in
            // Trace.
            var trace = new TextTracingService(Trace);
            return new PluginServiceProvider(context, trace, new ServiceFactory(Store, trace, 1));
        }

        /// <summary>A SharePoint link as an extracted record's body holds it (base64 of UTF-16 text, the address after "-----").</summary>
        public static string Link(string url)
        {
            // Encoding.Unicode is UTF-16 little-endian, so each character of the text takes two
            // bytes before base64.
            return Convert.ToBase64String(Encoding.Unicode.GetBytes("SharePoint link-----\r\n" + url + "\r\nContent-Type: application/octet-stream"));
        }

        public static void PutBlob(string container, string blob, byte[] content)
        {
            // Put Blob requires x-ms-blob-type. Without it the service rejects the upload.
            Send("PUT", Endpoint + "/" + container + "/" + blob + Sas, content, "x-ms-blob-type", "BlockBlob");
        }

        public static bool BlobExists(string container, string blob)
        {
            // Only 404 means absent. Any other error propagates instead of reading as false.
            try { Send("HEAD", Endpoint + "/" + container + "/" + blob + Sas, null); return true; }
            catch (WebException e) when ((e.Response as HttpWebResponse)?.StatusCode == HttpStatusCode.NotFound) { return false; }
        }

        /// <summary>
        /// Exactly one header name and value is sent. Any other number of strings adds no header.
        /// </summary>
        private static void Send(string method, string url, byte[] body, params string[] header)
        {
            var request = (HttpWebRequest)WebRequest.Create(url);
            request.Method = method;
            if (header.Length == 2) request.Headers.Add(header[0], header[1]);
            // A null body sets no length, as HEAD needs. An empty array still sets Content-Length
            // 0, which the container PUT needs.
            if (body != null)
            {
                request.ContentLength = body.Length;
                using (var stream = request.GetRequestStream()) stream.Write(body, 0, body.Length);
            }
            // GetResponse throws WebException on any non-success status, so returning at all means
            // success. Disposing frees the connection.
            request.GetResponse().Dispose();
        }

        /// <summary>
        /// Only the store file is removed. Blobs and containers stay in the emulator, so blob names
        /// per test come from fresh record ids.
        /// </summary>
        public void Dispose()
        {
            File.Delete(_path);
        }
    }
}

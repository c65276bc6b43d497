/*
 * Runs the SharePoint side of the plugins against a SharePointServer that the fixture starts once
 * for the test class. It listens on a free loopback port and uses a temporary folder as its
 * document library. Notes and attachments are stored with a .spid file name and a link to a file
 * put into that folder, and retrieving them through crm.Service must return the content in each
 * sign-in mode. Delete, revert, redirects, failures and direct library calls are checked against
 * the folder and the trace. Settings turns a mode name into the setting strings a Crm host is
 * built from.
 */
using ALVORIA.PluginSharepoint;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using SharePointStandIn;
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Xunit;

namespace ALVORIA.Tests
{
    /// <summary>The SharePoint stand-in on a free port, with a file in its Shared Documents.</summary>
    public class SharePointFixture : IDisposable
    {
        public SharePointFixture()
        {
            // A Guid-named folder under the temp path keeps each fixture's files apart; the
            // credential strings here are the ones Settings reuses.
            Server = new SharePointServer(FreePort(), Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N")), "spuser", "sppassword", "spclient", "spsecret");
            Server.Start();
        }

        public SharePointServer Server { get; }

        /// <summary>A port nothing listens on.</summary>
        public static int FreePort()
        {
            // Port 0 lets the system pick a free port, and the listener is stopped at once so the
            // server can bind that port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        /// <summary>Puts a file into the stand-in's folder and gives its address.</summary>
        public string Put(string name, string content)
        {
            // Shared Documents is created on demand, and the returned address joins the server URL
            // with the name unescaped, so spaces and apostrophes reach the link as written.
            Directory.CreateDirectory(Path.Combine(Server.Folder, "Shared Documents"));
            File.WriteAllText(Path.Combine(Server.Folder, "Shared Documents", name), content);
            return Server.Url + "/Shared Documents/" + name;
        }

        /// <summary>
        /// Returns name=value settings. Envelope and claims share server, user and base64 password,
        /// and add an envelope flag or an STS address. Any other mode gives the app-only pair.
        /// </summary>
        public string[] Settings(string mode, string password = "sppassword")
        {
            var basic = new[] { "SharePointServerName=" + Server.Url, "SharePointUserName=spuser", "SharePointPassword=" + Convert.ToBase64String(Encoding.UTF8.GetBytes(password)) };
            switch (mode)
            {
                case "envelope": return basic.Concat(new[] { "SharePointEnvelope=true" }).ToArray();
                case "claims": return basic.Concat(new[] { "SharePointSTS=" + Server.Url + "/extSTS.srf" }).ToArray();
                default:
                    // The app-only configuration is the base64 of server, user, password and
                    // client joined by ^, with its characters reversed; the JWT setting is the
                    // base64 of the reversed secret.
                    var configuration = Convert.ToBase64String(Encoding.ASCII.GetBytes(Server.Url + "^spuser^sppassword^spclient"));
                    return new[] { "SharePointConfiguration=" + new string(configuration.Reverse().ToArray()), "SharePointJWT=" + Convert.ToBase64String(Encoding.UTF8.GetBytes(new string("spsecret".Reverse().ToArray()))) };
            }
        }

        public void Dispose()
        {
            Server.Dispose();
        }
    }

    public class SharePointTests : IClassFixture<SharePointFixture>
    {
        private readonly SharePointFixture _sharePoint;

        public SharePointTests(SharePointFixture sharePoint)
        {
            _sharePoint = sharePoint;
        }

        /// <summary>
        /// Decodes a base64 field back to UTF-8 text for comparison.
        /// </summary>
        private static string Text(object base64) => Encoding.UTF8.GetString(Convert.FromBase64String((string)base64));

        /// <summary>
        /// The apostrophe in one name checks that quoting in SharePoint addresses holds on the
        /// app-only path.
        /// </summary>
        [Theory]
        [InlineData("envelope", "minutes.txt")]
        [InlineData("app-only", "minutes.txt")]
        [InlineData("app-only", "Ann's minutes.txt")]
        [InlineData("claims", "minutes.txt")]
        public void Notes_and_attachments_come_back_from_SharePoint(string mode, string name)
        {
            using (var crm = new Crm(_sharePoint.Settings(mode)))
            {
                // The .spid suffix marks the note as extracted, and its body carries the link from
                // Crm.Link instead of the file itself.
                var note = crm.Store.Create(new Entity("annotation") { ["filename"] = "minutes.txt.spid", ["documentbody"] = Crm.Link(_sharePoint.Put(name, "minutes " + mode)) });
                // The attachment's owning email regards the host's account.
                var email = crm.Store.Create(new Entity("email") { ["regardingobjectid"] = new EntityReference("account", crm.Account) });
                crm.Store.Create(new Entity("activitymimeattachment") { ["filename"] = "offer.txt.spid", ["body"] = Crm.Link(_sharePoint.Put("offer.txt", "offer " + mode)), ["objectid"] = new EntityReference("email", email) });

                Assert.Equal("minutes " + mode, Text(crm.Service.Retrieve("annotation", note, new ColumnSet(true))["documentbody"]));
                var attachments = crm.Service.RetrieveMultiple(new QueryExpression("activitymimeattachment") { ColumnSet = new ColumnSet("filename", "body") });
                Assert.Equal("offer " + mode, Text(attachments.Entities.Single()["body"]));
            }
        }

        [Fact]
        public void Delete_removes_the_file_and_revert_brings_one_back()
        {
            using (var crm = new Crm(_sharePoint.Settings("envelope")))
            {
                var deleted = crm.Store.Create(new Entity("annotation") { ["filename"] = "old.txt.spid", ["documentbody"] = Crm.Link(_sharePoint.Put("Ann's old.txt", "old")) });
                var reverted = crm.Store.Create(new Entity("annotation") { ["filename"] = "kept.txt.spid", ["documentbody"] = Crm.Link(_sharePoint.Put("kept.txt", "kept")) });

                // Delete must also remove the SharePoint file, checked on disk below, while revert
                // must write the content into the stored note.
                crm.Service.Delete("annotation", deleted);
                crm.Service.Revert("annotation", reverted);

                Assert.False(File.Exists(Path.Combine(_sharePoint.Server.Folder, "Shared Documents", "Ann's old.txt")));
                Assert.Equal("kept", Text(crm.Store.Retrieve("annotation", reverted, new ColumnSet(true))["documentbody"]));
            }
        }

        [Fact]
        public void Redirects_rewrite_the_link_before_the_download()
        {
            _sharePoint.Put("moved.txt", "moved");
            // SharepointRedirects maps an old host to the live server URL; the .invalid host never
            // resolves, so the download succeeds only if the stored link is rewritten first.
            using (var crm = new Crm(_sharePoint.Settings("envelope").Concat(new[] { "SharepointRedirects=http://old-sharepoint.invalid=" + _sharePoint.Server.Url }).ToArray()))
            {
                var note = crm.Store.Create(new Entity("annotation") { ["filename"] = "moved.txt.spid", ["documentbody"] = Crm.Link("http://old-sharepoint.invalid/Shared Documents/moved.txt") });
                Assert.Equal("moved", Text(crm.Service.Retrieve("annotation", note, new ColumnSet(true))["documentbody"]));
            }
        }

        [Theory]
        [InlineData("Blob")]
        [InlineData("SharePoint")]
        public void Body_in_a_note_document_body_envelope_comes_back(string extractionType)
        {
            // The envelope carries a blob address for the Blob type and a SharePoint link
            // otherwise, and RevertableExtractionType selects which store is read.
            var reference = extractionType == "Blob" ? Crm.Endpoint + "/notes/enveloped.txt" : Crm.Link(_sharePoint.Put("enveloped.txt", "enveloped"));
            using (var crm = new Crm(_sharePoint.Settings("envelope").Concat(new[] { "RevertableExtractionType=" + extractionType }).ToArray()))
            {
                Crm.PutBlob("notes", "enveloped.txt", Encoding.UTF8.GetBytes("enveloped"));
                // The JSON envelope is encoded as UTF-16 before base64, and note_document_body
                // must be unwrapped to reach the file.
                var body = Convert.ToBase64String(Encoding.Unicode.GetBytes("{\"note_document_body\":\"" + reference + "\"}"));
                var note = crm.Store.Create(new Entity("annotation") { ["filename"] = "enveloped.txt.identifier", ["documentbody"] = body });
                Assert.Equal("enveloped", Text(crm.Service.Retrieve("annotation", note, new ColumnSet(true))["documentbody"]));
            }
        }

        [Fact]
        public void Library_calls_answer_from_SharePoint()
        {
            var url = _sharePoint.Server.Url;
            // Only server, user and base64 password are given; every other argument stays null.
            var manager = new SharepointManager(url, "spuser", Convert.ToBase64String(Encoding.UTF8.GetBytes("sppassword")), null, null, null, null, null, null, null, null);

            // Item2 of the folder result is the target of the second upload, so one upload goes by
            // server-relative path and the other by folder and name.
            var folder = manager.CreateFolderOnSharepoint(url + "/Shared Documents/O'Brien's Cases");
            Assert.True(manager.UploadFileToSharepoint("/Shared Documents/O'Brien's Cases/by-path.txt", Encoding.UTF8.GetBytes("by path")).Item1);
            Assert.True(manager.UploadFileToSharepoint(folder.Item2, "it's #1.txt", Encoding.UTF8.GetBytes("by folder")).Item1);

            Assert.Equal("by path", File.ReadAllText(Path.Combine(_sharePoint.Server.Folder, "Shared Documents", "O'Brien's Cases", "by-path.txt")));
            Assert.Equal("by folder", File.ReadAllText(Path.Combine(_sharePoint.Server.Folder, "Shared Documents", "O'Brien's Cases", "it's #1.txt")));
            Assert.Equal(url, manager.GetContextUri(url + "/Shared Documents").Details.ContextWebInformation.SiteFullUrl);
            // A form digest from the server must begin with 0x.
            Assert.StartsWith("0x", SPRestOperations.GetFormDigest(new NetworkCredential("spuser", "sppassword"), url, null));

            using (var client = new PluginWebClient(null, null, new NetworkCredential("spuser", "sppassword")))
            {
                Assert.Equal("by path", client.DownloadString(url + "/Shared Documents/O'Brien's Cases/by-path.txt"));
                // The same download twice checks that one client can be reused.
                Assert.Equal("by path", client.DownloadString(url + "/Shared Documents/O'Brien's Cases/by-path.txt"));
            }
            var unreachable = new SharepointManager(Unreachable, "spuser", Convert.ToBase64String(Encoding.UTF8.GetBytes("sppassword")), null, null, null, null, null, null, null, null);
            // Against a port nothing listens on, the upload reports false in Item1 instead of
            // throwing.
            Assert.False(unreachable.UploadFileToSharepoint("/Shared Documents/a.txt", new byte[1]).Item1);
        }

        /// <summary>
        /// Each read picks a fresh free port, so the address points at nothing.
        /// </summary>
        private static string Unreachable => "http://127.0.0.1:" + SharePointFixture.FreePort();

        [Fact]
        public void A_failed_site_lookup_is_the_cause_in_the_trace()
        {
            using (var crm = new Crm(_sharePoint.Settings("app-only")))
            {
                var note = crm.Store.Create(new Entity("annotation") { ["filename"] = "gone.txt.spid", ["documentbody"] = Crm.Link(Unreachable + "/Shared Documents/gone.txt") });
                // The retrieve still completes but leaves the note unfilled, and the trace must
                // not fall back to the generic missing-file message.
                Assert.False(crm.Service.Retrieve("annotation", note, new ColumnSet(true)).Contains("isdocument"));
                Assert.DoesNotContain("No site or file to download", crm.Trace.ToString());
            }
        }

        [Fact]
        public void A_wrong_password_is_a_readable_failure_in_the_trace()
        {
            using (var crm = new Crm(_sharePoint.Settings("claims", "wrong")))
            {
                var note = crm.Store.Create(new Entity("annotation") { ["filename"] = "secret.txt.spid", ["documentbody"] = Crm.Link(_sharePoint.Put("secret.txt", "secret")) });
                Assert.False(crm.Service.Retrieve("annotation", note, new ColumnSet(true)).Contains("isdocument"));
                // A claims sign-in with a wrong password must be traced with the user and the STS
                // address.
                Assert.Contains("Sign-in of spuser at " + _sharePoint.Server.Url + "/extSTS.srf gave no token", crm.Trace.ToString());
            }
        }
    }
}

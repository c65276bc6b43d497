using ALVORIA.BlobManagement;
using ALVORIA.Configuration;
using ALVORIA.CrmDataProvider.Interfaces;
using ALVORIA.PluginBase;
using ALVORIA.PluginSharepoint;
using CrmHost;
using Microsoft.Win32;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Drawing;
using System.Linq;
using System.Net;
using System.Runtime.Serialization;
using System.Text;
using System.Windows.Forms;
using Sytem.Graphics;
using Xunit;

namespace ALVORIA.Tests
{
    public class BlobLibraryTests
    {
        [Fact]
        public void ABSRestManager_puts_reads_describes_and_deletes_blobs()
        {
            using (var crm = new Crm())
            {
                var abs = crm.Manager().ABSRestManager;
                var metadata = new SortedList<string, string> { ["x-ms-meta-attachmentid"] = "42" };

                // The string overload takes base64 content: the blob reads back as the decoded
                // text.
                Assert.True(abs.PutBlob("notes", "lib-string.txt", Convert.ToBase64String(Encoding.UTF8.GetBytes("from base64")), out var address, metadata));
                // The StringBuilder overload writes UTF-8, which the 'ü' round trip checks.
                Assert.True(abs.PutBlob("notes", "lib-builder.txt", new StringBuilder("from büilder"), out _));
                // File content must never reach the trace.
                Assert.DoesNotContain("from b", crm.Trace.ToString());
                Assert.Equal(Crm.Endpoint + "/notes/lib-string.txt", address);
                Assert.Equal("42", abs.GetBlobProperties("notes", "lib-string.txt")["x-ms-meta-attachmentid"]);
                Assert.Equal("from base64", Encoding.UTF8.GetString(abs.GetBlob("notes", "lib-string.txt")));
                Assert.Equal("from büilder", Encoding.UTF8.GetString(abs.GetBlob("notes", "lib-builder.txt")));
                Assert.True(abs.DeleteBlob("notes", "lib-string.txt"));
                // A second delete of the same blob returns false instead of throwing.
                Assert.False(abs.DeleteBlob("notes", "lib-string.txt"));
            }
        }

        [Fact]
        public void Request_helpers_build_a_signed_request_and_its_canonical_forms()
        {
            using (var crm = new Crm())
            {
                var abs = crm.Manager().ABSRestManager;
                // The helper returns a signed request that is not yet sent. The body is only
                // uploaded by GetResponse below.
                var request = abs.CreateRestRequestStringBuilder("PUT", "/notes/lib-helper.txt", new StringBuilder("hélper"), new SortedList<string, string> { ["x-ms-blob-type"] = "BlockBlob" });
                request.GetResponse().Dispose();

                Assert.Equal("hélper", Encoding.UTF8.GetString(abs.GetBlob("notes", "lib-helper.txt")));
                // Only x-ms-* headers appear, sorted by name, each as "name:value\n", including
                // the date and version the helper adds itself.
                Assert.Matches("^x-ms-blob-type:BlockBlob\nx-ms-date:[^\n]+\nx-ms-version:2014-02-14\n$", abs.GetCanonicalizedHeaders(request));
                // "/" + account + path, then each query parameter as "name:value" on its own line,
                // sorted by name: comp before restype.
                Assert.Equal("/acc/notes/a.txt\ncomp:metadata\nrestype:container", abs.GetCanonicalizedResource(new Uri("http://h/notes/a.txt?restype=container&comp=metadata"), "acc"));
            }
        }

        [Fact]
        public void Retry_calls_again_after_a_failure_and_gives_up_after_the_retries()
        {
            var calls = 0;
            // Calls 1 and 2 throw and call 3 returns 3, within the 3 allowed.
            Assert.Equal(3, AzureBlobConnectionREST.Retry(() => ++calls < 3 ? throw new WebException("busy") : calls, 3, 0));
            calls = 0;
            // With 2 retries the call runs 3 times: once plus two retries. Then the last
            // WebException escapes.
            Assert.Throws<WebException>(() => AzureBlobConnectionREST.Retry<int>(() => { calls++; throw new WebException("down"); }, 2, 0));
            Assert.Equal(3, calls);
        }

        [Theory]
        [InlineData("report.pdf", "report%20x.pdf", "report%20x.pdf", 0)]
        [InlineData("report.pdf.._.", "default", "report.pdf", 0)]
        [InlineData("report.pdf.1234.._.", "default", "report.pdf", 1234)]
        public void GetFileNameSizeDecoded_keeps_plain_names_and_reads_the_size_suffix(string fileName, string defaultName, string expected, int size)
        {
            Assert.Equal(Tuple.Create(expected, size), ABSRestManager.GetFileNameSizeDecoded(fileName, defaultName));
        }
    }

    public class SettingsLibraryTests
    {
        [Fact]
        public void PluginSetting_Update_creates_then_updates_the_setting_record()
        {
            using (var crm = new Crm())
            {
                // Without Parent there is no product to attach the record to; the orphan case
                // below returns false.
                var setting = new PluginSetting { Name = "RetrieveMultipleThreshold", Value = "5", Parent = crm.Manager() };
                // The first Update creates the record and keeps its Id. The second updates that
                // same record.
                Assert.True(setting.Update());
                Assert.Equal(5, crm.Manager().GetValue<int>("RetrieveMultipleThreshold"));

                setting.Value = "8";
                Assert.True(setting.Update());
                // A fresh manager reads the store again, proving the value was persisted.
                var manager = crm.Manager();
                Assert.Equal("8", manager["RetrieveMultipleThreshold"]);
                Assert.Equal("fallback", manager.GetValue("Missing", "fallback"));
                Assert.True(manager.HasSettings);
                Assert.False(new PluginSetting { Name = "orphan", Value = "1" }.Update());

                // Once its record is gone, Update reports failure and traces the id instead of
                // creating a new record.
                crm.Store.Delete("alvoria_pluginsettings", setting.Id);
                Assert.False(setting.Update());
                Assert.Contains(setting.Id + " Does Not Exist", crm.Trace.ToString());
            }
        }
    }

    public class ProxyLibraryTests
    {
        private static void RunWorker(Crm crm, RemoteExecutionContext context, Action<WorkerPlugin> job)
        {
            // The job runs inside the WorkerPlugin constructor; nothing needs to be called
            // afterwards.
            new WorkerPlugin(crm.Provider(context), job);
        }

        [Fact]
        public void Activity_and_email_bodies_come_back_through_ExecuteRetrieve()
        {
            // The override maps entity names to containers as "entity=container" pairs separated
            // by ';'.
            using (var crm = new Crm("BlobContainerAttachments=activitypointer=attachments;emailbody=attachments"))
            {
                var activity = new Entity("activitypointer", Guid.NewGuid()) { ["description"] = "https://extracted" };
                var email = new Entity("emailbody", Guid.NewGuid()) { ["body"] = "pb;extracted" };
                // Activity blobs use the id in "N" form (32 hex digits, no hyphens) plus ".html".
                // Email bodies add ".email.html".
                Crm.PutBlob("attachments", activity.Id.ToString("N") + ".html", Encoding.ASCII.GetBytes("<p>activity</p>"));
                Crm.PutBlob("attachments", email.Id.ToString("N") + ".email.html", Encoding.ASCII.GetBytes("<p>email</p>"));

                foreach (var record in new[] { activity, email })
                {
                    var context = new RemoteExecutionContext { Depth = 1 };
                    context.InputParameters["ColumnSet"] = new ColumnSet(true);
                    // The plug-in rewrites this same Entity instance, which the asserts after the
                    // loop read.
                    context.OutputParameters["BusinessEntity"] = record;
                    RunWorker(crm, context, wp =>
                    {
                        if (record.LogicalName == "emailbody") wp.ExecuteRetrieve<EmailBodyProxy>("test", "BusinessEntity");
                        else wp.ExecuteRetrieve<ActivityPointerProxy>("test", "BusinessEntity");
                    });
                }

                Assert.Equal("<p>activity</p>", activity["description"]);
                Assert.Equal("<p>email</p>", email["body"]);
            }
        }

        [Theory]
        [InlineData("<p>no marker</p>", "RTB No potential modifiedOn or createdOn to revert match found", 0)]
        [InlineData("<p title=\"RTB Execute method called for email\">x</p>", "RTB Snapshot Time is not present in the match Snipit, exit", 0)]
        [InlineData("<p title=\"RTB Execute method called for email snapshottime 638000000000000000\">x</p>", "revert success", 638000000000000000)]
        public void RestoreEmailModifiedOn_reads_the_snapshot_marker_of_the_body(string body, string trace, long snapshotTicks)
        {
            using (var crm = new Crm())
            {
                // This value must survive when the body holds no usable snapshot marker.
                var modifiedOn = new DateTime(2026, 1, 2, 3, 4, 5, DateTimeKind.Utc);
                var context = new RemoteExecutionContext { Depth = 1 };
                context.InputParameters["Target"] = new Entity("emailbody", Guid.NewGuid()) { ["body"] = body, ["modifiedon"] = modifiedOn };
                RunWorker(crm, context, wp => wp.RestoreEmailModifiedOn<EmailBodyProxy>("test", "Target"));
                Assert.Contains(trace, crm.Trace.ToString());
                // A marker with "snapshottime" and a tick count sets modifiedon to those ticks as
                // UTC. Otherwise modifiedon stays unchanged.
                Assert.Equal(snapshotTicks > 0 ? new DateTime(snapshotTicks, DateTimeKind.Utc) : modifiedOn, ((Entity)context.InputParameters["Target"])["modifiedon"]);
            }
        }
    }

    public class HelperLibraryTests
    {
        private class Rest : IRESTable
        {
            public string RestExpression => "name eq 'a'";
        }

        [Fact]
        public void System_extensions_convert_and_compose_text()
        {
            // Non-ASCII characters are dropped, not replaced: 'ñ' vanishes.
            Assert.Equal("ab\n", "añb\n".UtfToAscii());
            Assert.Equal(" x", new Uri("http://h/p?a=1&b=%20x").ParseQueryString()["b"]);
            // A key with no '=' maps to "". A value is split at its first '=' only, so "a=b=c"
            // gives "b=c".
            Assert.Equal(new[] { "", "b=c" }, new[] { "flag", "a" }.Select(new Uri("http://h/p?flag&a=b=c").ParseQueryString().Get));
            Assert.Equal("abc", "abc".StringAsGuid().GuidAsString());
            // U+0101 does not fit, so StringAsGuid throws rather than truncating.
            Assert.Throws<ArgumentOutOfRangeException>(() => "\u0101".StringAsGuid());
            // The format is day, month, year, then hour, minute, second: 2 Jan 2026 15:04:05 gives
            // "02012026-150405".
            Assert.Equal("02012026-150405", new DateTime(2026, 1, 2, 15, 4, 5).Ticks.ToDbgDateTime());
            Assert.True(3.5m.IsNumber());
            // IsNumber tests the value's type, not its text, so the string "3" is false.
            Assert.False("3".IsNumber());
            Assert.Equal("ab", "abc".TrimToLength(2));
            Assert.Equal("Abc", "abc".ToUpperCaseFirstLetter());
            Assert.Equal("cba", "abc".ReverseString());
            Assert.Equal("http://h/a/b", "http://h/".CombineAsUrl("/a/", "b"));
            Assert.Equal("café!", @"caf\u00e9!".DecodeFromUtf8AsUnicode());
            Assert.Equal(@"useré C:\temp\u12", @"user\u00e9 C:\temp\u12".DecodeFromUtf8AsUnicode());
            Environment.SetEnvironmentVariable("ALVORIA_TEST_DIR", "/data");
            Assert.Equal("/data/x", "%ALVORIA_TEST_DIR%/x".ExpandEnvironmentVariables());
            Assert.Equal(new byte[] { 1, 2 }, System.Extensions.ConvertBase64StringToByteArray("AQI="));
            // Each column shows the value's display form: a reference as its Name, an option set
            // as its number text, an aliased value unwrapped. A null becomes DBNull.
            var table = new EntityCollection(new List<Entity> { new Entity("account") { ["owner"] = new EntityReference("user", Guid.NewGuid()) { Name = "Ann" }, ["state"] = new OptionSetValue(1),
                ["c.owner"] = new AliasedValue("contact", "owner", new EntityReference("user", Guid.NewGuid()) { Name = "Bo" }), ["c.state"] = new AliasedValue("contact", "state", null), ["note"] = null } }).ToDataTable();
            Assert.Equal("Ann", table.Rows[0]["owner"]);
            Assert.Equal("1", table.Rows[0]["state"]);
            Assert.Equal("Bo", table.Rows[0]["c.owner"]);
            Assert.Equal(DBNull.Value, table.Rows[0]["c.state"]);
            Assert.Equal(DBNull.Value, table.Rows[0]["note"]);
        }

        [Fact]
        public void Like_matches_sql_patterns_without_regular_expressions()
        {
            // Matching ignores case; '%' stands for any run of characters.
            Assert.True("ABC".Like("a%"));
            Assert.True("abc".Like("a_c"));
            // '.' is literal, unlike in a regular expression.
            Assert.True("a.c".Like("a.c"));
            Assert.False("abc".Like("a.c"));
            Assert.False("abc".Like("b%"));
            // A null pattern matches only a null string.
            Assert.True(((string)null).Like(null));
            Assert.False(((string)null).Like("a"));
        }

        [Fact]
        public void IndexOf_finds_the_nth_occurrence()
        {
            // Occurrences count from 1; 0 or a count past the last occurrence gives -1.
            Assert.Equal(0, "-a-b".IndexOf("-", 1, true));
            Assert.Equal(2, "-a-b".IndexOf("-", 2, true));
            // With false, case is ignored and "c" finds "C". With true, case must match.
            Assert.Equal(4, "A-b-C".IndexOf("c", 1, false));
            Assert.Equal(-1, "A-b-C".IndexOf("c", 1, true));
            Assert.Equal(-1, "-a-b".IndexOf("-", 3, true));
            Assert.Equal(-1, "-a-b".IndexOf("-", 0, true));
        }

        [Fact]
        public void Base64_plus_form_keeps_characters_the_ascii_form_loses()
        {
            // The '+' prefix marks the form that keeps non-ASCII characters.
            Assert.StartsWith("+", "Grüße".ToBase64(null, true));
            Assert.Equal("Grüße", "Grüße".ToBase64(null, true).FromBase64());
            // The default form is ASCII, so 'ü' and 'ß' come back as '?'.
            Assert.Equal("Gr??e", "Grüße".ToBase64().FromBase64());
            Assert.Equal("Grüße", "Grüße".ToBase64(Encoding.UTF8).FromBase64(Encoding.UTF8));
            Assert.Throws<ArgumentNullException>(() => ((string)null).ToBase64());
        }

        [Fact]
        public void ToCSV_uses_the_rest_expression_of_IRESTable_items()
        {
            // IRESTable items contribute their RestExpression; other items their text.
            Assert.Equal("name eq 'a';2;x", new object[] { new Rest(), 2, "x" }.ToCSV(";"));
            Assert.Equal(string.Empty, new object[0].ToCSV());
            // A single empty string gives an empty result, as an empty sequence does.
            Assert.Equal(string.Empty, new[] { "" }.ToCSV());
            Assert.Equal("1|4", new[] { 1, 2 }.ToCSV<int>(i => (i * i).ToString(), "|"));
            Assert.True("Abc".Eq("aBC"));
            Assert.False("Abc".Eq(null));
        }

        [Fact]
        public void Serialization_helpers_copy_what_can_be_serialized_and_throw_otherwise()
        {
            var list = new List<int> { 1, 2 };
            Assert.Equal(list, (List<int>)list.Clone());
            Assert.NotSame(list, list.Clone());
            // Clone copies by serialization, so a type that is not serializable throws.
            Assert.Throws<SerializationException>(() => new Rest().Clone());
            Assert.Equal(list, list.Serialize().Deserialize<List<int>>());
            Assert.Equal(list, list.ToBinaryBase64().FromBinaryBase64<List<int>>());
            Assert.Throws<FormatException>(() => "not base64".FromBinaryBase64<List<int>>());
        }

        [Fact]
        public void Attribute_and_reflection_helpers_read_types_and_properties()
        {
            Assert.NotNull(typeof(ContextResponse).GetAttribute<DataContractAttribute>());
            // An absent attribute yields null rather than throwing.
            Assert.Null(typeof(ContextResponse).GetAttributeValue<ObsoleteAttribute, string>(a => a.Message));
            Assert.Equal("x", new Deferred { uri = "x" }.GetProperty<string>("uri"));
            Assert.Null(new Deferred().GetProperty<string>("missing"));
        }

        [Fact]
        public void Json_answers_and_queries_read_and_print()
        {
            // The JSON converts straight into the typed answer; the outer "d" object becomes
            // Details.
            var context = (ContextResponse)"{\"d\":{\"GetContextWebInformation\":{\"SiteFullUrl\":\"http://s\",\"SupportedSchemaVersions\":{\"results\":[\"15.0.0.0\"]}}}}";
            Assert.Equal("http://s", context.Details.ContextWebInformation.SiteFullUrl);
            Assert.Equal("15.0.0.0", context.Details.ContextWebInformation.SupportedSchemaVersions.results.Single());
            // The "__deferred" object is read as Action.
            Assert.Equal("http://f", ((FolderItem)"{\"d\":{\"Files\":{\"__deferred\":{\"uri\":\"http://f\"}}}}").Details.Files.Action.uri);
            Assert.Contains("<EntityName>annotation</EntityName>", new QueryExpression("annotation").ToDebugString());
        }

        [Fact]
        public void AddWithValue_calls_the_collection_own_Add()
        {
            // Called as a static method because SqlParameterCollection's own AddWithValue instance
            // method would otherwise be picked over the extension.
            var parameter = System.Data.Common.Extensions.AddWithValue(new SqlCommand().Parameters, "@id", 5);
            Assert.Equal("@id", parameter.ParameterName);
            Assert.Equal(5, parameter.Value);
        }

        [Fact]
        public void Windows_forms_and_drawing_helpers_work_on_controls_and_images()
        {
            Assert.Equal("a", new TextBox { Text = "  a " }.TextTrimmed());
            Assert.Null(((TextBox)null).TextTrimmed());
            Assert.True(new System.Windows.Forms.Label { AutoEllipsis = true, Width = 10, Text = "a rather long label" }.IsShowingEllipsis());
            Assert.False(new System.Windows.Forms.Label { AutoEllipsis = true, Width = 500, Text = "short" }.IsShowingEllipsis());
            var root = new TreeNode("root", new[] { new TreeNode("a", new[] { new TreeNode("b") }) });
            Assert.Equal(new[] { "root", "a", "b" }, root.Descendants().Select(n => n.Text));
            var ran = false;
            // A control without a handle needs no Invoke, so the action runs at once on this
            // thread.
            new TextBox().InvokeIfRequired(t => ran = true);
            Assert.True(ran);

            var background = new Bitmap(4, 4);
            var overlay = new Bitmap(1, 1);
            overlay.SetPixel(0, 0, Color.Red);
            // The overlay's top-left corner lands at (2, 2). Pixels outside it keep the
            // background.
            var combined = (Bitmap)background.OverlayWith(overlay, new Point(2, 2));
            Assert.Equal(Color.Red.ToArgb(), combined.GetPixel(2, 2).ToArgb());
            Assert.NotEqual(Color.Red.ToArgb(), combined.GetPixel(0, 0).ToArgb());
        }

        [Fact]
        public void Registry_helpers_copy_and_rename_keys_with_their_values()
        {
            // A unique key per run under a shared parent. The last line removes the whole parent.
            var root = Registry.CurrentUser.CreateSubKey(@"Software\AlvoriaTests\" + Guid.NewGuid().ToString("N"));
            var source = root.CreateSubKey("source");
            source.SetValue("name", "value");
            source.SetValue("path", "%ALVORIA_TEST_DIR%/x", RegistryValueKind.ExpandString);
            source.CreateSubKey("child").SetValue("count", 5, RegistryValueKind.DWord);

            Assert.True(root.Copy("source", "copy"));
            Assert.Equal(5, root.OpenSubKey(@"copy\child").GetValue("count"));
            // Read without expansion to show the copy kept the ExpandString kind and its raw text.
            Assert.Equal("%ALVORIA_TEST_DIR%/x", root.OpenSubKey("copy").GetValue("path", null, RegistryValueOptions.DoNotExpandEnvironmentNames));
            // Copying a missing key returns false and creates no target.
            Assert.False(root.Copy("missing", "empty"));
            Assert.Null(root.OpenSubKey("empty"));
            Assert.True(root.Rename("copy", "renamed"));
            Assert.Null(root.OpenSubKey("copy"));
            Assert.Equal("value", root.OpenSubKey("renamed").GetValue("name"));
            Registry.CurrentUser.DeleteSubKeyTree(@"Software\AlvoriaTests");
        }
    }
}

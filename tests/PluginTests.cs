/*
 * Exercises the note and attachment plugins end to end through the Crm host. Setup data is written
 * through crm.Store. The plugin behaviour is driven through crm.Service with Retrieve,
 * RetrieveMultiple, Update, Delete or Revert, and each test then checks record fields, trace text
 * or whether the blob still exists. Each test builds its own Crm in a using block, so settings
 * passed to its constructor, such as EnableCascadeDelete, apply to that test alone.
 */
using ALVORIA.AE.Storage.Annotations;
using CrmHost;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using System;
using System.Linq;
using System.Text;
using Xunit;

namespace ALVORIA.Tests
{
    public class AnnotationPluginTests
    {
        /// <summary>
        /// Fixed ASCII content shared by every note test; Base64 is the form the assertions expect
        /// back in documentbody.
        /// </summary>
        private static readonly byte[] File = Encoding.ASCII.GetBytes("quarterly figures");
        private static readonly string Base64 = Convert.ToBase64String(File);

        [Fact]
        public void Retrieve_puts_the_stored_file_back_into_an_extracted_note_only()
        {
            using (var crm = new Crm())
            {
                var note = crm.ExtractedNote(File);
                // A note created straight in the store with a plain file name, used to show that
                // Retrieve leaves a never-extracted note as it is.
                var plain = crm.Store.Create(new Entity("annotation") { ["filename"] = "plain.txt", ["documentbody"] = "cGxhaW4=" });

                // ColumnSet(true) asks for every column, documentbody included, so the file must
                // come back and filesize must equal the byte count, 17 for this content.
                var result = crm.Service.Retrieve("annotation", note, new ColumnSet(true));
                Assert.Equal(Base64, result["documentbody"]);
                Assert.Equal(File.Length, result["filesize"]);
                Assert.Equal(true, result["isdocument"]);

                var untouched = crm.Service.Retrieve("annotation", plain, new ColumnSet(true));
                Assert.Equal("cGxhaW4=", untouched["documentbody"]);
                // isdocument staying absent is how the test tells the plugin did not touch this
                // record.
                Assert.False(untouched.Contains("isdocument"));

                // The trace is cleared so the next check sees only what the narrow retrieve
                // writes.
                crm.Trace.GetStringBuilder().Clear();
                // Without documentbody in the column set no download is expected, and the trace
                // must not name GetBlob.
                Assert.False(crm.Service.Retrieve("annotation", note, new ColumnSet("subject", "filename")).Contains("documentbody"));
                Assert.DoesNotContain("GetBlob", crm.Trace.ToString());
            }
        }

        [Fact]
        public void RetrieveMultiple_puts_the_files_back_for_a_column_list_and_for_fetchxml()
        {
            using (var crm = new Crm())
            {
                // Two extracted notes: the column-list query must restore both, and the fetch
                // query, filtered on the second id, must restore exactly one.
                var notes = new[] { crm.ExtractedNote(File), crm.ExtractedNote(File) };
                var byColumns = crm.Service.RetrieveMultiple(new QueryExpression("annotation") { ColumnSet = new ColumnSet("filename", "documentbody") });
                // FetchXML is a second query form beside QueryExpression; the condition puts the
                // second note's id in as its value.
                var byFetch = crm.Service.RetrieveMultiple(new FetchExpression("<fetch><entity name='annotation'><attribute name='documentbody'/><attribute name='filename'/>"
                    + $"<filter><condition attribute='annotationid' operator='eq' value='{notes[1]}'/></filter></entity></fetch>"));

                Assert.All(byColumns.Entities, e => Assert.Equal(Base64, e["documentbody"]));
                Assert.Equal(2, byColumns.Entities.Count);
                Assert.Equal(notes[1], byFetch.Entities.Single().Id);
                Assert.Equal(Base64, byFetch.Entities.Single()["documentbody"]);
            }
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void Delete_removes_the_blob_only_when_cascade_delete_is_on(bool cascadeDelete)
        {
            // The setting is passed as name=value, so bool.ToString puts True or False into
            // EnableCascadeDelete.
            using (var crm = new Crm("EnableCascadeDelete=" + cascadeDelete))
            {
                var note = crm.ExtractedNote(File);
                crm.Service.Delete("annotation", note);
                // The blob is named by the note id, a dash and the stored file name; it must
                // survive exactly when cascade delete is off.
                Assert.Equal(!cascadeDelete, Crm.BlobExists("notes", note + "-report.txt.identifier"));
            }
        }

        [Fact]
        public void A_plugin_without_its_execution_context_fails_with_the_cause()
        {
            using (var crm = new Crm())
            {
                // A provider built from null gives the plugin no execution context; ToString
                // includes inner exceptions, so the message may sit at any level.
                var error = Assert.ThrowsAny<Exception>(() => new PostRetrieveAnnotation().Execute(crm.Provider(null)));
                Assert.Contains("Unable to initialize Plugin Context", error.ToString());
            }
        }

        [Fact]
        public void Update_that_drops_the_file_name_keeps_the_blob()
        {
            using (var crm = new Crm())
            {
                var note = crm.ExtractedNote(File);
                // The update carries only subject, so filename and filesize are absent from the
                // target; the trace shows this is read as a change and the blob is kept.
                crm.Service.Update(new Entity("annotation", note) { ["subject"] = "renamed" });
                Assert.Contains("File name or size is changing, will not delete blob", crm.Trace.ToString());
                Assert.True(Crm.BlobExists("notes", note + "-report.txt.identifier"));
            }
        }

        /// <summary>
        /// Each row pairs a setting and an updated column with the trace line that explains why the
        /// blob stays. With cascade delete off, an update of subject keeps it. With cascade delete
        /// on, an update of layout still keeps it.
        /// </summary>
        [Theory]
        [InlineData(false, "subject", "Cascade delete is disabled")]
        [InlineData(true, "layout", "Updating Layout field; will not delete blob")]
        public void Update_rules_keep_the_blob(bool cascadeDelete, string attribute, string trace)
        {
            using (var crm = new Crm("EnableCascadeDelete=" + cascadeDelete))
            {
                var note = crm.ExtractedNote(File);
                crm.Service.Update(new Entity("annotation", note) { [attribute] = "x" });
                Assert.Contains(trace, crm.Trace.ToString());
                Assert.True(Crm.BlobExists("notes", note + "-report.txt.identifier"));
            }
        }
    }

    public class AttachmentPluginTests
    {
        private static readonly byte[] File = Encoding.ASCII.GetBytes("%PDF offer");

        [Fact]
        public void Retrieve_puts_the_file_back_at_the_top_level_and_leaves_a_nested_call_alone()
        {
            using (var crm = new Crm())
            {
                var attachment = crm.ExtractedAttachment(File, out _);
                Assert.Equal(Convert.ToBase64String(File), crm.Service.Retrieve("activitymimeattachment", attachment, new ColumnSet(true))["body"]);
                // Built on the same store with a last argument of 2, this service stands for a
                // nested call, and the plugin must then leave body unfilled.
                var nested = new PipelineService(crm.Store, new TextTracingService(crm.Trace), 2);
                Assert.False(nested.Retrieve("activitymimeattachment", attachment, new ColumnSet(true)).Contains("body"));
            }
        }

        [Fact]
        public void RetrieveMultiple_puts_the_files_back()
        {
            using (var crm = new Crm())
            {
                crm.ExtractedAttachment(File, out _);
                var result = crm.Service.RetrieveMultiple(new QueryExpression("activitymimeattachment") { ColumnSet = new ColumnSet(true) });
                Assert.Equal(Convert.ToBase64String(File), result.Entities.Single()["body"]);
            }
        }

        [Fact]
        public void Delete_removes_the_blob()
        {
            using (var crm = new Crm())
            {
                var attachment = crm.ExtractedAttachment(File, out _);
                crm.Service.Delete("activitymimeattachment", attachment);
                // With default settings an attachment's blob is removed on delete; it lives in the
                // attachments container under id, dash and file name.
                Assert.False(Crm.BlobExists("attachments", attachment + "-offer.pdf.identifier"));
            }
        }
    }

    public class RevertExtractionWorkflowTests
    {
        [Fact]
        public void Revert_writes_the_stored_files_into_the_records()
        {
            using (var crm = new Crm())
            {
                var note = crm.ExtractedNote(Encoding.ASCII.GetBytes("note file"));
                // The out parameter gives the email that owns the attachment, so the email can be
                // reverted as a whole.
                var attachment = crm.ExtractedAttachment(Encoding.ASCII.GetBytes("mail file"), out var email);
                // An attachment without a file on the same email checks that reverting the email
                // gets past it.
                crm.Store.Create(new Entity("activitymimeattachment") { ["subject"] = "no file", ["objectid"] = new EntityReference("email", email) });
                // After reverting the note and the email, the store is read directly so the
                // assertions see the decoded files written back into the records themselves.
                crm.Service.Revert("annotation", note);
                crm.Service.Revert("email", email);
                Assert.Equal("note file", Encoding.ASCII.GetString(Convert.FromBase64String((string)crm.Store.Retrieve("annotation", note, new ColumnSet(true))["documentbody"])));
                Assert.Equal("mail file", Encoding.ASCII.GetString(Convert.FromBase64String((string)crm.Store.Retrieve("activitymimeattachment", attachment, new ColumnSet(true))["body"])));
            }
        }
    }
}

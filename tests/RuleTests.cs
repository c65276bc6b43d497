/*
 * Checks the rules that decide where and whether a file is handled, and how settings are read for
 * a product. AnnotationProxy is built on a settings manager from the Crm host. BlobContainer maps
 * the regarding entity type to a container, and ValidForRetrieve checks the file name suffix.
 * ExtractionPluginManagement filters settings by product state and by include and exclude name
 * patterns.
 */
using ALVORIA.Configuration;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using System;
using System.Collections.Generic;
using Xunit;

namespace ALVORIA.Tests
{
    public class RuleTests
    {
        /// <summary>
        /// Builds an unsaved note with a random id and regarding reference; a null regardingType
        /// gives a reference with no logical name.
        /// </summary>
        private static AnnotationProxy Note(Crm crm, string regardingType, string filename = "a.txt.identifier")
        {
            return new AnnotationProxy(crm.Manager(), new Entity("annotation", Guid.NewGuid()) { ["filename"] = filename, ["objectid"] = new EntityReference(regardingType, Guid.NewGuid()) });
        }

        [Fact]
        public void Blob_container_follows_the_regarding_type_and_refuses_excluded_entities()
        {
            // BlobContainerNotes is a semicolon list of type=container pairs, where the key null
            // names the container for notes with no regarding type; unlisted types fall back to
            // DefaultBlobContainer, and excluded types throw.
            using (var crm = new Crm("BlobContainerNotes=account=accountnotes;contact=contactnotes;null=orphannotes", "DefaultBlobContainer=othernotes", "ExcludedEntities=lead;competitor"))
            {
                Assert.Equal("accountnotes", Note(crm, "account").BlobContainer);
                Assert.Equal("orphannotes", Note(crm, null).BlobContainer);
                Assert.Equal("contactnotes", Note(crm, "contact").BlobContainer);
                Assert.Equal("othernotes", Note(crm, "opportunity").BlobContainer);
                Assert.Throws<InvalidPluginExecutionException>(() => Note(crm, "competitor").BlobContainer);
            }
            // With an empty default container, a type missing from the map has nowhere to go and
            // must throw.
            using (var crm = new Crm("DefaultBlobContainer="))
            {
                Assert.Throws<InvalidPluginExecutionException>(() => Note(crm, "opportunity").BlobContainer);
            }
        }

        /// <summary>
        /// Either suffix marks an extracted file and the .identifier match ignores case; a bare
        /// file name or whitespace does not qualify.
        /// </summary>
        [Theory]
        [InlineData("report.pdf.identifier", true)]
        [InlineData("REPORT.PDF.IDENTIFIER", true)]
        [InlineData("report.pdf.spid", true)]
        [InlineData("report.pdf", false)]
        [InlineData(" ", false)]
        public void ValidForRetrieve_needs_an_extracted_file_name(string filename, bool valid)
        {
            using (var crm = new Crm())
            {
                Assert.Equal(valid, Note(crm, "account", filename).ValidForRetrieve);
            }
        }

        [Fact]
        public void Settings_are_read_for_the_active_product_and_the_name_filters()
        {
            using (var crm = new Crm())
            {
                // statecode 1 makes this product inactive, so its manager must report no settings
                // even though one exists.
                var inactive = crm.Store.Create(new Entity("alvoria_product") { ["alvoria_name"] = "Inactive", ["statecode"] = new OptionSetValue(1) });
                crm.Setting(inactive, "DefaultBlobContainer", "inactive");
                Assert.False(crm.Manager("Inactive").HasSettings);
                Assert.Equal("notes", crm.Manager("AEP")["DefaultBlobContainer"]);

                var excluding = crm.Manager();
                // A pattern ending in % matches by prefix, so ABS% hides ABSSasKey, while a plain
                // name hides only that one setting.
                excluding.ExcludedSettingNames = new List<string> { "ABS%", "EnableCascadeDelete" };
                Assert.Null(excluding["ABSSasKey"]);
                Assert.Null(excluding["EnableCascadeDelete"]);
                Assert.Equal("notes", excluding["DefaultBlobContainer"]);

                var including = crm.Manager();
                // An include list hides every setting it does not match, so DefaultBlobContainer
                // reads as null.
                including.IncludedSettingNames = new List<string> { "Blob%" };
                Assert.Equal("account=notes", including["BlobContainerNotes"]);
                Assert.Null(including["DefaultBlobContainer"]);
                // GetValue falls back to the given default, 7 here, when the setting is filtered
                // out.
                Assert.Equal(7, including.GetValue("RetrieveMultipleThreshold", 7));

                // When building the settings filter throws, HasSettings must come back false
                // instead of the exception surfacing.
                Assert.False(new FailingFilterManagement(crm.Provider(new RemoteExecutionContext())) { ProductName = "AEP" }.HasSettings);
            }
        }

        /// <summary>A manager whose settings filter fails, as when the service does.</summary>
        private class FailingFilterManagement : ExtractionManagement.ExtractionPluginManagement
        {
            public FailingFilterManagement(IServiceProvider serviceProvider) : base(serviceProvider) { }

            /// <summary>
            /// Overriding the filter property makes every settings query fail before it reaches the
            /// store.
            /// </summary>
            protected override FilterExpression _queryNonConfigFilter => throw new InvalidOperationException("The service is unavailable");
        }
    }
}

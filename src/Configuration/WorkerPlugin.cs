/*
 * Runs plugin work that puts externally stored file content back onto records: the constructor
 * stores a caller-supplied callback and runs it, and that callback picks one of the public
 * methods. The retrieve methods check whether the query asked for the proxy's body field, and if
 * so UpdateFileStream loads the bytes from an extraction service, SharePoint or blob storage and
 * writes them onto the proxy as base64. ExecuteDelete removes the external blob or SharePoint item
 * of a deleted record, and RestoreEmailModifiedOn rewrites modifiedon and createdon from a tick
 * value found in the body. All work goes through the inherited PluginManager, which supplies
 * parameters, settings, logging and the storage clients.
 */
using Microsoft.Crm.Sdk.Messages;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Query;
using ALVORIA.BlobManagement;
using ALVORIA.ExtractionManagement;
using ALVORIA.PluginBase;
using ALVORIA.PluginSharepoint;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;

namespace ALVORIA.Configuration
{
    public class WorkerPlugin : ExecuteHandler<ExtractionPluginManagement>
    {
        /// <summary>
        /// Callback that ExecutePlugin invokes with this instance; it is assigned once, in the
        /// constructor, through SetExecutePluginHandler, and may be null, in which case nothing
        /// runs.
        /// </summary>
        private Action<WorkerPlugin> _ExecutePluginHandler;

        /// <summary>
        /// Convenience overload that passes false for inTopLevelOnly, so the handler runs at every
        /// depth.
        /// </summary>
        public WorkerPlugin(IServiceProvider context, Action<WorkerPlugin> inExecuteWorkerPlugin) : this(context, inExecuteWorkerPlugin, false) { }

        /// <param name="inTopLevelOnly">the handler runs for top-level calls (depth 1) only</param>
        public WorkerPlugin(IServiceProvider context, Action<WorkerPlugin> inExecuteWorkerPlugin, bool inTopLevelOnly) : base(context)
        {
            this.PluginManager.Information("RTB Entrance -> " + this.ExecutePluginHandler);
            // The handler must be stored before ExecutePlugin is called below, because
            // ExecutePlugin reads it from the field.
            this.SetExecutePluginHandler(inExecuteWorkerPlugin);
            // With inTopLevelOnly false the handler always runs; with it true it runs only when
            // Context.Depth is 1 or less, so nested calls raised by the plugin's own work are
            // skipped.
            if (!inTopLevelOnly || this.PluginManager.Context.Depth <= 1)
                this.ExecutePlugin();
            this.PluginManager.Information("RTB Exit");
        }

        public override string ProductName { get { return "RTB.Configuration"; } }

        public override bool IsConfiguration { get { return false; } }

        public Action<WorkerPlugin> ExecutePluginHandler
        {
            get
            {
                return _ExecutePluginHandler;
            }
        }

        private void SetExecutePluginHandler(Action<WorkerPlugin> s)
        {
            this._ExecutePluginHandler = s;
        }

        /// <summary>
        /// Invokes the stored callback with this instance, so the callback can reach PluginManager
        /// and the Execute methods below; a null callback makes the call do nothing.
        /// </summary>
        public override void ExecutePlugin()
        {
            this.PluginManager.Information("ExecutePluginHandler -> " + this.ExecutePluginHandler);
            if (this.ExecutePluginHandler != null)
            {
                this.ExecutePluginHandler(this);
            }
        }


        /// <summary>
        /// Handles a single-record retrieve: loads the proxy of type T from the named output
        /// parameter and fills its body from external storage only if the query asked for the body
        /// field.
        /// </summary>
        public void ExecuteRetrieve<T>(string inPluginName, string inParameterName) where T : CrmProxy
        {
            try
            {
                string tName = "typeof(T)" + typeof(T).Name + "\"";

                this.PluginManager.Information(inPluginName, "RTB Retrieve " + tName + " -> GetOutputParameter<CrmProxy>:" + inParameterName);

                T proxyObject = this.PluginManager.GetProxyFromOutputParameters<T>(inParameterName);

                this.PluginManager.Information(inPluginName, "Resolved proxy object");

                // The column set comes from the "ColumnSet" input parameter, or else from the
                // ColumnSet of a QueryExpression in "Query"; if neither is present the body counts
                // as not requested.
                ColumnSet cs = this.PluginManager.InputParameter<ColumnSet>("ColumnSet");
                if (cs == null)
                {
                    cs = this.PluginManager.InputParameter<QueryExpression>(@"Query")?.ColumnSet;
                }

                bool queryIncludesBodyField = cs != null;
                bool sourceQueryContainsBodyAttribute = false;
                if (queryIncludesBodyField)
                {
                    this.PluginManager.Information(inPluginName, "proxyObject.BodyField" + proxyObject.BodyField + " cs.AllColumns:" + cs.AllColumns.ToString());
                    // AllColumns alone is enough to count as a body request; otherwise the
                    // explicit column list must contain the proxy's BodyField.
                    sourceQueryContainsBodyAttribute = cs.AllColumns;
                    if (!sourceQueryContainsBodyAttribute)
                    {
                        if (cs.Columns.Where(s => s.Eq(proxyObject.BodyField)).FirstOrDefault() != null)
                        {
                            sourceQueryContainsBodyAttribute = true;
                        }
                    }
                }

                this.PluginManager.Information(inPluginName, "sourceQueryContainsBodyAttribute:" + sourceQueryContainsBodyAttribute.ToString());

                // A null proxy or one whose ValidForRetrieve is false is only logged and left
                // unchanged.
                if (proxyObject?.ValidForRetrieve ?? false)
                {
                    this.UpdateFileStream(inPluginName, proxyObject, sourceQueryContainsBodyAttribute);
                }
                else
                {
                    this.PluginManager.Information(inPluginName, "RTB Exit Excluded:" + proxyObject?.CrmObject?.Id + " " + proxyObject?.CrmObject?.LogicalName);
                }
            }
            catch (Exception e)
            {
                this.PluginManager.Error(inPluginName, e);
            }
        }


        /// <summary>
        /// Fills a proxy's body from one external source and updates its file name and size; it is
        /// called directly for single retrieves and from background tasks for RetrieveMultiple.
        /// </summary>
        public void UpdateFileStream(string inPluginName, CrmProxy crmProxyObject, bool inSourceQueryContainsBodyAttribute)
        {
            byte[] data = null;
            // Item1 is used as the file name and Item2 as the file size; the size is copied only
            // when it is positive, so a zero or negative decoded size keeps the proxy's existing
            // FileSize.
            var tup = crmProxyObject.FileNameSizeDecoded;
            this.PluginManager.Information(inPluginName, "FileName:" + tup.Item1 + " FileSize:" + tup.Item2);

            // When the body was not requested, only the name and size are set and no external
            // storage is read.
            if (!inSourceQueryContainsBodyAttribute)
            {
                crmProxyObject.FileName = tup.Item1;
                if (tup.Item2 > 0)
                {
                    crmProxyObject.FileSize = tup.Item2;
                }
                this.PluginManager.Information(inPluginName, "RTB Exit Body not retrieved");
                return;
            }

            // The sources are tried in a fixed order: a non-empty "RevertableExtractionType"
            // setting takes priority over a SharePoint file, which takes priority over a blob;
            // only one source is read per call.
            if (!string.IsNullOrEmpty(this.PluginManager["RevertableExtractionType"]))
            {
                this.PluginManager.Information(inPluginName, "RTB Called GetFileExtraction");
                string str64 = crmProxyObject.Body;
                byte[] base64 = System.Convert.FromBase64String(str64);
                // The body is base64 that, once decoded, is read as UTF-16 text, since
                // UnicodeEncoding is the UTF-16 encoder.
                str64 = new UnicodeEncoding().GetString(base64);

                // Keeps the text between the first note_document_body":" marker and the next "}
                // marker; if the marker is missing, index [1] throws, and in the retrieve path
                // that is caught and logged by the caller.
                str64 = str64.Split(new string[] { "note_document_body\":\"" }, StringSplitOptions.RemoveEmptyEntries)[1].Split(new string[] { "\"}" }, StringSplitOptions.RemoveEmptyEntries)[0];
                this.PluginManager.Information("SubstringExtraction:", "str64: " + str64);
                data = this.PluginManager.GetFileExtraction(str64, this.PluginManager["RevertableExtractionType"]).ToArray();

            }
            else if (crmProxyObject.IsRevertableSPFile)
            {
                // For SharePoint files the Body holds the file path; an empty path leaves data
                // null, so the body is not replaced.
                string spFilePath = crmProxyObject.Body;
                if (!string.IsNullOrEmpty(spFilePath))
                {
                    data = this.PluginManager.SharepointManager.RetrieveFileFromSharepoint(spFilePath, this.PluginManager);
                }
            }
            else if (crmProxyObject.IsRevertableBlob)
            {
                this.PluginManager.Information(inPluginName, @"RTB ABSRestManager.GetBlob called");
                // A failed blob read is logged here and not rethrown, so data stays null and the
                // skip branch below runs.
                try
                {
                    data = this.PluginManager.ABSRestManager.GetBlob(crmProxyObject.BlobContainer, crmProxyObject.BlobName);
                }
                catch (Exception e)
                {
                    this.PluginManager.Error(inPluginName, @"RTB Exception ABSRestManager.GetBlob called", e);
                }

            }
            // Null or zero-length data leaves Body, FileName and FileSize as they were.
            if ((data?.Length ?? 0) > 0)
            {
                // Payloads under 4096 bytes whose ASCII text contains "xmlbrowser", ignoring case,
                // end the method with the proxy unchanged; decoding errors in this check are
                // ignored.
                if (data.Length < 4096)
                {
                    try
                    {
                        if (Encoding.ASCII.GetString(data).ToLower().Contains("xmlbrowser"))
                        {
                            this.PluginManager.Information(inPluginName, "RTB Exit XmlBrowser match during GetAsString");
                            return;
                        }
                    }
                    catch
                    { }
                }
                crmProxyObject.FileName = tup.Item1;
                if (tup.Item2 > 0)
                {
                    crmProxyObject.FileSize = tup.Item2;
                }
                this.PluginManager.Information(inPluginName, @"RTB Body Appended, FileResponse Stream Length:" + (data?.Length ?? 0));

                // Body becomes base64 text; 3 bytes of data, for example, become 4 base64
                // characters.
                crmProxyObject.Body = System.Convert.ToBase64String(data);
                // The real data length overrides any FileSize taken from the decoded name and size
                // above.
                crmProxyObject.FileSize = data.Length;
                // Called only after Body and FileSize hold their new values.
                crmProxyObject.OnRetrieveEntity();
                this.PluginManager.Information(inPluginName, @"RTB crmProxyObject.OnRetrieveCalled");
            }
            else
            {
                this.PluginManager.Information(inPluginName, "RTB Skipping, FileResponse Stream Length is uninitialized");
            }
            this.PluginManager.Information(inPluginName, "RTB Exit");
        }

        /// <summary>
        /// Removes the external copy of a deleted record: when cascade delete is enabled and the
        /// target reference is present, the blob or SharePoint item named by the pre-image proxy is
        /// deleted.
        /// </summary>
        public void ExecuteDelete<T>(string inPluginName, string inParameterName, string inImageName) where T : CrmProxy
        {
            try
            {
                this.PluginManager.Information(inPluginName + " RTB Preliminary Step -> Check for GetInputParameter<EntityReference>:" + inParameterName + " GetPreImageEntity:" + inImageName);
                if (!this.PluginManager.EnableCascadeDelete)
                {
                    this.PluginManager.Information(inPluginName, "RTB Exit Cascade Delete Disabled");
                    return;
                }
                // The reference only acts as a presence check; the proxy itself is built from the
                // named pre-entity image.
                EntityReference entityReference = this.PluginManager.InputParameter<EntityReference>(inParameterName);
                if (entityReference != null)
                {
                    T proxyObject = this.PluginManager.GetProxyFromPreEntityImage<T>(inImageName);
                    // A blob takes priority; the SharePoint branch runs only when the proxy is not
                    // a revertable blob, and then its Body is used as the item path.
                    if (proxyObject.IsRevertableBlob)
                    {
                        this.PluginManager.ABSRestManager.DeleteBlob(proxyObject.BlobContainer, proxyObject.BlobName);
                    }
                    else if (proxyObject.IsRevertableSPFile)
                    {
                        this.PluginManager.SharepointManager.DeleteItemOnSharepoint(proxyObject.Body);
                    }
                }
                this.PluginManager.Information(inPluginName, "RTB Success");
            }
            catch (Exception e)
            {
                this.PluginManager.Error(inPluginName, e);
                // Errors are always logged; they are rethrown only when
                // ThrowOnCascadeDeleteFailure is set, which lets the platform fail the delete.
                if (this.PluginManager.ThrowOnCascadeDeleteFailure)
                {
                    throw;
                }
            }
        }

        /// <summary>
        /// Looks in the proxy's body for a marker phrase followed by a "snapshottime" tick value
        /// and, if it finds one, replaces the record's attributes with just modifiedon and
        /// createdon set to that UTC time.
        /// </summary>
        public void RestoreEmailModifiedOn<T>(string inPluginName, string inParameterName) where T : CrmProxy
        {
            try
            {
                string matchOn = "RTB Execute method called for";
                this.PluginManager.Information(inPluginName + " RTB Preliminary Step -> Check for GetInputParameter<EntityReference>:" + inParameterName);

                T proxyObject = this.PluginManager.GetProxyFromInputParameters<T>(inParameterName);
                if (proxyObject != null)
                {
                    this.PluginManager.Information(inPluginName + " RTB InputParameter:" + inParameterName + ", Proxy:" + proxyObject?.ToString());
                    this.PluginManager.Information(inPluginName + " RTB Body Length:" + proxyObject.Body?.Length);

                    // The search is case-insensitive, and a null Body is treated as empty so the
                    // no-match branch runs.
                    int ixOf = (proxyObject.Body ?? String.Empty).ToLower().IndexOf(matchOn.ToLower(), 0, StringComparison.OrdinalIgnoreCase);
                    if (ixOf > -1)
                    {
                        this.PluginManager.Information(inPluginName + " RTB Potential snapshot time match found");
                        // The snippet ends at the first double quote after the marker phrase, and
                        // that quote is included in matchSnipit.
                        int trueIndex = proxyObject.Body.IndexOf("\"", ixOf + matchOn.Length, StringComparison.OrdinalIgnoreCase);
                        if (trueIndex > -1)
                        {
                            string matchSnipit = proxyObject.Body.Substring(ixOf, trueIndex - ixOf + 1);
                            this.PluginManager.Information(inPluginName + " RTB Match Snipit: " + matchSnipit);
                            int posOf = matchSnipit.ToLower().IndexOf("snapshottime");
                            if (posOf > -1)
                            {
                                // Skips the 12 characters of "snapshottime" so posOf points just
                                // after the keyword.
                                posOf += 12;
                                // The closing quote is searched for starting 12 characters beyond
                                // posOf, and the text from posOf up to it, with quotes trimmed, is
                                // the value to parse.
                                int posEnd = matchSnipit.IndexOf("\"", posOf + 12);
                                if (posEnd > -1)
                                {
                                    string net2OffsetStr = matchSnipit.Substring(posOf, posEnd - posOf).Trim('"');
                                    this.PluginManager.Information(inPluginName + " RTB Match Ending Snipit: " + net2OffsetStr);

                                    DateTime asDateTime;
                                    long parsedLong = 0;

                                    // A value that is not a valid Int64 ends the method without
                                    // changes; a valid one is read as DateTime ticks in UTC, so 0
                                    // would give DateTime.MinValue.
                                    if (Int64.TryParse(net2OffsetStr, out parsedLong))
                                    {
                                        asDateTime = new DateTime(parsedLong, DateTimeKind.Utc);
                                        this.PluginManager.Information(inPluginName + " RTB Match Ending Snipit: " + proxyObject.CrmObject[@"modifiedon"] + " -> " + asDateTime);

                                        // Clearing the attributes first means the outgoing entity
                                        // carries only the two timestamp fields written next.
                                        proxyObject.CrmObject.Attributes.Clear();
                                        proxyObject.UpsertAttribute(@"modifiedon", asDateTime);
                                        proxyObject.UpsertAttribute(@"createdon", asDateTime);

                                        this.PluginManager.Information(inPluginName + " RTB Match Ending Snipit: " + proxyObject.CrmObject[@"modifiedon"] + " revert success");
                                    }
                                }
                                else
                                {
                                    this.PluginManager.Information(inPluginName + " RTB Match Ending Snipit not found, exit");
                                }
                            }
                            else
                            {
                                this.PluginManager.Information(inPluginName + " RTB Snapshot Time is not present in the match Snipit, exit");
                            }
                        }
                        else
                        {
                            this.PluginManager.Information(inPluginName + " RTB Trailing delimeter for match Snipit not found, exit");
                        }
                    }
                    else
                    {
                        this.PluginManager.Information(inPluginName + " RTB No potential modifiedOn or createdOn to revert match found");
                    }
                }
                this.PluginManager.Information(inPluginName, "RTB Success");
            }
            catch (Exception e)
            {
                this.PluginManager.Error(inPluginName, e);
                // Uses the same ThrowOnCascadeDeleteFailure flag as ExecuteDelete to decide
                // whether to rethrow.
                if (this.PluginManager.ThrowOnCascadeDeleteFailure)
                {
                    throw;
                }
            }
        }

        /// <summary>
        /// Handles a multi-record retrieve: works out once whether the query requested the body
        /// field, then runs UpdateFileStream for each valid entity's proxy as a parallel task and
        /// waits for all of them.
        /// </summary>
        public void ExecuteRetrieveMultiple<T>(string inPluginName, string inParameterName) where T : CrmProxy
        {
            try
            {
                this.PluginManager.Information(inPluginName, "*****RTB******" + DateTime.Now);
                var entityCollection = this.PluginManager.OutputParameter<EntityCollection>(inParameterName);

                var rmtLimit = this.PluginManager.RetrieveMultipleThreshold;

                this.PluginManager.Information(inPluginName, "RTB CascadeLimit Setting for ERROR handling. Greater than " + rmtLimit + " entries to collection Size:" + entityCollection?.Entities.Count);

                // Query logging is best effort; a missing or non-QueryExpression "Query" makes
                // this throw, and that is ignored.
                try
                {
                    this.PluginManager.Information(this.PluginManager.InputParameter<QueryExpression>(@"Query").ToDebugString());
                }
                catch
                { }

                // A null or empty result collection ends the method before any storage client or
                // task is created.
                if (entityCollection == null || entityCollection.Entities.Count == 0)
                {
                    return;
                }
                if (entityCollection != null)
                {
                    BlobManagement.ABSRestManager absRestClient = null;
                    PluginSharepoint.SharepointManager spClient = null;

                    int retSuccess = 0;
                    int retFail = 0;

                    ColumnSet cs = this.PluginManager.InputParameter<ColumnSet>("ColumnSet");
                    if (cs == null)
                    {
                        cs = this.PluginManager.InputParameter<QueryExpression>(@"Query")?.ColumnSet;
                    }
                    if (cs == null)
                    {
                        // When "Query" is a FetchExpression, the service converts its FetchXml
                        // into a QueryExpression so its ColumnSet can be used like the
                        // QueryExpression case.
                        FetchExpression fetchExpressionTest = this.PluginManager.InputParameter<FetchExpression>(@"Query");

                        if (fetchExpressionTest != null)
                        {
                            try
                            {
                                this.PluginManager.Information("RTB Make call to FetchXmlToQueryRequest");
                                //Invoke solution conversion service to see if inbound FetchQuery resolves ColumnSets for collection integration
                                var res = this.PluginManager.Service.Execute(new FetchXmlToQueryExpressionRequest { FetchXml = fetchExpressionTest.Query }) as FetchXmlToQueryExpressionResponse;
                                if (res != null)
                                {
                                    this.PluginManager.Information("RTB Fetch Query Columns Count:" + res.Query?.ColumnSet?.Columns.Count);
                                    cs = res.Query.ColumnSet;
                                    //proceed as if Microsoft.Xrm.Sdk.Query.QueryExpression
                                }
                                else
                                {
                                    // If the conversion yields no response, parsing the FetchXml
                                    // throws on malformed XML, which the catch below logs; the
                                    // parsed document is not used.
                                    XDocument.Parse(fetchExpressionTest.Query);
                                }
                            }
                            catch (Exception e)
                            {
                                this.PluginManager.Error("RTB Error detail", e);
                            }
                        }
                    }

                    // Here a non-null column set only marks that the column check below should
                    // run; the per-entity flag in ExecutionHistory holds the actual result.
                    bool sourceQueryContainsBodyAttribute = (cs != null);

                    List<Task> backgroundTasks = new List<Task>();
                    foreach (Entity crmObject in entityCollection.Entities)
                    {

                        T crmProxyObject = CrmProxy.CrmProxyFactory<T>(this.PluginManager, crmObject);

                        // The column check runs for the first entity only, because the flag is
                        // cleared at the end of this block; later entities keep whatever their
                        // ExecutionHistory already holds.
                        if (sourceQueryContainsBodyAttribute)
                        {
                            string cas = string.Empty;
                            foreach (string s in cs.Columns)
                            {
                                cas += s + ", ";
                            }
                            this.PluginManager.Information(crmProxyObject.ExecutionHistory.PluginName, "proxyObject.BodyField" + crmProxyObject.BodyField + " cs.AllColumns:" + cs.AllColumns.ToString() + Environment.NewLine + cas);
                            crmProxyObject.ExecutionHistory.SourceQueryContainsBodyAttribute = cs.AllColumns;
                            if (!crmProxyObject.ExecutionHistory.SourceQueryContainsBodyAttribute)
                            {
                                if (cs.Columns.Where(s => s.Eq(crmProxyObject.BodyField)).FirstOrDefault() != null)
                                {
                                    crmProxyObject.ExecutionHistory.SourceQueryContainsBodyAttribute = true;
                                }
                            }
                            sourceQueryContainsBodyAttribute = false; //only need this once
                        }
                        this.PluginManager.Information(crmProxyObject.ExecutionHistory.PluginName, "SourceQueryContainsBodyAttribute:" + crmProxyObject.ExecutionHistory.SourceQueryContainsBodyAttribute);

                        if (crmProxyObject.ValidForRetrieve)
                        {

                            // Storage clients are fetched lazily, at most once each, and only when
                            // the body is wanted; a failure while fetching one is ignored.
                            if (crmProxyObject.ExecutionHistory.SourceQueryContainsBodyAttribute)
                            {
                                try
                                {
                                    if (absRestClient == null && this.PluginManager.IsValidBlobConfiguration)
                                    {
                                        var blobName = crmProxyObject.ObjectId;
                                        absRestClient = this.PluginManager.ABSRestManager;
                                    }
                                }
                                catch
                                { }

                                try
                                {
                                    if (spClient == null && this.PluginManager.IsValidSharePointConfiguration)
                                    {
                                        spClient = this.PluginManager.SharepointManager;
                                    }
                                }
                                catch
                                {
                                }

                                // With neither a blob nor a SharePoint client available, the whole
                                // method returns here, so Task.WaitAll below is not reached.
                                if (absRestClient == null && spClient == null)
                                {
                                    return;
                                }
                            }

                            // crmProxyObject is declared inside the loop, so each task works on
                            // its own proxy.
                            var t = Task.Factory.StartNew(() =>
                            {
                                Guid tGuid = Guid.NewGuid();
                                try
                                {
                                    this.UpdateFileStream(inPluginName + " - Task:" + crmProxyObject.ExecutionHistory.OuterIterationTest + "-" + tGuid + " ", crmProxyObject, crmProxyObject.ExecutionHistory.SourceQueryContainsBodyAttribute);
                                    // The tasks run concurrently, so both counters are changed
                                    // with Interlocked; a failure in one task is logged and
                                    // counted without stopping the others.
                                    Interlocked.Increment(ref retSuccess);
                                }
                                catch (Exception ax)
                                {
                                    crmProxyObject.ExecutionHistory.PluginManager.Error(inPluginName + " - Task:" + crmProxyObject.ExecutionHistory.OuterIterationTest + "-" + tGuid + " " + crmProxyObject.BlobName + "", ax);
                                    Interlocked.Increment(ref retFail);
                                }
                            });
                            backgroundTasks.Add(t);
                        }
                        else
                        {
                            this.PluginManager.Information(inMethod: crmProxyObject.ExecutionHistory.PluginName, inMsg: "RTB Exit Excluded:" + crmProxyObject?.CrmObject?.Id + " " + crmProxyObject?.CrmObject?.LogicalName);
                        }
                    }
                    // Blocks until every started task finishes, so all bodies are filled before
                    // the plugin returns its collection.
                    Task.WaitAll(backgroundTasks.ToArray());
                    this.PluginManager.Information(inPluginName, "RTB Concurrent Tasks Resolved (Sucesss): " + retSuccess + ", (Fail): " + retFail + "- " + DateTime.Now);
                }
            }
            catch (Exception e)
            {
                this.PluginManager.Error(inPluginName, "RTB Error detail", e);
                // Unlike the single-record retrieve, failures here are rethrown after logging, so
                // the RetrieveMultiple call fails.
                throw;
            }
        }
    }
}

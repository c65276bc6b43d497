/*
 * Runs as a workflow step that takes an email reference and loads its related rows. For an email,
 * those are the attachment rows whose objectid equals the email id. For an annotation, it is the
 * note itself. Each row is wrapped in the matching proxy. If the proxy reports ValidForRetrieve,
 * WorkerCodeActivity.UpdateFileStream is applied to it and the proxy's record is written back with
 * Update. Rows that fail the check are only logged. Any exception is logged and rethrown as an
 * InvalidPluginExecutionException wrapping the original, which fails the workflow step.
 */
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using Microsoft.Xrm.Sdk.Workflow;
using ALVORIA.Configuration;
using System;
using System.Activities;
using System.Collections.Generic;

namespace ALVORIA.AE.Storage.Workflows
{
    public class RevertExtractionWorkflow : CodeActivity
    {
        [ReferenceTarget("email")]
        [RequiredArgument]
        [Input("Revert attachment extraction for")]
        public InArgument<EntityReference> RevertSource { get; set; }

        protected override void Execute(CodeActivityContext context)
        {
            // The worker is handed ExecuteWorkflow as a callback and supplies the PluginManager
            // used below.
            new WorkerCodeActivity(context, ExecuteWorkflow);
        }

        public void ExecuteWorkflow(WorkerCodeActivity inWCA)
        {
            var pluginManager = inWCA.PluginManager;

            try
            {
                var me = "AERevertAttachmentExtraction";
                var inSource = RevertSource.Get(pluginManager.CodeActivityContext);

                pluginManager.Information(me, "inSource: " + inSource.LogicalName + "/" + inSource.Id + "/" + inSource.Name);
                pluginManager.Information(me, "MessageName: " + pluginManager.WorkFlowContext.MessageName);

                var crmSchemaName = string.Empty;
                var crmBodyField = string.Empty;
                var crmObjectId = string.Empty;
                ConditionExpression whereCondition = null;

                // The logical name picks the table, id column, content column and filter together;
                // email maps to attachment rows filtered on objectid, annotation maps to the note
                // filtered on its own annotationid.
                if (inSource.LogicalName == "email")
                {
                    crmSchemaName = "activitymimeattachment";
                    crmObjectId = "objectid";
                    crmBodyField = "body";
                    whereCondition = new ConditionExpression("objectid", ConditionOperator.Equal, inSource.Id);
                }
                else if (inSource.LogicalName == "annotation")
                {
                    crmSchemaName = "annotation";
                    crmObjectId = "annotationid";
                    crmBodyField = "documentbody";
                    whereCondition = new ConditionExpression("annotationid", ConditionOperator.Equal, inSource.Id);
                }


                // The content column is requested alongside filename and contenttype so the proxy
                // built from each row has the stored body available.
                var columns = new List<string>
                {
                    "filename",
                    "contenttype",
                    crmBodyField,
                    crmObjectId
                };

                var attachmentQuery = new QueryExpression(crmSchemaName);
                attachmentQuery.ColumnSet = new ColumnSet(columns.ToArray());
                attachmentQuery.Criteria.AddCondition(whereCondition);

                var results = pluginManager.Service.RetrieveMultiple(attachmentQuery);

                pluginManager.Information(me, "Changing locations for # Entities: " + results.Entities.Count);

                foreach (var entityActivityMimeAttachment in results.Entities)
                {
                    pluginManager.Information(me, "About to change location for : " + entityActivityMimeAttachment.GetAttributeValue<string>("filename"));

                    CrmProxy inputProxy = null;

                    if (inSource.LogicalName == "email")
                    {
                        // The proxy type must match the branch chosen above, since each proxy
                        // reads its content from a different field.
                        inputProxy = CrmProxy.CrmProxyFactory<ActivityMimeAttachmentProxy>(pluginManager, entityActivityMimeAttachment);
                    }
                    else if (inSource.LogicalName == "annotation")
                    {
                        inputProxy = CrmProxy.CrmProxyFactory<AnnotationProxy>(pluginManager, entityActivityMimeAttachment);
                    }

                    if (inputProxy != null)
                    {
                        pluginManager.Information(me, "revertable lookup retrieved...");

                        // Only proxies that report ValidForRetrieve are changed and saved; the
                        // rest are logged with their id and table name.
                        if (inputProxy != null && inputProxy.ValidForRetrieve)
                        {
                            inWCA.UpdateFileStream(me, inputProxy);

                            // Saving after UpdateFileStream persists whatever that call changed on
                            // the proxy's record.
                            pluginManager.Service.Update(inputProxy.CrmObject);
                        }
                        else
                        {
                            pluginManager.Information(me, "AttachmentProxy not valid for Retrieve: " + inputProxy?.CrmObject?.Id + "/" + inputProxy?.CrmObject?.LogicalName);
                        }
                    }
                }

                pluginManager.Information(me, "Finished altering OOB-blob location to SHAREPOINT...");
            }
            catch (Exception ex)
            { 
                pluginManager.Error("AERevertAttachmentExtraction : Workers", ex);

                // The inner exception is kept so the logged failure and the platform error both
                // carry the original cause.
                throw new InvalidPluginExecutionException("Error occured making plugin return input data", ex);
            }
        }
    }
}

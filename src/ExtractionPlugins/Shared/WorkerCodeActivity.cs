/*
 * Runs a caller-supplied workflow action with extraction plugin management and can restore a
 * stored file's contents into a CrmProxy record. The constructor stores the action and runs it at
 * once, so the whole workflow executes during construction. UpdateFileStream chooses SharePoint or
 * blob storage from the proxy's flags, writes back the decoded file name and size, and replaces
 * the body with base64 content when something was downloaded.
 */
using ALVORIA.PluginBase;
using ALVORIA.ExtractionManagement;
using System;
using System.Activities;
using Microsoft.Xrm.Sdk.Workflow;

namespace ALVORIA.Configuration
{
    public class WorkerCodeActivity : ExecuteWorkflowHandler<ExtractionPluginManagement>
    {
        Action<WorkerCodeActivity> ExecuteWorkflowAction;
        /// <summary>
        /// base(context) runs first, and the action must be stored before ExecuteWorkflow runs,
        /// otherwise nothing would execute.
        /// </summary>
        public WorkerCodeActivity(CodeActivityContext context, Action<WorkerCodeActivity> inExecuteWorkflow)
            : base(context)
        {
            SetExecuteWorkflowAction(inExecuteWorkflow);
            ExecuteWorkflow();
        }

        #region Overidden Properties
        public override string ProductName => "AEP"; 

        public override bool IsConfiguration => false;

        #endregion Overidden Properties

        #region ExecuteWorkflow
  
        public Action<WorkerCodeActivity> ExecuteWorkflowHandler
        {
            get
            { return ExecuteWorkflowAction; }
        }
        private void SetExecuteWorkflowAction(Action<WorkerCodeActivity> executeWorkflow)
        {
            ExecuteWorkflowAction = executeWorkflow;
        }

        public void UpdateFileStream(string inPluginName, CrmProxy crmProxyObject)
        {

            byte[] document = null;

            // Read before any setter changes the name, since it is derived from the stored name.
            var fileSizeDecoded =  crmProxyObject.FileNameSizeDecoded;
            PluginManager.Information(inPluginName,  $"filename:{fileSizeDecoded.Item1}:size:{fileSizeDecoded.Item2}");

            // SharePoint is checked before blob storage; a proxy with neither flag downloads
            // nothing but still gets its name and size updated.
            if (crmProxyObject.IsRevertableSPFile)
            {
                var file = crmProxyObject.Body;
                PluginManager.Information(inPluginName, $"File BLOB:{file?.Length}");
             
                // An empty reference returns early and leaves name and size unchanged.
                if (string.IsNullOrEmpty(file))
                {
                    PluginManager.Information("No File Blob found");
                    return;
                } 
                
                // get actual file
                document = PluginManager.SharepointManager.RetrieveFileFromSharepoint(file, PluginManager);
            }
            else if (crmProxyObject.IsRevertableBlob)
            {
                document = PluginManager.ABSRestManager.GetBlob(crmProxyObject.BlobContainer, crmProxyObject.BlobName);

           }
            crmProxyObject.FileName = fileSizeDecoded.Item1;
            // A decoded size of 0 or less keeps the existing FileSize.
            if (fileSizeDecoded.Item2 > 0)
            {
                crmProxyObject.FileSize = fileSizeDecoded.Item2;
            }
            PluginManager.Information(inPluginName, $"document.Length:{document?.Length ?? 0}");
            if ((document?.Length ?? 0) > 0)
            {
                // replace in CRM object
                crmProxyObject.Body = Convert.ToBase64String(document);
                // The byte count overrides the decoded size; for example, a 2,048-byte download
                // sets FileSize to 2048.
                crmProxyObject.FileSize = document.Length;
                crmProxyObject.OnRetrieveEntity(); // normal flow

                PluginManager.Information(inPluginName, "CRM object set to file stream");
            }
            else
            {
                PluginManager.Information(inPluginName, "No File Blob downloaded");
            }

            PluginManager.Information(inPluginName, "File Retrievel complete");
        }

        /// <summary>
        /// ExecuteWorkflow
        /// </summary>
        public override void ExecuteWorkflow()
        {
            // A null action makes this a no-op.
            if (ExecuteWorkflowHandler != null)
            { ExecuteWorkflowHandler(this); }
        }
        #endregion ExecuteWorkflow
    }
}

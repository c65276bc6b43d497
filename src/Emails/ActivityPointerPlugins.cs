/*
 * Registers the platform entry points for attachment delete, retrieve and retrieve-multiple. Each
 * one hands an ActivityMimeAttachmentProxy-typed call to a WorkerPlugin helper. Each names the
 * message parameter that holds the data: "Target" for delete, "BusinessEntity" for a single
 * retrieve and "BusinessEntityCollection" for a multiple retrieve.
 */
using System;

namespace ALVORIA.AE.Storage.Emails
{
    using Microsoft.Xrm.Sdk;
    using ALVORIA.Configuration;

    public class PostDeleteActivityMimeAttachment : IPlugin
    {
        public void Execute(IServiceProvider serviceProvider)
        { new WorkerPlugin(serviceProvider, ExecutePlugin); }

        public void ExecutePlugin(WorkerPlugin inWP)
        {
            inWP.ExecuteDelete<ActivityMimeAttachmentProxy>("AEPostActivityMimeAttachmentDelete", "Target", "activitymimeattachment");
        }
    }

    public class PostRetrieveActivityMimeAttachment : IPlugin
    {
        /// <summary>
        /// Both retrieve plugins pass true as the third WorkerPlugin argument, which the delete
        /// plugin omits.
        /// </summary>
        public void Execute(IServiceProvider serviceProvider)
        { new WorkerPlugin(serviceProvider, ExecutePlugin, true); }

        public void ExecutePlugin(WorkerPlugin inWP)
        {
            inWP.ExecuteRetrieve<ActivityMimeAttachmentProxy>("AEPostActivityMimeAttachmentRetrieve", "BusinessEntity");
        }
    }

    public class PostRetrieveMultipleActivityMimeAttachment : IPlugin
    {
        public void Execute(IServiceProvider serviceProvider)
        { new WorkerPlugin(serviceProvider, ExecutePlugin, true); }

        public void ExecutePlugin(WorkerPlugin inWP)
        {
            inWP.ExecuteRetrieveMultiple<ActivityMimeAttachmentProxy>("AEPostActivityMimeAttachmentRetrieveMultiple", "BusinessEntityCollection");
        }
    }
}

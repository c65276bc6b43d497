/*
 * Runs before a note update and may delete the note's stored blob in external storage. It only
 * acts when cascade delete is enabled and the incoming Target yields a blank FileName. Several
 * conditions each end the method without deleting: the pre-image has no file name, the pre-image
 * still holds a document body, the update touches the layout field, or the file name or size
 * changes. Deletion uses the pre-image's container and blob name.
 */
using Microsoft.Xrm.Sdk;
using ALVORIA.Configuration;
using System;

namespace ALVORIA.AE.Storage.Annotations
{
    public class PreUpdateAnnotation : IPlugin
    {
        public PreUpdateAnnotation()
        {
        }

        public void Execute(IServiceProvider serviceProvider)
        { new WorkerPlugin(serviceProvider, ExecutePlugin); }

        public void ExecutePlugin(WorkerPlugin inWP)
        {
            var me = "AEPreUpdateAnnotation";

            // With cascade delete off the plugin returns immediately and never reads the images.
            if (!inWP.PluginManager.EnableCascadeDelete)
            {
                inWP.PluginManager.Information(me, "Cascade delete is disabled; aborting PreUpdateAnnotation plugin...");
                return;
            }

            try
            {
                var crmObjectUpdate = inWP.PluginManager.GetProxyFromInputParameters<AnnotationProxy>("Target");

                // A null Target proxy or a non-blank file name on the update leaves the blob
                // alone.
                if (crmObjectUpdate != null
                    && string.IsNullOrWhiteSpace(crmObjectUpdate.FileName))
                {
                    var crmObjectPrior = inWP.PluginManager.GetProxyFromPreEntityImage<AnnotationProxy>("AEPreUpdateAnnotation");

                    if (!string.IsNullOrEmpty(crmObjectPrior.FileName))
                    {
                        // A non-empty prior body means the document content is still on the record
                        // itself, so no blob deletion is attempted.
                        if (!string.IsNullOrEmpty(crmObjectPrior.Body))
                            return;

                        // Updates that carry a layout attribute are treated as layout-only changes
                        // and keep the blob.
                        if (!crmObjectUpdate.CrmObject.Contains("layout"))
                        {
                            var differentFilename = crmObjectPrior.CrmObject.GetAttributeValue<string>("filename") != crmObjectUpdate.CrmObject.GetAttributeValue<string>("filename");
                            // GetAttributeValue returns null for a missing string and 0 for a
                            // missing int, so a prior size of 500 against an update without
                            // filesize compares 500 to 0 and counts as a change, keeping the blob.
                            var differentFilesize = crmObjectPrior.CrmObject.GetAttributeValue<int>("filesize") != crmObjectUpdate.CrmObject.GetAttributeValue<int>("filesize");

                            if (differentFilename || differentFilesize)
                            {
                                inWP.PluginManager.Information(me, "File name or size is changing, will not delete blob...");
                                if (differentFilename)
                                {
                                    inWP.PluginManager.Information(me, "Prior File Name: " + crmObjectPrior.CrmObject.GetAttributeValue<string>("filename"));
                                    inWP.PluginManager.Information(me, "New File Name: " + crmObjectUpdate.CrmObject.GetAttributeValue<string>("filename"));
                                }
                                if (differentFilesize)
                                {
                                    inWP.PluginManager.Information(me, "Prior File Size: " + crmObjectPrior.CrmObject.GetAttributeValue<int>("filesize"));
                                    inWP.PluginManager.Information(me, "New File Size: " + crmObjectUpdate.CrmObject.GetAttributeValue<int>("filesize"));
                                }

                                return;
                            }
                            else
                            {
                                inWP.PluginManager.Information(me, "Cascade delete on UPDATE: " + crmObjectPrior.FileName);
                                var objectId = crmObjectPrior.ObjectId;
                                // Container and blob name come from the pre-image proxy, because
                                // those describe where the existing file was stored.
                                inWP.PluginManager.ABSRestManager.DeleteBlob(crmObjectPrior.BlobContainer, crmObjectPrior.BlobName);

                                inWP.PluginManager.Information(me, "blob DELETED...");
                            }
                        }
                        else
                        {
                            inWP.PluginManager.Information(me, "Updating Layout field; will not delete blob... ObjectId : " + crmObjectUpdate?.CrmObject?.Id + "/" + crmObjectUpdate?.CrmObject?.LogicalName);
                        }
                    }
                    else
                    {
                        inWP.PluginManager.Information(me, "If already deleted/removed blob -and- object, exit...");
                    }
                }
            }
            catch(Exception ex)
            {
                inWP.PluginManager.Error(me, ex);

                // Failures are always logged; rethrowing, which aborts the update, happens only
                // when ThrowOnCascadeDeleteFailure is set, otherwise the update continues.
                if (inWP.PluginManager.ThrowOnCascadeDeleteFailure)
                    throw;
            }
        }
    }
}

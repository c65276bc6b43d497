/*
 * Defines a Dynamics plugin that, when an annotation is deleted, hands the target to
 * WorkerPlugin's generic delete along with the AE annotation ID field names.
 */
using Microsoft.Xrm.Sdk;
using ALVORIA.Configuration;

namespace ALVORIA.AE.Storage.Annotations
{
    public class PostDeleteAnnotation : IPlugin
    {
        public void Execute(System.IServiceProvider serviceProvider)
        {
            new WorkerPlugin(serviceProvider, ExecutePlugin);
        }
        public void ExecutePlugin(WorkerPlugin inWP)
        {
            inWP.ExecuteDelete<AnnotationProxy>("new_AEAnnotationID", "Target", "new_aeannotationid");
        }
    }
}

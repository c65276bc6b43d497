/*
 * Hands a retrieved annotation's business entity to WorkerPlugin's generic retrieve, but only at
 * execution depth one or below, so retrieves triggered by other plugins are skipped.
 */
using Microsoft.Xrm.Sdk;
using ALVORIA.Configuration;

namespace ALVORIA.AE.Storage.Annotations
{
    public class PostRetrieveAnnotation : IPlugin
    {
        public void Execute(System.IServiceProvider serviceProvider)
        {
            new WorkerPlugin(serviceProvider, ExecutePlugin);
        }
        public void ExecutePlugin(WorkerPlugin inWP)
        {

            if (inWP.PluginManager.Context.Depth <= 1)
            {
                inWP.ExecuteRetrieve<AnnotationProxy>("new_AEAnnotationIDName", "BusinessEntity");
            }
        }
    }
}

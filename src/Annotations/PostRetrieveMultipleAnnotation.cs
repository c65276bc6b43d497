/*
 * Hands the business entity collection from an annotation retrieve-multiple to WorkerPlugin's
 * generic handler, but only at execution depth one or below, so nested plugin calls are skipped.
 */
using Microsoft.Xrm.Sdk;
using ALVORIA.Configuration;

namespace ALVORIA.AE.Storage.Annotations
{
    public class PostRetrieveMultipleAnnotation : IPlugin
    {
        public void Execute(System.IServiceProvider serviceProvider)
        {
            new WorkerPlugin(serviceProvider, ExecutePlugin);
        } 
        public void ExecutePlugin(WorkerPlugin inWP)
        {
            if (inWP.PluginManager.Context.Depth <= 1)
            {
                inWP.ExecuteRetrieveMultiple<AnnotationProxy>("new_AEAnnotationIDName", "BusinessEntityCollection");

            }
        }
    }
}

namespace ALVORIA.PluginBase
{
    using Microsoft.Xrm.Sdk;
    using System;
    using System.Activities;

    /// <summary>
    /// What the workers of plug-ins and workflow activities share: their PluginManagement of type T, for the product they name.
    /// </summary>
    public abstract class HandlerBase<T> where T : PluginManagement
    {
        public T PluginManager { get; private set; }

        /// <summary>
        /// Read by SetPluginManager while the base constructor runs, before the derived constructor
        /// body. An override must not depend on fields that body sets.
        /// </summary>
        public abstract string ProductName { get; }

        public abstract bool IsConfiguration { get; }

        /// <summary>
        /// Takes the manager PluginManagementFactory made and gives it this handler's product, which the factory does not pass on.
        /// </summary>
        protected void SetPluginManager(T inPluginManager)
        {
            PluginManager = inPluginManager ?? throw new InvalidPluginExecutionException("Unable to initialize " + typeof(T).Name);
            PluginManager.ProductName = ProductName;
            PluginManager.IsConfigurationPlugin = IsConfiguration;
        }
    }

    /// <summary>
    /// Base of a plug-in's worker.
    /// </summary>
    public abstract class ExecuteHandler<T> : HandlerBase<T> where T : PluginManagement
    {
        protected ExecuteHandler(IServiceProvider serviceProvider)
        {
            // The factory needs a public constructor on T taking only an IServiceProvider. Without
            // one it returns null, and SetPluginManager throws.
            SetPluginManager(PluginManagement.PluginManagementFactory<T>(serviceProvider, ProductName, IsConfiguration));
        }

        public abstract void ExecutePlugin();
    }

    /// <summary>
    /// Base of a workflow activity's worker.
    /// </summary>
    public abstract class ExecuteWorkflowHandler<T> : HandlerBase<T> where T : PluginManagement
    {
        protected ExecuteWorkflowHandler(CodeActivityContext context)
        {
            // The same rule applies here, with a public constructor taking only a
            // CodeActivityContext.
            SetPluginManager(PluginManagement.PluginManagementFactory<T>(context, ProductName, IsConfiguration));
        }

        public abstract void ExecuteWorkflow();
    }
}

namespace ALVORIA.PluginBase
{
    using Microsoft.Xrm.Sdk;
    using System;
    using System.Activities;

    /// <summary>
    /// Base of a plug-in's worker: creates its PluginManagement of type T for the product it names.
    /// </summary>
    public abstract class ExecuteHandler<T> where T : PluginManagement
    {
        protected ExecuteHandler(IServiceProvider serviceProvider)
        {
            PluginManager = PluginManagement.PluginManagementFactory<T>(serviceProvider, ProductName, IsConfiguration)
                ?? throw new InvalidPluginExecutionException("Unable to initialize " + typeof(T).Name);
            PluginManager.ProductName = ProductName;
            PluginManager.IsConfigurationPlugin = IsConfiguration;
        }

        public T PluginManager { get; }

        public abstract string ProductName { get; }

        public abstract bool IsConfiguration { get; }

        public abstract void ExecutePlugin();
    }

    /// <summary>
    /// Base of a workflow activity's worker: creates its PluginManagement of type T for the product it names.
    /// </summary>
    public abstract class ExecuteWorkflowHandler<T> where T : PluginManagement
    {
        protected ExecuteWorkflowHandler(CodeActivityContext context)
        {
            PluginManager = PluginManagement.PluginManagementFactory<T>(context, ProductName, IsConfiguration)
                ?? throw new InvalidPluginExecutionException("Unable to initialize " + typeof(T).Name);
            PluginManager.ProductName = ProductName;
            PluginManager.IsConfigurationPlugin = IsConfiguration;
        }

        public T PluginManager { get; }

        public abstract string ProductName { get; }

        public abstract bool IsConfiguration { get; }

        public abstract void ExecuteWorkflow();
    }
}

using ALVORIA.ExtractionManagement;
using System;

namespace ALVORIA.Configuration
{
    /// <summary>
    /// What one execution of a plug-in has learned, shared by all its proxies.
    /// </summary>
    public class ExecutionHistory
    {
        public ExecutionHistory(ExtractionPluginManagement inPluginManager)
        {
            PluginManager = inPluginManager;
            OuterIterationTest = DateTime.UtcNow.Ticks;
        }

        public ExtractionPluginManagement PluginManager { get; }

        /// <summary>The name this execution's trace lines carry.</summary>
        public string PluginName => PluginManager.PluginName ?? "no plugin";

        public bool SourceQueryContainsBodyAttribute { get; set; }

        /// <summary>Marks the execution the tasks of one RetrieveMultiple belong to.</summary>
        public long OuterIterationTest { get; }
    }
}

// Stand-in for Microsoft.Xrm.Sdk.Workflow, which CRM's workflow host provides (not served for net48).
// Only the members the plug-in assembly calls.
namespace Microsoft.Xrm.Sdk.Workflow
{
    using System;

    public interface IWorkflowContext : IExecutionContext { }

    [AttributeUsage(AttributeTargets.Property)]
    public sealed class InputAttribute : Attribute
    {
        public InputAttribute(string name) { Name = name; }
        public string Name { get; }
    }

    [AttributeUsage(AttributeTargets.Property)]
    public sealed class ReferenceTargetAttribute : Attribute
    {
        public ReferenceTargetAttribute(string entityName) { EntityName = entityName; }
        public string EntityName { get; }
    }
}

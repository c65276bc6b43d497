// Stand-in for System.Activities, which CRM's workflow host provides (not served for net48, absent from Mono).
// Only the members the plug-in assembly calls, plus a WorkflowInvoker for the host's side.
using System.Collections.Generic;
using System.Linq;

namespace System.Activities
{
    public abstract class CodeActivity
    {
        protected internal abstract void Execute(CodeActivityContext context);
    }

    public class CodeActivityContext
    {
        private readonly List<object> _extensions;

        internal CodeActivityContext(IEnumerable<object> extensions)
        {
            _extensions = extensions.ToList();
        }

        public T GetExtension<T>() where T : class
        {
            return _extensions.OfType<T>().FirstOrDefault();
        }
    }

    public class InArgument<T>
    {
        private readonly T _value;

        public InArgument(T value)
        {
            _value = value;
        }

        public T Get(CodeActivityContext context)
        {
            return _value;
        }
    }

    [AttributeUsage(AttributeTargets.Property)]
    public sealed class RequiredArgumentAttribute : Attribute { }

    /// <summary>The host's side: sets the activity's InArgument properties from the inputs and runs it with the given extensions.</summary>
    public class WorkflowInvoker
    {
        private readonly CodeActivity _activity;

        public WorkflowInvoker(CodeActivity activity)
        {
            _activity = activity;
        }

        public List<object> Extensions { get; } = new List<object>();

        public void Invoke(IDictionary<string, object> inputs)
        {
            foreach (var input in inputs)
            {
                var property = _activity.GetType().GetProperty(input.Key)
                    ?? throw new ArgumentException($"{_activity.GetType().Name} has no argument {input.Key}");
                property.SetValue(_activity, Activator.CreateInstance(property.PropertyType, input.Value));
            }
            _activity.Execute(new CodeActivityContext(Extensions));
        }
    }
}

// Stand-in for the workflow runtime's System.Activities: code activities, their context and
// arguments, and an invoker that plays the runtime's part for one activity. Only what the
// project's workflow steps and the host call is here.
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace System.Activities
{
    public abstract class Activity
    {
    }

    public abstract class CodeActivity : Activity
    {
        protected abstract void Execute(CodeActivityContext context);

        internal void Run(CodeActivityContext context)
        {
            Execute(context);
        }
    }

    public class ActivityContext
    {
        internal readonly Dictionary<Argument, object> Values = new Dictionary<Argument, object>();
        internal readonly object[] Extensions;

        internal ActivityContext(object[] extensions)
        {
            Extensions = extensions;
        }

        public string ActivityInstanceId { get; } = "1";

        public Guid WorkflowInstanceId { get; } = Guid.NewGuid();

        public T GetExtension<T>() where T : class
        {
            return Extensions.OfType<T>().FirstOrDefault();
        }
    }

    public sealed class CodeActivityContext : ActivityContext
    {
        internal CodeActivityContext(object[] extensions) : base(extensions)
        {
        }
    }

    public abstract class Argument
    {
        public T Get<T>(ActivityContext context)
        {
            object value;
            return context.Values.TryGetValue(this, out value) ? (T)value : default(T);
        }

        public void Set(ActivityContext context, object value)
        {
            context.Values[this] = value;
        }
    }

    public class InArgument<T> : Argument
    {
        public T Get(ActivityContext context)
        {
            return Get<T>(context);
        }
    }

    public class OutArgument<T> : Argument
    {
        public T Get(ActivityContext context)
        {
            return Get<T>(context);
        }

        public void Set(ActivityContext context, T value)
        {
            base.Set(context, value);
        }
    }

    [AttributeUsage(AttributeTargets.Property)]
    public sealed class RequiredArgumentAttribute : Attribute
    {
    }

    /// <summary>Plays the runtime's part for one code activity.</summary>
    public static class WorkflowInvoker
    {
        /// <summary>
        /// Sets the inputs by argument name, refuses a missing required input, hands the extensions
        /// to the context, runs the activity and returns its outputs by argument name.
        /// </summary>
        public static IDictionary<string, object> Invoke(CodeActivity activity, IDictionary<string, object> inputs, params object[] extensions)
        {
            var context = new CodeActivityContext(extensions);
            var outputs = new Dictionary<string, object>();
            // Input names that match no InArgument property are silently ignored here, whereas the
            // real WorkflowInvoker throws an ArgumentException for such keys.
            foreach (PropertyInfo property in activity.GetType().GetProperties().Where(p => typeof(Argument).IsAssignableFrom(p.PropertyType)))
            {
                var argument = (Argument)Activator.CreateInstance(property.PropertyType);
                property.SetValue(activity, argument, null);
                bool isInput = property.PropertyType.GetGenericTypeDefinition() == typeof(InArgument<>);
                if (isInput && inputs.ContainsKey(property.Name))
                    argument.Set(context, inputs[property.Name]);
                else if (isInput && property.IsDefined(typeof(RequiredArgumentAttribute), false))
                    throw new ArgumentException("The required input '" + property.Name + "' was not supplied.");
            }
            activity.Run(context);
            // Only out arguments that the activity set are returned here; the real WorkflowInvoker
            // also returns each out argument it left unset, with its default value.
            foreach (PropertyInfo property in activity.GetType().GetProperties().Where(p => p.PropertyType.IsGenericType && p.PropertyType.GetGenericTypeDefinition() == typeof(OutArgument<>)))
            {
                object value;
                if (context.Values.TryGetValue((Argument)property.GetValue(activity, null), out value))
                    outputs[property.Name] = value;
            }
            return outputs;
        }
    }
}

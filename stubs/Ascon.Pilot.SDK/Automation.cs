// Stand-in for the host SDK's automation: activities, their parameters, backend and event context.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Ascon.Pilot.SDK.Automation
{
    public enum TriggerType
    {
        Manual
    }

    public interface IAutomationBackend
    {
    }

    public interface IAutomationEventContext
    {
        /// <summary>
        /// The objects the activity runs on for this event.
        /// </summary>
        IEnumerable<IDataObject> GetObjectsToExecute(IAutomationBackend backend, IAutomationActivity activity);
    }

    public interface IAutomationActivity
    {
        string Name { get; }
    }

    public abstract class AutomationActivity : IAutomationActivity
    {
        /// <summary>
        /// The parameters written for the activity in the automation script.
        /// </summary>
        public IDictionary<string, object> Parameters { get; } = new Dictionary<string, object>();

        public abstract string Name { get; }
        public abstract Task RunAsync(IObjectModifier modifier, IAutomationBackend backend, IAutomationEventContext context, TriggerType triggerType);
    }

    public static class ActivityHelpers
    {
        /// <summary>
        /// The parameter as T, or default when it is missing.
        /// </summary>
        public static T GetValue<T>(AutomationActivity activity, string name)
        {
            if (!activity.Parameters.TryGetValue(name, out var value) || value == null)
            {
                return default;
            }
            return value is T typed ? typed : (T)Convert.ChangeType(value, typeof(T));
        }
    }
}

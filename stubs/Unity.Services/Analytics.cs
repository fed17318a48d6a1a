// Stand-in for Unity.Services.Analytics: recorded events are kept in memory and logged with their parameters.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine.StandIn;

namespace Unity.Services.Analytics
{
    /// <summary>A custom event: a name and its parameters, in the order first set.</summary>
    public abstract class Event
    {
        private readonly string m_Name;
        private readonly List<KeyValuePair<string, object>> m_Parameters = new List<KeyValuePair<string, object>>();

        protected Event(string name)
        {
            m_Name = name;
        }

        protected void SetParameter(string name, string value) => Set(name, value);

        protected void SetParameter(string name, int value) => Set(name, value);

        protected void SetParameter(string name, float value) => Set(name, value);

        private void Set(string name, object value)
        {
            int index = m_Parameters.FindIndex(p => p.Key == name);
            var parameter = new KeyValuePair<string, object>(name, value);
            if (index >= 0) m_Parameters[index] = parameter;
            else m_Parameters.Add(parameter);
        }

        public override string ToString()
        {
            IEnumerable<string> parameters = m_Parameters.Select(p => p.Key + "=" + Convert.ToString(p.Value, CultureInfo.InvariantCulture));
            return m_Name + " {" + string.Join(", ", parameters) + "}";
        }
    }

    public interface IAnalyticsService
    {
        void RecordEvent(Event e);
    }

    public static class AnalyticsService
    {
        public static IAnalyticsService Instance { get; } = new AnalyticsRecorder();
    }

    /// <summary>Keeps the events recorded this run (forgotten when the runtime is reset).</summary>
    internal sealed class AnalyticsRecorder : IAnalyticsService
    {
        internal readonly List<Event> Recorded = new List<Event>();

        internal AnalyticsRecorder()
        {
            Runtime.Cleared += Recorded.Clear;
        }

        public void RecordEvent(Event e)
        {
            // In this stub, recorded events stay in this list and are only written to the log.
            // Unity's analytics service batches recorded events and uploads them to its backend.
            Recorded.Add(e);
            UnityEngine.Debug.Log("Analytics: " + e);
        }
    }
}

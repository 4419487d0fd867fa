// Stand-in for the event log reader (System.Diagnostics.Eventing.Reader), absent from
// Mono's System.Core. It yields the <event log provider id time><data/>...</event> elements
// of the host data file (HostData.cs) that meet the query's conditions on
// System/Provider/@Name, System/EventID and System/TimeCreated/@SystemTime >= a UTC time.
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using HostStandIns;

namespace System.Diagnostics.Eventing.Reader
{
    public enum PathType
    {
        LogName = 1,
        FilePath = 2
    }

    public class EventLogQuery
    {
        /// <summary>
        /// pathType is ignored, so the path is always matched as a log name; the real query reads
        /// an event log file when it is FilePath.
        /// </summary>
        public EventLogQuery(string path, PathType pathType, string query)
        {
            Path = path;
            Query = query;
        }

        internal string Path { get; private set; }

        internal string Query { get; private set; }
    }

    public class EventLogReader : IDisposable
    {
        private readonly Queue<EventRecord> records = new Queue<EventRecord>();

        public EventLogReader(EventLogQuery eventQuery)
        {
            // Only these three conditions are read, and any other term of the query is ignored;
            // the real reader applies the whole XPath query.
            string provider = Condition(eventQuery.Query, @"System/Provider/@Name\s*=\s*[""']([^""']*)[""']");
            string eventId = Condition(eventQuery.Query, @"System/EventID\s*=\s*[""']?(\d+)");
            string since = Condition(eventQuery.Query, @"System/TimeCreated/@SystemTime\s*>=\s*[""']([^""']*)[""']");

            foreach (XElement logEvent in HostData.Load().Elements("event"))
            {
                if (!string.Equals((string)logEvent.Attribute("log"), eventQuery.Path, StringComparison.OrdinalIgnoreCase)
                    || (provider != null && (string)logEvent.Attribute("provider") != provider)
                    || (eventId != null && (string)logEvent.Attribute("id") != eventId)
                    || (since != null && ToUniversalTime((string)logEvent.Attribute("time")) < ToUniversalTime(since)))
                {
                    continue;
                }
                records.Enqueue(new EventRecord(logEvent.Elements("data").Select(d => new EventProperty(d.Value)).ToList()));
            }
        }

        /// <summary>
        /// The next event of the query, null after the last
        /// </summary>
        public EventRecord ReadEvent()
        {
            return records.Count > 0 ? records.Dequeue() : null;
        }

        public void Dispose()
        {
        }

        private static string Condition(string query, string pattern)
        {
            Match match = Regex.Match(query ?? string.Empty, pattern);
            return match.Success ? match.Groups[1].Value : null;
        }

        // an ISO 8601 UTC time; fractions past the 7 digits of a DateTime are dropped
        private static DateTime ToUniversalTime(string time)
        {
            time = Regex.Replace(time ?? string.Empty, @"(\.\d{7})\d+", "$1");
            return DateTime.Parse(time, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal);
        }
    }

    public class EventRecord
    {
        internal EventRecord(IList<EventProperty> properties)
        {
            Properties = properties;
        }

        public IList<EventProperty> Properties { get; private set; }
    }

    public class EventProperty
    {
        internal EventProperty(object value)
        {
            Value = value;
        }

        public object Value { get; private set; }
    }
}

// Stand-in for the XEvent reader: reads a session's events, as the XML that the server writes for
// each event, from its live stream or from its event file.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Globalization;
using System.IO;
using System.Xml;

namespace Microsoft.SqlServer.XEvent.Linq
{
    public enum EventStreamSourceOptions
    {
        EventStream,
        EventFile
    }

    public enum EventStreamCacheOptions
    {
        DoNotCache,
        CacheToDisk
    }

    public class QueryableXEventData : IEnumerable<PublishedEvent>, IDisposable
    {
        readonly string _connectionString, _source;
        readonly EventStreamSourceOptions _options;

        public QueryableXEventData(string connectionString, string source, EventStreamSourceOptions sourceOptions, EventStreamCacheOptions cacheOptions)
        {
            _connectionString = connectionString;
            _source = source;
            // The cache option is not stored in this stub and has no effect on reading, unlike the
            // library, where it decides whether the live stream is cached.
            _options = sourceOptions;
        }

        public IEnumerator<PublishedEvent> GetEnumerator()
        {
            return _options == EventStreamSourceOptions.EventFile ? ReadFile() : ReadStream();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        public void Dispose()
        {
        }

        IEnumerator<PublishedEvent> ReadStream()
        {
            using (var conn = new SqlConnection(_connectionString))
            using (var cmd = new SqlCommand("SELECT event_data FROM sys.fn_xe_live_stream(@session_name)", conn))
            {
                cmd.CommandTimeout = 0;
                cmd.Parameters.Add("@session_name", SqlDbType.NVarChar).Value = _source;
                conn.Open();
                using (var reader = cmd.ExecuteReader())
                {
                    bool ended = false;
                    try
                    {
                        while (reader.Read())
                        {
                            yield return Parse(reader.GetString(0));
                        }
                        ended = true;
                    }
                    finally
                    {
                        // Left early: cancel, or closing the reader would wait for the stream's end.
                        if (!ended)
                        {
                            cmd.Cancel();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Reads a text file holding one event's XML per nonblank line in this stub, unlike the
        /// library, which reads the binary .xel files that the server writes.
        /// </summary>
        IEnumerator<PublishedEvent> ReadFile()
        {
            var path = _source.Replace('\\', Path.DirectorySeparatorChar);
            using (var file = new StreamReader(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete)))
            {
                string line;
                while ((line = file.ReadLine()) != null)
                {
                    if (line.Trim() != "")
                    {
                        yield return Parse(line);
                    }
                }
            }
        }

        static PublishedEvent Parse(string xml)
        {
            var doc = new XmlDocument();
            doc.LoadXml(xml);
            var e = doc.DocumentElement;
            var evt = new PublishedEvent(e.GetAttribute("name"), DateTimeOffset.Parse(e.GetAttribute("timestamp"), CultureInfo.InvariantCulture));
            foreach (XmlElement x in e.SelectNodes("data|action"))
            {
                string name = x.GetAttribute("name");
                object value = x["text"] != null ? x["text"].InnerText : Value(x["type"].GetAttribute("name"), x["value"]?.InnerText);
                if (x.Name == "data")
                {
                    evt.Fields[name] = new PublishedEventField(name, value);
                }
                else
                {
                    evt.Actions[name] = new PublishedAction(name, value);
                }
            }
            return evt;
        }

        static object Value(string type, string v)
        {
            switch (type)
            {
                case "uint16": return ushort.Parse(v);
                case "uint32": return uint.Parse(v);
                case "uint64": return ulong.Parse(v);
                case "int32": return int.Parse(v);
                case "int64": return long.Parse(v);
                case "boolean": return v == "true" || v == "1";
            }
            return v;
        }
    }

    public class PublishedEvent
    {
        public PublishedEvent(string name, DateTimeOffset timestamp)
        {
            Name = name;
            Timestamp = timestamp;
        }

        public string Name { get; }
        public DateTimeOffset Timestamp { get; }
        public Dictionary<string, PublishedEventField> Fields { get; } = new Dictionary<string, PublishedEventField>();
        public Dictionary<string, PublishedAction> Actions { get; } = new Dictionary<string, PublishedAction>();
    }

    public class PublishedEventField
    {
        public PublishedEventField(string name, object value)
        {
            Name = name;
            Value = value;
        }

        public string Name { get; }
        public object Value { get; }
        /// <summary>
        /// Comes from the parsed value in this stub, so it is null when the value is null, unlike
        /// the library, which reports the field's declared type.
        /// </summary>
        public Type Type => Value?.GetType();
    }

    public class PublishedAction
    {
        public PublishedAction(string name, object value)
        {
            Name = name;
            Value = value;
        }

        public string Name { get; }
        public object Value { get; }
        public Type Type => Value?.GetType();
    }
}

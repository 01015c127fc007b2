/*
 * Reads extended events with QueryableXEventData, either live from the session's event stream or
 * from the running session's log file, and turns each published event into a DataRow of _dtEvents.
 * Which columns are filled comes from the matching event definition in _eventSession: its infer,
 * action and field entries, each written only when marked show. Infer entries also act as filters,
 * so an event whose inferred timestamp fails a column predicate is dropped before its row is
 * added. Kept rows go through AddRowAndUpdateGrid.
 */
using Microsoft.SqlServer.XEvent.Linq;
using System;
using System.ComponentModel;
using System.Data;
using System.Linq;
using XEventsProfiler.XML;

namespace XEventsProfiler
{
    class SQL2014XEventUpdater : SQL2012XEventUpdater
    {
        public SQL2014XEventUpdater(BackgroundWorker worker):base(worker)
        {
        }

        /// <summary>
        /// The stream is not cached, and the loop handles each event as it arrives.
        /// </summary>
        protected override void ReadXEventsFromStream()
        {
            using (var xeStream = new QueryableXEventData(_si.ConnectionString,
                            _si.Name,
                            EventStreamSourceOptions.EventStream,
                            EventStreamCacheOptions.DoNotCache))
            {
                foreach (var xEvent in xeStream)
                {
                    AddEventInfo(xEvent);
                }
            }
        }

        /// <summary>
        /// Reads the file of the session that is currently running. The file name comes from the
        /// base class, and the reader caches to disk.
        /// </summary>
        protected override void AddEventsFromFile()
        {
            string fileName = GetRunningSessionLogFileName(_si.Name);
            using (QueryableXEventData xeFile = new QueryableXEventData(_si.ConnectionString,
                                                        fileName,
                                                        EventStreamSourceOptions.EventFile,
                                                        EventStreamCacheOptions.CacheToDisk))
            {

                foreach (var xEvent in xeFile)
                {
                    AddEventInfo(xEvent);
                }
            }
        }

        /// <summary>
        /// First throws if the session definition has no event with this name. When a filter
        /// rejects the event, the method returns before AddRowAndUpdateGrid, so the partly filled
        /// row is never added, even if earlier infer cells were written to it.
        /// </summary>
        private void AddEventInfo(PublishedEvent evt)
        {
            DataRow dr = _dtEvents.NewRow();
            dr["Name"] = evt.Name;

            var xmlEvent = _eventSession.@event.First(e => e.name == evt.Name);

            foreach (var infer in xmlEvent.infer)
            {
                if (IsFilteredOut(evt, infer))
                {
                    return;
                }

                if (infer.show)
                {
                    AddInferCell(evt, dr, infer);
                }
            }

            xmlEvent.action.ForEach(action =>
            {
                if (action.show)
                {
                    AddActionCell(evt, dr, action); //add more columns
                }

            });



            xmlEvent.field.ForEach(field =>
            {
                if (field.show)
                {
                    AddFieldCell(evt, dr, field);
                }
            });

            AddRowAndUpdateGrid(dr);
        }

        /// <summary>
        /// Missing fields throw EventException. Timestamps become local time in DateFormat.
        /// Duration is divided by 1000 with integer division, so 2500 shows as 2.
        /// </summary>
        private void AddFieldCell(PublishedEvent evt, DataRow dr, event_sessionsEvent_sessionEventField xmlField)
        {
            PublishedEventField evtField;
            string columnValue= null;
            UInt64 divisor = 1000;
            if (!evt.Fields.TryGetValue(xmlField.name, out evtField))
            {
                throw new EventException(String.Format("Field: {0} not found in event: {1}", xmlField.name, evt.Name));
            }

            if (evtField.Type == typeof(DateTimeOffset))
            {
                var dte = (DateTimeOffset)evtField.Value;
                columnValue = dte.ToLocalTime().ToString(DateFormat);
            }
            else if (evtField.Name == "duration")
            {
                columnValue = (GetDurationValue(evt) / divisor).ToString();
            }
            else if (xmlField.display == "TextData")
            {
                var textData = evtField.Value.ToString();
                // The text is cut to the column width before CR and LF are each replaced by two
                // spaces. Because that replacement can lengthen the string, it is cut again on the
                // next line.
                var singleLineText = textData.Substring(0, Math.Min(textData.Length, TEXTDATA_COLUMN_WIDTH)).Replace("\r", "  ").Replace("\n", "  ");
                columnValue = singleLineText.Substring(0, Math.Min(singleLineText.Length, TEXTDATA_COLUMN_WIDTH));
                // The untruncated text is kept in its own column.
                dr["TextData_full"] = textData;
            }
            else
            {
                columnValue = evtField.Value.ToString();
            }
            dr[xmlField.display] = columnValue;
        }

        /// <summary>
        /// Works like AddFieldCell for actions: a missing action throws EventException, timestamps
        /// are shown in local time, and every other value is shown as plain text.
        /// </summary>
        void AddActionCell(PublishedEvent evt, DataRow dr, event_sessionsEvent_sessionEventAction xmlAction)
        {
            PublishedAction evtAction;
            string columnValue = null;
            if (!evt.Actions.TryGetValue(xmlAction.name, out evtAction))
            {
                throw new EventException(String.Format("Action: {0} not found in event: {1}", xmlAction.name, evt.Name));
            }
            if (evtAction.Type == typeof(DateTimeOffset))
            {
                var dte = (DateTimeOffset)evtAction.Value;
                columnValue = dte.ToLocalTime().ToString(DateFormat);
            }
            else
            {
                columnValue = evtAction.Value.ToString();
            }

            dr[xmlAction.display] = columnValue;
        }

        /// <summary>
        /// Looks up the column by the infer entry's display name. With no predicate the event is
        /// kept. Otherwise the event is filtered out when the predicate evaluates the inferred
        /// timestamp as false.
        /// </summary>
        private bool IsFilteredOut(PublishedEvent evt, event_sessionsEvent_sessionEventInfer xmlInfer)
        {
            var columnInfo = _eventSession.Columns[xmlInfer.display];

            if (columnInfo.predicate == null)
            {
                return false;
            }

            var inferedValue = GetInferredValue(evt, xmlInfer);
            var result = columnInfo.predicate.eval(inferedValue);
            return !result;
        }

        /// <summary>
        /// Accepts a signed or unsigned 64-bit value. Any other runtime type yields 0.
        /// </summary>
        private ulong GetDurationValue(PublishedEvent evt)
        {
            PublishedEventField durationField = evt.Fields["duration"];

            ulong val=0;
            if (durationField.Value is long)
            {
                 val = (ulong)(Int64)durationField.Value;
            }
            else if (durationField.Value is ulong)
            {
                val = (ulong)durationField.Value;
            }
            return val;
        }

        private DateTimeOffset GetInferredValue(PublishedEvent evt, event_sessionsEvent_sessionEventInfer xmlInfer)
        {

            double durationMS; 
            TimeSpan duration;
            DateTimeOffset inferredTimeStamp;
            switch (xmlInfer.name)
            {
                // Plain timestamp case: the event time converted to local time.
                case melretro_infer_type.PropertyTimeStamp:
                    return evt.Timestamp.ToLocalTime();
                case melretro_infer_type.PropertyTimeStampMinusDuration:
                    durationMS = 0.0d;
                    duration = TimeSpan.Zero;

                    try
                    {
                        const UInt64 divisor = 1000;
                        //duration in MICROSECONDS
                        durationMS = GetDurationValue(evt) / divisor;

                        duration = TimeSpan.FromMilliseconds(durationMS);
                       
                        // If computing the span or subtracting it throws, the catch logs the
                        // values and falls back to the unadjusted local timestamp.
                        inferredTimeStamp = evt.Timestamp.Subtract(duration).ToLocalTime();
                    }
                    catch (Exception e)
                    {
                        Log.Error(String.Format("Duration: {0}, Span: {1}", durationMS, duration), e.Message, e.StackTrace);

                        inferredTimeStamp = evt.Timestamp.ToLocalTime();
                    }
                    break;
                default:
                    // Any infer type other than the two handled ones is rejected.
                    throw new EventException(String.Format("Invalid infer type encountered: {0}", xmlInfer.name));
            }
            return inferredTimeStamp;
        }

        private void AddInferCell(PublishedEvent evt, DataRow dr, event_sessionsEvent_sessionEventInfer xmlInfer)
        {
            
            var inferedValue = GetInferredValue(evt, xmlInfer);

            // Writes the same inferred timestamp that IsFilteredOut tests, formatted with
            // DateFormat.
            dr[xmlInfer.display] = inferedValue.ToString(DateFormat);
        }

    }
}

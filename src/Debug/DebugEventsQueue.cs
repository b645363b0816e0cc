/*
 * Event queue that keeps each processed event as its ToString line in memory and writes the lines
 * to a text file on Save or Dispose.
 */
using System.Collections.Generic;
using SystemMonitoring.Common;
using System.IO;

namespace SystemMonitoring.Debug
{
    class DebugEventsQueue : MonitoringEventsQueue
    {
        public DebugEventsQueue()
        {
            
        }

        /// <summary>
        /// Writes to RawEvents.txt in the current working directory.
        /// </summary>
        public override void Dispose()
        {
            // Save raw events on HDD
            System.IO.File.WriteAllLines("RawEvents.txt", _rawdata);    
        }

        public override void Save(string fileName = null)
        {
            // Save raw events on HDD
            System.IO.File.WriteAllLines(fileName, _rawdata);
        }

        public override void Clear()
        {
            _rawdata.Clear();
            base.Clear();
        }

        protected override void ProcessEvent(MonitoringEvent ev)
        {
            _rawdata.Add(ev.ToString());
        }

        List<string> _rawdata = new List<string>();
    }
}

/*
 * A monitoring queue that passes every processed event to a DiffFileWrapper, which also handles
 * saving and clearing.
 */
using SystemMonitoring.Common;

namespace SystemMonitoring
{
    internal class DiffFileEventsQueue : MonitoringEventsQueue
    {
        private DiffFileWrapper _df = new DiffFileWrapper();

        public DiffFileWrapper DF { get { return _df; } }

        public DiffFileEventsQueue() { }

        public override void Dispose()
        {
        }

        public override void Save(string fileName = null)
        {
            _df.Save(fileName);
        }

        public override void Clear()
        {
            // The wrapper's collected events are dropped first, and then the base queue's own
            // state is cleared.
            _df.Clear();
            base.Clear();
        }

        protected override void ProcessEvent(MonitoringEvent ev)
        {
            _df.AddEvent(ev);
        }
    }
}

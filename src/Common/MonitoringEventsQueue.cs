using System;
using System.Collections.Generic;
using System.Threading;
using SystemMonitoring.Utils;

namespace SystemMonitoring.Common
{
    /// <summary>
    /// Events come in from the drivers' threads and are handled one by one on the queue's own
    /// thread. After a stop is requested the thread handles what is still pending, then ends.
    /// </summary>
    abstract class MonitoringEventsQueue : MonitoringThread
    {
        #region private members

        private Queue<MonitoringEvent> _pending = new Queue<MonitoringEvent>();
        private AutoResetEvent _eventAdded = new AutoResetEvent(false);

        #endregion

        #region public methods

        public void AddEvent(MonitoringEvent ev)
        {
            lock (_pending)
            {
                _pending.Enqueue(ev);
            }
            _eventAdded.Set();
        }

        /// <summary>
        /// Drops the pending events.
        /// </summary>
        public virtual void Clear()
        {
            lock (_pending)
            {
                _pending.Clear();
            }
        }

        public virtual void Save(string fileName = null)
        {
        }

        #endregion

        #region public event

        public event ErrorEventHandler ErrorEvent;

        #endregion

        #region protected methods

        protected abstract void ProcessEvent(MonitoringEvent ev);

        /// <summary>
        /// An exception out of ProcessEvent ends the thread and is reported through ErrorEvent.
        /// </summary>
        protected override void MonitoringProc()
        {
            WaitHandle[] handles = new WaitHandle[] { StopRequestedWaitHandler, _eventAdded };
            bool stopRequested = false;

            while (!stopRequested)
            {
                stopRequested = (WaitHandle.WaitAny(handles) == 0);

                MonitoringEvent ev;
                while ((ev = Dequeue()) != null)
                {
                    ProcessEvent(ev);
                }
            }
        }

        protected override void MonitoringError(Exception ex)
        {
            if (ErrorEvent != null)
            {
                ErrorEvent(this, ex);
            }
        }

        #endregion

        #region private methods

        private MonitoringEvent Dequeue()
        {
            lock (_pending)
            {
                return _pending.Count > 0 ? _pending.Dequeue() : null;
            }
        }

        #endregion
    }
}

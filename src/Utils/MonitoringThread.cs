using System;
using System.Threading;

namespace SystemMonitoring.Utils
{
    /// <summary>
    /// Runs MonitoringProc on a thread of its own until it returns; StopThread asks it to end
    /// through StopRequestedWaitHandler. What MonitoringProc throws goes to MonitoringError.
    /// </summary>
    abstract class MonitoringThread : IDisposable
    {
        #region private members

        private Thread _thread;
        private ManualResetEvent _stopRequested = new ManualResetEvent(false);

        #endregion

        #region public methods

        public void StartThread()
        {
            _stopRequested.Reset();
            _thread = new Thread(ThreadProc);
            _thread.IsBackground = true;
            _thread.Start();
        }

        public void StopThread()
        {
            _stopRequested.Set();
        }

        public void WaitForStop()
        {
            if (_thread != null)
            {
                _thread.Join();
                _thread = null;
            }
        }

        /// <summary>
        /// Ends a running thread and waits for it.
        /// </summary>
        public virtual void Dispose()
        {
            if (_thread != null)
            {
                StopThread();
                WaitForStop();
            }
        }

        #endregion

        #region protected members

        protected WaitHandle StopRequestedWaitHandler
        {
            get { return _stopRequested; }
        }

        protected abstract void MonitoringProc();

        protected abstract void MonitoringError(Exception ex);

        #endregion

        #region private methods

        private void ThreadProc()
        {
            try
            {
                MonitoringProc();
            }
            catch (Exception ex)
            {
                MonitoringError(ex);
            }
        }

        #endregion
    }
}

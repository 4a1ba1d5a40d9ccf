/*
 * Runs one background busy-loop thread that keeps a CPU core loaded until Stop clears the shared
 * _running flag. Start does nothing while that flag is already set.
 */
using System.Threading;

namespace Msm7kClockGui
{
    public class StressThread
    {
        #region Members
        private Thread _thread;
        private bool _running;
        #endregion

        #region Public Methods
        /// <summary>
        /// Starts the stress thread.
        /// </summary>
        public void Start()
        {
            if (!_running)
            {
                _running = true;
                _thread = new Thread(new ThreadStart(Work));
                _thread.IsBackground = true;
                _thread.Priority = ThreadPriority.Normal;
                _thread.Start();
            }
        }

        /// <summary>
        /// Stops the stress thread.
        /// </summary>
        public void Stop()
        {
            _running = false;
        }
        #endregion

        #region Private Methods
        private void Work()
        {
            // The inner loop's i--, i += 2 adds one per pass, so it runs 100000 iterations before
            // Sleep(0) yields the rest of the slice. Stop only takes effect at this check, after
            // the current pass finishes.
            while (_running)
            {
                // simple loop
                for (int i = 0; i < 100000; i--, i += 2)
                {
                }
                Thread.Sleep(0);
            }
        }
        #endregion
    }
}

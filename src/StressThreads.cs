using System.Threading;

namespace Msm7kClockGui
{
    /// <summary>
    /// Twelve StressThread instances that are started and stopped together with a stagger.
    /// </summary>
    public class StressThreads
    {
        private bool _running;

        // members
        private StressThread[] _threads = new StressThread[12];

        // ctor
        public StressThreads()
        {
            for (int i = 0; i < _threads.Length; i++)
            {
                _threads[i] = new StressThread();
            }
        }

        // methods

        /// <summary>
        /// Starts the stress threads.
        /// </summary>
        public void Start()
        {
            if (!_running)
            {
                _running = true;

                // don't start all at once
                foreach (StressThread thread in _threads)
                {
                    // Startup is spread out at 100 ms per thread, so Start blocks its caller for
                    // about 1.2 seconds.
                    Thread.Sleep(100); // 100 ms
                    thread.Start();
                }
            }
        }

        /// <summary>
        /// Stops the stress threads.
        /// </summary>
        public void Stop()
        {
            if (_running)
            {
                // don't stop all at once
                foreach (StressThread thread in _threads)
                {
                    Thread.Sleep(100); // 100 ms
                    // Stop only clears each thread's flag; the worker leaves at its next loop
                    // check, not at once.
                    thread.Stop();
                }

                _running = false;
            }
        }
    }
}

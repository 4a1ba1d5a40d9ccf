using System;
using System.Windows.Forms;
using System.Threading;

namespace Msm7kClockGui
{
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [MTAThread]
        static void Main()
        {
			// be higher priority than the stress threads
			Thread.CurrentThread.Priority = ThreadPriority.AboveNormal;

            Application.Run(new MainForm());
        }
    }
}

using System;
using System.Collections;
using System.Diagnostics;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

// The forms and the stand-in's chip are one per process.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Msm7kClockGui.Tests
{
    /// <summary>
    /// Starts MainForm as Program.Main does, reaches its private parts and closes the message
    /// boxes it shows.
    /// </summary>
    static class FormDriver
    {
        public static MainForm Start()
        {
            MainForm form = new MainForm();
            form.Show();
            Application.DoEvents();
            return form;
        }

        public static T Get<T>(MainForm form, string name)
        {
            return (T)typeof(MainForm).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
        }

        /// <summary>
        /// Calls a function of the clock library through the program's NativeMethods.
        /// </summary>
        public static object Chip(string name, params object[] args)
        {
            return typeof(MainForm).Assembly.GetType("Msm7kClockGui.NativeMethods").GetMethod(name).Invoke(null, args);
        }

        /// <summary>
        /// Puts the chip at a level with scaling on or off, as the form does not.
        /// </summary>
        public static void SetChip(uint level, bool scaling)
        {
            Chip("Initialize");
            Chip("DisableFrequencyScaling");
            Chip("SetPerformanceLevel", level);
            if (scaling)
                Chip("EnableFrequencyScaling");
        }

        /// <summary>
        /// Runs the action and returns "caption: text" of the message box it shows, which is
        /// closed; null when none shows.
        /// </summary>
        public static string CloseBox(Action action)
        {
            string box = null;
            Timer timer = new Timer();
            timer.Interval = 100;
            timer.Tick += delegate
            {
                foreach (Form form in new ArrayList(Application.OpenForms))
                {
                    if (form.GetType().Name != "MainForm")
                    {
                        box = form.Text + ": " + form.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
                        form.Close();
                    }
                }
            };
            timer.Start();
            try
            {
                action();
                Pump(200);
            }
            finally
            {
                timer.Dispose();
            }
            return box;
        }

        public static void Pump(int milliseconds)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (watch.ElapsedMilliseconds < milliseconds)
            {
                Application.DoEvents();
                System.Threading.Thread.Sleep(10);
            }
        }
    }
}

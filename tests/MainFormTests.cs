/*
 * Drives MainForm through FormDriver against the clock library, setting the chip's level and
 * scaling directly and then checking the slider, readout, blinker, buttons and menus. Each
 * expected readout is the level times 19.5, for example 13 × 19.5 = 253.5 and 40 × 19.5 = 780.
 * FormDriver.CloseBox catches and closes message boxes and returns their caption and text. The
 * missing-library test runs a copy of the program from a temporary folder, so the real assembly
 * keeps its working library mapping.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace Msm7kClockGui.Tests
{
    public class MainFormTests
    {
        [Fact]
        public void StartReadsTheChipIntoSliderAndReadout()
        {
            FormDriver.SetChip(13, true);
            using (MainForm form = FormDriver.Start())
            {
                TrackBar slider = FormDriver.Get<TrackBar>(form, "tbScale");
                Assert.Equal(13, slider.Minimum);
                Assert.Equal(52, slider.Maximum);
                Assert.Equal("253.5", FormDriver.Get<Label>(form, "lblCpuSpeed").Text);
                Assert.True(FormDriver.Get<Timer>(form, "timerCpuFreq").Enabled);
            }
        }

        [Fact]
        public void MissingLibraryShowsTheBoxAndCloses()
        {
            // The other tests' forms tick on; an initialised chip keeps them from showing boxes.
            FormDriver.SetChip(13, true);
            // A copy of the program whose clock library is mapped to a file that is not there.
            string exe = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName(), "Msm7kClockGui.exe");
            Directory.CreateDirectory(Path.GetDirectoryName(exe));
            File.Copy(typeof(MainForm).Assembly.Location, exe);
            // The dllmap entry redirects Msm7kClockLib.dll to a file that does not exist, so
            // loading the library fails for this copy only.
            File.WriteAllText(exe + ".config", "<configuration><dllmap dll=\"Msm7kClockLib.dll\" target=\"libMissing.so\"/></configuration>");
            // Loading the copied file makes the config written beside it the one that applies to
            // this form.
            Form form = (Form)Assembly.LoadFile(exe).CreateInstance("Msm7kClockGui.MainForm");
            Assert.Equal("Error: Could not find Msm7kClockLib.dll. Exiting.", FormDriver.CloseBox(form.Show));
            // After the box closes, the form has disposed itself instead of staying open.
            Assert.True(form.IsDisposed);
            Directory.Delete(Path.GetDirectoryName(exe), true);
        }

        [Fact]
        public void TimerTickFollowsTheChipAndTogglesTheBlinker()
        {
            FormDriver.SetChip(13, true);
            using (MainForm form = FormDriver.Start())
            {
                Panel blinker = FormDriver.Get<Panel>(form, "pnlBlinker");
                Color before = blinker.BackColor;
                // The chip is changed behind the form's back, so only the timer can bring level 20
                // (20 × 19.5 = 390) into the readout.
                FormDriver.SetChip(20, false);
                // Pumping messages lets the form's timer tick on this thread; without the pump no
                // tick would run before the assertions.
                FormDriver.Pump(300);
                Assert.Equal("390", FormDriver.Get<Label>(form, "lblCpuSpeed").Text);
                Assert.NotEqual(before, blinker.BackColor);
            }
        }

        [Fact]
        public void ScalingButtonsSwitchTheChipAndTheSlider()
        {
            FormDriver.SetChip(13, true);
            using (MainForm form = FormDriver.Start())
            {
                TrackBar slider = FormDriver.Get<TrackBar>(form, "tbScale");
                // Scaling starts on, so manual level control starts disabled.
                Assert.False(slider.Enabled);
                FormDriver.Get<Button>(form, "btnDisableScaling").PerformClick();
                Assert.True(slider.Enabled);
                Assert.False((bool)FormDriver.Chip("IsFrequencyScalingEnabled"));
                FormDriver.Get<Button>(form, "btnEnableScaling").PerformClick();
                Assert.False(slider.Enabled);
                Assert.True((bool)FormDriver.Chip("IsFrequencyScalingEnabled"));
            }
        }

        [Fact]
        public void SliderSetsTheLevelOnlyWhileScalingIsOff()
        {
            FormDriver.SetChip(13, false);
            using (MainForm form = FormDriver.Start())
            {
                Label readout = FormDriver.Get<Label>(form, "lblCpuSpeed");
                // Setting Value runs the slider's change handler, which applies level 40 at once
                // because scaling is off.
                FormDriver.Get<TrackBar>(form, "tbScale").Value = 40;
                Assert.Equal("780", readout.Text);
                FormDriver.Get<Button>(form, "btnEnableScaling").PerformClick();
                // With scaling back on, the level cannot be set, so the button shows an error box
                // naming level 31 and the readout keeps 780.
                string box = FormDriver.CloseBox(FormDriver.Get<Button>(form, "btn604").PerformClick);
                Assert.Equal(": Error setting performance level 31", box);
                Assert.Equal("780", readout.Text);
            }
        }

        [Fact]
        public void Button604SetsLevel31()
        {
            FormDriver.SetChip(13, false);
            using (MainForm form = FormDriver.Start())
            {
                FormDriver.Get<Button>(form, "btn604").PerformClick();
                Assert.Equal(31, FormDriver.Get<TrackBar>(form, "tbScale").Value);
                Assert.Equal("604.5", FormDriver.Get<Label>(form, "lblCpuSpeed").Text);
            }
        }

        [Fact]
        public void StressMenuStartsAndStopsTheLoad()
        {
            using (MainForm form = FormDriver.Start())
            {
                MenuItem stress = FormDriver.Get<MenuItem>(form, "menuStress");
                stress.PerformClick();
                Assert.True(stress.Checked);
                // Half a CPU second or more within one wall-clock second shows the load is
                // running.
                Assert.True(CpuSecondsOverOneSecond() >= 0.5);
                stress.PerformClick();
                Assert.False(stress.Checked);
                // The pause gives the load time to stop before CPU use is measured again.
                System.Threading.Thread.Sleep(200);
                Assert.True(CpuSecondsOverOneSecond() < 0.2);
            }
        }

        private static double CpuSecondsOverOneSecond()
        {
            // TotalProcessorTime sums every thread of the process, so the stress load counts on
            // whatever thread it runs.
            TimeSpan before = Process.GetCurrentProcess().TotalProcessorTime;
            System.Threading.Thread.Sleep(1000);
            return (Process.GetCurrentProcess().TotalProcessorTime - before).TotalSeconds;
        }

        [Fact]
        public void AboutShowsTheAboutBox()
        {
            using (MainForm form = FormDriver.Start())
            {
                string box = FormDriver.CloseBox(FormDriver.Get<MenuItem>(form, "menuAbout").PerformClick);
                Assert.StartsWith("About: This little app reads the CPU speed every 250ms", box);
            }
        }

        [Fact]
        public void ExitClosesTheFormStopsTheTimerAndDeinitializes()
        {
            // There is no using block because the exit menu disposes the form itself.
            MainForm form = FormDriver.Start();
            Timer timer = FormDriver.Get<Timer>(form, "timerCpuFreq");
            FormDriver.Get<MenuItem>(form, "menuExit").PerformClick();
            Application.DoEvents();
            Assert.True(form.IsDisposed);
            Assert.False(timer.Enabled);
            // A frequency of 0 shows the library was deinitialized on exit.
            Assert.Equal(0u, FormDriver.Chip("GetFrequency"));
        }
    }
}

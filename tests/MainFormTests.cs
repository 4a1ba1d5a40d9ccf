using System.Drawing;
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
        public void TimerTickFollowsTheChipAndTogglesTheBlinker()
        {
            FormDriver.SetChip(13, true);
            using (MainForm form = FormDriver.Start())
            {
                Panel blinker = FormDriver.Get<Panel>(form, "pnlBlinker");
                Color before = blinker.BackColor;
                FormDriver.SetChip(20, false);
                FormDriver.Pump(300);
                Assert.Equal("390", FormDriver.Get<Label>(form, "lblCpuSpeed").Text);
                Assert.NotEqual(before, blinker.BackColor);
            }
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
            MainForm form = FormDriver.Start();
            Timer timer = FormDriver.Get<Timer>(form, "timerCpuFreq");
            FormDriver.Get<MenuItem>(form, "menuExit").PerformClick();
            Application.DoEvents();
            Assert.True(form.IsDisposed);
            Assert.False(timer.Enabled);
            Assert.Equal(0u, FormDriver.Chip("GetFrequency"));
        }
    }
}

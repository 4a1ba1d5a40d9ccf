using System;
using System.Drawing;
using System.Windows.Forms;
using Microsoft.Win32;
using System.Threading;
using System.Reflection;
using System.IO;

namespace Msm7kClockGui
{
	/// <summary>
	/// Summary description for MainForm.
	/// </summary>
	public class MainForm : System.Windows.Forms.Form
	{
		// constants
		private const String AppRegKey = @"Software\\Msm7kCpuSpeed";

		// members
		private System.ComponentModel.IContainer components;
		private System.Windows.Forms.MainMenu mainMenu1;
		private System.Windows.Forms.Label lblCpuSpeed;
		private System.Windows.Forms.Label lblMhz;
		private System.Windows.Forms.Label label1;
		private System.Windows.Forms.MenuItem menuExit;
		private System.Windows.Forms.Timer timerCpuFreq;
		private System.Windows.Forms.MenuItem menuItem2;
		private System.Windows.Forms.Label label3;
		private System.Windows.Forms.TrackBar tbScale;
		private System.Windows.Forms.Label label7;
		private System.Windows.Forms.MenuItem menuAbout;
		private System.Windows.Forms.Label lblBootStatus;
		private System.Windows.Forms.MenuItem menuBoot;
		private System.Windows.Forms.MenuItem menuStress;
		private System.Windows.Forms.MenuItem menuItem5;
		private System.Windows.Forms.Panel pnlBlinker;
		private System.Windows.Forms.Button btn604;
		private System.Windows.Forms.Label label2;
		private System.Windows.Forms.Label label4;
		private System.Windows.Forms.Button btnEnableScaling;
		private System.Windows.Forms.Button btnDisableScaling;
		/// <summary>
		/// Set only while UpdateCpuFrequency writes the slider from the reported level, so
		/// tbScale_ValueChanged does not send that value back to the library as a new setting.
		/// </summary>
		private bool _suppressFreqUpdate; // to suppress the freq change from setting the slider value
		private StressThreads _stressThreads = new StressThreads();

		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if(components != null)
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		#region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.mainMenu1 = new System.Windows.Forms.MainMenu();
			this.menuExit = new System.Windows.Forms.MenuItem();
			this.menuItem2 = new System.Windows.Forms.MenuItem();
			this.menuBoot = new System.Windows.Forms.MenuItem();
			this.menuStress = new System.Windows.Forms.MenuItem();
			this.menuItem5 = new System.Windows.Forms.MenuItem();
			this.menuAbout = new System.Windows.Forms.MenuItem();
			this.lblCpuSpeed = new System.Windows.Forms.Label();
			this.lblMhz = new System.Windows.Forms.Label();
			this.label1 = new System.Windows.Forms.Label();
			this.timerCpuFreq = new System.Windows.Forms.Timer();
			this.label3 = new System.Windows.Forms.Label();
			this.tbScale = new System.Windows.Forms.TrackBar();
			this.label7 = new System.Windows.Forms.Label();
			this.lblBootStatus = new System.Windows.Forms.Label();
			this.pnlBlinker = new System.Windows.Forms.Panel();
			this.btn604 = new System.Windows.Forms.Button();
			this.label2 = new System.Windows.Forms.Label();
			this.label4 = new System.Windows.Forms.Label();
			this.btnEnableScaling = new System.Windows.Forms.Button();
			this.btnDisableScaling = new System.Windows.Forms.Button();
			this.SuspendLayout();
			//
			// mainMenu1
			//
			this.mainMenu1.MenuItems.Add(this.menuExit);
			this.mainMenu1.MenuItems.Add(this.menuItem2);
			//
			// menuExit
			//
			this.menuExit.Text = "Exit";
			this.menuExit.Click += new System.EventHandler(this.HandleMenuExitClick);
			//
			// menuItem2
			//
			this.menuItem2.MenuItems.Add(this.menuBoot);
			this.menuItem2.MenuItems.Add(this.menuStress);
			this.menuItem2.MenuItems.Add(this.menuItem5);
			this.menuItem2.MenuItems.Add(this.menuAbout);
			this.menuItem2.Text = "Menu";
			//
			// menuBoot
			//
			this.menuBoot.Text = "Apply speed at boot";
			this.menuBoot.Click += new System.EventHandler(this.HandleMenuBootClick);
			//
			// menuStress
			//
			this.menuStress.Text = "Stress CPU";
			this.menuStress.Click += new System.EventHandler(this.HandleMenuStressClick);
			//
			// menuItem5
			//
			this.menuItem5.Text = "-";
			//
			// menuAbout
			//
			this.menuAbout.Text = "About";
			this.menuAbout.Click += new System.EventHandler(this.HandleMenuAboutClick);
			//
			// lblCpuSpeed
			//
			this.lblCpuSpeed.Font = new System.Drawing.Font("Tahoma", 24F, System.Drawing.FontStyle.Regular);
			this.lblCpuSpeed.ForeColor = System.Drawing.Color.White;
			this.lblCpuSpeed.Location = new System.Drawing.Point(3, 18);
			this.lblCpuSpeed.Name = "lblCpuSpeed";
			this.lblCpuSpeed.Size = new System.Drawing.Size(126, 35);
			this.lblCpuSpeed.Text = "XXX";
			this.lblCpuSpeed.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
			//
			// lblMhz
			//
			this.lblMhz.Font = new System.Drawing.Font("Tahoma", 24F, System.Drawing.FontStyle.Regular);
			this.lblMhz.ForeColor = System.Drawing.Color.White;
			this.lblMhz.Location = new System.Drawing.Point(135, 18);
			this.lblMhz.Name = "lblMhz";
			this.lblMhz.Size = new System.Drawing.Size(74, 35);
			this.lblMhz.Text = "MHz";
			//
			// label1
			//
			this.label1.ForeColor = System.Drawing.Color.White;
			this.label1.Location = new System.Drawing.Point(3, 3);
			this.label1.Name = "label1";
			this.label1.Size = new System.Drawing.Size(234, 15);
			this.label1.Text = "Current CPU speed:";
			this.label1.TextAlign = System.Drawing.ContentAlignment.TopCenter;
			//
			// timerCpuFreq
			//
			this.timerCpuFreq.Interval = 250;
			this.timerCpuFreq.Tick += new System.EventHandler(this.timerCpuFreq_Tick);
			//
			// label3
			//
			this.label3.ForeColor = System.Drawing.Color.White;
			this.label3.Location = new System.Drawing.Point(3, 248);
			this.label3.Name = "label3";
			this.label3.Size = new System.Drawing.Size(234, 20);
			this.label3.Text = "Msm7kCpuSpeed by ZalvaLix";
			this.label3.TextAlign = System.Drawing.ContentAlignment.TopCenter;
			//
			// tbScale
			//
			this.tbScale.LargeChange = 1;
			this.tbScale.Location = new System.Drawing.Point(3, 96);
			this.tbScale.Name = "tbScale";
			this.tbScale.Size = new System.Drawing.Size(234, 28);
			this.tbScale.TabIndex = 26;
			this.tbScale.ValueChanged += new System.EventHandler(this.tbScale_ValueChanged);
			//
			// label7
			//
			this.label7.ForeColor = System.Drawing.Color.White;
			this.label7.Location = new System.Drawing.Point(3, 61);
			this.label7.Name = "label7";
			this.label7.Size = new System.Drawing.Size(234, 32);
			this.label7.Text = "Move the slider to pick your freq (tap the sides to make small steps):";
			//
			// lblBootStatus
			//
			this.lblBootStatus.Font = new System.Drawing.Font("Tahoma", 9F, System.Drawing.FontStyle.Italic);
			this.lblBootStatus.ForeColor = System.Drawing.Color.White;
			this.lblBootStatus.Location = new System.Drawing.Point(3, 185);
			this.lblBootStatus.Name = "lblBootStatus";
			this.lblBootStatus.Size = new System.Drawing.Size(234, 40);
			this.lblBootStatus.Text = "Configured to disable autoscaling and apply 998MHz frequency at startup.";
			//
			// pnlBlinker
			//
			this.pnlBlinker.Location = new System.Drawing.Point(205, 46);
			this.pnlBlinker.Name = "pnlBlinker";
			this.pnlBlinker.Size = new System.Drawing.Size(5, 5);
			//
			// btn604
			//
			this.btn604.BackColor = System.Drawing.Color.Gray;
			this.btn604.ForeColor = System.Drawing.Color.White;
			this.btn604.Location = new System.Drawing.Point(163, 134);
			this.btn604.Name = "btn604";
			this.btn604.Size = new System.Drawing.Size(72, 34);
			this.btn604.TabIndex = 0;
			this.btn604.Text = "604MHz";
			this.btn604.Click += new System.EventHandler(this.btn604_Click);
			//
			// label2
			//
			this.label2.ForeColor = System.Drawing.Color.White;
			this.label2.Location = new System.Drawing.Point(3, 129);
			this.label2.Name = "label2";
			this.label2.Size = new System.Drawing.Size(144, 44);
			this.label2.Text = "Special frequency that doesn\'t hang the device when unplugging AC:";
			//
			// label4
			//
			this.label4.BackColor = System.Drawing.Color.Black;
			this.label4.ForeColor = System.Drawing.Color.Red;
			this.label4.Location = new System.Drawing.Point(3, 225);
			this.label4.Name = "label4";
			this.label4.Size = new System.Drawing.Size(232, 16);
			this.label4.Text = "Only works on AC power!";
			this.label4.TextAlign = System.Drawing.ContentAlignment.TopCenter;
			//
			// btnEnableScaling
			//
			this.btnEnableScaling.BackColor = System.Drawing.Color.Gray;
			this.btnEnableScaling.ForeColor = System.Drawing.Color.White;
			this.btnEnableScaling.Location = new System.Drawing.Point(3, 271);
			this.btnEnableScaling.Name = "btnEnableScaling";
			this.btnEnableScaling.Size = new System.Drawing.Size(114, 34);
			this.btnEnableScaling.TabIndex = 1;
			this.btnEnableScaling.Text = "Enable scaling";
			this.btnEnableScaling.Click += new System.EventHandler(this.btnEnableScaling_Click);
			//
			// btnDisableScaling
			//
			this.btnDisableScaling.BackColor = System.Drawing.Color.Gray;
			this.btnDisableScaling.ForeColor = System.Drawing.Color.White;
			this.btnDisableScaling.Location = new System.Drawing.Point(123, 271);
			this.btnDisableScaling.Name = "btnDisableScaling";
			this.btnDisableScaling.Size = new System.Drawing.Size(114, 34);
			this.btnDisableScaling.TabIndex = 2;
			this.btnDisableScaling.Text = "Disable scaling";
			this.btnDisableScaling.Click += new System.EventHandler(this.btnDisableScaling_Click);
			//
			// MainForm
			//
			this.AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
			this.AutoScroll = true;
			this.BackColor = System.Drawing.Color.Black;
			this.ClientSize = new System.Drawing.Size(240, 308);
			this.Controls.Add(this.btnDisableScaling);
			this.Controls.Add(this.btnEnableScaling);
			this.Controls.Add(this.label4);
			this.Controls.Add(this.label2);
			this.Controls.Add(this.btn604);
			this.Controls.Add(this.pnlBlinker);
			this.Controls.Add(this.lblBootStatus);
			this.Controls.Add(this.label7);
			this.Controls.Add(this.tbScale);
			this.Controls.Add(this.label3);
			this.Controls.Add(this.label1);
			this.Controls.Add(this.lblMhz);
			this.Controls.Add(this.lblCpuSpeed);
			this.Menu = this.mainMenu1;
			this.Name = "MainForm";
			this.Text = "Msm7kCpuSpeed";
			this.Load += new System.EventHandler(this.MainForm_Load);
			this.Closing += new System.ComponentModel.CancelEventHandler(this.MainForm_Closing);
			this.ResumeLayout(false);
		}
		#endregion

		public MainForm()
		{
			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();
		}

		private void MainForm_Load(object sender, System.EventArgs e)
		{
			// be higher priority than the stress threads
			Thread.CurrentThread.Priority = ThreadPriority.Highest;

			try
			{
				// Initialize must succeed before any other library entry point is called; a false
				// return closes the form before the timer starts.
				if (!NativeMethods.Initialize())
				{
					MessageBox.Show("Could not initialize the Msm7kClockLib.dll library. Exiting.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button1);
					this.Close();
					return;
				}
			}
			catch (DllNotFoundException)
			{
				// A missing native DLL surfaces as DllNotFoundException on the first call; the
				// Close below calls Deinitialize again in MainForm_Closing, which catches it too.
				MessageBox.Show("Could not find Msm7kClockLib.dll. Exiting.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button1);
				this.Close();
				return;
			}

			uint iMinPerformanceLevel = NativeMethods.GetMinPerformanceLevel();
			uint iMaxPerformanceLevel = NativeMethods.GetMaxPerformanceLevel();

			// Zero from either call is treated as a failure, which means a real level 0 could
			// never be shown as a slider bound.
			if (iMinPerformanceLevel == 0 || iMaxPerformanceLevel == 0)
			{
				MessageBox.Show("Error retrieving min/max performance level. Exiting.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button1);
				this.Close();
				return;
			}

			// Minimum is set before Maximum; setting them the other way round could briefly leave
			// Maximum below Minimum.
			tbScale.Minimum = (int)iMinPerformanceLevel;
			tbScale.Maximum = (int)iMaxPerformanceLevel;

			// update the cpu frequency label 
			// (also update the slider value, since we moved from the cpu frequency - but suppress it because it will try to set the perflevel)
			UpdateCpuFrequency();

			// start the timer
			timerCpuFreq.Enabled = true;

			// see what the auto-scaling is set to at bootup
			UpdateAutoScalingStatus();

			// update menu items
			UpdateApplyAtBootLabels();
		}

		private void timerCpuFreq_Tick(object sender, System.EventArgs e)
		{
			UpdateCpuFrequency();
			UpdatePanelBlinker();
		}

		private void UpdateCpuFrequency()
		{
			uint speed = NativeMethods.GetFrequency();

			if (speed == 0)
			{
				timerCpuFreq.Enabled = false;
				MessageBox.Show("Error calculating the cpu frequency. Exiting.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button1);
				this.Close();
				return;
			}

			// just divide by 1000, might be 3 or 4 digits
			lblCpuSpeed.Text =  "" + Math.Round((double)speed / 1000, 1);

			// also update the track bar
			if (tbScale.Enabled)
			{
                // used to suppress the freq change from setting the slider value
                _suppressFreqUpdate = true;

                // The reported level is clamped into the slider range because assigning an
                // out-of-range Value to a TrackBar throws.
                uint iCurrentPerformanceLevel = NativeMethods.GetCurrentPerformanceLevel();
                if (iCurrentPerformanceLevel < (uint)tbScale.Minimum)
					tbScale.Value = tbScale.Minimum;
				else if (iCurrentPerformanceLevel > (uint)tbScale.Maximum)
					tbScale.Value = tbScale.Maximum;
				else
					tbScale.Value = (int)iCurrentPerformanceLevel;

				// Reset only after the assignment so the ValueChanged raised by it sees the flag
				// still set.
				_suppressFreqUpdate = false;
			}

		}

		/// <summary>
		/// Exit the app
		/// </summary>
		private void HandleMenuExitClick(object sender, System.EventArgs e)
		{
			this.Close();
		}

		/// <summary>
		/// Show the about box
		/// </summary>
		private void HandleMenuAboutClick(object sender, System.EventArgs e)
		{
			MessageBox.Show("This little app reads the CPU speed every 250ms and shows it on screen. " +
				            "It does this on the lowest level possible. It bypasses any dlls and calculates this " +
							"from the CLK registers of the main MSM7k processor directly. " +
							"Note that overclock is AT YOUR OWN RISK.\n\n" +
							" - ZalvaLix", "About");
		}

		/// <summary>
		/// Start or stop the stress threads
		/// </summary>
		private void HandleMenuStressClick(object sender, System.EventArgs e)
		{
			if (menuStress.Checked)
			{
				_stressThreads.Stop();
			}
			else
			{
				_stressThreads.Start();
			}
			menuStress.Checked = !menuStress.Checked;
		}

		private void MainForm_Closing(object sender, System.ComponentModel.CancelEventArgs e)
		{
			// stop the timer
			timerCpuFreq.Enabled = false;

			// a Close in MainForm_Load would have Mono's Form set this menu again on the destroyed window
			this.Menu = null;

			// deinitialize
			try
			{
				NativeMethods.Deinitialize();
			}
			catch (DllNotFoundException)
			{
				// the library was never found, so there is nothing to deinitialize
			}
		}

		private void btnEnableScaling_Click(object sender, System.EventArgs e)
		{
			if (!NativeMethods.EnableFrequencyScaling())
			{
				MessageBox.Show("Error enabling frequency scaling!");
			}
			else
			{
				// put the current speed back into label immediately
				UpdateCpuFrequency();
			}

			// update UI and config
			UpdateAutoScalingStatus();
		}

		private void btnDisableScaling_Click(object sender, System.EventArgs e)
		{
			if (!NativeMethods.DisableFrequencyScaling())
			{
				MessageBox.Show("Error disabling frequency scaling!");
			}
			else
			{
				// put the current speed back into label immediately
				UpdateCpuFrequency();
			}

			// update UI and config
			UpdateAutoScalingStatus();
		}

		private void UpdateAutoScalingStatus()
		{
			tbScale.Enabled = !NativeMethods.IsFrequencyScalingEnabled();
		}

        /// <summary>
        /// Fires both for user moves and for programmatic assignments, including the one from
        /// btn604_Click.
        /// </summary>
        private void tbScale_ValueChanged(object sender, System.EventArgs e)
        {
            // don't do this if we're just updating freqs with the slider off
            if (_suppressFreqUpdate)
            {
                // When suppressed this calls UpdateCpuFrequency again, which sets the flag again;
                // the change is not repeated because a second assignment of the same Value raises
                // no event.
                UpdateCpuFrequency();
                return;
            }

            // set the performance level immediately
            if (!NativeMethods.SetPerformanceLevel((uint)tbScale.Value))
            {
                MessageBox.Show("Error setting performance level " + tbScale.Value);
            }
            else
            {
                UpdateCpuFrequency();
            }
        }

        private void UpdatePanelBlinker()
        {
            if (pnlBlinker.BackColor != Color.White)
                pnlBlinker.BackColor = Color.White;
            else
                pnlBlinker.BackColor = Color.Black;
        }

		/// <summary>
		/// Toggles on the combined state: a registry value without a shortcut, or a shortcut
		/// without the value, counts as not configured and is added again.
		/// </summary>
		private void HandleMenuBootClick(object sender, System.EventArgs e)
		{
			if (IsConfiguredForBoot())
			{
				// remove entry to auto-apply at boot
				if (!DeconfigureForBoot())
				{
					MessageBox.Show("Failed removing auto-apply at boot. Couldn't update registry or create shortcut.", "Error");
				}
			}
			else
			{
				// add entry to auto-apply at boot
				if (!ConfigureForBoot(tbScale.Value))
				{
					MessageBox.Show("Failed configuring auto-apply at boot. Couldn't write to registry or create shortcut.", "Error");
				}
			}

			// update the labels
			UpdateApplyAtBootLabels();
		}

		/// <summary>
		/// Gets the startup shortcut path.
		/// </summary>
		/// <returns></returns>
		private string GetStartupShortcutPath()
		{
			return Path.Combine(NativeMethods.GetSpecialFolderPath(NativeMethods.SpecialFolders.Startup, true), "Msm7kAutoCpuSpeed.lnk");
		}

		/// <summary>
		/// Gets the path to the Msm7kAutoCpuSpeed.exe, relative to this app
		/// </summary>
		private string GetStartupAppPath()
		{
			return Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "Msm7kAutoCpuSpeed.exe");
		}

		/// <summary>
		/// Determines whether this app is configured for boot.
		/// 
		/// Checks the registry for the config key and shortcut in the 
		/// startup folder.
		/// </summary>
		private bool IsConfiguredForBoot()
		{
			// Any stored level of 0 or below reads as not configured.
			return (GetConfiguredForBootLevel() > 0);
		}

		/// <summary>
		/// Returns what performance level were configuring for boot.
		/// </summary>
		/// <returns>Performance level, or 0 if ConfigureForBoot not set with proper registry params and shortcut in startup folder</returns>
		private int GetConfiguredForBootLevel()
		{
			// check the registry
			RegistryKey keySoftware = Registry.LocalMachine.OpenSubKey(AppRegKey);
			// OpenSubKey returns null when the key is absent, which is the normal state before
			// boot setup was ever used.
			if (keySoftware == null)
			{
				return 0;
			}

			try
			{
				object level = keySoftware.GetValue("AutoPerformanceLevel");
				
				// check for shortcut
				if (!File.Exists(GetStartupShortcutPath()))
				{
					return 0;
				}

				// Only a DWORD value comes back as int; a value of another registry type is
				// ignored.
				if (level != null && level is int)
				{
					return (int)level; // this should be our custom perf level
				}

				// not configured
				return 0;
			}
			finally
			{
				// close registry
				keySoftware.Close();
			}
		}

		/// <summary>
		/// Configures this app to run at boot with specified performance level.
		/// </summary>
		/// <param name="performanceLevel">Performance level.</param>
		/// <returns>True if successful.</returns>
		private bool ConfigureForBoot(int performanceLevel)
		{
			// write registry entry
			RegistryKey keySoftware = Registry.LocalMachine.CreateSubKey(AppRegKey);
			// Stored as DWORD so GetConfiguredForBootLevel reads it back as int.
			keySoftware.SetValue("AutoPerformanceLevel", performanceLevel, RegistryValueKind.DWord);
			keySoftware.Close();

			// delete any previous shortcut
			if (File.Exists(GetStartupShortcutPath()))
			{
				// Any older shortcut is removed first so the new one is written fresh at the same
				// path.
				File.Delete(GetStartupShortcutPath());
			}

			// create shortcut in start up dir
			return NativeMethods.CreateShortcut(GetStartupShortcutPath(), GetStartupAppPath());
		}

		/// <summary>
		/// Deconfigures this app from running on boot.
		/// </summary>
		/// <returns></returns>
		private bool DeconfigureForBoot()
		{
			// remove the key
			RegistryKey keySoftware = Registry.LocalMachine.CreateSubKey(AppRegKey);
			// The false argument means an absent value is not an error.
			keySoftware.DeleteValue("AutoPerformanceLevel", false);
			keySoftware.Close();

			// delete shortcut
			if (File.Exists(GetStartupShortcutPath()))
			{
				File.Delete(GetStartupShortcutPath());
			}

			return true;
		}

		/// <summary>
		/// Update labels
		/// </summary>
		private void UpdateApplyAtBootLabels()
		{
			if (IsConfiguredForBoot())
			{
				menuBoot.Text = "Disable apply at boot";
				lblBootStatus.Text = "Currently configured to disable autoscaling and apply performance level " + GetConfiguredForBootLevel() + " at startup.";
			}
			else
			{
				menuBoot.Text = "Apply speed at boot";
				lblBootStatus.Text = "Currently not automatically applying cpu frequency at startup.";
			}
		}

		private void btn604_Click(object sender, System.EventArgs e)
		{
			// Sets the slider directly, so the level is applied through tbScale_ValueChanged; 31
			// must lie within the Minimum and Maximum read from the library or the assignment
			// throws.
			tbScale.Value = 31;
		}

	}
}

/*
 * Three full-screen Windows CE forms for entering a client activation key. ActivationForm takes
 * the key either typed or scanned. Holding a scan-trigger key starts the scanner through _handler,
 * and releasing it stops the scanner. A good read fills the text box and runs the same path as
 * pressing Activate. In the shown code, every activation attempt opens InvalidActivationKey as a
 * modal dialog, and ActivationKeyAccepted is a similar confirmation screen. All three forms repeat
 * the same Windows Mobile and Motorola layout changes and paint Background.gif stretched over the
 * screen.
 */
using System;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Windows.Forms;

namespace DCC_Validation
{
	/// <summary>
	/// Main activation screen. Its key handlers, scanner callback and buttons all funnel into
	/// btn_Activate_Click or btn_Cancel_Click.
	/// </summary>
	public class ActivationForm : System.Windows.Forms.Form

	{
		private System.ComponentModel.IContainer components;

		private Label lbl_TerminalSN;
		private Label label_2;
		private TextBox txtBox_ActivationKey;
		private Button btn_Activate;
		private Button btn_Cancel;
		private Label label3;
		private Label lbl_AppVersion;
		private Label lbl_AppName;
		private Label label1;
		private Galsavio.Communication.Center.Client.StatusBar.StatusBar statusBar1;

		//Software Input Panel (SIP) object
		Microsoft.WindowsCE.Forms.InputPanel _inputPanel;

		/// <summary>
		/// Scanner wrapper. It is created and enabled in the constructor, started and stopped by
		/// the trigger-key handlers, and released in ActivationForm_Closing.
		/// </summary>
		Galsavio.Communication.Center.Client.GalsavioScanner.GalsavioScannerHandler _handler;

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			if (disposing)
			{
				if (components != null) components.Dispose();
			}
			base.Dispose(disposing);
		}

		#region Windows Forms Designer generated code

		/// <summary>
		/// Lays the form out for a 240x320 client area. FormOnKeyDown and FormOnKeyUp are attached
		/// to the text box, both buttons and the form itself, so trigger and Enter keys are seen
		/// whichever of them has focus.
		/// </summary>
		private void InitializeComponent()
		{
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(ActivationForm));
			this.lbl_TerminalSN = new Label();
			this.label_2 = new Label();
			this.txtBox_ActivationKey = new TextBox();
			this.btn_Activate = new Button();
			this.btn_Cancel = new Button();


			this.label3 = new Label();
			this.lbl_AppVersion = new Label();
			this.lbl_AppName = new Label();
			this.label1 = new Label();
			// 
			// statusBar1
			// 
			this.statusBar1 = new Galsavio.Communication.Center.Client.StatusBar.StatusBar();
			this.SuspendLayout();
			this.statusBar1.Location = new System.Drawing.Point(0, 295);
			this.statusBar1.Name = "statusBar1";
			this.statusBar1.Size = new System.Drawing.Size(240, 25);
			this.statusBar1.TabIndex = 24;


			this.lbl_TerminalSN.Location = new Point(11, 139);
			this.lbl_TerminalSN.Name = "lbl_TerminalSN";
			this.lbl_TerminalSN.Size = new Size(217, 19);
			this.lbl_TerminalSN.Text = "Terminal SN: ";
			this.lbl_TerminalSN.TextAlign = ContentAlignment.TopCenter;
			// 
			// label_2
			// 
			this.label_2.Font = new Font("Tahoma", 10, FontStyle.Bold);
			this.label_2.Location = new Point(31, 182);
			this.label_2.Name = "label_2";
			this.label_2.Size = new Size(177, 19);
			this.label_2.Text = "Enter Activation Key";
			this.label_2.TextAlign = ContentAlignment.TopCenter;
			// 
			// txtBox_ActivationKey
			// 
			this.txtBox_ActivationKey.ForeColor = SystemColors.ControlText;
			this.txtBox_ActivationKey.Location = new Point(5, 204);
			this.txtBox_ActivationKey.Name = "txtBox_ActivationKey";
			this.txtBox_ActivationKey.Size = new Size(230, 23);
			this.txtBox_ActivationKey.TabIndex = 7;
			this.txtBox_ActivationKey.KeyDown += new KeyEventHandler(FormOnKeyDown);
			this.txtBox_ActivationKey.KeyUp += new KeyEventHandler(FormOnKeyUp);
			// 
			// btn_Activate
			// 
			this.btn_Activate.BackColor = System.Drawing.Color.White;
			this.btn_Activate.Font = new Font("Tahoma", 10, FontStyle.Bold);
			this.btn_Activate.Location = new Point(5, 233);
			this.btn_Activate.Name = "btn_Activate";
			this.btn_Activate.Size = new Size(111, 46);
			this.btn_Activate.TabIndex = 12;
			this.btn_Activate.Text = "Activate";
			this.btn_Activate.Click += new EventHandler(btn_Activate_Click);
			this.btn_Activate.KeyUp +=new KeyEventHandler(FormOnKeyUp);
			this.btn_Activate.KeyDown +=new KeyEventHandler(FormOnKeyDown);
			// 
			// btn_Cancel
			// 
			this.btn_Cancel.BackColor = System.Drawing.Color.White;
			this.btn_Cancel.Font = new Font("Tahoma", 10, FontStyle.Bold);
			this.btn_Cancel.Location = new Point(123, 233);
			this.btn_Cancel.Name = "btn_Cancel";
			this.btn_Cancel.Size = new Size(112, 46);
			this.btn_Cancel.TabIndex = 13;
			this.btn_Cancel.Text = "Cancel";
			this.btn_Cancel.Click += new EventHandler(btn_Cancel_Click);
			this.btn_Cancel.KeyUp +=new KeyEventHandler(FormOnKeyUp);
			this.btn_Cancel.KeyDown +=new KeyEventHandler(FormOnKeyDown);
			// 
			// label3
			// 
			this.label3.BackColor = System.Drawing.Color.White;
			this.label3.Font = new Font("Tahoma", 10f, FontStyle.Bold);
			this.label3.Location = new Point(146, 33);
			this.label3.Name = "label3";
			this.label3.Size = new Size(82, 20);
			this.label3.Text = "Activation";
			this.label3.TextAlign = ContentAlignment.TopCenter;
			// 
			// lbl_AppVersion
			// 
			this.lbl_AppVersion.BackColor = System.Drawing.Color.White;
			this.lbl_AppVersion.Location = new Point(11, 119);
			this.lbl_AppVersion.Name = "lbl_AppVersion";
			this.lbl_AppVersion.Size = new Size(217, 19);
			this.lbl_AppVersion.Text = "Application Version: ";
			this.lbl_AppVersion.TextAlign = ContentAlignment.TopCenter;
			// 
			// lbl_AppName
			// 
			this.lbl_AppName.Location = new Point(11, 99);
			this.lbl_AppName.Name = "lbl_AppName";
			this.lbl_AppName.Size = new Size(217, 19);
			this.lbl_AppName.Text = "Application name: ";
			this.lbl_AppName.TextAlign = ContentAlignment.TopCenter;
			// 
			// label1
			// 
			this.label1.Font = new Font("Tahoma", 16f, FontStyle.Bold);
			this.label1.Location = new Point(11, 59);
			this.label1.Name = "label1";
			this.label1.Size = new Size(217, 32);
			this.label1.Text = "Client activation";
			this.label1.TextAlign = ContentAlignment.TopCenter;
			// 
			// ActivationForm
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(96f, 96f);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
			this.AutoScroll = true;
			this.BackColor = Color.White;
			this.ClientSize = new Size(240, 320);
			this.ControlBox = false;
			this.Controls.Add(statusBar1);
			this.Controls.Add(this.label1);
			this.Controls.Add(this.lbl_AppVersion);
			this.Controls.Add(this.lbl_AppName);
			this.Controls.Add(this.label3);
			this.Controls.Add(this.btn_Cancel);
			this.Controls.Add(this.btn_Activate);
			this.Controls.Add(this.txtBox_ActivationKey);
			this.Controls.Add(this.label_2);
			this.Controls.Add(this.lbl_TerminalSN);
			this.FormBorderStyle = FormBorderStyle.None;
			this.Icon = ((System.Drawing.Icon) (resources.GetObject("$this.Icon")));

			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "ActivationForm";
			this.Text = "Sample Client Validation";
			this.Closing += new System.ComponentModel.CancelEventHandler(this.ActivationForm_Closing);
			this.KeyUp += new KeyEventHandler(FormOnKeyUp);
			this.KeyDown +=new KeyEventHandler(FormOnKeyDown);
			this.ResumeLayout(false);

		}
		#endregion

		/// <summary>
		/// This is the constructor of the activation form
		/// You have to set the terminal serial number and application name/version.
		/// </summary>
		public ActivationForm(string executePath)
		{
			InitializeComponent();
			
			// On Windows Mobile the form is made borderless and maximized, with no menu or control
			// box.
			if(Galsavio.Communication.Center.Client.Device.DeviceInformation.IsWindowsMobile)
			{
				this.FormBorderStyle = FormBorderStyle.None;
				this.WindowState = FormWindowState.Maximized;
				this.Menu = null;
				this.ControlBox = false;
			}

			// On Motorola devices the status bar is widened to 324. Every other control moves
			// right by 40, except label3, which moves by 65; for example, lbl_TerminalSN goes from
			// x=11 to x=51.
			if(Galsavio.Communication.Center.Client.Device.DeviceInformation.IsMotorola)
			{
				this.statusBar1.Size = new Size(324, this.statusBar1.Size.Height);
				foreach (Control compToTranslate in Controls)
				{
					if(compToTranslate.Name != "statusBar1")
					{
						if(compToTranslate.Name != "label3")
						{
							compToTranslate.Location = new Point(compToTranslate.Location.X + 40, compToTranslate.Location.Y);
						}
						else
						{
							compToTranslate.Location = new Point(compToTranslate.Location.X + 65, compToTranslate.Location.Y);
						}
					}
				}
             
			}

			this.Focus();

			// Each value is appended to the prefix text set in InitializeComponent, so the label
			// reads "Terminal SN: " followed by the serial number.
			this.lbl_TerminalSN.Text += Galsavio.Communication.Center.Client.Device.DeviceSerialNumber.GetSerialNumber();
			this.lbl_AppName.Text += Galsavio.Communication.Center.Client.Device.DeviceApplicationInformation.GetApplicationName(executePath);
			this.lbl_AppVersion.Text += Galsavio.Communication.Center.Client.Device.DeviceApplicationInformation.GetCurrentVersion(executePath);

			//initiate scanner for more usability
			_handler = new Galsavio.Communication.Center.Client.GalsavioScanner.GalsavioScannerHandler();
			// The callback may arrive on a non-UI thread, which is why _handler_GoodReadEvent
			// checks InvokeRequired.
			_handler.GoodReadEvent += new Galsavio.Communication.Center.Client.GalsavioScanner.GalsavioLaserEventHandler(_handler_GoodReadEvent);
			_handler.EnableScanner();
		}

		public static bool ActivateClient(string activationKey)
		{
			return false;
		}

		/// <summary>
		/// One-shot timer handler. It unhooks, stops and disposes the firing timer before running
		/// the Activate path, so that path runs once per timer.
		/// </summary>
		private void t_Tick(Object sender, EventArgs e)
		{

			Timer t;

			t = (Timer)sender;
			t.Tick -= new EventHandler(t_Tick);
			t.Enabled = false;
			t.Dispose();

			this.btn_Activate_Click(this, e);
		}

		private void _handler_GoodReadEvent(Galsavio.Communication.Center.Client.GalsavioScanner.LaserEventArgs goodReadEventArgs)
		{
			// BeginInvoke re-queues this same method with the same arguments on the UI thread,
			// where InvokeRequired is false and the else branch does the work.
			if(this.InvokeRequired)
			{
				//Need this so that VB can call to change from worker thread to main thread.
				//this can't be done if you are reading from main thread (like autodiscard), and setting txtbox (also main thread)
				this.BeginInvoke(new Galsavio.Communication.Center.Client.GalsavioScanner.GalsavioLaserEventHandler(_handler_GoodReadEvent),new object[]{goodReadEventArgs});
			}
			else
			{
				this.txtBox_ActivationKey.Text = goodReadEventArgs.Barcode;
				this.txtBox_ActivationKey.Focus();
				this.txtBox_ActivationKey.SelectAll();
				// A scanned barcode is acted on at once, as if Activate had been pressed.
				this.btn_Activate_Click(this, System.EventArgs.Empty);
			}
		}

		/// <summary>
		/// If F1 created the soft input panel, it is turned off and released here. Setting
		/// DialogResult then ends ShowDialog when the form is shown modally.
		/// </summary>
		private void btn_Cancel_Click(object sender, System.EventArgs e)
		{
			//detach the input panel
			if (_inputPanel != null)
			{
				_inputPanel.Enabled = false;
				_inputPanel.Dispose();
				_inputPanel = null;
			}

			this.DialogResult = DialogResult.Cancel;
		}

		private void btn_Activate_Click(object sender, System.EventArgs e)
		{
			// Every call shows InvalidActivationKey modally and disposes it after it closes. The
			// dialog is resized to 324x324 only when the working area is exactly 324 pixels wide.
			using (InvalidActivationKey invActKey = new InvalidActivationKey())
			{
				if (Screen.PrimaryScreen.WorkingArea.Width == 324)
				{
					invActKey.Size  = new Size(324, 324);
				}
				invActKey.ShowDialog();
			}
		}

		/// <summary>
		/// Reloads Background.gif on every paint from the folder of the executing assembly's first
		/// module. The whole image is stretched to the screen bounds. A missing file makes the
		/// Bitmap constructor throw during painting.
		/// </summary>
		protected override void OnPaint(PaintEventArgs e) 
		{
			using (Image img = new Bitmap(Path.Combine(
				Path.GetDirectoryName(Assembly.GetExecutingAssembly().GetModules()[0].FullyQualifiedName),
				"Background.gif"))) 
			{

				e.Graphics.DrawImage(
					img,
					Screen.PrimaryScreen.Bounds,
					new Rectangle(0, 0, img.Width, img.Height),
					GraphicsUnit.Pixel);
			}
		}

		private void FormOnKeyDown(Object sender, KeyEventArgs e)
		{
			// Key values 42 and 193 are treated as the scan trigger. FormOnKeyUp stops the scanner
			// and re-adds exactly these four KeyDown handlers, so the two lists must be kept
			// matching.
			if (e.KeyValue == 42 || e.KeyValue == 193)
			{
				//cleanow also there is no events coming from controls while waiting for a bacode from laser,
				//scale, mobility 2D
				txtBox_ActivationKey.KeyDown -= new KeyEventHandler(FormOnKeyDown);
				this.KeyDown -= new KeyEventHandler(FormOnKeyDown);
				btn_Activate.KeyDown -= new KeyEventHandler(FormOnKeyDown);
				btn_Cancel.KeyDown -= new KeyEventHandler(FormOnKeyDown);
					
				// Marking the key handled keeps the trigger key from being processed further by
				// the control.
				_handler.StartScanner(0); //timeout is unlimited(ie,0, not null)
				e.Handled = true;
			}
			else if (e.KeyCode == Keys.F1)
			{
				// F1 toggles the soft input panel. The first press creates it already enabled, and
				// later presses flip Enabled.
				if(_inputPanel == null)
				{
					_inputPanel = new Microsoft.WindowsCE.Forms.InputPanel();
					_inputPanel.Enabled = true;
				}
				else
				{
					_inputPanel.Enabled = !_inputPanel.Enabled;
				}
			}
			else if (e.KeyCode == Keys.Escape)
			{
				// Escape clears the key only when it comes from the text box and the box is not
				// already empty.
				if (sender.Equals(this.txtBox_ActivationKey) && this.txtBox_ActivationKey.Text.Length > 0)
				{
					this.txtBox_ActivationKey.Text = "";
				}
			}
				
		}

		/// <summary>
		/// Reuses the F1 branch of FormOnKeyDown by passing it a synthetic F1 key event.
		/// </summary>
		private void btn_SIP_Click(object sender, EventArgs e)
		{
			FormOnKeyDown(sender, new KeyEventArgs(Keys.F1));
		}

		private void FormOnKeyUp(Object sender, KeyEventArgs e)
		{
			// Releasing the trigger key ends the scan and re-attaches the KeyDown handlers removed
			// in FormOnKeyDown, so the next trigger press can start a scan again.
			if ((e.KeyValue == 42) || (e.KeyValue == 193))
			{
			
				_handler.StopScanner();

				this.txtBox_ActivationKey.KeyDown += new KeyEventHandler(FormOnKeyDown);
				this.KeyDown +=new KeyEventHandler(FormOnKeyDown);
				btn_Activate.KeyDown +=new KeyEventHandler(FormOnKeyDown);
				btn_Cancel.KeyDown +=new KeyEventHandler(FormOnKeyDown);
			}
			else if (e.KeyCode == Keys.Return)
			{
				// Enter acts on key up. It activates from the Activate button or the text box and
				// cancels from the Cancel button; from the form itself it does nothing.
				if (sender.Equals(this.btn_Activate))
				{
					btn_Activate_Click(this, e);
				}
				else if (sender.Equals(btn_Cancel))
				{
					btn_Cancel_Click(this, e);
				}
				else if (sender.Equals(this.txtBox_ActivationKey))
				{
					btn_Activate_Click(this, e);
				}
			}
		}

		/// <summary>
		/// Unhooks the good-read callback, disables the scanner and disposes it. Any exception is
		/// swallowed so the form still closes.
		/// </summary>
		private void ActivationForm_Closing(object sender, System.ComponentModel.CancelEventArgs e)
		{
			if(_handler != null)
			{
				try
				{
					_handler.GoodReadEvent -= new Galsavio.Communication.Center.Client.GalsavioScanner.GalsavioLaserEventHandler(_handler_GoodReadEvent);
					_handler.DisableScanner();
					_handler.Dispose();
				}
				catch{}
			}
		}
	}

	/// <summary>
	/// Modal error screen opened by ActivationForm.btn_Activate_Click. Clicking OK or releasing
	/// Enter on the button or the form closes it.
	/// </summary>
	internal class InvalidActivationKey : System.Windows.Forms.Form
	{
		private System.ComponentModel.IContainer components;

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			if (disposing)
			{
				if (components != null) components.Dispose();
			}
			base.Dispose(disposing);
		}

		internal InvalidActivationKey()
		{
			InitializeComponent();
			
			if(Galsavio.Communication.Center.Client.Device.DeviceInformation.IsWindowsMobile)
			{
				this.FormBorderStyle = FormBorderStyle.None;
				this.WindowState = FormWindowState.Maximized;
				this.Menu = null;
				this.ControlBox = false;
			}

			// Same Motorola shift as ActivationForm: +40 for most controls and +65 for label3,
			// with statusBar1 only widened.
			if(Galsavio.Communication.Center.Client.Device.DeviceInformation.IsMotorola)
			{
				this.statusBar1.Size = new Size(324, this.statusBar1.Size.Height);
				foreach (Control compToTranslate in Controls)
				{
					if(compToTranslate.Name != "statusBar1")
					{
						if(compToTranslate.Name != "label3")
						{
							compToTranslate.Location = new Point(compToTranslate.Location.X + 40, compToTranslate.Location.Y);
						}
						else
						{
							compToTranslate.Location = new Point(compToTranslate.Location.X + 65, compToTranslate.Location.Y);
						}
					}
				}
             
			}
		}

		protected override void OnPaint(PaintEventArgs e) 
		{
			using (Image img = new Bitmap(Path.Combine(
				Path.GetDirectoryName(Assembly.GetExecutingAssembly().GetModules()[0].FullyQualifiedName),
				"Background.gif"))) 
			{

				e.Graphics.DrawImage(
					img,
					Screen.PrimaryScreen.Bounds,
					new Rectangle(0, 0, img.Width, img.Height),
					GraphicsUnit.Pixel);
			}
		}

		private void btn_OK_Click(object sender, System.EventArgs e)
		{
			this.Close();
		}

		/// <summary>
		/// Wired to both btn_OK and the form, so Enter closes the dialog whichever has focus.
		/// </summary>
		private void FormOnKeyUp(Object sender, KeyEventArgs e)
		{
			if (e.KeyCode == Keys.Return)
			{
				btn_OK_Click(this, e);
			}
		}

		#region Windows Forms Designer generated code
		/// <summary>
		/// Only label2, btn_OK, label3 and statusBar1 are created. The constructor's Motorola loop
		/// therefore moves just label2, btn_OK and label3.
		/// </summary>
		private void InitializeComponent()
		{
			this.label2 = new System.Windows.Forms.Label();
			this.btn_OK = new System.Windows.Forms.Button();
			this.label3 = new System.Windows.Forms.Label();
			this.statusBar1 = new Galsavio.Communication.Center.Client.StatusBar.StatusBar();
			this.SuspendLayout();
			// 
			// label2
			// 
			this.label2.Font = new System.Drawing.Font("Tahoma", 14F, System.Drawing.FontStyle.Bold);
			this.label2.ForeColor = System.Drawing.Color.DarkRed;
			this.label2.Location = new System.Drawing.Point(0, 99);
			this.label2.Name = "label2";
			this.label2.Size = new System.Drawing.Size(238, 35);
			this.label2.Text = "Invalid Activation Key";
			this.label2.TextAlign = System.Drawing.ContentAlignment.TopCenter;
			// 
			// btn_OK
			// 
			this.btn_OK.BackColor = System.Drawing.Color.White;
			this.btn_OK.Font = new System.Drawing.Font("Tahoma", 10F, System.Drawing.FontStyle.Bold);
			this.btn_OK.Location = new System.Drawing.Point(5, 220);
			this.btn_OK.Name = "btn_OK";
			this.btn_OK.Size = new System.Drawing.Size(230, 60);
			this.btn_OK.TabIndex = 4;
			this.btn_OK.Text = "Enter - Continue";
			this.btn_OK.Click += new System.EventHandler(this.btn_OK_Click);
			this.btn_OK.KeyUp += new KeyEventHandler(FormOnKeyUp);
			// 
			// label3
			// 
			this.label3.BackColor = System.Drawing.Color.White;
			this.label3.Font = new System.Drawing.Font("Tahoma", 10F, System.Drawing.FontStyle.Bold);
			this.label3.Location = new System.Drawing.Point(146, 33);
			this.label3.Name = "label3";
			this.label3.Size = new System.Drawing.Size(87, 20);
			this.label3.Text = "Activation";
			this.label3.TextAlign = System.Drawing.ContentAlignment.TopCenter;
			// 
			// statusBar1
			// 
			this.statusBar1.Location = new System.Drawing.Point(0, 295);
			this.statusBar1.Name = "statusBar1";
			this.statusBar1.Size = new System.Drawing.Size(240, 25);
			this.statusBar1.TabIndex = 6;
			// 
			// InvalidActivationKey
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
			this.AutoScroll = true;
			this.ClientSize = new System.Drawing.Size(240, 320);
			this.ControlBox = false;
			this.Controls.Add(this.statusBar1);
			this.Controls.Add(this.label3);
			this.Controls.Add(this.btn_OK);
			this.Controls.Add(this.label2);
			this.BackColor = System.Drawing.Color.White;
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
			this.MaximizeBox = false;
			this.Name = "InvalidActivationKey";
			this.Text = "ActivationKeyAccepted";
			this.KeyUp += new KeyEventHandler(FormOnKeyUp);
			this.ResumeLayout(false);

		}
		#endregion

		private System.Windows.Forms.Label label2;
		private System.Windows.Forms.Button btn_OK;
		private System.Windows.Forms.Label label3;
		private Galsavio.Communication.Center.Client.StatusBar.StatusBar statusBar1;

	}

	/// <summary>
	/// Confirmation screen with the same structure as InvalidActivationKey: Continue or Enter
	/// closes it.
	/// </summary>
	internal class ActivationKeyAccepted : System.Windows.Forms.Form
	{
		private System.ComponentModel.IContainer components;

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			if (disposing)
			{
				if (components != null) components.Dispose();
			}
			base.Dispose(disposing);
		}

		#region Windows Forms Designer generated code
		/// <summary>
		/// The status bar and client area are 239 wide here rather than 240.
		/// </summary>
		private void InitializeComponent()
		{
			this.label2 = new System.Windows.Forms.Label();
			this.btn_OK = new System.Windows.Forms.Button();
			this.label3 = new System.Windows.Forms.Label();
			this.statusBar1 = new Galsavio.Communication.Center.Client.StatusBar.StatusBar();
			this.SuspendLayout();
			// 
			// label2
			// 
			this.label2.Font = new System.Drawing.Font("Tahoma", 16F, System.Drawing.FontStyle.Bold);
			this.label2.Location = new System.Drawing.Point(11, 80);
			this.label2.Name = "label2";
			this.label2.Size = new System.Drawing.Size(217, 53);
			this.label2.Text = "Activation key accepted";
			this.label2.TextAlign = System.Drawing.ContentAlignment.TopCenter;
			// 
			// btn_OK
			// 
			this.btn_OK.BackColor = System.Drawing.Color.White;
			this.btn_OK.Font = new System.Drawing.Font("Tahoma", 10F, System.Drawing.FontStyle.Bold);
			this.btn_OK.Location = new System.Drawing.Point(5, 230);
			this.btn_OK.Name = "btn_OK";
			this.btn_OK.Size = new System.Drawing.Size(230, 60);
			this.btn_OK.TabIndex = 4;
			this.btn_OK.Text = "Continue";
			this.btn_OK.Click += new System.EventHandler(this.btn_OK_Click);
			this.btn_OK.KeyUp += new KeyEventHandler(FormOnKeyUp);
			// 
			// label3
			// 
			this.label3.BackColor = System.Drawing.Color.White;
			this.label3.Font = new System.Drawing.Font("Tahoma", 10F, System.Drawing.FontStyle.Bold);
			this.label3.Location = new System.Drawing.Point(146, 33);
			this.label3.Name = "label3";
			this.label3.Size = new System.Drawing.Size(87, 20);
			this.label3.Text = "Activation";
			this.label3.TextAlign = System.Drawing.ContentAlignment.TopCenter;
			// 
			// statusBar1
			// 
			this.statusBar1.Location = new System.Drawing.Point(0, 295);
			this.statusBar1.Name = "statusBar1";
			this.statusBar1.Size = new System.Drawing.Size(239, 25);
			this.statusBar1.TabIndex = 6;
			// 
			// ActivationKeyAccepted
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
			this.AutoScroll = true;
			this.ClientSize = new System.Drawing.Size(239, 320);
			this.ControlBox = false;
			this.Controls.Add(this.statusBar1);
			this.Controls.Add(this.label3);
			this.Controls.Add(this.btn_OK);
			this.Controls.Add(this.label2);
			this.BackColor = System.Drawing.Color.White;
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
			this.MaximizeBox = false;
			this.Name = "ActivationKeyAccepted";
			this.Text = "ActivationKeyAccepted";
			this.KeyUp += new KeyEventHandler(FormOnKeyUp);
			this.ResumeLayout(false);

		}
		#endregion

		/// <summary>
		/// Applies the same Windows Mobile and Motorola adjustments as the other two forms.
		/// </summary>
		internal ActivationKeyAccepted()
		{
			InitializeComponent();
			
			if(Galsavio.Communication.Center.Client.Device.DeviceInformation.IsWindowsMobile)
			{
				this.FormBorderStyle = FormBorderStyle.None;
				this.WindowState = FormWindowState.Maximized;
				this.Menu = null;
				this.ControlBox = false;
			}

			if(Galsavio.Communication.Center.Client.Device.DeviceInformation.IsMotorola)
			{
				this.statusBar1.Size = new Size(324, this.statusBar1.Size.Height);
				foreach (Control compToTranslate in Controls)
				{
					if(compToTranslate.Name != "statusBar1")
					{
						if(compToTranslate.Name != "label3")
						{
							compToTranslate.Location = new Point(compToTranslate.Location.X + 40, compToTranslate.Location.Y);
						}
						else
						{
							compToTranslate.Location = new Point(compToTranslate.Location.X + 65, compToTranslate.Location.Y);
						}
					}
				}
             
			}
		}

		protected override void OnPaint(PaintEventArgs e) 
		{
			using (Image img = new Bitmap(Path.Combine(
				Path.GetDirectoryName(Assembly.GetExecutingAssembly().GetModules()[0].FullyQualifiedName),
				"Background.gif"))) 
			{

				e.Graphics.DrawImage(
					img,
					Screen.PrimaryScreen.Bounds,
					new Rectangle(0, 0, img.Width, img.Height),
					GraphicsUnit.Pixel);
			}
		}

		private void btn_OK_Click(object sender, System.EventArgs e)
		{
			this.Close();
		}

		/// <summary>
		/// Enter released on btn_OK or on the form closes the screen through btn_OK_Click.
		/// </summary>
		private void FormOnKeyUp(Object sender, KeyEventArgs e)
		{
			if (e.KeyCode == Keys.Return)
			{
				btn_OK_Click(this, e);
			}
		}

		private System.Windows.Forms.Label label2;
		private System.Windows.Forms.Button btn_OK;
		private System.Windows.Forms.Label label3;
		private Galsavio.Communication.Center.Client.StatusBar.StatusBar statusBar1;
	}

}

/*
 * Runs a Windows Forms tool that lists instruments on the network, reads their firmware versions
 * and uploads newer firmware from a firmware pack. Instruments come from a network search or from
 * typed addresses and are kept in _instruments. UpdateTable turns each Instrument into one table
 * row per firmware item, and each row's Tag points back at its Instrument. Check versions queries
 * each instrument, then TableCheckVersionNumbers colours and ticks the rows; Upgrade uploads the
 * ticked rows one at a time. These calls run on the UI thread, and SetStatusText and SetProgress
 * pump messages, so Abort and the progress timer are driven through _currentInst, _bAbortUpgrade
 * and _UpgradeEta.
 */
using System;
using System.Net.Sockets;
using System.Resources;
using System.Management;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Drawing;
using System.Collections;
using System.ComponentModel; 
using System.Windows.Forms;
using System.Reflection;
using System.Security.Cryptography;

namespace FirmwareUpgrade
{
	/// <summary>
	/// Main form for the firmware upgrade utility
	/// </summary>
	public class MainForm : Form
	{
		#region Instance Fields

		/// <summary>
		/// Pack file passed to LoadFirmwareAssembly in OnLoad; if it fails to load, the form still
		/// runs on default data but upgrading stays disabled.
		/// </summary>
		private const string FIRMWARE_DLL	= "firmware.dll";
		/// <summary>
		/// Set on every Instrument before search, check and upgrade; the password is re-read from
		/// txtPassword each time, so an edited password applies to the next operation.
		/// </summary>
		private const string USER_NAME		= "upgrade";
		/// <summary>
		/// Empty status means no problem; TableCheckVersionNumbers treats any non-empty Status text
		/// as needing attention, so a successful check must set exactly this value.
		/// </summary>
		private const string STATUS_OK		= "";
		/// <summary>
		/// Help pane width in pixels; ShowHelp grows or shrinks the whole form by this amount.
		/// </summary>
		private const int INSTRUCTIONS_WIDTH = 304;

		/// <summary>
		/// Start of the RTF help document, up to the indented product list; GetRtfHelpText appends
		/// product names after it, so it must not close the document.
		/// </summary>
		private const string RTF_INTRO = 
			@"{\rtf1\ansi\ansicpg1252\deff0\deflang2057{\fonttbl{\f0\fswiss\fprq2\fcharset0 " +
			@"Arial;}{\f1\fnil\fcharset0 Microsoft Sans Serif;}}" +

			@"
\viewkind4\uc1\pard\nowidctlpar\ri-7\lang1033\f0\fs20 This program will upgrade the firmware in " +
			@"the following Tortavik instruments:\par
\pard\nowidctlpar\li284\ri-7 ";

		private const string RTF_INSTRUMENTS = 
			@"1455A Tortavik FRA\par
1451A Tortavik FRA\par
Tortavik FRA1MHz\par
Tortavik FRA300kHz\par
Tortavik PSTAT1MS\par
";

		/// <summary>
		/// Ends each product-name line appended by GetRtfHelpText.
		/// </summary>
		private const string RTF_INSTRUMENT_SUFFIX = @"\par
";

		/// <summary>
		/// Numbered steps plus the closing brace of the RTF document, so it must be appended last.
		/// </summary>
		private const string RTF_INSTRUCTIONS = @"\pard\nowidctlpar\fi-284\li284\ri-7\tx284\par
1.\tab Reboot the equipment, and wait for it to power up. (Power light on " +
			@"solid.)\par
2. \tab Click the \b Search\b0  button to attempt to find instruments on the network.\par
3. \tab If the instruments are not found, select them from the \b IP address\b0  box " +
			@"or enter the addresses, and click \b Add instrument \b0 to add them to the list.\par
4. \tab Enter the firmware upgrade \b Password\b0 . (The default password  is 'tortavik')\par
5. \tab Click the \b Check versions \b0 button to connect to the instruments and find " +
			@"out the present firmware versions.\par
6. \tab Ensure the firmware items to be upgraded are ticked in the \b Upgrade \b0 " +
			@"column of the table.\par
7. \tab Click the \b Upgrade \b0 button, and wait for it to complete. Do not reboot the instrument until instructed to do so.\par
8. \tab Reboot the instrument, and after the power light stops flashing, click the " +
			@"\b Check versions \b0 button to confirm the upgrade was successful.\par
\pard\nowidctlpar\ri-7\par
It may be necessary to upgrade a second time depending on the versions of firmware initially in an instrument.\par
\pard\lang2057\f1\fs17\par
}
\0";

		#region Win Form Instance fields

		/// <summary>
		/// Each value is used as a sub-item index, so the order must match the order the column
		/// headers are added in InitializeComponent.
		/// </summary>
		private enum TableColumns {Upgrade, Address, Type, FirmwareName, OldVer, NewVer, Status}

		private System.Windows.Forms.Label label1;
		private System.Windows.Forms.TextBox txtPassword;
		private System.Windows.Forms.ColumnHeader IpAddress;
		private System.Windows.Forms.ColumnHeader Type;
		private System.Windows.Forms.ColumnHeader Firmware;
		private System.Windows.Forms.ColumnHeader Status;
		private System.Windows.Forms.Button cmdAddInstrument;
		private System.Windows.Forms.ComboBox cboIpAddress;
		private System.Windows.Forms.Button cmdSearch;
		private FirmwareUpgrade.ListViewEx lstInstruments;
		private System.Windows.Forms.Button cmdCheck;
		private System.ComponentModel.IContainer components;
		private System.Windows.Forms.ColumnHeader PresentVer;
		private System.Windows.Forms.ColumnHeader UpgradeVer;
		private System.Windows.Forms.Button cmdUpgrade;
		private System.Windows.Forms.StatusBar staUpgradeStatus;
		private System.Windows.Forms.StatusBarPanel statusText;
		private System.Windows.Forms.StatusBarPanel Progress;
		private System.Windows.Forms.ProgressBar prgUpgradeProgress;
		private System.Windows.Forms.ColumnHeader Upgrade;
		private System.Windows.Forms.Label label2;
		private System.Windows.Forms.Label labRebootInfo;
		private System.Windows.Forms.Button cmdClear;
		private System.Windows.Forms.PictureBox pictureBox1;
		private System.Windows.Forms.Button cmdAbort;
		private System.Windows.Forms.Panel panMain;
		private System.Windows.Forms.RichTextBox rtfInstructions;
		private System.Windows.Forms.Button cmdHelp;
		private System.Windows.Forms.Label labUpToDate;
		private System.Windows.Forms.Label label4;
		private System.Windows.Forms.Label labNeedsChecking;
		private System.Windows.Forms.Label labUpgradeRequired;
		private System.Windows.Forms.Panel panTableKey;
		private System.Windows.Forms.Panel panel1;
		/// <summary>
		/// Ticks every 200 ms while an upload or the finalising wait is being timed.
		/// </summary>
		private System.Windows.Forms.Timer tmrProgress;

		#endregion

		/// <summary>
		/// Source of products, firmware specs and firmware files; built from defaults when the pack
		/// can't be loaded.
		/// </summary>
		private Firmware _firmware;
		/// <summary>
		/// Expected length in seconds of the timed phase; above zero means a phase is running,
		/// which both tmrProgress_Tick and MainForm_Closing test.
		/// </summary>
		private double _UpgradeEta;
		/// <summary>
		/// False while timing an upload, true while timing the wait after the uploads; only in the
		/// second phase does reaching the estimate stop the timer and ask for a reboot.
		/// </summary>
		private bool _RebootTimer;
		private InstrumentCollection _instruments = new InstrumentCollection();
		/// <summary>
		/// Instrument whose identify or upload call is under way; null at other times, which is how
		/// Abort and closing know whether there is anything to abort.
		/// </summary>
		private Instrument _currentInst;
		/// <summary>
		/// Kept in UTC so local clock changes don't distort the elapsed time.
		/// </summary>
		private DateTime _UpgradeStart = DateTime.UtcNow;
		/// <summary>
		/// Set by Abort or on close; the check and upgrade loops test it after each row or
		/// instrument and stop.
		/// </summary>
		private bool _bAbortUpgrade = false;
		/// <summary>
		/// True only when the pack loaded; it gates the checkboxes and the Upgrade button.
		/// </summary>
		private bool _bFirmwareDllExists = false;
		/// <summary>
		/// Matches the initial layout, where the help pane is already visible.
		/// </summary>
		private bool _bShowHelp = true;
		
		#endregion

		/// <summary>
		/// Constructor
		/// </summary>
		public MainForm()
		{
			InitializeComponent();
		}
        
		#region Windows Form Designer generated code
        
		/// <summary>
		/// Dispose method
		/// </summary>
		/// <param name="disposing"></param>
		protected override void Dispose( bool disposing )
		{
			// Components are only disposed from an explicit Dispose call, not when finalising.
			if( disposing )
			{
				if(components != null)
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		/// <summary>
		/// Initialises visual components
		/// </summary>
		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
			System.Resources.ResourceManager resources = new System.Resources.ResourceManager(typeof(MainForm));
			this.cmdUpgrade = new System.Windows.Forms.Button();
			this.label1 = new System.Windows.Forms.Label();
			this.txtPassword = new System.Windows.Forms.TextBox();
			this.lstInstruments = new FirmwareUpgrade.ListViewEx();
			this.Upgrade = new System.Windows.Forms.ColumnHeader();
			this.IpAddress = new System.Windows.Forms.ColumnHeader();
			this.Type = new System.Windows.Forms.ColumnHeader();
			this.Firmware = new System.Windows.Forms.ColumnHeader();
			this.PresentVer = new System.Windows.Forms.ColumnHeader();
			this.UpgradeVer = new System.Windows.Forms.ColumnHeader();
			this.Status = new System.Windows.Forms.ColumnHeader();
			this.cmdAddInstrument = new System.Windows.Forms.Button();
			this.cboIpAddress = new System.Windows.Forms.ComboBox();
			this.cmdSearch = new System.Windows.Forms.Button();
			this.cmdCheck = new System.Windows.Forms.Button();
			this.labRebootInfo = new System.Windows.Forms.Label();
			this.staUpgradeStatus = new System.Windows.Forms.StatusBar();
			this.statusText = new System.Windows.Forms.StatusBarPanel();
			this.Progress = new System.Windows.Forms.StatusBarPanel();
			this.prgUpgradeProgress = new System.Windows.Forms.ProgressBar();
			this.tmrProgress = new System.Windows.Forms.Timer(this.components);
			this.label2 = new System.Windows.Forms.Label();
			this.cmdClear = new System.Windows.Forms.Button();
			this.pictureBox1 = new System.Windows.Forms.PictureBox();
			this.cmdAbort = new System.Windows.Forms.Button();
			this.panMain = new System.Windows.Forms.Panel();
			this.panel1 = new System.Windows.Forms.Panel();
			this.panTableKey = new System.Windows.Forms.Panel();
			this.labNeedsChecking = new System.Windows.Forms.Label();
			this.label4 = new System.Windows.Forms.Label();
			this.labUpToDate = new System.Windows.Forms.Label();
			this.labUpgradeRequired = new System.Windows.Forms.Label();
			this.cmdHelp = new System.Windows.Forms.Button();
			this.rtfInstructions = new System.Windows.Forms.RichTextBox();
			((System.ComponentModel.ISupportInitialize)(this.statusText)).BeginInit();
			((System.ComponentModel.ISupportInitialize)(this.Progress)).BeginInit();
			this.panMain.SuspendLayout();
			this.panel1.SuspendLayout();
			this.panTableKey.SuspendLayout();
			this.SuspendLayout();
			// 
			// cmdUpgrade
			// 
			this.cmdUpgrade.Anchor = (System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right);
			this.cmdUpgrade.Location = new System.Drawing.Point(552, 0);
			this.cmdUpgrade.Name = "cmdUpgrade";
			this.cmdUpgrade.Size = new System.Drawing.Size(104, 23);
			this.cmdUpgrade.TabIndex = 7;
			this.cmdUpgrade.Text = "Upgrade";
			this.cmdUpgrade.Click += new System.EventHandler(this.cmdUpgrade_Click);
			// 
			// label1
			// 
			this.label1.Anchor = (System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right);
			this.label1.AutoSize = true;
			this.label1.Location = new System.Drawing.Point(272, 101);
			this.label1.Name = "label1";
			this.label1.Size = new System.Drawing.Size(66, 16);
			this.label1.TabIndex = 2;
			this.label1.Text = "IP Address :";
			// 
			// txtPassword
			// 
			this.txtPassword.Location = new System.Drawing.Point(72, 0);
			this.txtPassword.Name = "txtPassword";
			this.txtPassword.Size = new System.Drawing.Size(80, 20);
			this.txtPassword.TabIndex = 4;
			this.txtPassword.Text = "tortavik";
			// 
			// lstInstruments
			// 
			this.lstInstruments.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
			this.lstInstruments.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
																							  this.Upgrade,
																							  this.IpAddress,
																							  this.Type,
																							  this.Firmware,
																							  this.PresentVer,
																							  this.UpgradeVer,
																							  this.Status});
			this.lstInstruments.GridLines = true;
			this.lstInstruments.HeaderStyle = System.Windows.Forms.ColumnHeaderStyle.Nonclickable;
			this.lstInstruments.Location = new System.Drawing.Point(8, 128);
			this.lstInstruments.Name = "lstInstruments";
			this.lstInstruments.Size = new System.Drawing.Size(648, 248);
			this.lstInstruments.TabIndex = 6;
			this.lstInstruments.View = System.Windows.Forms.View.Details;
			this.lstInstruments.ItemCheck += new System.Windows.Forms.ItemCheckEventHandler(this.lstInstruments_ItemCheck);
			// 
			// Upgrade
			// 
			this.Upgrade.Text = "Upgrade";
			this.Upgrade.TextAlign = System.Windows.Forms.HorizontalAlignment.Center;
			// 
			// IpAddress
			// 
			this.IpAddress.Text = "IP address";
			this.IpAddress.Width = 100;
			// 
			// Type
			// 
			this.Type.Text = "Type";
			// 
			// Firmware
			// 
			this.Firmware.Text = "Firmware";
			this.Firmware.Width = 95;
			// 
			// PresentVer
			// 
			this.PresentVer.Text = "Present version";
			this.PresentVer.Width = 95;
			// 
			// UpgradeVer
			// 
			this.UpgradeVer.Text = "Upgrade version";
			this.UpgradeVer.Width = 95;
			// 
			// Status
			// 
			this.Status.Text = "Status";
			this.Status.Width = 95;
			// 
			// cmdAddInstrument
			// 
			this.cmdAddInstrument.Anchor = (System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right);
			this.cmdAddInstrument.Location = new System.Drawing.Point(552, 96);
			this.cmdAddInstrument.Name = "cmdAddInstrument";
			this.cmdAddInstrument.Size = new System.Drawing.Size(104, 23);
			this.cmdAddInstrument.TabIndex = 3;
			this.cmdAddInstrument.Text = "Add instrument";
			this.cmdAddInstrument.Click += new System.EventHandler(this.cmdAddInstrument_Click);
			// 
			// cboIpAddress
			// 
			this.cboIpAddress.Anchor = (System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right);
			this.cboIpAddress.Items.AddRange(new object[] {
															  "ModuLab slot 1 : 169.254.254.10",
															  "ModuLab slot 2 : 169.254.254.11",
															  "ModuLab slot 3 : 169.254.254.12",
															  "ModuLab slot 4 : 169.254.254.13",
															  "ModuLab slot 5 : 169.254.254.14",
															  "ModuLab slot 6 : 169.254.254.15",
															  "ModuLab slot 7 : 169.254.254.16",
															  "ModuLab slot 8 : 169.254.254.17",
															  "145x slot 1 : 169.254.255.20",
															  "145x slot 2 : 169.254.255.21",
															  "145x slot 3 : 169.254.255.22",
															  "145x slot 4 : 169.254.255.23",
															  "145x slot 5 : 169.254.255.24",
															  "145x slot 6 : 169.254.255.25",
															  "145x slot 7 : 169.254.255.26",
															  "145x slot 8 : 169.254.255.27"});
			this.cboIpAddress.Location = new System.Drawing.Point(336, 96);
			this.cboIpAddress.MaxDropDownItems = 20;
			this.cboIpAddress.Name = "cboIpAddress";
			this.cboIpAddress.Size = new System.Drawing.Size(208, 21);
			this.cboIpAddress.TabIndex = 2;
			this.cboIpAddress.Text = "Select from list or enter other address";
			this.cboIpAddress.KeyPress += new System.Windows.Forms.KeyPressEventHandler(this.cboIpAddress_KeyPress);
			// 
			// cmdSearch
			// 
			this.cmdSearch.Location = new System.Drawing.Point(8, 96);
			this.cmdSearch.Name = "cmdSearch";
			this.cmdSearch.Size = new System.Drawing.Size(104, 23);
			this.cmdSearch.TabIndex = 0;
			this.cmdSearch.Text = "Search";
			this.cmdSearch.Click += new System.EventHandler(this.cmdSearch_Click);
			// 
			// cmdCheck
			// 
			this.cmdCheck.Location = new System.Drawing.Point(160, 0);
			this.cmdCheck.Name = "cmdCheck";
			this.cmdCheck.Size = new System.Drawing.Size(104, 23);
			this.cmdCheck.TabIndex = 5;
			this.cmdCheck.Text = "Check versions";
			this.cmdCheck.Click += new System.EventHandler(this.cmdCheck_Click);
			// 
			// labRebootInfo
			// 
			this.labRebootInfo.Anchor = (System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right);
			this.labRebootInfo.Font = new System.Drawing.Font("Microsoft Sans Serif", 12F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
			this.labRebootInfo.Location = new System.Drawing.Point(272, 0);
			this.labRebootInfo.Name = "labRebootInfo";
			this.labRebootInfo.Size = new System.Drawing.Size(160, 24);
			this.labRebootInfo.TabIndex = 19;
			this.labRebootInfo.Text = " Do not reboot.";
			this.labRebootInfo.TextAlign = System.Drawing.ContentAlignment.TopCenter;
			this.labRebootInfo.Visible = false;
			// 
			// staUpgradeStatus
			// 
			this.staUpgradeStatus.Location = new System.Drawing.Point(0, 440);
			this.staUpgradeStatus.Name = "staUpgradeStatus";
			this.staUpgradeStatus.Panels.AddRange(new System.Windows.Forms.StatusBarPanel[] {
																								 this.statusText,
																								 this.Progress});
			this.staUpgradeStatus.ShowPanels = true;
			this.staUpgradeStatus.Size = new System.Drawing.Size(968, 22);
			this.staUpgradeStatus.TabIndex = 20;
			this.staUpgradeStatus.DrawItem += new System.Windows.Forms.StatusBarDrawItemEventHandler(this.staUpgradeStatus_DrawItem);
			// 
			// statusText
			// 
			this.statusText.Width = 400;
			// 
			// Progress
			// 
			this.Progress.AutoSize = System.Windows.Forms.StatusBarPanelAutoSize.Spring;
			this.Progress.Style = System.Windows.Forms.StatusBarPanelStyle.OwnerDraw;
			this.Progress.Width = 552;
			// 
			// prgUpgradeProgress
			// 
			this.prgUpgradeProgress.Location = new System.Drawing.Point(8, 8);
			this.prgUpgradeProgress.Name = "prgUpgradeProgress";
			this.prgUpgradeProgress.TabIndex = 21;
			// 
			// tmrProgress
			// 
			this.tmrProgress.Interval = 200;
			this.tmrProgress.Tick += new System.EventHandler(this.tmrProgress_Tick);
			// 
			// label2
			// 
			this.label2.AutoSize = true;
			this.label2.Location = new System.Drawing.Point(8, 4);
			this.label2.Name = "label2";
			this.label2.Size = new System.Drawing.Size(60, 16);
			this.label2.TabIndex = 22;
			this.label2.Text = "Password :";
			// 
			// cmdClear
			// 
			this.cmdClear.Location = new System.Drawing.Point(128, 96);
			this.cmdClear.Name = "cmdClear";
			this.cmdClear.Size = new System.Drawing.Size(104, 23);
			this.cmdClear.TabIndex = 1;
			this.cmdClear.Text = "Clear list";
			this.cmdClear.Click += new System.EventHandler(this.cmdClear_Click);
			// 
			// pictureBox1
			// 
			this.pictureBox1.BackColor = System.Drawing.Color.White;
			this.pictureBox1.Dock = System.Windows.Forms.DockStyle.Top;
			this.pictureBox1.Image = ((System.Drawing.Image)(resources.GetObject("pictureBox1.Image")));
			this.pictureBox1.Location = new System.Drawing.Point(0, 0);
			this.pictureBox1.Name = "pictureBox1";
			this.pictureBox1.Size = new System.Drawing.Size(664, 88);
			this.pictureBox1.SizeMode = System.Windows.Forms.PictureBoxSizeMode.CenterImage;
			this.pictureBox1.TabIndex = 24;
			this.pictureBox1.TabStop = false;
			// 
			// cmdAbort
			// 
			this.cmdAbort.Anchor = (System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right);
			this.cmdAbort.Location = new System.Drawing.Point(440, 0);
			this.cmdAbort.Name = "cmdAbort";
			this.cmdAbort.Size = new System.Drawing.Size(104, 23);
			this.cmdAbort.TabIndex = 8;
			this.cmdAbort.Text = "Abort";
			this.cmdAbort.Click += new System.EventHandler(this.cmdAbort_Click);
			// 
			// panMain
			// 
			this.panMain.AutoScroll = true;
			this.panMain.AutoScrollMinSize = new System.Drawing.Size(640, 0);
			this.panMain.Controls.Add(this.cboIpAddress);
			this.panMain.Controls.Add(this.panel1);
			this.panMain.Controls.Add(this.panTableKey);
			this.panMain.Controls.Add(this.cmdHelp);
			this.panMain.Controls.Add(this.pictureBox1);
			this.panMain.Controls.Add(this.label1);
			this.panMain.Controls.Add(this.lstInstruments);
			this.panMain.Controls.Add(this.cmdClear);
			this.panMain.Controls.Add(this.cmdAddInstrument);
			this.panMain.Controls.Add(this.cmdSearch);
			this.panMain.Dock = System.Windows.Forms.DockStyle.Fill;
			this.panMain.Location = new System.Drawing.Point(0, 0);
			this.panMain.Name = "panMain";
			this.panMain.Size = new System.Drawing.Size(664, 440);
			this.panMain.TabIndex = 25;
			// 
			// panel1
			// 
			this.panel1.Anchor = (((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left) 
				| System.Windows.Forms.AnchorStyles.Right));
			this.panel1.Controls.Add(this.cmdUpgrade);
			this.panel1.Controls.Add(this.cmdAbort);
			this.panel1.Controls.Add(this.label2);
			this.panel1.Controls.Add(this.txtPassword);
			this.panel1.Controls.Add(this.cmdCheck);
			this.panel1.Controls.Add(this.labRebootInfo);
			this.panel1.Location = new System.Drawing.Point(0, 384);
			this.panel1.Name = "panel1";
			this.panel1.Size = new System.Drawing.Size(664, 24);
			this.panel1.TabIndex = 31;
			// 
			// panTableKey
			// 
			this.panTableKey.Anchor = (((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left) 
				| System.Windows.Forms.AnchorStyles.Right));
			this.panTableKey.Controls.Add(this.labNeedsChecking);
			this.panTableKey.Controls.Add(this.label4);
			this.panTableKey.Controls.Add(this.labUpToDate);
			this.panTableKey.Controls.Add(this.labUpgradeRequired);
			this.panTableKey.Location = new System.Drawing.Point(0, 416);
			this.panTableKey.Name = "panTableKey";
			this.panTableKey.Size = new System.Drawing.Size(664, 20);
			this.panTableKey.TabIndex = 30;
			// 
			// labNeedsChecking
			// 
			this.labNeedsChecking.BackColor = System.Drawing.Color.Orange;
			this.labNeedsChecking.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
			this.labNeedsChecking.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
			this.labNeedsChecking.Location = new System.Drawing.Point(472, 0);
			this.labNeedsChecking.Name = "labNeedsChecking";
			this.labNeedsChecking.Size = new System.Drawing.Size(184, 20);
			this.labNeedsChecking.TabIndex = 28;
			this.labNeedsChecking.Text = "Attention required";
			this.labNeedsChecking.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
			// 
			// label4
			// 
			this.label4.AutoSize = true;
			this.label4.Location = new System.Drawing.Point(8, 4);
			this.label4.Name = "label4";
			this.label4.Size = new System.Drawing.Size(59, 16);
			this.label4.TabIndex = 27;
			this.label4.Text = "Table key :";
			this.label4.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
			// 
			// labUpToDate
			// 
			this.labUpToDate.BackColor = System.Drawing.Color.LightGreen;
			this.labUpToDate.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
			this.labUpToDate.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
			this.labUpToDate.Location = new System.Drawing.Point(72, 0);
			this.labUpToDate.Name = "labUpToDate";
			this.labUpToDate.Size = new System.Drawing.Size(184, 20);
			this.labUpToDate.TabIndex = 26;
			this.labUpToDate.Text = "Firmware is up to date";
			this.labUpToDate.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
			// 
			// labUpgradeRequired
			// 
			this.labUpgradeRequired.BackColor = System.Drawing.SystemColors.Window;
			this.labUpgradeRequired.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
			this.labUpgradeRequired.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
			this.labUpgradeRequired.Location = new System.Drawing.Point(272, 0);
			this.labUpgradeRequired.Name = "labUpgradeRequired";
			this.labUpgradeRequired.Size = new System.Drawing.Size(184, 20);
			this.labUpgradeRequired.TabIndex = 29;
			this.labUpgradeRequired.Text = "Firmware upgrade required";
			this.labUpgradeRequired.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
			// 
			// cmdHelp
			// 
			this.cmdHelp.Anchor = (System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right);
			this.cmdHelp.Location = new System.Drawing.Point(600, 8);
			this.cmdHelp.Name = "cmdHelp";
			this.cmdHelp.Size = new System.Drawing.Size(56, 56);
			this.cmdHelp.TabIndex = 25;
			this.cmdHelp.Text = "Hide\nhelp";
			this.cmdHelp.Click += new System.EventHandler(this.cmdHelp_Click);
			// 
			// rtfInstructions
			// 
			this.rtfInstructions.BackColor = System.Drawing.SystemColors.Info;
			this.rtfInstructions.Dock = System.Windows.Forms.DockStyle.Right;
			this.rtfInstructions.Location = new System.Drawing.Point(664, 0);
			this.rtfInstructions.Name = "rtfInstructions";
			this.rtfInstructions.Size = new System.Drawing.Size(INSTRUCTIONS_WIDTH, 440);
			this.rtfInstructions.TabIndex = 26;
			this.rtfInstructions.Text = "";
			// 
			// MainForm
			// 
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.AutoScroll = true;
			this.ClientSize = new System.Drawing.Size(968, 462);
			this.Controls.Add(this.prgUpgradeProgress);
			this.Controls.Add(this.panMain);
			this.Controls.Add(this.rtfInstructions);
			this.Controls.Add(this.staUpgradeStatus);
			this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
			this.MinimumSize = new System.Drawing.Size(640, 320);
			this.Name = "MainForm";
			this.Text = "Tortavik firmware upgrader";
			this.Closing += new System.ComponentModel.CancelEventHandler(this.MainForm_Closing);
			this.Closed += new System.EventHandler(this.MainForm_Closed);
			((System.ComponentModel.ISupportInitialize)(this.statusText)).EndInit();
			((System.ComponentModel.ISupportInitialize)(this.Progress)).EndInit();
			this.panMain.ResumeLayout(false);
			this.panel1.ResumeLayout(false);
			this.panTableKey.ResumeLayout(false);
			this.ResumeLayout(false);

		}
		#endregion

		/// <summary>
		/// Main entry point for the application
		/// </summary>
		[STAThread]
		private static void Main()
		{
			Application.EnableVisualStyles();
			// Runs the message loop until the form closes; MainForm_Closed also calls
			// Application.Exit.
			Application.Run(new MainForm());
		}

		/// <summary>
		/// Called when the window has loaded
		/// </summary>
		protected override void OnLoad(EventArgs e)
		{
			base.OnLoad (e);

			//Load the firmware pack.
			try
			{
				// If loading throws, the catch swaps in a default Firmware, so the title, help
				// text and version checks still work.
				_firmware = new Firmware();
				_firmware.LoadFirmwareAssembly(FIRMWARE_DLL);
				// Reached only when the load succeeded.
				_bFirmwareDllExists = true;
			}
			catch(Exception)
			{
				string error = "The file 'Firmware.dll' could not be loaded. You will not be able to upgrade your firmware." +
							 "\nPlease download the Firmware Upgrade utility from www.instrument-vendor.example"; 
							
				MessageBox.Show(this, error, this.Text, 
					MessageBoxButtons.OK, MessageBoxIcon.Error);
				_firmware = new Firmware();

				// Defaults keep Products and PackVersion usable for the rest of OnLoad and for
				// checking.
				_firmware.CreateDefaults();
			}
			this.Text = string.Format("{0} {1}", this.Text, _firmware.PackVersion);

			FormatWindowForVisualStyles(this);

			// Asks the list to show the Upgrade column at position Count - 2, which is 5 with
			// seven columns, just before Status.
			lstInstruments.SetColumnPosition((int)TableColumns.Upgrade, lstInstruments.Columns.Count - 2);

			// With the table empty, this enables Search, Clear and Add and leaves Check and
			// Upgrade disabled.
			LockInterface(false);
			
			rtfInstructions.Clear();
			rtfInstructions.Rtf = GetRtfHelpText();
		}

		/// <summary>
		/// Search button has been clicked
		/// </summary>
		private void cmdSearch_Click(object sender, EventArgs e)
		{
			try
			{
				LockInterface(true);
				labRebootInfo.Visible = false;

				SetStatusText("Searching for Instruments");

				// Read before the search, so that when nothing is found the user can be told which
				// networks are still getting an address.
				string[] connectingNetworks = InstrumentFinder.GetConnectingNetworks();
				
				//FindAllInstruments
				InstrumentFinder finder = new InstrumentFinder();
				InstrumentInfo[] array = finder.FindAllInstruments();

				//Add to collection.
				_instruments.Clear();
				// Checkboxes stay hidden until a version check succeeds, since only then are there
				// firmware rows to tick.
				lstInstruments.CheckBoxes = false;
				// Replaces the whole collection, so instruments added by hand are dropped.
				foreach(InstrumentInfo inst in array)
				{
					Instrument i = new Instrument();
					i.Address = inst.Address;
					i.User = USER_NAME;
					i.Password = txtPassword.Text;
					_instruments.Add(i);
				}
				UpdateTable();

				int c = array.Length;
				SetStatusText(string.Format("Search complete. {0} Instrument{1} found", 
					c, Plural(c)));

				// Only shown when nothing was found and at least one network is still connecting.
				if((0 == c) && (0 != connectingNetworks.Length))
				{
					StringBuilder sb = new StringBuilder();
					sb.Append("No instruments were detected on the network.\n" +
								"The following networks are still acquiring IP addresses:\n");
					foreach(string network in connectingNetworks)
					{ 
						sb.Append(string.Format("   {0}\n", network));
					}
					sb.Append("Please wait 30 seconds, and try searching again.");
					MessageBox.Show(this, sb.ToString(), this.Text, 
						MessageBoxButtons.OK, MessageBoxIcon.Information);
				}
			}
			catch(Exception ex)
			{
				Console.WriteLine(ex.Message);
				MessageBox.Show(this, "There was an error searching for instruments.",
					this.Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
			}
			finally
			{
				// Runs after errors too, so the buttons always come back; Check becomes available
				// once rows exist.
				LockInterface(false);
			}
		}

		/// <summary>
		/// Clear button has been clicked
		/// </summary>
		private void cmdClear_Click(object sender, EventArgs e)
		{
			// Table and collection are cleared together so row lookups and Contains see the same
			// empty state; LockInterface then disables Check and Upgrade.
			lstInstruments.Items.Clear();
			_instruments.Clear();
			lstInstruments.CheckBoxes = false;
			LockInterface(false);
			labRebootInfo.Visible = false;
		}

		/// <summary>
		/// Add instrument button has been clicked
		/// </summary>
		private void cmdAddInstrument_Click(object sender, EventArgs e)
		{
			// Locked for the duration and unlocked in finally, which also recomputes Check and
			// Upgrade for the new row count.
			LockInterface(true);
			string inputText = cboIpAddress.Text;
			try
			{
				// Takes the first four dot-separated groups of one to three digits anywhere in the
				// text, so a list entry with a label before the colon yields just the address; the
				// groups are not range checked.
				string addrPattern = @"\b\d{1,3}\.\d{1,3}\.\d{1,3}\.\d{1,3}\b";
				Match match = Regex.Match(inputText, addrPattern);
				if(!match.Success)
				{
					string error = "Please enter a valid IP address. E.g 192.168.1.123\nOr select one of the default IP addresses from the list.";
					MessageBox.Show(this, error, this.Text, 
						MessageBoxButtons.OK, MessageBoxIcon.Information);
				}
				else
				{
					//Add to collection.
					inputText = match.Value;
					// An address already in the collection is ignored without a message.
					if(!_instruments.Contains(inputText))
					{
						Instrument i = new Instrument();
						i.Address = inputText;
						i.User = USER_NAME;
						i.Password = txtPassword.Text;
						i.Status = STATUS_OK;
						_instruments.Add(i);
						// Adds or refreshes only this instrument's rows rather than rebuilding the
						// table.
						UpdateTable(i);
					}
				}
			}
			catch(Exception)
			{
				MessageBox.Show(this, "There was an error adding the instrument to the table.", 
					this.Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
			}
			finally
			{
				LockInterface(false);
			}
		}

		/// <summary>
		/// Check versions button has been clicked
		/// </summary>
		private void cmdCheck_Click(object sender, EventArgs e)
		{
			try
			{
				// Cleared first so an earlier abort request can't stop this run at the first
				// instrument.
				_bAbortUpgrade = false;
				LockInterface(true);
				labRebootInfo.Visible = false;

				//Get instruments found in the table
				InstrumentCollection insts = new InstrumentCollection();
				// An instrument with several firmware items has several rows sharing one Tag;
				// Contains skips the later rows, so each instrument is checked once and maps to
				// its first row.
				Hashtable itemMap = new Hashtable();
				foreach(ListViewItem item in lstInstruments.Items)
				{
					Instrument inst = (Instrument)item.Tag; 
					if(!insts.Contains(inst))
					{
						insts.Add(inst);
						itemMap.Add(inst, item);
					}
				}

				//Identify them, and add the details to the table.
				for(int i=0; i<insts.Count; i++)
				{
					Instrument inst = insts[i];
					// Credentials are refreshed so a changed password applies to this check.
					inst.User = USER_NAME;
					inst.Password = txtPassword.Text;
					SetListItemText((ListViewItem)itemMap[inst], TableColumns.Status, "Searching");

					SetStatusText(string.Format("Checking firmware versions for '{0}'", 
						inst.Address));
					try
					{
						_currentInst = inst;
						// Fills in the instrument's product type and firmware versions by matching
						// against the pack's products.
						inst.IdentifyProduct(_firmware.Products);
						inst.Status = STATUS_OK;
						// Checkboxes appear once any instrument answers, and only if the pack
						// loaded.
						lstInstruments.CheckBoxes = _bFirmwareDllExists;
					}
					catch(Instrument.InstrumentException ex)
					{
						// Instrument errors show their own message in Status; any other error
						// shows a generic word.
						inst.Status = ex.Message;
					}
					catch(Exception ex)
					{
						Console.WriteLine(ex.Message);
						inst.Status = "Error";
					}
					finally
					{
						_currentInst = null;
					}
					// Redraws this instrument's rows straight away, so firmware rows appear as
					// each instrument finishes.
					UpdateTable(inst);
					// Progress counts instruments: with four instruments, after the second it is
					// 100 * 2 / 4 = 50.
					SetProgress((int)(100.0 * (i+1) / insts.Count));
					if(_bAbortUpgrade)
					{
						break;
					}
				}

				SetProgress(0);
				SetStatusText("Finished checking firmware versions");
				
				// Runs after all instruments are redrawn, because UpdateTable resets each
				// instrument's first row to the window colour.
				TableCheckVersionNumbers();
			}
			catch(Exception)
			{
				 MessageBox.Show(this, "There was an error getting the firmware information for some instruments." , this.Text, 
					MessageBoxButtons.OK, MessageBoxIcon.Error);
			}
			finally
			{
				LockInterface(false);
				_bAbortUpgrade = false;
			}
		}

		/// <summary>
		/// Upgrade button has been clicked
		/// </summary>
		private void cmdUpgrade_Click(object sender, EventArgs e)
		{
			// Means at least one upload was attempted, not that one succeeded; finally uses it to
			// decide whether to start the finalising wait.
			bool bUpgraded = false;
			bool bCanceled = false;
			try
			{
				//Get the firmware versions to upgrade and confirm that they really want
				//to put this code on their machines.

				_bAbortUpgrade = false;
				LockInterface(true);

				// Counts ticked rows, which are firmware items: two ticked items on one instrument
				// count as two upgrades.
				int count = lstInstruments.CheckedItems.Count;
				string text = string.Format(
					"This operation will overwrite the firmware in your Tortavik eqipment.{0}" +
					" When the upgrade is complete you will be instructed to reboot the equipment." +
					"{0}" +
					" Do you want to proceed with {1} firmware upgrade{2}?", 
					Environment.NewLine, count, Plural(count)); 

				// Cancel is the default button, so pressing Enter does not start an upgrade.
				DialogResult response = MessageBox.Show(this, text, this.Text,
					MessageBoxButtons.OKCancel, MessageBoxIcon.Exclamation, MessageBoxDefaultButton.Button2);
				if(DialogResult.Cancel == response)
				{
					bCanceled = true;
					SetStatusText("Firmware upgrade canceled.");
				}
				else
				{
					labRebootInfo.Text = "Do not reboot!";
					labRebootInfo.ForeColor = Color.Red;
					labRebootInfo.Visible = true;
					// Upload phase: the timer runs, but _UpgradeEta stays zero and no progress is
					// drawn until the first upload sets it.
					_RebootTimer = false;
					_UpgradeEta = 0;
					tmrProgress.Enabled = true;

					// Rows are handled top to bottom, one upload at a time.
					foreach(ListViewItem item in lstInstruments.Items)
					{
						if(item.Checked)
						{
							SetProgress(0);
							string fwName = GetListItemText(item, TableColumns.FirmwareName);
							// Rows without a firmware name, such as the single row of an
							// unidentified instrument, are skipped even when ticked.
							if(fwName != "")
							{
								Instrument inst = (Instrument)item.Tag;
								inst.User = USER_NAME;
								inst.Password = txtPassword.Text;
								SetListItemText(item, TableColumns.Status, "Upgrading");
								SetStatusText(string.Format("Upgrading {0} for '{1}'", fwName, inst.Address));
								// Product type plus firmware name locate the spec that supplies
								// the identifier, file and expected time.
								Product prod = _firmware.FindProduct(inst.ProductType);
								FirmwareSpec fw = prod.FindFirmware(fwName);
								
								// Restarted for each upload, so the bar shows progress for this
								// item only.
								_UpgradeStart = DateTime.UtcNow;
								// A negative UpgradeTime is replaced by 10 seconds; past the
								// estimate the bar stays full because SetProgress clamps.
								if(fw.UpgradeTime < 0)
								{
									_UpgradeEta = 10;
								}
								else
								{
									_UpgradeEta = fw.UpgradeTime;
								}
								bUpgraded = true;

								//upload the firmware
								try
								{
									_currentInst = inst;
									// Sends the spec's identifier, the file contents from the pack
									// and the file name.
									inst.UploadFirmware(
										fw.Identifier, 
										_firmware.GetFirmwareFile(fw.File), 
										fw.File);
									inst.Status = "Done";
								}
								catch(Instrument.InstrumentException ex)
								{
									inst.Status = ex.Message;
								}
								catch(Exception ex)
								{
									Console.WriteLine(ex.Message);						
									inst.Status = "Error";
								}
								finally
								{
									_currentInst = null;
								}
								// Written to this row only, so each firmware item shows its own
								// result.
								SetListItemText(item, TableColumns.Status, inst.Status);
							}
						}
						
						// Tested after every row, ticked or not, so an abort skips the rest of the
						// table.
						if(_bAbortUpgrade)
						{
							break;
						}
					}
				}
			}
			catch(Exception ex)
			{
				Console.WriteLine(ex.Message);
			}
			finally
			{
				SetProgress(0);
				
				// Any attempted upload starts a 30 second finalising wait; tmrProgress_Tick asks
				// for a reboot when it runs out.
				if(bUpgraded)
				{
					_UpgradeEta = 30;
					_UpgradeStart = DateTime.UtcNow;
					_RebootTimer = true;
					tmrProgress.Enabled = true;
					SetStatusText("Finalising firmware upgrade.");
				}
				else
				{
					// Nothing was uploaded, so the timer stops and the do-not-reboot notice shown
					// earlier is hidden.
					_UpgradeEta = 0;
					tmrProgress.Enabled = false;
					if(!bCanceled)
						SetStatusText("No firmware was upgraded");
					labRebootInfo.Visible = false;
				}

				_bAbortUpgrade = false;
				LockInterface(false);
			}
		}

		/// <summary>
		/// Abort button has been clicked
		/// </summary>
		private void cmdAbort_Click(object sender, EventArgs e)
		{
			// Acts only while an instrument call is under way; the flag stops the loop after this
			// instrument, and AbortUpgrade asks the instrument itself to stop.
			if(_currentInst != null)
			{
				_bAbortUpgrade = true; 
				_currentInst.AbortUpgrade();
			}
		}

		/// <summary>
		/// Occurs when a item in the list has been checked or unchecked by the user.
		/// </summary>
		private void lstInstruments_ItemCheck(object sender, ItemCheckEventArgs e)
		{
			if(lstInstruments.CheckBoxes)
			{
				// ItemCheck fires before the change, so CheckedItems still holds the old state and
				// the count is corrected by hand; unticking the only ticked row gives 1 - 1 = 0
				// and disables Upgrade.
				int count = lstInstruments.CheckedItems.Count;
				if(e.CurrentValue == CheckState.Checked)
				{
					count--;
				}
				if(e.NewValue == CheckState.Checked)
				{
					count++;
				}

				cmdUpgrade.Enabled = count > 0;
			}
		}

		/// <summary>
		/// Help button has been clicked
		/// </summary>
		private void cmdHelp_Click(object sender, EventArgs e)
		{
			// The setter resizes the form; the button text then names the next action.
			ShowHelp = !ShowHelp; 
			if(ShowHelp)
			{
				cmdHelp.Text = "Hide help";
			}
			else
			{
				cmdHelp.Text = "Show help";
			}
		}

		/// <summary>
		/// Called when the form is closing
		/// </summary>
		private void MainForm_Closing(object sender, CancelEventArgs e)
		{
			// A positive estimate means an upload or the finalising wait is running, so closing
			// asks first, with No as the default.
			if(_UpgradeEta > 0)
			{
				DialogResult response = MessageBox.Show(this, 
					string.Format(
						"There is an upgrade in progress. It is recommended that you wait for it to finish" + 
						" or use the 'Abort' button before exiting.{0}" +
						"Do You still want to exit.", 
				Environment.NewLine), this.Text, 
				MessageBoxButtons.YesNo, MessageBoxIcon.Error, MessageBoxDefaultButton.Button2);
				if(DialogResult.No == response)
				{
					e.Cancel = true;
				}
				else
				{
					// Aborts only when an instrument call is under way; during the finalising wait
					// there is no call to abort.
					if(_currentInst != null)
					{
						_bAbortUpgrade = true; 
						_currentInst.AbortUpgrade();
						tmrProgress.Enabled = false;
					}
					// Answered once: Application.Exit in Closed does not ask again.
					_UpgradeEta = 0;
					Thread.Sleep(TimeSpan.FromMilliseconds(200));
				}
			}
		}

		/// <summary>
		/// Called when the window is closed
		/// </summary>
		private void MainForm_Closed(object sender, EventArgs e)
		{
			Application.Exit();
		}

		/// <summary>
		/// Called when there is a key press on the combo box.
		/// </summary>
		/// <remarks>
		/// Used to shortcut key users to the 'add instrument' button.
		/// </remarks>
		private void cboIpAddress_KeyPress(object sender, KeyPressEventArgs e)
		{
			// Only carriage return triggers the add; other keys reach the combo box as typed.
			if(e.KeyChar == '\r')
			{
				cmdAddInstrument.PerformClick();
			}
		}
		
		#region Protected methods

		/// <summary>
		/// Builds the rich text that outlines what the instruments are that this utility upgrades.
		/// </summary>
		private string GetRtfHelpText()
		{
			//Compile the rtf for the help text.
			StringBuilder rtf = new StringBuilder();
			// Product names are appended without escaping, so they are read as RTF; the intro must
			// come first and the instructions last, because the instructions close the document.
			rtf.Append(RTF_INTRO);
			foreach(Product p in _firmware.Products)
			{
				foreach(string name in p.GetProductNames())
				{
					rtf.Append(name);
					rtf.Append(RTF_INSTRUMENT_SUFFIX);
				}
			}
			rtf.Append(RTF_INSTRUCTIONS);
			return rtf.ToString();
		}	

		/// <summary>
		/// Updates the instrument container from the data retreived from the
		/// instruments in the table.
		/// </summary>
		private void UpdateTable()
		{
			// Clears the rows first, so each instrument's rows are appended in collection order.
			lstInstruments.Items.Clear();

			for(int i=0; i<_instruments.Count; i++)
			{
				UpdateTable(_instruments[i]);
			}
		}

		/// <summary>
		/// Updates the instrument container from the data retreived from the
		/// instruments in the table.
		/// </summary>
		private void UpdateTable(Instrument inst)
		{
			// An empty firmware name matches the instrument's first row, or a new row is appended
			// for an unseen address; its sub-items are cleared so stale versions and status
			// disappear.
			ListViewItem item = GetTableItem(inst.Address, "");
			item.SubItems.Clear();
			item.BackColor = SystemColors.Window;
			item.Tag = inst;

			SetListItemText(item, TableColumns.Address, inst.Address);
			SetListItemText(item, TableColumns.Type, inst.ProductType);
			SetListItemText(item, TableColumns.Status, inst.Status);

			// Only identified instruments get firmware rows; an empty product type leaves just the
			// address row.
			if(inst.ProductType != "")
			{
				Product p = _firmware.FindProduct(inst.ProductType);
				for(int i=0; i<p.Firmware.Length; i++)
				{
					FirmwareSpec fw = p.Firmware[i];
					
					// The first firmware item reuses the address row; each later one finds or
					// creates its own row inside the instrument's block, with a blank address, so
					// the address shows once per instrument.
					if(i > 0)
					{
						item = GetTableItem(inst.Address, fw.Name);
						item.Tag = inst;
						SetListItemText(item, TableColumns.Status, inst.Status);
					}

					SetListItemText(item, TableColumns.FirmwareName, fw.Name);
					SetListItemText(item, TableColumns.OldVer, inst.FirmwareVersions[fw.Name]);
					SetListItemText(item, TableColumns.NewVer, fw.Version);
				}
			}

			//Remove all the other unused items for the instrument.
			int insertAt = item.Index + 1;
			while(insertAt < lstInstruments.Items.Count)
			{
				item = lstInstruments.Items[insertAt];
				if(inst == ((Instrument)item.Tag))
				{
					lstInstruments.Items.RemoveAt(insertAt);
				}
				else
				{
					insertAt++;
				}
			}
		}

		/// <summary>
		/// Compares the current versions in the table and, if they are different, colours the
		/// background depending on how they are different.
		/// </summary>
		private void TableCheckVersionNumbers()
		{ 
			//Remember the current colours
			Color needsChecking = labNeedsChecking.BackColor;
			Color upToDate = labUpToDate.BackColor;
			Color upgradeRequired = labUpgradeRequired.BackColor;

			// Looks for three two-digit groups such as 01.02.03; the pattern is not anchored, so
			// surrounding text still matches.
			Regex isVersionRegex = new Regex(@"\d\d\.\d\d\.\d\d");
			foreach(ListViewItem item in lstInstruments.Items)
			{
				string versCur = GetListItemText(item, TableColumns.OldVer);
				string versNew = GetListItemText(item, TableColumns.NewVer);
				// Every row is unticked first; only the branches below tick rows again.
				item.Checked = false;
				// Any status text, such as an error message, flags the row for attention and
				// leaves it unticked.
				if(GetListItemText(item, TableColumns.Status) != "")
				{
					item.BackColor = needsChecking;
				}
				else if(isVersionRegex.IsMatch(versCur) && isVersionRegex.IsMatch(versNew))
				{
					// Equal versions are up to date. For fixed two-digit groups, string order
					// follows numeric order: 02.00.01 sorts after 01.09.00, so that row is ticked
					// for upgrade. An older pack version is flagged but not ticked.
					if(versNew == versCur)
					{
						item.BackColor = upToDate;
					}
					else if(0 < String.Compare(versNew, versCur))
					{
						item.BackColor = upgradeRequired;
						item.Checked = true;
					}
					else
					{
						item.BackColor = needsChecking;
					}
				}
				else
				{
					// A missing or unreadable version is flagged and ticked; address-only rows
					// land here too, but cmdUpgrade_Click skips them because they have no firmware
					// name.
					item.BackColor = needsChecking;
					item.Checked = true;
				}
			}
		}

		/// <summary>
		/// Sets the text of list item for the specified column.
		/// </summary>
		private ListViewItem.ListViewSubItem SetListItemText(ListViewItem listItem, TableColumns column, string text)
		{
			// Pads with empty sub-items up to the column: writing Status, index 6, to a row with
			// two sub-items adds five.
			while(column >= (TableColumns)listItem.SubItems.Count)
			{
				listItem.SubItems.Add("");
			}
			listItem.SubItems[(int)column].Text = text;
			return listItem.SubItems[(int)column];
		}

		/// <summary>
		/// Gets the text of list item for the specified column.
		/// </summary>
		private string GetListItemText(ListViewItem listItem, TableColumns column)
		{
			string ret = "";
			int col = (int)column;
			// A column the row doesn't have yet reads as empty rather than throwing.
			if(col < listItem.SubItems.Count)
			{
				ret = listItem.SubItems[col].Text;
			}
			return ret;
		}

		/// <summary>
		/// Gets a table item for the specified IP address and firmware name
		/// </summary>
		private ListViewItem GetTableItem(string address, string firmware)
		{
			// An instrument's rows are contiguous: the first carries the address and the rest have
			// a blank address. The first loop finds the block; the second walks it until another
			// instrument's row, returning the row with a matching firmware name, or the first row
			// where either name is empty.
			ListViewItem ret = null;
			//Find an existing item.
			bool bEmptyExists = false;

			//Find the appropriate row
			int insertAt = 0;
			for(insertAt = 0; insertAt<lstInstruments.Items.Count; insertAt++)
			{
				//Get the item
				ListViewItem item = lstInstruments.Items[insertAt];
				// Every row must already have an Address sub-item, and the next loop needs
				// FirmwareName; rows created below get both through SetListItemText.
				if(item.SubItems[(int)TableColumns.Address].Text == address)
				{
					bEmptyExists = true;
					break;
				}
			}
			for(; insertAt<lstInstruments.Items.Count; insertAt++)
			{
				//Get the item
				ListViewItem item = lstInstruments.Items[insertAt];
				//Check the IP address
				string ip = item.SubItems[(int)TableColumns.Address].Text;
				string fw = item.SubItems[(int)TableColumns.FirmwareName].Text;
				if(0 != ip.Length && ip != address)
				{
					//Reached the rows of another instrument
					break;
				}
				//Check the firmware
				if(fw == firmware)
				{
					//Has the row already been created
					ret = item;
					break;
				}
				else if((fw.Length == 0) || (firmware.Length == 0))
				{
					//Found the row to use.
					ret = item;
					break;
				}
			}

			//Create a new item
			if(ret == null)
			{
				// Inserted at the end of the instrument's block, or at the end of the table for a
				// new address; a blank address marks it as a continuation row.
				ret = lstInstruments.Items.Insert(insertAt, "");
				if(bEmptyExists)
				{
					address = "";
				}
				SetListItemText(ret, TableColumns.Address, address);		//a duplicate second line
				SetListItemText(ret, TableColumns.FirmwareName, firmware);
			}
			return ret;
		}

		/// <summary>
		/// Sets the text in the status bar
		/// </summary>
		private void SetStatusText(string statusText)
		{
			// DoEvents lets clicks such as Abort, and timer ticks, run now, so handlers can
			// re-enter while an operation is still going; the disposal check makes late calls
			// during closing do nothing.
			if(staUpgradeStatus != null && !staUpgradeStatus.IsDisposed)
			{
				staUpgradeStatus.Panels[0].Text = statusText;
				//Make sure the UI gets updated
				Application.DoEvents();
			}
		}

		/// <summary>
		/// Sets the progress in the status bar
		/// </summary>
		private void SetProgress(int value)
		{
			if(prgUpgradeProgress != null && !prgUpgradeProgress.IsDisposed)
			{
				// Clamped to the bar's range, 0 to 100 by default, so timer values past the
				// estimate keep the bar full.
				value = Math.Min(value, prgUpgradeProgress.Maximum);
				value = Math.Max(value, prgUpgradeProgress.Minimum);
				prgUpgradeProgress.Value = value;
				//Make sure the UI gets updated
				Application.DoEvents();
			}
		}

		/// <summary>
		/// Paint the progress bar onto the status bar
		/// </summary>
		private void staUpgradeStatus_DrawItem(object sender, StatusBarDrawItemEventArgs sbdevent)
		{
			// The second panel is owner drawn; on each draw the progress bar is moved into the
			// status bar, once, and sized to the panel bounds, which keeps it over the panel as
			// the form resizes.
			if(sbdevent.Index == 1)
			{
				if(prgUpgradeProgress.Parent != staUpgradeStatus)
				{
					staUpgradeStatus.Controls.Add(prgUpgradeProgress);
				}
				prgUpgradeProgress.Bounds = sbdevent.Bounds;
			}
		}

		/// <summary>
		/// Timer has fired
		/// </summary>
		private void tmrProgress_Tick(object sender, EventArgs e)
		{
  			// Does nothing when no phase is being timed.
  			if(_UpgradeEta > 0)
			{
				double diff = DateTime.UtcNow.Subtract(_UpgradeStart).TotalSeconds;

				// Only the finalising wait ends on time; during an upload the bar fills and then
				// stays full.
				if(_RebootTimer && (diff > _UpgradeEta))
				{
					tmrProgress.Enabled = false;
					SetStatusText("The equipment must now be rebooted!");
					SetProgress(0);
					_UpgradeEta = 0;	//stop the timer.
					labRebootInfo.Text = "Reboot now.";
					labRebootInfo.ForeColor = Color.Black;
					labRebootInfo.Visible = true;

					string message = 			
						"The firmware upgrade has finished.\n" +
						"Please reboot the equipment, and then use the 'Check Versions' button the verify the upgrade.";
					// Shown after the timer is stopped and _UpgradeEta is cleared, so further
					// ticks can't repeat the message.
					MessageBox.Show(this, message, this.Text, 
						MessageBoxButtons.OK, MessageBoxIcon.Information);
				}
				else
				{
					// For example, 15 seconds into a 30 second wait gives 50.
					int value = (int)(100.0 * diff / _UpgradeEta);
					SetProgress(value);	
				}
			}
		}

		/// <summary>
		/// a value that indicates whether to display the help text
		/// </summary>
		public bool ShowHelp
		{
			get { return _bShowHelp; }
			set
			{
				// Acts only on a real change, so setting the same value twice doesn't resize the
				// form twice.
				if(_bShowHelp != value)
				{
					_bShowHelp = value;
					int width = this.Width;
					if(_bShowHelp)
					{
						this.Width = width + INSTRUCTIONS_WIDTH;
						rtfInstructions.Width = INSTRUCTIONS_WIDTH;
					}
					else
					{
						rtfInstructions.Width = 0;
						this.Width = width - INSTRUCTIONS_WIDTH;
					}
				}
			}
		}

		private static string Plural(int number)
		{
			// Only 1 is singular; 0 gives "s", as in "0 Instruments found".
			if(1 == number){ return ""; }
			return "s";
		}

		/// <summary>
		/// Enables or disables the user interface.
		/// </summary>
		private void LockInterface(bool isLocked)
		{
			// Button states also depend on the table, so call this again after rows change; of the
			// controls set here, only Abort is enabled while locked.
			bool isUnlocked = !isLocked;
			bool bHasInstruments = lstInstruments.Items.Count > 0; 
			// Upgrade needs at least one ticked row and a loaded pack.
			bool bCheckedInstrumentsFwExists = (lstInstruments.CheckedItems.Count > 0) && _bFirmwareDllExists;
			cmdSearch.Enabled = isUnlocked;
			cmdClear.Enabled = isUnlocked;
			cmdAddInstrument.Enabled = isUnlocked;
			cmdCheck.Enabled = isUnlocked && bHasInstruments; 
			cmdUpgrade.Enabled = isUnlocked && bCheckedInstrumentsFwExists;
			cmdAbort.Enabled = isLocked;
			lstInstruments.Enabled = isUnlocked;
			txtPassword.Enabled = isUnlocked;
		}

		/// <summary>
		/// Recursively looks for buttons and labels and sets their FlatStyle to 
		/// system on systems that support visual styles
		/// </summary>
		public static void FormatWindowForVisualStyles(Control control)
		{
			//Only Windows XP or later supports visual styles.
			Version osVersion = Environment.OSVersion.Version;
			// Major version 6 and above, or 5.1 and later, count as supporting visual styles.
			bool bSupportsVisualStyles = (osVersion.Major >= 6) || (osVersion.Major == 5 && osVersion.Minor >= 1);
			if(bSupportsVisualStyles)
			{
				RecursivelyFormatForVisualStyles(control);
			}
		}

		/// <summary>
		/// Recursively looks for buttons and labels and sets their FlatStyle to 
		/// system
		/// </summary>
		public static void RecursivelyFormatForVisualStyles(Control control)
		{
			for(int i=0; i<control.Controls.Count; i++)
			{
				Control child = control.Controls[i];
				// Buttons always switch to System style; labels switch only from Standard, so the
				// Flat key labels keep their colours and borders.
				if( typeof(ButtonBase).IsAssignableFrom(child.GetType()))
				{
					((ButtonBase)child).FlatStyle = FlatStyle.System;
				}
				else if( typeof(Label).IsAssignableFrom(child.GetType()))
				{
					Label lab = (Label)child;
					if(lab.FlatStyle == FlatStyle.Standard)
					{
						lab.FlatStyle = FlatStyle.System;
					}
				}
				// Descends into panels and other containers, so nested buttons and labels are
				// styled too.
				if(child.Controls.Count > 0)
				{
					RecursivelyFormatForVisualStyles(child);
				}
			}
		}
		#endregion
	}
}

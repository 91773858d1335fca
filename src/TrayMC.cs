using System;
using System.Drawing;
using System.Windows.Forms;
using System.Resources;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace TrayMC
{
	/// <summary>
	/// This is a hidden, minimized form that owns the tray icon. Its window handle receives the
	/// mixer change notifications.
	/// </summary>
	public class TrayMC : System.Windows.Forms.Form {

		const string REGISTRY_ROOT="SOFTWARE\\Dalneza Enterprises\\TrayMC\\0.1";
		// Registry Value names
		const string DEFAULT_MIXER="DefaultMixer";
		public const int MMSYSERR_NOERROR = 0;
		public const int CALLBACK_WINDOW = 0x00010000;
		public const int MM_MIXM_CONTROL_CHANGE = 0x03D1;
		public const int MAXPNAMELEN = 32;
		public const int MIXER_LONG_NAME_CHARS = 64;
		public const int MIXER_SHORT_NAME_CHARS = 16;

		public const int MIXER_GETLINEINFOF_DESTINATION = 0x00000000;
		public const int MIXER_GETLINEINFOF_SOURCE = 0x00000001;
		public const int MIXER_GETLINEINFOF_LINEID = 0x00000002;
		public const int MIXER_GETLINEINFOF_COMPONENTTYPE = 0x00000003;
		public const int MIXER_GETLINEINFOF_TARGETTYPE = 0x00000004;

		public const int MIXER_GETCONTROLDETAILSF_VALUE = 0x00000000;

		public const int MIXER_SETCONTROLDETAILSF_VALUE = 0x00000000;

		public const int MIXERLINE_COMPONENTTYPE_DST_FIRST = 0x00000000;
		public const int MIXERLINE_COMPONENTTYPE_DST_SPEAKERS = 	(MIXERLINE_COMPONENTTYPE_DST_FIRST+4);
		public const int MIXERLINE_COMPONENTTYPE_SRC_FIRST = 0x00001000;
		public const int MIXERLINE_COMPONENTTYPE_SRC_UNDEFINED = (MIXERLINE_COMPONENTTYPE_SRC_FIRST+0);
		public const int MIXERLINE_COMPONENTTYPE_SRC_DIGITAL = (MIXERLINE_COMPONENTTYPE_SRC_FIRST+1);
		public const int MIXERLINE_COMPONENTTYPE_SRC_LINE = (MIXERLINE_COMPONENTTYPE_SRC_FIRST+2);
		public const int MIXERLINE_COMPONENTTYPE_SRC_MICROPHONE = (MIXERLINE_COMPONENTTYPE_SRC_FIRST+3);
		public const int MIXERLINE_COMPONENTTYPE_SRC_SYNTHESIZER = (MIXERLINE_COMPONENTTYPE_SRC_FIRST+4);
		public const int MIXERLINE_COMPONENTTYPE_SRC_COMPACTDISC = (MIXERLINE_COMPONENTTYPE_SRC_FIRST+5);
		public const int MIXERLINE_COMPONENTTYPE_SRC_TELEPHONE = (MIXERLINE_COMPONENTTYPE_SRC_FIRST+6);
		public const int MIXERLINE_COMPONENTTYPE_SRC_PCSPEAKER = (MIXERLINE_COMPONENTTYPE_SRC_FIRST+7);
		public const int MIXERLINE_COMPONENTTYPE_SRC_WAVEOUT = (MIXERLINE_COMPONENTTYPE_SRC_FIRST+8);
		public const int MIXERLINE_COMPONENTTYPE_SRC_AUXILIARY = (MIXERLINE_COMPONENTTYPE_SRC_FIRST+9);
		public const int MIXERLINE_COMPONENTTYPE_SRC_ANALOG = (MIXERLINE_COMPONENTTYPE_SRC_FIRST+10);
		public const int MIXERLINE_COMPONENTTYPE_SRC_LAST = (MIXERLINE_COMPONENTTYPE_SRC_FIRST+10);

		public const int MIXER_GETLINECONTROLSF_ALL = 0x00000000;
		public const int MIXER_GETLINECONTROLSF_ONEBYID = 0x00000001;
		public const int MIXER_GETLINECONTROLSF_ONEBYTYPE = 0x00000002;

		public const int MIXERCONTROL_CT_CLASS_FADER = 0x50000000;
		public const int MIXERCONTROL_CT_UNITS_UNSIGNED = 0x00030000;
		public const int MIXERCONTROL_CT_CLASS_SWITCH = 0x20000000;
		public const int MIXERCONTROL_CT_SWITCH_BOOLEAN = 0x00000000;
		public const int MIXERCONTROL_CT_UNITS_BOOLEAN = 0x00010000;
		public const int MIXERCONTROL_CONTROLTYPE_FADER = (MIXERCONTROL_CT_CLASS_FADER | MIXERCONTROL_CT_UNITS_UNSIGNED);
		/// <summary>
		/// 0x50000000 | 0x00030000 = 0x50030000, plus 1 gives 0x50030001.
		/// </summary>
		public const int MIXERCONTROL_CONTROLTYPE_VOLUME = (MIXERCONTROL_CONTROLTYPE_FADER+1);
		public const int MIXERCONTROL_CONTROLTYPE_BOOLEAN = (MIXERCONTROL_CT_CLASS_SWITCH |
														     MIXERCONTROL_CT_SWITCH_BOOLEAN |
															 MIXERCONTROL_CT_UNITS_BOOLEAN);
		/// <summary>
		/// 0x20000000 | 0x00000000 | 0x00010000 = 0x20010000, plus 2 gives 0x20010002.
		/// </summary>
		public const int MIXERCONTROL_CONTROLTYPE_MUTE = (MIXERCONTROL_CONTROLTYPE_BOOLEAN+2);


		[DllImport("winmm.dll", EntryPoint="mixerGetNumDevs", CharSet=CharSet.Ansi)]
		public static extern int MixerGetNumDevs();
		[DllImport("winmm.dll", EntryPoint="mixerOpen", CharSet=CharSet.Ansi)]
		public static extern int MixerOpen(out int phmx, int uMxMd, IntPtr dwCallback, int dwInstance, int fdwOpen);
		[DllImport("winmm.dll", EntryPoint="mixerClose", CharSet=CharSet.Ansi)]
		public static extern int MixerClose(int hmx);
		[DllImport("winmm.dll", EntryPoint="mixerGetDevCaps", CharSet=CharSet.Ansi)]
		public static extern int MixerGetDevCapsA(int uMxId, ref MIXERCAPS pmxcaps, int cbmxcaps);
		[DllImport("winmm.dll", EntryPoint="mixerGetLineControls", CharSet=CharSet.Ansi)]
		public static extern int MixerGetLineControlsA(int hmxobj, ref MIXERLINECONTROLS pmxlc, int fdwControls);
		[DllImport("winmm.dll", EntryPoint="mixerGetLineInfo", CharSet=CharSet.Ansi)]
		public static extern int MixerGetLineInfoA(int hmxobj, ref MIXERLINE pmxl, int fdwInfo);
		[DllImport("winmm.dll", EntryPoint="mixerGetControlDetails", CharSet=CharSet.Ansi)]
		public static extern int MixerGetControlDetails(int hmxobj, ref MIXERCONTROLDETAILS pmxcd, int fdwDetails);
		[DllImport("winmm.dll", EntryPoint="mixerSetControlDetails", CharSet=CharSet.Ansi)]
		public static extern int MixerSetControlDetails(int hmxobj, ref MIXERCONTROLDETAILS pmxcd, int fdwDetails);
		[StructLayout(LayoutKind.Sequential, CharSet=CharSet.Ansi)]
		public struct MIXERCAPS {
		    public short wMid;
		    public short wPid;
		    public int vDriverVersion;
		    [MarshalAs(UnmanagedType.ByValTStr, SizeConst=MAXPNAMELEN)]
			public string szPname;
		    public int fdwSupport;
		    public int cDestinations;
		}

		[StructLayout(LayoutKind.Sequential, CharSet=CharSet.Ansi)]
		public struct MIXERLINE {
			public int cbStruct;
			public int dwDestination;
			public int dwSource;
			public int dwLineID;
			public int fdwLine;
			public int dwUser;
			public int dwComponentType;
			public int cChannels;
			public int cConnections;
			public int cControls;
			[MarshalAs(UnmanagedType.ByValTStr, SizeConst=MIXER_SHORT_NAME_CHARS)]
			public string szShortName;
			[MarshalAs(UnmanagedType.ByValTStr, SizeConst=MIXER_LONG_NAME_CHARS)]
			public string szName;
			public int dwType;
			public int dwDeviceID;
			public short wMid;
			public short wPid;
			public int vDriverVersion;
			[MarshalAs(UnmanagedType.ByValTStr, SizeConst=MAXPNAMELEN)]
			public string szPname;
		}

		/// <summary>
		/// The size is fixed at 148 to match the native layout. The offsets at 100 and 124 overlap,
		/// like the native unions: the 64-bit bounds, the 32-bit bounds, and cSteps/cbCustomData
		/// share storage.
		/// </summary>
		[StructLayout(LayoutKind.Explicit, Size=148, CharSet=CharSet.Ansi)]
		public unsafe struct MIXERCONTROL {
			[FieldOffset(0)]
		    public int cbStruct;         /* size in bytes of MIXERCONTROL */
		    [FieldOffset(4)]
		    public int dwControlID;      /* unique control id for mixer device */
		    [FieldOffset(8)]
		    public int dwControlType;    /* MIXERCONTROL_CONTROLTYPE_xxx */
		    [FieldOffset(12)]
		    public int fdwControl;       /* MIXERCONTROL_CONTROLF_xxx */
		    [FieldOffset(16)]
		    public int cMultipleItems;   /* if MIXERCONTROL_CONTROLF_MULTIPLE set */
		    [FieldOffset(20)]
		    public fixed byte szShortName[MIXER_SHORT_NAME_CHARS];     /* short name of control */
		    [FieldOffset(36)]
		    public fixed byte szName[MIXER_LONG_NAME_CHARS];          /* long name of control */
			/*
		     * NOTE: 64-bit values should NOT be used in any control details except for
		     *  the MIXERCONTROL_CONTROLTYPE_CUSTOM control.
		     */
			[FieldOffset(100)]
		    public ulong lMinimum;         /* unsigned minimum value */
		    [FieldOffset(108)]
		    public ulong lMaximum;         /* unsigned maximum value */
			[FieldOffset(100)]
			public int dwMinimum;
			[FieldOffset(104)]
			public int dwMaximum;
		    [FieldOffset(124)]
		    public int cSteps;             /* # of steps between min & max */
		    [FieldOffset(124)]
		    public int cbCustomData;       /* size in bytes of custom data */
		}

		[StructLayout(LayoutKind.Explicit)]
		public struct MIXERLINECONTROLS {
		    [FieldOffset(0)]
		    public int cbStruct;		/* size in bytes of MIXERLINECONTROLS */
		    [FieldOffset(4)]
		    public int dwLineID;		/* line id (from MIXERLINE.dwLineID) */
		    /// <summary>
		    /// This shares offset 8 with dwControlType. Which one the call reads depends on the
		    /// ONEBYID or ONEBYTYPE flag.
		    /// </summary>
		    [FieldOffset(8)]
		    public int dwControlID;	    /* MIXER_GETLINECONTROLSF_ONEBYID */
		    [FieldOffset(8)]
		    public int dwControlType;	/* MIXER_GETLINECONTROLSF_ONEBYTYPE */
		    [FieldOffset(12)]
		    public int cControls;		/* count of controls pmxctrl points to */
		    [FieldOffset(16)]
		    public int cbmxctrl;		/* size in bytes of _one_ MIXERCONTROL */
		    [FieldOffset(20)]
		    public IntPtr pamxctrl;		/* pointer to first MIXERCONTROL array */
		}

		[StructLayout(LayoutKind.Explicit)]
		public struct MIXERCONTROLDETAILS {
			[FieldOffset(0)]
		    public int cbStruct;        /* size in bytes of MIXERCONTROLDETAILS */
		    [FieldOffset(4)]
		    public int dwControlID;     /* control id to get/set details on */
		    [FieldOffset(8)]
		    public int cChannels;       /* number of channels in paDetails array */
		    [FieldOffset(12)]
		    public int hwndOwner;       /* for MIXER_SETCONTROLDETAILSF_CUSTOM */
		    /// <summary>
		    /// This shares offset 12 with hwndOwner. InitQueryParams writes 0 through this name.
		    /// </summary>
		    [FieldOffset(12)]
		    public int cMultipleItems;  /* if _MULTIPLE, the number of items per channel */
		    [FieldOffset(16)]
		    public int cbDetails;       /* size of _one_ details_XX struct */
		    [FieldOffset(20)]
		    public IntPtr paDetails;    /* pointer to array of details_XX structs */
		}

		public struct MIXERCONTROLDETAILS_BOOLEAN {
		    public int fValue;
		}
		private System.ComponentModel.IContainer components;
		private System.Windows.Forms.NotifyIcon notifyIcon1;
		private System.Windows.Forms.ContextMenu context_menu;
		private System.Windows.Forms.MenuItem about_item;
		private System.Windows.Forms.MenuItem exit_item;
		private System.Windows.Forms.MenuItem menuItem3;

		private int active; 
		Mixer[] mixers;
		private System.Windows.Forms.MenuItem menuItem2;
		private System.Windows.Forms.MenuItem autorun_item;
		public RegistryKey autorun_key;
		public AboutBox aboutbox;
		public RegistryKey settings_key;


		public TrayMC() {
			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();
			
			//
			// Initialize our mixers
			InitMixers();

			//
			// Start up our aboutbox
			//
			aboutbox = new AboutBox();
			aboutbox.PerformLayout();

			//
			// Set up the autorun component
			autorun_key=Registry.CurrentUser.OpenSubKey("SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Run", true);
			// The presence of a "TrayMC" value under Run decides the initial check mark.
			autorun_item.Checked=(autorun_key.GetValue("TrayMC")!=null);

			//
			// Set up the settings component
			string[] path=REGISTRY_ROOT.Split('\\');
			RegistryKey key;
			settings_key=Registry.CurrentUser;
			// Each segment of REGISTRY_ROOT is opened writable under HKCU, or created if it is
			// missing, so the whole path exists before settings are read or written.
			for (int i=0; i<path.Length; i++) {
				key=settings_key.OpenSubKey(path[i], true);
				if (key==null) {
					key=settings_key.CreateSubKey(path[i]);
				}
				if (settings_key!=Registry.CurrentUser) settings_key.Close();
				settings_key=key;
			}

			// Set our default mixer
			active=0;
			// change_mixer_Click stores the mixer index with SetValue(int), so it reads back as an
			// int. A missing value gives 0.
			int default_mixer=(int)settings_key.GetValue(DEFAULT_MIXER, 0);
			// A saved index beyond the current mixer count (for example after a device was
			// removed) falls back to mixer 0.
			if (default_mixer<0 || default_mixer>=mixers.Length) default_mixer=0;
			// With no mixer at all there is none to activate or refresh.
			if (mixers.Length==0) return;
			change_mixer_Click(mixers[default_mixer].MenuItem, null);

			RefreshState();
		}

		~TrayMC() {
			aboutbox.Dispose();
			autorun_key.Close();
			settings_key.Close();
		}

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing ) {
			if( disposing ) {
				if(components != null) {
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
		private void InitializeComponent() {
			this.components = new System.ComponentModel.Container();
			ResourceManager resources = new System.Resources.ResourceManager(typeof(TrayMC));
			this.notifyIcon1 = new System.Windows.Forms.NotifyIcon(this.components);
			this.context_menu = new System.Windows.Forms.ContextMenu();
			this.autorun_item = new System.Windows.Forms.MenuItem();
			this.menuItem2 = new System.Windows.Forms.MenuItem();
			this.menuItem3 = new System.Windows.Forms.MenuItem();
			this.about_item = new System.Windows.Forms.MenuItem();
			this.exit_item = new System.Windows.Forms.MenuItem();
			// 
			// notifyIcon1
			// 
			this.notifyIcon1.ContextMenu = this.context_menu;
			this.notifyIcon1.Icon = ((System.Drawing.Icon)(resources.GetObject("notifyIcon1.Icon")));
			this.notifyIcon1.Text = "TrayMC 0.1";
			this.notifyIcon1.Visible = true;
			// 
			// context_menu
			// 
			this.context_menu.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
																						 this.autorun_item,
																						 this.menuItem2,
																						 this.menuItem3,
																						 this.about_item,
																						 this.exit_item});
			// 
			// autorun_item
			// 
			this.autorun_item.Index = 0;
			this.autorun_item.Text = "&Run Automatically on Login";
			this.autorun_item.Click += new System.EventHandler(this.autorun_item_Click);
			// 
			// menuItem2
			// 
			this.menuItem2.Index = 1;
			this.menuItem2.Text = "-";
			// 
			// menuItem3
			// 
			this.menuItem3.Index = 2;
			this.menuItem3.Text = "-";
			// 
			// about_item
			// 
			this.about_item.Index = 3;
			this.about_item.Text = "&About...";
			this.about_item.Click += new System.EventHandler(this.about_item_Click);
			// 
			// exit_item
			// 
			this.exit_item.Index = 4;
			this.exit_item.Text = "E&xit";
			this.exit_item.Click += new System.EventHandler(this.exit_item_Click);
			// 
			// TrayMC
			// 
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.ClientSize = new System.Drawing.Size(292, 266);
			this.Name = "TrayMC";
			this.ShowInTaskbar = false;
			this.Text = "Form1";
			this.WindowState = System.Windows.Forms.FormWindowState.Minimized;

		}
		#endregion

		/// <summary>
		/// The main entry point for the application.
		/// </summary>
		[STAThread]
		static void Main() {
			// The form is created only when SingleApplication.Run returns true.
			if (!SingleApplication.Run())
				return;
			Application.Run(new TrayMC());
		}

		/* Retrieves all the mixers on the computer to which this program has access. */
		public void InitMixers() {
			int devcount, destinations, connections, i;
			string output = "";
			
			devcount = MixerGetNumDevs();
			mixers = new Mixer[devcount];

			/* For each mixer, I create a Mixer object, which contains that mixer's menu object and
			 * the source lines of its first destination. A "destination" line is one of the lines to
			 * which you can connect an input. Hardware mixers generally only have one destination, often called
			 * Line Out, which goes to your speakers. */

			for (i=0; i<mixers.Length; i++) {
				int handle;
				// Get the mixer capabilities (to get the name and the # of destinations), open the mixer and
				// construct our Mixer object...

				if (MixerOpen(
					out handle,
					i,
					Handle,
					0,
					CALLBACK_WINDOW)
					!= MMSYSERR_NOERROR) {
					// A failure on any device aborts startup, because the exception leaves the
					// constructor.
					throw new Exception("Error opening mixer #"+i);
				}
				MIXERCAPS caps = new MIXERCAPS();
				if (MixerGetDevCapsA(
					handle,
					ref caps,
					Marshal.SizeOf(caps))
					!= MMSYSERR_NOERROR) {
					throw new Exception("Error getting mixer #"+i+" capabilities.");
				}
				output += caps.szPname+"\r\n";

				/* And for each destination, find the # of sources connected to it; if this is the first
				 * destination in the list, add that info to this mixer's Mixer object */
				
				MIXERLINE line = new MIXERLINE();
				MIXERLINE aux = new MIXERLINE();
				line.cbStruct=Marshal.SizeOf(line);
				aux.cbStruct=Marshal.SizeOf(aux);
				for (destinations=0; destinations<caps.cDestinations; destinations++) {

					// Get the destination line
					line.dwDestination = destinations;
					if (MixerGetLineInfoA(
						handle,
						ref line,
						MIXER_GETLINEINFOF_DESTINATION)
						!= MMSYSERR_NOERROR) {
						throw new Exception("Error getting destination for mixer #"+i+".");
					}
					output+=i+"--"+destinations+"--"+line.szName+" -- "+line.cConnections+"\r\n";

					// Only destination 0 gets a Mixer object and source lines. Destination 1 is
					// only logged before the loop stops.
					if (destinations!=0) break;
					mixers[i]=new Mixer(this, handle, caps.szPname, line.cConnections);


					/* For every source attached to that destination, get that source's name and add
					 * it to the Mixer object's Lines and IDs arrays */
					for (connections=0; connections<line.cConnections; connections++) {
						aux.dwSource=connections;
						if (MixerGetLineInfoA(
							handle,
							ref aux,
							MIXER_GETLINEINFOF_SOURCE)
							!= MMSYSERR_NOERROR) {
							throw new Exception("Error getting source for mixer #"+i+".");
						}
						output+=i+"--"+destinations+"--"+connections+"--"+aux.szName+"\r\n";
						mixers[i].Lines[connections]=aux.szName;
						mixers[i].IDs[connections]=aux.dwLineID;
					}
				}

				/* Finally, add the Mixer object's main menu object to the Tray menu */
				mixers[i].SetupGUI();
				// Inserting at i+2 places each mixer item after the autorun item and the first
				// separator, which pushes the designer's second separator down.
				context_menu.MenuItems.Add(i+2, mixers[i].MenuItem);
			}
			// i equals mixers.Length here, so this separator sits directly after the last mixer
			// item. change_mixer_Click puts the line items after it.
			context_menu.MenuItems.Add(i+2, new MenuItem("-"));
		}

		/// <summary>
		/// This re-reads the mute state of every source on the active mixer and updates the check
		/// marks. It runs after a mixer change and on every control-change message.
		/// </summary>
		private void RefreshState() {
			/* Look through each source connected to the active mixer, and get its status
			 * (disabled/enabled), and update the menu items to reflect the status */

			int i;
			MIXERLINECONTROLS line;
			MIXERCONTROL result;
			MIXERCONTROLDETAILS details;
			
			InitQueryParams(out line, out details);
			
			for (i=0; i<mixers[active].Lines.Length; i++) {
				line.dwLineID=mixers[active].IDs[i];
				if (MixerGetLineControlsA(
					mixers[active].Device,
					ref line,
					MIXER_GETLINECONTROLSF_ONEBYTYPE)
					!= MMSYSERR_NOERROR) {
					// A source with no mute control, or one that fails the query, keeps whatever
					// check state it already has.
					continue;
				}
				result = (MIXERCONTROL)Marshal.PtrToStructure(line.pamxctrl, typeof(MIXERCONTROL));
				details.dwControlID=result.dwControlID;
				if (MixerGetControlDetails(
					mixers[active].Device,
					ref details,
					MIXER_GETCONTROLDETAILSF_VALUE)
					!= MMSYSERR_NOERROR) {
					continue;
				}

				MIXERCONTROLDETAILS_BOOLEAN muted = (MIXERCONTROLDETAILS_BOOLEAN) Marshal.PtrToStructure(details.paDetails, typeof(MIXERCONTROLDETAILS_BOOLEAN));
				// A checked item means the source is enabled. A mute value of 0 therefore sets
				// Checked to true.
				mixers[active].LineItems[i].Checked=(muted.fValue==0x0);
			}

			FiniQueryParams(line, details);
		}

		/// <summary>
		/// line indexes the active mixer's IDs and LineItems arrays.
		/// </summary>
		private void SetMute(int line, bool muted) {
			/* Given a source and a new value, this function sets the enabled/disabled state of
			 * the source and updates the appropriate menu item */

			MIXERLINECONTROLS mxlc;
			MIXERCONTROL mxc;
			MIXERCONTROLDETAILS mxcd;
			
			InitQueryParams(out mxlc, out mxcd);

			mxlc.dwLineID=mixers[active].IDs[line];

			// The buffer holds one MIXERCONTROLDETAILS_BOOLEAN for one channel, and 1 means muted.
			Marshal.WriteInt32(mxcd.paDetails, muted?1:0);
			
			if (MixerGetLineControlsA(
				mixers[active].Device,
				ref mxlc,
				MIXER_GETLINECONTROLSF_ONEBYTYPE)
				!= MMSYSERR_NOERROR) {
				// Each return path must call FiniQueryParams, or the two HGlobal blocks from
				// InitQueryParams are leaked.
				FiniQueryParams(mxlc, mxcd);
				return;
			}
			mxc=(MIXERCONTROL)Marshal.PtrToStructure(mxlc.pamxctrl, typeof(MIXERCONTROL));
			mxcd.dwControlID=mxc.dwControlID;
			if (MixerSetControlDetails(
				mixers[active].Device,
				ref mxcd,
				MIXER_SETCONTROLDETAILSF_VALUE)
				!= MMSYSERR_NOERROR) {
				FiniQueryParams(mxlc, mxcd);
				return;
			}
			// This reads the details buffer after the set, so the menu shows the value left in the
			// buffer rather than only the requested one.
			MIXERCONTROLDETAILS_BOOLEAN result = (MIXERCONTROLDETAILS_BOOLEAN) Marshal.PtrToStructure(mxcd.paDetails, typeof(MIXERCONTROLDETAILS_BOOLEAN));
			mixers[active].LineItems[line].Checked=(result.fValue==0x0);

			FiniQueryParams(mxlc, mxcd);
		}

		/// <summary>
		/// This prepares a single-control query by type (MUTE) and a single-channel boolean details
		/// buffer. Both pointers come from AllocHGlobal and must be released with FiniQueryParams.
		/// </summary>
		private void InitQueryParams(out MIXERLINECONTROLS mxlc, out MIXERCONTROLDETAILS mxcd) {
			mxlc = new MIXERLINECONTROLS();
			mxlc.cbStruct=Marshal.SizeOf(mxlc);
			mxlc.cControls=1;
			mxlc.dwControlType=MIXERCONTROL_CONTROLTYPE_MUTE;
			mxlc.pamxctrl=Marshal.AllocHGlobal(Marshal.SizeOf(typeof(MIXERCONTROL)));
			mxlc.cbmxctrl=Marshal.SizeOf(typeof(MIXERCONTROL));

			mxcd = new MIXERCONTROLDETAILS();
			mxcd.cbStruct=Marshal.SizeOf(mxcd);
			mxcd.cChannels=1;
			mxcd.cMultipleItems=0;
			mxcd.paDetails=Marshal.AllocHGlobal(Marshal.SizeOf(typeof(MIXERCONTROLDETAILS_BOOLEAN)));
			mxcd.cbDetails=Marshal.SizeOf(typeof(MIXERCONTROLDETAILS_BOOLEAN));
		}

		private void FiniQueryParams(MIXERLINECONTROLS mxlc, MIXERCONTROLDETAILS mxcd) {
			Marshal.FreeHGlobal(mxlc.pamxctrl);
			Marshal.FreeHGlobal(mxcd.paDetails);
		}

		private void autorun_item_Click(object sender, System.EventArgs e) {
			try {
				// Checked mirrors whether the Run value exists. Deleting removes autostart, and
				// adding stores this assembly's path.
				if (autorun_item.Checked) {
					autorun_key.DeleteValue("TrayMC");
				} else {
					autorun_key.SetValue("TrayMC", System.Reflection.Assembly.GetExecutingAssembly().Location);
				}
			} catch (ArgumentException) {
				MessageBox.Show("Why are you messing with the registry while I'm running?", "Hey, stop it!");
			} finally {
				// This runs in finally, so the check mark flips even when the registry call threw.
				autorun_item.Checked=!autorun_item.Checked;
			}
		}

		private void about_item_Click(object sender, System.EventArgs e) {
			aboutbox.ShowDialog();
		}

		private void exit_item_Click(object sender, System.EventArgs e) {
			// Close the main window
			this.Close();
		}

		/// <summary>
		/// The sender must be one of the mixer menu items. The chosen index is saved to the
		/// registry as the default for the next start.
		/// </summary>
		internal void change_mixer_Click(object sender, System.EventArgs e) {
			// Find our new mixer object, and activate it
			int i;
			for (i=0; i<mixers.Length; i++) {
				if (Object.ReferenceEquals(sender, mixers[i].MenuItem)) break;
			}
			// This still points at the previous mixer. The constructor sets active to 0 before its
			// first call so that this index is valid.
			mixers[active].MenuItem.Checked=false;
			(sender as MenuItem).Checked=true;
			active=i;

			// Clean out old lines from the tray menu
			for (i=0; context_menu.MenuItems[i].Text!="-"; i++) ;
			for (i=i+1; context_menu.MenuItems[i].Text!="-"; i++) ;
			for (i=i+1; context_menu.MenuItems[i].Text!="-"; ) context_menu.MenuItems.RemoveAt(i);

			// Add new lines to tray menu
			for (i=0; i<mixers[active].Lines.Length; i++) {
				// With 2 mixers, line items start at 2+0+3 = 5, which is just after the separator
				// at index 4 that InitMixers added at mixers.Length+2.
				context_menu.MenuItems.Add(mixers.Length+i+3, mixers[active].LineItems[i]);
			}
			RefreshState();
			settings_key.SetValue(DEFAULT_MIXER, active);
		}

		/// <summary>
		/// The index found here is the position of the clicked item in the active mixer's
		/// LineItems.
		/// </summary>
		internal void line_Click(object sender, System.EventArgs e) {
			int i;
			for (i=0; i<mixers[active].LineItems.Length; i++) {
				if (Object.ReferenceEquals(sender, mixers[active].LineItems[i])) break;
			}
			// A checked item is unmuted, so a click mutes it; SetMute sets the check mark from the device.
			SetMute(i, (sender as MenuItem).Checked);
		}


		protected override void WndProc(ref Message m) {
			// Messages arrive here because each mixer was opened with CALLBACK_WINDOW and this
			// form's Handle, so a change made outside the tray menu reaches RefreshState and the
			// check marks stay current.
			if (m.Msg==MM_MIXM_CONTROL_CHANGE) {
				RefreshState();
			}
			base.WndProc (ref m);
		}
	}
}

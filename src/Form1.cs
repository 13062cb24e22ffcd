/*
 * Main window, created once through GetInstance, that lists the running processes and sets their
 * priorities. Load runs a first update and starts the timer, and each tick runs the same update.
 * UpdateProcesses samples every process's total processor time and turns the difference from the
 * previous sample into usage. It then replaces the parallel processes, names and usages arrays
 * together, and only after that lets each active configuration pick a priority. GetUsageOf and
 * GetProcessOpen answer from those arrays, so they reflect the last update. The menus edit the
 * Configuration singleton, and each boolean option is switched by reflection on the Configuration
 * field named in its item's Tag.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;

namespace SmartPrioritizer {
	public class Form1 : Form {
		/// <summary>
		/// Set on the first GetInstance call; the constructor is private, so every caller shares
		/// this one window.
		/// </summary>
		static Form1 instance = null;

		ListView list;
		MenuStrip menu;
		ToolStripItem exitItem;
		ToolStripMenuItem addItem;
		ToolStripMenuItem activeItem;
		ToolStripMenuItem usePasswordItem;
		NotifyIcon notify;
		// The total usage of the last updates, oldest first, for the notification area's graph.
		float[] history = new float[16];
		/// <summary>
		/// Interval in milliseconds, taken from the configuration's delay in seconds: 2.5 seconds
		/// gives 2500.
		/// </summary>
		internal System.Windows.Forms.Timer timer;

		// What the last update measured: the processes, their names and their usage in percent.
		Process[] processes = new Process[0];
		/// <summary>
		/// Index i of names and usages describes processes[i]; a name stays null when reading it
		/// threw.
		/// </summary>
		string[] names = new string[0];
		float[] usages = new float[0];
		float totalUsage;
		/// <summary>
		/// Process Id to the TotalProcessorTime read at the last update, so each update can take a
		/// difference.
		/// </summary>
		Hashtable lastTimes = new Hashtable();
		/// <summary>
		/// Starts at construction, so the first update's elapsed time runs from the window's
		/// creation.
		/// </summary>
		DateTime lastUpdate = DateTime.Now;

		public static Form1 GetInstance() {
			if ( instance == null ) {
				instance = new Form1();
			}
			return instance;
		}

		private Form1() {
			Text = "Smart Prioritizer";
			ClientSize = new Size( 540, 420 );

			list = new ListView();
			list.Dock = DockStyle.Fill;
			list.View = View.Details;
			list.FullRowSelect = true;
			list.MultiSelect = false;
			list.HideSelection = false;
			list.Sorting = SortOrder.Ascending;
			list.Columns.Add( "Process", 180 );
			list.Columns.Add( "Id", 60 );
			list.Columns.Add( "Usage", 70 );
			list.Columns.Add( "Priority", 100 );
			list.Columns.Add( "Configuration", 100 );
			Controls.Add( list );

			menu = new MenuStrip();
			ToolStripMenuItem file = new ToolStripMenuItem( "&File" );
			file.DropDownItems.Add( "&Save", null, new EventHandler( SaveClick ) );
			file.DropDownItems.Add( "&Export...", null, new EventHandler( ExportClick ) );
			file.DropDownItems.Add( "&Import...", null, new EventHandler( ImportClick ) );
			file.DropDownItems.Add( "&Merge...", null, new EventHandler( MergeClick ) );
			file.DropDownItems.Add( "&Reset", null, new EventHandler( ResetClick ) );
			// Kept so ApplyAccess can leave Exit enabled while refusing everything else.
			exitItem = file.DropDownItems.Add( "E&xit", null, new EventHandler( ExitClick ) );
			menu.Items.Add( file );

			ToolStripMenuItem process = new ToolStripMenuItem( "&Process" );
			addItem = (ToolStripMenuItem)process.DropDownItems.Add( "&Add To Configuration", null, new EventHandler( AddClick ) );
			activeItem = (ToolStripMenuItem)process.DropDownItems.Add( "A&ctive", null, new EventHandler( ActiveClick ) );
			// Enabled and checked states are worked out from the current selection each time this
			// menu opens.
			process.DropDownOpening += new EventHandler( ProcessOpening );
			menu.Items.Add( process );

			ToolStripMenuItem options = new ToolStripMenuItem( "&Options" );
			AddOption( options, "&Enabled", "Enabled" );
			AddOption( options, "&Hide In Taskbar", "HideInTaskbar" );
			AddOption( options, "Show In &Notification Area", "ShowInNotify" );
			AddOption( options, "Start &Minimized", "StartMin" );
			AddOption( options, "Start With &Windows", "StartWithWin" );
			AddOption( options, "&Auto Runaway Rule", "AutoRunawayRule" );
			AddOption( options, "Use Priority &Boost", "UsePriorityBoost" );
			AddOption( options, "Show &Tooltips", "ShowTooltips" );
			AddOption( options, "Tray As &Graph", "TrayAsGraph" );
			options.DropDownItems.Add( "&Update Delay...", null, new EventHandler( UpdateDelayClick ) );
			options.DropDownOpening += new EventHandler( OptionsOpening );
			menu.Items.Add( options );

			ToolStripMenuItem security = new ToolStripMenuItem( "&Security" );
			security.DropDownItems.Add( "&Set Password...", null, new EventHandler( SetPasswordClick ) );
			usePasswordItem = (ToolStripMenuItem)security.DropDownItems.Add( "&Use Password", null, new EventHandler( UsePasswordClick ) );
			security.DropDownOpening += new EventHandler( SecurityOpening );
			menu.Items.Add( security );

			Controls.Add( menu );
			MainMenuStrip = menu;

			timer = new System.Windows.Forms.Timer();
			// The cast truncates: a delay of 1.0005 seconds gives 1000 ms.
			timer.Interval = (int)( Configuration.GetInstance().UpdateDelay * 1000 );
			timer.Tick += new EventHandler( TimerTick );
			// The first update runs on Load, so the list is filled before the first tick.
			Load += new EventHandler( FormLoad );

			notify = new NotifyIcon();
			notify.Text = "Smart Prioritizer";
			notify.DoubleClick += new EventHandler( NotifyDoubleClick );
			FormClosed += new FormClosedEventHandler( WindowClosed );

			Shown += new EventHandler( WindowShown );
			// Both run last, as they use the list, the notify icon and the menu built above.
			ApplyOptions();
			ApplyAccess();
		}

		// With access refused, the configuration's menus are disabled; Exit stays.
		internal void ApplyAccess() {
			bool open = !Configuration.GetInstance().accessDisabled;
			// Index 0 is the File menu, which is handled item by item below so that Exit stays
			// usable; this needs File to be added first.
			for ( int i = 1; i < menu.Items.Count; i++ ) {
				menu.Items[i].Enabled = open;
			}
			ToolStripItemCollection file = ( (ToolStripMenuItem)menu.Items[0] ).DropDownItems;
			for ( int i = 0; i < file.Count; i++ ) {
				file[i].Enabled = open || file[i] == exitItem;
			}
		}

		void SetPasswordClick( object sender, EventArgs e ) {
			string password = PromptDialog.Ask( "Set Password", "New password:", "", true );
			if ( password != null ) {
				Configuration.GetInstance().SavePassword( password );
			}
		}

		void UsePasswordClick( object sender, EventArgs e ) {
			Configuration config = Configuration.GetInstance();
			config.UsingPassword = !config.UsingPassword;
		}

		void SecurityOpening( object sender, EventArgs e ) {
			usePasswordItem.Checked = Configuration.GetInstance().UsingPassword;
		}

		// Minimized once shown and mapped: Mono keeps a window that is minimized before as a normal one.
		void WindowShown( object sender, EventArgs e ) {
			if ( Configuration.GetInstance().StartMin ) {
				// BeginInvoke queues the call, so the window is minimized only after the Shown
				// handler has returned.
				BeginInvoke( new MethodInvoker( Minimize ) );
			}
		}

		void Minimize() {
			WindowState = FormWindowState.Minimized;
		}

		void NotifyDoubleClick( object sender, EventArgs e ) {
			// Show undoes a hidden window and Normal undoes a minimized one; Activate brings it to
			// the front.
			Show();
			WindowState = FormWindowState.Normal;
			Activate();
		}

		void WindowClosed( object sender, FormClosedEventArgs e ) {
			notify.Visible = false;
		}

		void FormLoad( object sender, EventArgs e ) {
			UpdateProcesses();
			timer.Start();
		}

		void TimerTick( object sender, EventArgs e ) {
			UpdateProcesses();
		}

		// Usage is the processor time since the last update over the elapsed time and the processor count.
		internal void UpdateProcesses() {
			DateTime now = DateTime.Now;
			// Scaled by the processor count, so a process that keeps every processor busy reads
			// 100%: 1000 ms on 4 processors gives 4000, and 2000 ms of processor time gives 2000 *
			// 100 / 4000 = 50%.
			double elapsed = ( now - lastUpdate ).TotalMilliseconds * Environment.ProcessorCount;
			Process[] current = Process.GetProcesses();
			string[] currentNames = new string[ current.Length ];
			float[] currentUsages = new float[ current.Length ];
			Hashtable times = new Hashtable();
			float total = 0;

			for ( int i = 0; i < current.Length; i++ ) {
				try {
					currentNames[i] = current[i].ProcessName;
					TimeSpan time = current[i].TotalProcessorTime;
					times[ current[i].Id ] = time;
					// A process first seen now has no earlier sample and keeps a usage of 0 for
					// this update.
					if ( lastTimes.ContainsKey( current[i].Id ) ) {
						currentUsages[i] = (float)( ( time - (TimeSpan)lastTimes[ current[i].Id ] ).TotalMilliseconds * 100 / elapsed );
					}
				}
				catch ( Exception ) {
					// The process exited meanwhile.
				}
				// Added outside the try, so a process that failed counts with its usage of 0.
				total += currentUsages[i];
			}

			Configuration config = Configuration.GetInstance();
			// A process that was there at the last update and is gone now is forgotten.
			for ( int i = 0; i < processes.Length; i++ ) {
				// Reads the previous update's arrays, so this loop must stay before they are
				// replaced below.
				int index = config.IsConfigured( names[i] );
				if ( index > -1 && !times.ContainsKey( processes[i].Id ) ) {
					( (ProcessConfiguration)config.ProcessConfigurations[index] ).ForgetId( processes[i].Id );
				}
			}

			// Replaced together, so that an index means the same process in every array.
			processes = current;
			names = currentNames;
			usages = currentUsages;
			totalUsage = total;
			lastTimes = times;
			lastUpdate = now;
			// Shifts the 16 entries one place toward the start, dropping the oldest, and puts the
			// newest last.
			Array.Copy( history, 1, history, 0, history.Length - 1 );
			history[ history.Length - 1 ] = total;
			if ( config.ShowInNotify && config.TrayAsGraph ) {
				DrawTray();
			}

			// All usage is measured before any priority is decided, as conditions read other processes' usage.
			if ( config.Enabled ) {
				// Runs on the arrays just measured, so a condition on another process reads the
				// same update's usage.
				for ( int i = 0; i < current.Length; i++ ) {
					int index = config.IsConfigured( currentNames[i] );
					if ( index < 0 ) {
						continue;
					}
					ProcessConfiguration pc = (ProcessConfiguration)config.ProcessConfigurations[index];
					if ( !pc.Active ) {
						continue;
					}
					try {
						// The Id lets the configuration tell instances of one name apart; ForgetId
						// above clears it once an instance is gone.
						ProcessPriorityClass priority = pc.DeterminePriority( current[i].Id, currentUsages[i] );
						// Priority is written only when it differs from the current one.
						if ( current[i].PriorityClass != priority ) {
							current[i].PriorityClass = priority;
						}
						// Boost is written at every update for each active configured process,
						// whatever the priority.
						current[i].PriorityBoostEnabled = config.UsePriorityBoost;
					}
					catch ( Exception ) {
						// The process refused or exited meanwhile.
					}
				}
			}
			// Refreshed last so the list shows the priorities just set.
			RefreshList();
		}

		// "Processor" is the total; any other name is that process, its instances added.
		public float GetUsageOf( string name ) {
			if ( name == "Processor" ) {
				return totalUsage;
			}
			float usage = 0;
			// Sums every instance with that name: instances at 10% and 5% give 15; a name not
			// found gives 0.
			for ( int i = 0; i < names.Length; i++ ) {
				if ( names[i] == name ) {
					usage += usages[i];
				}
			}
			return usage;
		}

		public bool GetProcessOpen( string name ) {
			// Answers from the last update, not from the live process table.
			return Array.IndexOf( names, name ) > -1;
		}

		/// <summary>
		/// Description and pattern alternate, separated by bars.
		/// </summary>
		const string FileFilter = "Smart Prioritizer Configuration (*.Configuration)|*.Configuration|All files (*.*)|*.*";

		void SaveClick( object sender, EventArgs e ) {
			Configuration.GetInstance().Save();
		}

		void ExportClick( object sender, EventArgs e ) {
			SaveFileDialog dialog = new SaveFileDialog();
			dialog.Filter = FileFilter;
			if ( dialog.ShowDialog( this ) == DialogResult.OK ) {
				Configuration.GetInstance().ExportConfiguration( dialog.FileName );
			}
		}

		// The file chosen to read, or null.
		string OpenPath() {
			OpenFileDialog dialog = new OpenFileDialog();
			dialog.Filter = FileFilter;
			if ( dialog.ShowDialog( this ) == DialogResult.OK ) {
				return dialog.FileName;
			}
			return null;
		}

		void ImportClick( object sender, EventArgs e ) {
			string path = OpenPath();
			if ( path != null ) {
				Configuration.GetInstance().ImportConfiguration( path );
				// Refreshed so the Configuration column shows the imported state.
				RefreshList();
			}
		}

		void MergeClick( object sender, EventArgs e ) {
			string path = OpenPath();
			if ( path != null ) {
				Configuration.GetInstance().MergeConfiguration( path );
				RefreshList();
			}
		}

		void ResetClick( object sender, EventArgs e ) {
			Configuration.GetInstance().Reset();
			RefreshList();
		}

		void ExitClick( object sender, EventArgs e ) {
			Close();
		}

		void AddOption( ToolStripMenuItem options, string text, string field ) {
			// The Tag holds the name of a public bool field of Configuration, read by
			// OptionsOpening and OptionClick.
			options.DropDownItems.Add( text, null, new EventHandler( OptionClick ) ).Tag = field;
		}

		void OptionsOpening( object sender, EventArgs e ) {
			ToolStripItemCollection items = ( (ToolStripMenuItem)sender ).DropDownItems;
			for ( int i = 0; i < items.Count; i++ ) {
				// Items without a Tag, such as Update Delay, are not options and are skipped.
				if ( items[i].Tag != null ) {
					( (ToolStripMenuItem)items[i] ).Checked = (bool)typeof( Configuration ).GetField( (string)items[i].Tag ).GetValue( Configuration.GetInstance() );
				}
			}
		}

		void OptionClick( object sender, EventArgs e ) {
			SwitchOption( (string)( (ToolStripItem)sender ).Tag );
		}

		// Switches the option that the configuration holds in the field of that name, and applies it.
		internal void SwitchOption( string field ) {
			FieldInfo option = typeof( Configuration ).GetField( field );
			option.SetValue( Configuration.GetInstance(), !(bool)option.GetValue( Configuration.GetInstance() ) );
			// ApplyOptions handles only the window's options; the others, such as Enabled and
			// UsePriorityBoost, are read where they are used, for instance at each update.
			ApplyOptions();
		}

		void ApplyOptions() {
			Configuration config = Configuration.GetInstance();
			ShowInTaskbar = !config.HideInTaskbar;
			list.ShowItemToolTips = config.ShowTooltips;
			notify.Visible = config.ShowInNotify;
			DrawTray();
		}

		// The notification area shows the window's icon, or the recent total usage as a graph.
		void DrawTray() {
			if ( !Configuration.GetInstance().TrayAsGraph ) {
				notify.Icon = Icon;
				return;
			}
			// One pixel column for each of the 16 history entries.
			Bitmap graph = new Bitmap( 16, 16 );
			Graphics g = Graphics.FromImage( graph );
			g.Clear( Color.Black );
			for ( int x = 0; x < history.Length; x++ ) {
				// Height is usage * 16 / 100, capped at 15: 50% gives 8, a line from y 15 up to y
				// 7; 100% or more reaches the top row.
				g.DrawLine( Pens.Lime, x, 15, x, 15 - Math.Min( 15, (int)( history[x] * 16 / 100 ) ) );
			}
			g.Dispose();
			notify.Icon = Icon.FromHandle( graph.GetHicon() );
		}

		void UpdateDelayClick( object sender, EventArgs e ) {
			string text = PromptDialog.Ask( "Update Delay", "Seconds between updates:", Configuration.GetInstance().UpdateDelay.ToString(), false );
			// Null means Cancel, which changes nothing and shows no message.
			if ( text != null && !SetUpdateDelay( text ) ) {
				MessageBox.Show( "The update delay must be a positive number of seconds.", "Smart Prioritizer: Update Delay", MessageBoxButtons.OK, MessageBoxIcon.Error );
			}
		}

		// Text that is not a positive number of seconds that the timer can take is refused and changes nothing.
		internal bool SetUpdateDelay( string text ) {
			float delay;
			// Written as a negated range so NaN, which fails both comparisons, is refused too:
			// "-2" gives -2000 and "0.0005" gives 0.5, both refused, while "2.5" gives 2500.
			if ( !float.TryParse( text, out delay ) || !( delay * 1000 >= 1 && delay * 1000 <= int.MaxValue ) ) {
				return false;
			}
			Configuration.GetInstance().UpdateDelay = delay;
			// Truncated: 0.0015 seconds gives 1.5 and then 1 ms.
			timer.Interval = (int)( delay * 1000 );
			return true;
		}

		string SelectedName() {
			if ( list.SelectedItems.Count == 0 ) {
				return null;
			}
			// Text is the first column, the process name.
			return list.SelectedItems[0].Text;
		}

		void ProcessOpening( object sender, EventArgs e ) {
			Configuration config = Configuration.GetInstance();
			int index = config.IsConfigured( SelectedName() );
			// Add needs a selected name that is not yet configured; Active needs one that is.
			addItem.Enabled = SelectedName() != null && index < 0;
			activeItem.Enabled = index > -1;
			activeItem.Checked = index > -1 && ( (ProcessConfiguration)config.ProcessConfigurations[index] ).Active;
		}

		void AddClick( object sender, EventArgs e ) {
			AddToConfiguration( SelectedName() );
		}

		void ActiveClick( object sender, EventArgs e ) {
			SwitchActive( SelectedName() );
		}

		// With Auto Runaway Rule on, a new configuration gets the rule that the default configuration gives the program.
		internal void AddToConfiguration( string name ) {
			Configuration config = Configuration.GetInstance();
			int index = config.NewProcess( name );
			// A negative index means nothing was added, so no rule is given and the list is left
			// alone.
			if ( index < 0 ) {
				return;
			}
			if ( config.AutoRunawayRule ) {
				ProcessRule rule = new ProcessRule( ProcessPriorityClass.Idle );
				rule.Name = "Runaway Control";
				rule.Enabled = true;
				// The text is parsed by Condition.FromString and must follow the form that
				// Condition's ToString gives back.
				rule.Conditions.Add( Condition.FromString( "Total Processor Usage is > 95% for 0 seconds" ) );
				rule.Conditions.Add( Condition.FromString( "This Process' Usage is > 90% for 2 seconds" ) );
				( (ProcessConfiguration)config.ProcessConfigurations[index] ).ProcessRules.Add( rule );
			}
			RefreshList();
		}

		internal void SwitchActive( string name ) {
			Configuration config = Configuration.GetInstance();
			int index = config.IsConfigured( name );
			if ( index > -1 ) {
				ProcessConfiguration pc = (ProcessConfiguration)config.ProcessConfigurations[index];
				pc.Active = !pc.Active;
				RefreshList();
			}
		}

		// A configured process's points and rules, for its row's tooltip.
		static string Describe( ProcessConfiguration pc ) {
			string text = "";
			for ( int i = 0; i < pc.PriorityPoints.Count; i++ ) {
				PriorityPoint pp = (PriorityPoint)pc.PriorityPoints[i];
				// For example, "From 30%: AboveNormal" for a point at 30%.
				text += "From " + pp.Usage + "%: " + pp.Priority + "\n";
			}
			for ( int i = 0; i < pc.ProcessRules.Count; i++ ) {
				ProcessRule pr = (ProcessRule)pc.ProcessRules[i];
				text += pr.Name + ( pr.Enabled ? "" : " (disabled)" ) + ": " + pr.Priority + " when\n";
				for ( int j = 0; j < pr.Conditions.Count; j++ ) {
					text += "    " + pr.Conditions[j].ToString() + "\n";
				}
			}
			// Drops the last newline; it is empty when there are no points or rules.
			return text.TrimEnd();
		}

		int SelectedId() {
			if ( list.SelectedItems.Count == 0 ) {
				return -1;
			}
			// The Tag is the boxed Id that RefreshList stores, so this cast must match it.
			return (int)list.SelectedItems[0].Tag;
		}

		void RefreshList() {
			Configuration config = Configuration.GetInstance();
			// Kept by Id before the items are cleared, so the same process can be selected again.
			int selected = SelectedId();

			list.BeginUpdate();
			list.Items.Clear();
			for ( int i = 0; i < processes.Length; i++ ) {
				// Entries whose name could not be read are left out.
				if ( names[i] == null ) {
					continue;
				}
				string priority = "";
				try {
					// Reading the priority can throw for a process that cannot be queried or has
					// exited; the column is then left blank.
					priority = processes[i].PriorityClass.ToString();
				}
				catch ( Exception ) {
				}
				string state = "";
				int index = config.IsConfigured( names[i] );
				if ( index > -1 ) {
					state = ( (ProcessConfiguration)config.ProcessConfigurations[index] ).Active ? "Active" : "Configured";
				}

				ListViewItem item = new ListViewItem( new string[] { names[i], processes[i].Id.ToString(), usages[i].ToString( "0.0" ) + "%", priority, state } );
				item.Tag = processes[i].Id;
				if ( index > -1 ) {
					item.ToolTipText = Describe( (ProcessConfiguration)config.ProcessConfigurations[index] );
				}
				list.Items.Add( item );
			}
			list.EndUpdate();
			// Selected once the list is sorted, as the sorting keeps the selected places rather than the items.
			for ( int i = 0; i < list.Items.Count; i++ ) {
				// Every other item is deselected; if the selected process is gone, or nothing was
				// selected (-1), none stays selected.
				list.Items[i].Selected = (int)list.Items[i].Tag == selected;
			}
		}
	}
}

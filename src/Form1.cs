using System;
using System.Collections;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;

namespace SmartPrioritizer {
	public class Form1 : Form {
		static Form1 instance = null;

		ListView list;
		MenuStrip menu;
		ToolStripItem exitItem;
		ToolStripMenuItem addItem;
		ToolStripMenuItem activeItem;
		System.Windows.Forms.Timer timer;

		// What the last update measured: the processes, their names and their usage in percent.
		Process[] processes = new Process[0];
		string[] names = new string[0];
		float[] usages = new float[0];
		float totalUsage;
		Hashtable lastTimes = new Hashtable();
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
			exitItem = file.DropDownItems.Add( "E&xit", null, new EventHandler( ExitClick ) );
			menu.Items.Add( file );

			ToolStripMenuItem process = new ToolStripMenuItem( "&Process" );
			addItem = (ToolStripMenuItem)process.DropDownItems.Add( "&Add To Configuration", null, new EventHandler( AddClick ) );
			activeItem = (ToolStripMenuItem)process.DropDownItems.Add( "A&ctive", null, new EventHandler( ActiveClick ) );
			process.DropDownOpening += new EventHandler( ProcessOpening );
			menu.Items.Add( process );

			Controls.Add( menu );
			MainMenuStrip = menu;

			timer = new System.Windows.Forms.Timer();
			timer.Interval = (int)( Configuration.GetInstance().UpdateDelay * 1000 );
			timer.Tick += new EventHandler( TimerTick );
			Load += new EventHandler( FormLoad );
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
					if ( lastTimes.ContainsKey( current[i].Id ) ) {
						currentUsages[i] = (float)( ( time - (TimeSpan)lastTimes[ current[i].Id ] ).TotalMilliseconds * 100 / elapsed );
					}
				}
				catch ( Exception ) {
					// The process exited meanwhile.
				}
				total += currentUsages[i];
			}

			Configuration config = Configuration.GetInstance();
			// A process that was there at the last update and is gone now is forgotten.
			for ( int i = 0; i < processes.Length; i++ ) {
				int index = config.IsConfigured( names[i] );
				if ( index > -1 && !times.ContainsKey( processes[i].Id ) ) {
					( (ProcessConfiguration)config.ProcessConfigurations[index] ).ForgetId( processes[i].Id );
				}
			}

			processes = current;
			names = currentNames;
			usages = currentUsages;
			totalUsage = total;
			lastTimes = times;
			lastUpdate = now;

			// All usage is measured before any priority is decided, as conditions read other processes' usage.
			if ( config.Enabled ) {
				for ( int i = 0; i < current.Length; i++ ) {
					int index = config.IsConfigured( currentNames[i] );
					if ( index < 0 || !( (ProcessConfiguration)config.ProcessConfigurations[index] ).Active ) {
						continue;
					}
					try {
						ProcessPriorityClass priority = ( (ProcessConfiguration)config.ProcessConfigurations[index] ).DeterminePriority( current[i].Id, currentUsages[i] );
						if ( current[i].PriorityClass != priority ) {
							current[i].PriorityClass = priority;
						}
						current[i].PriorityBoostEnabled = config.UsePriorityBoost;
					}
					catch ( Exception ) {
						// The process refused or exited meanwhile.
					}
				}
			}
			RefreshList();
		}

		// "Processor" is the total; any other name is that process, its instances added.
		public float GetUsageOf( string name ) {
			if ( name == "Processor" ) {
				return totalUsage;
			}
			float usage = 0;
			for ( int i = 0; i < names.Length; i++ ) {
				if ( names[i] == name ) {
					usage += usages[i];
				}
			}
			return usage;
		}

		public bool GetProcessOpen( string name ) {
			return Array.IndexOf( names, name ) > -1;
		}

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

		string SelectedName() {
			if ( list.SelectedItems.Count == 0 ) {
				return null;
			}
			return list.SelectedItems[0].Text;
		}

		void ProcessOpening( object sender, EventArgs e ) {
			Configuration config = Configuration.GetInstance();
			int index = config.IsConfigured( SelectedName() );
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
			if ( index < 0 ) {
				return;
			}
			if ( config.AutoRunawayRule ) {
				ProcessRule rule = new ProcessRule( ProcessPriorityClass.Idle );
				rule.Name = "Runaway Control";
				rule.Enabled = true;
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

		int SelectedId() {
			if ( list.SelectedItems.Count == 0 ) {
				return -1;
			}
			return (int)list.SelectedItems[0].Tag;
		}

		void RefreshList() {
			Configuration config = Configuration.GetInstance();
			int selected = SelectedId();

			list.BeginUpdate();
			list.Items.Clear();
			for ( int i = 0; i < processes.Length; i++ ) {
				if ( names[i] == null ) {
					continue;
				}
				string priority = "";
				try {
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
				list.Items.Add( item );
			}
			list.EndUpdate();
			// Selected once the list is sorted, as the sorting keeps the selected places rather than the items.
			for ( int i = 0; i < list.Items.Count; i++ ) {
				list.Items[i].Selected = (int)list.Items[i].Tag == selected;
			}
		}
	}
}

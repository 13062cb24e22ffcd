/*
 * Loads, holds and saves the program's settings through one shared instance, which is built on the
 * first GetInstance call. Building it checks the password state kept in the registry, records
 * whether a Run-key autostart value exists and reads a line-based text file of option keywords and
 * per-process blocks. One reader serves two passes: GetBasicConfig takes option lines up to
 * "Process List:", then GetConfigurations reads "Name:" … "End Process" blocks, handing each
 * nested rule block to ReadProcessRule. Save rewrites the file beside the executable and sets the
 * Run key to match StartWithWin, while Export, Import and Merge use the same format at a chosen
 * path.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Windows.Forms;
using Microsoft.Win32;
using System.Security.Cryptography;
using System.Collections;

class Configuration {
	/// <summary>
	/// Holds ProcessConfiguration objects in the order they were read or added; IsConfigured and
	/// NewProcess hand out indexes into this list.
	/// </summary>
	public ArrayList ProcessConfigurations;

	public bool Enabled;
	public bool HideInTaskbar;
	public bool ShowInNotify;
	public bool StartMin;
	public bool StartWithWin;
	public bool AutoRunawayRule;

	/// <summary>
	/// Set to true when SecurityCheck finds the registry key or values missing or not matching, or
	/// when CheckPassword can't read the stored hash.
	/// </summary>
	public bool accessDisabled;

	/// <summary>
	/// Defaults to 1000 in the constructor and is replaced by the number on the line after "Update
	/// Delay:" in the file; the default file written by AssertConfigFile gives 1.
	/// </summary>
	public float UpdateDelay;

	public bool UsePriorityBoost;

	public bool ShowTooltips;

	public bool TrayAsGraph;

	/// <summary>
	/// Static, so a failure while building the instance stays visible to callers after GetInstance
	/// returns; the constructor resets it to false before reading.
	/// </summary>
	public static bool failed;

	/// <summary>
	/// Created lazily by GetInstance; every caller after the first gets this same object and its
	/// lists.
	/// </summary>
	static Configuration instance = null;

	public static Configuration GetInstance() {
		if ( instance == null ) {
			instance = new Configuration();
		}
		if( instance == null ){
			failed = true;
		}
		return instance;
	}

	/// <summary>
	/// Filled by SecurityCheck from the registry and by the UsingPassword setter after a successful
	/// write.
	/// </summary>
	private bool usingPassword;

	/// <summary>
	/// Setting this rewrites "Security Options" so it encodes the new on/off state against the
	/// currently stored password hash.
	/// </summary>
	public bool UsingPassword {
		get {
			return usingPassword;
		}
		set {
			RegistryKey security=null;
			byte[] newOptions=null;
			byte[] password=null;
			byte[] hash=null;
			MD5 md5 = null;

			// A missing key or missing "Security Password" value makes a call below throw, which
			// lands in the catch; usingPassword then keeps its old value.
			try {
				security = Registry.LocalMachine;
				security = security.OpenSubKey( "SOFTWARE\\Smart Prioritizer", true );
				password = (byte[])security.GetValue( "Security Password" );
				// The buffer is the stored hash plus one flag byte, e.g. a 16-byte MD5 hash gives
				// 17 bytes, the last being 255 for on or 0 for off.
				newOptions = new byte[ password.Length + 1 ];
				for ( int i = 0; i < password.Length; i++ ) {
					newOptions[i] = password[i];
				}
				newOptions[ newOptions.Length - 1 ] = (byte)(value == true ? 255 : 0);
				md5 = new MD5CryptoServiceProvider();
				// SecurityCheck rebuilds this same buffer with both flag values and compares each
				// result with "Security Options" to learn the state.
				hash = md5.ComputeHash( newOptions );
				security.SetValue( "Security Options", hash, RegistryValueKind.Binary );
				usingPassword = value;
			}
			catch ( Exception ) {
				MessageBox.Show( "Smart Prioritizer was not able to save the password changes to the registry. Make sure you have access to 'HKEY_LOCAL_MACHINE\\Software\\Smart Prioritizer'.", "Smart Prioritizer: Password Set Error", MessageBoxButtons.OK, MessageBoxIcon.Error );
			}
		}
	}

	/// <summary>
	/// Stores only the MD5 of the password's bytes under "Security Password"; the plain text is not
	/// written.
	/// </summary>
	public void SavePassword( string password ) {
		RegistryKey security = null;
		byte[] hash;
		MD5 md5 = null;

		try {
			security = Registry.LocalMachine;
			security = security.OpenSubKey( "SOFTWARE\\Smart Prioritizer", true );
			md5 = new MD5CryptoServiceProvider();
			hash = md5.ComputeHash( Module1.StringToByteArray( password ) );
			security.SetValue( "Security Password", hash, RegistryValueKind.Binary );
			// Reassigning the current state re-runs the setter, so "Security Options" is rehashed
			// over the new password hash; without it SecurityCheck would match neither flag value
			// on the next start and disable access.
			UsingPassword = usingPassword;
		}
		catch ( Exception ) {
			MessageBox.Show( "Smart Prioritizer was not able to save the password changes to the registry. Make sure you have access to 'HKEY_LOCAL_MACHINE\\Software\\Smart Prioritizer'.", "Smart Prioritizer: Password Set Error", MessageBoxButtons.OK, MessageBoxIcon.Error );
		}
	}

	/// <summary>
	/// Hashes the given text the same way SavePassword does and compares it byte by byte with the
	/// stored hash.
	/// </summary>
	public bool CheckPassword( string password ) {
		RegistryKey security = null;
		MD5 md5 = null;
		byte[] checkPassword = null;

		try {
			security = Registry.LocalMachine;

			security = security.OpenSubKey( "SOFTWARE\\Smart Prioritizer", false );
			checkPassword = (byte[])security.GetValue( "Security Password" );

			md5 = new MD5CryptoServiceProvider();

			return ( Module1.CompareByteArray( md5.ComputeHash( Module1.StringToByteArray( password ) ), checkPassword ) );
		}
		catch ( Exception ) {

			MessageBox.Show( "Smart Prioritizer was not able to read the password from the registry. " +
							 "Make sure that you have access to 'HKEY_LOCAL_MACHINE\\Software\\Smart Prioritizer'. " +
							 "If this key doesn't exist, you must reinstall Smart Prioritizer. Access to the programs configuration has been disabled.", "Smart Prioritizer: Password Error", MessageBoxButtons.OK, MessageBoxIcon.Error );
			accessDisabled = true;
			return false;
		}

	}

	/// <summary>
	/// Private so instances come only through GetInstance; it sets defaults first, so any option
	/// absent from the file keeps its default.
	/// </summary>
	private Configuration() {
		ProcessConfigurations = new ArrayList();
		Enabled = false;
		HideInTaskbar = false;
		ShowInNotify = false;
		StartMin = false;
		// Read before the file is opened, because AssertConfigFile sets StartWithWin to true when
		// no file sits beside the executable.
		StartWithWin = GetWinStartup();
		AutoRunawayRule = false;
		accessDisabled = false;
		UpdateDelay = 1000;
		UsePriorityBoost = false;
		ShowTooltips = false;
		TrayAsGraph = false;
		failed = false;
		// Its return value is not used; it reports through usingPassword and accessDisabled.
		SecurityCheck();

		StreamReader s = AssertConfigFile();
		// A configuration that can't be read ends the program, as Main ends when failed.
		if ( s == null ) {
			failed = true;
			return;
		}

		// GetBasicConfig must run first: it leaves the reader just past "Process List:", where
		// GetConfigurations expects the first process header.
		GetBasicConfig( s );
		GetConfigurations( s );

		s.Close();
	}

	/// <summary>
	/// Decides the password state by testing both possible flag bytes against "Security Options": a
	/// match with 0 means no password, a match with 255 means a password is in use, and no match
	/// disables access.
	/// </summary>
	private bool SecurityCheck() {
		RegistryKey security = null;
		RegistryKey SMsecurity = null;
		RegistryKey config = null;

		byte[] options=null,password=null;
		byte[] checkPass=null;
		byte[] hash=null;
		MD5 md5=null;

		try {
			usingPassword = false;
			security = Registry.LocalMachine;
			// Opened read-only in two steps so a missing "Smart Prioritizer" subkey comes back as
			// null and gets its own message, rather than an exception.
			config = security.OpenSubKey( "SOFTWARE", false );
			SMsecurity = config.OpenSubKey( "Smart Prioritizer", false );
			if ( SMsecurity == null ) {
				MessageBox.Show( "Part of the configuration for this program has been removed, " +
								 "or the application was not installed correctly. " +
								 "The program will continue to operate but will not be accessible. " +
								 "To correct this problem, make sure you are logged in as an administrator " +
								 "and reinstall the program.", "Smart Prioritizer Configuration Error.", MessageBoxButtons.OK, MessageBoxIcon.Information );
				accessDisabled = true;
				return false;
			}
			else {
				options = (byte[])SMsecurity.GetValue( "Security Options" );
				password = (byte[])SMsecurity.GetValue( "Security Password" );
				if ( options != null && password != null ) {
					hash = new byte[ password.Length + 1 ];
					for ( int i = 0; i < password.Length; i++ ) {
						hash[i] = password[i];
					}
					// The flag-0 case is tried first; the same buffer is reused with its last byte
					// set to 255 for the second try.
					hash[ hash.Length - 1 ] = 0;
					md5 = new MD5CryptoServiceProvider();
					checkPass = md5.ComputeHash( hash );

					if ( Module1.CompareByteArray( options, checkPass ) ) {
						usingPassword = false;
						return true;
					}
					else {
						hash[ hash.Length - 1 ] = 255;
						checkPass = md5.ComputeHash( hash );
						if ( Module1.CompareByteArray( options, checkPass ) ) {
							usingPassword = true;
							return true;
						}
						else {
							MessageBox.Show( "Part of the configuration for this program has been tampered with, " +
								 "or the application was not installed correctly. " +
								 "The program will continue to operate but will not be accessible. " +
								 "To correct this problem, make sure you are logged in as an administrator " +
								 "and reinstall the program.", "Smart Prioritizer Configuration Error.", MessageBoxButtons.OK, MessageBoxIcon.Information );
							accessDisabled = true;
							return false;
						}
					}
				}
				else {
					MessageBox.Show( "Part of the configuration for this program has been removed, " +
								"or the application was not installed correctly. " +
								"The program will continue to operate but will not be accessible. " +
								"To correct this problem, make sure you are logged in as an administrator " +
								"and reinstall the program.", "Smart Prioritizer Configuration Error.", MessageBoxButtons.OK, MessageBoxIcon.Information );
					accessDisabled = true;
					return false;
				}
			}
		}
		catch ( Exception ) {
			MessageBox.Show( "The security options could not be verified. This is likely because of registry permission being denied. Make sure Smart Prioritizer has access to 'HKEY_LOCAL_MACHINE\\SOFTWARE\\Smart Prioritizer'", "Smart Prioritizer Configuration Security Check" );
			return false;
		}
	}

	/// <summary>
	/// Makes sure a configuration file exists and opens it. The file beside the executable comes
	/// first, then one of the same name in the working folder; only when neither exists is a
	/// default file created beside the executable.
	/// </summary>
	private StreamReader AssertConfigFile() {
		StreamWriter createFile = null;
		// Startup path is tried first, then a relative name, which resolves against the current
		// working folder.
		if ( !File.Exists( Application.StartupPath + "\\Smart Prioritizer.Configuration" ) ) {
			if ( !File.Exists( "Smart Prioritizer.Configuration" ) ) {
				try {
					createFile = File.CreateText( Application.StartupPath + "\\Smart Prioritizer.Configuration" );
				}
				catch ( UnauthorizedAccessException ) {
					MessageBox.Show( "Smart Prioritizer was not able to create a configuration file because you do not have write access " +
									 "to this directory:\n\n" + Application.StartupPath + "\n\nYou need to set this folders permissions to " +
									 "allow you write access. If you cannot do this, contact your system administrator", "Smart Prioritizer: Couldn't create configuration", MessageBoxButtons.OK, MessageBoxIcon.Error );
				}
				catch ( DirectoryNotFoundException ) {
					MessageBox.Show( "Smart Prioritizer was not able to create a configuration file because the directory was not accessible:" +
									 "\n\n" + Application.StartupPath + "\n\nIt may be on an unmapped drive.", "Smart Prioritizer: Couldn't create configuration", MessageBoxButtons.OK, MessageBoxIcon.Error );
				}
			}

			// No file is made when the working folder holds one, or when it can't be made.
			if ( createFile != null ) {
				// The default file enables the program, sets the delay to 1 and adds one active
				// "Smart Prioritizer" process with a point of 0:4 and an enabled "Runaway Control"
				// rule at Idle with two conditions.
				try {
					//Write Defaults
					createFile.WriteLine( "Enabled" );
					createFile.WriteLine( "Use Priority Boost" );
					createFile.WriteLine( "Update Delay:" );
					createFile.WriteLine( "1" );
					createFile.WriteLine( "Auto Runaway Rule" );
					createFile.WriteLine( "Show Tooltips" );
					createFile.WriteLine( "Process List:" );
					createFile.WriteLine( "Smart Prioritizer:" );
					createFile.WriteLine( "Active" );
					createFile.WriteLine( "PriorityPoint:0:4" );

					createFile.WriteLine( "Process Rule" );
					createFile.WriteLine( "Runaway Control" );
					createFile.WriteLine( "Enabled" );
					createFile.WriteLine( "Idle" );
					createFile.WriteLine( "Total Processor Usage is > 95% for 0 seconds" );
					createFile.WriteLine( "This Process' Usage is > 90% for 2 seconds" );
					createFile.WriteLine( "End Process Rule" );

					createFile.WriteLine( "End Process" );
					createFile.Close();
				}
				catch ( Exception ) {
					// A write failure sets failed, yet the reader below may still open whatever
					// part of the file was written.
					failed = true;
					MessageBox.Show( "Smart Prioritizer encountered an error while creating the configuration file. Please restart Smart Prioritizer.", "Smart Prioritizer: Error", MessageBoxButtons.OK, MessageBoxIcon.Error );
				}
			}
			// Runs whenever no file sits beside the executable, even if one was found in the
			// working folder, so Save will add the Run-key entry.
			StartWithWin = true;
		}

		string path = Application.StartupPath + "\\Smart Prioritizer.Configuration";
		// Without a file beside the exe, the one in the working folder is read.
		if ( !File.Exists( path ) ) {
			path = "Smart Prioritizer.Configuration";
		}
		try {
			return new StreamReader( path );
		}
		catch ( Exception ) {
			MessageBox.Show( "Smart Prioritizer was not able to load the configuration file 'Smart Prioritizer.config'. " +
							 "Make sure the file is not in use by another program and restart Smart Prioritizer. If Smart Prioritizer " +
							 "was shutdown abnormally, you may need to restart the computer to free the file.", "Smart Prioritizer: Couldn't load configuration", MessageBoxButtons.OK, MessageBoxIcon.Error );
			return null;
		}
	}

	/// <summary>
	/// Returns true only when the Run key holds a value named "Smart Prioritizer"; its content is
	/// not checked. Save calls this again after changing the key to confirm the change.
	/// </summary>
	private bool GetWinStartup() {
		RegistryKey reg = null;

		reg = Registry.LocalMachine;
		try {
			reg = reg.OpenSubKey( "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Run", false );
			return ( reg.GetValue( "Smart Prioritizer" ) != null );

		}
		catch ( System.Security.SecurityException ) {
			MessageBox.Show( "The registry could not be accessed to determine if this program starts at system logon. Make sure " +
								"the registry permissions allow this program to access 'HKEY_LOCAL_MACHINE\\SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Run'. Logging on as an administrator may correct this problem", "Smart Prioritizer Startup Configuration" );
			return false;
		}
		catch ( UnauthorizedAccessException ) {
			MessageBox.Show( "The registry could not be accessed to determine if this program starts at system logon. Make sure " +
								"the registry permissions allow this program to access 'HKEY_LOCAL_MACHINE\\SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Run'. Logging on as an administrator may correct this problem", "Smart Prioritizer Startup Configuration" );
			return false;
		}
	}

	/// <summary>
	/// Reads option keywords one per line until "Process List:" or end of file. Each keyword sets
	/// its flag, so a later line overrides an earlier one, and unknown lines are ignored.
	/// </summary>
	private void GetBasicConfig( StreamReader config ) {
		string input = config.ReadLine();
		// An empty file yields null at once, and every option keeps its constructor default.
		if ( input != null ) {
			while ( input != "Process List:" ) {
				if ( input == "Enabled" ) {
					Enabled = true;
				}
				if ( input == "Disabled" ) {
					Enabled = false;
				}
				if ( input == "Update Delay:" ) {
					// Consumes the value line, so the number is never tested as a keyword; a value
					// Convert.ToSingle can't parse throws out of the constructor.
					input = config.ReadLine();
					UpdateDelay = Convert.ToSingle( input );
				}
				if ( input == "Hide In Taskbar" ) {
					HideInTaskbar = true;
				}
				if ( input == "Show In Taskbar" ) {
					HideInTaskbar = false;
				}
				if ( input == "Show In Notification Area" ) {
					ShowInNotify = true;
				}
				if ( input == "Hide In Nofification Area" ) {
					ShowInNotify = false;
				}
				if ( input == "Start Minimized" ) {
					StartMin = true;
				}
				if ( input == "Start Normal" ) {
					StartMin = false;
				}
				if ( input == "Auto Runaway Rule" ) {
					AutoRunawayRule = true;
				}
				if ( input == "Manual Runaway Rule" ) {
					AutoRunawayRule = false;
				}
				// Two spellings are accepted because the default file and ExportConfiguration
				// write "Use Priority Boost" while Save writes "Enable Priority Boost".
				if ( input == "Enable Priority Boost" || input == "Use Priority Boost" ) {
					UsePriorityBoost = true;
				}
				if ( input == "Disable Priority Boost" ) {
					UsePriorityBoost = false;
				}
				if ( input == "Show Tooltips" ) {
					ShowTooltips = true;
				}
				if ( input == "Hide Tooltips" ) {
					ShowTooltips = false;
				}
				if ( input == "Tray as Graph" ) {
					TrayAsGraph = true;
				}
				if ( input == "Tray as Icon" ) {
					TrayAsGraph = false;
				}
				input = config.ReadLine();
				if ( input == null ) {
					break;
				}
			}
		}
	}

	/// <summary>
	/// Reads process blocks until end of file. Each block is a "Name:" header, then lines up to
	/// "End Process", and each block becomes one entry appended to ProcessConfigurations.
	/// </summary>
	private void GetConfigurations( StreamReader config ) {
		string input = config.ReadLine();
		int indexOf;

		if ( input != null ) {
			while ( input != null ) {
				// Blank lines between blocks are skipped.
				if ( input == "" ) {
					input = config.ReadLine();
					continue;
				}
				indexOf = input.IndexOf( ":" );
				ProcessConfiguration pc;
				// The name is the text before the first colon of the header, e.g. "Smart
				// Prioritizer:" gives "Smart Prioritizer".
				pc = new ProcessConfiguration( input.Substring( 0, indexOf ) );

				// Cleared so the list holds only the points read from the file.
				pc.PriorityPoints.Clear();
				while ( true ) {
					input = config.ReadLine();
					if ( input == "End Process" ) {
						break;
					}
					// The line type is the text before the first colon, or the whole line when
					// there is none; in that case Substring(0) below keeps the whole line.
					indexOf = input.IndexOf( ":" );
					string type;
					if ( indexOf >= 0 ) {
						type = input.Substring( 0, indexOf );
					}
					else {
						type = input;
					}
					input = input.Substring( indexOf + 1 );
					if ( type == "PriorityPoint" ) {
						indexOf = input.IndexOf( ":" );
						// For "PriorityPoint:0:4" the remainder is "0:4", giving usage 0 and
						// priority 4. The byte is cast to sbyte, so values above 127 wrap, e.g.
						// 200 becomes -56.
						sbyte usage = (sbyte)Convert.ToByte( input.Substring( 0, indexOf ) );
						input = input.Substring( indexOf + 1 );
						sbyte linearpriority = (sbyte)Convert.ToByte( input );
						pc.PriorityPoints.Add( new PriorityPoint( usage, linearpriority ) );
					}
					if ( type == "Active" ) {
						pc.Active = true;
					}
					if ( type == "Process Rule" ) {
						// ReadProcessRule consumes lines through "End Process Rule", so this loop
						// resumes on the line after the rule block.
						pc.ProcessRules.Add( ReadProcessRule( config ) );
					}
				}

				ProcessConfigurations.Add( pc );
				input = config.ReadLine();
			}
		}
	}

	/// <summary>
	/// Case-sensitive linear search by exact name; returns the list index, or -1 when absent.
	/// </summary>
	public int IsConfigured( string processName ) {
		for ( int i = 0; i < ProcessConfigurations.Count; i++ ) {
			if ( ( (ProcessConfiguration)ProcessConfigurations[i] ).ProcessName == processName ) {
				return i;
			}
		}
		return -1;
	}

	/// <summary>
	/// Returns the new entry's index from ArrayList.Add, or -1 without adding when the name is
	/// already configured, so names stay unique.
	/// </summary>
	public int NewProcess( string processName ) {
		if ( IsConfigured( processName ) < 0 ) {
			ProcessConfiguration newpc = new ProcessConfiguration( processName );
			return ProcessConfigurations.Add( newpc );
		}
		else {
			return -1;
		}
	}

	/// <summary>
	/// Overwrites the file beside the executable with every option as one of two keywords, so both
	/// states come back when the file is read. It then makes the Run key match StartWithWin; file
	/// and registry errors are not caught here.
	/// </summary>
	public void Save() {
		StreamWriter config = new StreamWriter( Application.StartupPath + "\\Smart Prioritizer.Configuration" );
		if ( Enabled ) {
			config.WriteLine( "Enabled" );
		}
		else {
			config.WriteLine( "Disabled" );
		}
		if ( HideInTaskbar ) {
			config.WriteLine( "Hide In Taskbar" );
		}
		else {
			config.WriteLine( "Show In Taskbar" );
		}
		if ( ShowInNotify ) {
			config.WriteLine( "Show In Notification Area" );
		}
		else {
			config.WriteLine( "Hide In Notification Area" );
		}
		if ( StartMin ) {
			config.WriteLine( "Start Minimized" );
		}
		else {
			config.WriteLine( "Start Normal" );
		}
		if ( AutoRunawayRule ) {
			config.WriteLine( "Auto Runaway Rule" );
		}
		else {
			config.WriteLine( "Manual Runaway Rule" );
		}
		if ( UsePriorityBoost ) {
			config.WriteLine( "Enable Priority Boost" );
		}
		else {
			config.WriteLine( "Disable Priority Boost" );
		}
		if ( ShowTooltips ) {
			config.WriteLine( "Show Tooltips" );
		}
		else {
			config.WriteLine( "Hide Tooltips" );
		}
		if ( TrayAsGraph ) {
			config.WriteLine( "Tray as Graph" );
		}
		else {
			config.WriteLine( "Tray as Icon" );
		}


		config.WriteLine( "Update Delay:" );
		// Written as a float on its own line, the form GetBasicConfig reads back after "Update
		// Delay:".
		config.WriteLine( UpdateDelay );

		config.WriteLine( "Process List:" );
		for ( int i = 0; i < ProcessConfigurations.Count; i++ ) {
			ProcessConfiguration pc = (ProcessConfiguration)ProcessConfigurations[i];
			config.WriteLine( pc.ProcessName + ":" );
			if ( pc.Active ) {
				config.WriteLine( "Active" );
			}
			for ( int j = 0; j < pc.PriorityPoints.Count; j++ ) {
				PriorityPoint pp = (PriorityPoint)pc.PriorityPoints[j];
				sbyte x;
				// Stores the priority class as an index from 0 for Idle to 5 for RealTime, e.g.
				// AboveNormal is written as "PriorityPoint:usage:3"; any other value writes -1.
				switch ( pp.Priority ) {
					case ProcessPriorityClass.AboveNormal:
						x = 3;
						break;
					case ProcessPriorityClass.BelowNormal:
						x = 1;
						break;
					case ProcessPriorityClass.Normal:
						x = 2;
						break;
					case ProcessPriorityClass.Idle:
						x = 0;
						break;
					case ProcessPriorityClass.High:
						x = 4;
						break;
					case ProcessPriorityClass.RealTime:
						x = 5;
						break;
					default:
						x = -1;
						break;
				}
				config.WriteLine( "PriorityPoint:" + pp.Usage + ":" + x );
			}

			//backup ProcessRules
			for ( int j = 0; j < pc.ProcessRules.Count; j++ ) {
				ProcessRule pr = (ProcessRule)pc.ProcessRules[j];
				WriteProcessRule( config, pr );
			}

			config.WriteLine( "End Process" );

		}

		config.Close();

		RegistryKey reg=Registry.LocalMachine;
		if ( StartWithWin ) {
			// The value is written only when absent, so an existing entry is kept as it is.
			reg = reg.OpenSubKey( "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Run",true );
			if ( reg.GetValue( "Smart Prioritizer" ) == null ) {
				reg.SetValue( "Smart Prioritizer", Application.ExecutablePath, RegistryValueKind.String );

				// Reads the key back to confirm the write, since SetValue gave no error.
				if ( GetWinStartup() == false ) {
					MessageBox.Show( "Smart Prioritizer encountered no errors while creating the registry entry that starts Smart Prioritizer with windows, yet the registry entry does not appear to exist. If the system was not able to create the key, an error should have been generated but was not. The registry key and value that should have been created is:\n\nKey = SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Run\nValue = 'Smart Prioritizer='" + Application.ExecutablePath + "\n\nThe executable path was determined by the .net framework variable 'System::Windows::Forms::Application::ExecutablePath'. If this is not the correct path, then the .net framework is not functioning correctly. If a program is running that prevents Smart Prioritizer from modifying the registry then it must be configured to allow Smart Prioritizer to do this.","Smart Prioritizer: Abnormal registry call");
				}

			}
		}
		else {
			reg = Registry.LocalMachine;
			reg = reg.OpenSubKey( "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Run",true );
			if ( reg.GetValue( "Smart Prioritizer" ) != null ) {
				// The false argument means no exception is raised if the value is gone by this
				// point.
				reg.DeleteValue( "Smart Prioritizer", false );
			}
			if ( GetWinStartup() == true ) {
				MessageBox.Show( "Smart Prioritizer encountered no errors while removing the registry entry that starts Smart Prioritizer with windows, yet the registry entry is still present. If the system was not able to delete the key, an error should have been generated but was not. The registry key and value that should have been removed is:\n\nKey = SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Run\nValue = 'Smart Prioritizer='" + Application.ExecutablePath + "\n\nThe executable path was determined by the .net framework variable 'System::Windows::Forms::Application::ExecutablePath'. If this is not the correct path, then the .net framework is not functioning correctly. If a program is running that prevents Smart Prioritizer from modifying the registry then it must be configured to allow Smart Prioritizer to do this.", "Smart Prioritizer: Abnormal registry call" );
			}
		}
	}

	/// <summary>
	/// Replaces the whole process list with the blocks from another file. Every line up to "Process
	/// List:" is skipped, so the imported file's options are not used and the current ones stay.
	/// </summary>
	public void ImportConfiguration( string path ) {
		ProcessConfigurations = new ArrayList();
		string input;
		StreamReader configIn = new StreamReader( path );
		//write in processes
		input = configIn.ReadLine();
		// Stops on "Process List:" or end of file; a file without that marker reads nothing more
		// and leaves the list empty.
		do {
			if ( input == null || string.Compare( input, "Process List:" ) == 0 ) {
				break;
			}
		} while ( ( input=configIn.ReadLine() ) != null );

		// Blocks are parsed exactly as in GetConfigurations, blank lines included.
		input = configIn.ReadLine();
		if ( input != null ) {
			while ( input != null ) {
				if ( input != "" ) {
					int indexOf = input.IndexOf( ":" );
					ProcessConfiguration pc = new ProcessConfiguration( input.Substring( 0, indexOf ) );
					pc.PriorityPoints.Clear();
					while ( true ) {
						input = configIn.ReadLine();
						if ( input == "End Process" ) {
							break;
						}
						indexOf = input.IndexOf( ":" );
						string type;
						if ( indexOf >= 0 ) {
							type = input.Substring( 0, indexOf );
						}
						else {
							type = input;
						}
						input = input.Substring( indexOf + 1 );
						if ( type == "PriorityPoint" ) {
							indexOf = input.IndexOf( ":" );
							sbyte usage = (sbyte)Convert.ToByte( input.Substring( 0, indexOf ) );
							input = input.Substring( indexOf + 1 );
							sbyte linearpriority = (sbyte)Convert.ToByte( input );
							pc.PriorityPoints.Add( new PriorityPoint( usage, linearpriority ) );
						}
						if ( type == "Active" ) {
							pc.Active = true;
						}
						if ( type == "Process Rule" ) {
							pc.ProcessRules.Add( ReadProcessRule( configIn ) );
						}
					}

					ProcessConfigurations.Add( pc );
				}
				input = configIn.ReadLine();
			}
		}
		configIn.Close();
	}

	/// <summary>
	/// Writes options only when true; readers start from false defaults, so absent keywords still
	/// read back correctly. Priority points are written with linearPriority directly, not through
	/// the class mapping that Save uses.
	/// </summary>
	public void ExportConfiguration( string path ) {
		try {
			StreamWriter fileOut = new StreamWriter( path );
			//write options
			if ( Enabled ) {
				fileOut.WriteLine( "Enabled" );
			}
			if ( HideInTaskbar ) {
				fileOut.WriteLine( "Hide In Taskbar" );
			}
			if ( ShowInNotify ) {
				fileOut.WriteLine( "Show In Notification Area" );
			}
			if ( StartMin ) {
				fileOut.WriteLine( "Start Minimized" );
			}
			if ( AutoRunawayRule ) {
				fileOut.WriteLine( "Auto Runaway Rule" );
			}
			if ( UsePriorityBoost ) {
				fileOut.WriteLine( "Use Priority Boost" );
			}
			if ( ShowTooltips ) {
				fileOut.WriteLine( "Show Tooltips" );
			}
			if ( TrayAsGraph ) {
				fileOut.WriteLine( "Tray as Graph" );
			}
			fileOut.WriteLine( "Update Delay:" );
			fileOut.WriteLine( UpdateDelay );

			//write in processes
			fileOut.WriteLine( "Process List:" );
			for ( int i = 0; i < ProcessConfigurations.Count; i++ ) {
				ProcessConfiguration pc = (ProcessConfiguration)ProcessConfigurations[i];
				fileOut.WriteLine( pc.ProcessName + ":" );
				if ( pc.Active ) {
					fileOut.WriteLine( "Active" );
				}
				for ( int j = 0; j < pc.PriorityPoints.Count; j++ ) {
					PriorityPoint pp = (PriorityPoint)pc.PriorityPoints[j];
					fileOut.WriteLine( "PriorityPoint" + ":" + pp.Usage + ":" + pp.linearPriority );
				}
				for ( int j = 0; j < pc.ProcessRules.Count; j++ ) {
					WriteProcessRule( fileOut, (ProcessRule)pc.ProcessRules[j] );
				}
				fileOut.WriteLine( "End Process" );
			}

			fileOut.Close();
		}
		catch ( Exception ) {
			MessageBox.Show( "There was an error while writing the configuration file. The changes made to the configuration may not have been changed.", "Smart Prioritizer: Error Saving Configuration", MessageBoxButtons.OK, MessageBoxIcon.Error );
		}
	}

	// Writes a process rule, for Save and Export.
	private void WriteProcessRule( StreamWriter config, ProcessRule pr ) {
		// Line order is fixed, being header, name, enabled flag, priority name, one line per
		// condition and end marker, because ReadProcessRule reads by position.
		config.WriteLine( "Process Rule" );
		config.WriteLine( pr.Name );

		string x;
		if ( pr.Enabled ) {
			x = "Enabled";
		}
		else {
			x = "Disabled";
		}
		config.WriteLine( x );

		// The priority names written here are the exact strings ReadProcessRule compares against,
		// e.g. BelowNormal becomes "Below Normal".
		switch ( pr.Priority ) {
			case ProcessPriorityClass.RealTime:
				config.WriteLine( "RealTime" );
				break;
			case ProcessPriorityClass.Normal:
				config.WriteLine( "Normal" );
				break;
			case ProcessPriorityClass.Idle:
				config.WriteLine( "Idle" );
				break;
			case ProcessPriorityClass.High:
				config.WriteLine( "High" );
				break;
			case ProcessPriorityClass.BelowNormal:
				config.WriteLine( "Below Normal" );
				break;
			case ProcessPriorityClass.AboveNormal:
				config.WriteLine( "Above Normal" );
				break;
			default:
				break;
		}
		for ( int k = 0; k < pr.Conditions.Count; k++ ) {
			Condition c = (Condition)pr.Conditions[k];
			// Each condition's text is read back through Condition.FromString.
			config.WriteLine( c.ToString() );
		}
		config.WriteLine( "End Process Rule" );
	}

	// Reads a process rule, for the configuration's load, Import and Merge, from the line after "Process Rule" through "End Process Rule".
	private ProcessRule ReadProcessRule( StreamReader config ) {
		string name;
		ProcessPriorityClass ProcessRulePriority;

		// Reads by position. For the default rule the lines are "Runaway Control", "Enabled" and
		// "Idle", then two conditions.
		string ruleName = config.ReadLine();

		// Any text other than "Enabled" reads as disabled.
		bool ruleEnabled = config.ReadLine() == "Enabled";
		// An unrecognised priority name leaves the rule at Normal.
		ProcessRulePriority = ProcessPriorityClass.Normal;

		name = config.ReadLine();
		if ( name == "Idle" ) {
			ProcessRulePriority = ProcessPriorityClass.Idle;
		}
		if ( name == "Below Normal" ) {
			ProcessRulePriority = ProcessPriorityClass.BelowNormal;
		}
		if ( name == "Normal" ) {
			ProcessRulePriority = ProcessPriorityClass.Normal;
		}
		if ( name == "Above Normal" ) {
			ProcessRulePriority = ProcessPriorityClass.AboveNormal;
		}
		if ( name == "High" ) {
			ProcessRulePriority = ProcessPriorityClass.High;
		}
		if ( name == "RealTime" ) {
			ProcessRulePriority = ProcessPriorityClass.RealTime;
		}

		ProcessRule pr = new ProcessRule( ProcessRulePriority );
		pr.Name = ruleName;
		pr.Enabled = ruleEnabled;
		name = config.ReadLine();
		// A rule whose next line is the end marker gets no conditions; otherwise each line is
		// parsed until the marker.
		if ( name != "End Process Rule" ) {
			do {
				pr.Conditions.Add( Condition.FromString( name ) );
				name = config.ReadLine();
			} while ( name != "End Process Rule" );
		}

		return pr;
	}

	/// <summary>
	/// Adds another file's process blocks to the current list without touching options. For a name
	/// already present the user is asked; Yes overwrites that existing entry in place, and No
	/// discards the imported block.
	/// </summary>
	public void MergeConfiguration( string path ) {
		string input;
		StreamReader configIn = new StreamReader( path );
		//write in processes
		input = configIn.ReadLine();
		do {
			if ( input == null || string.Compare( input, "Process List:" ) == 0 ) {
				break;
			}
		} while ( ( input=configIn.ReadLine() ) != null );

		input = configIn.ReadLine();
		if ( input != null ) {
			while ( input != null ) {
				if ( input != "" ) {
					int indexOf = input.IndexOf( ":" );
					string mergeName;
					mergeName = input.Substring( 0, indexOf );
					ProcessConfiguration pc;

					if ( IsConfigured( mergeName ) > -1 ) {
						//conflict
						if ( MessageBox.Show( "The Process '" + mergeName + "' appears in the configuration being imported but it already in the existing configuration. Do you wish to replace the existing configuration with the import?", "Merge Name Collision", MessageBoxButtons.YesNo, MessageBoxIcon.Question ) == DialogResult.Yes ) {
							pc = (ProcessConfiguration)ProcessConfigurations[IsConfigured( mergeName )];
							// Reusing the existing object keeps its list position. Active is reset
							// and points and rules are cleared below, so only the import's values
							// remain.
							pc.Active = false;
						}
						else {
							// A null pc still reads the whole block below, nested rules included,
							// so the reader stays aligned for the next header.
							pc = null;
						}
					}
					else {
						pc = new ProcessConfiguration( mergeName );
					}
					if ( pc != null ) {
						pc.PriorityPoints.Clear();
						pc.ProcessRules.Clear();
					}
					while ( true ) {
						input = configIn.ReadLine();
						if ( input == "End Process" ) {
							break;
						}
						indexOf = input.IndexOf( ":" );
						string type;
						if ( indexOf >= 0 ) {
							type = input.Substring( 0, indexOf );
						}
						else {
							type = input;
						}
						input = input.Substring( indexOf + 1 );
						if ( type == "PriorityPoint" ) {
							indexOf = input.IndexOf( ":" );
							sbyte usage = (sbyte)Convert.ToByte( input.Substring( 0, indexOf ) );
							input = input.Substring( indexOf + 1 );
							sbyte linearpriority = (sbyte)Convert.ToByte( input );
							if ( pc != null ) {
								pc.PriorityPoints.Add( new PriorityPoint( usage, linearpriority ) );
							}
						}
						if ( type == "Active" ) {
							if ( pc != null )
								pc.Active = true;
						}
						if ( type == "Process Rule" ) {
							ProcessRule pr = ReadProcessRule( configIn );
							if ( pc != null ) {
								pc.ProcessRules.Add( pr );
							}
						}
					}
					// A replaced entry is already in the list, so only new names are appended
					// here.
					if ( pc != null && IsConfigured( mergeName ) == -1 ) {
						ProcessConfigurations.Add( pc );
					}
				}
				input = configIn.ReadLine();
			}
		}
		configIn.Close();
	}

	/// <summary>
	/// Drops every process entry; options and the file on disk are unchanged until Save runs.
	/// </summary>
	public void Reset() {
		ProcessConfigurations = new ArrayList();
	}
}

using System.IO;
using System.Reflection;
using System.Windows.Forms;
using Smart_Prioritizer_Installer;
using Xunit;

[assembly: CollectionBehavior( DisableTestParallelization = true )]

// Each test starts as after a new install with no configuration file.
public class ProgramTest {
	public static string ConfigFile = Application.StartupPath + "\\Smart Prioritizer.Configuration";

	public ProgramTest() {
		Installer.Install();
		File.Delete( ConfigFile );
		Reload();
	}

	// A new load, as at the program's start.
	internal static Configuration Reload() {
		typeof( Configuration ).GetField( "instance", BindingFlags.NonPublic | BindingFlags.Static ).SetValue( null, null );
		return Configuration.GetInstance();
	}
}

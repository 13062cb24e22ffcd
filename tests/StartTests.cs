/*
 * Tests of configuration loading at startup: a first load writes a default file whose own-process
 * entry has one high-priority point and one idle-priority rule, and with the file beside the
 * executable missing, the loader reads the one in the current working folder.
 */
using System.Diagnostics;
using System.IO;
using Xunit;

public class StartTests : ProgramTest {
	[Fact]
	public void FirstStartAfterInstallMakesTheDefaultConfiguration() {
		Configuration config = Configuration.GetInstance();

		Assert.False( config.accessDisabled );
		Assert.False( Configuration.failed );
		Assert.True( File.Exists( ConfigFile ) );
		Assert.True( config.Enabled );
		Assert.True( config.UsePriorityBoost );
		Assert.Equal( 1f, config.UpdateDelay );
		// IsConfigured returns the entry's index, which picks the program's own process entry out
		// of ProcessConfigurations here.
		ProcessConfiguration own = (ProcessConfiguration)config.ProcessConfigurations[ config.IsConfigured( "Smart Prioritizer" ) ];
		Assert.True( own.Active );
		PriorityPoint point = (PriorityPoint)Assert.Single( own.PriorityPoints );
		Assert.Equal( 0, point.Usage );
		Assert.Equal( ProcessPriorityClass.High, point.Priority );
		ProcessRule rule = (ProcessRule)Assert.Single( own.ProcessRules );
		Assert.Equal( "Runaway Control", rule.Name );
		Assert.True( rule.Enabled );
		Assert.Equal( ProcessPriorityClass.Idle, rule.Priority );
		Assert.Equal( 2, rule.Conditions.Count );
	}

	[Fact]
	public void WithNoFileBesideTheExeTheOneInTheWorkingFolderIsRead() {
		string folder = Path.Combine( Path.GetTempPath(), "spworking" );
		Directory.CreateDirectory( folder );
		File.WriteAllText( Path.Combine( folder, "Smart Prioritizer.Configuration" ), "Disabled\nProcess List:\nworking:\nEnd Process\n" );
		// Removing ConfigFile leaves only the working-folder copy to be read.
		File.Delete( ConfigFile );
		string current = Directory.GetCurrentDirectory();
		Directory.SetCurrentDirectory( folder );
		try {
			Configuration config = Reload();
			Assert.False( Configuration.failed );
			Assert.False( config.Enabled );
			Assert.True( config.IsConfigured( "working" ) > -1 );
		}
		finally {
			// Restores the working folder even when an assertion fails, so later tests resolve
			// paths as before.
			Directory.SetCurrentDirectory( current );
		}
	}
}

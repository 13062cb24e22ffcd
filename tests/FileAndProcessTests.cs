/*
 * Checks that the configuration survives saving, export with import, and merge, and that the main
 * window adds and switches process configurations. Each test starts from ProgramTest's fresh
 * install, where the expectations show a default "Smart Prioritizer" entry: active, with one High
 * point and an enabled Runaway Control rule.
 */
using System.Diagnostics;
using System.IO;
using SmartPrioritizer;
using Smart_Prioritizer_Installer;
using Xunit;

public class FileAndProcessTests : ProgramTest {
	string exported = Path.Combine( Path.GetTempPath(), "exported.Configuration" );

	/// <summary>
	/// Fails with the name when the process is not configured, and otherwise returns its
	/// configuration.
	/// </summary>
	static ProcessConfiguration Configured( Configuration config, string name ) {
		int index = config.IsConfigured( name );
		Assert.True( index > -1, name + " is not configured" );
		return (ProcessConfiguration)config.ProcessConfigurations[index];
	}

	[Fact]
	public void SaveThenANewLoadGivesBackOptionsPointsRulesAndConditions() {
		Configuration config = Configuration.GetInstance();
		config.StartMin = true;
		config.UpdateDelay = 2.5f;
		ProcessConfiguration pc = (ProcessConfiguration)config.ProcessConfigurations[ config.NewProcess( "saved" ) ];
		pc.PriorityPoints.Add( new PriorityPoint( 30, ProcessPriorityClass.AboveNormal ) );
		ProcessRule rule = new ProcessRule( ProcessPriorityClass.BelowNormal );
		rule.Name = "Quiet";
		rule.Conditions.Add( new Condition( ConditionTypes.AnotherProcessesUsage, "other", 40, true, 1.5f ) );
		pc.ProcessRules.Add( rule );
		config.Save();

		// Reload drops the singleton, so every value below comes from the saved file.
		config = Reload();
		Assert.True( config.StartMin );
		Assert.Equal( 2.5f, config.UpdateDelay );
		pc = Configured( config, "saved" );
		// The process was never switched on, and NewProcess gives it a point of its own at index
		// 0, so the added one is second.
		Assert.False( pc.Active );
		Assert.Equal( 2, pc.PriorityPoints.Count );
		Assert.Equal( 30, ( (PriorityPoint)pc.PriorityPoints[1] ).Usage );
		Assert.Equal( ProcessPriorityClass.AboveNormal, ( (PriorityPoint)pc.PriorityPoints[1] ).Priority );
		rule = (ProcessRule)Assert.Single( pc.ProcessRules );
		Assert.Equal( "Quiet", rule.Name );
		// The rule was never enabled, and it comes back as it was saved.
		Assert.False( rule.Enabled );
		Assert.Equal( ProcessPriorityClass.BelowNormal, rule.Priority );
		Condition condition = (Condition)Assert.Single( rule.Conditions );
		// The true flag shows as "<" and 1.5f as "1.5 seconds".
		Assert.Equal( "other's Usage is < 40% for 1.5 seconds", condition.ToString() );
		Assert.True( Configured( config, "Smart Prioritizer" ).Active );
	}

	[Fact]
	public void ExportThenImportAfterResetGivesBackTheProcessesAndPoints() {
		Configuration config = Configuration.GetInstance();
		config.ExportConfiguration( exported );
		// Reset removes even the default entry.
		config.Reset();
		Assert.Equal( -1, config.IsConfigured( "Smart Prioritizer" ) );

		config.ImportConfiguration( exported );
		ProcessConfiguration pc = Configured( config, "Smart Prioritizer" );
		Assert.True( pc.Active );
		Assert.Equal( ProcessPriorityClass.High, ( (PriorityPoint)Assert.Single( pc.PriorityPoints ) ).Priority );
		ProcessRule rule = (ProcessRule)Assert.Single( pc.ProcessRules );
		Assert.Equal( "Runaway Control", rule.Name );
		Assert.True( rule.Enabled );
		Assert.Equal( ProcessPriorityClass.Idle, rule.Priority );
		// The second condition matches the text that Form1.AddToConfiguration gives its own
		// Runaway Control rule.
		Assert.Equal( "This Process' Usage is > 90% for 2 seconds", rule.Conditions[1].ToString() );
	}

	[Fact]
	public void MergeAddsTheProcessesThatAreNew() {
		Configuration config = Configuration.GetInstance();
		config.NewProcess( "exported" );
		config.ExportConfiguration( exported );
		config.Reset();
		config.NewProcess( "kept" );

		config.MergeConfiguration( exported );
		Configured( config, "kept" );
		Configured( config, "exported" );
		Assert.True( Configured( config, "Smart Prioritizer" ).Active );
		// The default entry is present once with one rule, so the merge does not duplicate it.
		Assert.Equal( "Runaway Control", ( (ProcessRule)Assert.Single( Configured( config, "Smart Prioritizer" ).ProcessRules ) ).Name );
	}

	[Fact]
	public void AddToConfigurationGivesTheRunawayRuleOnlyWhenAutoRunawayRuleIsOn() {
		Configuration config = Configuration.GetInstance();
		Form1 window = Form1.GetInstance();
		// AutoRunawayRule is on after a fresh install, so this first add gets the rule.
		window.AddToConfiguration( "withrule" );
		ProcessRule rule = (ProcessRule)Assert.Single( Configured( config, "withrule" ).ProcessRules );
		Assert.Equal( "Runaway Control", rule.Name );
		Assert.True( rule.Enabled );
		Assert.Equal( ProcessPriorityClass.Idle, rule.Priority );
		Assert.Equal( "This Process' Usage is > 90% for 2 seconds", rule.Conditions[1].ToString() );

		config.AutoRunawayRule = false;
		window.AddToConfiguration( "norule" );
		Assert.Empty( Configured( config, "norule" ).ProcessRules );

		// A new process starts inactive; two switches bring it back.
		window.SwitchActive( "norule" );
		Assert.True( Configured( config, "norule" ).Active );
		window.SwitchActive( "norule" );
		Assert.False( Configured( config, "norule" ).Active );
	}
}

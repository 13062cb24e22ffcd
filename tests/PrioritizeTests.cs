using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using SmartPrioritizer;
using Xunit;

// Through the main window's update, on a busy process of a name of its own. Mono measures no processor
// time for its own children, so the busy process is a shell's child, and that shell reaps it.
public class PrioritizeTests : ProgramTest, IDisposable {
	Process shell;
	Process busy;

	public PrioritizeTests() {
		string path = Path.Combine( Path.GetTempPath(), "spbusy" );
		File.Copy( "/bin/sh", path, true );
		// The busy process tells its Id once it runs: Mono keeps what it first read of a process.
		shell = Run( "/bin/sh", "-c \"" + path + " -c 'echo $$; while :; do :; done' & wait\"" );
		busy = Process.GetProcessById( int.Parse( shell.StandardOutput.ReadLine() ) );
	}

	public void Dispose() {
		Kill();
	}

	void Kill() {
		if ( !shell.HasExited ) {
			busy.Kill();
		}
		shell.WaitForExit();
	}

	static Process Run( string file, string arguments ) {
		ProcessStartInfo info = new ProcessStartInfo( file, arguments );
		info.UseShellExecute = false;
		info.RedirectStandardOutput = true;
		return Process.Start( info );
	}

	// Two updates apart, as the timer makes them.
	static void Update() {
		Form1.GetInstance().UpdateProcesses();
		Thread.Sleep( 500 );
		Form1.GetInstance().UpdateProcesses();
	}

	void Stop() {
		Run( "kill", "-STOP " + busy.Id ).WaitForExit();
	}

	ProcessPriorityClass BusyPriority() {
		return Process.GetProcessById( busy.Id ).PriorityClass;
	}

	// Normal below 10% usage, Below Normal from 10% on.
	ProcessConfiguration ConfigureBusy() {
		Configuration config = Configuration.GetInstance();
		ProcessConfiguration pc = (ProcessConfiguration)config.ProcessConfigurations[ config.NewProcess( "spbusy" ) ];
		pc.Active = true;
		pc.PriorityPoints.Add( new PriorityPoint( 10, ProcessPriorityClass.BelowNormal ) );
		return pc;
	}

	[Fact]
	public void PointsMoveTheProcessBetweenPrioritiesByItsUsage() {
		ConfigureBusy();
		Update();
		Assert.Equal( ProcessPriorityClass.BelowNormal, BusyPriority() );
		Stop();
		Update();
		Assert.Equal( ProcessPriorityClass.Normal, BusyPriority() );
	}

	[Fact]
	public void RuleAppliesOnceItsConditionHeldForItsSecondsAndStopsWhenItFails() {
		ProcessRule rule = new ProcessRule( ProcessPriorityClass.Idle );
		rule.Enabled = true;
		rule.Conditions.Add( Condition.FromString( "This Process' Usage is > 20% for 1 seconds" ) );
		ConfigureBusy().ProcessRules.Add( rule );

		Update();
		Assert.Equal( ProcessPriorityClass.BelowNormal, BusyPriority() );
		Thread.Sleep( 1000 );
		Form1.GetInstance().UpdateProcesses();
		Assert.Equal( ProcessPriorityClass.Idle, BusyPriority() );
		Stop();
		Update();
		Assert.Equal( ProcessPriorityClass.Normal, BusyPriority() );
	}

	[Fact]
	public void EnabledOffLeavesPrioritiesAlone() {
		ConfigureBusy();
		Configuration.GetInstance().Enabled = false;
		Update();
		Assert.Equal( ProcessPriorityClass.Normal, BusyPriority() );
	}

	[Fact]
	public void ConditionsReadOtherProcessesFromTheUpdate() {
		Update();
		Assert.True( Condition.FromString( "spbusy's Usage is > 20% for 0 seconds" ).Test( 0, 0 ) );
		Assert.True( Condition.FromString( "Total Processor Usage is > 20% for 0 seconds" ).Test( 0, 0 ) );
		Assert.True( Condition.FromString( "spbusy is open for 0 seconds" ).Test( 0, 0 ) );
		Assert.False( Condition.FromString( "spbusy is not open for 0 seconds" ).Test( 0, 0 ) );

		Kill();
		Update();
		Assert.False( Condition.FromString( "spbusy is open for 0 seconds" ).Test( 0, 0 ) );
		Assert.True( Condition.FromString( "spbusy is not open for 0 seconds" ).Test( 0, 0 ) );
	}
}

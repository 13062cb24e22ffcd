/*
 * Checks that each menu option, once switched and saved, comes back from a new load, and that the
 * update delay refuses bad text and sets the timer.
 */
using SmartPrioritizer;
using Xunit;

public class OptionsTests : ProgramTest {
	static bool Option( Configuration config, string field ) {
		return (bool)typeof( Configuration ).GetField( field ).GetValue( config );
	}

	[Fact]
	public void EachOptionSwitchedFromTheMenuAndSavedComesBackFromANewLoad() {
		// The same field names that Form1 stores in its option items' Tags.
		string[] fields = { "Enabled", "HideInTaskbar", "ShowInNotify", "StartMin", "StartWithWin", "AutoRunawayRule", "UsePriorityBoost", "ShowTooltips", "TrayAsGraph" };
		Configuration config = Configuration.GetInstance();
		Form1 window = Form1.GetInstance();
		bool[] before = new bool[ fields.Length ];
		for ( int i = 0; i < fields.Length; i++ ) {
			before[i] = Option( config, fields[i] );
			window.SwitchOption( fields[i] );
		}
		// HideInTaskbar starts off, so switching it takes the window out of the taskbar.
		Assert.False( window.ShowInTaskbar );
		config.Save();

		config = Reload();
		for ( int i = 0; i < fields.Length; i++ ) {
			Assert.True( Option( config, fields[i] ) != before[i], fields[i] + " did not come back" );
		}
	}

	[Fact]
	public void UpdateDelayRefusesWhatIsNotAPositiveNumberAndSetsTheTimer() {
		Form1 window = Form1.GetInstance();
		Assert.False( window.SetUpdateDelay( "soon" ) );
		Assert.False( window.SetUpdateDelay( "-2" ) );
		// Both refusals leave the fresh default of 1 second.
		Assert.Equal( 1f, Configuration.GetInstance().UpdateDelay );

		Assert.True( window.SetUpdateDelay( "2.5" ) );
		Assert.Equal( 2.5f, Configuration.GetInstance().UpdateDelay );
		Assert.Equal( 2500, window.timer.Interval );
	}
}

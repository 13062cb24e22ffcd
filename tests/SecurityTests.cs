/*
 * Checks password acceptance, that Use Password persists across loads, and that refused access
 * disables every menu except Exit.
 */
using System.Windows.Forms;
using SmartPrioritizer;
using Xunit;

public class SecurityTests : ProgramTest {
	[Fact]
	public void ASetPasswordIsAcceptedAndAnotherRefused() {
		Configuration config = Configuration.GetInstance();
		// After a fresh install the empty password is accepted, matching the installer's hash of
		// no bytes.
		Assert.True( config.CheckPassword( "" ) );
		config.SavePassword( "secret" );
		Assert.True( config.CheckPassword( "secret" ) );
		Assert.False( config.CheckPassword( "Secret" ) );
		// A saved password replaces the empty one.
		Assert.False( config.CheckPassword( "" ) );
	}

	[Fact]
	public void UsePasswordIsReadBackByTheSecurityCheckOfANewLoad() {
		Configuration config = Configuration.GetInstance();
		config.SavePassword( "secret" );
		config.UsingPassword = true;
		config = Reload();
		Assert.True( config.UsingPassword );
		// Loading alone never refuses access; the password prompt belongs to the program's start.
		Assert.False( config.accessDisabled );

		config.UsingPassword = false;
		config = Reload();
		Assert.False( config.UsingPassword );
		Assert.False( config.accessDisabled );
	}

	[Fact]
	public void RefusedAccessDisablesTheConfigurationMenusButExit() {
		Form1 window = Form1.GetInstance();
		Configuration.GetInstance().accessDisabled = true;
		window.ApplyAccess();
		MenuStrip menu = window.MainMenuStrip;
		ToolStripItemCollection file = ( (ToolStripMenuItem)menu.Items[0] ).DropDownItems;
		// Every File item but the last, Exit, must be disabled, which relies on Exit being added
		// last.
		for ( int i = 0; i < file.Count - 1; i++ ) {
			Assert.False( file[i].Enabled, file[i].Text );
		}
		Assert.True( file[ file.Count - 1 ].Enabled );
		for ( int i = 1; i < menu.Items.Count; i++ ) {
			Assert.False( menu.Items[i].Enabled, menu.Items[i].Text );
		}

		Configuration.GetInstance().accessDisabled = false;
		window.ApplyAccess();
		// Access given back enables the menus again.
		Assert.True( menu.Items[1].Enabled );
	}
}

using System;
using System.Windows.Forms;

namespace SmartPrioritizer {
	class Program {
		[STAThread]
		static void Main() {
			Configuration config = Configuration.GetInstance();
			if ( Configuration.failed ) {
				return;
			}
			Application.EnableVisualStyles();
			// A wrong password or Cancel leaves the program running with its configuration closed.
			if ( !config.accessDisabled && config.UsingPassword ) {
				string password = PromptDialog.Ask( "Smart Prioritizer", "Password:", "", true );
				if ( password == null || !config.CheckPassword( password ) ) {
					config.accessDisabled = true;
				}
			}
			Application.Run( Form1.GetInstance() );
		}
	}
}

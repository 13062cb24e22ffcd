using System;
using System.Windows.Forms;

namespace SmartPrioritizer {
	class Program {
		[STAThread]
		static void Main() {
			Configuration.GetInstance();
			if ( Configuration.failed ) {
				return;
			}
			Application.EnableVisualStyles();
			Application.Run( Form1.GetInstance() );
		}
	}
}

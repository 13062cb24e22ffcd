/*
 * A modal prompt for one line of text. Ask builds the dialog, shows it, reads the box only when it
 * closes with OK, disposes it and returns the text, or null otherwise. The buttons carry their own
 * DialogResult, so either click closes the dialog with that result. AcceptButton and CancelButton
 * bind them to Enter and Escape. Masked input hides the typed characters, for passwords.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace SmartPrioritizer {
	// A small dialog that asks for one line of text.
	public class PromptDialog : Form {
		TextBox answer;

		PromptDialog( string title, string prompt, string value, bool masked ) {
			Text = title;
			FormBorderStyle = FormBorderStyle.FixedDialog;
			MaximizeBox = false;
			MinimizeBox = false;
			ShowInTaskbar = false;
			StartPosition = FormStartPosition.CenterParent;
			ClientSize = new Size( 300, 96 );

			Label label = new Label();
			label.Text = prompt;
			label.SetBounds( 10, 10, 280, 18 );
			answer = new TextBox();
			answer.Text = value;
			answer.UseSystemPasswordChar = masked;
			answer.SetBounds( 10, 30, 280, 20 );
			Button ok = new Button();
			ok.Text = "OK";
			ok.DialogResult = DialogResult.OK;
			ok.SetBounds( 130, 62, 75, 24 );
			Button cancel = new Button();
			cancel.Text = "Cancel";
			cancel.DialogResult = DialogResult.Cancel;
			cancel.SetBounds( 215, 62, 75, 24 );

			AcceptButton = ok;
			CancelButton = cancel;
			Controls.AddRange( new Control[] { label, answer, ok, cancel } );
		}

		// The text entered, or null when cancelled.
		public static string Ask( string title, string prompt, string value, bool masked ) {
			PromptDialog dialog = new PromptDialog( title, prompt, value, masked );
			string text = null;
			if ( dialog.ShowDialog() == DialogResult.OK ) {
				// Read before Dispose below, which frees the box.
				text = dialog.answer.Text;
			}
			dialog.Dispose();
			return text;
		}
	}
}

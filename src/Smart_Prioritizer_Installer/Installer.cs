using System;
using Microsoft.Win32;
using System.Security.Cryptography;

namespace Smart_Prioritizer_Installer {
	// Writes the registry keys that the program reads: its security key, with no password, and the Run key.
	public class Installer {
		static void Main() {
			Install();
			Console.WriteLine( "Smart Prioritizer installed: wrote HKEY_LOCAL_MACHINE\\SOFTWARE\\Smart Prioritizer (no password) and created HKEY_LOCAL_MACHINE\\SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Run." );
		}

		public static void Install() {
			MD5 md5 = new MD5CryptoServiceProvider();
			// The password's hash is taken as the program's SavePassword takes it; the empty password has no bytes.
			byte[] password = md5.ComputeHash( new byte[0] );
			// The options are the hash of the password's hash followed by 0, which marks no password in use.
			byte[] options = new byte[ password.Length + 1 ];
			password.CopyTo( options, 0 );
			options[ options.Length - 1 ] = 0;

			RegistryKey security = Registry.LocalMachine.CreateSubKey( "SOFTWARE\\Smart Prioritizer" );
			security.SetValue( "Security Password", password, RegistryValueKind.Binary );
			security.SetValue( "Security Options", md5.ComputeHash( options ), RegistryValueKind.Binary );
			security.Close();
			Registry.LocalMachine.CreateSubKey( "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Run" ).Close();
		}
	}
}

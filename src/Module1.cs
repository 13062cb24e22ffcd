/*
 * Static helpers: a millisecond clock counted from this process's start time, read once, a
 * char-to-byte conversion, and a byte-by-byte array comparison.
 */
using System;
using System.Diagnostics;

class Module1 {
	static DateTime started = Process.GetCurrentProcess().StartTime;

	// Milliseconds since the program started.
	public static long clock() {
		return (long)( DateTime.Now - started ).TotalMilliseconds;
	}

	public static byte[] StringToByteArray( string str ) {
		byte[] bytes = new byte[ str.Length ];
		for ( int i = 0; i < str.Length; i++ ) {
			// Only the low 8 bits of each char are kept: U+0141 gives 0x41.
			bytes[i] = (byte)str[i];
		}
		return bytes;
	}

	public static bool CompareByteArray( byte[] a, byte[] b ) {
		if ( a.Length != b.Length ) {
			return false;
		}
		for ( int i = 0; i < a.Length; i++ ) {
			if ( a[i] != b[i] ) {
				return false;
			}
		}
		return true;
	}
}

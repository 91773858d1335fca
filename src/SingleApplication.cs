using System;
using System.IO;

namespace TrayMC
{
	/// <summary>
	/// Lets one instance of the program run per user. The first instance locks a file in the
	/// user's local application data folder and holds the lock until it exits. A named Mutex would
	/// not do: under Mono it is seen only inside its own process.
	/// </summary>
	public class SingleApplication {
		private static FileStream lock_file;

		/* Returns true when no other instance runs, and false when one does */
		public static bool Run() {
			string dir=Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
			Directory.CreateDirectory(dir);
			lock_file=new FileStream(Path.Combine(dir, "TrayMC.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite);
			try {
				lock_file.Lock(0, 1);
			} catch (IOException) {
				lock_file.Close();
				return false;
			}
			return true;
		}
	}
}

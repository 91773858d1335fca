using System;
using System.Windows.Forms;

namespace TrayMC
{
	/// <summary>
	/// One opened mixer: its handle, the names and line IDs of the source lines of its first
	/// destination, and the menu items that show them in the tray menu.
	/// </summary>
	public class Mixer {
		private TrayMC owner;
		private string name;
		public int Device;
		public string[] Lines;
		public int[] IDs;
		public MenuItem MenuItem;
		public MenuItem[] LineItems;

		public Mixer(TrayMC owner, int device, string name, int connections) {
			this.owner=owner;
			this.name=name;
			Device=device;
			Lines=new string[connections];
			IDs=new int[connections];
		}

		/* Makes the mixer's own menu item and one item per source line, once Lines is filled */
		public void SetupGUI() {
			MenuItem=new MenuItem(name, new EventHandler(owner.change_mixer_Click));
			LineItems=new MenuItem[Lines.Length];
			for (int i=0; i<Lines.Length; i++) {
				LineItems[i]=new MenuItem(Lines[i], new EventHandler(owner.line_Click));
			}
		}
	}
}

using System;
using System.Drawing;
using System.Windows.Forms;

namespace TrayMC
{
	/// <summary>
	/// The About dialog: the program's name and version and its publisher. OK closes it, which
	/// only hides a modal dialog, so it can be shown again.
	/// </summary>
	public class AboutBox : System.Windows.Forms.Form {
		private System.Windows.Forms.Label name_label;
		private System.Windows.Forms.Label publisher_label;
		private System.Windows.Forms.Button ok_button;

		public AboutBox() {
			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();
		}

		#region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent() {
			this.name_label = new System.Windows.Forms.Label();
			this.publisher_label = new System.Windows.Forms.Label();
			this.ok_button = new System.Windows.Forms.Button();
			this.SuspendLayout();
			// 
			// name_label
			// 
			this.name_label.Location = new System.Drawing.Point(16, 16);
			this.name_label.Name = "name_label";
			this.name_label.Size = new System.Drawing.Size(216, 16);
			this.name_label.Text = "TrayMC 0.1";
			// 
			// publisher_label
			// 
			this.publisher_label.Location = new System.Drawing.Point(16, 40);
			this.publisher_label.Name = "publisher_label";
			this.publisher_label.Size = new System.Drawing.Size(216, 16);
			this.publisher_label.Text = "Dalneza Enterprises";
			// 
			// ok_button
			// 
			this.ok_button.DialogResult = System.Windows.Forms.DialogResult.OK;
			this.ok_button.Location = new System.Drawing.Point(88, 72);
			this.ok_button.Name = "ok_button";
			this.ok_button.Text = "OK";
			// 
			// AboutBox
			// 
			this.AcceptButton = this.ok_button;
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.ClientSize = new System.Drawing.Size(248, 110);
			this.Controls.AddRange(new System.Windows.Forms.Control[] {
																		  this.name_label,
																		  this.publisher_label,
																		  this.ok_button});
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "AboutBox";
			this.ShowInTaskbar = false;
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
			this.Text = "About TrayMC";
			this.ResumeLayout(false);

		}
		#endregion
	}
}

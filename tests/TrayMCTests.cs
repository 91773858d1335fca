/*
 * Drives the tray form through its own menu and checks what the menu shows, what is written under
 * the current user's registry and how the program ends. Each test starts clean: SetUp clears the
 * Run value and the settings key, and every form made through Start is disposed by TearDown. Menu
 * items are reached by reading the private context_menu field and matching exact item texts. Modal
 * dialogs are answered by a timer that ticks inside their message loop, and the one-instance rule
 * is checked by launching the built program as separate mono processes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Windows.Forms;
using Microsoft.Win32;
using NUnit.Framework;

namespace TrayMC.Tests
{
	using Tray = global::TrayMC.TrayMC;

	/// <summary>
	/// What the program does, through its own classes and the winmm stand-in. The stand-in starts
	/// with mixer A (Wave unmuted, CD Audio muted, Microphone without a mute control) and mixer B
	/// (Line In unmuted, Auxiliary muted); a test that mutes a source unmutes it again.
	/// </summary>
	[TestFixture]
	public class TrayMCTests {
		/// <summary>
		/// A value named TrayMC under this key is what makes the program start at login.
		/// </summary>
		const string RUN_KEY="Software\\Microsoft\\Windows\\CurrentVersion\\Run";
		const string SETTINGS_KEY="SOFTWARE\\Dalneza Enterprises\\TrayMC\\0.1";
		/// <summary>
		/// The menu after a plain start with the first mixer selected: texts joined by |, a checked
		/// item prefixed with *, and - for a separator.
		/// </summary>
		const string START_MENU="&Run Automatically on Login|-|*Stand-in Mixer A|Stand-in Mixer B|-|*Wave|CD Audio|Microphone|-|&About...|E&xit";
		/// <summary>
		/// Holds every form a test started, so TearDown disposes them even when an assertion fails
		/// partway through.
		/// </summary>
		List<Form> forms=new List<Form>();

		/* A change notification passed to the form's WndProc, as winmm would send it */
		class NotifiedTray : Tray {
			/// <summary>
			/// Calls the protected WndProc directly, so the form handles the change message at a
			/// moment the test chooses; reading Handle creates the window if it has none yet.
			/// </summary>
			public void Notify() {
				Message m=Message.Create(Handle, MM_MIXM_CONTROL_CHANGE, IntPtr.Zero, IntPtr.Zero);
				WndProc(ref m);
			}
		}

		[SetUp]
		public void SetUp() {
			// Windows always has the Run key; Mono's registry starts without it
			Registry.CurrentUser.CreateSubKey(RUN_KEY).DeleteValue("TrayMC", false);
			// Passing false keeps this from throwing when the key is absent, and removing it stops
			// a mixer saved by an earlier test from changing the start.
			Registry.CurrentUser.DeleteSubKeyTree(SETTINGS_KEY, false);
		}

		[TearDown]
		public void TearDown() {
			foreach (Form form in forms) form.Dispose();
			forms.Clear();
		}

		T Start<T>(T form) where T : Form { forms.Add(form); return form; }
		Tray Start() { return Start(new Tray()); }

		static Menu.MenuItemCollection Items(Tray tray) {
			// The menu lives in a private field, so it is read by reflection; renaming that field
			// breaks every test here.
			FieldInfo field=typeof(Tray).GetField("context_menu", BindingFlags.NonPublic|BindingFlags.Instance);
			return ((ContextMenu)field.GetValue(tray)).MenuItems;
		}

		static MenuItem Item(Tray tray, string text) {
			foreach (MenuItem item in Items(tray)) if (item.Text==text) return item;
			// Throwing here makes a mistyped item text fail the test with its name, not with a
			// null reference later.
			throw new ArgumentException("no menu item "+text);
		}

		/* The menu as text, a checked item marked with * */
		static string Shown(Tray tray) {
			List<string> shown=new List<string>();
			foreach (MenuItem item in Items(tray)) shown.Add((item.Checked?"*":"")+item.Text);
			return String.Join("|", shown);
		}

		/* Clicks the item; the modal dialog that it opens is read (title and texts) and its OK pressed */
		static string ClickThroughDialog(MenuItem item) {
			string seen=null;
			// A Windows Forms timer ticks through the message loop, and the modal dialog runs its
			// own loop, so the ticks still come while PerformClick below waits.
			Timer timer=new Timer();
			timer.Interval=200;
			timer.Tick+=delegate {
				foreach (Form form in Application.OpenForms) {
					if (!form.Modal || !form.Visible) continue;
					// A modal form still visible on a later tick means OK left it open; the result
					// turns into a failure text and the form is closed so the test does not hang.
					if (seen!=null) {
						seen="OK did not close "+seen;
						form.Close();
						return;
					}
					seen=form.Text;
					Button ok=null;
					foreach (Control control in form.Controls) {
						// Control texts are appended in Controls order, for the About box giving
						// title|name|publisher|OK.
						seen+="|"+control.Text;
						if (control is Button && control.Text=="OK") ok=(Button)control;
					}
					ok.PerformClick();
					return;
				}
			};
			timer.Start();
			item.PerformClick();
			timer.Dispose();
			return seen;
		}

		[Test]
		public void StartListsMixersAndTheActiveSourcesCheckedWhereUnmuted() {
			Assert.AreEqual(START_MENU, Shown(Start()));
		}

		[Test]
		public void SwitchMixerShowsItsSourcesAndSavesIt() {
			Tray tray=Start();
			Item(tray, "Stand-in Mixer B").PerformClick();
			Assert.AreEqual("&Run Automatically on Login|-|Stand-in Mixer A|*Stand-in Mixer B|-|*Line In|Auxiliary|-|&About...|E&xit", Shown(tray));
			// The saved value is the mixer's index, so 1 means the second one.
			Assert.AreEqual(1, Registry.CurrentUser.OpenSubKey(SETTINGS_KEY).GetValue("DefaultMixer"));
		}

		[Test]
		public void StartUsesTheSavedMixerAndFallsBackToTheFirst() {
			RegistryKey settings=Registry.CurrentUser.CreateSubKey(SETTINGS_KEY);
			settings.SetValue("DefaultMixer", 1);
			Assert.IsTrue(Item(Start(), "Stand-in Mixer B").Checked);
			// Index 2 is past the two mixers, so the start must fall back to the first and show
			// the plain menu.
			settings.SetValue("DefaultMixer", 2);
			Assert.AreEqual(START_MENU, Shown(Start()));
		}

		[Test]
		public void ClickingASourceMutesAndUnmutesIt() {
			Tray tray=Start();
			Item(tray, "Wave").PerformClick();
			Assert.IsFalse(Item(tray, "Wave").Checked);
			// A second start reads the mute from the device, proving the click changed more than
			// the check mark.
			Assert.IsFalse(Item(Start(), "Wave").Checked, "the device holds the mute");
			Item(tray, "Wave").PerformClick();
			Assert.IsTrue(Item(tray, "Wave").Checked);
			Assert.IsTrue(Item(Start(), "Wave").Checked, "the device holds the unmute");
			// Microphone has no mute control
			Item(tray, "Microphone").PerformClick();
			Assert.IsFalse(Item(tray, "Microphone").Checked);
		}

		[Test]
		public void ControlChangeMessageRereadsTheCheckMarks() {
			NotifiedTray tray=Start(new NotifiedTray());
			Tray other=Start();
			Item(other, "Wave").PerformClick();
			// The first tray still shows the old state until it is notified.
			Assert.IsTrue(Item(tray, "Wave").Checked);
			tray.Notify();
			Assert.IsFalse(Item(tray, "Wave").Checked);
			// Unmutes again so later tests find Wave as at the start.
			Item(other, "Wave").PerformClick();
		}

		[Test]
		public void AutorunItemAddsAndDeletesTheRunValue() {
			RegistryKey run=Registry.CurrentUser.OpenSubKey(RUN_KEY);
			Tray tray=Start();
			MenuItem autorun=Item(tray, "&Run Automatically on Login");
			autorun.PerformClick();
			Assert.IsTrue(autorun.Checked);
			Assert.AreEqual(typeof(Tray).Assembly.Location, run.GetValue("TrayMC"));
			Assert.IsTrue(Item(Start(), "&Run Automatically on Login").Checked, "a new start reads the value");
			autorun.PerformClick();
			Assert.IsFalse(autorun.Checked);
			Assert.IsNull(run.GetValue("TrayMC"));

			// The value removed behind the program's back
			autorun.PerformClick();
			Registry.CurrentUser.OpenSubKey(RUN_KEY, true).DeleteValue("TrayMC");
			// When the Run value has vanished, a click on the checked item brings up a dialog
			// titled Hey, stop it! instead of deleting it.
			StringAssert.StartsWith("Hey, stop it!|", ClickThroughDialog(autorun));
			Assert.IsFalse(autorun.Checked);
		}

		[Test]
		public void AboutShowsTheDialogAgainAndAgain() {
			MenuItem about=Item(Start(), "&About...");
			for (int i=0; i<2; i++) {
				// Two rounds, because OK only hides the dialog and the second click must show it
				// again.
				Assert.AreEqual("About TrayMC|TrayMC 0.1|Dalneza Enterprises|OK", ClickThroughDialog(about));
			}
		}

		[Test]
		public void ExitClosesTheProgram() {
			Tray tray=Start();
			Timer timer=new Timer();
			int ticks=0;
			// A second tick means that Exit left the program running
			timer.Tick+=delegate { if (ticks++==0) Item(tray, "E&xit").PerformClick(); else Application.ExitThread(); };
			timer.Start();
			Application.Run(tray);
			timer.Dispose();
			Assert.AreEqual(1, ticks);
			Assert.IsTrue(tray.IsDisposed);
		}

		[Test]
		public void ASecondStartEndsAtOnce() {
			string exe=typeof(Tray).Assembly.Location;
			Process first=Process.Start("mono", "\""+exe+"\""), second=null;
			try {
				// Still running after three seconds counts as a successful start.
				Assert.IsFalse(first.WaitForExit(3000), "the first start runs");
				second=Process.Start("mono", "\""+exe+"\"");
				Assert.IsTrue(second.WaitForExit(10000), "the second start ends");
			} finally {
				first.Kill();
				first.WaitForExit();
				if (second!=null && !second.HasExited) second.Kill();
			}
			// Killing the first process frees its lock, so this start must keep running.
			Process again=Process.Start("mono", "\""+exe+"\"");
			Assert.IsFalse(again.WaitForExit(3000), "a start after the first ended runs");
			again.Kill();
		}
	}
}

using System.IO;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace WelmeVo.Tests {
	public class AccountTests {
		[Fact]
		public void StartOpensTheWindowAndChecksForUpdates() {
			// Reads the counter first, because the server outlives each test and earlier tests may
			// already have checked for updates.
			int checks = StandIn.Server.UpdateChecks;
			using (Launcher app = new Launcher(firstUpdateCheck: 100)) {
				Assert.NotNull(app.Find<Button>("Computers && Contacts"));
				Assert.NotNull(app.Find<Label>("Client Login"));
				Assert.Equal("Sign in", app.Field<Label>("userLabel").Text);
				app.WaitFor(() => app.Status == "Version 20260722112503 is up to date.", "the update check at start");
				Assert.Equal(checks + 1, StandIn.Server.UpdateChecks);
			}
		}

		[Fact]
		public void SignInShowsTheServersDetailOnFailureAndTheUserOnSuccess() {
			using (Launcher app = new Launcher()) {
				app.SignIn(password: "wrong");
				app.WaitFor(() => app.Status == "Sign in failed: Invalid email or password.", "the failure");
				Assert.Equal("Sign in", app.Field<Label>("userLabel").Text);

				app.SignIn();
				app.WaitFor(() => app.Status == "Signed in.", "sign-in");
				Assert.Equal("Tara Tech", app.Field<Label>("userLabel").Text);
				Assert.Equal("License required", app.Field<Label>("licenseLabel").Text);
				Assert.NotNull(app.Find<Label>("Computers && Contacts"));
				Assert.False(app.Field<Button>("loginNavButton").Visible);
			}
		}

		[Fact]
		public void SignOutFromTheUserMenuForgetsTheSession() {
			using (Launcher app = new Launcher()) {
				app.SignIn();
				app.WaitFor(() => app.Status == "Signed in.", "sign-in");
				// Launcher sets XDG_CONFIG_HOME to ConfigHome, so the saved token is expected
				// under that folder.
				string store = Path.Combine(app.ConfigHome, "WelmeVo", "technician.session");
				Assert.True(File.Exists(store));

				// Clicking the user label is expected to open a context menu, which is then found
				// through Mono's tool-strip list.
				app.Raise(app.Field<Label>("userLabel"), "OnClick", System.EventArgs.Empty);
				ToolStripMenuItem signOut = app.Ui(() => OpenMenuItem("Sign out"));
				ToolStrip menu = app.Ui(() => signOut.Owner);
				app.Ui(() => signOut.PerformClick());
				app.WaitFor(() => app.Status == "Signed out.", "sign-out");
				app.WaitFor(() => menu.IsDisposed, "the closed menu to be released");
				Assert.False(File.Exists(store));
				Assert.NotNull(app.Find<Label>("Client Login"));
				Assert.Equal("Not signed in", app.Field<Label>("licenseLabel").Text);
			}
		}

		[Fact]
		public void ASavedSessionSignsInAtTheNextStartAndAnUnknownOneIsDropped() {
			string home;
			using (Launcher first = new Launcher()) {
				first.SignIn();
				first.WaitFor(() => first.Status == "Signed in.", "sign-in");
				home = first.ConfigHome;
			}
			// Reuses the first launcher's folder, so the second one starts with the saved token.
			using (Launcher second = new Launcher(home)) {
				second.WaitFor(() => second.Field<Label>("userLabel").Text == "Tara Tech", "the restored session");
			}

			string store = Path.Combine(home, "WelmeVo", "technician.session");
			// Overwrites the token with one the server never issued; the third launcher must
			// delete the file and stay signed out.
			File.WriteAllText(store, "unknown-token");
			using (Launcher third = new Launcher(home)) {
				third.WaitFor(() => !File.Exists(store), "the unknown token to be dropped");
				Assert.Equal("Sign in", third.Field<Label>("userLabel").Text);
			}
		}

		[Fact]
		public void DownloadClientHandsTheAddressToTheOpener() {
			using (Launcher app = new Launcher()) {
				app.Click("Remote Control");
				app.Click("Download Client");
				app.WaitFor(() => StandIn.Opened().Contains("https://remote.zaldeno.example/download/client"), "the opener");
			}
		}

		/// <summary>Mono keeps every tool strip, the open context menu among them, in this list.</summary>
		private static ToolStripMenuItem OpenMenuItem(string text) {
			foreach (System.WeakReference reference in (System.Collections.Generic.List<System.WeakReference>)typeof(ToolStripManager).GetField("toolstrips", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null)) {
				// A collected menu leaves Target null, and the cast then gives null, so dead
				// entries are skipped.
				ContextMenuStrip menu = reference.Target as ContextMenuStrip;
				if (menu != null && menu.Visible) {
					foreach (ToolStripItem item in menu.Items) {
						if (item.Text == text) {
							return (ToolStripMenuItem)item;
						}
					}
				}
			}
			// Null when no visible menu shows that text; the caller would then fail when it reads
			// Owner.
			return null;
		}
	}
}

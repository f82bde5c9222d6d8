using System.IO;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace WelmeVo.Tests {
	public class UpdateTests {
		[Fact]
		public void CheckForUpdatesReportsUpToDateAndAnUnreachableServer() {
			using (Launcher app = new Launcher()) {
				app.Click("Updates");
				Button check = app.Field<Button>("checkUpdatesButton");
				// Clicking on the UI thread and reading Enabled straight after shows that the
				// button is disabled while the check runs.
				Assert.False(app.Ui(delegate() { check.PerformClick(); return check.Enabled; }));
				app.WaitFor(() => check.Enabled, "the check to finish");
				Assert.Equal("Version 20260722112503 is up to date.", app.Field<Label>("updateStatusLabel").Text);
				Assert.Equal("Version 20260722112503 is up to date.", app.Status);

				// Stopping the server makes the next check fail, and the finally block restarts it
				// so later tests still find a running server.
				StandIn.Server.Stop();
				try {
					app.Click("Check for updates");
					app.WaitFor(() => app.Status.StartsWith("Update check failed: "), "the failure");
					Assert.StartsWith("Update check failed: ", app.Field<Label>("updateStatusLabel").Text);
				} finally {
					StandIn.Restart();
				}
			}
		}

		[Fact]
		public void ANewerVersionIsDownloadedHandedOnAndTheWindowCloses() {
			string name = "WelmeVo-" + System.Guid.NewGuid().ToString("N");
			// The unique subdirectory gives the served file a unique name, and its copy in the
			// temp root shares that name on a different path.
			string served = Path.Combine(Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), name)).FullName, name + ".msi");
			File.WriteAllText(served, "the newer build");
			// This version number is larger than the running version, so the check finds an
			// update.
			StandIn.Server.UpdateVersion = "20270101000000";
			StandIn.Server.UpdateFile = served;
			try {
				using (Launcher app = new Launcher()) {
					app.Click("Updates");
					app.Click("Check for updates");
					app.WaitFor(() => app.Form.IsDisposed, "the window to close");
					string downloaded = Path.Combine(Path.GetTempPath(), Path.GetFileName(served));
					Assert.NotEqual(served, downloaded);
					app.WaitFor(() => StandIn.Opened().Contains(downloaded), "the downloaded file to be handed on");
					Assert.Equal("the newer build", File.ReadAllText(downloaded));
				}
			} finally {
				// Restoring these values means later tests see no update.
				StandIn.Server.UpdateVersion = Stubs.ZaldenoServer.RunningVersion;
				StandIn.Server.UpdateFile = null;
			}
		}

		[Fact]
		public void UpdatesAreCheckedPeriodicallyUntilTheWindowCloses() {
			int start = StandIn.Server.UpdateChecks;
			using (Launcher app = new Launcher(firstUpdateCheck: 100, updateInterval: 200)) {
				app.WaitFor(() => StandIn.Server.UpdateChecks >= start + 3, "three checks");
				app.Ui(() => app.Form.Close());
				// The 300 ms wait lets any check already in flight finish, and the next 600 ms
				// spans three 200-step intervals with no new check.
				Thread.Sleep(300);
				int closed = StandIn.Server.UpdateChecks;
				Thread.Sleep(600);
				Assert.Equal(closed, StandIn.Server.UpdateChecks);
			}
		}
	}
}

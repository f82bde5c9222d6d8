using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace WelmeVo {
	/// <summary>
	/// Asks the server for the newest version of the app, downloads a newer one, hands it to the
	/// system to install and closes the app.
	/// </summary>
	internal static class AppUpdater {
		private const string RunningVersion = "20260722112503";
		private static int firstCheckDelay = 5000;
		private static int checkInterval = 6 * 60 * 60 * 1000;

		/// <summary>
		/// Checks shortly after start, then periodically until the owner closes.
		/// </summary>
		public static void StartAutoUpdateLoop(string appName, Form owner, Action<string> setStatus, Func<bool> canInstall) {
			Timer timer = new Timer { Interval = firstCheckDelay };
			timer.Tick += async delegate(object sender, EventArgs e) {
				timer.Interval = checkInterval;
				await CheckNow(appName, owner, setStatus, canInstall);
			};
			owner.FormClosed += delegate(object sender, FormClosedEventArgs e) { timer.Dispose(); };
			timer.Start();
		}

		/// <summary>
		/// A failed check is reported through setStatus and never thrown to the form.
		/// </summary>
		public static async Task CheckNow(string appName, Form owner, Action<string> setStatus, Func<bool> canInstall) {
			try {
				using (WebClient client = new WebClient()) {
					string body = await client.DownloadStringTaskAsync(TechnicianLauncher.PublicUrl + "/api/updates/" + Uri.EscapeDataString(appName));
					Dictionary<string, object> update = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(body);
					string version = Convert.ToString(update["version"]);
					if (long.Parse(version) <= long.Parse(RunningVersion)) {
						OnForm(owner, delegate() { setStatus("Version " + RunningVersion + " is up to date."); });
						return;
					}
					if (!canInstall()) {
						OnForm(owner, delegate() { setStatus("Version " + version + " is available."); });
						return;
					}
					Uri url = new Uri(new Uri(TechnicianLauncher.PublicUrl), Convert.ToString(update["url"]));
					string file = Path.Combine(Path.GetTempPath(), Path.GetFileName(url.LocalPath));
					await client.DownloadFileTaskAsync(url, file);
					OnForm(owner, delegate() {
						setStatus("Version " + version + " downloaded. Starting the update...");
						TechnicianLauncher.OpenUrl(file);
						owner.Close();
					});
				}
			} catch (Exception error) {
				OnForm(owner, delegate() { setStatus("Update check failed: " + error.Message); });
			}
		}

		private static void OnForm(Form owner, Action action) {
			if (owner.IsDisposed) {
				return;
			}
			if (owner.InvokeRequired) {
				owner.BeginInvoke(action);
			} else {
				action();
			}
		}
	}
}

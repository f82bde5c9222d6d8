using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using WelmeVo;
using WelmeVo.Stubs;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace WelmeVo.Tests {
	/// <summary>
	/// The server stand-in on 127.0.0.1 for the whole run, with the program pointed at it and the
	/// opener stand-in on PATH, writing what it is asked to open to OpenerLog; and the one UI
	/// thread that every window of the run lives on, as Mono's Windows Forms wants.
	/// </summary>
	internal static class StandIn {
		public static readonly int Port;
		public static readonly string OpenerLog = Path.Combine(Path.GetTempPath(), "welmevo-opener-" + Guid.NewGuid().ToString("N") + ".log");
		public static ZaldenoServer Server;
		private static Control dispatcher;

		static StandIn() {
			TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
			probe.Start();
			Port = ((IPEndPoint)probe.LocalEndpoint).Port;
			probe.Stop();
			string root = AppDomain.CurrentDomain.BaseDirectory;
			while (!File.Exists(Path.Combine(root, "stubs", "xdg-open"))) {
				root = Path.GetDirectoryName(root.TrimEnd(Path.DirectorySeparatorChar));
			}
			Environment.SetEnvironmentVariable("WELMEVO_SERVER_URL", "http://127.0.0.1:" + Port);
			Environment.SetEnvironmentVariable("PATH", Path.Combine(root, "stubs") + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
			Environment.SetEnvironmentVariable("XDG_OPEN_LOG", OpenerLog);
			Restart();
			ManualResetEvent ready = new ManualResetEvent(false);
			Control created = null;
			Thread thread = new Thread(delegate() {
				created = new Control();
				IntPtr handle = created.Handle;
				ready.Set();
				Application.Run();
			});
			thread.SetApartmentState(ApartmentState.STA);
			thread.IsBackground = true;
			thread.Start();
			ready.WaitOne();
			dispatcher = created;
		}

		public static T Ui<T>(Func<T> work) {
			return (T)dispatcher.Invoke(work);
		}

		public static void Restart() {
			Server = new ZaldenoServer(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "zaldeno-data.json"), Port);
			Server.Start();
		}

		public static string Opened() {
			return File.Exists(OpenerLog) ? File.ReadAllText(OpenerLog) : "";
		}
	}

	/// <summary>
	/// A real TechnicianLauncher running its own message loop, with its own application-data
	/// folder, driven through its controls from the test thread.
	/// </summary>
	internal sealed class Launcher : IDisposable {
		public readonly string ConfigHome;
		public readonly TechnicianLauncher Form;

		public Launcher(string configHome = null, int firstUpdateCheck = 3600000, int updateInterval = 3600000) {
			ConfigHome = configHome ?? Path.Combine(Path.GetTempPath(), "welmevo-test-" + Guid.NewGuid().ToString("N"));
			Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", ConfigHome);
			Type updater = typeof(TechnicianLauncher).Assembly.GetType("WelmeVo.AppUpdater");
			updater.GetField("firstCheckDelay", BindingFlags.Static | BindingFlags.NonPublic).SetValue(null, firstUpdateCheck);
			updater.GetField("checkInterval", BindingFlags.Static | BindingFlags.NonPublic).SetValue(null, updateInterval);
			Form = StandIn.Ui(delegate() {
				TechnicianLauncher form = new TechnicianLauncher();
				form.Show();
				return form;
			});
		}

		public T Field<T>(string name) {
			return Ui(() => (T)typeof(TechnicianLauncher).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(Form));
		}

		public string Status {
			get { return Ui(() => Field<Label>("statusLabel").Text); }
		}

		public T Ui<T>(Func<T> work) {
			return StandIn.Ui(work);
		}

		public void Ui(Action work) {
			StandIn.Ui(() => { work(); return true; });
		}

		/// <summary>The visible control of that type showing that text, in any open window.</summary>
		public T Find<T>(string text) where T : Control {
			return Ui(() => Application.OpenForms.Cast<Form>().SelectMany(form => All(form)).OfType<T>().FirstOrDefault(control => control.Text == text && control.Visible));
		}

		public void Click(string text) {
			Button button = Find<Button>(text);
			Assert.True(button != null, "no button " + text);
			Ui(() => button.PerformClick());
		}

		/// <summary>Raises a control's event as a mouse or key would, such as "OnMouseClick".</summary>
		public void Raise(Control control, string handler, EventArgs args) {
			Ui(() => typeof(Control).GetMethod(handler, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(control, new object[] { args }));
		}

		public void WaitFor(Func<bool> condition, string what) {
			DateTime end = DateTime.Now.AddSeconds(20);
			while (!Ui(condition)) {
				Assert.True(DateTime.Now < end, "timed out waiting for " + what + "; status: " + Status);
				Thread.Sleep(50);
			}
		}

		public void SignIn(string email = "tech@example.com", string password = "tech-pass") {
			Ui(delegate() {
				Field<TextBox>("loginEmailBox").Text = email;
				Field<TextBox>("loginPasswordBox").Text = password;
			});
			Click("Sign in");
		}

		/// <summary>
		/// Licences the signed-in user record in the program's memory only; the server stand-in
		/// always answers unlicensed.
		/// </summary>
		public void SignInLicensed() {
			SignIn();
			WaitFor(() => Field<Label>("userLabel").Text == "Tara Tech", "sign-in");
			Ui(delegate() {
				Field<Dictionary<string, object>>("currentUser")["licensed"] = true;
				typeof(TechnicianLauncher).GetMethod("UpdateUserChrome", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(Form, null);
			});
		}

		public void Dispose() {
			Ui(delegate() {
				foreach (Form form in Application.OpenForms.Cast<Form>().ToList()) {
					form.Close();
				}
			});
		}

		private static IEnumerable<Control> All(Control parent) {
			foreach (Control child in parent.Controls) {
				yield return child;
				foreach (Control grandChild in All(child)) {
					yield return grandChild;
				}
			}
		}
	}
}

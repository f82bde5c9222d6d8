using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace WelmeVo.Tests {
	public class RemoteTests {
		[Fact]
		public void ConnectByPartnerIdControlsTheRemoteScreenAndEndsOnClose() {
			using (Launcher app = new Launcher()) {
				app.SignInLicensed();
				app.Click("Remote Control");
				// A wrong password still opens a session window; its status label carries the
				// server's refusal, which Find locates among all open forms.
				Connect(app, "wrong");
				app.WaitFor(() => app.Find<Label>("Could not connect: Wrong password.") != null, "the refusal");

				RemoteSessionWindow window = Connect(app, "4711");
				Dictionary<string, object> session = WaitForSession(app, "Tina");
				Assert.Equal("123-456-789", session["supportId"]);
				PictureBox screen = app.Ui(() => window.Controls.OfType<PictureBox>().Single());
				app.WaitFor(() => screen.Image != null, "the remote screen");
				// Clicks at (10, 20) on the picture box; the window scales this to remote-image
				// pixels before sending.
				app.Raise(screen, "OnMouseClick", new MouseEventArgs(MouseButtons.Left, 1, 10, 20, 0));
				app.Raise(window, "OnKeyDown", new KeyEventArgs(Keys.A));
				// This is the server's live list, so the click and the key press appear in it as
				// the requests arrive.
				List<Dictionary<string, object>> input = (List<Dictionary<string, object>>)session["input"];
				app.WaitFor(() => input.Count == 2, "the click and the key to reach the remote computer");
				Assert.Equal("click", input[0]["type"]);
				Assert.Equal("A", input[1]["key"]);

				app.Ui(() => window.Close());
				// ContainsValue compares by reference, so this waits until this exact session has
				// been removed by the DELETE.
				app.WaitFor(() => !StandIn.Server.Sessions.ContainsValue(session), "the session to end");
			}
		}

		[Fact]
		public void QuickConnectCarriesThePartnerIdToTheRemoteControlPage() {
			using (Launcher app = new Launcher()) {
				app.SignInLicensed();
				app.Ui(() => app.Field<TextBox>("quickPartnerIdBox").Text = "222-333-444");
				app.Ui(() => app.Field<Button>("quickConnectButton").PerformClick());
				Assert.NotNull(app.Find<Label>("Control Remote Computer"));
				Assert.Equal("222-333-444", app.Ui(() => app.Field<TextBox>("partnerIdBox").Text));

				Button download = app.Find<Button>("Download Client");
				app.Click("Computers && Contacts");
				// Leaving a page disposes its controls. Only the typed Partner ID is expected to
				// survive the switch back.
				Assert.True(app.Ui(() => download.IsDisposed), "the page left is released");
				app.Click("Remote Control");
				Assert.NotNull(app.Find<TextBox>("222-333-444"));
			}
		}

		[Fact]
		public void ContactsListTheSavedMachinesFilterThemAndConnectOnlyOnlineUnattendedOnes() {
			using (Launcher app = new Launcher()) {
				app.SignInLicensed();
				app.Click("Refresh Contacts");
				ListBox list = app.Field<ListBox>("contactsList");
				app.WaitFor(() => Names(list).Contains("Lobby Kiosk"), "the saved machines");
				Assert.Contains("Reception PC", Names(list));
				Assert.Contains("Storage Server", Names(list));

				// "987-" is part of a Client ID, not a name, so the filter also matches Client
				// IDs.
				app.Ui(() => app.Field<TextBox>("contactSearchBox").Text = "987-");
				Assert.Equal(new[] { "Storage Server" }, Names(list));
				Assert.False(Select(app, list, "Storage Server"), "an offline machine");
				Assert.Contains("Offline", app.Field<Label>("contactDetailLabel").Text);
				app.Ui(() => app.Field<TextBox>("contactSearchBox").Text = "lobby");
				Assert.False(Select(app, list, "Lobby Kiosk"), "a machine without unattended access");
				app.Ui(() => app.Field<TextBox>("contactSearchBox").Text = "");
				Assert.True(Select(app, list, "Reception PC"));
				// The detail label joins its lines with Environment.NewLine; these are normalized
				// so the expected text is the same on every platform.
				Assert.Equal("Reception PC\n123-456-789\nOnline\nPersonal machine", app.Field<Label>("contactDetailLabel").Text.Replace(System.Environment.NewLine, "\n"));

				// "Remote control" with a lowercase c is the contact's button; Find matches text
				// exactly, so it is not confused with the "Remote Control" navigation button.
				app.Click("Remote control");
				Assert.Equal("Reception PC", WaitForSession(app, "Tara Tech")["name"]);
			}
		}

		[Fact]
		public void SaveMachineStoresItAndShowsTheServersRefusal() {
			using (Launcher app = new Launcher()) {
				app.SignInLicensed();
				app.Ui(delegate() {
					app.Field<TextBox>("deviceNameBox").Text = "Front Desk";
					// Index 1 is expected to pick company scope, as the final assertion checks.
					app.Field<ComboBox>("deviceScopeBox").SelectedIndex = 1;
				});
				app.Click("Save Machine");
				app.WaitFor(() => app.Status == "Could not save machine: A Client ID is required.", "the refusal");

				app.Ui(() => app.Field<TextBox>("deviceSupportIdBox").Text = "222-333-444");
				app.Click("Save Machine");
				app.WaitFor(() => app.Status == "Machine saved and synced.", "the save");
				ListBox list = app.Field<ListBox>("contactsList");
				Assert.False(Select(app, list, "Front Desk"), "a machine saved without an unattended password");
				Assert.EndsWith("Company machine", app.Field<Label>("contactDetailLabel").Text);
			}
		}

		[Fact]
		public void AnUnlicensedAccountStopsAtTheLicenceCheck() {
			using (Launcher app = new Launcher()) {
				app.SignIn();
				app.WaitFor(() => app.Status == "Signed in.", "sign-in");
				Assert.False(app.Ui(() => app.Field<Control>("quickConnectPanel").Visible));
				app.Click("Refresh Contacts");
				Assert.Empty(Names(app.Field<ListBox>("contactsList")));
				app.Click("Save Machine");
				// No WaitFor here: the licence refusal is set at once, without a server call.
				Assert.Equal("This account needs a license before it can connect.", app.Status);
				app.Click("Remote Control");
				Assert.NotNull(app.Find<Label>("License Required"));
				Assert.Null(app.Find<Label>("Control Remote Computer"));
			}
		}

		private static RemoteSessionWindow Connect(Launcher app, string password) {
			return app.Ui(delegate() {
				app.Field<TextBox>("partnerIdBox").Text = "123-456-789";
				app.Field<TextBox>("passwordBox").Text = password;
				app.Field<TextBox>("nameBox").Text = "Tina";
				app.Field<Button>("connectButton").PerformClick();
				// The newest window is the last one opened, so an earlier refused window is not
				// picked.
				return Application.OpenForms.OfType<RemoteSessionWindow>().Last();
			});
		}

		private static Dictionary<string, object> WaitForSession(Launcher app, string technicianName) {
			Dictionary<string, object> session = null;
			app.WaitFor(delegate() {
				// The listener thread handles each request while holding the server's lock, so
				// reading Sessions under that lock does not race a request that is still being
				// handled.
				lock (StandIn.Server) {
					session = StandIn.Server.Sessions.Values.FirstOrDefault(s => (string)s["technicianName"] == technicianName);
				}
				return session != null;
			}, "the session on the server");
			return session;
		}

		private static string[] Names(ListBox list) {
			// A list entry shows the name followed by two spaces and other details; only the part
			// before the two spaces is kept.
			return list.Items.Cast<object>().Select(item => item.ToString().Split(new[] { "  " }, System.StringSplitOptions.None)[0]).ToArray();
		}

		/// <summary>Selects the machine and tells whether its Remote control button is enabled.</summary>
		private static bool Select(Launcher app, ListBox list, string name) {
			return app.Ui(delegate() {
				// IndexOf gives -1 for a name that is not listed, which clears the selection.
				list.SelectedIndex = System.Array.IndexOf(Names(list), name);
				return app.Field<Button>("contactConnectButton").Enabled;
			});
		}
	}
}

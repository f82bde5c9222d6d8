/*
 * Builds the request body in one of two public constructors: a Partner ID with its password, or a
 * saved device id. When the window is first shown, OpenSession posts that body and keeps the
 * returned session id. It then loads one screen image and starts a one-second timer that keeps
 * reloading it. Mouse and key handlers post input only after a session id exists. Every request
 * goes through Send and NewClient, which add the sign-in cookie. On close, the timer is disposed
 * and the session is deleted.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Net;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace WelmeVo {
	/// <summary>
	/// Controls one remote computer: opens a session on the server, shows the remote screen and
	/// keeps it current, sends clicks and key presses to it, and ends the session on close.
	/// </summary>
	public class RemoteSessionWindow : Form {
		private readonly JavaScriptSerializer json = new JavaScriptSerializer();
		private readonly string sessionToken;
		/// <summary>
		/// Posted unchanged to /api/sessions; its technicianName entry is also read for the status
		/// line.
		/// </summary>
		private readonly Dictionary<string, object> sessionRequest;
		private readonly Label statusLabel;
		private readonly PictureBox screen;
		private readonly Timer refreshTimer = new Timer { Interval = 1000 };
		/// <summary>
		/// Stays null until OpenSession succeeds; SendInput and the close handler test it before
		/// using it.
		/// </summary>
		private string sessionId;

		public RemoteSessionWindow(string token, string partnerId, string password, string name)
			: this(token, new Dictionary<string, object> { { "supportId", partnerId }, { "password", password }, { "technicianName", name } }) {
		}

		public RemoteSessionWindow(string token, int deviceId, string name)
			: this(token, new Dictionary<string, object> { { "deviceId", deviceId }, { "technicianName", name } }) {
		}

		private RemoteSessionWindow(string token, Dictionary<string, object> request) {
			sessionToken = token;
			sessionRequest = request;
			Text = "Remote control";
			ClientSize = new Size(1040, 700);
			// Lets the form's KeyDown see key presses even while a child control has the focus.
			KeyPreview = true;
			screen = new PictureBox { Dock = DockStyle.Fill, SizeMode = PictureBoxSizeMode.StretchImage, BackColor = Color.Black };
			statusLabel = new Label { Dock = DockStyle.Top, Height = 30, Text = "Connecting...", TextAlign = ContentAlignment.MiddleLeft, Padding = new Padding(10, 0, 0, 0) };
			// The screen is added before the label because docking works from the end of the
			// collection: the label takes the top strip first, and the Fill picture box gets what
			// remains.
			Controls.Add(screen);
			Controls.Add(statusLabel);
			// Clicks are sent in the remote screen's own pixels, whatever size the window has.
			screen.MouseClick += async delegate(object sender, MouseEventArgs e) {
				if (screen.Image != null) {
					// Integer scaling example: with a 1024-wide image shown 512 wide, a click at
					// X=10 is sent as 20. Math.Max keeps a zero-sized client area from dividing by
					// zero.
					await SendInput(new Dictionary<string, object> { { "type", "click" }, { "button", e.Button.ToString() }, { "x", e.X * screen.Image.Width / Math.Max(1, screen.ClientSize.Width) }, { "y", e.Y * screen.Image.Height / Math.Max(1, screen.ClientSize.Height) } });
				}
			};
			KeyDown += async delegate(object sender, KeyEventArgs e) {
				// Only the key code's name, such as "A", is sent; modifier state is not.
				await SendInput(new Dictionary<string, object> { { "type", "key" }, { "key", e.KeyCode.ToString() } });
			};
			refreshTimer.Tick += async delegate(object sender, EventArgs e) { await RefreshScreen(); };
			Shown += async delegate(object sender, EventArgs e) { await OpenSession(); };
			FormClosed += async delegate(object sender, FormClosedEventArgs e) {
				// The timer is disposed first so that no refresh starts on a closed window. A
				// failed DELETE is ignored because nothing is left to report it.
				refreshTimer.Dispose();
				if (sessionId != null) {
					try {
						await Send("DELETE", "/api/sessions/" + sessionId, null);
					} catch {
					}
				}
			};
		}

		private async Task OpenSession() {
			try {
				// Send turns an error reply into an exception carrying the server's detail, so a
				// refusal shows as, for example, "Could not connect: Wrong password."
				Dictionary<string, object> session = (await Send("POST", "/api/sessions", sessionRequest))["session"] as Dictionary<string, object>;
				sessionId = Convert.ToString(session["id"]);
				Text = "Remote control - " + Convert.ToString(session["name"]);
				statusLabel.Text = "Connected to " + Convert.ToString(session["name"]) + " as " + Convert.ToString(sessionRequest["technicianName"]) + ".";
				// The first image is awaited before the timer starts, so the screen appears at
				// once rather than a second later.
				await RefreshScreen();
				refreshTimer.Start();
			} catch (Exception error) {
				statusLabel.Text = "Could not connect: " + error.Message;
			}
		}

		private async Task RefreshScreen() {
			try {
				using (WebClient client = NewClient()) {
					byte[] data = await client.DownloadDataTaskAsync(TechnicianLauncher.PublicUrl + "/api/sessions/" + sessionId + "/screen");
					// The window may have closed while the download was awaited.
					if (!IsDisposed) {
						Image previous = screen.Image;
						// The new image is set before the old one is disposed, so the picture box
						// never holds a disposed image. The stream stays open because a Bitmap
						// made from a stream needs it.
						screen.Image = new Bitmap(new MemoryStream(data));
						if (previous != null) {
							previous.Dispose();
						}
					}
				}
			} catch (Exception error) {
				if (!IsDisposed) {
					statusLabel.Text = "Screen update failed: " + error.Message;
				}
			}
		}

		private async Task SendInput(Dictionary<string, object> input) {
			// Clicks or keys that come before the session opens are dropped.
			if (sessionId == null) {
				return;
			}
			try {
				await Send("POST", "/api/sessions/" + sessionId + "/input", input);
			} catch (Exception error) {
				statusLabel.Text = "Input failed: " + error.Message;
			}
		}

		/// <summary>
		/// An error answer becomes an exception carrying the server's "detail" text.
		/// </summary>
		private async Task<Dictionary<string, object>> Send(string method, string path, Dictionary<string, object> payload) {
			using (WebClient client = NewClient()) {
				client.Headers[HttpRequestHeader.ContentType] = "application/json";
				try {
					// With a null payload (the DELETE on close), an empty body is sent.
					string body = await client.UploadStringTaskAsync(TechnicianLauncher.PublicUrl + path, method, payload == null ? "" : json.Serialize(payload));
					return json.Deserialize<Dictionary<string, object>>(body);
				} catch (WebException error) when (error.Response != null) {
					using (StreamReader reader = new StreamReader(error.Response.GetResponseStream())) {
						Dictionary<string, object> answer = json.Deserialize<Dictionary<string, object>>(reader.ReadToEnd());
						// Falls back to the WebException message when the reply has no "detail"
						// key.
						throw new InvalidOperationException(answer != null && answer.ContainsKey("detail") ? Convert.ToString(answer["detail"]) : error.Message);
					}
				}
			}
		}

		private WebClient NewClient() {
			WebClient client = new WebClient();
			client.Headers[HttpRequestHeader.Cookie] = "zaldeno_session=" + sessionToken;
			return client;
		}
	}
}

// Stand-in for the remote-support server that WelmeVo Technician talks to; it is not the real
// server. A small HTTP server on 127.0.0.1: its accounts and client machines come from
// zaldeno-data.json beside it, saved machines and sessions live in memory. It also stands in for
// the licence server and always answers "licensed": false. The remote computers are devices that
// are not here: a session's screen is a blank placeholder image, and the input sent to it is
// recorded and printed.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace WelmeVo.Stubs {
	public class ZaldenoServer {
		public const string RunningVersion = "20260722112503";
		private readonly JavaScriptSerializer json = new JavaScriptSerializer();
		private readonly HttpListener listener = new HttpListener();
		private readonly List<Dictionary<string, object>> users;
		private readonly List<Dictionary<string, object>> clients;
		private readonly List<Dictionary<string, object>> devices;
		private readonly Dictionary<string, Dictionary<string, object>> signedIn = new Dictionary<string, Dictionary<string, object>>();
		private readonly byte[] blankScreen;
		private int nextDeviceId = 1;
		/// <summary>Open remote sessions by id; each keeps the input it received under "input".</summary>
		public readonly Dictionary<string, Dictionary<string, object>> Sessions = new Dictionary<string, Dictionary<string, object>>();
		/// <summary>The version offered by the update route, and the file it serves (null: none).</summary>
		public string UpdateVersion = RunningVersion;
		public string UpdateFile;
		public int UpdateChecks;

		public ZaldenoServer(string dataFile, int port) {
			Dictionary<string, object> data = json.Deserialize<Dictionary<string, object>>(File.ReadAllText(dataFile));
			users = Records(data["users"]);
			clients = Records(data["clients"]);
			devices = Records(data["devices"]);
			foreach (Dictionary<string, object> device in devices) {
				device["id"] = nextDeviceId++;
			}
			using (Bitmap screen = new Bitmap(1024, 768))
			using (MemoryStream stream = new MemoryStream()) {
				using (Graphics graphics = Graphics.FromImage(screen)) {
					graphics.Clear(Color.White);
				}
				screen.Save(stream, ImageFormat.Png);
				blankScreen = stream.ToArray();
			}
			listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
		}

		/// <summary>Usage: ZaldenoServer.exe [port] [update-version update-file]</summary>
		public static void Main(string[] args) {
			int port = args.Length > 0 ? int.Parse(args[0]) : 8080;
			ZaldenoServer server = new ZaldenoServer(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "zaldeno-data.json"), port);
			if (args.Length > 2) {
				server.UpdateVersion = args[1];
				server.UpdateFile = Path.GetFullPath(args[2]);
			}
			server.Start();
			Console.WriteLine("Stand-in server listening on http://127.0.0.1:" + port);
			Thread.Sleep(Timeout.Infinite);
		}

		public void Start() {
			listener.Start();
			new Thread(delegate() {
				while (true) {
					HttpListenerContext context;
					try {
						context = listener.GetContext();
					} catch (Exception) {
						return;
					}
					lock (this) {
						Handle(context);
					}
				}
			}) { IsBackground = true }.Start();
		}

		public void Stop() {
			listener.Close();
		}

		private void Handle(HttpListenerContext context) {
			HttpListenerRequest request = context.Request;
			string route = request.HttpMethod + " " + request.Url.AbsolutePath.TrimEnd('/');
			string[] parts = request.Url.AbsolutePath.Trim('/').Split('/');
			Cookie cookie = request.Cookies["zaldeno_session"];
			Dictionary<string, object> user = cookie != null && signedIn.ContainsKey(cookie.Value) ? signedIn[cookie.Value] : null;
			Dictionary<string, object> payload;
			using (StreamReader reader = new StreamReader(request.InputStream)) {
				string body = reader.ReadToEnd();
				payload = body.Trim().Length > 0 ? json.Deserialize<Dictionary<string, object>>(body) : new Dictionary<string, object>();
			}
			Console.WriteLine(route);
			if (route == "POST /api/auth/login") {
				Dictionary<string, object> account = users.Find(u => string.Equals(Text(u, "email"), Text(payload, "email").Trim(), StringComparison.OrdinalIgnoreCase) && Text(u, "password") == Text(payload, "password"));
				if (account == null) {
					Answer(context, 401, Detail("Invalid email or password."));
					return;
				}
				string token = Guid.NewGuid().ToString("N");
				signedIn[token] = account;
				context.Response.AddHeader("Set-Cookie", "zaldeno_session=" + token + "; Path=/; HttpOnly");
				Answer(context, 200, new Dictionary<string, object> { { "user", PublicUser(account) } });
			} else if (route == "POST /api/auth/logout") {
				if (cookie != null) {
					signedIn.Remove(cookie.Value);
				}
				context.Response.AddHeader("Set-Cookie", "zaldeno_session=; Path=/; Max-Age=0");
				Answer(context, 200, new Dictionary<string, object> { { "ok", true } });
			} else if (route == "GET /api/me") {
				Answer(context, 200, new Dictionary<string, object> { { "user", user == null ? null : PublicUser(user) } });
			} else if (route.StartsWith("GET /api/updates/", StringComparison.Ordinal)) {
				UpdateChecks++;
				Answer(context, 200, new Dictionary<string, object> { { "version", UpdateVersion }, { "url", UpdateFile == null ? "" : "/downloads/" + Path.GetFileName(UpdateFile) } });
			} else if (request.HttpMethod == "GET" && parts[0] == "downloads" && UpdateFile != null && parts[parts.Length - 1] == Path.GetFileName(UpdateFile)) {
				Answer(context, 200, File.ReadAllBytes(UpdateFile), "application/octet-stream");
			} else if (user == null) {
				Answer(context, 401, Detail("Sign in first."));
			} else if (route == "GET /api/devices") {
				Answer(context, 200, new Dictionary<string, object> { { "devices", VisibleDevices(user).ConvertAll(DeviceView) } });
			} else if (route == "POST /api/devices") {
				SaveDevice(context, user, payload);
			} else if (route == "POST /api/sessions") {
				OpenSession(context, user, payload);
			} else if (parts.Length >= 3 && parts[1] == "sessions" && Sessions.ContainsKey(parts[2]) && Text(Sessions[parts[2]], "technician") == Text(user, "email")) {
				Dictionary<string, object> session = Sessions[parts[2]];
				if (route.EndsWith("/screen", StringComparison.Ordinal) && request.HttpMethod == "GET") {
					Answer(context, 200, blankScreen, "image/png");
				} else if (route.EndsWith("/input", StringComparison.Ordinal) && request.HttpMethod == "POST") {
					((List<Dictionary<string, object>>)session["input"]).Add(payload);
					Console.WriteLine("input to " + Text(session, "name") + ": " + json.Serialize(payload));
					Answer(context, 200, new Dictionary<string, object> { { "ok", true } });
				} else if (request.HttpMethod == "DELETE" && parts.Length == 3) {
					Sessions.Remove(parts[2]);
					Answer(context, 200, new Dictionary<string, object> { { "ok", true } });
				} else {
					Answer(context, 404, Detail("Not found."));
				}
			} else {
				Answer(context, 404, Detail("Not found."));
			}
		}

		private void SaveDevice(HttpListenerContext context, Dictionary<string, object> user, Dictionary<string, object> payload) {
			if (Text(payload, "name").Trim().Length == 0) {
				Answer(context, 400, Detail("A machine name is required."));
				return;
			}
			if (Text(payload, "supportId").Trim().Length == 0) {
				Answer(context, 400, Detail("A Client ID is required."));
				return;
			}
			Dictionary<string, object> device = new Dictionary<string, object> {
				{ "id", nextDeviceId++ },
				{ "owner", Text(user, "email") },
				{ "name", Text(payload, "name").Trim() },
				{ "supportId", Text(payload, "supportId").Trim() },
				{ "unattendedPassword", Text(payload, "unattendedPassword") },
				{ "scope", Text(payload, "scope") == "company" ? "company" : "personal" }
			};
			devices.Add(device);
			Answer(context, 200, new Dictionary<string, object> { { "device", DeviceView(device) } });
		}

		/// <summary>
		/// A saved machine connects with its stored unattended password, a Partner ID with the
		/// password given. Either must match the client machine's password, and it must be online.
		/// </summary>
		private void OpenSession(HttpListenerContext context, Dictionary<string, object> user, Dictionary<string, object> payload) {
			string supportId = Text(payload, "supportId").Trim();
			string password = Text(payload, "password");
			string name = supportId;
			if (payload.ContainsKey("deviceId")) {
				Dictionary<string, object> device = VisibleDevices(user).Find(d => Convert.ToInt32(d["id"]) == Convert.ToInt32(payload["deviceId"]));
				if (device == null) {
					Answer(context, 404, Detail("Unknown machine."));
					return;
				}
				supportId = Text(device, "supportId");
				password = Text(device, "unattendedPassword");
				name = Text(device, "name");
			}
			Dictionary<string, object> client = clients.Find(c => Text(c, "supportId") == supportId);
			if (client == null) {
				Answer(context, 404, Detail("Unknown Partner ID."));
			} else if (Text(client, "password") != password) {
				Answer(context, 403, Detail("Wrong password."));
			} else if (!Convert.ToBoolean(client["online"])) {
				Answer(context, 409, Detail("The remote computer is offline."));
			} else {
				string id = Guid.NewGuid().ToString("N");
				Sessions[id] = new Dictionary<string, object> {
					{ "id", id },
					{ "name", name },
					{ "supportId", supportId },
					{ "technician", Text(user, "email") },
					{ "technicianName", Text(payload, "technicianName") },
					{ "input", new List<Dictionary<string, object>>() }
				};
				Answer(context, 200, new Dictionary<string, object> { { "session", new Dictionary<string, object> { { "id", id }, { "name", name }, { "supportId", supportId } } } });
			}
		}

		/// <summary>The user's personal machines and the company machines of the user's company.</summary>
		private List<Dictionary<string, object>> VisibleDevices(Dictionary<string, object> user) {
			return devices.FindAll(d => Text(d, "owner") == Text(user, "email") || (Text(d, "scope") == "company" && CompanyOf(Text(d, "owner")) == Text(user, "companyName")));
		}

		private string CompanyOf(string email) {
			Dictionary<string, object> owner = users.Find(u => Text(u, "email") == email);
			return owner == null ? null : Text(owner, "companyName");
		}

		private Dictionary<string, object> DeviceView(Dictionary<string, object> device) {
			Dictionary<string, object> client = clients.Find(c => Text(c, "supportId") == Text(device, "supportId"));
			return new Dictionary<string, object> {
				{ "id", device["id"] },
				{ "name", Text(device, "name") },
				{ "supportId", Text(device, "supportId") },
				{ "scope", Text(device, "scope") },
				{ "online", client != null && Convert.ToBoolean(client["online"]) },
				{ "unattendedEnabled", Text(device, "unattendedPassword").Length > 0 }
			};
		}

		private static Dictionary<string, object> PublicUser(Dictionary<string, object> user) {
			return new Dictionary<string, object> {
				{ "name", Text(user, "name") },
				{ "email", Text(user, "email") },
				{ "companyName", Text(user, "companyName") },
				{ "role", Text(user, "role") },
				{ "licensed", false }
			};
		}

		private static Dictionary<string, object> Detail(string detail) {
			return new Dictionary<string, object> { { "detail", detail } };
		}

		private void Answer(HttpListenerContext context, int status, Dictionary<string, object> body) {
			Answer(context, status, Encoding.UTF8.GetBytes(json.Serialize(body)), "application/json");
		}

		private static void Answer(HttpListenerContext context, int status, byte[] body, string contentType) {
			context.Response.StatusCode = status;
			context.Response.ContentType = contentType;
			context.Response.ContentLength64 = body.Length;
			context.Response.OutputStream.Write(body, 0, body.Length);
			context.Response.Close();
		}

		private static List<Dictionary<string, object>> Records(object list) {
			List<Dictionary<string, object>> records = new List<Dictionary<string, object>>();
			foreach (object item in (System.Collections.IEnumerable)list) {
				records.Add((Dictionary<string, object>)item);
			}
			return records;
		}

		private static string Text(Dictionary<string, object> source, string key) {
			return source.ContainsKey(key) && source[key] != null ? Convert.ToString(source[key]) : "";
		}
	}
}

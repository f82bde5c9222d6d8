/*
 * Runs the technician desktop window for a remote support service: it signs a user in against an
 * HTTP JSON API, keeps the session cookie on disk, and lists, saves and opens connections to
 * remote machines. Each nav button rebuilds the content area through ClearContent and a Show*Page
 * method, and UpdateUserChrome aligns the header and nav with the current sign-in and license
 * state. Every server call goes through ApiRequest, which sends the stored session token as a
 * cookie and captures any new one from the response. The Remote page reuses the partner ID,
 * password and name boxes across rebuilds, so text typed there or in the header survives page
 * changes. Connections are opened by handing the session token and target to RemoteSessionWindow.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Net;
using System.Reflection;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace WelmeVo {
	/// <summary>
	/// Main form. Its state is the session token, the signed-in user map returned by the server and
	/// the cached device list; every page reads these and rebuilds its controls from them.
	/// </summary>
	public class TechnicianLauncher : Form {
		private const string AppName = "WelmeVo";
		// WELMEVO_SERVER_URL points every server call at another address, such as a server on this machine.
		internal static readonly string PublicUrl = Environment.GetEnvironmentVariable("WELMEVO_SERVER_URL") ?? "https://remote.zaldeno.example";
		private const string CreatorCredit = "Created by Milelor Computer Technologies 1v8";
		private const string SessionStoreName = "technician";
		private static readonly Color ThemeBackground = Color.FromArgb(246, 248, 246);
		private static readonly Color ThemeShell = Color.FromArgb(5, 12, 7);
		private static readonly Color ThemePanel = Color.White;
		private static readonly Color ThemeNav = Color.FromArgb(235, 239, 236);
		private static readonly Color ThemeLine = Color.FromArgb(214, 222, 216);
		private static readonly Color ThemeText = Color.FromArgb(24, 31, 28);
		private static readonly Color ThemeMuted = Color.FromArgb(99, 111, 105);
		private static readonly Color ThemeAccent = Color.FromArgb(45, 188, 31);
		private static readonly Color ThemeAccentBright = Color.FromArgb(125, 255, 76);
		private static readonly Color ThemeOffline = Color.FromArgb(196, 88, 88);
		/// <summary>
		/// Raises the serializer's length limit to 64 MiB (67108864 = 64 × 1024 × 1024) so large
		/// device lists or responses still deserialize.
		/// </summary>
		private readonly JavaScriptSerializer json = new JavaScriptSerializer { MaxJsonLength = 67108864 };
		/// <summary>
		/// Session cookie value sent with each request; empty means no session, and ApiRequest then
		/// sends no cookie.
		/// </summary>
		private string sessionToken = "";
		/// <summary>
		/// User object from the server, or null when signed out. IsLicensed, CurrentUserName and
		/// every page read their values from it.
		/// </summary>
		private Dictionary<string, object> currentUser;
		private Panel contentPanel;
		private Panel leftNav;
		private TableLayoutPanel navLayout;
		private Label statusLabel;
		private Label userLabel;
		private Label licenseLabel;
		/// <summary>
		/// Header row holding the quick connect box and button; UpdateUserChrome hides it unless a
		/// licensed user is signed in.
		/// </summary>
		private Control quickConnectPanel;
		private TextBox quickPartnerIdBox;
		private Button quickConnectButton;
		/// <summary>
		/// Shared with the Remote page and created lazily, so an ID from quick connect is already
		/// in place when that page is built.
		/// </summary>
		private TextBox partnerIdBox;
		private TextBox passwordBox;
		private TextBox nameBox;
		private Button connectButton;
		private TextBox loginEmailBox;
		private TextBox loginPasswordBox;
		private ListBox contactsList;
		private TextBox contactSearchBox;
		private Label contactDetailLabel;
		private Button contactConnectButton;
		private TextBox deviceNameBox;
		private TextBox deviceSupportIdBox;
		private TextBox devicePasswordBox;
		private ComboBox deviceScopeBox;
		private Button remoteNavButton;
		private Button contactsNavButton;
		private Button loginNavButton;
		private Button updatesNavButton;
		private Label updateStatusLabel;
		private Button checkUpdatesButton;
		/// <summary>
		/// Device maps from the last /api/devices call; RenderContacts filters this list rather
		/// than asking the server again.
		/// </summary>
		private List<Dictionary<string, object>> devices = new List<Dictionary<string, object>>();
		/// <summary>
		/// Last update message, kept so the Updates page can show it when it is rebuilt after
		/// messages arrived while it was hidden.
		/// </summary>
		private string updateStatusText = "Version 20260722112503. Updates are checked on startup.";

		public TechnicianLauncher() {
			Text = "BravoLin";
			ClientSize = new Size(1150, 760);
			MinimumSize = new Size(980, 640);
			StartPosition = FormStartPosition.CenterScreen;
			BackColor = ThemeBackground;
			TryUseAppIcon();

			// Three rows: a 70 px header, the nav and content area taking the rest, and a 34 px
			// status bar.
			TableLayoutPanel root = new TableLayoutPanel {
				Dock = DockStyle.Fill,
				RowCount = 3,
				ColumnCount = 1
			};
			root.RowStyles.Add(new RowStyle(SizeType.Absolute, 70));
			root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
			root.RowStyles.Add(new RowStyle(SizeType.Absolute, 34));
			Controls.Add(root);

			root.Controls.Add(BuildTopBar(), 0, 0);

			TableLayoutPanel middle = new TableLayoutPanel {
				Dock = DockStyle.Fill,
				RowCount = 1,
				ColumnCount = 2
			};
			// The nav column is fixed at 292 px; the content column takes the remaining width.
			middle.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 292));
			middle.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
			root.Controls.Add(middle, 0, 1);
			leftNav = BuildLeftNav();
			middle.Controls.Add(leftNav, 0, 0);

			contentPanel = new Panel {
				Dock = DockStyle.Fill,
				BackColor = ThemeBackground,
				Padding = new Padding(28)
			};
			middle.Controls.Add(contentPanel, 1, 0);
			root.Controls.Add(BuildStatusBar(), 0, 2);

			// The token is loaded after all controls exist, because the session check that follows
			// updates the header labels.
			sessionToken = SessionTokenStore.Load(SessionStoreName);
			// The login page is shown first; CheckExistingSession switches to the contacts page
			// later if the stored token is still valid.
			ShowLoginPage();
			// Deliberately not awaited, so the window opens while the session check runs.
			_ = CheckExistingSession();
			// Starts periodic update checks, routing their messages into SetUpdateStatus so they
			// reach the status bar and the Updates page.
			AppUpdater.StartAutoUpdateLoop(SessionStoreName, this, SetUpdateStatus, () => true);
		}

		private Control BuildTopBar() {
			TableLayoutPanel headerLayout = new TableLayoutPanel {
				Dock = DockStyle.Fill,
				ColumnCount = 4,
				RowCount = 1,
				BackColor = ThemeShell,
				Padding = new Padding(16, 0, 16, 0)
			};
			// Header columns: brand 268 px, quick connect fills the middle, license state 118 px,
			// user name 196 px.
			headerLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 268));
			headerLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
			headerLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 118));
			headerLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 196));

			TableLayoutPanel brandHost = new TableLayoutPanel {
				Dock = DockStyle.Fill,
				ColumnCount = 2,
				RowCount = 1
			};
			brandHost.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 50));
			brandHost.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
			PictureBox logo = new PictureBox {
				Width = 42,
				Height = 42,
				Dock = DockStyle.Fill,
				Margin = new Padding(0, 12, 12, 12),
				SizeMode = PictureBoxSizeMode.Zoom,
				Image = LoadLogoImage()
			};
			Label brand = new Label {
				Dock = DockStyle.Fill,
				Text = AppName,
				ForeColor = Color.White,
				Font = new Font("Segoe UI", 13f, FontStyle.Bold),
				TextAlign = ContentAlignment.MiddleLeft,
				AutoEllipsis = true
			};
			brandHost.Controls.Add(logo, 0, 0);
			brandHost.Controls.Add(brand, 1, 0);
			headerLayout.Controls.Add(brandHost, 0, 0);

			TableLayoutPanel quickRow = new TableLayoutPanel {
				Dock = DockStyle.Fill,
				ColumnCount = 2,
				RowCount = 1,
				Padding = new Padding(0, 14, 18, 14)
			};
			quickRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
			quickRow.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 150));
			quickConnectPanel = quickRow;
			quickPartnerIdBox = NewInput("Enter Partner ID");
			// Enter in the quick box does the same as the Connect button: it copies the ID into
			// the Remote page's partner box and opens that page, but only for a licensed,
			// signed-in user.
			quickPartnerIdBox.KeyDown += delegate(object sender, KeyEventArgs e) {
				if (e.KeyCode == Keys.Enter) {
					if (!RequireLicensed()) {
						return;
					}
					partnerIdBox = partnerIdBox ?? NewInput("123-456-789");
					partnerIdBox.Text = quickPartnerIdBox.Text;
					ShowRemotePage();
				}
			};
			quickConnectButton = NewPrimaryButton("Connect");
			quickConnectButton.Click += delegate(object sender, EventArgs e) {
				if (!RequireLicensed()) {
					return;
				}
				partnerIdBox = partnerIdBox ?? NewInput("123-456-789");
				partnerIdBox.Text = quickPartnerIdBox.Text;
				ShowRemotePage();
			};
			quickRow.Controls.Add(quickPartnerIdBox, 0, 0);
			quickRow.Controls.Add(quickConnectButton, 1, 0);
			headerLayout.Controls.Add(quickRow, 1, 0);

			licenseLabel = new Label {
				Dock = DockStyle.Fill,
				Text = "Not signed in",
				TextAlign = ContentAlignment.MiddleRight,
				ForeColor = ThemeAccentBright,
				Font = new Font("Segoe UI", 9f, FontStyle.Bold)
			};
			headerLayout.Controls.Add(licenseLabel, 2, 0);

			userLabel = new Label {
				Dock = DockStyle.Fill,
				Text = "Sign in",
				TextAlign = ContentAlignment.MiddleRight,
				ForeColor = Color.White,
				Font = new Font("Segoe UI", 10f, FontStyle.Regular),
				Cursor = Cursors.Hand
			};
			// The user name opens a menu of account actions instead of navigating.
			userLabel.Click += delegate(object sender, EventArgs e) {
				ShowUserMenu();
			};
			headerLayout.Controls.Add(userLabel, 3, 0);
			return headerLayout;
		}

		private Panel BuildLeftNav() {
			Panel nav = new Panel {
				Dock = DockStyle.Fill,
				BackColor = ThemeNav,
				Padding = new Padding(10)
			};
			// Seven rows: four 56 px nav buttons, a filling spacer, an 84 px logo and a 30 px
			// credit line. SetLoginNavVisible collapses row 2 by index, so the row order matters.
			navLayout = new TableLayoutPanel {
				Dock = DockStyle.Fill,
				RowCount = 7,
				ColumnCount = 1
			};
			navLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 56));
			navLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 56));
			navLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 56));
			navLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 56));
			navLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
			navLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 84));
			navLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 30));
			nav.Controls.Add(navLayout);
			remoteNavButton = NewNavButton("Remote Control");
			remoteNavButton.Click += delegate(object sender, EventArgs e) { ShowRemotePage(); };
			// The doubled ampersand shows as a single one; a lone ampersand would be taken as a
			// mnemonic marker.
			contactsNavButton = NewNavButton("Computers && Contacts");
			contactsNavButton.Click += delegate(object sender, EventArgs e) { ShowContactsPage(); };
			loginNavButton = NewNavButton("Client Login");
			loginNavButton.Click += delegate(object sender, EventArgs e) { ShowLoginPage(); };
			updatesNavButton = NewNavButton("Updates");
			updatesNavButton.Click += delegate(object sender, EventArgs e) { ShowUpdatesPage(); };
			navLayout.Controls.Add(remoteNavButton, 0, 0);
			navLayout.Controls.Add(contactsNavButton, 0, 1);
			navLayout.Controls.Add(loginNavButton, 0, 2);
			navLayout.Controls.Add(updatesNavButton, 0, 3);
			PictureBox logo = new PictureBox {
				Dock = DockStyle.Fill,
				SizeMode = PictureBoxSizeMode.Zoom,
				Image = LoadLogoImage()
			};
			navLayout.Controls.Add(logo, 0, 5);
			navLayout.Controls.Add(new Label { Dock = DockStyle.Fill, Text = CreatorCredit, ForeColor = ThemeMuted, TextAlign = ContentAlignment.MiddleCenter, Font = new Font("Segoe UI", 8f) }, 0, 6);
			return nav;
		}

		/// <summary>
		/// Reads the logo from an embedded resource; a missing resource or any load error falls
		/// back to the system application icon, so callers always get an image.
		/// </summary>
		private static Image LoadLogoImage() {
			try {
				using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("ActsLogo")) {
					if (stream != null) {
						// GDI+ may read a bitmap's stream for as long as the bitmap lives, so a copy
						// that does not need the stream is returned.
						using (Bitmap source = new Bitmap(stream)) {
							return new Bitmap(source);
						}
					}
				}
			} catch {
			}
			return SystemIcons.Application.ToBitmap();
		}

		private Control BuildStatusBar() {
			Panel bar = new Panel { Dock = DockStyle.Fill, BackColor = Color.FromArgb(221, 227, 223) };
			statusLabel = new Label {
				Dock = DockStyle.Fill,
				Text = "Ready to connect (secure connection)",
				ForeColor = ThemeText,
				TextAlign = ContentAlignment.MiddleLeft,
				Padding = new Padding(14, 0, 0, 0)
			};
			bar.Controls.Add(statusLabel);
			return bar;
		}

		/// <summary>
		/// Builds a fresh menu on each click: signed out it offers only Sign in; signed in it shows
		/// the name, the email when it differs, and Sign out.
		/// </summary>
		private void ShowUserMenu() {
			if (userLabel == null) {
				return;
			}
			ContextMenuStrip menu = new ContextMenuStrip { ShowImageMargin = false, Font = new Font("Segoe UI", 9f) };
			// A new menu is built on each click, so each one is released once it has closed.
			menu.Closed += delegate(object sender, ToolStripDropDownClosedEventArgs e) { BeginInvoke(new Action(menu.Dispose)); };
			if (currentUser == null) {
				ToolStripMenuItem login = new ToolStripMenuItem("Sign in");
				login.Click += delegate(object sender, EventArgs e) { menu.Close(); ShowLoginPage(); };
				menu.Items.Add(login);
			} else {
				menu.Items.Add(new ToolStripMenuItem(CurrentUserName()) { Enabled = false });
				string email = TextValue(currentUser, "email", "");
				// The email line is skipped when it equals the display name, which happens when
				// the user has no name and CurrentUserName fell back to the email.
				if (!string.IsNullOrWhiteSpace(email) && email != CurrentUserName()) {
					menu.Items.Add(new ToolStripMenuItem(email) { Enabled = false });
				}
				menu.Items.Add(new ToolStripSeparator());
				ToolStripMenuItem signOut = new ToolStripMenuItem("Sign out");
				signOut.Click += async delegate(object sender, EventArgs e) { menu.Close(); await Logout(); };
				menu.Items.Add(signOut);
			}
			// Aligns the menu's left edge 220 px left of the label's right edge; a label narrower
			// than 220 px gives x = 0, the label's left edge.
			menu.Show(userLabel, new Point(Math.Max(0, userLabel.Width - 220), userLabel.Height));
		}

		/// <summary>
		/// Highlights the chosen nav button in white with accent text and resets the others. It
		/// walks the TableLayoutPanel children of the nav panel, which is where BuildLeftNav put
		/// the buttons.
		/// </summary>
		private void SelectNav(Button selected) {
			foreach (Control control in leftNav.Controls) {
				TableLayoutPanel host = control as TableLayoutPanel;
				if (host == null) continue;
				foreach (Control child in host.Controls) {
					Button button = child as Button;
					if (button == null) continue;
					button.BackColor = button == selected ? Color.White : ThemeNav;
					button.ForeColor = button == selected ? ThemeAccent : ThemeText;
				}
			}
		}

		/// <summary>
		/// A signed-in user is sent to the contacts page, so the login form only appears while
		/// signed out.
		/// </summary>
		private void ShowLoginPage() {
			if (currentUser != null) {
				ShowContactsPage();
				return;
			}
			SelectNav(loginNavButton);
			ClearContent();
			TableLayoutPanel grid = NewPageGrid(2);
			contentPanel.Controls.Add(grid);

			Panel card = NewCard("Client Login");
			TableLayoutPanel form = new TableLayoutPanel { Dock = DockStyle.Fill, RowCount = 5, ColumnCount = 1 };
			form.RowStyles.Add(new RowStyle(SizeType.AutoSize));
			form.RowStyles.Add(new RowStyle(SizeType.Absolute, 68));
			form.RowStyles.Add(new RowStyle(SizeType.Absolute, 68));
			form.RowStyles.Add(new RowStyle(SizeType.Absolute, 52));
			form.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
			card.Controls.Add(form);
			form.Controls.Add(new Label { Text = "Sign in with the licensed client account before connecting to remote machines.", ForeColor = ThemeMuted, Dock = DockStyle.Fill, Padding = new Padding(0, 0, 0, 12) }, 0, 0);
			loginEmailBox = NewInput("Email address");
			loginPasswordBox = NewInput("Password");
			loginPasswordBox.UseSystemPasswordChar = true;
			form.Controls.Add(WrapField("Email", loginEmailBox), 0, 1);
			form.Controls.Add(WrapField("Password", loginPasswordBox), 0, 2);
			Button signIn = NewPrimaryButton("Sign in");
			signIn.Click += async delegate(object sender, EventArgs e) { await Login(); };
			form.Controls.Add(signIn, 0, 3);

			grid.Controls.Add(card, 0, 0);

			Panel statusCard = NewCard("Account Status");
			Label accountLabel = new Label { Dock = DockStyle.Fill, Text = CurrentUserText(), ForeColor = ThemeText, Font = new Font("Segoe UI", 12f), Padding = new Padding(0, 18, 0, 0) };
			statusCard.Controls.Add(accountLabel);
			Button signOut = NewSecondaryButton("Sign out");
			signOut.Dock = DockStyle.Bottom;
			signOut.Click += async delegate(object sender, EventArgs e) { await Logout(); };
			statusCard.Controls.Add(signOut);
			grid.Controls.Add(statusCard, 1, 0);
		}

		/// <summary>
		/// The left card is always shown. The right card is the connect form for licensed users,
		/// and otherwise a license notice with no connect controls.
		/// </summary>
		private void ShowRemotePage() {
			SelectNav(remoteNavButton);
			ClearContent();
			TableLayoutPanel grid = NewPageGrid(2);
			contentPanel.Controls.Add(grid);

			Panel card = NewCard("Allow Remote Control");
			TableLayoutPanel allow = new TableLayoutPanel { Dock = DockStyle.Fill, RowCount = 5, ColumnCount = 1 };
			allow.RowStyles.Add(new RowStyle(SizeType.Absolute, 48));
			allow.RowStyles.Add(new RowStyle(SizeType.Absolute, 60));
			allow.RowStyles.Add(new RowStyle(SizeType.Absolute, 60));
			allow.RowStyles.Add(new RowStyle(SizeType.Absolute, 52));
			allow.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
			card.Controls.Add(allow);
			allow.Controls.Add(new Label { Dock = DockStyle.Fill, Text = "Install the Client on the remote computer and use its permanent ID with the temporary or unattended password.", ForeColor = ThemeMuted }, 0, 0);
			Button download = NewSecondaryButton("Download Client");
			download.Click += delegate(object sender, EventArgs e) { OpenUrl("https://remote.zaldeno.example/download/client"); };
			allow.Controls.Add(download, 0, 1);
			grid.Controls.Add(card, 0, 0);

			if (!IsLicensed()) {
				Panel licenseCard = NewCard("License Required");
				Label licenseText = new Label { Dock = DockStyle.Fill, Text = "This account has been created, but remote support connections are locked until the account is licensed." + Environment.NewLine + Environment.NewLine + "Ask Milelor Computer Technologies 1v8 to assign a license to this user.", ForeColor = ThemeMuted, Font = new Font("Segoe UI", 12f), Padding = new Padding(0, 14, 0, 0) };
				licenseCard.Controls.Add(licenseText);
				grid.Controls.Add(licenseCard, 1, 0);
				return;
			}

			Panel controlCard = NewCard("Control Remote Computer");
			TableLayoutPanel connectLayout = new TableLayoutPanel { Dock = DockStyle.Fill, RowCount = 6, ColumnCount = 1 };
			connectLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 68));
			connectLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 68));
			connectLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 68));
			connectLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 56));
			connectLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
			controlCard.Controls.Add(connectLayout);
			// The boxes are created once and reused; ClearContent detaches them before disposing
			// the old page, so their text carries over between visits.
			partnerIdBox = partnerIdBox ?? NewInput("123-456-789");
			passwordBox = passwordBox ?? NewInput("Password");
			passwordBox.UseSystemPasswordChar = true;
			nameBox = nameBox ?? NewInput("Your name");
			connectLayout.Controls.Add(WrapField("Partner ID", partnerIdBox), 0, 0);
			connectLayout.Controls.Add(WrapField("Password", passwordBox), 0, 1);
			connectLayout.Controls.Add(WrapField("Your name", nameBox), 0, 2);
			connectButton = NewPrimaryButton("Connect");
			connectButton.Click += delegate(object sender, EventArgs e) { ConnectManual(); };
			connectLayout.Controls.Add(connectButton, 0, 3);
			grid.Controls.Add(controlCard, 1, 0);
		}

		/// <summary>
		/// Builds the device list, detail and save cards, then starts a device load each time the
		/// page is shown.
		/// </summary>
		private void ShowContactsPage() {
			SelectNav(contactsNavButton);
			ClearContent();
			TableLayoutPanel grid = NewPageGrid(2);
			contentPanel.Controls.Add(grid);

			Panel listCard = NewCard("Computers && Contacts");
			TableLayoutPanel listLayout = new TableLayoutPanel { Dock = DockStyle.Fill, RowCount = 3, ColumnCount = 1 };
			listLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 42));
			listLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
			listLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 48));
			listCard.Controls.Add(listLayout);
			contactSearchBox = NewInput("Search");
			// Each keystroke re-filters the cached device list locally; no request is made.
			contactSearchBox.TextChanged += delegate(object sender, EventArgs e) { RenderContacts(contactSearchBox.Text); };
			listLayout.Controls.Add(contactSearchBox, 0, 0);
			contactsList = new ListBox {
				Dock = DockStyle.Fill,
				BorderStyle = BorderStyle.None,
				Font = new Font("Segoe UI", 11f),
				BackColor = Color.White,
				ForeColor = ThemeText,
				DrawMode = DrawMode.OwnerDrawFixed,
				IntegralHeight = false,
				ItemHeight = 36
			};
			contactsList.DrawItem += DrawContactItem;
			contactsList.SelectedIndexChanged += delegate(object sender, EventArgs e) { UpdateContactDetail(); };
			listLayout.Controls.Add(contactsList, 0, 1);
			Button refreshContacts = NewSecondaryButton("Refresh Contacts");
			refreshContacts.Click += async delegate(object sender, EventArgs e) { await LoadDevices(); RenderContacts(contactSearchBox.Text); };
			listLayout.Controls.Add(refreshContacts, 0, 2);
			grid.Controls.Add(listCard, 0, 0);

			TableLayoutPanel right = new TableLayoutPanel { Dock = DockStyle.Fill, RowCount = 2, ColumnCount = 1 };
			right.RowStyles.Add(new RowStyle(SizeType.Percent, 42));
			right.RowStyles.Add(new RowStyle(SizeType.Percent, 58));
			grid.Controls.Add(right, 1, 0);

			Panel detailCard = NewCard("Device Information");
			TableLayoutPanel detailLayout = new TableLayoutPanel { Dock = DockStyle.Fill, RowCount = 2, ColumnCount = 1 };
			detailLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
			detailLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 56));
			detailCard.Controls.Add(detailLayout);
			contactDetailLabel = new Label { Dock = DockStyle.Fill, ForeColor = ThemeText, Font = new Font("Segoe UI", 11f), Text = "Select a saved machine." };
			detailLayout.Controls.Add(contactDetailLabel, 0, 0);
			contactConnectButton = NewPrimaryButton("Remote control");
			contactConnectButton.Click += delegate(object sender, EventArgs e) { ConnectSelectedDevice(); };
			detailLayout.Controls.Add(contactConnectButton, 0, 1);
			right.Controls.Add(detailCard, 0, 0);

			Panel saveCard = NewCard("Save Machine");
			TableLayoutPanel saveLayout = new TableLayoutPanel { Dock = DockStyle.Fill, RowCount = 6, ColumnCount = 1 };
			saveLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 58));
			saveLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 58));
			saveLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 58));
			saveLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 58));
			saveLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 52));
			saveLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
			saveCard.Controls.Add(saveLayout);
			deviceNameBox = NewInput("Reception PC");
			deviceSupportIdBox = NewInput("123-456-789");
			devicePasswordBox = NewInput("Unattended password");
			devicePasswordBox.UseSystemPasswordChar = true;
			deviceScopeBox = new ComboBox { Dock = DockStyle.Fill, DropDownStyle = ComboBoxStyle.DropDownList, Font = new Font("Segoe UI", 11f), ForeColor = ThemeText, BackColor = Color.White, Margin = new Padding(0, 0, 0, 8) };
			deviceScopeBox.Items.Add("Personal machines");
			deviceScopeBox.Items.Add("Company machines");
			deviceScopeBox.SelectedIndex = 0;
			saveLayout.Controls.Add(WrapField("Machine name", deviceNameBox), 0, 0);
			saveLayout.Controls.Add(WrapField("Client ID", deviceSupportIdBox), 0, 1);
			saveLayout.Controls.Add(WrapField("Unattended password", devicePasswordBox), 0, 2);
			saveLayout.Controls.Add(WrapField("Save location", deviceScopeBox), 0, 3);
			Button saveDevice = NewPrimaryButton("Save Machine");
			saveDevice.Click += async delegate(object sender, EventArgs e) { await SaveDeviceFromApp(); };
			saveLayout.Controls.Add(saveDevice, 0, 4);
			saveLayout.Controls.Add(new Label { Dock = DockStyle.Fill, Text = "Saved machines are managed in this Technician app for this account and company.", ForeColor = ThemeMuted, Font = new Font("Segoe UI", 9f) }, 0, 5);
			right.Controls.Add(saveCard, 0, 1);

			// ContinueWith can run off the UI thread, so rendering is marshalled back with
			// BeginInvoke. It runs even if loading failed, in which case the list shows whatever
			// devices already held.
			LoadDevices().ContinueWith(delegate(Task task) {
				BeginInvoke(new Action(delegate() {
					RenderContacts(contactSearchBox.Text);
				}));
			});
		}

		private void ShowUpdatesPage() {
			SelectNav(updatesNavButton);
			ClearContent();
			TableLayoutPanel grid = NewPageGrid(1);
			contentPanel.Controls.Add(grid);

			Panel card = NewCard("Updates");
			TableLayoutPanel layout = new TableLayoutPanel { Dock = DockStyle.Fill, RowCount = 4, ColumnCount = 1 };
			layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 72));
			layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 58));
			layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 78));
			layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
			card.Controls.Add(layout);

			updateStatusLabel = new Label { Dock = DockStyle.Fill, Text = updateStatusText, ForeColor = ThemeMuted, Font = new Font("Segoe UI", 11f), Padding = new Padding(0, 4, 0, 10) };
			layout.Controls.Add(updateStatusLabel, 0, 0);
			checkUpdatesButton = NewPrimaryButton("Check for updates");
			checkUpdatesButton.Click += async delegate(object sender, EventArgs e) { await CheckForUpdates(); };
			layout.Controls.Add(checkUpdatesButton, 0, 1);
			layout.Controls.Add(new Label { Dock = DockStyle.Fill, Text = "The Technician app checks for updates at startup and then periodically while it is open.", ForeColor = ThemeMuted, Font = new Font("Segoe UI", 10f), Padding = new Padding(0, 10, 0, 0) }, 0, 2);

			grid.Controls.Add(card, 0, 0);
		}

		/// <summary>
		/// Disables the button for the duration of the check; the finally re-enables it even if the
		/// check throws, unless the form has been disposed meanwhile.
		/// </summary>
		private async Task CheckForUpdates() {
			if (checkUpdatesButton != null) {
				checkUpdatesButton.Enabled = false;
			}
			SetUpdateStatus("Checking for updates...");
			try {
				await AppUpdater.CheckNow(SessionStoreName, this, SetUpdateStatus, () => true);
			} finally {
				if (checkUpdatesButton != null && !IsDisposed) {
					checkUpdatesButton.Enabled = true;
				}
			}
		}

		/// <summary>
		/// Records the message even while the Updates page is hidden, so the page can show it when
		/// rebuilt; the status bar always gets it too.
		/// </summary>
		private void SetUpdateStatus(string message) {
			updateStatusText = message;
			if (updateStatusLabel != null) {
				updateStatusLabel.Text = message;
			}
			if (statusLabel != null) {
				statusLabel.Text = message;
			}
		}

		/// <summary>
		/// On success the server's user object becomes currentUser and the password box is cleared.
		/// On failure the error text goes to the status bar and the typed password stays.
		/// </summary>
		private async Task Login() {
			try {
				Dictionary<string, object> payload = await ApiPost("/api/auth/login", new Dictionary<string, object> {
					{ "email", loginEmailBox.Text },
					{ "password", loginPasswordBox.Text }
				});
				currentUser = payload.ContainsKey("user") ? payload["user"] as Dictionary<string, object> : null;
				loginPasswordBox.Text = "";
				UpdateUserChrome();
				statusLabel.Text = "Signed in.";
				ShowContactsPage();
			} catch (Exception error) {
				statusLabel.Text = "Sign in failed: " + error.Message;
			}
		}

		/// <summary>
		/// A failed logout request is ignored, so the local token, stored token, user and device
		/// cache are always cleared.
		/// </summary>
		private async Task Logout() {
			try {
				await ApiPost("/api/auth/logout", new Dictionary<string, object>());
			} catch {
			}
			sessionToken = "";
			SessionTokenStore.Clear(SessionStoreName);
			currentUser = null;
			devices.Clear();
			UpdateUserChrome();
			statusLabel.Text = "Signed out.";
			ShowLoginPage();
		}

		/// <summary>
		/// With no stored token only the chrome is updated. A server reply without a user, or any
		/// error including a network failure, clears the stored token so it is not tried again.
		/// </summary>
		private async Task CheckExistingSession() {
			if (string.IsNullOrEmpty(sessionToken)) {
				UpdateUserChrome();
				return;
			}
			try {
				Dictionary<string, object> payload = await ApiGet("/api/me");
				currentUser = payload.ContainsKey("user") ? payload["user"] as Dictionary<string, object> : null;
				if (currentUser == null) {
					sessionToken = "";
					SessionTokenStore.Clear(SessionStoreName);
				}
				BeginInvoke(new Action(delegate() {
					UpdateUserChrome();
					if (currentUser != null) {
						ShowContactsPage();
					}
				}));
			} catch {
				sessionToken = "";
				SessionTokenStore.Clear(SessionStoreName);
				BeginInvoke(new Action(delegate() { UpdateUserChrome(); }));
			}
		}

		/// <summary>
		/// Unlicensed users get an empty list and no request is made. Non-map entries in the
		/// server's devices array are skipped. If the request throws, devices keeps its previous
		/// contents.
		/// </summary>
		private async Task LoadDevices() {
			if (!IsLicensed()) {
				devices = new List<Dictionary<string, object>>();
				return;
			}
			Dictionary<string, object> payload = await ApiGet("/api/devices");
			IEnumerable list = payload.ContainsKey("devices") ? payload["devices"] as IEnumerable : null;
			devices = new List<Dictionary<string, object>>();
			if (list != null) {
				foreach (object item in list) {
					Dictionary<string, object> map = item as Dictionary<string, object>;
					if (map != null) devices.Add(map);
				}
			}
		}

		/// <summary>
		/// The field null checks cover calls made before the contacts page has built its save card.
		/// </summary>
		private async Task SaveDeviceFromApp() {
			if (!RequireLicensed()) {
				return;
			}
			if (deviceNameBox == null || deviceSupportIdBox == null || devicePasswordBox == null || deviceScopeBox == null) {
				return;
			}
			try {
				// Maps the combo text to the API value: an item starting with "Company" sends
				// company, anything else (including no selection) sends personal.
				string selectedScope = Convert.ToString(deviceScopeBox.SelectedItem ?? "Personal machines");
				await ApiPost("/api/devices", new Dictionary<string, object> {
					{ "name", deviceNameBox.Text },
					{ "supportId", deviceSupportIdBox.Text },
					{ "unattendedPassword", devicePasswordBox.Text },
					{ "scope", selectedScope.StartsWith("Company", StringComparison.OrdinalIgnoreCase) ? "company" : "personal" }
				});
				// The fields are cleared only after the server accepts the save; the list is then
				// reloaded and re-rendered with the current filter.
				deviceNameBox.Text = "";
				deviceSupportIdBox.Text = "";
				devicePasswordBox.Text = "";
				await LoadDevices();
				RenderContacts(contactSearchBox != null ? contactSearchBox.Text : "");
				statusLabel.Text = "Machine saved and synced.";
			} catch (Exception error) {
				statusLabel.Text = "Could not save machine: " + error.Message;
			}
		}

		/// <summary>
		/// Partner ID and name are trimmed but the password is sent as typed; a blank name falls
		/// back to the signed-in user's display name.
		/// </summary>
		private void ConnectManual() {
			if (!RequireLicensed()) {
				return;
			}
			RemoteSessionWindow window = new RemoteSessionWindow(sessionToken, partnerIdBox.Text.Trim(), passwordBox.Text, nameBox.Text.Trim().Length == 0 ? CurrentUserName() : nameBox.Text.Trim());
			window.Show();
		}

		/// <summary>
		/// Connects by the saved device's server id rather than its support ID, so no password is
		/// passed from the app.
		/// </summary>
		private void ConnectSelectedDevice() {
			if (!RequireLicensed() || contactsList.SelectedItem == null) {
				return;
			}
			ContactItem item = contactsList.SelectedItem as ContactItem;
			if (item == null) {
				return;
			}
			RemoteSessionWindow window = new RemoteSessionWindow(sessionToken, item.DeviceId, CurrentUserName());
			window.Show();
		}

		/// <summary>
		/// The sign-in check comes first and also navigates to the login page; a signed-in but
		/// unlicensed user only gets a status message.
		/// </summary>
		private bool RequireLicensed() {
			if (currentUser == null) {
				statusLabel.Text = "Sign in before connecting.";
				ShowLoginPage();
				return false;
			}
			if (!IsLicensed()) {
				statusLabel.Text = "This account needs a license before it can connect.";
				return false;
			}
			return true;
		}

		/// <summary>
		/// False when signed out, because BoolValue returns false for a null map.
		/// </summary>
		private bool IsLicensed() {
			return BoolValue(currentUser, "licensed");
		}

		private bool IsCompanyAdmin() {
			string role = TextValue(currentUser, "role", "");
			return role == "owner" || role == "company_admin";
		}

		/// <summary>
		/// Rebuilds the visible list from devices. The filter is a case-insensitive substring of
		/// the name or support ID: "rec" matches "Reception PC" and "456" matches "123-456-789"; an
		/// empty filter shows every device.
		/// </summary>
		private void RenderContacts(string filter) {
			if (contactsList == null) {
				return;
			}
			contactsList.Items.Clear();
			string text = (filter ?? "").Trim().ToLowerInvariant();
			foreach (Dictionary<string, object> device in devices) {
				string name = TextValue(device, "name", "Saved machine");
				string supportId = TextValue(device, "supportId", "");
				if (text.Length > 0 && !name.ToLowerInvariant().Contains(text) && !supportId.ToLowerInvariant().Contains(text)) {
					continue;
				}
				// Clearing the items drops the selection, so the detail view returns to its
				// placeholder after each render.
				contactsList.Items.Add(new ContactItem(device));
			}
			UpdateContactDetail();
		}

		/// <summary>
		/// Owner draw for one row: background, a status dot, then the name and the muted support
		/// ID.
		/// </summary>
		private void DrawContactItem(object sender, DrawItemEventArgs e) {
			// Draw events can arrive with index -1, such as for an empty list, so out-of-range
			// indexes are skipped.
			if (e.Index < 0 || e.Index >= contactsList.Items.Count) {
				return;
			}
			ContactItem item = contactsList.Items[e.Index] as ContactItem;
			if (item == null) {
				return;
			}
			bool selected = (e.State & DrawItemState.Selected) == DrawItemState.Selected;
			using (SolidBrush background = new SolidBrush(selected ? ThemeNav : Color.White)) {
				e.Graphics.FillRectangle(background, e.Bounds);
			}
			e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
			// With the 36 px item height the 10 px dot sits at top + (36 − 10) / 2 = top + 13,
			// with its left edge 10 px in; text starts 30 px in, clear of the dot.
			int dot = 10;
			int x = e.Bounds.Left + 10;
			int y = e.Bounds.Top + (e.Bounds.Height - dot) / 2;
			using (SolidBrush status = new SolidBrush(item.Online ? ThemeAccent : ThemeOffline)) {
				e.Graphics.FillEllipse(status, x, y, dot, dot);
			}
			int textY = e.Bounds.Top + 8;
			int textX = e.Bounds.Left + 30;
			Size nameSize = TextRenderer.MeasureText(item.Name, contactsList.Font);
			TextRenderer.DrawText(e.Graphics, item.Name, contactsList.Font, new Point(textX, textY), ThemeText);
			// The support ID is placed 10 px after the measured width of the name, so it never
			// overlaps a long name.
			TextRenderer.DrawText(e.Graphics, item.SupportId, contactsList.Font, new Point(textX + nameSize.Width + 10, textY), ThemeMuted);
			e.DrawFocusRectangle();
		}

		/// <summary>
		/// The connect button is enabled only for a selected device that is both online and has
		/// unattended access enabled.
		/// </summary>
		private void UpdateContactDetail() {
			if (contactDetailLabel == null || contactConnectButton == null) {
				return;
			}
			ContactItem item = contactsList != null ? contactsList.SelectedItem as ContactItem : null;
			if (item == null) {
				contactDetailLabel.Text = "Select a saved machine.";
				contactConnectButton.Enabled = false;
				return;
			}
			contactDetailLabel.Text = item.Name + Environment.NewLine + item.SupportId + Environment.NewLine + (item.Online ? "Online" : "Offline") + Environment.NewLine + (item.Scope == "company" ? "Company machine" : "Personal machine");
			contactConnectButton.Enabled = item.Online && item.UnattendedEnabled;
		}

		private Task<Dictionary<string, object>> ApiGet(string path) {
			return ApiRequest("GET", path, null);
		}

		private async Task<Dictionary<string, object>> ApiPost(string path, Dictionary<string, object> payload) {
			return await ApiRequest("POST", path, payload);
		}

		/// <summary>
		/// Sends an optional JSON body with the session cookie and returns the response parsed as a
		/// JSON object. Any Set-Cookie on a success updates the token before the body is read.
		/// </summary>
		private async Task<Dictionary<string, object>> ApiRequest(string method, string path, Dictionary<string, object> payload) {
			HttpWebRequest request = (HttpWebRequest)WebRequest.Create(PublicUrl + path);
			request.Method = method;
			request.ContentType = "application/json";
			request.Accept = "application/json";
			if (!string.IsNullOrEmpty(sessionToken)) {
				request.Headers[HttpRequestHeader.Cookie] = "zaldeno_session=" + sessionToken;
			}
			// Only calls with a payload write a body; ApiGet passes null, so GET requests send
			// none.
			if (payload != null) {
				byte[] data = System.Text.Encoding.UTF8.GetBytes(json.Serialize(payload));
				using (Stream stream = await request.GetRequestStreamAsync()) {
					await stream.WriteAsync(data, 0, data.Length);
				}
			}
			try {
				using (HttpWebResponse response = (HttpWebResponse)await request.GetResponseAsync()) {
					CaptureSessionCookie(response);
					using (StreamReader reader = new StreamReader(response.GetResponseStream())) {
						string body = await reader.ReadToEndAsync();
						return json.Deserialize<Dictionary<string, object>>(body);
					}
				}
			} catch (WebException ex) {
				HttpWebResponse response = ex.Response as HttpWebResponse;
				if (response != null) {
					using (StreamReader reader = new StreamReader(response.GetResponseStream())) {
						string body = reader.ReadToEnd();
						try {
							Dictionary<string, object> payloadMap = json.Deserialize<Dictionary<string, object>>(body);
							throw new InvalidOperationException(TextValue(payloadMap, "detail", response.StatusDescription));
						} catch (ArgumentException) {
							throw new InvalidOperationException(response.StatusDescription);
						}
					}
				}
				// No response at all, such as a connection failure, rethrows the original
				// WebException unchanged.
				throw;
			}
		}

		/// <summary>
		/// Scans the Set-Cookie header for the session cookie, updating both the in-memory token
		/// and the store. Cookies for other names are ignored.
		/// </summary>
		private void CaptureSessionCookie(HttpWebResponse response) {
			string cookie = response.Headers[HttpResponseHeader.SetCookie];
			if (string.IsNullOrEmpty(cookie)) {
				return;
			}
			// Several cookies can arrive joined by commas in one header, so each comma-separated
			// piece is checked.
			foreach (string part in cookie.Split(',')) {
				string item = part.Trim();
				if (item.StartsWith("zaldeno_session=", StringComparison.Ordinal)) {
					// Keeps only the value before the first ';' and drops any quotes. For example,
					// "zaldeno_session=\"abc\"; Path=/" yields abc. An empty value clears the
					// stored token instead of saving it.
					sessionToken = item.Substring("zaldeno_session=".Length).Split(';')[0].Trim().Trim('"');
					if (string.IsNullOrEmpty(sessionToken)) {
						SessionTokenStore.Clear(SessionStoreName);
					} else {
						SessionTokenStore.Save(SessionStoreName, sessionToken);
					}
				}
			}
		}

		/// <summary>
		/// Signed out: generic labels, the login nav button shown and quick connect hidden. Signed
		/// in: the user's name and license state, the login button hidden and quick connect shown
		/// only when licensed.
		/// </summary>
		private void UpdateUserChrome() {
			if (currentUser == null) {
				userLabel.Text = "Sign in";
				licenseLabel.Text = "Not signed in";
				SetLoginNavVisible(true);
				SetQuickConnectVisible(false);
				return;
			}
			userLabel.Text = CurrentUserName();
			licenseLabel.Text = IsLicensed() ? "Licensed" : "License required";
			SetLoginNavVisible(false);
			SetQuickConnectVisible(IsLicensed());
		}

		private void SetLoginNavVisible(bool visible) {
			if (loginNavButton == null || navLayout == null) {
				return;
			}
			loginNavButton.Visible = visible;
			// Setting the row height to 0 collapses the empty slot so the buttons below move up;
			// 56 restores the normal button row height.
			navLayout.RowStyles[2].Height = visible ? 56 : 0;
		}

		/// <summary>
		/// Disables the inputs as well as hiding the panel, so Enter in the quick box does nothing
		/// while it is hidden.
		/// </summary>
		private void SetQuickConnectVisible(bool visible) {
			if (quickConnectPanel != null) {
				quickConnectPanel.Visible = visible;
			}
			if (quickPartnerIdBox != null) {
				quickPartnerIdBox.Enabled = visible;
			}
			if (quickConnectButton != null) {
				quickConnectButton.Enabled = visible;
			}
		}

		/// <summary>
		/// Falls back from name to email to "Support". A name present but empty is returned as an
		/// empty string, because TextValue only falls back on missing or null values.
		/// </summary>
		private string CurrentUserName() {
			return TextValue(currentUser, "name", TextValue(currentUser, "email", "Support"));
		}

		private string CurrentUserText() {
			if (currentUser == null) {
				return "Not signed in." + Environment.NewLine + "Client accounts must be licensed on the server before support connections are available.";
			}
			return TextValue(currentUser, "name", "") + Environment.NewLine + TextValue(currentUser, "email", "") + Environment.NewLine + TextValue(currentUser, "companyName", "") + Environment.NewLine + (IsLicensed() ? "Licensed" : "Waiting for license assignment");
		}

		/// <summary>
		/// Disposes the shown page. The connect boxes that the Remote page reuses are taken out
		/// first, so they outlive it.
		/// </summary>
		private void ClearContent() {
			// Disposing a parent also disposes its children, so the shared boxes are detached from
			// their old wrappers first.
			foreach (Control reused in new Control[] { partnerIdBox, passwordBox, nameBox }) {
				if (reused != null && reused.Parent != null) {
					reused.Parent.Controls.Remove(reused);
				}
			}
			// Each Dispose removes the control from contentPanel, so the count shrinks and the
			// loop ends.
			while (contentPanel.Controls.Count > 0) {
				contentPanel.Controls[0].Dispose();
			}
		}

		/// <summary>
		/// Splits the width evenly: two columns get 50% each, one column gets 100%.
		/// </summary>
		private TableLayoutPanel NewPageGrid(int columns) {
			TableLayoutPanel grid = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = columns, RowCount = 1 };
			for (int i = 0; i < columns; i++) {
				grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f / columns));
			}
			grid.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
			return grid;
		}

		private Panel NewCard(string title) {
			// The 78 px top padding reserves room for the title, which sits at y 22 and is 42 px
			// tall, above any docked content.
			Panel outer = new Panel { Dock = DockStyle.Fill, BackColor = ThemePanel, Padding = new Padding(24, 78, 24, 24), Margin = new Padding(10), BorderStyle = BorderStyle.FixedSingle };
			Label label = new Label { Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right, Location = new Point(24, 22), Size = new Size(360, 42), Text = title, ForeColor = ThemeText, Font = new Font("Segoe UI Light", 20f, FontStyle.Regular), AutoEllipsis = true };
			outer.Controls.Add(label);
			// Keeps the title 24 px from each side: a 500 px wide card gives a 452 px label, never
			// narrower than 100 px.
			outer.Resize += delegate(object sender, EventArgs e) { label.Width = Math.Max(100, outer.ClientSize.Width - 48); };
			label.BringToFront();
			return outer;
		}

		private Control WrapField(string label, Control input) {
			TableLayoutPanel wrap = new TableLayoutPanel { Dock = DockStyle.Fill, RowCount = 2, ColumnCount = 1 };
			wrap.RowStyles.Add(new RowStyle(SizeType.Absolute, 23));
			wrap.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
			wrap.Controls.Add(new Label { Text = label, Dock = DockStyle.Fill, ForeColor = ThemeText, Font = new Font("Segoe UI", 9f, FontStyle.Bold) }, 0, 0);
			wrap.Controls.Add(input, 0, 1);
			return wrap;
		}

		/// <summary>
		/// The placeholder argument is not applied; every input starts empty.
		/// </summary>
		private TextBox NewInput(string placeholder) {
			TextBox input = new TextBox {
				Dock = DockStyle.Fill,
				BorderStyle = BorderStyle.FixedSingle,
				Font = new Font("Segoe UI", 12f),
				ForeColor = ThemeText,
				BackColor = Color.White,
				Margin = new Padding(0, 0, 0, 8),
				Text = ""
			};
			return input;
		}

		private Button NewPrimaryButton(string text) {
			Button button = new Button {
				Text = text,
				Dock = DockStyle.Fill,
				FlatStyle = FlatStyle.Flat,
				BackColor = ThemeAccent,
				ForeColor = Color.White,
				Font = new Font("Segoe UI", 12f, FontStyle.Bold),
				Margin = new Padding(0, 8, 0, 8)
			};
			button.FlatAppearance.BorderColor = ThemeAccent;
			return button;
		}

		private Button NewSecondaryButton(string text) {
			Button button = new Button {
				Text = text,
				Dock = DockStyle.Fill,
				FlatStyle = FlatStyle.Flat,
				BackColor = Color.White,
				ForeColor = ThemeText,
				Font = new Font("Segoe UI", 10f),
				Margin = new Padding(0, 8, 0, 8)
			};
			button.FlatAppearance.BorderColor = ThemeLine;
			return button;
		}

		private Button NewNavButton(string text) {
			Button button = new Button {
				Text = text,
				Dock = DockStyle.Fill,
				TextAlign = ContentAlignment.MiddleLeft,
				FlatStyle = FlatStyle.Flat,
				BackColor = ThemeNav,
				ForeColor = ThemeText,
				Font = new Font("Segoe UI", 12f),
				Padding = new Padding(18, 0, 0, 0),
				Margin = new Padding(0, 3, 0, 3)
			};
			button.FlatAppearance.BorderSize = 0;
			return button;
		}

		/// <summary>
		/// Missing keys and null values read as false; other values go through Convert.ToBoolean,
		/// so a JSON true or the string "true" both give true.
		/// </summary>
		private static bool BoolValue(Dictionary<string, object> source, string key) {
			if (source == null || !source.ContainsKey(key) || source[key] == null) {
				return false;
			}
			return Convert.ToBoolean(source[key]);
		}

		/// <summary>
		/// The fallback is used only for a missing key or a null value; an empty string is returned
		/// as it is.
		/// </summary>
		private static string TextValue(Dictionary<string, object> source, string key, string fallback = "") {
			if (source == null || !source.ContainsKey(key) || source[key] == null) {
				return fallback;
			}
			return Convert.ToString(source[key]);
		}

		/// <summary>
		/// Shell execution hands the address to the system's default handler instead of starting it
		/// as a program.
		/// </summary>
		internal static void OpenUrl(string url) {
			try {
				Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
			} catch (System.ComponentModel.Win32Exception) {
				// Mono on Linux does not always hand an address or document to the desktop's opener.
				Process.Start("xdg-open", "\"" + url + "\"");
			}
		}

		private void TryUseAppIcon() {
			Icon icon = LoadAppIcon();
			if (icon != null) {
				Icon = icon;
			}
		}

		/// <summary>
		/// Uses the icon embedded in the running executable; on failure returns null and the form
		/// keeps its default icon.
		/// </summary>
		private static Icon LoadAppIcon() {
			try {
				return Icon.ExtractAssociatedIcon(Application.ExecutablePath);
			} catch {
				return null;
			}
		}

		/// <summary>
		/// List entry built from one device map; the list's owner draw and the detail view read
		/// these fields instead of the map.
		/// </summary>
		private class ContactItem {
			public readonly int DeviceId;
			public readonly string Name;
			public readonly string SupportId;
			public readonly string Scope;
			public readonly bool Online;
			public readonly bool UnattendedEnabled;

			public ContactItem(Dictionary<string, object> device) {
				// The id has no fallback, so every device map must carry an id convertible to an
				// int.
				DeviceId = Convert.ToInt32(device["id"]);
				Name = TextValue(device, "name", "Saved machine");
				SupportId = TextValue(device, "supportId", "");
				Scope = TextValue(device, "scope", "personal");
				Online = BoolValue(device, "online");
				UnattendedEnabled = BoolValue(device, "unattendedEnabled");
			}

			/// <summary>
			/// Used as the item text by anything that does not owner-draw, such as accessibility
			/// tools.
			/// </summary>
			public override string ToString() {
				return Name + "  " + SupportId;
			}
		}

		[STAThread]
		public static void Main() {
			// Set before the form is built, because the constructor starts network calls that must
			// negotiate TLS 1.2.
			ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
			// Visual styles and text rendering must be configured before the first control is
			// created, which happens inside the constructor below.
			Application.EnableVisualStyles();
			Application.SetCompatibleTextRenderingDefault(false);
			Application.Run(new TechnicianLauncher());
		}
	}
}

/*
 * Drives a five-page wizard that installs or uninstalls a printer setup through Installer. The
 * constructor builds every page up front as a hidden panel, loads the available drivers from
 * Installer.Printers and shows page 0. Go switches the visible panel and refreshes the header and
 * buttons, while Next checks the current page before moving on. Install mode runs welcome,
 * printer, queue, summary and done, and uninstall jumps from welcome straight to the summary. Run
 * does the work on the UI thread, then opens the done page or, on failure, restores the buttons so
 * the user can retry.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Net;
using System.Net.Sockets;
using System.Windows.Forms;

namespace FenvoTec {
    internal class SetupForm : Form {
        /// <summary>
        /// Current page index, 0 to 4, used to index both pages and steps; Go clamps any value into
        /// that range before storing it.
        /// </summary>
        private int step = 0;
        /// <summary>
        /// Translation keys for the header title, one per page and in page order, looked up by Go
        /// and ApplyLanguage.
        /// </summary>
        private string[] steps = { "step0", "step1", "step2", "step3", "step4" };
        private Panel[] pages = new Panel[5];
        /// <summary>
        /// Driver name chosen for install; null means no driver is available, which makes Next
        /// refuse to leave the welcome and printer pages in install mode.
        /// </summary>
        private string driver;
        private Panel header;
        private Label lblStepTitle;
        private Label lblStepSub;
        private Button btnBack, btnNext, btnCancel;
        private Label lblWelcomeHead, lblWelcomeText, lblLang, lblDriver;
        private ComboBox cmbLang;
        private GroupBox grpMode;
        private RadioButton rbInstall, rbUninstall;
        private Label lblPrinterHead, lblPrinterText, lblIp, lblTest;
        private TextBox txtIp;
        private Button btnTest;
        private ComboBox cmbDriver;
        private Label lblDriverSel;
        /// <summary>
        /// Parallel to the cmbDriver items: combo index i describes drivers[i], which
        /// OnDriverChanged relies on.
        /// </summary>
        private List<DriverInfo> drivers;
        private Label lblQueueHead, lblQueueText, lblQueue, lblQueueHint;
        private TextBox txtQueue;
        private Label lblAdmin, lblAdminHint;
        private TextBox txtAdmin;
        private Label lblSummaryHead;
        private TextBox txtSummary;
        private CheckBox chkWipe, chkPurge;
        private Label lblDoneHead, lblDoneText;

        public SetupForm() {
            // Translations must be set up before the first Lookup, including the window title on
            // the next line.
            Translations.SetDefault();
            Text = Translations.Lookup("win");
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;
            MaximizeBox = false;
            MinimizeBox = false;
            ClientSize = new Size(660, 500);
            Font = new Font("Segoe UI", 9f);
            BackColor = Color.White;

            header = new Panel();
            header.SetBounds(0, 0, 660, 84);
            header.BackColor = Color.FromArgb(18, 58, 99);
            Controls.Add(header);

            lblStepTitle = new Label();
            lblStepTitle.SetBounds(20, 16, 620, 30);
            lblStepTitle.Font = new Font("Segoe UI", 15f, FontStyle.Bold);
            lblStepTitle.ForeColor = Color.White;
            header.Controls.Add(lblStepTitle);

            lblStepSub = new Label();
            lblStepSub.SetBounds(20, 50, 620, 22);
            lblStepSub.ForeColor = Color.FromArgb(200, 215, 232);
            lblStepSub.Text = "LanlaLia";
            header.Controls.Add(lblStepSub);

            // All five panels share the same bounds and lie on top of each other, so Go shows
            // exactly one by toggling Visible.
            for (int i = 0; i < pages.Length; i++) {
                pages[i] = new Panel();
                pages[i].SetBounds(20, 96, 620, 330);
                pages[i].Visible = false;
                Controls.Add(pages[i]);
            }

            // The Build methods must run before ApplyLanguage, which writes text into every
            // control they create.
            BuildWelcome();
            BuildPrinter();
            BuildQueue();
            BuildSummary();
            BuildDone();

            btnCancel = new Button();
            btnCancel.SetBounds(20, 445, 90, 32);
            btnCancel.Click += (s, e) => Close();
            Controls.Add(btnCancel);

            btnBack = new Button();
            btnBack.SetBounds(420, 445, 100, 32);
            // Back always goes to step - 1, so in uninstall mode Back from the summary lands on
            // the queue page, not on welcome.
            btnBack.Click += (s, e) => Go(step - 1);
            Controls.Add(btnBack);

            btnNext = new Button();
            btnNext.SetBounds(530, 445, 110, 32);
            btnNext.Click += (s, e) => Next();
            Controls.Add(btnNext);

            // The first driver is the default; ApplyLanguage reads driver to colour the driver
            // label, so this assignment has to come first.
            drivers = Installer.Printers();
            driver = drivers.Count > 0 ? drivers[0].Driver : null;
            ApplyLanguage();
            // LoadDrivers runs after ApplyLanguage, so the combo entries are built with the
            // language active at this point, and later calls return early without rebuilding them.
            LoadDrivers();
            Go(0);
        }

        private void BuildWelcome() {
            Panel p = pages[0];
            lblWelcomeHead = new Label();
            lblWelcomeHead.SetBounds(0, 0, 620, 24);
            lblWelcomeHead.Font = new Font("Segoe UI", 11f, FontStyle.Bold);
            p.Controls.Add(lblWelcomeHead);
            lblWelcomeText = new Label();
            lblWelcomeText.SetBounds(0, 32, 620, 80);
            p.Controls.Add(lblWelcomeText);
            lblLang = new Label();
            lblLang.SetBounds(0, 120, 200, 20);
            p.Controls.Add(lblLang);
            cmbLang = new ComboBox();
            cmbLang.DropDownStyle = ComboBoxStyle.DropDownList;
            cmbLang.SetBounds(0, 142, 200, 24);
            cmbLang.Items.Add("Español");
            cmbLang.Items.Add("Português");
            cmbLang.Items.Add("English");
            // The initial selection mirrors Translations.Code and is set before the handler below
            // is attached, so it does not trigger ApplyLanguage during construction.
            cmbLang.SelectedIndex = Translations.Code == "pt" ? 1 : (Translations.Code == "en" ? 2 : 0);
            cmbLang.SelectedIndexChanged += (s, e) => {
                // This order must match the order of the items added above: index 1 gives "pt",
                // index 2 gives "en".
                string[] codes = { "es", "pt", "en" };
                Translations.Set(codes[cmbLang.SelectedIndex]);
                ApplyLanguage();
            };
            p.Controls.Add(cmbLang);
            grpMode = new GroupBox();
            grpMode.SetBounds(0, 180, 620, 70);
            p.Controls.Add(grpMode);
            rbInstall = new RadioButton();
            rbInstall.SetBounds(12, 24, 250, 22);
            // Install is the default mode; the mode property reads these radio buttons every time
            // it is used.
            rbInstall.Checked = true;
            grpMode.Controls.Add(rbInstall);
            rbUninstall = new RadioButton();
            rbUninstall.SetBounds(280, 24, 250, 22);
            grpMode.Controls.Add(rbUninstall);
            lblDriver = new Label();
            lblDriver.SetBounds(0, 262, 620, 40);
            lblDriver.ForeColor = Color.DimGray;
            p.Controls.Add(lblDriver);
        }

        private void BuildPrinter() {
            Panel p = pages[1];
            lblPrinterHead = new Label();
            lblPrinterHead.SetBounds(0, 0, 620, 24);
            lblPrinterHead.Font = new Font("Segoe UI", 11f, FontStyle.Bold);
            p.Controls.Add(lblPrinterHead);
            lblPrinterText = new Label();
            lblPrinterText.SetBounds(0, 32, 620, 22);
            p.Controls.Add(lblPrinterText);
            lblDriverSel = new Label();
            lblDriverSel.SetBounds(0, 64, 400, 20);
            p.Controls.Add(lblDriverSel);
            cmbDriver = new ComboBox();
            cmbDriver.SetBounds(0, 86, 520, 24);
            cmbDriver.DropDownStyle = ComboBoxStyle.DropDownList;
            // Also fires when LoadDrivers selects index 0, which sets driver and may fill the IP
            // box from the first entry.
            cmbDriver.SelectedIndexChanged += (s, e) => OnDriverChanged();
            p.Controls.Add(cmbDriver);
            lblIp = new Label();
            lblIp.SetBounds(0, 126, 200, 20);
            p.Controls.Add(lblIp);
            txtIp = new TextBox();
            txtIp.SetBounds(0, 148, 220, 24);
            p.Controls.Add(txtIp);
            btnTest = new Button();
            btnTest.SetBounds(236, 147, 140, 26);
            btnTest.Click += (s, e) => TestConnection();
            p.Controls.Add(btnTest);
            lblTest = new Label();
            lblTest.SetBounds(0, 190, 620, 46);
            lblTest.ForeColor = Color.DimGray;
            p.Controls.Add(lblTest);
        }

        private void BuildQueue() {
            Panel p = pages[2];
            lblQueueHead = new Label();
            lblQueueHead.SetBounds(0, 0, 620, 24);
            lblQueueHead.Font = new Font("Segoe UI", 11f, FontStyle.Bold);
            p.Controls.Add(lblQueueHead);
            lblQueueText = new Label();
            lblQueueText.SetBounds(0, 32, 620, 40);
            p.Controls.Add(lblQueueText);
            lblQueue = new Label();
            lblQueue.SetBounds(0, 84, 200, 20);
            p.Controls.Add(lblQueue);
            txtQueue = new TextBox();
            txtQueue.SetBounds(0, 106, 360, 24);
            txtQueue.Text = "LanlaLia";
            p.Controls.Add(txtQueue);
            lblQueueHint = new Label();
            lblQueueHint.SetBounds(0, 138, 620, 20);
            lblQueueHint.ForeColor = Color.DimGray;
            p.Controls.Add(lblQueueHint);
            lblAdmin = new Label();
            lblAdmin.SetBounds(0, 176, 400, 20);
            p.Controls.Add(lblAdmin);
            txtAdmin = new TextBox();
            txtAdmin.SetBounds(0, 198, 360, 24);
            // Masks the admin key; the summary only says whether a key was entered and never shows
            // it.
            txtAdmin.PasswordChar = '●';
            p.Controls.Add(txtAdmin);
            lblAdminHint = new Label();
            lblAdminHint.SetBounds(0, 230, 620, 34);
            lblAdminHint.ForeColor = Color.DimGray;
            p.Controls.Add(lblAdminHint);
        }

        private void BuildSummary() {
            Panel p = pages[3];
            lblSummaryHead = new Label();
            lblSummaryHead.SetBounds(0, 0, 620, 24);
            lblSummaryHead.Font = new Font("Segoe UI", 11f, FontStyle.Bold);
            p.Controls.Add(lblSummaryHead);
            txtSummary = new TextBox();
            txtSummary.SetBounds(0, 34, 620, 220);
            txtSummary.Multiline = true;
            txtSummary.ReadOnly = true;
            txtSummary.ScrollBars = ScrollBars.Vertical;
            txtSummary.BackColor = Color.FromArgb(245, 247, 250);
            p.Controls.Add(txtSummary);
            // Both check boxes apply only to uninstall; PrepareSummary shows and clears them in
            // that mode and hides them otherwise.
            chkWipe = new CheckBox();
            chkWipe.SetBounds(0, 258, 620, 24);
            p.Controls.Add(chkWipe);
            chkPurge = new CheckBox();
            chkPurge.SetBounds(0, 286, 620, 24);
            p.Controls.Add(chkPurge);
        }

        private void BuildDone() {
            Panel p = pages[4];
            lblDoneHead = new Label();
            lblDoneHead.SetBounds(0, 0, 620, 24);
            lblDoneHead.Font = new Font("Segoe UI", 11f, FontStyle.Bold);
            p.Controls.Add(lblDoneHead);
            lblDoneText = new Label();
            lblDoneText.SetBounds(0, 34, 620, 200);
            p.Controls.Add(lblDoneText);
        }

        private void ApplyLanguage() {
            Text = Translations.Lookup("win");
            // Retitles the header for the page now showing, so a language change takes effect
            // without navigating.
            lblStepTitle.Text = Translations.Lookup(steps[step]);
            lblStepSub.Text = "LanlaLia";
            btnBack.Text = Translations.Lookup("back");
            btnCancel.Text = Translations.Lookup("cancel");
            lblWelcomeHead.Text = Translations.Lookup("welcome_head");
            lblWelcomeText.Text = Translations.Lookup("welcome_text");
            lblLang.Text = Translations.Lookup("lang");
            grpMode.Text = Translations.Lookup("mode");
            rbInstall.Text = Translations.Lookup("install");
            rbUninstall.Text = Translations.Lookup("uninstall");
            // Shows a warning text when the list is empty, otherwise the driver count put through
            // the driver_count format.
            lblDriver.Text = drivers == null || drivers.Count == 0 ? Translations.Lookup("driver_missing") : Translations.FormatText("driver_count", drivers.Count);
            lblDriver.ForeColor = driver == null ? Color.Firebrick : Color.DimGray;
            lblPrinterHead.Text = Translations.Lookup("printer_head");
            lblPrinterText.Text = Translations.Lookup("printer_text");
            lblDriverSel.Text = Translations.Lookup("driver_sel");
            lblIp.Text = Translations.Lookup("ip");
            btnTest.Text = Translations.Lookup("test");
            lblQueueHead.Text = Translations.Lookup("queue_head");
            lblQueueText.Text = Translations.Lookup("queue_text");
            lblQueue.Text = Translations.Lookup("queue");
            lblQueueHint.Text = Translations.Lookup("queue_hint");
            lblAdmin.Text = Translations.Lookup("admin_key");
            lblAdminHint.Text = Translations.Lookup("admin_hint");
            lblSummaryHead.Text = Translations.Lookup("summary_head");
            chkWipe.Text = Translations.Lookup("wipe");
            chkPurge.Text = Translations.Lookup("purge");
            // The done heading starts with the summary heading; Run replaces it with the step4
            // text once the work succeeds.
            lblDoneHead.Text = Translations.Lookup("summary_head");
            // Same button caption rule as in Go: close on the last page, the install or uninstall
            // action on the summary, next elsewhere.
            btnNext.Text = step == 4 ? Translations.Lookup("close") : (step == 3 ? (mode == "uninstall" ? Translations.Lookup("uninstall_btn") : Translations.Lookup("install_btn")) : Translations.Lookup("next"));
        }

        /// <summary>
        /// Worked out from the radio buttons on each read, so if the user goes back and switches
        /// mode, every later check follows the new choice.
        /// </summary>
        private string mode { get { return rbUninstall.Checked ? "uninstall" : "install"; } }

        private void LoadDrivers() {
            // Fills the combo only once; any later call, such as Go(1), leaves the existing items
            // and selection alone.
            if (cmbDriver.Items.Count > 0) return;
            if (drivers == null) drivers = new List<DriverInfo>();
            foreach (DriverInfo d in drivers) {
                // Each entry reads like "driver  —  ip", with the translated no_ip text when a
                // driver has no address.
                string ip = string.IsNullOrEmpty(d.Ip) ? Translations.Lookup("no_ip") : d.Ip;
                cmbDriver.Items.Add(d.Driver + "  —  " + ip);
            }
            // An empty list leaves the combo empty and clears driver, which blocks install in
            // Next.
            if (drivers.Count == 0) {
                driver = null;
                return;
            }
            // Selecting index 0 raises SelectedIndexChanged, so OnDriverChanged sets driver and
            // the IP for the first entry.
            cmbDriver.SelectedIndex = 0;
        }

        private void OnDriverChanged() {
            int i = cmbDriver.SelectedIndex;
            // Ignores no selection (-1) and any index the driver list cannot cover.
            if (i < 0 || drivers == null || i >= drivers.Count) return;
            driver = drivers[i].Driver;
            // Only fills the IP box when the driver has an address, so an address the user typed
            // is kept otherwise.
            if (!string.IsNullOrEmpty(drivers[i].Ip)) txtIp.Text = drivers[i].Ip;
        }

        /// <summary>
        /// Central page switch: clamps the target, shows only that panel, updates the header and
        /// buttons, and runs the page's setup work.
        /// </summary>
        private void Go(int s) {
            if (s < 0) s = 0;
            if (s > 4) s = 4;
            step = s;
            for (int i = 0; i < pages.Length; i++) pages[i].Visible = (i == s);
            lblStepTitle.Text = Translations.Lookup(steps[s]);
            // Back is disabled on the first page; on the done page Back and Cancel are hidden,
            // leaving only the close button.
            btnBack.Enabled = s > 0 && s < 4;
            btnBack.Visible = s < 4;
            btnCancel.Visible = s < 4;
            btnNext.Text = s == 4 ? Translations.Lookup("close") : (s == 3 ? (mode == "uninstall" ? Translations.Lookup("uninstall_btn") : Translations.Lookup("install_btn")) : Translations.Lookup("next"));
            // Loads the drivers on entering the printer page; this does nothing once the combo is
            // filled.
            if (s == 1) LoadDrivers();
            // The summary is rebuilt on every visit, so edits made after going back are reflected.
            if (s == 3) PrepareSummary();
            // Run disables Next while working; this re-enables it so the done page can be closed.
            if (s == 4) btnNext.Enabled = true;
        }

        /// <summary>
        /// Checks the current page and moves forward only when its input passes; each failure shows
        /// a warning and stays on the page.
        /// </summary>
        private void Next() {
            if (step == 4) { Close(); return; }
            if (step == 0) {
                // A driver is required only for install; uninstall goes on to the summary even
                // when no driver was found.
                if (mode == "install" && driver == null) {
                    MessageBox.Show(Translations.Lookup("driver_missing"), "LanlaLia", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
                Go(mode == "uninstall" ? 3 : 1);
                return;
            }
            if (step == 1) {
                if (driver == null) {
                    MessageBox.Show(Translations.Lookup("driver_missing"), "LanlaLia", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
                IPAddress ip;
                if (!IPAddress.TryParse(txtIp.Text.Trim(), out ip)) {
                    MessageBox.Show(Translations.Lookup("bad_ip"), "LanlaLia", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
                Go(2);
                return;
            }
            if (step == 2) {
                // The admin key is optional: empty passes, one to three characters are rejected,
                // and four or more pass.
                if (txtAdmin.Text.Length > 0 && txtAdmin.Text.Length < 4) {
                    MessageBox.Show(Translations.Lookup("bad_admin"), "LanlaLia", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
                // The queue name is checked after trimming, the same form that is later passed to
                // Installer.
                if (!ValidName(txtQueue.Text.Trim())) {
                    MessageBox.Show(Translations.Lookup("bad_name"), "LanlaLia", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
                Go(3);
                return;
            }
            // On the summary page Next starts the actual install or uninstall.
            if (step == 3) Run();
        }

        /// <summary>
        /// Accepts 1 to 60 characters with none of the path-reserved characters below; for example
        /// "Office:2" is rejected because of the colon.
        /// </summary>
        private bool ValidName(string s) {
            if (string.IsNullOrEmpty(s) || s.Length > 60) return false;
            char[] bad = { '\\', '/', ':', '*', '?', '"', '<', '>', '|' };
            foreach (char c in s)
                if (Array.IndexOf(bad, c) >= 0) return false;
            return true;
        }

        private void PrepareSummary() {
            // Uninstall shows a fixed text and resets both options to unchecked, so earlier
            // choices do not carry over.
            if (mode == "uninstall") {
                txtSummary.Text = Translations.Lookup("summary_uninstall");
                chkWipe.Visible = true;
                chkWipe.Checked = false;
                chkPurge.Visible = true;
                chkPurge.Checked = false;
                return;
            }
            // Turns the combo index back into the display name, following the same item order as
            // BuildWelcome.
            string lang = cmbLang.SelectedIndex == 1 ? "Português" : (cmbLang.SelectedIndex == 2 ? "English" : "Español");
            // Adds a note when a printer with the trimmed queue name already exists, separated by
            // a blank line.
            string exists = Installer.PrinterExists(txtQueue.Text.Trim()) ? "\r\n\r\n" + Translations.Lookup("exists") : "";
            string key = txtAdmin.Text.Length > 0 ? Translations.Lookup("admin_defined") : Translations.Lookup("admin_notset");
            // Fills the summary_install format with language, driver, IP, queue name and
            // Installer.AppExe, in that order, then appends the key status and the exists note.
            txtSummary.Text = Translations.FormatText("summary_install", lang, driver, txtIp.Text.Trim(), txtQueue.Text.Trim(), Installer.AppExe) + "\r\n\r\n" + key + exists;
            chkWipe.Visible = false;
            chkPurge.Visible = false;
        }

        private void TestConnection() {
            // DoEvents lets the label repaint before the blocking wait below.
            lblTest.Text = Translations.Lookup("test") + "...";
            Application.DoEvents();
            try {
                using (TcpClient c = new TcpClient()) {
                    // Starts a TCP connect to port 9100 and waits up to 2000 ms, so the UI can be
                    // unresponsive for about two seconds.
                    IAsyncResult r = c.BeginConnect(txtIp.Text.Trim(), 9100, null, null);
                    bool ok = r.AsyncWaitHandle.WaitOne(2000, true);
                    // A timeout or an unconnected socket is turned into an exception so it ends up
                    // in the same failure branch as connect errors.
                    if (!ok || !c.Connected) throw new Exception();
                    c.EndConnect(r);
                }
                lblTest.ForeColor = Color.ForestGreen;
                lblTest.Text = Translations.Lookup("test_ok");
            } catch {
                lblTest.ForeColor = Color.Firebrick;
                lblTest.Text = Translations.Lookup("test_fail");
            }
        }

        /// <summary>
        /// Runs the chosen operation synchronously; navigation is disabled first so the user cannot
        /// leave the page or close the form mid-run.
        /// </summary>
        private void Run() {
            btnBack.Enabled = false;
            btnCancel.Enabled = false;
            btnNext.Enabled = false;
            UseWaitCursor = true;
            txtSummary.Text = mode == "uninstall" ? Translations.Lookup("uninstalling") : Translations.Lookup("installing");
            // Lets the progress text and wait cursor appear before Installer blocks the UI thread.
            Application.DoEvents();
            try {
                if (mode == "uninstall") {
                    Installer.Uninstall(chkWipe.Checked, chkPurge.Checked);
                    lblDoneHead.Text = Translations.Lookup("step4");
                    lblDoneText.Text = Translations.Lookup("done_uninstall");
                } else {
                    // Passes the trimmed IP, queue name and admin key plus the current language
                    // code and the selected driver.
                    Installer.Install(txtIp.Text.Trim(), txtQueue.Text.Trim(), Translations.Code, driver, txtAdmin.Text.Trim());
                    lblDoneHead.Text = Translations.Lookup("step4");
                    lblDoneText.Text = Translations.FormatText("done_install", txtQueue.Text.Trim());
                }
                UseWaitCursor = false;
                // Success moves to the done page, where Go re-enables Next as the close button.
                Go(4);
            } catch (Exception ex) {
                UseWaitCursor = false;
                btnBack.Enabled = true;
                btnCancel.Enabled = true;
                btnNext.Enabled = true;
                txtSummary.Text = Translations.FormatText("error", ex.Message) + Translations.Lookup("admin");
                MessageBox.Show(Translations.FormatText("error", ex.Message) + Translations.Lookup("admin"), "LanlaLia", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
    }
}

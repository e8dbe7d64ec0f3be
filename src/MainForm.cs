/*
 * Provides a fixed-size Windows Forms window that edits the SQL Server settings held in one
 * AppConfig instance, previews a connection string from them, and offers reachability and
 * connection tests. The tests run on pool threads and hand their results back to the UI thread
 * through BeginInvoke. Saving writes the config and sets or clears a per-user Run registry entry,
 * then calls BackendServer.Restart and restarts the service named by Program.SERVICE_NAME if it is
 * running. A separate button re-registers and starts a service through an elevated cmd.exe chain
 * of sc commands. A user close only hides the window; the tray icon reopens it, and only the tray
 * Exit item lets the form really close.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.Threading;
using System.Security.Principal;
using System.Diagnostics;
using Microsoft.Win32;
using System.Net.NetworkInformation; // For Ping functionality

namespace QuaraRen
{
    public class MainForm : Form
    {
        /// <summary>
        /// Loaded once in the constructor and then changed in place by the save and service
        /// buttons; the same instance is passed to BackendServer.Start and Restart.
        /// </summary>
        private AppConfig _config;
        private TextBox txtServerName, txtDbName, txtUserName, txtPassword, txtConnPreview;
        private Label lblStatus, lblServiceStatus;
        private CheckBox chkAutoStart;
        private ComboBox cmbAuth;
        private Button btnServiceAction;
        private NotifyIcon notifyIcon;
        private ContextMenuStrip trayMenu;
        /// <summary>
        /// Set only by the tray Exit item; while false, OnFormClosing turns a user close into a
        /// hide.
        /// </summary>
        private bool _isClosingForReal = false;

        // Theme colors
        private Color primaryBlue = Color.FromArgb(23, 51, 109);  // Dark Blue
        private Color accentRed = Color.FromArgb(224, 62, 62);
        private Color accentGreen = Color.FromArgb(16, 149, 100);
        private Color bgColor = Color.FromArgb(248, 250, 252);
        private Color cardBg = Color.White;
        private Color textColor = Color.FromArgb(30, 41, 59);

        /// <summary>
        /// The order matters: InitializeComponent reads _config.AutoStartWithWindows, so Load must
        /// come first, and ApplyConfigToUi and UpdateConnStringPreview need the controls it
        /// creates.
        /// </summary>
        public MainForm(bool startSilent)
        {
            _config = AppConfig.Load();
            InitializeComponent();
            ApplyConfigToUi();
            UpdateConnStringPreview();
            SetupSystemTray();

            // Start background API thread
            this.Shown += (s, e) =>
            {
                // The call is deferred to Shown and a pool thread so the window paints first, and
                // so the form has a handle when the status updaters call BeginInvoke.
                ThreadPool.QueueUserWorkItem((state) =>
                {
                    BackendServer.Start(_config);
                    UpdateServerStatusLabel();
                    UpdateServiceStatusLabel();
                });
            };
        }

        /// <summary>
        /// Controls are placed by hand down contentPanel using a running yPos, each step being the
        /// control height plus a gap, e.g. a 34-high text box followed by +38. contentPanel is
        /// added before titlePanel because WinForms docks the last-added control first. That puts
        /// the title strip across the top, and the Fill panel takes the remaining 756 pixels.
        /// </summary>
        private void InitializeComponent()
        {
            this.Text = "SQL Server Setting - WeltaVel API";
            this.ClientSize = new Size(420, 810);
            this.FormBorderStyle = FormBorderStyle.FixedSingle;
            this.MaximizeBox = false;
            this.StartPosition = FormStartPosition.CenterScreen;
            this.BackColor = bgColor;
            this.Font = new Font("Segoe UI", 9.5f, FontStyle.Regular);

            // 1. Title Panel
            Panel titlePanel = new Panel()
            {
                Location = new Point(0, 0),
                Size = new Size(420, 54),
                BackColor = primaryBlue,
                Dock = DockStyle.Top
            };
            Label lblTitle = new Label()
            {
                Text = "SQL Server Setting",
                ForeColor = Color.White,
                Font = new Font("Segoe UI", 12.5f, FontStyle.Bold),
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleCenter
            };
            titlePanel.Controls.Add(lblTitle);
            
            Button btnExit = new Button()
            {
                Text = "✕",
                ForeColor = Color.White,
                BackColor = primaryBlue,
                FlatStyle = FlatStyle.Flat,
                Size = new Size(40, 54),
                Dock = DockStyle.Right,
                Cursor = Cursors.Hand
            };
            btnExit.FlatAppearance.BorderSize = 0;
            btnExit.Click += (s, e) =>
            {
                this.Hide();
            };
            titlePanel.Controls.Add(btnExit);

            // 2. Main Content
            Panel contentPanel = new Panel()
            {
                Location = new Point(0, 54),
                Size = new Size(420, 756),
                Dock = DockStyle.Fill,
                AutoScroll = true,
                Padding = new Padding(18, 14, 18, 14)
            };

            int yPos = 14;

            // SQL Server Name
            Label lblServerName = new Label()
            {
                Text = "SQL Server Name :",
                Location = new Point(18, yPos),
                AutoSize = true,
                Font = new Font("Segoe UI", 9.5f, FontStyle.Bold),
                ForeColor = textColor
            };
            contentPanel.Controls.Add(lblServerName);
            yPos += 24;

            txtServerName = CreateStyledTextBox(new Point(18, yPos), 365, 34);
            txtServerName.TextChanged += (s, e) => UpdateConnStringPreview();
            contentPanel.Controls.Add(txtServerName);
            yPos += 38;

            Label lblHint = new Label()
            {
                Text = "IP server Ex: 192.168.1.222,1433\nServer Name Ex: TILL\\SQLEXPRESS",
                Location = new Point(18, yPos),
                Size = new Size(365, 32),
                ForeColor = Color.FromArgb(100, 116, 139),
                Font = new Font("Segoe UI", 8f)
            };
            contentPanel.Controls.Add(lblHint);
            yPos += 36;

            // Authentication
            Label lblAuth = new Label()
            {
                Text = "Authentication :",
                Location = new Point(18, yPos),
                AutoSize = true,
                Font = new Font("Segoe UI", 9.5f, FontStyle.Bold),
                ForeColor = textColor
            };
            contentPanel.Controls.Add(lblAuth);
            yPos += 24;

            cmbAuth = new ComboBox()
            {
                Location = new Point(18, yPos),
                Size = new Size(365, 34),
                DropDownStyle = ComboBoxStyle.DropDownList,
                Font = new Font("Segoe UI", 10f),
                BackColor = cardBg
            };
            cmbAuth.Items.AddRange(new string[] { "Windows Authentication", "SQL Server Authentication" });
            cmbAuth.SelectedIndexChanged += (s, e) =>
            {
                bool isSql = cmbAuth.SelectedIndex == 1;
                txtUserName.Enabled = isSql;
                txtPassword.Enabled = isSql;
                txtUserName.BackColor = isSql ? Color.White : Color.FromArgb(241, 245, 249);
                txtPassword.BackColor = isSql ? Color.White : Color.FromArgb(241, 245, 249);
                UpdateConnStringPreview();
            };
            contentPanel.Controls.Add(cmbAuth);
            yPos += 36;

            Label lblSqlOnlyNote = new Label()
            {
                Text = "SQL Server Authentication only (fills below)",
                Location = new Point(18, yPos),
                AutoSize = true,
                ForeColor = Color.FromArgb(100, 116, 139),
                Font = new Font("Segoe UI", 8f)
            };
            contentPanel.Controls.Add(lblSqlOnlyNote);
            yPos += 24;

            // DB Name
            Label lblDb = new Label()
            {
                Text = "SQL Server DB name :",
                Location = new Point(18, yPos),
                AutoSize = true,
                Font = new Font("Segoe UI", 9.5f, FontStyle.Bold),
                ForeColor = textColor
            };
            contentPanel.Controls.Add(lblDb);
            yPos += 24;

            txtDbName = CreateStyledTextBox(new Point(18, yPos), 365, 34);
            txtDbName.TextChanged += (s, e) => UpdateConnStringPreview();
            contentPanel.Controls.Add(txtDbName);
            yPos += 42;

            // User Name
            Label lblUser = new Label()
            {
                Text = "SQL Server User Name :",
                Location = new Point(18, yPos),
                AutoSize = true,
                Font = new Font("Segoe UI", 9.5f, FontStyle.Bold),
                ForeColor = textColor
            };
            contentPanel.Controls.Add(lblUser);
            yPos += 24;

            txtUserName = CreateStyledTextBox(new Point(18, yPos), 365, 34);
            txtUserName.TextChanged += (s, e) => UpdateConnStringPreview();
            contentPanel.Controls.Add(txtUserName);
            yPos += 42;

            // Password
            Label lblPass = new Label()
            {
                Text = "SQL User Password :",
                Location = new Point(18, yPos),
                AutoSize = true,
                Font = new Font("Segoe UI", 9.5f, FontStyle.Bold),
                ForeColor = textColor
            };
            contentPanel.Controls.Add(lblPass);
            yPos += 24;

            txtPassword = CreateStyledTextBox(new Point(18, yPos), 365, 34);
            txtPassword.UseSystemPasswordChar = true;
            txtPassword.TextChanged += (s, e) => UpdateConnStringPreview();
            contentPanel.Controls.Add(txtPassword);
            yPos += 46;

            // Action Buttons Row 1
            Button btnAutoFind = CreateStyledButton("AUTO FIND IP", primaryBlue, new Point(18, yPos), 176, 42);
            btnAutoFind.Click += BtnAutoFind_Click;
            contentPanel.Controls.Add(btnAutoFind);

            Button btnPing = CreateStyledButton("SQL PING TEST", primaryBlue, new Point(206, yPos), 177, 42);
            btnPing.Click += BtnPing_Click;
            contentPanel.Controls.Add(btnPing);
            yPos += 50;

            // Port Test
            Button btnTestDb = CreateStyledButton("PORT TEST DB CONNECTION", primaryBlue, new Point(18, yPos), 365, 42);
            btnTestDb.Click += BtnTestDb_Click;
            contentPanel.Controls.Add(btnTestDb);
            yPos += 50;

            // Save / Close
            Button btnClose = CreateStyledButton("CLOSE", accentRed, new Point(18, yPos), 176, 42);
            btnClose.Click += (s, e) => this.Hide();
            contentPanel.Controls.Add(btnClose);

            Button btnSave = CreateStyledButton("SAVE", primaryBlue, new Point(206, yPos), 177, 42);
            btnSave.Click += BtnSave_Click;
            contentPanel.Controls.Add(btnSave);
            yPos += 50;

            // WeltaVel Windows Service Action Button
            btnServiceAction = CreateStyledButton("INSTALL / START WINDOWS SERVICE", accentGreen, new Point(18, yPos), 365, 40);
            btnServiceAction.Click += BtnServiceAction_Click;
            contentPanel.Controls.Add(btnServiceAction);
            yPos += 46;

            // Auto Start Checkbox
            chkAutoStart = new CheckBox()
            {
                Text = "Auto-start background API on Windows boot",
                Location = new Point(20, yPos),
                Size = new Size(360, 24),
                Checked = _config.AutoStartWithWindows,
                Font = new Font("Segoe UI", 9f, FontStyle.Bold),
                ForeColor = Color.FromArgb(51, 65, 85)
            };
            contentPanel.Controls.Add(chkAutoStart);
            yPos += 28;

            // Background Status
            lblStatus = new Label()
            {
                Location = new Point(18, yPos),
                Size = new Size(365, 20),
                Font = new Font("Segoe UI", 8.5f, FontStyle.Bold),
                ForeColor = Color.FromArgb(16, 185, 129),
                Text = "● Background API Running"
            };
            contentPanel.Controls.Add(lblStatus);
            yPos += 22;

            // Windows Service Status
            lblServiceStatus = new Label()
            {
                Location = new Point(18, yPos),
                Size = new Size(365, 20),
                Font = new Font("Segoe UI", 8.5f, FontStyle.Bold),
                ForeColor = Color.FromArgb(30, 64, 175),
                Text = "● Services Tab: Checking..."
            };
            contentPanel.Controls.Add(lblServiceStatus);
            yPos += 24;

            // Connection Preview
            txtConnPreview = new TextBox()
            {
                Location = new Point(18, yPos),
                Size = new Size(365, 52),
                Multiline = true,
                ReadOnly = true,
                BackColor = Color.FromArgb(241, 245, 249),
                ForeColor = textColor,
                Font = new Font("Consolas", 8.5f),
                BorderStyle = BorderStyle.FixedSingle
            };
            contentPanel.Controls.Add(txtConnPreview);
            yPos += 64;

            // Add panels
            this.Controls.Add(contentPanel);
            this.Controls.Add(titlePanel);
        }

        /// <summary>
        /// Returns an unattached box; the caller adds it to a panel and wires TextChanged. For a
        /// single-line TextBox, WinForms takes the height from the font, so h has little effect.
        /// </summary>
        private TextBox CreateStyledTextBox(Point loc, int w, int h)
        {
            return new TextBox()
            {
                Location = loc,
                Size = new Size(w, h),
                Font = new Font("Segoe UI", 10.5f, FontStyle.Bold),
                BorderStyle = BorderStyle.FixedSingle,
                BackColor = cardBg,
                ForeColor = textColor
            };
        }

        /// <summary>
        /// Returns a flat white-on-colour button with no border. The caller positions it in a panel
        /// and attaches its Click handler.
        /// </summary>
        private Button CreateStyledButton(string text, Color bg, Point loc, int w, int h)
        {
            Button btn = new Button()
            {
                Text = text,
                Location = loc,
                Size = new Size(w, h),
                BackColor = bg,
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Font = new Font("Segoe UI", 9.5f, FontStyle.Bold),
                Cursor = Cursors.Hand
            };
            btn.FlatAppearance.BorderSize = 0;
            return btn;
        }

        /// <summary>
        /// Assigning SelectedItem matches the config string against the two combo items. A null,
        /// empty or differently spelled AuthMethod leaves the index at -1, which then falls back to
        /// 0 (Windows). Setting the text boxes fires TextChanged, which refreshes the preview with
        /// every control already built.
        /// </summary>
        private void ApplyConfigToUi()
        {
            txtServerName.Text = _config.ServerName;
            cmbAuth.SelectedItem = _config.AuthMethod;
            if (cmbAuth.SelectedIndex == -1) cmbAuth.SelectedIndex = 0;
            txtDbName.Text = _config.DatabaseName;
            txtUserName.Text = _config.UserName;
            txtPassword.Text = _config.Password;
            chkAutoStart.Checked = _config.AutoStartWithWindows;

            // Repeats the combo handler's rule so the user and password boxes match whichever
            // index was finally selected.
            bool isSql = cmbAuth.SelectedIndex == 1;
            txtUserName.Enabled = isSql;
            txtPassword.Enabled = isSql;
            txtUserName.BackColor = isSql ? Color.White : Color.FromArgb(241, 245, 249);
            txtPassword.BackColor = isSql ? Color.White : Color.FromArgb(241, 245, 249);
        }

        /// <summary>
        /// Values are joined without quoting, and the SQL branch shows the password in plain text.
        /// For example, server "TILL\SQLEXPRESS" and db "Sales" with Windows auth give "Data
        /// Source=TILL\SQLEXPRESS;Database=Sales;Integrated Security=True;". Nothing in this form
        /// reads the preview back; the DB test builds its own string.
        /// </summary>
        private void UpdateConnStringPreview()
        {
            string server = txtServerName.Text.Trim();
            string db = txtDbName.Text.Trim();
            // Any index other than 0, including -1, takes the SQL branch.
            bool isWin = cmbAuth.SelectedIndex == 0;
            string user = txtUserName.Text.Trim();
            string pass = txtPassword.Text.Trim();

            if (isWin)
            {
                txtConnPreview.Text = "Data Source=" + server + ";Database=" + db + ";Integrated Security=True;";
            }
            else
            {
                txtConnPreview.Text = "Data Source=" + server + ";Database=" + db + ";User Id=" + user + ";Password=" + pass + ";";
            }
        }

        private void UpdateServerStatusLabel()
        {
            ThreadPool.QueueUserWorkItem((state) =>
            {
                string localIp = BackendServer.GetPrimaryLocalIp();
                if (IsDisposed || !IsHandleCreated) return;
                try
                {
                    this.BeginInvoke((MethodInvoker)(() =>
                    {
                        if (lblStatus != null && !lblStatus.IsDisposed)
                            lblStatus.Text = "● Background API: http://" + localIp + ":" + _config.Port;
                    }));
                }
                catch { }
            });
        }

        /// <summary>
        /// Reading Status throws when no service of that name exists, and the catch treats any
        /// failure as "Not Installed". The status is copied to a local before BeginInvoke, so the
        /// UI lambda never touches the controller, which is disposed when the using block ends.
        /// Running offers a restart and Stopped offers a start. Pending states change only the
        /// label and leave the button text as it was.
        /// </summary>
        private void UpdateServiceStatusLabel()
        {
            ThreadPool.QueueUserWorkItem((state) =>
            {
                try
                {
                    using (var controller = new System.ServiceProcess.ServiceController(Program.SERVICE_NAME))
                    {
                        var status = controller.Status;
                        if (IsDisposed || !IsHandleCreated) return;
                        
                        this.BeginInvoke((MethodInvoker)(() =>
                        {
                            if (lblServiceStatus == null || lblServiceStatus.IsDisposed) return;
                            
                            if (status == System.ServiceProcess.ServiceControllerStatus.Running)
                            {
                                lblServiceStatus.Text = "● Windows Service: RUNNING (Task Manager -> Services)";
                                lblServiceStatus.ForeColor = Color.FromArgb(16, 185, 129);
                                btnServiceAction.Text = "RESTART WINDOWS SERVICE";
                                btnServiceAction.BackColor = Color.FromArgb(30, 64, 175);
                            }
                            else if (status == System.ServiceProcess.ServiceControllerStatus.Stopped)
                            {
                                lblServiceStatus.Text = "○ Windows Service: STOPPED";
                                lblServiceStatus.ForeColor = Color.FromArgb(239, 68, 68);
                                btnServiceAction.Text = "START WINDOWS SERVICE";
                                btnServiceAction.BackColor = accentGreen;
                            }
                            else
                            {
                                lblServiceStatus.Text = "● Windows Service: " + status.ToString();
                                lblServiceStatus.ForeColor = Color.FromArgb(245, 158, 11);
                            }
                        }));
                    }
                }
                catch
                {
                    if (IsDisposed || !IsHandleCreated) return;
                    this.BeginInvoke((MethodInvoker)(() =>
                    {
                        if (lblServiceStatus == null || lblServiceStatus.IsDisposed) return;
                        lblServiceStatus.Text = "○ Windows Service: Not Installed (Click below to install)";
                        lblServiceStatus.ForeColor = Color.FromArgb(100, 116, 139);
                        btnServiceAction.Text = "INSTALL & START WINDOWS SERVICE";
                        btnServiceAction.BackColor = accentGreen;
                    }));
                }
            });
        }

        /// <summary>
        /// Any failure, including a missing service, counts as not running. The call blocks, and it
        /// is used both from a pool thread in save and on the UI thread in the tray menu.
        /// </summary>
        private bool IsServiceRunning()
        {
            try
            {
                using (var controller = new System.ServiceProcess.ServiceController(Program.SERVICE_NAME))
                {
                    return controller.Status == System.ServiceProcess.ServiceControllerStatus.Running;
                }
            }
            catch
            {
                return false;
            }
        }

        // --- BUTTON EVENT HANDLERS ---

        private void BtnServiceAction_Click(object sender, EventArgs e)
        {
            // Only the connection fields are saved here; a change to the auto-start checkbox is
            // stored only by the SAVE button.
            Cursor.Current = Cursors.WaitCursor;
            try
            {
                // 1. Save settings prior to service creation
                _config.ServerName = txtServerName.Text.Trim();
                // ApplyConfigToUi always leaves an item selected, and the DropDownList style keeps
                // typing from clearing it.
                _config.AuthMethod = cmbAuth.SelectedItem.ToString();
                _config.DatabaseName = txtDbName.Text.Trim();
                _config.UserName = txtUserName.Text.Trim();
                _config.Password = txtPassword.Text.Trim();
                _config.Save();

                string exePath = Application.ExecutablePath;
                // The executable path is quoted with escaped quotes, so sc reads them as part of
                // the one binPath value that scArgs quotes, and a path containing spaces survives.
                string servicePath = "\\\"" + exePath + "\\\" --service";

                string scCmd = "cmd.exe";
                // cmd joins the steps with '&', which runs each one whatever the previous result
                // was. A stop and delete that fail on a first install therefore do not block the
                // create. The sc syntax needs the space after "binPath=" and "start=". Note that
                // this string names the service literally, while the status and restart code use
                // Program.SERVICE_NAME.
                string scArgs = "/c sc stop CyleRiaService & sc delete CyleRiaService & sc create CyleRiaService binPath= \"" + servicePath + "\" start= auto DisplayName= \"WeltaVel SQL Server API Service\" " +
                                "& sc description CyleRiaService \"WeltaVel SQL Server Background API & Discovery Service for Android POS\" " +
                                "& sc start CyleRiaService";

                // Execute as elevated administrator
                ExecuteElevatedCommand(scCmd, scArgs);

                // Blocks the UI thread for 1.5 s so the service has time to leave the
                // start-pending state before the status is read.
                Thread.Sleep(1500);
                UpdateServiceStatusLabel();

                Cursor.Current = Cursors.Default;
                MessageBox.Show(this, "WeltaVel Windows Service has been registered and started!\n\n" +
                    "You can now see 'CyleRiaService' running under the Services tab in Task Manager (services.msc).", 
                    "Windows Service Installed", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                Cursor.Current = Cursors.Default;
                MessageBox.Show(this, "Failed to manage Windows Service: " + ex.Message, "Service Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// The runas verb needs UseShellExecute = true and triggers the elevation prompt. If the
        /// user declines, Process.Start throws, and BtnServiceAction_Click catches that and shows
        /// "Failed to manage Windows Service". With shell execute, Process.Start may return null,
        /// in which case the wait and exit-code checks are skipped.
        /// </summary>
        private void ExecuteElevatedCommand(string filename, string arguments)
        {
            ProcessStartInfo psi = new ProcessStartInfo();
            psi.FileName = filename;
            psi.Arguments = arguments;
            psi.Verb = "runas";
            psi.UseShellExecute = true;
            psi.WindowStyle = ProcessWindowStyle.Hidden;
            using (Process p = Process.Start(psi))
            {
                if (p != null)
                {
                    // The wait is capped at 10000 ms so a hung sc call cannot freeze the UI thread
                    // indefinitely; a command still running then, or one that exits with an error
                    // code, throws, and the caller reports it as a service error.
                    if (!p.WaitForExit(10000)) throw new TimeoutException(filename + " did not finish within 10 seconds.");
                    if (p.ExitCode != 0) throw new Exception(filename + " exited with code " + p.ExitCode + ".");
                }
            }
        }

        /// <summary>
        /// Setting Text already fires TextChanged, so the explicit preview call repeats it. Only
        /// the bare address is filled in, with no port or instance.
        /// </summary>
        private void BtnAutoFind_Click(object sender, EventArgs e)
        {
            string localIp = BackendServer.GetPrimaryLocalIp();
            txtServerName.Text = localIp;
            UpdateConnStringPreview();
            MessageBox.Show(this, "Detected primary local IPv4 address: " + localIp, "Auto Find IP", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        private void BtnPing_Click(object sender, EventArgs e)
        {
            string host = txtServerName.Text.Trim();
            if (host.Contains("\\")) host = host.Split('\\')[0]; // Strip instance name
            if (host.Contains(",")) host = host.Split(',')[0];    // Strip port
            if (host.Contains(":")) host = host.Split(':')[0];    // Strip port colon
            if (string.IsNullOrEmpty(host)) host = "127.0.0.1";

            // This sends an ICMP echo with a 1200 ms timeout, so it tests that the host answers,
            // not the SQL port. An unresolvable host makes Send throw, which the catch reports as
            // "Ping failed".
            ThreadPool.QueueUserWorkItem((state) =>
            {
                try
                {
                    PingReply reply;
                    using (Ping ping = new Ping())
                    {
                        reply = ping.Send(host, 1200);
                    }
                    this.BeginInvoke((MethodInvoker)(() =>
                    {
                        if (reply.Status == IPStatus.Success)
                        {
                            MessageBox.Show(this, "SQL Server host (" + host + ") is REACHABLE!\nResponse time: " + reply.RoundtripTime + "ms", "SQL Ping Test", MessageBoxButtons.OK, MessageBoxIcon.Information);
                        }
                        else
                        {
                            MessageBox.Show(this, "Ping response: " + reply.Status, "SQL Ping Test", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        }
                    }));
                }
                catch (Exception ex)
                {
                    this.BeginInvoke((MethodInvoker)(() =>
                    {
                        MessageBox.Show(this, "Ping failed: " + ex.Message, "SQL Ping Test", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }));
                }
            });
        }

        /// <summary>
        /// All control values are read on the UI thread before queueing, so the worker uses only
        /// captured strings.
        /// </summary>
        private void BtnTestDb_Click(object sender, EventArgs e)
        {
            string server = txtServerName.Text.Trim();
            string db = txtDbName.Text.Trim();
            bool isWinAuth = cmbAuth.SelectedIndex == 0;
            string user = txtUserName.Text.Trim();
            string pass = txtPassword.Text.Trim();

            Cursor.Current = Cursors.WaitCursor;
            ThreadPool.QueueUserWorkItem((state) =>
            {
                string connStr;
                // In the Windows-auth branch, the server and database are concatenated unquoted.
                // Connect Timeout=2 and the 3-second command timeout keep a dead server from
                // holding the wait cursor for long.
                if (isWinAuth)
                    connStr = "Server=" + server + ";Database=" + db + ";Integrated Security=True;TrustServerCertificate=True;Connect Timeout=2;";
                else
                    // The builder quotes the user name and password, so a ';' or '=' stays inside
                    // its value.
                    connStr = new System.Data.SqlClient.SqlConnectionStringBuilder("Server=" + server + ";Database=" + db + ";TrustServerCertificate=True;Connect Timeout=2;") { UserID = user, Password = pass }.ConnectionString;

                try
                {
                    // The connection comes from BackendServer.CreateOpenConnection, given the
                    // string and database name, and is used directly for the query. Both the
                    // connection and the command are disposed before the message is shown.
                    using (var conn = BackendServer.CreateOpenConnection(connStr, db))
                    using (var cmd = conn.CreateCommand())
                    {
                        cmd.CommandTimeout = 3;
                        cmd.CommandText = "SELECT @@VERSION";
                        object ver = cmd.ExecuteScalar();
                        this.BeginInvoke((MethodInvoker)(() =>
                        {
                            Cursor.Current = Cursors.Default;
                            // @@VERSION returns several lines; only the text before the first
                            // newline is shown.
                            MessageBox.Show(this, "Connection SUCCESSFUL!\n\nDatabase: " + db + "\nVersion: " + (ver != null ? ver.ToString().Split('\n')[0] : "SQL Server"), "Database Connection Test", MessageBoxButtons.OK, MessageBoxIcon.Information);
                        }));
                    }
                }
                catch (Exception ex)
                {
                    this.BeginInvoke((MethodInvoker)(() =>
                    {
                        Cursor.Current = Cursors.Default;
                        MessageBox.Show(this, "Database connection FAILED:\n\n" + ex.Message, "Database Connection Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }));
                }
            });
        }

        /// <summary>
        /// The config is written and the registry entry set on the UI thread. The worker then
        /// restarts BackendServer and, if needed, the service, then returns to the UI thread to
        /// refresh the labels, report, and hide the window.
        /// </summary>
        private void BtnSave_Click(object sender, EventArgs e)
        {
            // Update config
            _config.ServerName = txtServerName.Text.Trim();
            _config.AuthMethod = cmbAuth.SelectedItem.ToString();
            _config.DatabaseName = txtDbName.Text.Trim();
            _config.UserName = txtUserName.Text.Trim();
            _config.Password = txtPassword.Text.Trim();
            _config.AutoStartWithWindows = chkAutoStart.Checked;
            _config.Save();

            // Setup auto start registry
            SetWindowsAutoStart(_config.AutoStartWithWindows);

            ThreadPool.QueueUserWorkItem((state) =>
            {
                // Restart manual background worker
                BackendServer.Restart(_config);
                // Holds the restart failure message so the UI-thread callback can choose between
                // the warning box and the success box.
                string serviceError = null;

                // If service is running, restart it too
                if (IsServiceRunning())
                {
                    try
                    {
                        using (var controller = new System.ServiceProcess.ServiceController(Program.SERVICE_NAME))
                        {
                            controller.Stop();
                            // The wait is bounded at three seconds; if the service has not stopped
                            // by then, WaitForStatus throws a timeout and Start is skipped,
                            // leaving the service stopped, which the message below reports.
                            controller.WaitForStatus(System.ServiceProcess.ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(3));
                            controller.Start();
                        }
                    }
                    catch (Exception ex) { serviceError = ex.Message; }
                }

                this.BeginInvoke((MethodInvoker)(() =>
                {
                    UpdateServerStatusLabel();
                    UpdateServiceStatusLabel();
                    notifyIcon.ShowBalloonTip(2000, "WeltaVel API Server", "Settings saved! Running on port " + _config.Port, ToolTipIcon.Info);
                    if (serviceError != null)
                        MessageBox.Show(this, "Settings saved, but the Windows Service could not be restarted:\n\n" + serviceError, "Service Error", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    else
                        MessageBox.Show(this, "Settings saved successfully!\n\nThe WeltaVel API Server is now running in the background with active database: " + _config.DatabaseName, "Saved", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    this.Hide();
                }));
            });
        }

        /// <summary>
        /// Uses the current user's Run key, so the entry applies only to that account. DeleteValue
        /// with false does nothing when the value is absent. A missing key, or any registry error,
        /// is silently ignored.
        /// </summary>
        private void SetWindowsAutoStart(bool enable)
        {
            try
            {
                string runKeyPath = "Software\\Microsoft\\Windows\\CurrentVersion\\Run";
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(runKeyPath, true))
                {
                    if (key != null)
                    {
                        // The quotes keep a path with spaces as one token. For example, C:\My
                        // Apps\x.exe becomes "\"C:\My Apps\x.exe\" --silent".
                        string appPath = "\"" + Application.ExecutablePath + "\" --silent";
                        if (enable) key.SetValue("WeltaVelNodeAPI", appPath);
                        else key.DeleteValue("WeltaVelNodeAPI", false);
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// The tray menu is built before the icon that uses it. Open Settings and a double-click
        /// both restore the window.
        /// </summary>
        private void SetupSystemTray()
        {
            trayMenu = new ContextMenuStrip();
            trayMenu.Items.Add("Open Settings", null, (s, e) => { this.Show(); this.WindowState = FormWindowState.Normal; this.BringToFront(); });
            trayMenu.Items.Add(new ToolStripSeparator());
            // Unlike SAVE, this restart runs on the UI thread and can block for up to 4 s while
            // the service stops. It also restarts BackendServer whether or not the service restart
            // succeeded.
            trayMenu.Items.Add("Restart API Service", null, (s, e) => {
                string serviceError = null;
                if (IsServiceRunning())
                {
                    try
                    {
                        using (var controller = new System.ServiceProcess.ServiceController(Program.SERVICE_NAME))
                        {
                            controller.Stop();
                            controller.WaitForStatus(System.ServiceProcess.ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(4));
                            controller.Start();
                        }
                    }
                    catch (Exception ex) { serviceError = ex.Message; }
                }
                BackendServer.Restart(_config);
                UpdateServerStatusLabel();
                UpdateServiceStatusLabel();
                if (serviceError != null)
                    notifyIcon.ShowBalloonTip(3000, "WeltaVel API", "Windows Service restart failed: " + serviceError, ToolTipIcon.Warning);
                else
                    notifyIcon.ShowBalloonTip(1500, "WeltaVel API", "Service restarted successfully", ToolTipIcon.Info);
            });
            trayMenu.Items.Add(new ToolStripSeparator());
            // The flag is set before Application.Exit, so OnFormClosing lets the resulting close
            // through instead of hiding the window.
            trayMenu.Items.Add("Exit WeltaVel API", null, (s, e) => {
                _isClosingForReal = true;
                BackendServer.Stop();
                Application.Exit();
            });

            // Visible is set at creation, so the icon is in the tray before the window is ever
            // shown.
            notifyIcon = new NotifyIcon()
            {
                Text = "WeltaVel SQL Server API",
                Icon = SystemIcons.Application,
                ContextMenuStrip = trayMenu,
                Visible = true
            };
            notifyIcon.DoubleClick += (s, e) => { this.Show(); this.WindowState = FormWindowState.Normal; this.BringToFront(); };
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // Only a user close is cancelled; closes from Application.Exit, Windows shutdown, or
            // other reasons go on to the base handler.
            if (!_isClosingForReal && e.CloseReason == CloseReason.UserClosing)
            {
                e.Cancel = true;
                this.Hide();
                notifyIcon.ShowBalloonTip(1500, "WeltaVel API Running", "WeltaVel API is running in the background.\nDouble-click tray icon to reopen.", ToolTipIcon.Info);
            }
            else
            {
                // Hiding the icon first removes it from the tray right away, rather than leaving
                // it until the mouse passes over it.
                if (notifyIcon != null) notifyIcon.Visible = false;
                base.OnFormClosing(e);
            }
        }
    }
}

/*
 * Runs a tray-resident Windows Forms client that listens for a hematology analyzer over TCP and
 * parses each ORU^R01 message it receives. It shows the raw and parsed text, forwards results to a
 * remote adapter and can store them in a local database. The constructor fixes the start order:
 * controls, a saved configuration (first-run dialog if none), the window handle, configuration and
 * database, tray icon, notification polling, then the TCP server and adapter monitor. Events from
 * the server, monitor and poller are marshalled to the UI thread before they touch controls.
 * Closing the window only hides it; the tray Exit item or a non-user close reason tears everything
 * down.
 */
using System;
using System.ComponentModel;
using System.Data;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Windows.Forms;
using EasyAnalyzerGateway.ClientNotifications.Data;
using EasyAnalyzerGateway.ClientNotifications.Logging;
using EasyAnalyzerGateway.ClientNotifications.Services;
using EasyAnalyzerGateway.ClientNotifications.Tray;
using EasyAnalyzerGateway.Core.Models;
using EasyAnalyzerGateway.Core.Configuration;
using EasyAnalyzerGateway.Core.Adapters;
using EasyAnalyzerGateway.Core.Logging;
using EasyAnalyzerGateway.Core.Data;
using DymindHematology.Communication;
using DymindHematology.Parsers;
using DymindHematology.Configuration;
using DymindHematology.Notifications;

namespace DymindHematology
{
    public class MainForm : Form
    {
        /// <summary>
        /// Версия из метаданных сборки (csproj → DLL), без хардкода в коде.
        /// </summary>
        public static readonly string ApplicationVersion =
            System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "1.4.0";

        private const string APPLICATION_NAME = "Dymind Hematology Local Client";
        private const string ANALYZER_NAME = "Dymind Hematology";
        private const string ADAPTER_NAME = "ЕНОТ";
        /// <summary>
        /// Duration passed to ShowBalloonTip for the balloon that appears when the adapter goes
        /// from online to offline.
        /// </summary>
        private const int NOTIFICATION_DURATION_MS = 5000; // 5 seconds
        private static readonly Color NotificationButtonIdleBack = SystemColors.Control;
        private static readonly Color NotificationButtonIdleFore = SystemColors.ControlText;
        /// <summary>
        /// RefreshNotificationsUi applies the unread pair to the notifications button whenever the
        /// pending unread count is above zero. The idle pair restores the system defaults when the
        /// count is zero.
        /// </summary>
        private static readonly Color NotificationButtonUnreadBack = Color.FromArgb(255, 248, 210);
        private static readonly Color NotificationButtonUnreadFore = Color.FromArgb(180, 85, 0);

        /// <summary>
        /// StartTcpServerAutomatically recreates this server after first detaching and disposing
        /// the previous instance through DisposeTcpServer.
        /// </summary>
        private DymindTcpServer? _tcpServer;
        private DymindOruR01Parser? _parser;
        private IRemoteAdapterClient? _adapterClient;
        /// <summary>
        /// Replaced as a whole when settings are saved. The adapter client, monitor and
        /// notification services are then rebuilt from the new object because each was constructed
        /// from the old one.
        /// </summary>
        private DymindAdapterConfiguration? _adapterConfig;
        private ErrorLogger? _errorLogger;
        private AdapterMonitor? _adapterMonitor;
        private DatabaseManager? _databaseManager;
        /// <summary>
        /// Stays null when database logging is disabled or database setup throws. The database
        /// viewer menu and both result-saving paths check for that.
        /// </summary>
        private IAnalysisResultRepository? _analysisResultRepository;
        private DymindNotificationTransportHost? _notificationTransportHost;
        /// <summary>
        /// The four notification fields are created together in InitializeNotifications and cleared
        /// together in DisposeNotifications. While the repository is null, the unread count falls
        /// back to zero.
        /// </summary>
        private ClientNotificationRepository? _clientNotificationRepository;
        private ClientNotificationPollingService? _notificationPolling;
        private DelegateClientNotificationLog? _notificationLog;
        private Button? btnSettings;
        private TextBox? txtOutput; // Raw data received
        private TextBox? txtParsedResults; // Parsed data
        private Label? lblStatus;
        private Label? lblParsedResults;
        private Label? lblAdapterStatus;
        private Label? lblAdapterIndicator;
        private Label? lblAnalyzerStatus;
        private Label? lblAnalyzerIndicator;
        private Button? btnNotifications;
        private NotifyIcon? _notifyIcon;
        private Icon? _currentTrayIcon;
        /// <summary>
        /// Set only by the tray Exit item, so that OnFormClosing lets a user-initiated close
        /// proceed instead of hiding the window to the tray.
        /// </summary>
        private bool _isClosing = false;
        /// <summary>
        /// Adapter state as last mapped by UpdateNotifyIconStatus. ApplyTrayPresentation combines
        /// it with the unread flag each time it redraws the tray icon.
        /// </summary>
        private ClientNotificationTrayServerStatus _trayServerStatus = ClientNotificationTrayServerStatus.Waiting;
        /// <summary>
        /// Remembers the previous monitor report so the offline balloon fires only on an
        /// online-to-offline transition. It is reset to false whenever the server and monitor are
        /// started.
        /// </summary>
        private bool _wasOnline = false;

        public MainForm()
        {
            // Controls are built first because the status display helpers return early while their
            // labels are null, and because the first-run settings dialog may be shown before
            // anything else.
            InitializeUI();
            
            // Check if config exists before initializing components
            if (!DymindConfigurationManager.ConfigFileExists())
            {
                // Show settings form first
                if (!ShowInitialSettings())
                {
                    // Cancelling the first-run dialog leaves no saved configuration, so the
                    // constructor stops here without creating any service.
                    Application.Exit();
                    return;
                }
            }

            // The server, monitor and poller threads marshal through Invoke and BeginInvoke, which
            // need a window handle; a form that starts hidden in the tray is never shown to get one.
            CreateHandle();
            // Creates the parser, configuration, adapter client, error logger, adapter monitor
            // and, when enabled, the database. Every step after this reads those fields.
            InitializeComponents();
            // A configuration that failed to load has already been reported and Exit requested.
            if (_adapterConfig == null)
                return;
            // The tray icon must exist before InitializeNotifications runs, because that method
            // hands the icon to the polling service and returns without polling while it is null.
            InitializeNotifyIcon();
            // The window icon starts in the waiting state with no unread mark. The tray icon is
            // redrawn separately as the adapter status and unread count change.
            Icon = ClientNotificationTrayIconRenderer.CreateTrayIcon(ClientNotificationTrayServerStatus.Waiting, false);
            InitializeNotifications();
            // The server starts before the visibility decision, so the analyzer can connect
            // whether or not the configuration check then opens the window. The start is skipped
            // when validation fails.
            StartTcpServerAutomatically();
            // Decides final visibility. A valid configuration sends the form to the tray, while an
            // invalid one opens the window so the user can reach Settings.
            CheckConfigurationAndStart();
        }

        /// <summary>
        /// Shows the settings dialog in first-run mode against a default configuration and saves
        /// what the user enters. Returns true on OK and false on cancel; the constructor exits the
        /// application on false. Nothing is loaded here, because InitializeComponents reads the
        /// saved file afterwards.
        /// </summary>
        private bool ShowInitialSettings()
        {
            var tempConfig = new DymindAdapterConfiguration();
            // The repository field is still null at this point, since InitializeComponents has not
            // run yet.
            using (var settingsForm = new SettingsForm(tempConfig, isInitialSetup: true, _analysisResultRepository))
            {
                if (settingsForm.ShowDialog() == DialogResult.OK)
                {
                    var config = settingsForm.GetConfiguration();
                    // Saved before returning so that LoadConfiguration in InitializeComponents
                    // finds a file. An exception from saving is not caught here and propagates out
                    // of the constructor.
                    DymindConfigurationManager.SaveConfiguration(config);
                    return true;
                }
                return false;
            }
        }

        /// <summary>
        /// Builds the parser, loads the configuration and creates the services that depend on it. A
        /// null configuration is reported and ends the application, leaving the remaining fields
        /// null, which the constructor checks. Database failures are only logged, so the client
        /// keeps running without the analysis result repository.
        /// </summary>
        private void InitializeComponents()
        {
            _parser = new DymindOruR01Parser();
            _adapterConfig = DymindConfigurationManager.LoadConfiguration();
            
            // Ensure adapter configuration is properly loaded
            if (_adapterConfig == null)
            {
                MessageBox.Show("Ошибка загрузки конфигурации. Приложение будет закрыто.", "Ошибка", 
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
                Application.Exit();
                return;
            }

            // The adapter client is built from this configuration object. BtnSettings_Click
            // disposes it and builds a new one when settings change.
            _adapterClient = new RemoteAdapterClient(_adapterConfig);
            
            // A null EquipmentId is replaced by "UNKNOWN" so the logger always receives a value.
            _errorLogger = new ErrorLogger(_adapterConfig.EquipmentId ?? "UNKNOWN", "logs", _adapterConfig.LogRetentionDays, "dymind");
            
            // The monitor is created here but not started. StartTcpServerAutomatically starts it
            // and triggers the first availability check.
            _adapterMonitor = new AdapterMonitor(_adapterConfig, _errorLogger);
            _adapterMonitor.StatusChanged += AdapterMonitor_StatusChanged;
            
            // Initialize database if enabled
            if (_adapterConfig.EnableDatabaseLogging)
            {
                try
                {
                    // An empty setting becomes data/dymind.db, and any relative path is anchored
                    // to the application base directory rather than the current directory. With a
                    // base of C:\App\, data/dymind.db becomes C:\App\data/dymind.db. A rooted path
                    // is used unchanged.
                    string dbPath = _adapterConfig.DatabasePath;
                    // If path is empty or default, use default location
                    if (string.IsNullOrEmpty(dbPath))
                    {
                        dbPath = "data/dymind.db";
                    }
                    // Make path relative to application directory if it's relative
                    if (!Path.IsPathRooted(dbPath))
                    {
                        dbPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, dbPath);
                    }
                    
                    _databaseManager = new DatabaseManager(dbPath);
                    // Schema creation runs first, then the notification tables are ensured on a
                    // short-lived connection that is disposed as soon as that call returns.
                    _databaseManager.InitializeDatabase();
                    using (var conn = _databaseManager.GetConnection())
                        ClientNotificationSchema.EnsureTables(conn, "dymind");
                    // Assigned last, so if any earlier step throws, the repository stays null and
                    // both result saving and the database viewer are skipped.
                    _analysisResultRepository = new AnalysisResultRepository(_databaseManager);
                }
                catch (Exception ex)
                {
                    _errorLogger.LogError($"Failed to initialize database: {ex.Message}");
                    Debug.WriteLine($"Database initialization error: {ex.Message}");
                }
            }
        }

        /// <summary>
        /// Starts or restarts the TCP listener and the adapter monitor, but only when the
        /// configuration validates; invalid configuration returns without touching the existing
        /// server. On success the analyzer shows offline until a client connects, and the adapter
        /// shows checking until the monitor's first report. Start failures are logged rather than
        /// shown.
        /// </summary>
        private void StartTcpServerAutomatically()
        { 
            // Create a validator to check configuration
            var validator = new DymindConfigValidator(_adapterConfig!);
            var result = validator.Validate();
            
            // Only start server if configuration is valid
            if (!result.IsValid)
            {
                // Configuration validation failed - CheckConfigurationAndStart will show settings
                return;
            }
            
            // Double check TCP server port
            if (_adapterConfig!.TcpListenPort <= 0 || _adapterConfig.TcpListenPort > 65535)
            {
                return; // This case is covered by validation above
            }
            
            try
            {
                // The previous server's events are detached and the server is stopped and disposed
                // first, so a restart never leaves two servers raising events into this form.
                DisposeTcpServer();
                
                _tcpServer = new DymindTcpServer();
                _tcpServer.MessageReceived += TcpServer_MessageReceived;
                _tcpServer.ErrorOccurred += TcpServer_ErrorOccurred;
                _tcpServer.ConnectionAccepted += TcpServer_ConnectionAccepted;
                _tcpServer.ConnectionClosed += TcpServer_ConnectionClosed;
                // Handlers are attached before Start, so a connection or message that arrives
                // immediately is still delivered.
                _tcpServer.Start(_adapterConfig.TcpListenPort);
                
                // After TCP server start, analyzer is not considered as connected until it connects:
                // show "(offline)" until a real TCP connection is established.
                UpdateAnalyzerStatusDisplay(false);
                
                // Start adapter monitor to check availability
                if (_adapterMonitor != null)
                {
                    _wasOnline = false; // Reset state
                    _adapterMonitor.Start();
                    UpdateAdapterStatusDisplay("checking"); // Initial check status
                    UpdateNotifyIconStatus("checking");
                    // Trigger immediate check
                    _adapterMonitor.CheckAvailability();
                }
                
                // Show listening message only if form is visible (first run)
                if (this.Visible)
                {
                    // The banner is written only if the form is visible at call time. During
                    // construction the form has not been shown yet, so the banner appears only
                    // when the server is restarted from the settings dialog with the window open.
                    txtOutput!.Clear();
                    txtOutput.AppendText($"=== Listening for Dymind on port {_adapterConfig.TcpListenPort} ===\r\n");
                    txtOutput.AppendText($"Dymind connects as TCP client. Data will be saved to database.\r\n");
                    txtOutput.AppendText($"Ожидание подключения анализатора на порту {_adapterConfig.TcpListenPort}\r\n");
                    txtOutput.AppendText($"\r\n");
                    lblStatus!.Text = $"Listening on port {_adapterConfig.TcpListenPort}";
                }
            }
            catch (Exception ex)
            {
                // Start failures are logged with the exception. The tray keeps running, and the
                // analyzer and adapter status labels are left as they were before the attempt.
                _errorLogger!.LogError($"Ошибка при запуске TCP-сервера на порту {_adapterConfig.TcpListenPort}: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// Creates the tray icon in the waiting state, with a context menu for notification history
        /// and exit; a double-click restores the window. The initial image is kept in
        /// _currentTrayIcon so ApplyTrayPresentation can dispose it when it is replaced.
        /// </summary>
        private void InitializeNotifyIcon()
        {
            _currentTrayIcon = ClientNotificationTrayIconRenderer.CreateTrayIcon(ClientNotificationTrayServerStatus.Waiting, false);
            _notifyIcon = new NotifyIcon
            {
                Icon = _currentTrayIcon,
                Text = APPLICATION_NAME,
                Visible = true
            };

            var contextMenu = new ContextMenuStrip();
            var notificationsMenuItem = new ToolStripMenuItem("Уведомления...");
            notificationsMenuItem.Click += (s, e) => ShowNotificationsHistory();
            contextMenu.Items.Add(notificationsMenuItem);

            var exitMenuItem = new ToolStripMenuItem("Выход");
            exitMenuItem.Click += ExitMenuItem_Click;
            contextMenu.Items.Add(exitMenuItem);

            _notifyIcon.ContextMenuStrip = contextMenu;
            _notifyIcon.DoubleClick += NotifyIcon_DoubleClick;
        }

        /// <summary>
        /// Rebuilds notification polling from the current configuration. It tears down any previous
        /// poller and transport, then creates a log that forwards to the error logger, a repository
        /// over the database, a transport host and the polling service, and starts it. It returns
        /// with everything cleared if the database, tray icon or configuration is missing, so no
        /// polling runs without database logging.
        /// </summary>
        private void InitializeNotifications()
        {
            DisposeNotifications();

            if (_databaseManager == null || _notifyIcon == null || _adapterConfig == null)
                return;

            // Both delegates use null-conditional calls, so messages are dropped quietly if the
            // error logger is absent.
            _notificationLog = new DelegateClientNotificationLog(
                msg => _errorLogger?.LogWarning(msg),
                (msg, ex, code) => _errorLogger?.LogError(msg, ex, code));

            var notificationDatabase = new DymindNotificationDatabase(_databaseManager);
            _clientNotificationRepository = new ClientNotificationRepository(notificationDatabase, "dymind");
            _notificationTransportHost = new DymindNotificationTransportHost(_adapterConfig);
            // The poller receives this form and the tray icon for its UI work, plus
            // AddNotificationLog and RefreshNotificationsUi as callbacks. Both callbacks marshal
            // themselves to the UI thread, so the poller may call them from any thread.
            _notificationPolling = new ClientNotificationPollingService(
                new DymindNotificationConfiguration(_adapterConfig),
                _notificationTransportHost.Transport,
                _clientNotificationRepository,
                _notificationLog,
                this,
                _notifyIcon,
                () => ApplicationVersion,
                AddNotificationLog,
                RefreshNotificationsUi);
            _notificationPolling.Start();
            // Draws the button caption and tray icon once right away instead of waiting for the
            // first poll.
            RefreshNotificationsUi();
        }

        /// <summary>
        /// The poller is disposed before the transport it uses. The repository and log are only
        /// dropped, and calling this when nothing was created just assigns nulls.
        /// </summary>
        private void DisposeNotifications()
        {
            _notificationPolling?.Dispose();
            _notificationPolling = null;
            _notificationTransportHost?.Dispose();
            _notificationTransportHost = null;
            _clientNotificationRepository = null;
            _notificationLog = null;
        }

        /// <summary>
        /// Shared by the tray menu item and the notifications button. The refresh that follows
        /// recounts unread items as soon as the history call returns.
        /// </summary>
        private void ShowNotificationsHistory()
        {
            _notificationPolling?.ShowHistory();
            RefreshNotificationsUi();
        }

        /// <summary>
        /// Добавляет строку в Raw Data.
        /// </summary>
        private void AddNotificationLog(string message)
        {
            // Blank or whitespace-only messages are dropped. Unlike AppendOutputLine, this method
            // does not scroll the box to the end.
            if (txtOutput == null || string.IsNullOrWhiteSpace(message))
                return;

            if (InvokeRequired)
            {
                // BeginInvoke posts the call and returns at once, so a polling thread is never
                // blocked waiting on the UI.
                BeginInvoke(new Action<string>(AddNotificationLog), message);
                return;
            }

            txtOutput.AppendText(message);
            txtOutput.AppendText(Environment.NewLine);
        }

        /// <summary>
        /// Recounts pending unread notifications and updates the button caption, colours and tray
        /// icon. For example, 3 unread gives "Уведомления (3)" with the unread colours, and 0
        /// restores the plain caption and the idle colours.
        /// </summary>
        private void RefreshNotificationsUi()
        {
            if (InvokeRequired)
            {
                BeginInvoke(new Action(RefreshNotificationsUi));
                return;
            }

            if (btnNotifications == null)
                return;

            int unread = 0;
            // Any repository failure leaves the count at 0, so a database error shows as no unread
            // items instead of breaking the refresh.
            try
            {
                if (_clientNotificationRepository != null)
                    unread = _clientNotificationRepository.CountPendingVisualUnread();
            }
            catch
            {
                // ignored
            }

            btnNotifications.Text = unread > 0 ? $"Уведомления ({unread})" : "Уведомления";
            btnNotifications.BackColor = unread > 0
                ? NotificationButtonUnreadBack
                : NotificationButtonIdleBack;
            btnNotifications.ForeColor = unread > 0
                ? NotificationButtonUnreadFore
                : NotificationButtonIdleFore;
            // Passing the already computed flag saves ApplyTrayPresentation a second database
            // count.
            ApplyTrayPresentation(unread > 0);
        }

        /// <summary>Комбинация статуса адаптера и наличия непрочитанных уведомлений для иконки в трее.</summary>
        private void ApplyTrayPresentation(bool? hasUnreadOverride = null)
        {
            if (_notifyIcon == null)
                return;

            // Without an override, the unread flag is queried from the repository, as happens when
            // UpdateNotifyIconStatus calls this method. Any query failure counts as no unread.
            var hasUnread = hasUnreadOverride ?? false;
            if (!hasUnreadOverride.HasValue)
            {
                try
                {
                    if (_clientNotificationRepository != null)
                        hasUnread = _clientNotificationRepository.CountPendingVisualUnread() > 0;
                }
                catch
                {
                    // ignored
                }
            }

            Icon? newIcon;
            // If rendering fails, the current icon stays in place and nothing is disposed.
            try
            {
                newIcon = ClientNotificationTrayIconRenderer.CreateTrayIcon(_trayServerStatus, hasUnread);
            }
            catch
            {
                return;
            }

            // The new icon is installed before the old one is disposed, so the tray never holds a
            // disposed image. The reference check keeps an icon from being disposed if the
            // renderer returns the same instance.
            var oldIcon = _currentTrayIcon;
            _currentTrayIcon = newIcon;
            _notifyIcon.Icon = newIcon;
            if (oldIcon != null && !ReferenceEquals(oldIcon, newIcon))
            {
                try
                {
                    oldIcon.Dispose();
                }
                catch
                {
                    // ignored
                }
            }
        }

        /// <summary>
        /// Called once from the constructor, after the server start attempt.
        /// </summary>
        private void CheckConfigurationAndStart()
        {
            // Create a validator to check configuration
            var validator = new DymindConfigValidator(_adapterConfig!);
            var result = validator.Validate();
            
            // If configuration is valid, minimize; otherwise show window
            if (result.IsValid)
            {
                // With a valid configuration only the tray icon remains visible; the window comes
                // back through a tray double-click.
                WindowState = FormWindowState.Minimized;
                Hide();
            }
            else
            {
                Show();
                WindowState = FormWindowState.Normal;
            }
        }

        private void NotifyIcon_DoubleClick(object? sender, EventArgs e)
        {
            ShowForm();
        }

        private void ExitMenuItem_Click(object? sender, EventArgs e)
        {
            // Setting the flag first makes OnFormClosing take the teardown branch instead of
            // cancelling the close and hiding the window.
            _isClosing = true;
            // Application.Exit under Mono closes only forms that were shown, and a tray-only form
            // never was, so the form is closed itself.
            Close();
            Application.Exit();
        }

        /// <summary>
        /// Restores the window from the tray, and Activate brings it to the foreground.
        /// </summary>
        private void ShowForm()
        {
            Show();
            WindowState = FormWindowState.Normal;
            Activate();
        }

        /// <summary>
        /// Maps the monitor's status word, case-insensitively, to the tray state and tooltip. Any
        /// word other than online, offline or checking shows as unknown with the waiting icon. The
        /// icon redraw re-reads the unread count from the repository.
        /// </summary>
        private void UpdateNotifyIconStatus(string status)
        {
            if (_notifyIcon == null) return;

            string statusText;
            switch (status.ToLower())
            {
                case "online":
                    _trayServerStatus = ClientNotificationTrayServerStatus.Online;
                    statusText = "Адаптер онлайн";
                    break;
                case "offline":
                    _trayServerStatus = ClientNotificationTrayServerStatus.Offline;
                    statusText = "Адаптер офлайн";
                    break;
                case "checking":
                    _trayServerStatus = ClientNotificationTrayServerStatus.Waiting;
                    statusText = "Проверка адаптера...";
                    break;
                default:
                    _trayServerStatus = ClientNotificationTrayServerStatus.Waiting;
                    statusText = "Статус неизвестен";
                    break;
            }

            ApplyTrayPresentation();
            // The tooltip shows the application name on its first line and the adapter state on
            // its second.
            _notifyIcon.Text = $"Dymind Hematology Local Client\n{statusText}";
        }

        /// <summary>
        /// Builds every control in code at fixed pixel positions inside an 800×450 window. Each y
        /// coordinate is shifted by menuOffset to leave room for the menu strip, which is added
        /// first.
        /// </summary>
        private void InitializeUI()
        {
            Text = $"Dymind Hematology Local Client v{ApplicationVersion}";
            Size = new Size(800, 450);
            StartPosition = FormStartPosition.CenterScreen;
            
            // Create menu bar
            CreateMenu();
            
            int menuOffset = 30; // Offset for menu bar
            
            // Adapter status indicator (LED)
            lblAdapterIndicator = new Label
            {
                Text = "",
                Location = new Point(20, 20 + menuOffset + 7),
                Size = new Size(10, 10),
                BackColor = Color.Gray,
                BorderStyle = BorderStyle.FixedSingle
            };
            Controls.Add(lblAdapterIndicator);
            // BringToFront puts the small indicator at the top of the form's control z-order.
            lblAdapterIndicator.BringToFront();
            
            // Adapter status label
            lblAdapterStatus = new Label
            {
                Text = $"Адаптер",
                Location = new Point(35, 20 + menuOffset),
                Size = new Size(150, 25),
                AutoSize = false,
                TextAlign = ContentAlignment.MiddleLeft,
                BackColor = Color.Transparent
            };
            Controls.Add(lblAdapterStatus);
            // Starts the label in the gray unknown state; a real status arrives once the monitor
            // runs.
            UpdateAdapterStatusDisplay("unknown");
            
            // Analyzer status indicator (LED)
            lblAnalyzerIndicator = new Label
            {
                Text = "",
                Location = new Point(200, 20 + menuOffset + 7),
                Size = new Size(10, 10),
                BackColor = Color.Gray,
                BorderStyle = BorderStyle.FixedSingle
            };
            Controls.Add(lblAnalyzerIndicator);
            lblAnalyzerIndicator.BringToFront();
            
            // Analyzer status label
            lblAnalyzerStatus = new Label
            {
                Text = $"Анализатор",
                Location = new Point(215, 20 + menuOffset),
                Size = new Size(200, 25),
                AutoSize = false,
                TextAlign = ContentAlignment.MiddleLeft,
                BackColor = Color.Transparent
            };
            Controls.Add(lblAnalyzerStatus);
            // Null selects the gray unknown state until the server starts or an analyzer connects.
            UpdateAnalyzerStatusDisplay(null);

            btnSettings = new Button
            {
                Text = "Настройки",
                Location = new Point(20, 55 + menuOffset),
                Size = new Size(100, 35)
            };
            btnSettings.Click += BtnSettings_Click;
            Controls.Add(btnSettings);

            btnNotifications = new Button
            {
                Text = "Уведомления",
                Location = new Point(130, 55 + menuOffset),
                Size = new Size(130, 35),
                BackColor = NotificationButtonIdleBack,
                ForeColor = NotificationButtonIdleFore
            };
            // Performs the same action as the tray menu item.
            btnNotifications.Click += (s, e) => ShowNotificationsHistory();
            Controls.Add(btnNotifications);

            // Raw data output (HL7 messages)
            Label lblOutput = new Label { Text = "Raw Data:", Location = new Point(20, 105 + menuOffset), AutoSize = true };
            Controls.Add(lblOutput);

            // Receives every incoming message, connection events and notification log lines. It is
            // cleared only when the listening banner is written.
            txtOutput = new TextBox
            {
                Location = new Point(20, 125 + menuOffset),
                Size = new Size(360, 245),
                Multiline = true,
                ScrollBars = ScrollBars.Vertical,
                ReadOnly = true,
                Font = new Font("Consolas", 9)
            };
            Controls.Add(txtOutput);

            // Parsed results output
            lblParsedResults = new Label { Text = "Parsed Results:", Location = new Point(400, 105 + menuOffset), AutoSize = true };
            Controls.Add(lblParsedResults);

            // Cleared by DisplayParsedResult for each recognised message, so it shows only the
            // latest result and its send outcome. Parse errors are appended to whatever text is
            // already there.
            txtParsedResults = new TextBox
            {
                Location = new Point(400, 125 + menuOffset),
                Size = new Size(370, 245),
                Multiline = true,
                ScrollBars = ScrollBars.Vertical,
                ReadOnly = true,
                Font = new Font("Consolas", 9),
                BackColor = Color.LightYellow
            };
            Controls.Add(txtParsedResults);

            lblStatus = new Label
            {
                Text = "Ready",
                Location = new Point(20, 380 + menuOffset),
                Size = new Size(750, 20),
                AutoSize = false
            };
            Controls.Add(lblStatus);
        }

        /// <summary>
        /// Builds the Data and Help menus. The &amp; in the Help captions marks their Alt access
        /// keys.
        /// </summary>
        private void CreateMenu()
        {
            // Create menu bar
            MenuStrip menuStrip = new MenuStrip();
            
            // Data menu
            var dataMenu = new ToolStripMenuItem("Данные");
            var viewDatabaseItem = new ToolStripMenuItem("Просмотр базы данных");
            viewDatabaseItem.Click += ViewDatabaseItem_Click;
            dataMenu.DropDownItems.Add(viewDatabaseItem);
            menuStrip.Items.Add(dataMenu);
            
            // Help menu
            var helpMenu = new ToolStripMenuItem("Справка (&H)");
            var aboutItem = new ToolStripMenuItem("О программе (&A)");
            aboutItem.Click += AboutItem_Click;
            helpMenu.DropDownItems.Add(aboutItem);
            menuStrip.Items.Add(helpMenu);
            
            // Setting MainMenuStrip registers the strip as the form's main menu, in addition to
            // adding it to Controls.
            MainMenuStrip = menuStrip;
            Controls.Add(menuStrip);
        }

        /// <summary>
        /// The viewer needs the repository, so a disabled or failed database shows a warning
        /// instead of opening it.
        /// </summary>
        private void ViewDatabaseItem_Click(object? sender, EventArgs e)
        {
            if (_analysisResultRepository == null)
            {
                MessageBox.Show("База данных не инициализирована. Проверьте настройки.", 
                    "Ошибка", 
                    MessageBoxButtons.OK, 
                    MessageBoxIcon.Warning);
                return;
            }

            // Shown modally with this form as owner, and disposed when it closes.
            using (var dbForm = new DatabaseViewForm(_analysisResultRepository, _adapterConfig))
            {
                dbForm.ShowDialog(this);
            }
        }

        /// <summary>
        /// Builds the about text from ApplicationVersion, the same value shown in the title bar.
        /// </summary>
        private void AboutItem_Click(object? sender, EventArgs e)
        {
            string version = $"Версия: {ApplicationVersion}";
            string description = "Клиент для анализатора Dymind Hematology\n\nCopyright © 2025";
            
            MessageBox.Show($"Dymind Hematology Local Client\n\n{version}\n{description}", 
                "О программе", 
                MessageBoxButtons.OK, 
                MessageBoxIcon.Information);
        }

        /// <summary>
        /// Server callback for each received message. Invoke blocks the server thread until this
        /// handler returns. Because ProcessReceivedHl7Message is async void, that return happens at
        /// its first await, not when the send finishes. The bytes are decoded as UTF-8 for display,
        /// and the box is scrolled to the end.
        /// </summary>
        private void TcpServer_MessageReceived(object? sender, byte[] data)
        {
            if (InvokeRequired)
            {
                Invoke((Action<object?, byte[]>)TcpServer_MessageReceived, sender, data);
                return;
            }

            try
            {
                // Display received raw data
                string receivedText = Encoding.UTF8.GetString(data);
                txtOutput!.AppendText(receivedText);
                txtOutput.AppendText("\r\n");
                txtOutput.SelectionStart = txtOutput.Text.Length;
                txtOutput.ScrollToCaret();

                // Process received message
                ProcessReceivedHl7Message(data);
            }
            catch (Exception ex)
            {
                // Catches failures in the display code. Processing errors are handled inside
                // ProcessReceivedHl7Message's own try block.
                MessageBox.Show($"Ошибка: {ex.Message}", "Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Parses one message and takes the first matching exit: unrecognised, no specimen ID, no
        /// numeric results, adapter offline, or sent. Only the last two write to the database, and
        /// the offline case stores a failed result with status Timeout. Continuations after each
        /// await resume on the UI thread, so controls are touched directly. As an async void
        /// method, nothing awaits it, so every failure must be caught inside.
        /// </summary>
        private async void ProcessReceivedHl7Message(byte[] hl7Bytes)
        {
            try
            {
                // Parse the received Hl7 message
                var result = _parser!.Parse(hl7Bytes);
                
                // Store raw Hl7 text for database
                string rawHl7Text = Encoding.UTF8.GetString(hl7Bytes ?? Array.Empty<byte>());
                
                if (result == null)
                {
                    // Display error for the user
                    txtParsedResults!.AppendText("\r\n=== Parse Error: сообщение не распознано как ORU^R01 ===\r\n");
                    lblStatus!.Text = "Parse error: not ORU^R01";
                    return;
                }

                // Specimen ID missing — send path rejects, so the result would never reach the
                // adapter. Show as "not sent" and don't try to upload.
                if (string.IsNullOrWhiteSpace(result.SpecimenId))
                {
                    // The parsed fields are still shown, so the user sees what arrived before the
                    // rejection line.
                    DisplayParsedResult(result, rawHl7Text);
                    txtParsedResults!.AppendText($"\r\n=== ✗ Нет номера пробы (OBR-3) — отправка отменена ===\r\n");
                    lblStatus!.Text = "✗ Specimen ID missing (OBR-3)";
                    _errorLogger!.LogError("Specimen ID (OBR-3) missing — result not sent to adapter");
                    return;
                }

                // No analyte results/flags after ED/graphics filtering: adapter send rejects such a
                // message, so don't pretend "отправлен". Stays in raw logging.
                if (result.Results.Count == 0)
                {
                    DisplayParsedResult(result, rawHl7Text);
                    txtParsedResults!.AppendText($"\r\n=== ✗ Нет числовых OBX (ED/графика отфильтрованы) — отправка отменена ===\r\n");
                    lblStatus!.Text = "✗ No numeric OBX to send";
                    _errorLogger!.LogError($"No numeric OBX after filter — Specimen ID: {result.SpecimenId}");
                    return;
                }

                // Display parsed result
                DisplayParsedResult(result, rawHl7Text);

                // Check adapter availability before sending
                if (_adapterMonitor != null && !_adapterMonitor.IsOnline)
                {
                    // A null monitor does not block sending; only a monitor reporting offline
                    // does.
                    txtParsedResults!.AppendText($"\r\n=== ⚠ Adapter is offline - skipping send ===\r\n");
                    lblStatus!.Text = "⚠ Adapter offline - results not sent";
                    _errorLogger!.LogError($"Adapter is offline - results not sent. Specimen ID: {result.SpecimenId ?? "N/A"}, Adapter: {_adapterConfig!.AdapterHost ?? "N/A"}:{_adapterConfig.AdapterPort}");
                    
                    // Save result to database even if adapter is offline
                    // For offline results, create a failed SendResult and empty Metadata
                    if (_analysisResultRepository != null)
                    {
                        try
                        {
                            // The stored record marks the send as failed with no ACK text. For the
                            // same reason, the final argument to SaveAnalysisResultAsync is null.
                            var offlineSendResult = new SendResult
                            {
                                Success = false,
                                Status = AckStatus.Timeout, // Use Timeout as indicator of offline adapter
                                Message = "Adapter is offline",
                                RawAck = null
                            };
                            // Build Hl7 message for storage
                            var offlineHl7Message = Hl7MessageBuilder.BuildHl7Message(
                                result,
                                result.SpecimenId,
                                _adapterConfig.EquipmentId,
                                null,
                                null,
                                _adapterConfig.SendingApplication);
                            // The outgoing HL7 is built even though nothing is sent, using the
                            // same builder arguments as the online path, so the stored row carries
                            // the same message text.
                            string offlineHl7MessageText = Encoding.UTF8.GetString(offlineHl7Message);
                            await _analysisResultRepository.SaveAnalysisResultAsync(
                                result,
                                offlineSendResult,
                                _adapterConfig!.EquipmentId,
                                rawHl7Text,
                                offlineHl7MessageText,
                                null);
                        }
                        catch (Exception dbEx)
                        {
                            // A storage failure is only logged, since the display already reports
                            // the skipped send.
                            _errorLogger!.LogError($"Failed to save result to database: {dbEx.Message}");
                        }
                    }
                    return;
                }

                // Build Hl7 message from received results
                var hl7Message = Hl7MessageBuilder.BuildHl7Message(
                    result,
                    result.SpecimenId,
                    _adapterConfig!.EquipmentId,
                    null,
                    null,
                    _adapterConfig.SendingApplication);
                
                // Store generated Hl7 message for database
                string hl7MessageText = Encoding.UTF8.GetString(hl7Message);

                // Forward results to adapter
                var sendResult = await _adapterClient!.SendResultAsync(result);

                // Save to database after sending (not before) to ensure we capture the ACK response and any failures
                if (_analysisResultRepository != null)
                {
                    // hl7MessageText is what gets stored, while the adapter client receives the
                    // parsed result object. The built bytes also go to the error log if the send
                    // fails. Saving at this point lets the row record the outcome and raw ACK for
                    // both success and failure.
                    try
                    {
                        await _analysisResultRepository.SaveAnalysisResultAsync(
                            result,
                            sendResult,
                            _adapterConfig!.EquipmentId,
                            rawHl7Text,
                            hl7MessageText,
                            sendResult.RawAck);
                    }
                    catch (Exception dbEx)
                    {
                        _errorLogger!.LogError($"Failed to save result to database: {dbEx.Message}");
                    }
                }

                // Display send result
                if (sendResult.Success)
                {
                    // The success path reports the adapter message, the ACK control ID when one is
                    // present, and the analyte count; for example, 24 results gives "✓ Results
                    // sent: 24 analytes".
                    txtParsedResults!.AppendText($"\r\n=== ✓ Results sent to adapter successfully ===\r\n");
                    txtParsedResults.AppendText($"Status: {sendResult.Message}\r\n");
                    if (!string.IsNullOrEmpty(sendResult.AckControlId))
                    {
                        txtParsedResults.AppendText($"ACK Control ID: {sendResult.AckControlId}\r\n");
                    }
                    lblStatus!.Text = $"✓ Results sent: {result.Results.Count} analytes";
                }
                else
                {
                    txtParsedResults!.AppendText($"\r\n=== ✗ Adapter response ===\r\n");
                    txtParsedResults.AppendText($"Status: {sendResult.Status}\r\n");
                    txtParsedResults.AppendText($"Message: {sendResult.Message}\r\n");
                    if (!string.IsNullOrEmpty(sendResult.AckControlId))
                    {
                        txtParsedResults.AppendText($"ACK Control ID: {sendResult.AckControlId}\r\n");
                    }
                    if (!string.IsNullOrEmpty(sendResult.RawAck))
                    {
                        // Framing and line-break characters are replaced with visible tokens so
                        // the ACK prints on one line: vertical tab becomes <VT>, file separator
                        // becomes <FS>, carriage return becomes <CR>, and line feed becomes \n.
                        string displayAck = sendResult.RawAck.Replace("\u000B", "<VT>").Replace("\u001C", "<FS>").Replace("\r", "<CR>").Replace("\r", "\\r").Replace("\n", "\\n");
                        txtParsedResults.AppendText($"\r\nRaw ACK: {displayAck}\r\n");
                    }
                    txtParsedResults.AppendText($"\r\nCheck adapter settings (Settings button)\r\n");
                    // A port of 0 or below is shown as not set, and so is a null host.
                    txtParsedResults.AppendText($"Adapter: {_adapterConfig!.AdapterHost ?? "not set"}:{(_adapterConfig.AdapterPort > 0 ? _adapterConfig.AdapterPort.ToString() : "not set")}\r\n");
                    lblStatus!.Text = $"✗ Error: {sendResult.Message}";
                    // The error record includes the send result, specimen ID, adapter endpoint and
                    // the built HL7 bytes.
                    _errorLogger!.LogError($"Failed to send results to adapter", sendResult, result.SpecimenId, _adapterConfig.AdapterHost, _adapterConfig.AdapterPort, hl7Message, null);
                }
            }
            catch (Exception ex)
            {
                // Any exception not caught by the inner database handlers ends up here. It is
                // appended below the current parsed text, written to debug output and logged, and
                // the status label is left unchanged.
                txtParsedResults!.AppendText($"\r\n=== Parse Error: {ex.Message} ===\r\n");
                Debug.WriteLine($"Parse error: {ex.Message}");
                _errorLogger!.LogError($"Parse error: {ex.Message}");
            }
        }

        /// <summary>
        /// Replaces the parsed box with the specimen ID, analysis time, sample type, one line per
        /// result key and value, and the tail of the raw message, then scrolls to the end. Only the
        /// last 500 characters of raw text are kept, so a 1200-character message shows characters
        /// 700 to 1199.
        /// </summary>
        private void DisplayParsedResult(EasyAnalyzerGateway.Core.Models.AnalysisResult result, string rawData)
        {
            // Display in parsed results box
            txtParsedResults!.Clear();
            txtParsedResults.AppendText("=== PARSED RESULT ===\r\n\r\n");
            txtParsedResults.AppendText($"Specimen ID: {result.SpecimenId}\r\n");
            txtParsedResults.AppendText($"Analysis Date/Time: {result.AnalysisDateTime:yyyy-MM-dd HH:mm:ss}\r\n");
            txtParsedResults.AppendText($"Sample Type: {result.SampleType ?? "Not specified"}\r\n");
            txtParsedResults.AppendText($"Number of Results: {result.Results.Count}\r\n");
            txtParsedResults.AppendText($"\r\n--- Results ---\r\n");
            
            foreach (var measurement in result.Results)
            {
                txtParsedResults.AppendText($"{measurement.Key}: {measurement.Value}\r\n");
            }
            
            txtParsedResults.AppendText($"\r\n--- Raw Data (last 500 chars) ---\r\n");
            string lastRaw = rawData.Length > 500 ? rawData.Substring(rawData.Length - 500) : rawData;
            txtParsedResults.AppendText(lastRaw);
            txtParsedResults.AppendText("\r\n");
            txtParsedResults.SelectionStart = txtParsedResults.Text.Length;
            txtParsedResults.ScrollToCaret();
        }

        /// <summary>
        /// Edits the current configuration in a dialog. On OK it saves the result, rebuilds the
        /// adapter client, notification polling and adapter monitor from the new values, and then
        /// decides whether to restart the TCP server.
        /// </summary>
        private void BtnSettings_Click(object? sender, EventArgs e)
        {
            using (var settingsForm = new SettingsForm(_adapterConfig, isInitialSetup: false, _analysisResultRepository))
            {
                if (settingsForm.ShowDialog() == DialogResult.OK)
                {
                    // The old port is read before the configuration is replaced, so the comparison
                    // below can detect a change; for example, a move from 5100 to 5200 restarts
                    // the server.
                    int oldPort = _adapterConfig?.TcpListenPort ?? 0;
                    _adapterConfig = settingsForm.GetConfiguration();
                    try
                    {
                        DymindConfigurationManager.SaveConfiguration(_adapterConfig);
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show($"Ошибка сохранения настроек: {ex.Message}", "Ошибка",
                            MessageBoxButtons.OK, MessageBoxIcon.Error);
                        return;
                    }

                    // The old client is disposed only if it implements IDisposable.
                    if (_adapterClient is IDisposable disposable)
                    {
                        disposable.Dispose();
                    }
                    _adapterClient = new RemoteAdapterClient(_adapterConfig);

                    // Restart notifications with the new configuration
                    InitializeNotifications();

                    // Recreate adapter monitor with new configuration
                    if (_adapterMonitor != null)
                    {
                        // Unsubscribing before stopping keeps any late status event from the old
                        // monitor away from this form.
                        _adapterMonitor.StatusChanged -= AdapterMonitor_StatusChanged;
                        _adapterMonitor.Stop();
                        _adapterMonitor.Dispose();
                    }
                    // The new monitor is started below: directly when the server keeps its port,
                    // otherwise through StartTcpServerAutomatically, which skips it if the
                    // configuration fails validation.
                    _adapterMonitor = new AdapterMonitor(_adapterConfig, _errorLogger);
                    _adapterMonitor.StatusChanged += AdapterMonitor_StatusChanged;
                    
                    // Restart TCP server if port changed
                    if (_tcpServer != null && oldPort != _adapterConfig.TcpListenPort)
                    {
                        // Restart server with new port
                        StartTcpServerAutomatically();
                    }
                    else if (_tcpServer == null)
                    {
                        // Server was not started, start it now
                        StartTcpServerAutomatically();
                    }
                    else
                    {
                        // Server is running, just restart monitor with new settings
                        _adapterMonitor.Start();
                        // Repeats the initial sequence that StartTcpServerAutomatically uses: the
                        // checking state on screen and in the tray, then an immediate availability
                        // check.
                        UpdateAdapterStatusDisplay("checking");
                        UpdateNotifyIconStatus("checking");
                        _adapterMonitor.CheckAvailability();
                    }

                    MessageBox.Show("Настройки сохранены", "Настройки", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    
                    // Hide after saving if config is valid
                    var validator = new DymindConfigValidator(_adapterConfig);
                    var result = validator.Validate();
                    // A valid configuration sends the window back to the tray after the
                    // confirmation; an invalid one keeps it open.
                    if (result.IsValid)
                    {
                        Hide();
                    }
                }
            }
        }

        /// <summary>
        /// Invoke keeps the calling server thread blocked until the user dismisses the message box.
        /// </summary>
        private void TcpServer_ErrorOccurred(object? sender, string error)
        {
            if (InvokeRequired)
            {
                Invoke((Action<object?, string>)TcpServer_ErrorOccurred, sender, error);
                return;
            }
            
            MessageBox.Show($"Ошибка: {error}", "Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }

        /// <summary>
        /// Posted with BeginInvoke so the accept path is not held up by the UI. It turns the
        /// analyzer indicator green and logs the connection in the raw data box.
        /// </summary>
        private void TcpServer_ConnectionAccepted(object? sender, EventArgs e)
        {
            if (InvokeRequired)
            {
                BeginInvoke((Action<object?, EventArgs>)TcpServer_ConnectionAccepted, sender, e);
                return;
            }
            
            // Update status and log connection when client connects to our server
            UpdateAnalyzerStatusDisplay(true);
            AppendOutputLine("Анализатор подключился (TCP)");
            lblStatus!.Text = "Анализатор подключён";
        }

        /// <summary>
        /// Marks the analyzer offline. The listening status text is restored only while the server
        /// still reports running.
        /// </summary>
        private void TcpServer_ConnectionClosed(object? sender, EventArgs e)
        {
            if (InvokeRequired)
            {
                BeginInvoke((Action<object?, EventArgs>)TcpServer_ConnectionClosed, sender, e);
                return;
            }
            
            // Update status and log connection when client disconnects
            UpdateAnalyzerStatusDisplay(false);
            AppendOutputLine("Анализатор отключился (TCP)");
            if (_tcpServer != null && _tcpServer.IsRunning)
            {
                lblStatus!.Text = $"Listening on port {_adapterConfig?.TcpListenPort ?? 0}";
            }
        }

        /// <summary>
        /// Empty lines are skipped. When called off the UI thread, the line is posted and appended
        /// later, after which the box scrolls to the end.
        /// </summary>
        private void AppendOutputLine(string line)
        {
            if (txtOutput == null || string.IsNullOrEmpty(line))
                return;
            if (InvokeRequired)
            {
                BeginInvoke(new Action<string>(AppendOutputLine), line);
                return;
            }
            txtOutput.AppendText(line);
            txtOutput.AppendText(Environment.NewLine);
            txtOutput.SelectionStart = txtOutput.Text.Length;
            txtOutput.ScrollToCaret();
        }

        /// <summary>
        /// Обновляет подпись и индикатор состояния анализатора (подключение TCP).
        /// null — неизвестно; true — подключен; false — отключен.
        /// </summary>
        private void UpdateAnalyzerStatusDisplay(bool? connected)
        {
            // Returns quietly while the labels do not exist yet.
            if (lblAnalyzerStatus == null || lblAnalyzerIndicator == null)
                return;
            if (InvokeRequired)
            {
                BeginInvoke(new Action<bool?>(UpdateAnalyzerStatusDisplay), connected);
                return;
            }
                Color color;
                string statusText;
                if (!connected.HasValue)
                {
                    color = Color.Gray;
                    statusText = "(unknown)";
                }
                else if (connected.Value)
                {
                    color = Color.LimeGreen;
                    statusText = "(online)";
                }
                else
                {
                    color = Color.Red;
                    statusText = "(offline)";
                }
                lblAnalyzerIndicator.BackColor = color;
                lblAnalyzerStatus.Text = $"Анализатор {statusText}";
                // Refresh repaints both labels right away instead of waiting for the next paint
                // cycle.
                lblAnalyzerStatus.Refresh();
                lblAnalyzerIndicator.Refresh();
        }

        /// <summary>
        /// Detaches every handler before Stop, so events raised while stopping are not delivered
        /// here. It then disposes and clears the field and shows the analyzer as offline. It does
        /// nothing when no server exists.
        /// </summary>
        private void DisposeTcpServer()
        {
            if (_tcpServer == null)
                return;

            _tcpServer.MessageReceived -= TcpServer_MessageReceived;
            _tcpServer.ErrorOccurred -= TcpServer_ErrorOccurred;
            _tcpServer.ConnectionAccepted -= TcpServer_ConnectionAccepted;
            _tcpServer.ConnectionClosed -= TcpServer_ConnectionClosed;
            _tcpServer.Stop();
            _tcpServer.Dispose();
            _tcpServer = null;
            UpdateAnalyzerStatusDisplay(false);
        }

        /// <summary>
        /// Handles each monitor report on the UI thread. A balloon appears only on an
        /// online-to-offline change: with _wasOnline reset to false at start, a first report of
        /// offline shows none, but online followed by offline shows one. The label and tray are
        /// updated on every report.
        /// </summary>
        private void AdapterMonitor_StatusChanged(object? sender, bool isOnline)
        {
            if (InvokeRequired)
            {
                Invoke((Action<object?, bool>)AdapterMonitor_StatusChanged, sender, isOnline);
                return;
            }
            
            // Show balloon notification only when status changes from online to offline
            if (_wasOnline && !isOnline)
            {
                if (_notifyIcon != null)
                {
                    _notifyIcon.BalloonTipTitle = $"Адаптер {ADAPTER_NAME} недоступен";
                    _notifyIcon.BalloonTipText = $"Соединение анализатора {ANALYZER_NAME} с адаптером {ADAPTER_NAME} потеряно";
                    _notifyIcon.BalloonTipIcon = ToolTipIcon.Warning;
                    _notifyIcon.ShowBalloonTip(NOTIFICATION_DURATION_MS);
                }
            }
            
            // Update state tracking
            _wasOnline = isOnline;
            
            // Update UI status
            string status = isOnline ? "online" : "offline";
            UpdateAdapterStatusDisplay(status);
            UpdateNotifyIconStatus(status);
        }

        /// <summary>
        /// Maps the status word, case-insensitively, to the adapter indicator colour and caption:
        /// online is green, offline red, checking orange, and anything else gray unknown. Off the
        /// UI thread it uses blocking Invoke, whereas the analyzer helper posts with BeginInvoke.
        /// </summary>
        private void UpdateAdapterStatusDisplay(string status)
        {
            if (lblAdapterStatus == null || lblAdapterIndicator == null)
                return;
            
            if (InvokeRequired)
            {
                Invoke((Action<string>)UpdateAdapterStatusDisplay, status);
                return;
            }

            Color color;
            string statusText;
            switch (status.ToLower())
            {
                case "online":
                    color = Color.LimeGreen;
                    statusText = "(online)";
                    break;
                case "offline":
                    color = Color.Red;
                    statusText = "(offline)";
                    break;
                case "checking":
                    color = Color.Orange;
                    statusText = "(checking)";
                    break;
                case "unknown":
                default:
                    color = Color.Gray;
                    statusText = "(unknown)";
                    break;
            }

            lblAdapterIndicator.BackColor = color;
            lblAdapterStatus.Text = $"Адаптер {statusText}";
            lblAdapterStatus.Refresh();
            lblAdapterIndicator.Refresh();
        }

        /// <summary>
        /// A user close from the title bar without the Exit flag is cancelled and the form hidden,
        /// which keeps the client in the tray. Any other close tears down in order: TCP server,
        /// adapter monitor, adapter client, notifications, database, then the tray icon and its
        /// last image, before the base handler runs.
        /// </summary>
        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            if (e.CloseReason == CloseReason.UserClosing && !_isClosing)
            {
                e.Cancel = true;
                Hide();
            }
            else
            {
                // The server goes first, so once its handlers are detached no new message starts
                // processing while the services are disposed.
                DisposeTcpServer();
                
                // Dispose adapter monitor
                if (_adapterMonitor != null)
                {
                    _adapterMonitor.StatusChanged -= AdapterMonitor_StatusChanged;
                    _adapterMonitor.Stop();
                    _adapterMonitor.Dispose();
                }
                
                // Dispose adapter client
                if (_adapterClient is IDisposable disposable)
                {
                    disposable.Dispose();
                }

                // Notifications are disposed before the database manager because the poller's
                // repository reads through it.
                DisposeNotifications();

                // Dispose database manager
                if (_databaseManager != null)
                {
                    _databaseManager.Dispose();
                    _databaseManager = null;
                }

                if (_notifyIcon != null)
                {
                    // Hiding the icon before disposing it removes it from the tray immediately.
                    _notifyIcon.Visible = false;
                    _notifyIcon.Dispose();
                    _notifyIcon = null;
                }
                if (_currentTrayIcon != null)
                {
                    try
                    {
                        // The last image set by ApplyTrayPresentation is disposed here, as each
                        // earlier image was disposed when it was replaced.
                        _currentTrayIcon.Dispose();
                    }
                    catch
                    {
                        // ignored
                    }

                    _currentTrayIcon = null;
                }

                base.OnFormClosing(e);
            }
        }
    }
}

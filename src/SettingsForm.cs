using System;
using System.Drawing;
using System.Windows.Forms;
using DymindHematology.Configuration;
using EasyAnalyzerGateway.Core.Data;

namespace DymindHematology
{
    /// <summary>The settings dialog; OK closes it only when the configuration validates.</summary>
    public class SettingsForm : Form
    {
        private readonly TextBox _txtEquipmentId = new TextBox();
        private readonly TextBox _txtAdapterHost = new TextBox();
        private readonly NumericUpDown _numAdapterPort = PortBox();
        private readonly TextBox _txtSendingApplication = new TextBox();
        private readonly NumericUpDown _numTcpListenPort = PortBox();
        private readonly CheckBox _chkEnableDatabaseLogging = new CheckBox { Text = "Сохранять результаты в базу данных", AutoSize = true };
        private readonly TextBox _txtDatabasePath = new TextBox();
        private readonly NumericUpDown _numLogRetentionDays = new NumericUpDown { Minimum = 1, Maximum = 3650 };
        private readonly TextBox _txtNotificationServerUrl = new TextBox();
        private readonly NumericUpDown _numNotificationPollInterval = new NumericUpDown { Minimum = 1, Maximum = 86400 };

        // The repository is part of MainForm's call; the dialog itself does not read results.
        public SettingsForm(DymindAdapterConfiguration? config, bool isInitialSetup, IAnalysisResultRepository? repository)
        {
            config ??= new DymindAdapterConfiguration();
            Text = isInitialSetup ? "Первоначальная настройка" : "Настройки";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            AutoSize = true;
            AutoSizeMode = AutoSizeMode.GrowAndShrink;

            var layout = new TableLayoutPanel { ColumnCount = 2, AutoSize = true, Padding = new Padding(10), Dock = DockStyle.Fill };
            AddRow(layout, "Equipment ID:", _txtEquipmentId, config.EquipmentId);
            AddRow(layout, "Хост адаптера ЕНОТ:", _txtAdapterHost, config.AdapterHost);
            AddRow(layout, "Порт адаптера:", _numAdapterPort, config.AdapterPort);
            AddRow(layout, "Sending Application:", _txtSendingApplication, config.SendingApplication);
            AddRow(layout, "TCP-порт для анализатора:", _numTcpListenPort, config.TcpListenPort);
            AddRow(layout, "", _chkEnableDatabaseLogging, null);
            _chkEnableDatabaseLogging.Checked = config.EnableDatabaseLogging;
            AddRow(layout, "Путь к базе данных:", _txtDatabasePath, config.DatabasePath);
            AddRow(layout, "Хранить логи (дней):", _numLogRetentionDays, config.LogRetentionDays);
            AddRow(layout, "Сервер уведомлений (URL):", _txtNotificationServerUrl, config.NotificationServerUrl);
            AddRow(layout, "Опрос уведомлений (сек):", _numNotificationPollInterval, config.NotificationPollIntervalSeconds);

            var btnOk = new Button { Text = "OK", Size = new Size(90, 28) };
            btnOk.Click += BtnOk_Click;
            var btnCancel = new Button { Text = "Отмена", Size = new Size(90, 28), DialogResult = DialogResult.Cancel };
            var buttons = new FlowLayoutPanel { FlowDirection = FlowDirection.RightToLeft, AutoSize = true, Dock = DockStyle.Fill };
            buttons.Controls.Add(btnCancel);
            buttons.Controls.Add(btnOk);
            layout.Controls.Add(buttons);
            layout.SetColumnSpan(buttons, 2);
            Controls.Add(layout);
            AcceptButton = btnOk;
            CancelButton = btnCancel;
        }

        private static NumericUpDown PortBox() => new NumericUpDown { Minimum = 0, Maximum = 99999 };

        private static void AddRow(TableLayoutPanel layout, string label, Control control, object? value)
        {
            layout.Controls.Add(new Label { Text = label, AutoSize = true, Anchor = AnchorStyles.Left });
            if (control is TextBox textBox)
            {
                textBox.Width = 260;
                textBox.Text = value as string ?? "";
            }
            else if (control is NumericUpDown number)
            {
                // A stored value outside the box's range is clamped, so the dialog always opens.
                number.Value = Math.Max(number.Minimum, Math.Min(number.Maximum, Convert.ToDecimal(value)));
            }
            layout.Controls.Add(control);
        }

        private void BtnOk_Click(object? sender, EventArgs e)
        {
            var result = new DymindConfigValidator(GetConfiguration()).Validate();
            if (!result.IsValid)
            {
                MessageBox.Show("Исправьте настройки:\n\n" + string.Join("\n", result.Errors), "Настройки",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            DialogResult = DialogResult.OK;
            Close();
        }

        public DymindAdapterConfiguration GetConfiguration() => new DymindAdapterConfiguration
        {
            EquipmentId = _txtEquipmentId.Text.Trim(),
            AdapterHost = _txtAdapterHost.Text.Trim(),
            AdapterPort = (int)_numAdapterPort.Value,
            SendingApplication = _txtSendingApplication.Text.Trim(),
            TcpListenPort = (int)_numTcpListenPort.Value,
            EnableDatabaseLogging = _chkEnableDatabaseLogging.Checked,
            DatabasePath = _txtDatabasePath.Text.Trim(),
            LogRetentionDays = (int)_numLogRetentionDays.Value,
            NotificationServerUrl = _txtNotificationServerUrl.Text.Trim(),
            NotificationPollIntervalSeconds = (int)_numNotificationPollInterval.Value
        };
    }
}

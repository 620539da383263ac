using System;
using System.Data;
using System.Drawing;
using System.Windows.Forms;
using DymindHematology.Configuration;
using EasyAnalyzerGateway.Core.Data;

namespace DymindHematology
{
    /// <summary>The stored results, newest first, with the HL7 and ACK of the selected row.</summary>
    public class DatabaseViewForm : Form
    {
        private const int RowLimit = 500;
        private readonly IAnalysisResultRepository _repository;
        private readonly DataGridView _grid = new DataGridView
        {
            Dock = DockStyle.Fill,
            ReadOnly = true,
            AllowUserToAddRows = false,
            SelectionMode = DataGridViewSelectionMode.FullRowSelect,
            MultiSelect = false,
            AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill
        };
        private readonly TextBox _txtFilter = new TextBox { Width = 200 };
        private readonly TextBox _txtRawHl7 = DetailBox();
        private readonly TextBox _txtSentHl7 = DetailBox();
        private readonly TextBox _txtAck = DetailBox();

        public DatabaseViewForm(IAnalysisResultRepository repository, DymindAdapterConfiguration? config)
        {
            _repository = repository;
            Text = $"База данных — {config?.EquipmentId}";
            Size = new Size(1000, 650);
            StartPosition = FormStartPosition.CenterParent;

            var filterPanel = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true };
            var btnFilter = new Button { Text = "Найти", AutoSize = true };
            btnFilter.Click += (s, e) => LoadResults();
            filterPanel.Controls.Add(new Label { Text = "Номер пробы:", AutoSize = true, Anchor = AnchorStyles.Left });
            filterPanel.Controls.Add(_txtFilter);
            filterPanel.Controls.Add(btnFilter);

            var details = new TableLayoutPanel { Dock = DockStyle.Bottom, Height = 200, ColumnCount = 3, RowCount = 2 };
            for (int i = 0; i < 3; i++)
                details.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33.3f));
            details.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            details.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            details.Controls.Add(new Label { Text = "Принятое HL7:", AutoSize = true }, 0, 0);
            details.Controls.Add(new Label { Text = "Отправленное HL7:", AutoSize = true }, 1, 0);
            details.Controls.Add(new Label { Text = "ACK адаптера:", AutoSize = true }, 2, 0);
            details.Controls.Add(_txtRawHl7, 0, 1);
            details.Controls.Add(_txtSentHl7, 1, 1);
            details.Controls.Add(_txtAck, 2, 1);

            Controls.Add(_grid);
            Controls.Add(details);
            Controls.Add(filterPanel);
            AcceptButton = btnFilter;
            _grid.SelectionChanged += (s, e) => ShowSelectedRow();
            Load += (s, e) => LoadResults();
        }

        private static TextBox DetailBox() => new TextBox
        {
            Dock = DockStyle.Fill,
            Multiline = true,
            ReadOnly = true,
            ScrollBars = ScrollBars.Both,
            Font = new Font("Consolas", 8)
        };

        private void LoadResults()
        {
            try
            {
                _grid.DataSource = _repository.GetRecentResults(RowLimit, _txtFilter.Text);
                // The message texts are shown below the grid, not in its columns.
                foreach (var column in new[] { "raw_hl7", "hl7_message", "raw_ack" })
                    _grid.Columns[column].Visible = false;
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Ошибка чтения базы данных: {ex.Message}", "Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private void ShowSelectedRow()
        {
            var row = (_grid.CurrentRow?.DataBoundItem as DataRowView)?.Row;
            _txtRawHl7.Text = Multiline(row?["raw_hl7"]);
            _txtSentHl7.Text = Multiline(row?["hl7_message"]);
            _txtAck.Text = Multiline(row?["raw_ack"]);
        }

        // HL7 segments end in a bare CR, which a TextBox does not break on.
        private static string Multiline(object? value) =>
            (value as string ?? "").Replace("\r\n", "\r").Replace("\n", "\r").Replace("\r", Environment.NewLine);
    }
}

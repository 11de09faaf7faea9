using System;
using System.Threading;
using System.Windows.Forms;

namespace PRIRATIX.Device.PLC
{
    /// <summary>
    /// Test window of one PLC: a row per tag of Config.ParamList, Read fills every Value from the
    /// controller, Write sends the text box to the selected tag and reads it back.
    /// </summary>
    public class PlcTestUI : Form
    {
        private readonly PlcBase plc;
        private readonly bool dependOnUI;
        private readonly DataGridView grid = new DataGridView();
        private readonly TextBox valueBox = new TextBox();

        public PlcTestUI(PlcBase plc, bool dependOnUI)
        {
            this.plc = plc;
            this.dependOnUI = dependOnUI;
            Text = plc.Config.Name;
            Width = 640;
            Height = 480;

            grid.Dock = DockStyle.Fill;
            grid.AllowUserToAddRows = false;
            grid.ReadOnly = true;
            grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            grid.Columns.Add("FullName", "FullName");
            grid.Columns.Add("DataType", "DataType");
            grid.Columns.Add("Value", "Value");
            foreach (PlcParam param in plc.Config.ParamList)
            {
                grid.Rows.Add(param.FullName, param.DataType, "");
            }

            Button readButton = new Button { Text = "Read", Dock = DockStyle.Right };
            readButton.Click += (s, e) => ReadAll();
            Button writeButton = new Button { Text = "Write", Dock = DockStyle.Right };
            writeButton.Click += (s, e) => WriteSelected();
            valueBox.Dock = DockStyle.Fill;
            Panel bar = new Panel { Dock = DockStyle.Bottom, Height = 28 };
            bar.Controls.Add(valueBox);
            bar.Controls.Add(writeButton);
            bar.Controls.Add(readButton);
            Controls.Add(grid);
            Controls.Add(bar);
            FormClosed += (s, e) => IsOpen = false;
        }

        /// <summary>
        /// True from Show until the window is closed.
        /// </summary>
        public bool IsOpen { get; private set; }

        /// <summary>
        /// With dependOnUI the window is shown on the caller's UI thread; otherwise it runs its own
        /// message loop on a new STA thread.
        /// </summary>
        public new void Show()
        {
            IsOpen = true;
            if (dependOnUI)
            {
                base.Show();
                return;
            }
            Thread thread = new Thread(() => Application.Run(this));
            thread.SetApartmentState(ApartmentState.STA);
            thread.IsBackground = true;
            thread.Start();
        }

        private void ReadAll()
        {
            foreach (DataGridViewRow row in grid.Rows)
            {
                ReadRow(row);
            }
        }

        private void ReadRow(DataGridViewRow row)
        {
            row.Cells["Value"].Value = plc.ReadPLC((string)row.Cells["FullName"].Value, out object value) ? value : "";
        }

        private void WriteSelected()
        {
            if (grid.CurrentRow != null)
            {
                plc.WritePLC((string)grid.CurrentRow.Cells["FullName"].Value, valueBox.Text);
                ReadRow(grid.CurrentRow);
            }
        }
    }
}
